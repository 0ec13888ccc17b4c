/*
 * Checks how IDorrinorSlotRegistry resolves component names and how DorrinorSlot renders them.
 * Names resolve by class name, by the name without its "Dorrinor" prefix, from the
 * DorrinorUI:Components configuration looked up in an extra assembly, and from Map overrides;
 * DorrinorSlot renders the resolved type with a parameter dictionary or renders its Fallback when
 * nothing resolves.
 */
using Dorrinor.FormSetLib.Extensions;
using Dorrinor.FormSetLib.Slot;
using Dorrinor.FormSetLib.Theme;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;

namespace Dorrinor.FormSetLib.Tests;

public class SlotTests : LibraryTestContext
{
    /// <summary>
    /// Maps the name "Notice" to MudAlert by full type name; MudBlazor's assembly is passed to
    /// AddDorrinorSlots so the type can be found.
    /// </summary>
    public SlotTests() : base(new() { ["DorrinorUI:Components:Notice"] = "MudBlazor.MudAlert" })
    {
    }

    [Fact]
    public void Registry_registers_class_names_short_names_appsettings_and_Map()
    {
        // Map registers MudChip<string> under "ThemeProvider", which the test expects to win over
        // the short name of ZenberioThemeProvider.
        Services.AddDorrinorSlots(o => o.Map<MudChip<string>>("ThemeProvider"), typeof(MudAlert).Assembly);
        var registry = Services.GetRequiredService<IDorrinorSlotRegistry>();

        Assert.Equal(typeof(DorrinorSlot), registry.Resolve("DorrinorSlot"));
        // "Dorrinor" 前缀去掉后的简写
        Assert.Equal(typeof(DorrinorSlot), registry.Resolve("Slot"));
        // appsettings.json 的 DorrinorUI:Components 在附加程序集里找到类型
        Assert.Equal(typeof(MudAlert), registry.Resolve("Notice"));
        // Map 覆盖默认的 "Zenberio" 简写
        Assert.Equal(typeof(MudChip<string>), registry.Resolve("ThemeProvider"));
        // The full class name still resolves to the theme provider after the short name was taken
        // over; an unknown name yields null.
        Assert.Equal(typeof(ZenberioThemeProvider), registry.Resolve("ZenberioThemeProvider"));
        Assert.Null(registry.Resolve("Missing"));
    }

    [Fact]
    public void Slot_renders_the_resolved_component_with_its_own_parameters_or_the_fallback()
    {
        Services.AddDorrinorSlots(null, typeof(MudAlert).Assembly);
        // "NotAParameter" is not a MudAlert parameter; the test expects the render to succeed
        // anyway, with Severity and ChildContent applied.
        var slot = Render<DorrinorSlot>(p => p
            .Add(s => s.Name, "Notice")
            .Add(s => s.Parameters, new Dictionary<string, object>
            {
                ["Severity"] = Severity.Warning,
                ["ChildContent"] = (RenderFragment)(b => b.AddContent(0, "提示内容")),
                ["NotAParameter"] = 1
            }));
        var alert = slot.FindComponent<MudAlert>();
        Assert.Equal(Severity.Warning, alert.Instance.Severity);
        Assert.Contains("提示内容", slot.Markup);

        // "Missing" does not resolve, so the Fallback fragment is rendered in its place.
        var fallback = Render<DorrinorSlot>(p => p
            .Add(s => s.Name, "Missing")
            .Add(s => s.Fallback, b => b.AddMarkupContent(0, "<span id=\"fb\">后备</span>")));
        Assert.Equal("后备", fallback.Find("#fb").TextContent);
    }
}
