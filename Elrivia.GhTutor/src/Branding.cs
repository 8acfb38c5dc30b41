/*
 * Holds shared branding text and reports the plug-in version, read from the assembly that defines
 * the plug-in info class.
 */
using System;
using System.Reflection;

namespace Elrivia.GhTutor
{
    internal static class Branding
    {
        public const string ProductName = "示例讲师 犀牛GH 双语教学助手";
        public const string Slogan = "示例讲师 · 打造高质量铝单板设计师【微信号：example-wechat】";
        public const string CompactSlogan = "示例讲师 · 高质量铝单板设计师 | example-wechat";
        public const string WeChat = "example-wechat";
        public static string Version { get { var version = typeof(ElriviaGhTutorInfo).Assembly.GetName().Version; return version == null ? "unknown" : version.ToString(3); } }
    }
}
