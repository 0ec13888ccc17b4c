/*
 * Holds JSON-bound settings for a coronary hotspot card: the questions it reads, mappings from
 * hotspots to option values, and per-question presets. Several settings exist under alias names.
 * The [JsonIgnore] Effective properties resolve these aliases in a fixed precedence, so callers
 * read one value and the resolved values are not written back out. CoronaryHotspotMapping trims
 * its strings and treats blank ones as absent. CoronaryHotspotRenderItem carries the image,
 * hotspots and selected ids used to draw a card.
 */
using System.Text.Json.Serialization;

namespace Dorrinor.FormSetLib.Slot.FormEngine;

public sealed class CoronaryHotspotCardConfig
{
    private const string HotspotColorBlue = "blue";
    private const string HotspotColorWhite = "white";

    public bool Enabled { get; set; } = true;
    public Guid? QuestionId { get; set; }
    public Guid? HotspotQuestionId { get; set; }
    public Guid? PrimaryQuestionId { get; set; }
    public Guid? KeyQuestionId { get; set; }
    public Guid? MajorQuestionId { get; set; }
    public Guid? SecondaryQuestionId { get; set; }
    public Guid? MinorQuestionId { get; set; }
    public List<CoronaryHotspotQuestionPreset> TargetQuestions { get; set; } = [];
    public List<CoronaryHotspotQuestionPreset> PresetQuestions { get; set; } = [];
    public List<CoronaryHotspotMapping> Mappings { get; set; } = [];
    public List<CoronaryHotspotMapping> Items { get; set; } = [];
    public bool ShowInPdf { get; set; }
    public int? EditMaxWidth { get; set; }
    public string? HotspotColorStyle { get; set; }

    [JsonIgnore]
    public Guid? EffectiveQuestionId => QuestionId ?? HotspotQuestionId;

    [JsonIgnore]
    public Guid? EffectiveKeyQuestionId => KeyQuestionId ?? PrimaryQuestionId ?? MajorQuestionId;

    [JsonIgnore]
    public Guid? EffectiveMajorQuestionId => PrimaryQuestionId ?? MajorQuestionId;

    [JsonIgnore]
    public Guid? EffectiveMinorQuestionId => SecondaryQuestionId ?? MinorQuestionId;

    [JsonIgnore]
    public string EffectiveHotspotColorStyle =>
        string.Equals(HotspotColorStyle?.Trim(), HotspotColorBlue, StringComparison.OrdinalIgnoreCase)
            ? HotspotColorBlue
            : HotspotColorWhite;

    [JsonIgnore]
    public IReadOnlyList<CoronaryHotspotMapping> EffectiveMappings =>
        Mappings?.Count > 0 ? Mappings : Items ?? [];
}

public sealed class CoronaryHotspotMapping
{
    public string? Hotspot { get; set; }
    public string? FullName { get; set; }
    public string? KeyOption { get; set; }
    public Guid? PrimaryQuestionId { get; set; }
    public string? PrimaryValue { get; set; }
    public Guid? MajorQuestionId { get; set; }
    public string? MajorValue { get; set; }
    public Guid? SecondaryQuestionId { get; set; }
    public string? SecondaryValue { get; set; }
    public Guid? MinorQuestionId { get; set; }
    public string? MinorValue { get; set; }
    public List<CoronaryHotspotQuestionPreset> Presets { get; set; } = [];

    [JsonIgnore]
    public string? EffectiveHotspot => Normalize(Hotspot) ?? Normalize(FullName);

    [JsonIgnore]
    public string? EffectiveKeyOption => Normalize(KeyOption) ?? Normalize(PrimaryValue) ?? Normalize(MajorValue);

    [JsonIgnore]
    public string? EffectivePrimaryValue => Normalize(PrimaryValue) ?? Normalize(MajorValue) ?? Normalize(KeyOption);

    [JsonIgnore]
    public string? EffectiveSecondaryValue => Normalize(SecondaryValue) ?? Normalize(MinorValue);

    public string? GetPresetValue(Guid? questionId)
    {
        if (!questionId.HasValue)
            return null;

        // Only the first preset with a matching id is used; later duplicates are ignored.
        var preset = Presets?.FirstOrDefault(item => item.QuestionId == questionId.Value);
        if (preset is null)
            return null;

        // The result is the first normalized value, where entries from Values come before the
        // single Value.
        return NormalizePresetValues(preset).FirstOrDefault();
    }

    private static string? Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static List<string> NormalizePresetValues(CoronaryHotspotQuestionPreset preset)
    {
        // A null Values list counts as empty. Blank entries are dropped and the rest are trimmed.
        var values = preset.Values?
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .ToList() ?? [];

        if (!string.IsNullOrWhiteSpace(preset.Value))
            values.Add(preset.Value.Trim());

        // The ordinal Distinct keeps the first occurrence in order. Values [" a", "b"] with Value
        // "a" give [a, b], so the preset value is "a".
        return values
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }
}

/// <summary>
/// Both Values and the single Value feed the mapping's preset lookup, with the list entries taking
/// precedence.
/// </summary>
public sealed class CoronaryHotspotQuestionPreset
{
    public Guid? QuestionId { get; set; }
    public string? DisplayName { get; set; }
    public string? ColumnName { get; set; }
    public string? FieldKey { get; set; }
    public List<string> Values { get; set; } = [];
    public string? Value { get; set; }
}

public sealed class CoronaryHotspotRenderItem
{
    public string Title { get; set; } = string.Empty;
    public string ImageUrl { get; set; } = string.Empty;
    public int? ImageWidth { get; set; }
    public int? ImageHeight { get; set; }
    public List<Dorrinor.Core.Models.UnifiedHotspot> Hotspots { get; set; } = [];
    public List<string> SelectedIds { get; set; } = [];
    /// <summary>
    /// The default matches the white fallback of EffectiveHotspotColorStyle.
    /// </summary>
    public string HotspotColorStyle { get; set; } = "white";
}
