// 替身(stand-in):代替厂商 Dorrinor.Core.FormSetDC 中的耗材 DTO,只含本库调用的成员。
// Stand-in for the maker's consumable DTOs.
namespace Dorrinor.Core.FormSetDC;

/// <summary>One attribute of a consumable configuration.</summary>
public class ConsumableAttributeDefDto
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>"选择" (choice), "文本" (text) or "数值" (number).</summary>
    public string DataType { get; set; } = "选择";
    /// <summary>Code of the parent attribute (its options depend on the parent's selected option).</summary>
    public string? ParentCode { get; set; }
    /// <summary>The attribute is shown only when the parent's value equals this (when set).</summary>
    public string? VisibleWhenParentValue { get; set; }
    public bool IsRequired { get; set; }
    public int SortOrder { get; set; }
    /// <summary>Unit of a "数值" attribute.</summary>
    public string? Unit { get; set; }
    /// <summary>Allowed range of a "数值" attribute, e.g. "0-100".</summary>
    public string? RangeExpression { get; set; }
}

public class ConsumableConfigDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public List<ConsumableAttributeDefDto> AttributeDefs { get; set; } = new();
    /// <summary>Legacy flat view of <see cref="AttributeDefs"/>: codes, names and input types by index.</summary>
    public List<string> AttributeCodes { get; set; } = new();
    public List<string> AttributeNames { get; set; } = new();
    public List<string> AttributeInputTypes { get; set; } = new();
}

/// <summary>One consumable record of a question.</summary>
public class ConsumableUsageDto
{
    /// <summary>Null for a record not yet saved.</summary>
    public Guid? Id { get; set; }
    public Guid ConsumableConfigId { get; set; }
    /// <summary>Attribute code → selected / entered value.</summary>
    public Dictionary<string, string> SelectedValues { get; set; } = new(StringComparer.Ordinal);
    public int SortOrder { get; set; }
    /// <summary>The sub card the record belongs to, if any.</summary>
    public Guid? CardSubId { get; set; }
}

/// <summary>One selectable value of a "选择" attribute.</summary>
public class PropertyOptionDto
{
    public Guid Id { get; set; }
    public string Value { get; set; } = string.Empty;
}
