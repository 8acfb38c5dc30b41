/*
 * Tests PromptTexts, whose last argument picks the output: 0 returns the English unchanged, 1
 * returns only the translation, 2 returns the translation, " · ", then the English. Numbered
 * Boolean prompts must be matched by pattern rather than a fixed row, option values translate only
 * under the option name they belong to, and text with no entry comes back as given.
 */
using Elrivia.GhTutor.Prompts;
using Xunit;

namespace Elrivia.GhTutor.Prompts.Tests
{
    public class PromptTextsTests
    {
        [Fact]
        public void NumberedBooleanPromptsTranslateBeyondTheFixedRows()
        {
            using (new TestHome())
            {
                const string fifth = "Specify Boolean value #5 or press Enter to accept.";
                Assert.Equal("请输入第 5 个布尔值，或按回车确认。", PromptTexts.Prompt(fifth, 1));
                // Mode 2 joins the mode 1 result and the original with " · ", translation first.
                Assert.Equal("请输入第 5 个布尔值，或按回车确认。 · " + fifth, PromptTexts.Prompt(fifth, 2));
                Assert.Equal(fifth, PromptTexts.Prompt(fifth, 0));
                Assert.Equal("请输入第二个布尔值，或按回车确认。", PromptTexts.Prompt("Specify second Boolean value or press Enter to accept.", 1));
                // The pattern is anchored and case-sensitive.
                Assert.Equal("specify Boolean value #5 or press Enter to accept.", PromptTexts.Prompt("specify Boolean value #5 or press Enter to accept.", 1));
            }
        }

        [Fact]
        public void OptionValuesTranslateOnlyUnderTheirOwnOptionName()
        {
            using (new TestHome())
            {
                Assert.Equal("复制", PromptTexts.OptionValue("Mode", "Copy", 1));
                // Option names and values never carry the English, even in bilingual mode.
                Assert.Equal("复制", PromptTexts.OptionValue("Mode", "Copy", 2));
                // "Copy" translates under "Mode" but not under "Type", so the lookup key is the
                // option name and value together.
                Assert.Equal("Copy", PromptTexts.OptionValue("Type", "Copy", 1));
                Assert.Equal("Reference", PromptTexts.OptionValue("Method", "Reference", 1));
                Assert.Equal("Copy", PromptTexts.OptionValue("Mode", "Copy", 0));
            }
        }

        [Fact]
        public void UnknownTextPassesThrough()
        {
            using (new TestHome())
            {
                Assert.Equal("Pick a widget", PromptTexts.Prompt("Pick a widget", 1));
                // Null comes back as null even in mode 2, with no separator added.
                Assert.Null(PromptTexts.Prompt(null, 2));
                Assert.Equal("Frobnicate", PromptTexts.Option("Frobnicate", 1));
                // A lowercase option name with no entry is returned unchanged.
                Assert.Equal("saveas", PromptTexts.Option("saveas", 1));
                Assert.Equal("Top", PromptTexts.DefaultHint("Top", 2));
                // "Active View" is the one default hint in the table; as a prompt it is bilingual.
                Assert.Equal("当前视图 · Active View", PromptTexts.DefaultHint("Active View", 2));
            }
        }
    }
}
