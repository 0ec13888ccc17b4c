// 替身(stand-in)自有的表:厂商库把答案、子记录和耗材存在它自己的表里(看不到),这里用这些表代替。
// The stand-ins' own tables: where the maker's library keeps answers, sub-records (sub cards) and consumables
// is not visible, so the stand-in IFormsetService and ConsumableDataService keep them here.
namespace Dorrinor.Models;

/// <summary>One answer: the value of a question in a patient event, optionally inside a sub card.</summary>
public class form_answer
{
    public Guid id { get; set; }
    public Guid patient_event_id { get; set; }
    public Guid question_id { get; set; }
    /// <summary>The sub card (record of a "multiple" card) the answer belongs to; null outside sub cards.</summary>
    public Guid? sub_card_id { get; set; }
    /// <summary>The value as JSON (string, number, date, string array, …).</summary>
    public string? value_json { get; set; }
}

/// <summary>One record (sub card) of a "multiple" card in a patient event. Its id is the sub card id.</summary>
public class form_sub_card
{
    public Guid id { get; set; }
    public Guid patient_event_id { get; set; }
    public Guid card_id { get; set; }
    /// <summary>The enclosing sub card when the multiple card is nested in another one.</summary>
    public Guid? parent_sub_card_id { get; set; }
    public int sort_index { get; set; }
    public DateTime? record_time { get; set; }
    public DateTime created_at { get; set; }
    public string? created_by { get; set; }
    public DateTime? updated_at { get; set; }
    public string? updated_by { get; set; }
}

/// <summary>One consumable record of a consumable question (data_type "耗材").</summary>
public class consumable_usage
{
    public Guid id { get; set; }
    public Guid patient_event_id { get; set; }
    public Guid question_id { get; set; }
    public Guid? sub_card_id { get; set; }
    public Guid consumable_config_id { get; set; }
    public int sort_order { get; set; }
    /// <summary>JSON object attribute code → selected value.</summary>
    public string selected_values_json { get; set; } = "{}";
}

/// <summary>A consumable configuration: its attributes (JSON array of ConsumableAttributeDefDto).</summary>
public class consumable_config
{
    public Guid id { get; set; }
    public string name { get; set; } = string.Empty;
    /// <summary>JSON array of attribute definitions (Code, Name, DataType, ParentCode, IsRequired, SortOrder, Unit, RangeExpression, VisibleWhenParentValue).</summary>
    public string? attribute_defs_json { get; set; }
}

/// <summary>One selectable value of a "选择" attribute; parent_id links it to the selected option of the parent attribute.</summary>
public class consumable_property_option
{
    public Guid id { get; set; }
    public Guid config_id { get; set; }
    public string attr_code { get; set; } = string.Empty;
    public Guid? parent_id { get; set; }
    public string value { get; set; } = string.Empty;
    /// <summary>Display order (then value).</summary>
    public int sort_order { get; set; }
}
