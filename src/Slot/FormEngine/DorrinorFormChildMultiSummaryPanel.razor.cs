/*
 * Renders a paged summary of every record under the visible "multiple" child cards of a parent
 * card, and lets users add, edit, delete or bulk-add records through quick suites.
 * RefreshPanelStateAsync rebuilds the state: it picks the visible child cards, fills a cache of
 * consumable summaries, builds one summary line per sub card, attaches audit info, sorts by time,
 * then reloads the quick suites. Add and edit go through a modal dialog whose save notifications
 * are buffered and only passed on once the dialog closes with a save. The dialog, validation and
 * summaries share one question-collection walk, which either follows the card's own subtree or a
 * related form's root cards.
 */
using System.Text.Json;
using System.Text;
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Slot.Dialog;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace Dorrinor.FormSetLib.Slot.FormEngine;

public partial class DorrinorFormChildMultiSummaryPanel : Dorrinor.FormSetLib.Base.Base
{
    /// <summary>
    /// Child cards shown at the last completed refresh; CanApplyQuickSuites and the view read this
    /// list, not a fresh visibility check.
    /// </summary>
    private readonly List<form_card> _visibleChildCards = [];
    /// <summary>
    /// Every summary row across all visible child cards, already sorted; paging slices this list.
    /// </summary>
    private readonly List<ChildMultiSummaryRecordItem> _summaryItems = [];
    private readonly List<ChildMultiQuickSuiteOption> _quickSuites = [];
    /// <summary>
    /// Consumable answer summaries keyed by (question id, sub card id), filled before summaries are
    /// built because GetQuestionAnswerText only reads this cache for consumable questions. Cleared
    /// at the start of each refresh.
    /// </summary>
    private readonly Dictionary<(Guid questionId, Guid? subCardId), string> _consumableSummaryCache = [];
    /// <summary>
    /// Page sizes offered to the user; _pageSize starts at the first of them.
    /// </summary>
    private readonly int[] PageSizeOptions = [10, 20, 50, 100];
    private int _pageSize = 10;
    private int _currentPage = 1;

    /// <summary>
    /// True while an add or edit dialog is open, so OnParametersSetAsync does not reload the panel
    /// under the dialog.
    /// </summary>
    private bool _isDialogOpen;
    /// <summary>
    /// True only while a new record's dialog is open; value-change events are ignored then, and
    /// refresh skips the unsaved sub card.
    /// </summary>
    private bool _isAddingNewRecord;
    /// <summary>
    /// Id of the suite being applied, acting as a guard that blocks a second suite from starting
    /// until the first finishes.
    /// </summary>
    private Guid? _applyingQuickSuiteId;
    /// <summary>
    /// Card and sub card under edit; together with _isAddingNewRecord they tell refresh which sub
    /// card to leave out.
    /// </summary>
    private Guid? _editingCardId;
    private Guid? _editingSubCardId;
    /// <summary>
    /// Incremented by each refresh; a refresh whose number is stale when its awaits finish throws
    /// its results away.
    /// </summary>
    private int _refreshVersion;
    /// <summary>
    /// Same staleness counter for quick-suite loads, so an older load finishing late cannot
    /// overwrite a newer one.
    /// </summary>
    private int _quickSuiteLoadVersion;
    /// <summary>
    /// Parent card, parent sub card and manage flag of the last parameter-driven load; a reload
    /// only happens when one of them changes.
    /// </summary>
    private Guid? _lastLoadedParentSubCardId;
    private Guid _lastLoadedParentCardId;
    private bool _lastLoadedCanManageRows;

    [Inject] private IServiceProvider _serviceProvider { get; set; } = null!;
    [Inject] private IConsumableDataService _consumableDataService { get; set; } = null!;
    [Inject] private ILogger<DorrinorFormChildMultiSummaryPanel> _logger { get; set; } = null!;
    [Inject] private ILoggerFactory inj_loggerFactory { get; set; } = null!;
    [Inject] private IJSRuntime inj_jsRuntime { get; set; } = null!;
    [Inject] private ISnackbar inj_snackbar { get; set; } = null!;
    [Inject] private IDialogService inj_dialogService { get; set; } = null!;
    [Inject] private IStaticDataService inj_staticDataService { get; set; } = null!;
    [Inject] private IConfiguration inj_configuration { get; set; } = null!;
    [Inject] private IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = null!;

    /// <summary>
    /// A cascaded override wins when present; otherwise read-only holds when the patient event's
    /// status equals either listed value, and a missing service or event gives false.
    /// </summary>
    private bool IsReadOnly => IsReadOnlyOverride ?? (FormSetService?.PatientEvent?.event_status is "已审核" or "已归档");
    private bool CanManageRows => !IsReadOnly;
    /// <summary>
    /// Suites need manage rights and at least one visible child card that is not in linked mode.
    /// </summary>
    private bool CanApplyQuickSuites => CanManageRows && _visibleChildCards.Any(CanManageCard);

    /// <summary>
    /// Linked mode is a "multiple" card (case-insensitive) whose related_card_id is set to a
    /// non-empty Guid.
    /// </summary>
    private static bool IsLinkedCardMode(form_card? card)
    {
        return card != null && string.Equals(card.type, "multiple", StringComparison.OrdinalIgnoreCase)
                            && card.related_card_id.HasValue
                            && card.related_card_id.Value != Guid.Empty;
    }

    /// <summary>
    /// Adding, deleting and quick suites are blocked for linked-mode cards; HandleEditAsync checks
    /// only CanManageRows, so linked-mode records can still be edited.
    /// </summary>
    private bool CanManageCard(form_card? card)
    {
        return CanManageRows && !IsLinkedCardMode(card);
    }

    [CascadingParameter(Name = nameof(FormSetService))]
    [EditorRequired]
    public IFormsetService FormSetService { get; set; } = null!;

    [Parameter]
    [EditorRequired]
    public form_card ParentCard { get; set; } = null!;

    [CascadingParameter(Name = "SubCardId")]
    public Guid? ParentSubCardId { get; set; }

    [CascadingParameter(Name = nameof(IsReadOnly))]
    private bool? IsReadOnlyOverride { get; set; }

    [CascadingParameter(Name = nameof(MultipleRecordSaved))]
    public Func<IFormsetService, form_card, Guid, Task>? MultipleRecordSaved { get; set; }

    [CascadingParameter(Name = nameof(MultipleRecordsDeleted))]
    public Func<IFormsetService, IReadOnlyList<(Guid CardId, Guid SubCardId)>, Task>? MultipleRecordsDeleted { get; set; }

    [Parameter]
    public Enums.AdaptiveDeviceType AdaptiveDeviceType { get; set; }

    [Parameter]
    public int HierarchyLevel { get; set; }

    [Parameter]
    public bool IgnoreCardVisibility { get; set; }

    /// <summary>
    /// Subscribes to form value changes before the first load; OnPageDisposedAsync removes the same
    /// handler.
    /// </summary>
    protected override async Task OnPageInitializedAsync()
    {
        FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
        await RefreshPanelStateAsync();
    }

    /// <summary>
    /// Skips reloading while a dialog is open, and otherwise reloads only when the parent card,
    /// parent sub card or manage permission differs from the last parameter-driven load.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();
        if (_isDialogOpen)
        {
            return;
        }

