// 替身(stand-in):代替厂商的 Dorrinor.Models 程序集(病例事件、审核、AI 摘要缓存、用户),只含本库调用的成员。
// Stand-in for the maker's Dorrinor.Models assembly: case entities, only the members the library uses.
namespace Dorrinor.Models;

/// <summary>患者事件(patient event): one filled-in instance of a form set.</summary>
public class patient_event
{
    public Guid id { get; set; }
    public Guid patient_id { get; set; }
    public Guid form_set_id { get; set; }
    public Guid project_id { get; set; }
    /// <summary>e.g. "待录入", "待审核", "已审核", "已归档", "审核不通过".</summary>
    public string? event_status { get; set; }
}

/// <summary>Audit state of one form of one patient event (composite key patient_event_id + form_id).</summary>
public class patient_event_form_audit_state
{
    public Guid patient_event_id { get; set; }
    public Guid form_id { get; set; }
    public string? audit_status { get; set; }
    public DateTime? last_updated { get; set; }
}

/// <summary>Cached AI summary of a patient event's answers.</summary>
public class form_ai_summary_cache
{
    public Guid id { get; set; }
    public Guid patient_event_id { get; set; }
    public string raw_data_hash { get; set; } = string.Empty;
    public string summary_content { get; set; } = string.Empty;
    public string? model_name { get; set; }
    public DateTime create_time { get; set; }
    public DateTime? update_time { get; set; }
}

/// <summary>System user.</summary>
public class sys_user
{
    public Guid id { get; set; }
    public string account { get; set; } = string.Empty;
    public string? display_name { get; set; }
}

/// <summary>项目成员及其角色(项目用户题按角色列出候选用户)。</summary>
public class sys_project_user
{
    public Guid project_id { get; set; }
    public Guid user_id { get; set; }
    public string role_name { get; set; } = string.Empty;
}
