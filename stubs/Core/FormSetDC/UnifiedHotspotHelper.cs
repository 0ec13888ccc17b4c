// 替身(stand-in):代替厂商 Dorrinor.Core.FormSetDC 中的 UnifiedHotspotHelper(热点配置 JSON 读写)。
// Stand-in for the maker's hotspot JSON helper.
using System.Text.Json;
using Dorrinor.Core.Models;
using Microsoft.Extensions.Logging;

namespace Dorrinor.Core.FormSetDC;

public static class UnifiedHotspotHelper
{
    /// <summary>camelCase on write (the JS viewers read it); case-insensitive on read.</summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static string Serialize(UnifiedHotspotConfig config) =>
        JsonSerializer.Serialize(config ?? new UnifiedHotspotConfig(), Options);

    /// <summary>Reads a hotspot configuration (form_question.image_hotspots); null for empty or bad JSON (logged).</summary>
    public static UnifiedHotspotConfig? Deserialize(string? json, ILogger? logger)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            var config = JsonSerializer.Deserialize<UnifiedHotspotConfig>(json, Options);
            if (config != null)
                config.Hotspots ??= new List<UnifiedHotspot>();
            return config;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            logger?.LogWarning(ex, "热点配置 JSON 解析失败 (hotspot JSON could not be read): {Json}", json.Length > 200 ? json[..200] : json);
            return null;
        }
    }
}