        // Captured once so the comparison and the stored value use the same reading.
        var canManageRows = CanManageRows;
        if (_lastLoadedParentCardId == ParentCard.id && _lastLoadedParentSubCardId == ParentSubCardId
                                                     && _lastLoadedCanManageRows == canManageRows)
        {
            return;
        }

        _lastLoadedParentCardId = ParentCard.id;
        _lastLoadedParentSubCardId = ParentSubCardId;
        _lastLoadedCanManageRows = canManageRows;
        await RefreshPanelStateAsync();
    }

    /// <summary>
    /// The event may be raised outside the renderer's context, so the work runs through InvokeAsync
    /// and the returned task is not awaited.
    /// </summary>
    private void HandleFormValueChanged()
    {
        _ = InvokeAsync(async () =>
               {
                   // A new record's dialog is open; refreshing now would rebuild rows while the
                   // unsaved record exists.
                   if (_isAddingNewRecord)
                   {
                       return;
                   }

                   await RefreshPanelStateAsync();
                   StateHasChanged();
               }
        );
    }

    /// <summary>
    /// Rebuilds rows into local lists first and commits them to the fields only if no newer refresh
    /// started during the awaits, then clamps the page and reloads quick suites.
    /// </summary>
    private async Task RefreshPanelStateAsync()
    {
        var refreshVersion = ++_refreshVersion;
        // Visibility is evaluated now, so cards hidden by current answers drop out of the panel.
        var visibleChildCards = GetVisibleChildCards();
        var summaryItems = new List<ChildMultiSummaryRecordItem>();
        _consumableSummaryCache.Clear();

        foreach (var childCard in visibleChildCards)
        {
            // Sub card ids under the parent scope, deduplicated. While adding, the sub card being
            // added to the edited card is filtered out so the draft record never appears as a row.
            var subCardIds = FormSetService.GetSubCardIdList(childCard.id, ParentSubCardId)
                                           .Distinct()
                                           .Where(subCardId => !_isAddingNewRecord || !_editingSubCardId.HasValue ||
                                                               childCard.id != _editingCardId || subCardId != _editingSubCardId.Value)
                                           .ToList();
            if (subCardIds.Count == 0)
            {
                continue;
            }

            // Must run before BuildChildCardRecordSummary below, since consumable answers come
            // only from the cache this fills.
            await RefreshConsumableSummaryCacheAsync(childCard, subCardIds);
            var auditInfos = await FormSetService.GetSubCardAuditInfoMapAsync(childCard.id, subCardIds);
            foreach (var subCardId in subCardIds)
            {
                var summaryText = BuildChildCardRecordSummary(childCard, subCardId);
                // A sub card with no audit entry leaves auditInfo null, so its times and names
                // become null.
                auditInfos.TryGetValue(subCardId, out var auditInfo);
                // The record time is taken from the creation timestamp, the same value passed as
                // CreatedAt; a blank summary shows as "-".
                summaryItems.Add(new ChildMultiSummaryRecordItem(
                    childCard,
                    subCardId,
                    string.IsNullOrWhiteSpace(summaryText) ? "-" : summaryText,
                    auditInfo?.CreatedAt,
                    auditInfo?.CreatedAt,
                    NormalizeAuditName(auditInfo?.CreatedByName),
                    auditInfo?.UpdatedAt,
                    NormalizeAuditName(auditInfo?.UpdatedByName)));
            }
        }

        // Rows with a time come before rows without one; then ascending time, then creation time,
        // then sub card id as a final tie-break so the order is stable.
        summaryItems.Sort((left, right) =>
        {
            if (left.RecordTime.HasValue != right.RecordTime.HasValue)
            {
                return left.RecordTime.HasValue ? -1 : 1;
            }

            var timeCompare = Nullable.Compare(left.RecordTime, right.RecordTime);
            if (timeCompare != 0)
            {
                return timeCompare;
            }

            var createdAtCompare = Nullable.Compare(left.CreatedAt, right.CreatedAt);
            return createdAtCompare != 0 ? createdAtCompare : left.SubCardId.CompareTo(right.SubCardId);
        });

        // A newer refresh began while this one awaited; its results win, so these are dropped.
        if (refreshVersion != _refreshVersion)
        {
            return;
        }

        _visibleChildCards.Clear();
        _visibleChildCards.AddRange(visibleChildCards);
        _summaryItems.Clear();
        _summaryItems.AddRange(summaryItems);
        // Keeps the current page inside the new page count, e.g. page 3 falls back to page 2 when
        // rows shrink from 25 to 15 at size 10.
        NormalizePagination();
        await LoadQuickSuitesAsync();
    }

    private int TotalSummaryCount => _summaryItems.Count;
    /// <summary>
    /// At least 1 even with no rows. Example: 25 rows at size 10 give ceil(2.5) = 3 pages.
    /// </summary>
    private int TotalPages => Math.Max(1, (int)Math.Ceiling(TotalSummaryCount / (double)_pageSize));
    /// <summary>
    /// 1-based number of the first row on the page; 0 when there are no rows, so the range reads
    /// 0-0.
    /// </summary>
    private int PageStartNumber => TotalSummaryCount == 0 ? 0 : ((_currentPage - 1) * _pageSize) + 1;
    /// <summary>
    /// Example: page 3 at size 10 with 25 rows ends at min(30, 25) = 25, so the range is 21-25.
    /// </summary>
    private int PageEndNumber => Math.Min(_currentPage * _pageSize, TotalSummaryCount);
    private string PaginationRangeText => $"{PageStartNumber}-{PageEndNumber} 共 {TotalSummaryCount} 条";

    private List<ChildMultiSummaryRecordItem> GetPagedSummaryItems()
    {
        return _summaryItems
               .Skip((_currentPage - 1) * _pageSize)
               .Take(_pageSize)
               .ToList();
    }

    /// <summary>
    /// A new page size returns to page 1, since the old page number may not exist at the new size.
    /// </summary>
    private async Task OnPageSizeChanged(int pageSize)
    {
        if (_pageSize == pageSize)
        {
            return;
        }

        _pageSize = pageSize;
        _currentPage = 1;
        await InvokeAsync(StateHasChanged);
    }

    private async Task ChangePageAsync(int page)
    {
        SetCurrentPage(page);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Clamps to 1..TotalPages, so out-of-range requests land on the nearest valid page.
    /// </summary>
    private void SetCurrentPage(int page)
    {
        _currentPage = Math.Clamp(page, 1, TotalPages);
    }

    private void GoToLastPage()
    {
        SetCurrentPage(TotalPages);
    }

    private void NormalizePagination()
    {
        SetCurrentPage(_currentPage);
    }

    /// <summary>
    /// Clears the suites when they cannot apply or no provider is registered, otherwise loads and
    /// orders them by SortOrder then Name. Each write first checks that this load is still the
    /// newest.
    /// </summary>
    private async Task LoadQuickSuitesAsync()
    {
        // Interlocked gives each load a unique number; later loads make earlier ones stale.
        var loadVersion = Interlocked.Increment(ref _quickSuiteLoadVersion);
        if (!CanApplyQuickSuites)
        {
            if (loadVersion == _quickSuiteLoadVersion)
            {
                _quickSuites.Clear();
            }

            return;
        }

        var provider = GetQuickSuiteProvider();
        if (provider == null)
        {
            if (loadVersion == _quickSuiteLoadVersion)
            {
                _quickSuites.Clear();
            }

            return;
        }

        try
        {
            var suites = await provider.GetSuitesAsync(FormSetService, ParentCard, ParentSubCardId);
            // A newer load started during the await, so this result is discarded.
            if (loadVersion != _quickSuiteLoadVersion)
            {
                return;
            }

            _quickSuites.Clear();
            _quickSuites.AddRange(suites.OrderBy(item => item.SortOrder).ThenBy(item => item.Name));
        }
        catch (Exception ex)
        {
            if (loadVersion == _quickSuiteLoadVersion)
            {
                _quickSuites.Clear();
            }

            _logger.LogError(ex, "加载快捷添加套件失败: ParentCardId={ParentCardId}", ParentCard.id);
        }
    }

    private IChildMultiQuickSuiteProvider? GetQuickSuiteProvider()
    {
        // The provider is optional; without a registration GetService returns null and the suite
        // feature stays off.
        return _serviceProvider.GetService(typeof(IChildMultiQuickSuiteProvider)) as IChildMultiQuickSuiteProvider;
    }

    /// <summary>
    /// Keeps only "multiple" child cards. With IgnoreCardVisibility only the card's own visibility
    /// counts; otherwise its effective visibility is used.
    /// </summary>
    private List<form_card> GetVisibleChildCards()
    {
        return GetOrderedChildItems()
               .OfType<form_card>()
               .Where(childCard => string.Equals(childCard.type, "multiple", StringComparison.OrdinalIgnoreCase)
                                   && (IgnoreCardVisibility
                                           ? FormCardVisibilityHelper.IsSelfVisible(FormSetService, childCard.id, ParentSubCardId)
                                           : FormCardVisibilityHelper.IsEffectiveVisible(
                                                   FormSetService, childCard.id, ParentSubCardId)))
               .ToList();
    }

    private List<object> GetOrderedChildItems()
    {
        // Child cards and questions share one pre/next chain, so both go into a single ordering.
        var nodes = ((IEnumerable<object>)ParentCard.Inverseparent).Concat(ParentCard.form_question);
        return SortLinkedNodes(nodes);
    }

    /// <summary>
    /// Orders nodes by following next_uid links. Each pass starts from the first unvisited node
    /// with no pre_uid, or failing that any unvisited node, and walks next links until a link is
    /// missing, points outside the set, or reaches a visited node. Example: A→B→C plus a lone D
    /// gives A, B, C, D.
    /// </summary>
    private List<object> SortLinkedNodes(IEnumerable<object> nodes)
    {
        // Nodes of unknown type have an empty id and are dropped; ids must be unique because
        // ToDictionary throws on duplicates.
        var sourceNodes = nodes.Where(node => GetNodeId(node) != Guid.Empty).ToList();
        if (sourceNodes.Count == 0)
        {
            return [];
        }

        var nodeMap = sourceNodes.ToDictionary(GetNodeId);
        var visited = new HashSet<Guid>();
        var orderedNodes = new List<object>();

        // Each pass visits at least its start node, so the loop ends even when links form cycles
        // or dangle.
        while (visited.Count < sourceNodes.Count)
        {
            var current = sourceNodes.FirstOrDefault(node => !visited.Contains(GetNodeId(node)) && !GetPreNodeId(node).HasValue)
                          ?? sourceNodes.First(node => !visited.Contains(GetNodeId(node)));

            while (current != null)
            {
                var currentId = GetNodeId(current);
                // Add returns false for an already placed node, which ends a walk that has looped
                // back.
                if (!visited.Add(currentId))
                {
                    break;
                }

                orderedNodes.Add(current);
                var nextId = GetNextNodeId(current);
                current = nextId.HasValue && nodeMap.TryGetValue(nextId.Value, out var nextNode) && !visited.Contains(nextId.Value)
                    ? nextNode
                    : null;
            }
        }

        return orderedNodes;
    }

    /// <summary>
    /// Creates the sub card first so the dialog edits a real record. A cancel or a failure before
    /// saving deletes it again. Flags are cleared in finally, and the panel then refreshes and
    /// moves to the last page when the record was saved.
    /// </summary>
    private async Task HandleAddAsync(form_card childCard, string? keyOption = null)
    {
        if (!CanManageCard(childCard))
        {
            return;
        }

        Guid? newSubCardId = null;
        var saved = false;

        try
        {
            // From here until finally, the new sub card exists and must either be saved or
            // removed.
            newSubCardId = await FormSetService.AddSubCard(childCard.id, ParentSubCardId);
            _isDialogOpen = true;
            _isAddingNewRecord = true;
            _editingCardId = childCard.id;
            _editingSubCardId = newSubCardId.Value;
            // Presets the key question from the chosen option; the dialog hides that question, so
            // this is its only source.
            await SetKeyQuestionValueAsync(childCard, newSubCardId.Value, keyOption);
            // Pre-fills the dialog's time editor with the new record's creation time, when audit
            // info has one.
            var recordTime = await GetSubCardRecordTimeAsync(childCard, newSubCardId.Value);
            saved = await ShowEditDialogAsync(childCard, newSubCardId.Value, true, recordTime);
            if (saved)
            {
                await NotifyMultipleRecordSavedAsync(childCard, newSubCardId.Value);
            }
            else if (newSubCardId.HasValue)
            {
                // Cancelled dialog: the placeholder sub card is removed so no empty record stays
                // behind.
                await FormSetService.DeleteSubCard(childCard.id, newSubCardId.Value);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "新增子复选目录记录失败: ParentCardId={ParentCardId}, ChildCardId={ChildCardId}",
                             ParentCard.id, childCard.id);
            // Only unsaved records are rolled back; a record saved before the exception is kept.
            if (newSubCardId.HasValue && !saved)
            {
                try
                {
                    await FormSetService.DeleteSubCard(childCard.id, newSubCardId.Value);
                }
                catch
                {
                    // 忽略删除失败，优先不影响主界面操作。
                }
            }
        }
        finally
        {
            _isDialogOpen = false;
            _isAddingNewRecord = false;
            _editingCardId = null;
            _editingSubCardId = null;
        }

        // Runs after the flags are cleared, so HandleFormValueChanged is no longer suppressed.
        FormSetService.NotifyQuestionValueChanged();
        await RefreshPanelStateAsync();
        // Ascending time order tends to put the newest record last, so the last page is where it
        // usually lands.
        if (saved)
        {
            GoToLastPage();
        }

        StateHasChanged();
    }

    /// <summary>
    /// Applies a provider suite to the parent scope, with one suite at a time. Success and failure
    /// are both reported by snackbar, and the panel refreshes either way because a failed apply may
    /// have changed data partway.
    /// </summary>
    private async Task HandleQuickSuiteAsync(ChildMultiQuickSuiteOption suite)
    {
        if (!CanApplyQuickSuites || _applyingQuickSuiteId.HasValue)
        {
            return;
        }

        var provider = GetQuickSuiteProvider();
        if (provider == null)
        {
            return;
        }

        var applied = false;

        try
        {
            _applyingQuickSuiteId = suite.Id;
            // The provider changes the form's data itself; this panel only refreshes afterwards.
            await provider.ApplySuiteAsync(suite.Id, FormSetService, ParentCard, ParentSubCardId);
            applied = true;
            inj_snackbar.Add($"已添加套件：{suite.Name}", Severity.Success);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "快捷添加套件失败: SuiteId={SuiteId}, ParentCardId={ParentCardId}", suite.Id, ParentCard.id);
            inj_snackbar.Add("快捷添加套件失败", Severity.Error);
        }
        finally
        {
            _applyingQuickSuiteId = null;
        }

        FormSetService.NotifyQuestionValueChanged();
        await RefreshPanelStateAsync();
        if (applied)
        {
            GoToLastPage();
        }

        StateHasChanged();
    }

    /// <summary>
    /// Opens the dialog on an existing record and forwards a save to the cascaded callback;
    /// cancelling leaves the record in place.
    /// </summary>
    private async Task HandleEditAsync(ChildMultiSummaryRecordItem item)
    {
        if (!CanManageRows)
        {
            return;
        }

        try
        {
            _isDialogOpen = true;
            _editingCardId = item.SourceCard.id;
            _editingSubCardId = item.SubCardId;
            if (await ShowEditDialogAsync(item.SourceCard, item.SubCardId, false, item.RecordTime))
            {
                await NotifyMultipleRecordSavedAsync(item.SourceCard, item.SubCardId);
            }
        }
        finally
        {
            _isDialogOpen = false;
            _editingCardId = null;
            _editingSubCardId = null;
        }

        FormSetService.NotifyQuestionValueChanged();
        await RefreshPanelStateAsync();
        StateHasChanged();
    }

    /// <summary>
    /// Asks for confirmation, then deletes the sub card and reports every affected (card, sub card)
    /// pair to the cascaded delete callback.
    /// </summary>
    private async Task HandleDeleteAsync(ChildMultiSummaryRecordItem item)
    {
        if (!CanManageCard(item.SourceCard))
        {
            return;
        }

        var confirmed = await inj_dialogService.ShowMessageBox(
                            "确认删除",
                            "确定要删除这条记录吗？",
                            yesText: "删除",
                            cancelText: "取消");
        // ShowMessageBox returns null when dismissed, which counts the same as cancel.
        if (confirmed != true)
        {
            return;
        }

        // Targets are gathered before DeleteSubCard so they describe the record's tree as it stood
        // before removal.
        var deleteTargets = SubCardDeleteTargetHelper.GetDeleteTargets(FormSetService, item.SourceCard.id, item.SubCardId);
        await FormSetService.DeleteSubCard(item.SourceCard.id, item.SubCardId);
        await NotifyMultipleRecordsDeletedAsync(deleteTargets);
        FormSetService.NotifyQuestionValueChanged();
        await RefreshPanelStateAsync();
    }

    /// <summary>
    /// Shows the edit dialog for one sub card and returns true only when it closes without being
    /// cancelled. Save notifications raised inside the dialog are collected and forwarded only
    /// after a save.
    /// </summary>
    private async Task<bool> ShowEditDialogAsync(
        form_card childCard,
        Guid subCardId,
        bool isAdding,
        DateTime? recordTime)
    {
        // One entry per (card, sub card); repeated saves of the same nested record inside the
        // dialog collapse into one notification.
        var pendingRecords = new Dictionary<(Guid CardId, Guid SubCardId), PendingMultipleRecord>();
        // Shared with the dialog, which records consumable questions that have draft data;
        // validation skips those questions.
        var consumableSaveContext = new ConsumableEditSaveContext(subCardId);
        // The key question is hidden, the record time falls back to the current time, saves are
        // buffered, and deletions pass straight to the cascaded callback.
        var dialogParameters = new DialogParameters<DorrinorFormCardMultiEditDialog>
                               {
                                   { x => x.FormSetService, FormSetService },
                                   { x => x.CardId, childCard.id },
                                   { x => x.Card, childCard },
                                   { x => x.SubCardId, subCardId },
                                   {
                                       x => x.SortedQuestions,
                                       FormQuestionValueSnapshot
                                           .GetQuestionsForSnapshot(childCard, GetEditableDirectNodesByCard)
                                   },
                                   { x => x.HierarchyLevel, HierarchyLevel },
                                   { x => x.AdaptiveDeviceType, AdaptiveDeviceType },
                                   { x => x.IsAdding, isAdding },
                                   { x => x.HiddenQuestionIds, GetHiddenQuestionIdsForKeyMode(childCard, subCardId) },
                                   { x => x.ConsumableSaveContext, consumableSaveContext },
                                   {
                                       x => x.ValidateBeforeSave, () => ValidateDialogAsync(childCard, subCardId,
                                           consumableSaveContext.QuestionIds)
                                   },
                                   { x => x.ShowRecordTimeEditor, true },
                                   { x => x.RecordTime, recordTime ?? DateTime.Now },
                                   {
                                       x => x.SaveRecordTimeAsync, value =>
                                           FormSetService.SetSubCardRecordTimeAsync(childCard.id, subCardId, value)
                                   },
                                   { x => x.MultipleRecordSaved, CreateMultipleRecordBuffer(pendingRecords) },
                                   { x => x.MultipleRecordsDeleted, MultipleRecordsDeleted }
                               };

        // Escape-to-close is disabled, so the dialog only closes through its own buttons.
        var options = new DialogOptions
                      {
                          MaxWidth = MaxWidth.ExtraSmall,
                          CloseOnEscapeKey = false
                      };

        var dialog = await inj_dialogService.ShowAsync<DorrinorFormCardMultiEditDialog>(
                         isAdding ? "新增记录" : "编辑记录", dialogParameters, options);
        var result = await dialog.Result;
        // A null result or a cancelled one means not saved.
        var saved = result is { Canceled: false };
        if (saved)
        {
            // Nested saves reach the outer callback only now; a cancelled dialog drops them.
            await FlushMultipleRecordSavedAsync(pendingRecords.Values);
        }

        return saved;
    }

    /// <summary>
    /// Without a cascaded callback this is a no-op that returns a completed task.
    /// </summary>
    private Task NotifyMultipleRecordSavedAsync(form_card sourceCard, Guid subCardId)
    {
        return MultipleRecordSaved?.Invoke(FormSetService, sourceCard, subCardId) ?? Task.CompletedTask;
    }

    private Task NotifyMultipleRecordsDeletedAsync(IReadOnlyList<(Guid CardId, Guid SubCardId)> deleteTargets)
    {
        return MultipleRecordsDeleted?.Invoke(FormSetService, deleteTargets) ?? Task.CompletedTask;
    }

    /// <summary>
    /// Returns a callback with the same shape as MultipleRecordSaved that only stores the record in
    /// the dictionary; a later save of the same pair replaces the earlier entry.
    /// </summary>
    private static Func<IFormsetService, form_card, Guid, Task> CreateMultipleRecordBuffer(
        IDictionary<(Guid CardId, Guid SubCardId), PendingMultipleRecord> pendingRecords)
    {
        return (service, sourceCard, subCardId) =>
               {
                   pendingRecords[(sourceCard.id, subCardId)] =
                       new PendingMultipleRecord(service, sourceCard, subCardId);
                   return Task.CompletedTask;
               };
    }

    /// <summary>
    /// Forwards buffered saves one at a time, in the dictionary's enumeration order.
    /// </summary>
    private async Task FlushMultipleRecordSavedAsync(IEnumerable<PendingMultipleRecord> pendingRecords)
    {
        if (MultipleRecordSaved is null)
        {
            return;
        }

        foreach (var record in pendingRecords)
        {
            await MultipleRecordSaved(record.Service, record.SourceCard, record.SubCardId);
        }
    }

    /// <summary>
    /// Reads a single sub card's audit entry; null when none exists.
    /// </summary>
    private async Task<DateTime?> GetSubCardRecordTimeAsync(form_card childCard, Guid subCardId)
    {
        var auditInfos = await FormSetService.GetSubCardAuditInfoMapAsync(childCard.id, [subCardId]);
        return auditInfos.TryGetValue(subCardId, out var auditInfo) ? auditInfo.CreatedAt : null;
    }

    /// <summary>
    /// Blank options are ignored, and so is a card without a usable key question; otherwise the
    /// trimmed option is written as the single selected value.
    /// </summary>
    private async Task SetKeyQuestionValueAsync(form_card childCard, Guid subCardId, string? keyOption)
    {
        if (string.IsNullOrWhiteSpace(keyOption))
        {
            return;
        }

        var keyQuestion = GetKeyQuestion(childCard, subCardId);
        if (keyQuestion == null)
        {
            return;
        }

        await FormSetService.SetQuestionValue(keyQuestion, new List<string> { keyOption.Trim() }, subCardId, true, true);
    }

    /// <summary>
    /// Missing values show as "-".
    /// </summary>
    private static string FormatDisplayDateTime(DateTime? value)
    {
        return value.HasValue ? value.Value.ToString("yyyy-MM-dd HH:mm:ss") : "-";
    }

    private static string DisplayAuditName(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "-" : value;
    }

    /// <summary>
    /// Blank names become null so they show as "-"; other names are trimmed.
    /// </summary>
    private static string? NormalizeAuditName(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Summarises the record without its key question, since the row shows the key separately or it
    /// is already implied; an empty result becomes "-".
    /// </summary>
    private string BuildChildCardRecordSummary(form_card childCard, Guid subCardId)
    {
        var keyQuestion = GetKeyQuestion(childCard, subCardId);
        var excludedQuestionIds = keyQuestion == null ? null : new HashSet<Guid> { keyQuestion.id };
        var content = BuildCardContentSummary(childCard, subCardId, excludedQuestionIds);
        return string.IsNullOrWhiteSpace(content) ? "-" : content;
    }

    /// <summary>
    /// Builds each consumable question's summary once per (question, sub card). Pairs with a blank
    /// summary stay out of the cache, so they later read as empty answers.
    /// </summary>
    private async Task RefreshConsumableSummaryCacheAsync(form_card childCard, IReadOnlyList<Guid> subCardIds)
    {
        // GroupBy then First removes duplicate scopes that several records or nested paths
        // produce.
        var questionScopes = subCardIds
                             .SelectMany(subCardId => CollectConsumableQuestionScopesForRecord(childCard, subCardId))
                             .GroupBy(item => (item.Question.id, item.SubCardId))
                             .Select(group => group.First())
                             .ToList();

        foreach (var questionScope in questionScopes)
        {
            var summary = await ConsumableSummaryHelper.BuildQuestionSummaryAsync(_consumableDataService, FormSetService,
                              questionScope.Question, questionScope.SubCardId, _logger);
            if (!string.IsNullOrWhiteSpace(summary))
            {
                _consumableSummaryCache[(questionScope.Question.id, questionScope.SubCardId)] = summary;
            }
        }
    }

    /// <summary>
    /// A related-form card draws its content from that form's root cards; any other card from its
    /// own subtree.
    /// </summary>
    private List<(form_question Question, Guid? SubCardId)> CollectConsumableQuestionScopesForRecord(
        form_card childCard,
        Guid subCardId)
    {
        if (UseRelatedFormTree(childCard))
        {
            return GetSummaryRootCardsByCard(childCard)
                   .SelectMany(rootCard => CollectConsumableQuestionScopesFromContent(rootCard, subCardId))
                   .ToList();
        }

        return CollectConsumableQuestionScopesFromContent(childCard, subCardId);
    }

    /// <summary>
    /// Walks the content and collects consumable questions with the sub card they belong to. A
    /// nested "multiple" card is walked once per sub card under the current scope; other cards keep
    /// the current scope.
    /// </summary>
    private List<(form_question Question, Guid? SubCardId)> CollectConsumableQuestionScopesFromContent(form_card card,
        Guid? subCardId)
    {
        var scopes = new List<(form_question Question, Guid? SubCardId)>();

        foreach (var item in GetSummaryItemsByCard(card))
        {
            switch (item)
            {
                case form_question question:
                    if (string.Equals(question.data_type, "耗材", StringComparison.OrdinalIgnoreCase))
                    {
                        scopes.Add((question, subCardId));
                    }

                    break;
                case form_card multipleCard when string.Equals(multipleCard.type, "multiple", StringComparison.OrdinalIgnoreCase):
                {
                    foreach (var multipleSubCardId in FormSetService.GetSubCardIdList(multipleCard.id, subCardId))
                    {
                        scopes.AddRange(CollectConsumableQuestionScopesFromContent(multipleCard, multipleSubCardId));
                    }

                    break;
                }
                case form_card childGroupCard:
                    scopes.AddRange(CollectConsumableQuestionScopesFromContent(childGroupCard, subCardId));
                    break;
            }
        }

        return scopes;
    }

    /// <summary>
    /// Reads keyQuestionId (case-insensitive) from the card's JSON parameter and stops at the first
    /// match. Malformed JSON, a non-object root, a value that is not a Guid, or an empty Guid all
    /// give null.
    /// </summary>
    private Guid? GetConfiguredKeyQuestionId(form_card? card)
    {
        if (card == null || string.IsNullOrWhiteSpace(card.parameter))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(card.parameter);
            if (doc.RootElement.ValueKind is not JsonValueKind.Object)
            {
                return null;
            }

            foreach (var property in doc.RootElement.EnumerateObject())
            {
                if (!string.Equals(property.Name, "keyQuestionId", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A string value is read as is; other kinds use the element's raw text, so a
                // non-string value only works if that text parses as a Guid.
                var configuredId = property.Value.ValueKind == JsonValueKind.String
                    ? property.Value.GetString()
                    : property.Value.ToString();

                return Guid.TryParse(configuredId, out var parsedId) && parsedId != Guid.Empty ? parsedId : null;
            }
        }
        catch
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// The configured id must match an editable question of this card, and that question must be
    /// single-choice of the select type; anything else means no key question.
    /// </summary>
    private form_question? GetKeyQuestion(form_card? card, Guid? subCardId)
    {
        var keyQuestionId = GetConfiguredKeyQuestionId(card);
        if (!keyQuestionId.HasValue)
        {
            return null;
        }

        var questions = UseRelatedFormTree(card)
            ? GetRelatedFormEditableQuestions(card!, subCardId)
            : GetCurrentCardEditableQuestions(card!, subCardId);
        var keyQuestion = questions.FirstOrDefault(q => q.id == keyQuestionId.Value);
        if (keyQuestion is null || !string.Equals(keyQuestion.data_type, "选择", StringComparison.Ordinal)
                                || keyQuestion.select_is_multiple_choice)
        {
            return null;
        }

        return keyQuestion;
    }

    /// <summary>
    /// Options are looked up in order: those visible for the parent sub card, then, when a parent
    /// sub card exists, the form-level options, then the question's sorted option subset. They are
    /// then trimmed, blanks dropped and duplicates removed ordinally.
    /// </summary>
    private List<string> GetVisibleKeyOptions(form_question keyQuestion)
    {
        var visibleOptions = FormSetService.GetQuestionVisibleOptions(keyQuestion, ParentSubCardId) ??
                             (ParentSubCardId.HasValue
                                 ? FormSetService.GetQuestionVisibleOptions(keyQuestion, null)
                                 : null) ??
                             keyQuestion.select_sorted_option_subset?.ToList();

        return (visibleOptions ?? [])
               .Where(option => !string.IsNullOrWhiteSpace(option))
               .Select(option => option.Trim())
               .Distinct(StringComparer.Ordinal)
               .ToList();
    }

    /// <summary>
    /// Hides only the key question, and nothing when the card has none.
    /// </summary>
    private IReadOnlyCollection<Guid> GetHiddenQuestionIdsForKeyMode(form_card card, Guid? subCardId)
    {
        var keyQuestion = GetKeyQuestion(card, subCardId);
        return keyQuestion is null ? [] : [keyQuestion.id];
    }

    /// <summary>
    /// Checks required, visible questions in order and stops at the first empty one, showing a
    /// snackbar that names it. Questions with draft consumable data in the dialog are skipped.
    /// </summary>
    private async Task<bool> ValidateDialogAsync(
        form_card childCard,
        Guid subCardId,
        IReadOnlyCollection<Guid>? draftConsumableQuestionIds = null)
    {
        var questions = GetValidationQuestions(childCard, subCardId);
        foreach (var question in questions)
        {
            if (draftConsumableQuestionIds?.Contains(question.id) == true)
            {
                continue;
            }

            var isVisible = FormSetService.TryGetQuestionStatus(question, subCardId);

            // Optional questions and hidden ones are never checked.
            if (!question.is_required || !isVisible) continue;

            var isValid = await ValidateQuestionValueAsync(question, subCardId);
            if (!isValid)
            {
                inj_snackbar.Add($"请检查必填项【{question.display_name}】是否填写完整", Severity.Error);
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Same question walk as the dialog's, minus the key question, which is preset on add and
    /// hidden in the dialog.
    /// </summary>
    private List<form_question> GetValidationQuestions(form_card childCard, Guid subCardId)
    {
        var keyQuestion = GetKeyQuestion(childCard, subCardId);
        var questions = UseRelatedFormTree(childCard)
            ? GetRelatedFormEditableQuestions(childCard, subCardId)
            : GetCurrentCardEditableQuestions(childCard, subCardId);
        if (keyQuestion is null)
        {
            return questions;
        }

        return questions.Where(question => question.id != keyQuestion.id).ToList();
    }

    private async Task<bool> ValidateQuestionValueAsync(form_question question, Guid subCardId)
    {
        var value = FormSetService.GetQuestionValue(question, subCardId);

        // Each data_type label maps to its validator; any unknown label counts as valid.
        return question.data_type switch
        {
            "文本" => ValidateTextValue(value),
            "数值" => ValidateNumberValue(value),
            "选择" => ValidateSelectValue(value),
            "日期" => ValidateDateValue(value),
            "文件" => ValidateFileValue(value),
            "耗材" => await ValidateConsumableValueAsync(question, subCardId),
            _ => true
        };
    }

    /// <summary>
    /// A missing patient event, a missing or empty config id, or an unknown config all count as
    /// invalid. Otherwise the stored usages must satisfy the config's attribute definitions.
    /// </summary>
    private async Task<bool> ValidateConsumableValueAsync(form_question question, Guid subCardId)
    {
        if (FormSetService.PatientEventID == Guid.Empty || !question.consumable_config_id.HasValue ||
            question.consumable_config_id.Value == Guid.Empty)
        {
            return false;
        }

        var config = await _consumableDataService.GetConfigAsync(question.consumable_config_id.Value);
        if (config == null)
        {
            return false;
        }

        var usages =
            await _consumableDataService.GetUsageAsync(FormSetService.PatientEventID, question.id, subCardId);
        return ConsumableRecordValidationHelper.HasValidRecords(config.AttributeDefs, usages);
    }

    private static bool ValidateTextValue(object? value)
    {
        return value is not null && !string.IsNullOrWhiteSpace(value.ToString());
    }

    /// <summary>
    /// Accepts the listed numeric types or a string that parses as decimal; any other boxed type
    /// fails.
    /// </summary>
    private static bool ValidateNumberValue(object? value)
    {
        return value is not null && (value is decimal or int or double or float
                                     || value is string text && decimal.TryParse(text, out _));
    }

    /// <summary>
    /// A string collection needs at least one non-blank entry; any other value needs non-blank
    /// text.
    /// </summary>
    private static bool ValidateSelectValue(object? value)
    {
        return value is not null && (value is IEnumerable<string> items
                                         ? items.Any(item => !string.IsNullOrWhiteSpace(item))
                                         : !string.IsNullOrWhiteSpace(value.ToString()));
    }

    /// <summary>
    /// A default DateTime or DateTimeOffset counts as empty; a string only has to be non-blank and
    /// is not parsed.
    /// </summary>
    private static bool ValidateDateValue(object? value)
    {
        return value is not null && (value is DateTime dt && dt != default
                                     || value is DateTimeOffset dto && dto != default
                                     || value is string text && !string.IsNullOrWhiteSpace(text));
    }

    private static bool ValidateFileValue(object? value)
    {
        return value is not null && (value is IEnumerable<string> items
                                         ? items.Any(item => !string.IsNullOrWhiteSpace(item))
                                         : !string.IsNullOrWhiteSpace(value.ToString()));
    }

    /// <summary>
    /// Collects editable questions from every root card of the related form, in linked order; an
    /// unknown form or a missing form set gives an empty list.
    /// </summary>
    private List<form_question> GetRelatedFormEditableQuestions(form_card card, Guid? subCardId)
    {
        if (!card.related_form_id.HasValue || FormSetService?.FormSet is null)
        {
            return [];
        }

        var targetForm = FormSetService.FormSet.form_form.FirstOrDefault(form => form.id == card.related_form_id.Value);
        if (targetForm is null)
        {
            return [];
        }

        var result = new List<form_question>();
        var rootCards = SortLinkedNodes(targetForm.form_card.Where(c => !c.parent_id.HasValue).Cast<object>().ToList())
                        .OfType<form_card>();

        foreach (var rootCard in rootCards)
        {
            CollectEditableQuestions(rootCard, result, false, subCardId);
        }

        return result;
    }

    /// <summary>
    /// Direct questions of the card are all taken without a visibility check; child cards go
    /// through CollectEditableQuestions with no "multiple" ancestor yet.
    /// </summary>
    private List<form_question> GetCurrentCardEditableQuestions(form_card card, Guid? subCardId)
    {
        var result = new List<form_question>();
        var sortedResult = FormSetService.GetSortedResultByCard(card);
        foreach (var (_, node) in sortedResult)
        {
            switch (node)
            {
                case form_question question:
                    result.Add(question);
                    break;
                case form_card childCard:
                    CollectEditableQuestions(childCard, result, false, subCardId);
                    break;
            }
        }

        return result;
    }

    /// <summary>
    /// Recursively gathers questions from visible cards. Any card inside a "multiple" card, and the
    /// "multiple" card itself, contributes no questions, since those belong to nested records.
    /// ancestry stops cycles, and a hidden card made only of child cards is expanded so its visible
    /// children still count.
    /// </summary>
    private void CollectEditableQuestions(
        form_card? card,
        List<form_question> result,
        bool hasMultipleAncestor,
        Guid? subCardId,
        HashSet<Guid>? ancestry = null,
        bool ignoreCardVisibility = false)
    {
        if (card is null)
        {
            return;
        }

        // Each branch gets its own copy of ancestry, so siblings sharing a card are each
        // collected.
        ancestry ??= [];
        if (ancestry.Contains(card.id))
        {
            return;
        }

        // A wrapper is only expanded when it is not self-visible, so its children are then checked
        // by their own visibility alone.
        if (ShouldExpandEditableWrapperCard(card, ancestry, subCardId))
        {
            var childIgnoreVisibility = ignoreCardVisibility ||
                                        !IsEditableCardSelfVisible(card, subCardId);
            var wrapperAncestry = new HashSet<Guid>(ancestry) { card.id };
            foreach (var node in GetEditableDirectNodesByCard(card))
            {
                if (node is form_card childCard)
                {
                    CollectEditableQuestions(childCard, result, hasMultipleAncestor, subCardId, wrapperAncestry,
                        childIgnoreVisibility);
                }
            }

            return;
        }

        if (!CanCollectEditableCard(card, subCardId, ignoreCardVisibility))
        {
            return;
        }

        // Once set, the flag stays on for the whole subtree, so deeper questions are skipped as
        // well.
        var isMultipleCard = hasMultipleAncestor || string.Equals(card.type, "multiple", StringComparison.OrdinalIgnoreCase);

        var nextAncestry = new HashSet<Guid>(ancestry) { card.id };
        foreach (var node in GetEditableDirectNodesByCard(card))
        {
            switch (node)
            {
                case form_question question:
                    if (!isMultipleCard)
                    {
                        result.Add(question);
                    }

                    break;
                case form_card childCard:
                    CollectEditableQuestions(childCard, result, isMultipleCard, subCardId, nextAncestry,
                        ignoreCardVisibility);
                    break;
            }
        }
    }

    /// <summary>
    /// A card is a wrapper when it is not "multiple" or "table", not yet on the path, not
    /// self-visible, and has at least one direct node, all of them cards.
    /// </summary>
    private bool ShouldExpandEditableWrapperCard(
        form_card? card,
        HashSet<Guid> ancestry,
        Guid? subCardId)
    {
        if (card is null || ancestry.Contains(card.id) ||
            string.Equals(card.type, "multiple", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(card.type, "table", StringComparison.OrdinalIgnoreCase) || IsEditableCardSelfVisible(card,
                subCardId))
        {
            return false;
        }

        var nodes = GetEditableDirectNodesByCard(card);
        return nodes.Count > 0 && nodes.All(node => node is form_card);
    }

    /// <summary>
    /// With ignoreCardVisibility only the card's own visibility counts; otherwise its effective
    /// visibility is used.
    /// </summary>
    private bool CanCollectEditableCard(form_card card, Guid? subCardId, bool ignoreCardVisibility)
    {
        return ignoreCardVisibility
            ? IsEditableCardSelfVisible(card, subCardId)
            : FormCardVisibilityHelper.IsEffectiveVisible(FormSetService, card.id, subCardId);
    }

    private bool IsEditableCardSelfVisible(form_card card, Guid? subCardId)
    {
        return FormCardVisibilityHelper.IsSelfVisible(FormSetService, card.id, subCardId);
    }

    /// <summary>
    /// Direct nodes in display order: the related form's root cards in related-form mode, otherwise
    /// the card's sorted children.
    /// </summary>
    private List<object> GetEditableDirectNodesByCard(form_card targetCard)
    {
        if (UseRelatedFormTree(targetCard))
        {
            return GetSummaryRootCardsByCard(targetCard).Cast<object>().ToList();
        }

        var sortedResult = FormSetService.GetSortedResultByCard(targetCard);
        return sortedResult.Select(item => item.Item2).ToList();
    }

    /// <summary>
    /// Requires both the resolver's RelatedForm mode and a related_form_id; either alone falls back
    /// to the card's own subtree.
    /// </summary>
    private bool UseRelatedFormTree(form_card? card)
    {
        return card != null
               && MultipleSourceModeResolver.Resolve(card, FormSetService?.FormSet?.form_question) ==
               MultipleSourceMode.RelatedForm
               && card.related_form_id.HasValue;
    }

    /// <summary>
    /// Root cards of the related form when in that mode, otherwise the card's own child cards, both
    /// ordered by their links.
    /// </summary>
    private List<form_card> GetSummaryRootCardsByCard(form_card card)
    {
        if (card == null || FormSetService?.FormSet == null)
        {
            return [];
        }

        if (UseRelatedFormTree(card))
        {
            var targetForm = FormSetService.FormSet.form_form.FirstOrDefault(form => form.id == card.related_form_id!.Value);
            if (targetForm is null)
            {
                return [];
            }

            return SortLinkedNodes(targetForm.form_card.Where(c => !c.parent_id.HasValue).Cast<object>().ToList())
                   .OfType<form_card>()
                   .ToList();
        }

        return SortLinkedNodes(card.Inverseparent.Cast<object>().ToList())
               .OfType<form_card>()
               .ToList();
    }

    /// <summary>
    /// Same node source as GetEditableDirectNodesByCard, with extra null guards on the card and the
    /// service.
    /// </summary>
    private List<object> GetSummaryItemsByCard(form_card card)
    {
        if (card == null || FormSetService == null)
        {
            return [];
        }

        if (UseRelatedFormTree(card))
        {
            return GetSummaryRootCardsByCard(card).Cast<object>().ToList();
        }

        var sortedResult = FormSetService.GetSortedResultByCard(card);
        return sortedResult.Select(item => item.Item2).ToList();
    }

    /// <summary>
    /// Joins visible answers of the card with "，". Questions listed in excludedQuestionIds or not
    /// visible are skipped, and visible child cards appear as their name followed by their content.
    /// The exclusions pass down to nested cards too.
    /// </summary>
    private string BuildCardContentSummary(form_card card, Guid? subCardId, IReadOnlySet<Guid>? excludedQuestionIds)
    {
        var parts = new List<string>();

        // In related-form mode each root card's summary is prefixed with its name.
        if (UseRelatedFormTree(card))
        {
            foreach (var rootCard in GetSummaryRootCardsByCard(card))
            {
                var rootSummary = BuildCardAnswerSummary(rootCard, subCardId,
                    true,
                    excludedQuestionIds);
                if (!string.IsNullOrWhiteSpace(rootSummary))
                {
                    parts.Add(rootSummary);
                }
            }

            return string.Join("，", parts);
        }

        var currentCardSortedResult = FormSetService.GetSortedResultByCard(card);

        foreach (var (_, node) in currentCardSortedResult)
        {
            switch (node)
            {
                case form_question question when excludedQuestionIds?.Contains(question.id) == true
                                                 || !IsSummaryQuestionVisible(question, subCardId):
                    continue;
                case form_question question:
                {
                    var summary = BuildQuestionAnswerSummary(question, subCardId);
                    if (!string.IsNullOrWhiteSpace(summary))
                    {
                        parts.Add(summary);
                    }

                    break;
                }
                case form_card childCard when IsSummaryCardVisible(childCard, subCardId):
                {
                    var summary = BuildCardAnswerSummary(childCard, subCardId, true,
                        excludedQuestionIds);
                    if (!string.IsNullOrWhiteSpace(summary))
                    {
                        parts.Add(summary);
                    }

                    break;
                }
            }
        }

        return string.Join("，", parts);
    }

    /// <summary>
    /// A "multiple" card lists each sub card's content, numbered 1-based when there is more than
    /// one and joined by line breaks. Example: two records give "第1条：…" and "第2条：…". Other cards
    /// summarise within the parent's scope.
    /// </summary>
    private string BuildCardAnswerSummary(form_card card, Guid? parentSubCardId, bool includeCardName,
        IReadOnlySet<Guid>? excludedQuestionIds)
    {
        if (string.Equals(card.type, "multiple", StringComparison.OrdinalIgnoreCase))
        {
            var multipleSubCardIds = FormSetService.GetSubCardIdList(card.id, parentSubCardId);
            if (multipleSubCardIds.Count == 0)
            {
                return string.Empty;
            }

            var multipleParts = new List<string>();
            for (var index = 0; index < multipleSubCardIds.Count; index++)
            {
                var childSubCardId = multipleSubCardIds[index];
                var content = BuildCardContentSummary(card, childSubCardId, excludedQuestionIds);
                if (!string.IsNullOrWhiteSpace(content))
                {
                    // A single record is shown without the number prefix.
                    multipleParts.Add(multipleSubCardIds.Count == 1 ? content : $"第{index + 1}条：{content}");
                }
            }

            return WrapCardName(card.name, string.Join("\n", multipleParts), includeCardName);
        }

        return WrapCardName(card.name, BuildCardContentSummary(card, parentSubCardId, excludedQuestionIds), includeCardName);
    }

    /// <summary>
    /// Unanswered questions contribute nothing; otherwise the answer is prefixed with the display
    /// name when there is one.
    /// </summary>
    private string BuildQuestionAnswerSummary(form_question question, Guid? subCardId)
    {
        var answerText = GetQuestionAnswerText(question, subCardId);
        if (string.IsNullOrWhiteSpace(answerText))
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(question.display_name))
        {
            return question.display_name + "：" + answerText;
        }

        return answerText;
    }

    private string GetQuestionAnswerText(form_question question, Guid? subCardId)
    {
        // Consumable answers come only from the cache; a missing entry reads as unanswered.
        if (string.Equals(question.data_type, "耗材", StringComparison.OrdinalIgnoreCase))
        {
            return _consumableSummaryCache.TryGetValue((question.id, subCardId), out var summary)
                ? summary
                : string.Empty;
        }

        var value = FormSetService.GetQuestionValue(question, subCardId);
        if (value == null)
        {
            return string.Empty;
        }

        string answerText;

        // Dates use the question's format; an unparsable value falls through to the switch below
        // and is shown as text.
        if (question.data_type == "日期")
        {
            answerText = FormatDateValue(value, question.date_format);
            if (!string.IsNullOrWhiteSpace(answerText))
            {
                return answerText;
            }
        }

        // Selections join non-blank options with "、", files show a count, and decimals lose
        // trailing zeros and gain the unit. Everything else is trimmed text.
        answerText = question.data_type switch
        {
            "选择" when value is IEnumerable<string> options => string.Join("、", options.Where(item => !string.IsNullOrWhiteSpace(item))),
            "文件" when value is IEnumerable<string> files => $"共 {files.Count()} 个文件",
            "数值" when value is decimal number => AppendNumberUnit(FormatNumber(number), question.dimension_text),
            _ => value.ToString()?.Trim() ?? string.Empty
        };

        return answerText;
    }

    private static string AppendNumberUnit(string value, string? unit)
    {
        return string.IsNullOrWhiteSpace(unit) ? value : value + " " + unit.Trim();
    }

    /// <summary>
    /// Trailing zeros after the point are removed. Examples: 12.500 gives "12.5", 3.00 gives "3",
    /// and 100 stays "100" because it has no point.
    /// </summary>
    private static string FormatNumber(decimal value)
    {
        var text = value.ToString();
        return text.Contains('.') ? text.TrimEnd('0').TrimEnd('.') : text;
    }

    /// <summary>
    /// Falls back to yyyy-MM-dd when no format is set; strings are parsed first, and any other type
    /// gives an empty string.
    /// </summary>
    private static string FormatDateValue(object value, string? dateFormat)
    {
        var format = string.IsNullOrWhiteSpace(dateFormat) ? "yyyy-MM-dd" : dateFormat;
        return value switch
        {
            DateTime dateTime => dateTime.ToString(format),
            DateTimeOffset dateTimeOffset => dateTimeOffset.ToString(format),
            string text when DateTime.TryParse(text, out var parsedDate) => parsedDate.ToString(format),
            _ => string.Empty
        };
    }

    private bool IsSummaryQuestionVisible(form_question question, Guid? subCardId)
    {
        return FormSetService.TryGetQuestionStatus(question, subCardId);
    }

    private bool IsSummaryCardVisible(form_card card, Guid? subCardId)
    {
        return FormCardVisibilityHelper.IsEffectiveVisible(FormSetService, card.id, subCardId);
    }

    /// <summary>
    /// Empty content produces nothing even if a name exists, so empty cards leave no bare label.
    /// </summary>
    private static string WrapCardName(string cardName, string content, bool includeCardName)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return string.Empty;
        }

        return includeCardName && !string.IsNullOrWhiteSpace(cardName)
            ? cardName + "：" + content
            : content;
    }

    /// <summary>
    /// A save notification held back until the outer dialog confirms the save.
    /// </summary>
    private sealed record PendingMultipleRecord(
        IFormsetService Service,
        form_card SourceCard,
        Guid SubCardId);

    /// <summary>
    /// One row of the panel; the record time currently mirrors the creation time.
    /// </summary>
    private sealed record ChildMultiSummaryRecordItem(
                                                            form_card SourceCard,
                                                            Guid SubCardId,
                                                            string SummaryText,
                                                            DateTime? RecordTime = null,
                                                            DateTime? CreatedAt = null,
                                                            string? CreatedByName = null,
                                                            DateTime? UpdatedAt = null,
                                                            string? UpdatedByName = null)
    {
        /// <summary>
        /// Falls back to a fixed label when the card has no name.
        /// </summary>
        public string SourceCardName => string.IsNullOrWhiteSpace(SourceCard.name)
            ? "未命名子复选目录"
            : SourceCard.name;

        public string RecordContent => SourceCardName + "：" + SummaryText;
    }

    /// <summary>
    /// Cards and questions share one id space in the linked ordering; any other type maps to
    /// Guid.Empty and is filtered out.
    /// </summary>
    private static Guid GetNodeId(object node)
    {
        return node switch
        {
            form_card card => card.id,
            form_question question => question.id,
            _ => Guid.Empty
        };
    }

    private static Guid? GetPreNodeId(object node)
    {
        return node switch
        {
            form_card card => card.pre_uid,
            form_question question => question.pre_uid,
            _ => null
        };
    }

    private static Guid? GetNextNodeId(object node)
    {
        return node switch
        {
            form_card card => card.next_uid,
            form_question question => question.next_uid,
            _ => null
        };
    }

    /// <summary>
    /// Removes the handler added in OnPageInitializedAsync so the service no longer calls into a
    /// disposed panel.
    /// </summary>
    protected override Task OnPageDisposedAsync()
    {
        FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
        return base.OnPageDisposedAsync();
    }
}
