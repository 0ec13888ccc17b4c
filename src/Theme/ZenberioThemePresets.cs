namespace Dorrinor.FormSetLib.Theme;

/// <summary>
/// 预设主题方案集合
/// </summary>
public static class ZenberioThemePresets
{
    /// <summary>默认绿色主题（LBIS 经典）</summary>
    public static ZenberioThemeConfig Default => new();

    /// <summary>暗色模式主题</summary>
    public static ZenberioThemeConfig Dark => new()
    {
        Primary = "#26a69a",
        PrimaryRgb = "38, 166, 154",
        Secondary = "#80cbc4",
        Accent = "#64b5f6",
        SidebarBg = "#1e1e1e",
        SidebarActiveBg = "#333333",
        TextPrimary = "#e0e0e0",
        TextSecondary = "#aaaaaa",
        TextMuted = "#777777",
        TextDisabled = "#555555",
        BgPage = "#121212",
        BgCard = "#1e1e1e",
        BgHover = "#2a2a2a",
        BgSelected = "rgba(38, 166, 154, 0.15)",
        BgSurface = "#252525",
        BgHighlight = "#1a2e2b",
        Border = "#444444",
        BorderLight = "#333333",
        Divider = "#2a2a2a"
    };

    /// <summary>商务蓝主题</summary>
    public static ZenberioThemeConfig Corporate => new()
    {
        Primary = "#1976D2",
        PrimaryRgb = "25, 118, 210",
        Secondary = "#42A5F5",
        Accent = "#FF6F00",
        SidebarBg = "#1a237e",
        SidebarActiveBg = "#0d1642",
        BgSelected = "rgba(25, 118, 210, 0.08)",
        BgHighlight = "#E3F2FD"
    };
}
