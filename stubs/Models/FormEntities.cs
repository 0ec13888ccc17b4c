// 替身(stand-in):代替厂商的 Dorrinor.Models 程序集(表单结构实体),只含本库调用的成员。
// Stand-in for the maker's Dorrinor.Models assembly: form-structure entities, only the members the library uses.
namespace Dorrinor.Models;

/// <summary>表单集(form set): forms, cards and questions of one case-report set.</summary>
public class form_form_set
{
    public Guid id { get; set; }
    public Guid project_id { get; set; }
    public string name { get; set; } = string.Empty;

    public virtual ICollection<form_form> form_form { get; set; } = new List<form_form>();
    public virtual ICollection<form_card> form_card { get; set; } = new List<form_card>();
    public virtual ICollection<form_question> form_question { get; set; } = new List<form_question>();
}

/// <summary>表单(form) inside a form set.</summary>
public class form_form
{
    public Guid id { get; set; }
    public Guid form_set_id { get; set; }
    public string name { get; set; } = string.Empty;
    public bool is_hidden { get; set; }
    public int sort_index { get; set; }
    public string? group_name { get; set; }

    public virtual form_form_set? form_set { get; set; }
    public virtual ICollection<form_card> form_card { get; set; } = new List<form_card>();
    public virtual ICollection<form_question> form_question { get; set; } = new List<form_question>();
}

/// <summary>
/// 卡片(card). Cards form a tree through <see cref="parent_id"/> / <see cref="Inverseparent"/>;
/// siblings (cards and questions alike) are ordered as a linked list through pre_uid / next_uid.
/// </summary>
public class form_card
{
    public Guid id { get; set; }
    public Guid form_set_id { get; set; }
    public Guid form_id { get; set; }
    public Guid? parent_id { get; set; }
    public string name { get; set; } = string.Empty;
    /// <summary>"multiple" for a card with repeated sub-records (sub cards); other values are single cards.</summary>
    public string type { get; set; } = string.Empty;
    /// <summary>JSON settings of the card.</summary>
    public string? parameter { get; set; }
    public int? offset { get; set; }
    public Guid? related_form_id { get; set; }
    public Guid? related_card_id { get; set; }
    public Guid? pre_uid { get; set; }
    public Guid? next_uid { get; set; }

    public virtual form_form? form { get; set; }
    public virtual form_card? parent { get; set; }
    public virtual ICollection<form_card> Inverseparent { get; set; } = new List<form_card>();
    public virtual ICollection<form_question> form_question { get; set; } = new List<form_question>();
}

/// <summary>题目(question).</summary>
public class form_question
{
    public Guid id { get; set; }
    public Guid form_set_id { get; set; }
    public Guid form_id { get; set; }
    public Guid card_id { get; set; }
    public int sort_index { get; set; }
    public DateTime created_at { get; set; }
    public Guid? pre_uid { get; set; }
    public Guid? next_uid { get; set; }

    public string display_name { get; set; } = string.Empty;
    /// <summary>"文本", "数值", "日期", "选择", "文件", "耗材", …</summary>
    public string data_type { get; set; } = string.Empty;
    /// <summary>"dropdownlist", "image-hotspot", "model3d-hotspot", … or null.</summary>
    public string? display_component { get; set; }

    public bool is_required { get; set; }
    public bool is_disabled { get; set; }
    public bool is_show_label { get; set; }
    public bool is_tip_label { get; set; }
    public int? offset { get; set; }
    public int placeholder_width_ratio { get; set; }
    public string? label_text { get; set; }
    public string? prefix_text { get; set; }
    public string? suffix_text { get; set; }
    public string? prompt_text { get; set; }
    public string? dimension_text { get; set; }

    public int? text_width { get; set; }
    public int? text_max_length { get; set; }
    public bool text_is_multiple_line { get; set; }
    public string? text_default_value { get; set; }

    public decimal? number_min { get; set; }
    public decimal? number_max { get; set; }
    public decimal? number_default_value { get; set; }
    public int? number_decimal_places { get; set; }
    public bool? number_is_show_arrow { get; set; }
    public bool? number_is_show_brackets { get; set; }

    public string? date_format { get; set; }

    public bool select_is_multiple_choice { get; set; }
    /// <summary>Stored as a JSON array (see CubeDbContext).</summary>
    public List<string>? select_default_option { get; set; }
    /// <summary>The option list, in display order. Stored as a JSON array.</summary>
    public List<string>? select_sorted_option_subset { get; set; }
    /// <summary>Options that exclude every other option. Stored as a JSON array.</summary>
    public List<string>? select_no_others_allowed { get; set; }
    /// <summary>JSON configuration of the select question.</summary>
    public string? select_reserved6 { get; set; }

    public int? file_max_file_count { get; set; }

    public string? image_hotspot_url { get; set; }
    /// <summary>JSON of a UnifiedHotspotConfig.</summary>
    public string? image_hotspots { get; set; }
    public bool image_hotspot_is_show_options { get; set; }

    public Guid? consumable_config_id { get; set; }
    public Guid? column_definition_id { get; set; }

    public virtual form_card card { get; set; } = null!;
    public virtual form_form form { get; set; } = null!;
    public virtual form_form_set form_set { get; set; } = null!;
}

/// <summary>联动规则(linker rule): when a published object changes, the action runs on the subscribed objects.</summary>
public class form_linker_rule
{
    public Guid id { get; set; }
    /// <summary>The form set the rule belongs to (IStaticDataService.LinkerRules is keyed by it).</summary>
    public Guid form_set_id { get; set; }
    /// <summary>"form_question" or "form_card" (spelling as in the maker's schema).</summary>
    public string publish_obj_calss { get; set; } = string.Empty;
    /// <summary>Stored as a JSON array.</summary>
    public List<Guid>? publish_obj_id { get; set; }
    /// <summary>"form_question" or "form_card".</summary>
    public string subscribe_obj_calss { get; set; } = string.Empty;
    /// <summary>Stored as a JSON array.</summary>
    public List<Guid>? subscribe_obj_id { get; set; }
    public string action_function { get; set; } = string.Empty;
    /// <summary>Comma-separated parameters of the action.</summary>
    public string? parameters { get; set; }
}
