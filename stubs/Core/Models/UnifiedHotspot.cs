// 替身(stand-in):代替厂商 Dorrinor.Core.Models 中的热点模型,只含本库调用的成员。
// Stand-in for the maker's hotspot model (read from form_question.image_hotspots JSON).
namespace Dorrinor.Core.Models;

public class UnifiedHotspot
{
    public string Id { get; set; } = string.Empty;
    /// <summary>The option text the hotspot stands for (selection is stored by FullName).</summary>
    public string FullName { get; set; } = string.Empty;
    public string? DisplayText { get; set; }
    public UnifiedHotspotPosition Position { get; set; } = new();
}

/// <summary>Position of a hotspot; on images X / Y are percentages of width / height.</summary>
public class UnifiedHotspotPosition
{
    public decimal X { get; set; }
    public decimal Y { get; set; }
}

public class UnifiedHotspotConfig
{
    public List<UnifiedHotspot> Hotspots { get; set; } = new();
}
