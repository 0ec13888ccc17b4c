/*
 * Checks that AddDorrinorTheme reads DorrinorUI:Theme values into ZenberioThemeConfig and that
 * ZenberioThemeProvider writes them as CSS variables in a :root style block, alongside its child
 * content; keys that are not configured keep the default preset's values.
 */
using Dorrinor.FormSetLib.Extensions;
using Dorrinor.FormSetLib.Theme;
using Microsoft.Extensions.DependencyInjection;

namespace Dorrinor.FormSetLib.Tests;

public class ThemeTests : LibraryTestContext
{
    /// <summary>
    /// Only the primary colour and the radius are configured; every other theme value comes from
    /// the default preset.
    /// </summary>
    public ThemeTests() : base(new() { ["DorrinorUI:Theme:Primary"] = "#123456", ["DorrinorUI:Theme:Radius"] = "9px" })
    {
    }

    [Fact]
    public void Theme_from_configuration_is_rendered_as_css_variables_around_the_content()
    {
        Services.AddDorrinorTheme(Configuration);

        var provider = Render<ZenberioThemeProvider>(p => p.AddChildContent("<p id=\"content\">内容</p>"));

        var config = Services.GetRequiredService<ZenberioThemeConfig>();
        Assert.Equal("#123456", config.Primary);
        // Picks the one style element that contains the :root block; other style elements are
        // ignored.
        var style = provider.FindAll("style").Select(e => e.TextContent).Single(t => t.Contains(":root {"));
        Assert.Contains("--dorrinor-primary: #123456;", style);
        Assert.Contains("--dorrinor-radius: 9px;", style);
        // 未配置的值保持默认预设
        Assert.Contains($"--dorrinor-secondary: {ZenberioThemePresets.Default.Secondary};", style);
        Assert.Equal("内容", provider.Find("#content").TextContent);
    }
}
