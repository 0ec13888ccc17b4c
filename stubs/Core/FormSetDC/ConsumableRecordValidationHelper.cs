// 替身(stand-in):代替厂商 Dorrinor.Core.FormSetDC 中的 ConsumableRecordValidationHelper。
// Stand-in for the maker's consumable record validation (used when a required consumable question is checked).
namespace Dorrinor.Core.FormSetDC;

public static class ConsumableRecordValidationHelper
{
    /// <summary>
    /// True when at least one record exists and every record is valid. A record is valid when it has at least one
    /// non-empty value and every required attribute that is shown for it has a non-empty value. An attribute is
    /// shown when it has no parent, or its parent is shown, has a value and (if VisibleWhenParentValue is set)
    /// that value equals VisibleWhenParentValue — the rule DorrinorFormQuestionConsumable uses.
    /// </summary>
    public static bool HasValidRecords(IEnumerable<ConsumableAttributeDefDto>? attributeDefs, IEnumerable<ConsumableUsageDto>? records)
    {
        var recordList = records?.ToList() ?? new List<ConsumableUsageDto>();
        if (recordList.Count == 0)
            return false;

        var defs = (attributeDefs ?? Enumerable.Empty<ConsumableAttributeDefDto>())
            .Where(d => !string.IsNullOrWhiteSpace(d.Code))
            .GroupBy(d => d.Code.Trim(), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        return recordList.All(record => IsValid(record, defs));
    }

    private static bool IsValid(ConsumableUsageDto record, Dictionary<string, ConsumableAttributeDefDto> defs)
    {
        var values = record.SelectedValues ?? new Dictionary<string, string>();
        if (!values.Values.Any(v => !string.IsNullOrWhiteSpace(v)))
            return false;

        foreach (var (code, def) in defs)
        {
            if (!def.IsRequired || !IsShown(def, values, defs, new HashSet<string>(StringComparer.Ordinal)))
                continue;
            if (!values.TryGetValue(code, out var value) || string.IsNullOrWhiteSpace(value))
                return false;
        }
        return true;
    }

    private static bool IsShown(ConsumableAttributeDefDto def, Dictionary<string, string> values,
        Dictionary<string, ConsumableAttributeDefDto> defs, HashSet<string> path)
    {
        if (!path.Add(def.Code.Trim()))
            return false;
        var parentCode = def.ParentCode?.Trim();
        if (string.IsNullOrEmpty(parentCode) || !defs.TryGetValue(parentCode, out var parent))
            return true;
        if (!IsShown(parent, values, defs, path))
            return false;
        if (!values.TryGetValue(parent.Code.Trim(), out var parentValue) || string.IsNullOrWhiteSpace(parentValue))
            return false;
        return string.IsNullOrWhiteSpace(def.VisibleWhenParentValue)
               || string.Equals(parentValue, def.VisibleWhenParentValue.Trim(), StringComparison.Ordinal);
    }
}
