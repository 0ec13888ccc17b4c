// 替身(stand-in):代替厂商 Dorrinor.Core.FormSetDC 中的 IFormsetService 接口,只含本库调用的 30 个成员。
// Stand-in for the maker's IFormsetService: the form-filling service of one patient event (values, visibility,
// sub cards, completion). Its implementation and FormSetServiceFactory live elsewhere in the stubs.
using Dorrinor.Models;

namespace Dorrinor.Core.FormSetDC;

public interface IFormsetService
{
    // ---- structure and case ----

    /// <summary>The form set with its forms, cards and questions (navigations filled).</summary>
    form_form_set FormSet { get; }

    /// <summary>The patient event being filled in; null in preview / before loading.</summary>
    patient_event? PatientEvent { get; }

    /// <summary>Id of the patient event; Guid.Empty when there is none (preview).</summary>
    Guid PatientEventID { get; }

    FormsetServiceOptions Options { get; }

    /// <summary>Loads (or reloads) the structure of the form set.</summary>
    Task LoadStructureAsync(Guid formSetId);

    // ---- events ----

    /// <summary>Raised after a value of the form changed (also by <see cref="NotifyQuestionValueChanged"/>).</summary>
    event Action? OnQuestionValueChangedInForm;

    event Action? OnCompletionPercentageChanged;

    event Action<FormsetPerformanceMetrics>? PerformanceMetricsUpdated;

    void NotifyQuestionValueChanged();

    // ---- values ----

    /// <summary>The value of a question: string, List&lt;string&gt; (select / files), decimal?, DateTime?, … or null.</summary>
    object? GetQuestionValue(form_question question, Guid? subCardId = null);

    Task SetQuestionValue(
        form_question question,
        object? value,
        Guid? subCardId = null,
        bool triggerRules = true,
        bool syncRelatedQuestions = true,
        bool isSubCard = false,
        bool saveImmediately = false,
        bool skipLinkageRefresh = false,
        bool skipValueChangedNotification = false);

    /// <summary>A key of the question's JSON configuration (select_reserved6), or null.</summary>
    string? GetQuestionConfigValue(form_question question, string key, Guid? subCardId = null);

    /// <summary>The options currently allowed by linker rules; null means "all options".</summary>
    List<string>? GetQuestionVisibleOptions(form_question question, Guid? subCardId = null);

    /// <summary>Display names of the answers that setting <paramref name="value"/> would clear (for a confirmation).</summary>
    IEnumerable<string> GetAnswerClearChangeDisplayNames(form_question question, object? value, Guid? subCardId = null);

    /// <summary>Questions whose values are synchronised with this one.</summary>
    IEnumerable<form_question> GetRelatedQuestions(form_question question);

    /// <summary>True when the question's value changed in the last change notification.</summary>
    bool WasQuestionChanged(Guid questionId);

    Task RefreshLinkerRulesAsync();

    // ---- visibility ----

    /// <summary>Effective visibility of a question (rules and enclosing cards).</summary>
    bool TryGetQuestionStatus(form_question question, Guid? subCardId = null);

    /// <summary>Effective visibility of a card (its own status and its ancestors').</summary>
    bool TryGetCardStatus(Guid cardId, Guid? subCardId = null);

    /// <summary>The card's own visibility status, ignoring its ancestors.</summary>
    bool TryGetCardSelfStatus(Guid cardId, Guid? subCardId = null);

    /// <summary>
    /// The direct children of a card (child cards and questions) in linked-list order (pre_uid/next_uid).
    /// Item1 is the child's id; Item2 is the child itself, a <see cref="form_card"/> or a <see cref="form_question"/>.
    /// </summary>
    IEnumerable<(Guid Id, object Node)> GetSortedResultByCard(form_card card);

    // ---- sub cards (records of "multiple" cards) ----

    List<Guid> GetSubCardIdList(Guid cardId, Guid? parentSubCardId = null);

    /// <summary>Adds a record to a multiple card and returns its sub card id.</summary>
    Task<Guid> AddSubCard(Guid cardId, Guid? parentSubCardId = null);

    Task DeleteSubCard(Guid cardId, Guid subCardId);

    Task<bool> SetSubCardRecordTimeAsync(Guid cardId, Guid subCardId, DateTime? value);

    Task<Dictionary<Guid, SubCardAuditInfo>> GetSubCardAuditInfoMapAsync(Guid cardId, IEnumerable<Guid> subCardIds);

    // ---- completion ----

    /// <summary>Visible required questions without an answer.</summary>
    List<form_question> GetNoAnswerRequiredQuestionList();

    decimal GetFormSetCompletedPercent();

    decimal GetFormSetCompletedPercentNew();

    decimal GetFormCompletedPercent(Guid formId);
}

public class FormsetServiceOptions
{
    public bool IsPreview { get; set; }
}

/// <summary>Audit data of one sub card (record).</summary>
public class SubCardAuditInfo
{
    /// <summary>
    /// The record's time: the callers use it both as "record time" (sorting, the edit dialog's record-time field)
    /// and as creation time, so the implementation should return form_sub_card.record_time ?? created_at.
    /// </summary>
    public DateTime? CreatedAt { get; set; }
    public string? CreatedByName { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string? UpdatedByName { get; set; }
}
