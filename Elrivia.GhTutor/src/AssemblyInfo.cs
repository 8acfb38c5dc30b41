using Grasshopper.Kernel;
using System;

namespace Elrivia.GhTutor
{
    /// <summary>Marks this assembly as a Grasshopper plug-in.</summary>
    public sealed class ElriviaGhTutorInfo : GH_AssemblyInfo
    {
        public override string Name { get { return "示例讲师 犀牛GH 双语教学助手"; } }
        public override System.Drawing.Bitmap Icon { get { return null; } }
        public override string Description { get { return "Grasshopper 中文与双语教学辅助插件。原生标签自适应布局并随画布缩放，绘制后恢复原始文档名称。"; } }
        public override Guid Id { get { return new Guid("C44EB42E-BD5B-4AE5-83F2-A3A67E3DDC0F"); } }
        public override string AuthorName { get { return "示例讲师"; } }
        public override string AuthorContact { get { return "example-wechat"; } }
        public override string Version { get { return Branding.Version; } }
    }

    /// <summary>Starts localization as soon as this plug-in assembly loads.</summary>
    public sealed class ElriviaGhTutorPriority : GH_AssemblyPriority
    {
        public override GH_LoadingInstruction PriorityLoad()
        {
            BannerStartupLocalization.Begin();
            LocalizationRuntime.Initialize();
            return GH_LoadingInstruction.Proceed;
        }
    }
}
