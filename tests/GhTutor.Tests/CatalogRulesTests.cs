/*
 * Checks three rules with xUnit. The shipped catalog finds an entry for every object the component
 * server offers, and a Chinese port name for the Line component's second input. A hand-built
 * one-entry catalog matches a component only when its type name, assembly and English name all
 * agree. The runtime-message table translates whole known messages, fills templated ones and turns
 * away partial ones.
 */
using System.Collections.Generic;
using Elrivia.GhTutor;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Components;
using Xunit;

/// <summary>The catalog's identity matching and the runtime-message table the jobs rest on.</summary>
public class CatalogRulesTests
{
    [Fact]
    public void ShippedCatalogResolvesEveryObjectOfTheHost()
    {
        using (new TestHome())
        {
            TranslationCatalog catalog = TranslationCatalog.Load();
            foreach (IGH_ObjectProxy proxy in new GH_ComponentServer().ObjectProxies)
                Assert.True(catalog.Resolve(proxy) != null, proxy.Desc.Name);
            var line = new Component_Line();
            // Input[1] is the Line component's second input, so this checks one port through the
            // entry the same catalog resolved for the component.
            Assert.Equal("终点", catalog.ResolvePort(catalog.Resolve(line), line.Params.Input[1], true, 1));
        }
    }

    /// <summary>
    /// Each null becomes the value that matches Component_Addition. So the first row matches on all
    /// three keys, and each other row spoils exactly one of them while keeping the same GUID, which
    /// shows that a GUID alone does not resolve.
    /// </summary>
    [Theory]
    [InlineData(null, null, null, true)]
    [InlineData("Grasshopper.Kernel.Components.Component_Line", null, null, false)]
    [InlineData(null, "MathComponents.gha", null, false)]
    [InlineData(null, null, "Subtraction", false)]
    public void CatalogResolvesOnlyTheExactTypeAssemblyAndEnglishName(string type, string assembly, string english, bool resolves)
    {
        var entry = new ComponentTranslation
        {
            ComponentGuid = "03cdf421-4976-45f7-ad89-ded6fc5bdf0c",
            TypeName = type ?? typeof(Component_Addition).FullName,
            AssemblyName = assembly ?? "Grasshopper.dll",
            EnglishName = english ?? "Addition",
            ChineseName = "加法"
        };
        var pack = new TranslationPack { Components = new List<ComponentTranslation> { entry } };
        var catalog = new TranslationCatalog(pack, null, new IGH_ObjectProxy[0]);
        Assert.Equal(resolves, catalog.Resolve(new Component_Addition()) != null);
    }

    [Fact]
    public void RuntimeMessageTableTranslatesExactRowsAndFillsTemplates()
    {
        Assert.Equal("起点与终点重合，无法创建直线。", RuntimeMessageTexts.Translate("Start and end points are coincident"));
        Assert.Equal("输入参数 Start Point 未能收集数据。", RuntimeMessageTexts.Translate("Input parameter Start Point failed to collect data"));
        // A known message cut short gets null rather than a partial translation.
        Assert.Null(RuntimeMessageTexts.Translate("Input parameter Start Point failed"));
    }
}
