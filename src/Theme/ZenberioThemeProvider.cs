/*
 * Chooses a theme config and renders MudBlazor's theme, popover, dialog and snackbar providers,
 * then a style rule, then the page content. On every parameter set it takes the Config parameter,
 * else a ZenberioThemeConfig registered for dependency injection, else the defaults. From that
 * config it rebuilds both the MudTheme and the CSS variable text. BuildRenderTree reads only those
 * two cached fields, so what renders depends on OnParametersSet having run first.
 */
using Dorrinor.Core.Services;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace Dorrinor.FormSetLib.Theme;

/// <summary>
/// LBIS 主题提供者组件 — 替换 MudThemeProvider，集成 LBIS 色板和布局设计令牌。
/// <para>使用方式：</para>
/// <code>
/// &lt;ZenberioThemeProvider Config="@ZenberioThemePresets.Default"&gt;
///     &lt;Router AppAssembly="..." /&gt;
/// &lt;/ZenberioThemeProvider&gt;
/// </code>
/// <para>
/// <c>Config</c> 为空时，尝试从 DI 容器解析 <see cref="ZenberioThemeConfig"/>，
/// 两者都不存在则回退到默认预设。
/// </para>
/// </summary>
public class ZenberioThemeProvider : ComponentBase
{
    [Parameter] public ZenberioThemeConfig? Config { get; set; }
    /// <summary>
    /// Passed straight to MudThemeProvider. In dark mode MudBlazor uses PaletteDark, which carries
    /// only four of the config's colors.
    /// </summary>
    [Parameter] public bool IsDarkMode { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    [Inject] private IServiceProvider ServiceProvider { get; set; } = default!;
    [Inject] private ILoggerFactory inj_loggerFactory { get; set; } = default!;
    [Inject] private IJSRuntime inj_jsRuntime { get; set; } = default!;
    [Inject] private ISnackbar inj_snackbar { get; set; } = default!;
    [Inject] private IDialogService inj_dialogService { get; set; } = default!;
    [Inject] private IStaticDataService inj_staticDataService { get; set; } = default!;
    [Inject] private IConfiguration inj_configuration { get; set; } = default!;
    [Inject] private IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = default!;

    /// <summary>
    /// Empty until the first OnParametersSet. While empty, the style element is skipped.
    /// </summary>
    private string _cssOverrides = string.Empty;
    private MudTheme? _mudTheme;

    protected override void OnParametersSet()
    {
        // 优先使用显式传入的 Config，其次从 DI 容器解析，最后回退默认
        var registeredConfig = ServiceProvider.GetService(typeof(ZenberioThemeConfig)) as ZenberioThemeConfig;
        // GetService yields null when nothing is registered, so the chain falls through. An
        // explicit Config wins even when one is registered.
        var config = Config ?? registeredConfig ?? new ZenberioThemeConfig();

        // A fresh MudTheme is built on every parameter set, even if the config is unchanged.
        _mudTheme = config.ToMudTheme();
        _cssOverrides = config.ToCssVariables();
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<MudThemeProvider>(0);
        __builder.AddComponentParameter(1, "IsDarkMode", (object?)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(IsDarkMode));
        __builder.AddComponentParameter(2, "Theme", (object?)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudTheme>(_mudTheme));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\n");
        __builder.OpenComponent<MudPopoverProvider>(4);
        __builder.CloseComponent();
        __builder.AddMarkupContent(5, "\n");
        __builder.OpenComponent<MudDialogProvider>(6);
        __builder.CloseComponent();
        __builder.AddMarkupContent(7, "\n");
        __builder.OpenComponent<MudSnackbarProvider>(8);
        __builder.CloseComponent();
        // After parameters are set this is always true, since ToCssVariables returns fixed
        // declaration text around the values.
        if (!string.IsNullOrEmpty(_cssOverrides))
        {
            __builder.OpenElement(9, "style");
            __builder.AddContent(10, ":root { ");
            // The MarkupString cast writes the declarations unencoded inside the :root rule, so
            // characters such as quotes in values stay literal CSS.
            __builder.AddContent(11, (MarkupString)_cssOverrides);
            __builder.AddContent(12, " }");
            __builder.CloseElement();
        }
        // Content comes after the providers and style. A null ChildContent renders nothing.
        __builder.AddContent(13, ChildContent);
    }
}
