using System.Globalization;
using System.Text.Json;
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Models;
using Dorrinor.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dorrinor.FormSetLib.Slot.FormEngine;

/// <summary>
/// 冠脉热点多记录卡片的配置解析与数据辅助：
/// 从 form_card.parameter 读取 CoronaryHotspotCardConfig，从热点题读取图片与热点，
/// 根据已有记录计算已选热点，点击热点新增记录时按映射写入预设答案。
/// </summary>
public static class CoronaryHotspotCardConfigHelper
{
    /// <summary>card.parameter 中冠脉热点配置所在的属性名</summary>
    private const string ConfigPropertyName = "coronaryHotspot";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    /// <summary>
    /// 解析卡片参数中的冠脉热点配置；未配置或解析失败时返回 null
    /// </summary>
    public static CoronaryHotspotCardConfig? Parse(string? cardParameter, ILogger? logger = null)
    {
        if (string.IsNullOrWhiteSpace(cardParameter)) return null;

        try
        {
            // The root must be an object whose "coronaryHotspot" property is itself an object,
            // e.g. {"coronaryHotspot": {...}}. Any other shape returns null without logging.
            using var document = JsonDocument.Parse(cardParameter, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            var root = document.RootElement;
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty(ConfigPropertyName, out var config)
                && config.ValueKind == JsonValueKind.Object
                    ? config.Deserialize<CoronaryHotspotCardConfig>(JsonOptions)
                    : null;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
        {
            // Only JSON, format and invalid-operation errors are turned into null; other
            // exceptions propagate.
            logger?.LogWarning(ex, "冠脉热点卡片配置解析失败: {Parameter}", cardParameter);
            return null;
        }
    }

    /// <summary>
    /// 按配置的 QuestionId / HotspotQuestionId 在表单集中查找热点题
    /// </summary>
    public static form_question? FindHotspotQuestion(IFormsetService formSetService, CoronaryHotspotCardConfig config)
    {
        var questionId = config?.EffectiveQuestionId;
        if (formSetService?.FormSet == null || questionId == null) return null;

        // Top-level questions are checked before questions nested in form cards, so an id found in
        // both resolves to the top-level one.
        return formSetService.FormSet.form_question?.FirstOrDefault(question => question.id == questionId.Value)
            ?? formSetService.FormSet.form_form?
                .SelectMany(form => form.form_card ?? Enumerable.Empty<form_card>())
                .SelectMany(card => card.form_question ?? Enumerable.Empty<form_question>())
                .FirstOrDefault(question => question.id == questionId.Value);
    }

    /// <summary>
    /// 热点题的热点列表（优先取运行时配置 image_hotspots，其次取题目自身配置）
    /// </summary>
    public static List<UnifiedHotspot> GetHotspots(IFormsetService formSetService, form_question? hotspotQuestion, Guid? subCardId, ILogger? logger)
    {
        var json = GetHotspotsJson(formSetService, hotspotQuestion, subCardId);
        if (json == null) return new List<UnifiedHotspot>();

        var config = UnifiedHotspotHelper.Deserialize(json, logger ?? NullLogger.Instance);
        // FullName is the key that mappings and selection compare against, so hotspots without one
        // are dropped.
        return config?.Hotspots?.Where(hotspot => !string.IsNullOrWhiteSpace(hotspot.FullName)).ToList() ?? new List<UnifiedHotspot>();
    }

    /// <summary>
    /// 热点题的图片地址（优先取运行时配置 image_hotspot_url，其次取题目自身配置）
    /// </summary>
    public static string? GetImageUrl(IFormsetService formSetService, form_question? hotspotQuestion, Guid? subCardId, ILogger? logger)
    {
        if (hotspotQuestion == null) return null;

        // The per-record runtime value takes priority. Blank or whitespace values fall through to
        // the question's own setting.
        var url = NormalizeText(formSetService?.GetQuestionConfigValue(hotspotQuestion, "image_hotspot_url", subCardId))
            ?? NormalizeText(hotspotQuestion.image_hotspot_url);
        if (url == null)
        {
            logger?.LogDebug("冠脉热点题未配置图片: {QuestionId}", hotspotQuestion.id);
        }
        return url;
    }

    /// <summary>
    /// 图片渲染尺寸（热点 JSON 根上的 image_width / image_height，均为正整数才有效）
    /// </summary>
    public static (int? Width, int? Height) GetImageSize(IFormsetService formSetService, form_question? hotspotQuestion, Guid? subCardId, ILogger? logger)
    {
        var root = ParseHotspotsRoot(formSetService, hotspotQuestion, subCardId, logger);
        if (root == null) return (null, null);

        return (ReadPositiveInt(root.Value, "image_width"), ReadPositiveInt(root.Value, "image_height"));
    }

    /// <summary>
    /// 热点 JSON 中配置的热点颜色风格（blue / white）；未配置时返回 null，由调用方回退到卡片配置
    /// </summary>
    public static string? GetHotspotColorStyle(IFormsetService formSetService, form_question? hotspotQuestion, Guid? subCardId, ILogger? logger)
    {
        var root = ParseHotspotsRoot(formSetService, hotspotQuestion, subCardId, logger);
        if (root == null) return null;

        if (root.Value.TryGetProperty("hotspot_color_style", out var element) && element.ValueKind == JsonValueKind.String
            && NormalizeText(element.GetString()) is { } style)
        {
            // Any value other than "blue", compared case-insensitively, is reported as "white".
            return string.Equals(style, "blue", StringComparison.OrdinalIgnoreCase) ? "blue" : "white";
        }
        return null;
    }

    /// <summary>
    /// 已选热点：当前父记录下已有某条记录与热点映射的标识答案（关键题 / 主要题 / 次要题，都没有时用预设题）全部一致，则该热点视为已选
    /// </summary>
    public static List<string> GetSelectedHotspotIds(
        IFormsetService formSetService,
        form_card card,
        Guid? parentSubCardId,
        CoronaryHotspotCardConfig config,
        form_question? keyQuestion,
        IReadOnlyCollection<form_question> presetQuestions,
        IEnumerable<UnifiedHotspot> hotspots)
    {
        var selected = new List<string>();
        if (formSetService == null || card == null || config == null) return selected;

        var subCardIds = formSetService.GetSubCardIdList(card.id, parentSubCardId) ?? new List<Guid>();
        if (subCardIds.Count == 0) return selected;

        // Mappings are matched to hotspots by exact, case-sensitive FullName. A mapping whose
        // hotspot is not in the current list is ignored.
        var hotspotNames = hotspots?.Select(hotspot => hotspot.FullName).ToHashSet(StringComparer.Ordinal) ?? new HashSet<string>();

        foreach (var mapping in config.EffectiveMappings)
        {
            var hotspot = mapping.EffectiveHotspot;
            if (hotspot == null || !hotspotNames.Contains(hotspot) || selected.Contains(hotspot)) continue;

            var expected = GetIdentityAnswers(config, mapping, keyQuestion, presetQuestions);
            // Without this check, All() on an empty list would be true and every record would
            // match, marking the hotspot as selected.
            if (expected.Count == 0) continue;

            // The hotspot counts as selected if at least one record under the parent matches every
            // expected answer.
            var matched = subCardIds.Any(subCardId => expected.All(item =>
                AnswerMatches(formSetService.GetQuestionValue(item.Question, subCardId), item.Value)));
            if (matched) selected.Add(hotspot);
        }

        return selected;
    }

    /// <summary>
    /// 把热点映射的预设答案写入新建的记录（关键题已由调用方写入，这里跳过）
    /// </summary>
    public static async Task ApplyMappingAsync(
        IFormsetService formSetService,
        CoronaryHotspotCardConfig config,
        CoronaryHotspotMapping mapping,
        form_question? keyQuestion,
        IReadOnlyCollection<form_question> presetQuestions,
        Guid subCardId)
    {
        if (formSetService == null || config == null || mapping == null) return;

        // Each question is written at most once. The key question is never rewritten, and
        // major/minor answers take precedence over a preset that targets the same question.
        var written = new HashSet<Guid>();
        if (keyQuestion != null) written.Add(keyQuestion.id);

        // 主要 / 次要题
        foreach (var (question, value) in GetMajorMinorAnswers(config, mapping, presetQuestions))
        {
            if (written.Add(question.id))
            {
                await SetValueAsync(formSetService, question, [value], subCardId);
            }
        }

        // 其余预设题
        foreach (var preset in mapping.Presets ?? [])
        {
            var question = ResolvePresetQuestion(preset, config, presetQuestions);
            var values = GetPresetValues(preset);
            if (question == null || values.Count == 0 || !written.Add(question.id)) continue;

            await SetValueAsync(formSetService, question, values, subCardId);
        }
    }

    #region 内部方法

    private static string? NormalizeText(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string? GetHotspotsJson(IFormsetService formSetService, form_question? hotspotQuestion, Guid? subCardId)
    {
        if (hotspotQuestion == null) return null;

        return NormalizeText(formSetService?.GetQuestionConfigValue(hotspotQuestion, "image_hotspots", subCardId))
            ?? NormalizeText(hotspotQuestion.image_hotspots);
    }

    private static JsonElement? ParseHotspotsRoot(IFormsetService formSetService, form_question? hotspotQuestion, Guid? subCardId, ILogger? logger)
    {
        var json = GetHotspotsJson(formSetService, hotspotQuestion, subCardId);
        if (json == null) return null;

        try
        {
            using var document = JsonDocument.Parse(json);
            // The clone is required because the document is disposed when this method returns. Its
            // RootElement would be unusable after that.
            return document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.Clone() : null;
        }
        catch (JsonException ex)
        {
            // The null-forgiving operator holds here because GetHotspotsJson returns null when the
            // question is null.
            logger?.LogWarning(ex, "冠脉热点 JSON 解析失败: {QuestionId}", hotspotQuestion!.id);
            return null;
        }
    }

    /// <summary>
    /// Fractional, out-of-range, zero and negative numbers all yield null.
    /// </summary>
    private static int? ReadPositiveInt(JsonElement root, string propertyName) =>
        root.TryGetProperty(propertyName, out var element)
        && element.ValueKind == JsonValueKind.Number
        && element.TryGetInt32(out var value)
        && value > 0
            ? value
            : null;

    private static form_question? FindQuestion(Guid? questionId, IReadOnlyCollection<form_question> questions) =>
        questionId == null ? null : questions?.FirstOrDefault(question => question.id == questionId.Value);

    /// <summary>
    /// 映射的主要 / 次要题答案（题目 Id 优先取映射自身，其次取卡片配置）
    /// </summary>
    private static List<(form_question Question, string Value)> GetMajorMinorAnswers(
        CoronaryHotspotCardConfig config,
        CoronaryHotspotMapping mapping,
        IReadOnlyCollection<form_question> questions)
    {
        var result = new List<(form_question, string)>();

        // The question id is chosen as Primary, then Major, then the card default. The value comes
        // from a preset for that id first, then the mapping's primary value.
        var majorId = mapping.PrimaryQuestionId ?? mapping.MajorQuestionId ?? config.EffectiveMajorQuestionId;
        var major = FindQuestion(majorId, questions);
        var majorValue = mapping.GetPresetValue(majorId) ?? mapping.EffectivePrimaryValue;
        if (major != null && majorValue != null) result.Add((major, majorValue));

        var minorId = mapping.SecondaryQuestionId ?? mapping.MinorQuestionId ?? config.EffectiveMinorQuestionId;
        var minor = FindQuestion(minorId, questions);
        var minorValue = mapping.GetPresetValue(minorId) ?? mapping.EffectiveSecondaryValue;
        // When major and minor resolve to the same question, only the major answer is kept.
        if (minor != null && minorValue != null && minor.id != major?.id) result.Add((minor, minorValue));

        return result;
    }

    /// <summary>
    /// 判断记录是否对应某个映射时要比对的答案：关键题 + 主要/次要题；都没有时退回到预设题
    /// </summary>
    private static List<(form_question Question, string Value)> GetIdentityAnswers(
        CoronaryHotspotCardConfig config,
        CoronaryHotspotMapping mapping,
        form_question? keyQuestion,
        IReadOnlyCollection<form_question> questions)
    {
        var result = new List<(form_question Question, string Value)>();

        if (keyQuestion != null && (mapping.GetPresetValue(keyQuestion.id) ?? mapping.EffectiveKeyOption) is { } keyValue)
        {
            result.Add((keyQuestion, keyValue));
        }

        // The key question is excluded so it is not compared twice with possibly different values.
        result.AddRange(GetMajorMinorAnswers(config, mapping, questions)
            .Where(item => item.Question.id != keyQuestion?.id));

        // Presets serve as identity only when there is no key, major or minor answer.
        if (result.Count > 0) return result;

        foreach (var preset in mapping.Presets ?? [])
        {
            var question = ResolvePresetQuestion(preset, config, questions);
            // Only the first normalized value of each preset takes part in matching.
            var value = GetPresetValues(preset).FirstOrDefault();
            if (question != null && value != null && result.All(item => item.Question.id != question.id))
            {
                result.Add((question, value));
            }
        }
        return result;
    }

    /// <summary>
    /// 找到预设对应的题目：先按 QuestionId；再按 FieldKey / ColumnName / DisplayName 到卡片配置的
    /// TargetQuestions / PresetQuestions 中找声明的 QuestionId；最后按题目显示名匹配
    /// </summary>
    private static form_question? ResolvePresetQuestion(
        CoronaryHotspotQuestionPreset preset,
        CoronaryHotspotCardConfig config,
        IReadOnlyCollection<form_question> questions)
    {
        var byId = FindQuestion(preset.QuestionId, questions);
        if (byId != null) return byId;

        // TargetQuestions are searched before PresetQuestions. Any one of the three keys matching,
        // case-insensitively, is enough, and blank keys never match.
        var declared = (config.TargetQuestions ?? []).Concat(config.PresetQuestions ?? [])
            .FirstOrDefault(item => SameKey(item.FieldKey, preset.FieldKey)
                || SameKey(item.ColumnName, preset.ColumnName)
                || SameKey(item.DisplayName, preset.DisplayName));

        var declaredQuestion = FindQuestion(declared?.QuestionId, questions);
        if (declaredQuestion != null) return declaredQuestion;

        // The display-name match is case-sensitive; only the question's name is trimmed.
        var displayName = NormalizeText(preset.DisplayName) ?? NormalizeText(declared?.DisplayName);
        return displayName == null
            ? null
            : questions?.FirstOrDefault(question => string.Equals(question.display_name?.Trim(), displayName, StringComparison.Ordinal));
    }

    private static bool SameKey(string? left, string? right) =>
        NormalizeText(left) is { } l && NormalizeText(right) is { } r && string.Equals(l, r, StringComparison.OrdinalIgnoreCase);

    private static List<string> GetPresetValues(CoronaryHotspotQuestionPreset preset)
    {
        var values = preset.Values?
            .Select(NormalizeText)
            .Where(value => value != null)
            .Select(value => value!)
            .ToList() ?? new List<string>();

        // The single Value is appended after Values. Distinct keeps first-occurrence order, e.g.
        // Values [" A ","B"] plus Value "A" gives ["A","B"].
        if (NormalizeText(preset.Value) is { } single) values.Add(single);

        return values.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// 按题目类型把预设文字转换为答案后写入（耗材、文件题不支持预设）
    /// </summary>
    private static async Task SetValueAsync(IFormsetService formSetService, form_question question, List<string> values, Guid subCardId)
    {
        object? value;
        switch (question.data_type)
        {
            case "选择":
                // A single-choice question keeps only the first value.
                value = question.select_is_multiple_choice ? values : values.Take(1).ToList();
                break;
            case "数值":
                // Callers never pass an empty list. A value that does not parse under the
                // invariant culture skips the write silently; NumberStyles.Number accepts
                // "1,234.5".
                if (!decimal.TryParse(values[0], NumberStyles.Number, CultureInfo.InvariantCulture, out var number)) return;
                value = number;
                break;
            case "日期":
                if (!DateTime.TryParse(values[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) return;
                value = date;
                break;
            case "耗材":
            case "文件":
                return;
            default:
                // Text questions receive all values joined with "、".
                value = string.Join("、", values);
                break;
        }

        await formSetService.SetQuestionValue(
            question,
            value,
            subCardId: subCardId,
            isSubCard: true,
            saveImmediately: true);
    }

    /// <summary>
    /// 记录中的答案是否等于期望值（选择题答案为字符串列表，包含即可）
    /// </summary>
    private static bool AnswerMatches(object? answer, string expected)
    {
        switch (answer)
        {
            case null:
                return false;
            case string text:
                // Expected values are already trimmed, so only the stored answer needs trimming
                // before the ordinal compare.
                return string.Equals(text.Trim(), expected, StringComparison.Ordinal);
            case IEnumerable<string> list:
                return list.Any(item => string.Equals(item?.Trim(), expected, StringComparison.Ordinal));
            case decimal number:
                // The comparison is numeric, so "1.50" matches 1.5m.
                return decimal.TryParse(expected, NumberStyles.Number, CultureInfo.InvariantCulture, out var expectedNumber) && number == expectedNumber;
            default:
                return string.Equals(Convert.ToString(answer, CultureInfo.InvariantCulture)?.Trim(), expected, StringComparison.Ordinal);
        }
    }

    #endregion
}
