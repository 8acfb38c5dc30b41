/*
 * Maps English command-line prompts and option names to Simplified Chinese strings, depending on a
 * mode flag. Prompt looks up a fixed table that is built once during type initialization, and
 * falls back to a pattern for numbered Boolean prompts. Option and OptionValue look up a smaller
 * option table, and DefaultHint sends just one default hint through Prompt. Mode 0 leaves every
 * string untouched, mode 2 appends the English original to translated prompts, and any other mode
 * returns the translation alone. Text with no entry is returned as given.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Elrivia.GhTutor.Prompts
{
    internal static class PromptTexts
    {
        /// <summary>
        /// Built by BuildPrompts during static initialization. A duplicate key or a row without a
        /// tab throws there, and that makes the whole class unusable.
        /// </summary>
        private static readonly Dictionary<string, string> Prompts = BuildPrompts();
        /// <summary>
        /// Option-name translations. This uses the default string comparer, so lookups are
        /// case-sensitive: "mode" finds nothing and is returned unchanged. Several keys share a
        /// value, for example Coordinate and Coordinates.
        /// </summary>
        private static readonly Dictionary<string, string> Options = new Dictionary<string, string>
        {
            { "Mode", "模式" },
            { "Reference", "引用" },
            { "Copy", "复制" },
            { "True", "真" },
            { "False", "假" },
            { "Point", "点" },
            { "Coordinate", "坐标" },
            { "Coordinates", "坐标" },
            { "Ratio", "比例" },
            { "Length", "长度" },
            { "Distance", "距离" },
            { "Parameter", "参数" },
            { "Curve", "曲线" },
            { "Surface", "曲面" },
            { "Accept", "接受" },
            { "Cancel", "取消" },
            { "Window", "窗口" },
            { "Document", "文档" },
            { "Solver", "求解器" },
            { "Banner", "启动横幅" },
            { "Load", "加载" },
            { "Show", "显示" },
            { "Hide", "隐藏" },
            { "Toggle", "切换" },
            { "Enable", "启用" },
            { "Disable", "禁用" },
            { "Open", "打开" },
            { "Save", "保存" },
            { "SaveAs", "另存为" },
            { "Close", "关闭" },
            { "CloseAll", "全部关闭" },
            { "Settings", "设置" },
            { "UserObjects", "用户对象" },
            { "Clusters", "簇" },
            { "Components", "电池" },
            { "Browse", "浏览" },
            { "Latitude", "纬度" },
            { "Longitude", "经度" },
            { "Name", "名称" },
            { "ByLayer", "按图层" },
            { "ByParent", "按父对象" },
            { "ByMaterial", "按材质" },
            { "ByView", "按视图" },
            { "ByDisplay", "按显示颜色" },
            { "Continuous", "连续线" },
            { "Default", "默认" },
            { "Hairline", "极细线" },
            { "NoPrint", "不打印" }
        };

        /// <summary>
        /// Returns null for null text, and returns the input for mode 0, before any lookup. An
        /// exact table hit wins; otherwise only the numbered Boolean pattern gets translated.
        /// </summary>
        internal static string Prompt(string text, int mode)
        {
            if (mode == 0 || text == null)
                return text;
            string translated;
            if (!Prompts.TryGetValue(text, out translated))
            {
                // Handles Boolean prompts beyond the fixed table: "Specify Boolean value #5 or
                // press Enter to accept." captures "5" and yields 请输入第 5 个布尔值，或按回车确认。 The pattern
                // is anchored, so extra text before or after the sentence does not match.
                Match match = Regex.Match(text, @"^Specify Boolean value #(\d+) or press Enter to accept\.$");
                if (!match.Success)
                    return text;
                translated = "请输入第 " + match.Groups[1].Value + " 个布尔值，或按回车确认。";
            }
            // In mode 2 the result carries both languages, for example "Point location" becomes
            // 请指定点的位置 · Point location. Option does not do this; it returns the translation alone
            // for any non-zero mode.
            return mode == 2 ? translated + " · " + text : translated;
        }

        internal static string Option(string text, int mode)
        {
            string translated;
            // Null text, or a name that is not in the table, is returned as is in every mode.
            return mode != 0 && text != null && Options.TryGetValue(text, out translated) ? translated : text;
        }

        internal static string OptionValue(string name, string value, int mode)
        {
            // Translates a value only for specific option/value pairs, so values such as "True"
            // stay English even though Options holds them. Because && binds tighter than ||, the
            // last clause needs both Method and Ratio. Example: ("Type", "Coordinate") in mode 1
            // gives 坐标, while ("Mode", "Point") stays Point.
            bool localized =
                (name == "Mode" && (value == "Reference" || value == "Copy")) ||
                (name == "Type" && (value == "Coordinate" || value == "Point" || value == "Curve" || value == "Surface")) ||
                name == "Method" && value == "Ratio";
            return localized ? Option(value, mode) : value;
        }

        internal static string DefaultHint(string text, int mode)
        {
            // Only the "Active View" hint is translated, and it goes through the prompt table, so
            // mode 2 gives bilingual output; any other hint passes through unchanged.
            return text == "Active View" ? Prompt(text, mode) : text;
        }

        private static Dictionary<string, string> BuildPrompts()
        {
            // Ordinal comparison: a key matches only with exactly the same case and characters.
            Dictionary<string, string> result = new Dictionary<string, string>(System.StringComparer.Ordinal);
            // Each row has the form "English\tChinese". Carriage returns are removed before
            // splitting on line feeds, so no stray \r ends up in a value. Several rows may share
            // one literal as long as \n separates them.
            foreach (string row in (
                "Specify first Boolean value.\t请输入第一个布尔值。\n" +
                "Specify second Boolean value or press Enter to accept.\t请输入第二个布尔值，或按回车确认。\n" +
                "Specify third Boolean value or press Enter to accept.\t请输入第三个布尔值，或按回车确认。\n" +
                "Specify fourth Bo.... ah you get the point by now.\t请输入第四个布尔值，或按回车确认。\n" +
                "Object reference ID\t对象引用标识符\n" +
                "Object reference IDs\t对象引用标识符列表\n" +
                "Start of numeric domain\t数值定义域的起点\n" +
                "End of numeric domain\t数值定义域的终点\n" +
                "Start of numeric domain in U direction\tU 方向数值定义域的起点\n" +
                "End of numeric domain in U direction\tU 方向数值定义域的终点\n" +
                "Start of numeric domain in V direction\tV 方向数值定义域的起点\n" +
                "End of numeric domain in V direction\tV 方向数值定义域的终点\n" +
                "Point object to reference\t请选择要引用的点对象\n" +
                "Point objects to reference\t请选择要引用的点对象\n" +
                "Point location\t请指定点的位置\n" +
                "Grasshopper Point type\t请选择 GH 点的类型\n" +
                "Grasshopper Point on Curve method\t请选择 GH 曲线上点的定义方式\n" +
                "Point on curve\t请指定曲线上的点\n" +
                "Origin of plane\t请指定平面原点\n" +
                "Plane X-Axis direction\t请指定平面的 X 轴方向\n" +
                "Plane Y-Axis direction\t请指定平面的 Y 轴方向\n" +
                "Curve or Edge to reference\t请选择要引用的曲线或边缘\n" +
                "Curve or Edge to copy\t请选择要复制的曲线或边缘\n" +
                "Sub-Ds to reference\t请选择要引用的细分曲面\n" +
                "Sub-Ds to copy\t请选择要复制的细分曲面\n" +
                "Curves to convert to Sketch strokes\t请选择要转换为草图笔画的曲线\n" +
                "Viewport to animate\t请选择动画视口\n" +
                "Date Time Format\t请输入日期时间格式\n" +
                "Earth location. Press Enter to accept\t请指定地理位置，按回车确认\n" +
                "Earth latitude\t请输入纬度\n" +
                "Earth longitude\t请输入经度\n" +
                "Set name\t设置名称\n" +
                "Named View Name\t请输入命名视图的名称\n" +
                "Active View\t当前视图\n" +
                "Grasshopper file\t请选择 GH 文件\n" +
                "Grasshopper file path\t请输入 GH 文件路径\n" +
                "Grasshopper option\t请选择 GH 选项\n" +
                "Grasshopper Window\tGH 窗口\nGrasshopper Solver\tGH 求解器\nGrasshopper Document\tGH 文档\nGrasshopper Banner\tGH 启动横幅\n" +
                "Select folders to open\t请选择要打开的文件夹").Replace("\r", "").Split('\n'))
            {
                // The split happens at the first tab only, so a translation may itself contain
                // tabs. A row with no tab gives -1 here, and Substring then throws.
                int tab = row.IndexOf('\t');
                result.Add(row.Substring(0, tab), row.Substring(tab + 1));
            }
            string[,] names =
            {
                { "Font Family Name", "请输入字体族名称" },
                { "Unit System Units", "请输入单位制" },
                { "Arrow Type Name", "请输入箭头类型名称" },
                { "Model Annotation Style Name", "请输入模型标注样式名称" },
                { "Model Block Definition Name", "请输入模型块定义名称" },
                { "Model Layer Name", "请输入模型图层名称" },
                { "Display Mode Name", "请输入显示模式名称" },
                { "Layout Viewport Name", "请输入布局视口名称" },
                { "Model Viewport Name", "请输入模型视口名称" },
                { "Display Colour Name", "请输入显示颜色名称" },
                { "Model Hatch Pattern Name", "请输入模型填充图案名称" },
                { "Model Linetype Name", "请输入模型线型名称" },
                { "Print Width", "请输入打印线宽" },
                { "Print Colour Name", "请输入打印颜色名称" },
                { "Linetype Name", "请输入线型名称" },
                { "Model Material Name", "请输入模型材质名称" },
                { "Object Material Name", "请输入对象材质名称" }
            };
            // Name prompts are added after the tab-separated rows; Add throws if any of them
            // repeats an earlier key.
            for (int i = 0; i < names.GetLength(0); i++)
                result.Add(names[i, 0], names[i, 1]);
            string[,] objects =
            {
                { "Surface", "曲面" }, { "Surfaces", "曲面" }, { "Brep", "边界表示体" }, { "Breps", "边界表示体" },
                { "Extrusion", "挤出体" }, { "Extrusions", "挤出体" }, { "SubD", "细分曲面" }, { "Mesh", "网格" }, { "Meshes", "网格" },
                { "Point Cloud", "点云" }, { "PointClouds", "点云" }, { "Block instance", "块实例" }, { "Block instances", "块实例" },
                { "Hatch", "填充图案" }, { "Hatches", "填充图案" }, { "Text Dot", "文字点" }, { "Text dots", "文字点" },
                { "Text Entity", "文字对象" }, { "Text Entities", "文字对象" }, { "Leader", "引线" }, { "Leaders", "引线" },
                { "Dimension", "尺寸标注" }, { "Dimensions", "尺寸标注" }, { "Light", "光源" }, { "Lights", "光源" }
            };
            // Each object type yields two prompts: "Mesh" becomes "Mesh to reference" → 请选择要引用的网格
            // and "Mesh to copy" → 请选择要复制的网格. Singular and plural keys share one translation.
            for (int i = 0; i < objects.GetLength(0); i++)
            {
                result.Add(objects[i, 0] + " to reference", "请选择要引用的" + objects[i, 1]);
                result.Add(objects[i, 0] + " to copy", "请选择要复制的" + objects[i, 1]);
            }
            return result;
        }
    }
}
