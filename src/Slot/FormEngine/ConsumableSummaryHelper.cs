/*
 * Builds a one-line text summary of the consumable usage records saved for a form question.
 * BuildQuestionSummaryAsync loads the question's consumable config and saved usages. It derives
 * ordered attribute definitions from the config, renders each usage as name–value pairs, and joins
 * the rows. A missing or empty config id, no patient event, no usages, only blank rows or a thrown
 * exception each produce an empty string.
 */
using Dorrinor.Core.FormSetDC;
using Dorrinor.Models;
using Microsoft.Extensions.Logging;

namespace Dorrinor.FormSetLib.Slot.FormEngine;

internal static class ConsumableSummaryHelper
{
    public static async Task<string> BuildQuestionSummaryAsync(
        IConsumableDataService consumableDataService,
        IFormsetService formSetService,
        form_question question,
        Guid? subCardId,
        ILogger? logger = null)
    {
        // Returns early without any service call when there is no usable config id or no patient
        // event.
        if (!question.consumable_config_id.HasValue || question.consumable_config_id.Value == Guid.Empty || formSetService.PatientEventID == Guid.Empty)
            return string.Empty;

        try
        {
            // The config may come back null; GetConsumableAttributeDefs then yields no
            // definitions, and the raw key–value fallback is used.
            var config = await consumableDataService.GetConfigAsync(question.consumable_config_id.Value);
            var usages = await consumableDataService.GetUsageAsync(formSetService.PatientEventID, question.id, subCardId);
            if (usages == null || usages.Count == 0)
                return string.Empty;

            var attrDefs = GetConsumableAttributeDefs(config);
            // Rows are ordered by SortOrder, and rows that render blank are dropped before
            // counting.
            var lines = usages
                .OrderBy(usage => usage.SortOrder)
                .Select(usage => BuildConsumableRecordSummary(usage, attrDefs))
                .Where(text => !string.IsNullOrWhiteSpace(text))
                .ToList();

            if (lines.Count == 0)
                return string.Empty;

            // A single row is returned bare. Several rows each get a one-based numbered prefix and
            // are joined with the full-width semicolon, so rows A and B read as item 1 then item
            // 2.
            return lines.Count == 1
                ? lines[0]
                : string.Join("；", lines.Select((text, index) => $"第{index + 1}条：{text}"));
        }
        catch (Exception ex)
        {
            // The error is logged only when a logger was supplied; the caller receives an empty
            // string either way.
            logger?.LogError(ex, "构建耗材摘要失败，QuestionId: {QuestionId}", question.id);
            return string.Empty;
        }
    }

    private static List<ConsumableAttributeDefDto> GetConsumableAttributeDefs(ConsumableConfigDto? config)
    {
        if (config == null)
            return new List<ConsumableAttributeDefDto>();

        // Explicit definitions take priority when present. Those with blank codes are removed and
        // the rest are ordered by SortOrder.
        if (config.AttributeDefs?.Any() == true)
        {
            return config.AttributeDefs
                .Where(attr => !string.IsNullOrWhiteSpace(attr.Code))
                .OrderBy(attr => attr.SortOrder)
                .ToList();
        }

        // The fallback pairs the parallel lists by index. With codes [a, b] and names [x], a is
        // named x and b is named b. A missing input type falls back to the "选择" type.
        return config.AttributeCodes
            .Select((code, index) => new ConsumableAttributeDefDto
            {
                Code = code,
                Name = config.AttributeNames.Count > index ? config.AttributeNames[index] : code,
                DataType = config.AttributeInputTypes.Count > index ? config.AttributeInputTypes[index] : "选择",
                SortOrder = index
            })
            .Where(attr => !string.IsNullOrWhiteSpace(attr.Code))
            .ToList();
    }

    private static string BuildConsumableRecordSummary(
        ConsumableUsageDto usage,
        IReadOnlyList<ConsumableAttributeDefDto> attrDefs)
    {
        // A null value map is treated as empty, which yields an empty summary.
        var selectedValues = usage.SelectedValues ?? new Dictionary<string, string>(StringComparer.Ordinal);
        if (selectedValues.Count == 0)
            return string.Empty;

        if (attrDefs.Count == 0)
        {
            // Without definitions, the raw key–value pairs are emitted in dictionary order, and
            // blank values are skipped.
            return string.Join("、",
                selectedValues
                    .Where(pair => !string.IsNullOrWhiteSpace(pair.Value))
                    .Select(pair => pair.Key + "：" + pair.Value));
        }

        var parts = new List<string>();
        // With definitions, output order follows the definitions, and selected values whose codes
        // have no definition are omitted.
        foreach (var attr in attrDefs)
        {
            if (string.IsNullOrWhiteSpace(attr.Code))
                continue;
            if (!selectedValues.TryGetValue(attr.Code, out var value) || string.IsNullOrWhiteSpace(value))
                continue;

            parts.Add(GetConsumableAttributeDisplayName(attr) + "：" + FormatConsumableAttributeValue(attr, value));
        }

        return string.Join("、", parts);
    }

    private static string GetConsumableAttributeDisplayName(ConsumableAttributeDefDto attr)
    {
        if (!string.IsNullOrWhiteSpace(attr.Name))
            return attr.Name;

        return attr.Code;
    }

    private static string FormatConsumableAttributeValue(ConsumableAttributeDefDto attr, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        // A unit is appended only when the trimmed DataType equals "数值", ignoring case. For
        // example, value "5" with unit "ml" becomes "5 ml"; other types return the value
        // unchanged.
        if (!string.Equals(attr.DataType?.Trim(), "数值", StringComparison.OrdinalIgnoreCase))
            return value;

        if (string.IsNullOrWhiteSpace(attr.Unit))
            return value;

        return value + " " + attr.Unit;
    }
}
