/*
 * Holds one theme's colors, sizes and font sizes as init-only strings, and turns them into a
 * MudBlazor MudTheme and a block of --dorrinor-* CSS custom property declarations. Values pass
 * through exactly as written, with no parsing or checking, so each must already be valid CSS text.
 * Because this is a record, a variant can set only some properties in an object initializer or a
 * with expression and keep the defaults for the rest.
 */
using MudBlazor;

namespace Dorrinor.FormSetLib.Theme;

/// <summary>
/// 主题配置记录，定义 LBIS 应用的完整主题色板与设计令牌。
/// 可通过 <see cref="ZenberioThemePresets"/> 快速切换预设主题，
/// 或在 Program.cs 中完全自定义。
/// </summary>
public record ZenberioThemeConfig
{
    // ========== 核心色 ==========
    public string Primary { get; init; } = "#18b797";
    /// <summary>
    /// Must match Primary by hand. For example, #18b797 is 0x18=24, 0xb7=183, 0x97=151. Nothing
    /// derives it, so a theme that changes Primary also has to change this and BgSelected.
    /// </summary>
    public string PrimaryRgb { get; init; } = "24, 183, 151";
    /// <summary>
    /// Secondary, Accent (passed as Tertiary) and Success reach only the light palette. The dark
    /// palette copies just Primary, Error, Warning and Info.
    /// </summary>
    public string Secondary { get; init; } = "#1AB394";
    public string Accent { get; init; } = "#1C84C6";
    public string Error { get; init; } = "#ED5565";
    public string Success { get; init; } = "#23C6C8";
    public string Warning { get; init; } = "#f8ac59";
    public string Info { get; init; } = "#1C84C6";

    // ========== 侧边栏 ==========
    public string SidebarBg { get; init; } = "#266F5E";
    /// <summary>
    /// SidebarBg becomes the MudBlazor drawer background. The active background exists only as a
    /// CSS variable.
    /// </summary>
    public string SidebarActiveBg { get; init; } = "#0D483A";

    // ========== 文字色 ==========
    public string TextPrimary { get; init; } = "#333333";
    public string TextSecondary { get; init; } = "#666666";
    /// <summary>
    /// TextMuted appears only in the CSS output. The other three text colors also feed the light
    /// palette.
    /// </summary>
    public string TextMuted { get; init; } = "#999999";
    public string TextDisabled { get; init; } = "#bbbbbb";

    // ========== 背景色 ==========
    public string BgPage { get; init; } = "#F5F5F5";
    public string BgCard { get; init; } = "#FFFFFF";
    /// <summary>
    /// BgPage and BgCard map to MudBlazor Background and Surface. BgHover and everything after it
    /// reach only the CSS variables.
    /// </summary>
    public string BgHover { get; init; } = "#f5f5f5";
    /// <summary>
    /// The rgba repeats Primary's channels with 8% alpha, kept in step with PrimaryRgb by hand.
    /// </summary>
    public string BgSelected { get; init; } = "rgba(24, 183, 151, 0.08)";
    public string BgSurface { get; init; } = "#f9f9f9";
    public string BgHighlight { get; init; } = "#F1FBF9";

    // ========== 边框 ==========
    public string Border { get; init; } = "#cccccc";
    /// <summary>
    /// Border and BorderLight are CSS-only, while Divider goes to both the light palette and the
    /// CSS.
    /// </summary>
    public string BorderLight { get; init; } = "#e0e0e0";
    public string Divider { get; init; } = "#eeeeee";

    // ========== 尺寸 ==========
    public string TopbarHeight { get; init; } = "64px";
    /// <summary>
    /// Sizes are raw CSS lengths including the unit, copied as-is into the variables.
    /// </summary>
    public string SidebarWidth { get; init; } = "200px";
    public string ContentPadding { get; init; } = "12px";
    /// <summary>
    /// Radius is the only size that also reaches MudTheme, as DefaultBorderRadius.
    /// </summary>
    public string Radius { get; init; } = "4px";

    // ========== 字体 ==========
    public string FontSize { get; init; } = "14px";
    /// <summary>
    /// In ToMudTheme, Body1 and Subtitle1 take FontSize, Body2 takes FontSizeSm, and H6 takes
    /// FontSizeLg.
    /// </summary>
    public string FontSizeSm { get; init; } = "12px";
    public string FontSizeLg { get; init; } = "16px";
    /// <summary>
    /// FontSizeXl feeds only --dorrinor-font-size-xl. ToCssVariables emits bare declarations with
    /// no selector, with the raw string's indentation trimmed to the closing quotes, so a caller
    /// must wrap them in a rule.
    /// </summary>
    public string FontSizeXl { get; init; } = "18px";

    /// <summary>
    /// 基于当前色板构建 MudBlazor 主题
    /// </summary>
    public MudTheme ToMudTheme() => new()
    {
        PaletteLight = new PaletteLight
        {
            Primary = Primary,
            Secondary = Secondary,
            Tertiary = Accent,
            Error = Error,
            Success = Success,
            Warning = Warning,
            Info = Info,
            Background = BgPage,
            Surface = BgCard,
            TextPrimary = TextPrimary,
            TextSecondary = TextSecondary,
            TextDisabled = TextDisabled,
            Divider = Divider,
            DrawerBackground = SidebarBg
        },
        PaletteDark = new PaletteDark
        {
            Primary = Primary,
            Error = Error,
            Warning = Warning,
            Info = Info
        },
        Typography = new Typography
        {
            Body1 = new Body1Typography { FontSize = FontSize },
            Body2 = new Body2Typography { FontSize = FontSizeSm },
            Subtitle1 = new Subtitle1Typography { FontSize = FontSize },
            H6 = new H6Typography { FontSize = FontSizeLg }
        },
        LayoutProperties = new LayoutProperties
        {
            DefaultBorderRadius = Radius
        }
    };

    /// <summary>
    /// 生成 CSS 变量覆盖字符串，可注入到 <c>&lt;style&gt;</c> 标签
    /// </summary>
    public string ToCssVariables() => $"""
        --dorrinor-primary: {Primary};
        --dorrinor-primary-rgb: {PrimaryRgb};
        --dorrinor-secondary: {Secondary};
        --dorrinor-accent: {Accent};
        --dorrinor-error: {Error};
        --dorrinor-success: {Success};
        --dorrinor-warning: {Warning};
        --dorrinor-info: {Info};
        --dorrinor-sidebar-bg: {SidebarBg};
        --dorrinor-sidebar-active-bg: {SidebarActiveBg};
        --dorrinor-text-primary: {TextPrimary};
        --dorrinor-text-secondary: {TextSecondary};
        --dorrinor-text-muted: {TextMuted};
        --dorrinor-text-disabled: {TextDisabled};
        --dorrinor-bg-page: {BgPage};
        --dorrinor-bg-card: {BgCard};
        --dorrinor-bg-hover: {BgHover};
        --dorrinor-bg-selected: {BgSelected};
        --dorrinor-bg-surface: {BgSurface};
        --dorrinor-bg-highlight: {BgHighlight};
        --dorrinor-border: {Border};
        --dorrinor-border-light: {BorderLight};
        --dorrinor-divider: {Divider};
        --dorrinor-topbar-height: {TopbarHeight};
        --dorrinor-sidebar-width: {SidebarWidth};
        --dorrinor-content-padding: {ContentPadding};
        --dorrinor-radius: {Radius};
        --dorrinor-font-size-sm: {FontSizeSm};
        --dorrinor-font-size-base: {FontSize};
        --dorrinor-font-size-lg: {FontSizeLg};
        --dorrinor-font-size-xl: {FontSizeXl};
        """;
}
