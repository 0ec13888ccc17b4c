/*
 * Drives a form-set view. It reads completion and question/card visibility from the cascaded
 * FormSetService, caches per-form audit states and dynamic visibility in local dictionaries, and
 * moves the patient event's status through submit, approve and reject actions. Each database
 * operation uses a short-lived CubeDbContext. Initialization subscribes two handlers to service
 * events, computes visibility before choosing the expanded groups and the first selected form, and
 * then loads audit states; disposal unsubscribes the same handlers. Each status action saves to
 * the database first, then raises its callback, then copies the new status into
 * FormSetService.PatientEvent, the read-only flag and the shared task counters.
 */
using Dorrinor.Core;
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Base;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using Dorrinor.FormSetLib.Components.Display;

namespace Dorrinor.FormSetLib.Components.FormSet;

/// <summary>
/// 评估表集组件：左侧按组列出表单（完成度、审核状态），右侧显示选中的表单；
/// 底部提供提交、审核通过与审核不通过操作。
/// </summary>
public partial class DorrinorFormSetPC : Dorrinor.FormSetLib.Base.Base, IAsyncDisposable
{
    [Inject]
    ILogger<DorrinorFormSetPC> _logger
    { get; set; }

    [Inject]
    ILoggerFactory inj_loggerFactory
    { get; set; }

    [Inject]
    IJSRuntime inj_jsRuntime
    { get; set; }

    [Inject]
    ISnackbar inj_snackbar
    { get; set; }

    #region 字段

    [Inject]
    IDialogService inj_dialogService
    { get; set; }

    [Inject]
    IStaticDataService inj_staticDataService
    { get; set; }

    [Inject]
    IConfiguration inj_configuration
    { get; set; }

    /// <summary>
    /// Every database method creates and disposes its own context from this factory inside an await
    /// using block, so no context outlives a single operation.
    /// </summary>
    [Inject]
    IDbContextFactory<Dorrinor.Models.CubeDbContext> ContextFactory
    { get; set; }

    #endregion

    /// <summary>
    /// 级联的表单集服务，包含患者事件及完成度计算逻辑。
    /// </summary>
    [CascadingParameter(Name = "FormSetService")]
    [EditorRequired]
    public Dorrinor.Core.FormSetDC.IFormsetService FormSetService
    { get; set; }

    /// <summary>父级级联的性能指标（未提供时为 null），用于调试信息中显示各阶段耗时。</summary>
    [CascadingParameter(Name = "PerformanceMetrics")]
    public Dictionary<Dorrinor.Core.FormSetDC.PerformanceOperationType, Dorrinor.Core.FormSetDC.FormsetPerformanceMetrics> PerformanceMetrics
    { get; set; }

    /// <summary>
    /// 评估表集。若集为空则本组件不会渲染表单树。
    /// </summary>
    [Parameter]
    [EditorRequired]
    public form_form_set FormSet
    { get; set; }

    /// <summary>
    /// 录入权限
    /// </summary>
    [Parameter]
    public bool HasEntryPermission
    { get; set; }

    /// <summary>
    /// 审核权限
    /// </summary>
    [Parameter]
    public bool HasCheckPermission
    { get; set; }

    /// <summary>
    /// 高级审核权限
    /// </summary>
    [Parameter]
    public bool HasAdvancedReviewPermission
    { get; set; }

    /// <summary>
    /// 预览模式（非编辑）
    /// </summary>
    [Parameter]
    public bool IsPreview
    { get; set; }

    /// <summary>
    /// 有效预览模式：基类预览模式、参数预览或事件只读任一成立即为预览
    /// </summary>
    private bool EffectiveIsPreviewMode => IsPreviewMode || IsPreview || IsReadOnlyEvent;

    /// <summary>
    /// 提交回调（审核流程）
    /// </summary>
    [Parameter]
    public EventCallback<SubmitOperationLogArgs> OnSubmitted
    { get; set; }

    /// <summary>
    /// 审核通过回调（审核流程）
    /// </summary>
    [Parameter]
    public EventCallback<SubmitOperationLogArgs> OnApproved
    { get; set; }

    /// <summary>
    /// 审核驳回回调（审核流程）
    /// </summary>
    [Parameter]
    public EventCallback<SubmitOperationLogArgs> OnRejected
    { get; set; }

    /// <summary>
    /// 只读模式状态（事件只读时：已归档 或 已审核状态且无高级审核权限）
    /// </summary>
    private bool IsReadOnlyEvent
    { get; set; }

    /// <summary>
    /// Payload for OnSubmitted, OnApproved and OnRejected, filled from the patient_event row
    /// reloaded in the action; OldStatus is the status read before the change was saved.
    /// </summary>
    public class SubmitOperationLogArgs
    {
        public Guid PatientId
        { get; set; }

        public Guid PatientEventId
        { get; set; }

        public string OldStatus
        { get; set; } = string.Empty;

        public string NewStatus
        { get; set; } = string.Empty;
    }

    /// <summary>
    /// A null service, a null event or any other status yields false. "已归档" is always read-only,
    /// while "已审核" is read-only only without advanced review permission. For example, status "已审核"
    /// with HasAdvancedReviewPermission true gives false, so an advanced reviewer can still act.
    /// </summary>
    private void RecalcReadOnlyState()
    {
        var status = FormSetService?.PatientEvent?.event_status;
        var old = IsReadOnlyEvent;
        IsReadOnlyEvent = status == "已归档" || (status == "已审核" && !HasAdvancedReviewPermission);
        _logger.LogDebug("RecalcReadOnlyState: eventStatus={Status}, HasAdvancedReviewPermission={Permission}, IsReadOnlyEvent={Old}->{New}",
            status, HasAdvancedReviewPermission, old, IsReadOnlyEvent);
    }

    /// <summary>
    /// Recomputing on every parameter set lets a permission or event status pushed from the parent
    /// reach EffectiveIsPreviewMode before the next render.
    /// </summary>
    protected override Task OnParametersSetAsync()
    {
        RecalcReadOnlyState();
        return base.OnParametersSetAsync();
    }

    /// <summary>已展开的表单组名集合</summary>
    private HashSet<string> _expandedGroups = new();

    /// <summary>
    /// 表单级别的审核状态缓存
    /// </summary>
    private Dictionary<Guid, string> _formAuditStatuses = new();

    /// <summary>
    /// 各表单是否存在至少一题可见（题状态与卡片状态均满足）；
    /// 此处为 false 时表单项隐藏。
    /// </summary>
    private Dictionary<Guid, bool> _formDynamicVisibility = new();

    /// <summary>
    /// Handles OnCompletionPercentageChanged and also runs once at initialization. It requests a
    /// render only when the service returns a different value. InvokeAsync dispatches the render
    /// onto the component's synchronization context whichever thread raised the event.
    /// </summary>
    private void RecalcOverallPercent()
    {
        if (FormSetService == null)
            return;

        decimal newPct = FormSetService.GetFormSetCompletedPercent();
        if (newPct != _overallPercent)
        {
            _overallPercent = newPct;
            // The "0.00" format rounds to two decimals, for example 66.666m becomes "66.67".
            _overallPercentDisplay = _overallPercent.ToString("0.00");
            InvokeAsync(StateHasChanged); // 触发重新渲染
        }
    }

    /// <summary>
    /// 当前选中的评估表ID
    /// </summary>
    private form_form? _selectedForm;

    /// <summary>
    /// Both start at zero, so if the service also reports 0 at initialization no extra render is
    /// requested.
    /// </summary>
    private decimal _overallPercent = 0.00m;
    private string _overallPercentDisplay = "0.00";

    #region 初始化

    /// <summary>
    /// RefreshFormDynamicVisibility must run before the group and selection steps, because both
    /// filter on _formDynamicVisibility. A form with no entry counts as visible through
    /// GetValueOrDefault(..., true), so every non-hidden form counts when FormSetService is null.
    /// </summary>
    protected override async Task OnPageInitializedAsync()
    {
        await base.OnPageInitializedAsync();

        _logger.LogWarning($"{nameof(DorrinorFormSetPC)} - {FormSet.name} - {FormSet.id} 初始化");

        // ✅ 订阅完成度变化事件（与表单动态可见性都归为完成度/路径侧变更）
        if (FormSetService != null)
        {
            // Paired with the removals in OnPageDisposedAsync; the service otherwise keeps
            // references to this component's handlers after disposal.
            FormSetService.OnCompletionPercentageChanged += RecalcOverallPercent;
            FormSetService.OnQuestionValueChangedInForm += HandleQuestionValueChangedForFormVisibility;
            RecalcOverallPercent();
            RefreshFormDynamicVisibility();
        }

        RecalcReadOnlyState();

        if (FormSet.form_form != null)
        {
            // Every group that holds at least one shown form starts expanded; null or empty group
            // names are left out of the set.
            var groupNames = FormSet.form_form
                .Where(f => !f.is_hidden && _formDynamicVisibility.GetValueOrDefault(f.id, true))
                .Select(f => f.group_name)
                .Where(g => !string.IsNullOrEmpty(g))
                .Distinct();
            _expandedGroups = new HashSet<string>(groupNames);
        }

        // Selects the shown form with the lowest sort_index; if no form is shown, _selectedForm
        // stays null.
        if (FormSet.form_form?.Any(f => !f.is_hidden && _formDynamicVisibility.GetValueOrDefault(f.id, true)) == true)
        {
            _selectedForm = FormSet.form_form
                .Where(f => !f.is_hidden && _formDynamicVisibility.GetValueOrDefault(f.id, true))
                .OrderBy(f => f.sort_index)
                .First();
        }

        // 加载表单级别的审核状态
        await LoadFormAuditStatuses();

    }

    /// <summary>
    /// 加载所有表单的审核状态
    /// </summary>
    private async Task LoadFormAuditStatuses()
    {
        // Runs one query for the audit rows of all non-hidden forms of this event, then rebuilds
        // the cache. A form without a row gets "待录入". Dynamic visibility is not applied here, so
        // dynamically hidden forms still receive an entry. A failure is only logged, and
        // GetFormAuditStatus then falls back to its default for uncached forms.
        try
        {
            if (FormSet.form_form == null) return;

            List<Guid> formIds = FormSet.form_form
                .Where(f => !f.is_hidden)
                .Select(f => f.id).ToList();

            // ✅ 使用新的数据库上下文
            await using CubeDbContext dbContext = await ContextFactory.CreateDbContextAsync();

            // EF Core translates formIds.Contains into an IN list over the collected ids.
            List<patient_event_form_audit_state> auditStates = await dbContext.patient_event_form_audit_state
                    .Where(pas => pas.patient_event_id == FormSetService.PatientEventID && formIds.Contains(pas.form_id))
                    .ToListAsync();

            // 检查每个表单的状态
            _formAuditStatuses.Clear();
            foreach (var form in FormSet.form_form.Where(f => !f.is_hidden))
            {
                patient_event_form_audit_state? state = auditStates.FirstOrDefault(a => a.form_id == form.id);
                _formAuditStatuses[form.id] = state?.audit_status ?? "待录入";
            }

        }

        catch (Exception ex)
        {
            _logger.LogError(ex, "加载表单审核状态失败");
        }
    }

    /// <summary>
    /// 获取表单的审核状态（默认"待录入"）
    /// </summary>
    private string GetFormAuditStatus(Guid formId)
    {
        // Uses the same default as the load, so a form missing from the cache, statically hidden
        // or not loaded because of an error, reads as pending entry.
        if (_formAuditStatuses.TryGetValue(formId, out string? status))
        {
            return status;
        }

        return "待录入";
    }

    /// <summary>
    /// Form-level audit status values; the event-level statuses "已审核", "审核不通过" and "已归档" are
    /// written inline in the actions and in RecalcReadOnlyState.
    /// </summary>
    private const string STATUS_PENDING_ENTRY = "待录入";
    private const string STATUS_PENDING_REVIEW = "待审核";
    private const string STATUS_APPROVED = "通过";
    private const string STATUS_REJECTED = "不通过";

    // 表单组展开: arrow_drop_down
    private const string ICON_GROUP_EXPANDED = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M7 10l5 5 5-5z\"/>";
    // 表单组收起: arrow_right
    private const string ICON_GROUP_COLLAPSED = "<path d=\"M10 17l5-5-5-5v10z\"/><path d=\"M0 24V0h24v24H0z\" fill=\"none\"/>";

    /// <summary>
    /// 获取状态对应的颜色类
    /// </summary>
    private string GetStatusClass(string status)
    {
        // Any unrecognised status gets the pending-entry class, matching the fallback in
        // GetStatusIcon, so unexpected stored values display like "待录入".
        return status switch
        {
            STATUS_PENDING_ENTRY => "status-pending-entry",
            STATUS_PENDING_REVIEW => "status-pending-review",
            STATUS_APPROVED => "status-approved",
            STATUS_REJECTED => "status-rejected",
            _ => "status-pending-entry"
        };
    }

    /// <summary>
    /// 获取状态对应的图标SVG
    /// </summary>
    private string GetStatusIcon(string status)
    {
        // Returns SVG child-element markup rather than a complete svg element; the default arm
        // repeats the pending-entry markup.
        return status switch
        {
            // 待录入: drive_file_rename_outline
            STATUS_PENDING_ENTRY => "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M3,10h11v2H3V10z M3,8h11V6H3V8z M3,16h7v-2H3V16z M18.01,12.87l0.71-0.71c0.39-0.39,1.02-0.39,1.41,0l0.71,0.71 c0.39,0.39,0.39,1.02,0,1.41l-0.71,0.71L18.01,12.87z M17.3,13.58l-5.3,5.3V21h2.12l5.3-5.3L17.3,13.58z\"/>",
            // 待审核: pending_actions
            STATUS_PENDING_REVIEW => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M11.99 2C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8z\"/><path d=\"M12.5 7H11v6l5.25 3.15.75-1.23-4.5-2.67z\"/>",
            // 通过: check_circle
            STATUS_APPROVED => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>",
            // 不通过: cancel
            STATUS_REJECTED => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.47 2 2 6.47 2 12s4.47 10 10 10 10-4.47 10-10S17.53 2 12 2zm5 13.59L15.59 17 12 13.41 8.41 17 7 15.59 10.59 12 7 8.41 8.41 7 12 10.59 15.59 7 17 8.41 13.41 12 17 15.59z\"/>",
            _ => "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M3,10h11v2H3V10z M3,8h11V6H3V8z M3,16h7v-2H3V16z M18.01,12.87l0.71-0.71c0.39-0.39,1.02-0.39,1.41,0l0.71,0.71 c0.39,0.39,0.39,1.02,0,1.41l-0.71,0.71L18.01,12.87z M17.3,13.58l-5.3,5.3V21h2.12l5.3-5.3L17.3,13.58z\"/>"
        };
    }

    /// <summary>
    /// 设置表单的状态
    /// </summary>
    private async Task SetFormAuditStatus(Guid formId, string newStatus)
    {
        // Upserts on the pair (event id, form id): it updates the existing row or adds a new one,
        // then saves. The local cache changes only after SaveChangesAsync returns, so a failed
        // save leaves the cached status as it was and shows an error snackbar. last_updated takes
        // local time from DateTime.Now.
        try
        {
            // ✅ 使用新的数据库上下文

            await using CubeDbContext dbContext = await ContextFactory.CreateDbContextAsync();

            patient_event_form_audit_state? state = await dbContext.patient_event_form_audit_state
                    .FirstOrDefaultAsync(pas => pas.patient_event_id == FormSetService.PatientEventID && pas.form_id == formId);

            // The row found by FirstOrDefaultAsync is tracked by this context, so setting its
            // properties is enough for SaveChangesAsync to issue an update.
            if (state != null)
            {
                state.audit_status = newStatus;
                state.last_updated = DateTime.Now;
            }
            else
            {
                // 创建新记录
                patient_event_form_audit_state newState = new patient_event_form_audit_state
                {
                    patient_event_id = FormSetService.PatientEventID,
                    form_id = formId,
                    audit_status = newStatus,
                    last_updated = DateTime.Now
                };
                dbContext.patient_event_form_audit_state.Add(newState);
            }

            await dbContext.SaveChangesAsync();

            // 更新本地缓存
            _formAuditStatuses[formId] = newStatus;

            // Known statuses map to their display text; any other value is shown as passed in.
            string statusText = newStatus switch
            {
                STATUS_PENDING_ENTRY => "待录入",
                STATUS_PENDING_REVIEW => "待审核",
                STATUS_APPROVED => "通过",
                STATUS_REJECTED => "不通过",
                _ => newStatus
            };

            _logger.LogInformation($"表单 {formId} 状态已更新为: {newStatus}");

            inj_snackbar.Add($"状态已更新为: {statusText}", Severity.Success);

            // 触发重新渲染
            StateHasChanged();
        }

        catch (Exception ex)
        {
            _logger.LogError(ex, $"更新表单审核状态失败: {formId}");
            inj_snackbar.Add("状态更新失败，请重试", Severity.Error);
        }
    }

    #endregion

    #region 界面交互

    /// <summary>
    /// 切换表单查看
    /// </summary>
    /// <param name="form">表单实体对象</param>
    /// <param name="index">表单索引</param>
    private void ShowForm(form_form form, int index)
    {
        // Selection holds the entity reference itself; RefreshFormDynamicVisibility may later
        // replace it if this form stops being visible.
        _selectedForm = form;

        StateHasChanged();
    }

    /// <summary>
    /// 切换表单组展开状态
    /// </summary>
    /// <param name="groupName">组名</param>
    private void ToggleGroup(string groupName)
    {
        // Groups are keyed by name, so every form sharing a group_name expands or collapses
        // together.
        if (_expandedGroups.Contains(groupName))
        {
            _expandedGroups.Remove(groupName);
        }
        else
        {
            _expandedGroups.Add(groupName);
        }
        StateHasChanged();
    }

    #endregion

    #region 表单操作

    /// <summary>
    /// 提交表单（审核流程）
    /// 提交审核前检查必填项是否填写完整
    /// </summary>
    private async Task OnSubmitAsync()
    {
        // The order is required-field check, confirmation, reload of the event from a fresh
        // context, setting "待审核", save, callback, and finally the local copies and counters.
        // Checking required fields before the dialog means an incomplete form never reaches
        // confirmation. Any exception is logged and reported by snackbar, and the local updates
        // run only after every earlier step completes.
        try
        {
            // 1. 检查必填项是否填写完整
            List<form_question> unfilledQuestions = FormSetService.GetNoAnswerRequiredQuestionList();

            // Only the first unfilled question is used, as the scroll target.
            if (unfilledQuestions.Count > 0)
            {
                // 显示错误消息
                inj_snackbar.Add("请检查必填项是否填写完整", Severity.Error);

                // 滚动到第一个必填项
                await ScrollToFirstRequiredQuestionAsync(unfilledQuestions);

                return; // 阻止提交
            }

            // 2. 显示确认对话框
            bool? confirmed = await inj_dialogService.ShowMessageBox(
                "确认",
                "确定要提交此表单吗？提交后将进入审核流程。",
                yesText: "确定",
                cancelText: "取消");

            // A null result, from a dismissed dialog, is handled the same as cancel.
            if (confirmed != true)
            {
                return;
            }

            // 3. 获取患者事件
            await using CubeDbContext dbContext = await ContextFactory.CreateDbContextAsync();

            // The event is reloaded from this context so that the change is saved through a
            // tracked entity; the service's own copy is patched afterwards.
            patient_event? patientEvent = await dbContext.patient_event
                    .FirstOrDefaultAsync(p => p.id == FormSetService.PatientEventID);

            if (patientEvent == null)
            {
                inj_snackbar.Add("未找到患者事件数据", Severity.Error);
                return;
            }

            // 4. 记录旧状态
            string oldStatus = patientEvent.event_status;

            // 5. 修改状态为"待审核"
            patientEvent.event_status = STATUS_PENDING_REVIEW;
            // The save happens before the callback, so the callback's OldStatus and NewStatus
            // describe a change already stored.
            await dbContext.SaveChangesAsync();

            // 6. 记录操作日志
            if (OnSubmitted.HasDelegate)
            {
                await OnSubmitted.InvokeAsync(new SubmitOperationLogArgs
                {
                    PatientId = patientEvent.patient_id,
                    PatientEventId = patientEvent.id,
                    OldStatus = oldStatus,
                    NewStatus = STATUS_PENDING_REVIEW
                });
            }

            // Keeps the service's event status in line with the database without reloading. "待审核"
            // is not read-only under RecalcReadOnlyState, so the flag is set to false directly.
            FormSetService.PatientEvent.event_status = STATUS_PENDING_REVIEW;
            IsReadOnlyEvent = false;
            // Passing oldStatus lets UpdateShareData leave the unfinished count untouched when the
            // event is resubmitted after a rejection.
            UpdateShareData(STATUS_PENDING_REVIEW, oldStatus);
            _logger.LogInformation($"表单已提交审核，Patient_Event_Id: {FormSetService.PatientEventID}");
            inj_snackbar.Add("提交成功", Severity.Success);
            StateHasChanged();
        }

        catch (Exception ex)
        {
            _logger.LogError(ex, $"提交表单失败: {FormSetService.PatientEventID}");
            inj_snackbar.Add("提交失败，请重试", Severity.Error);
        }
    }

    /// <summary>
    /// 审核通过
    /// </summary>
    private async Task OnApproveAsync()
    {
        // Same shape as OnSubmitAsync but without the required-field check; on success the event
        // status becomes "已审核".
        try
        {
            bool? confirmed = await inj_dialogService.ShowMessageBox(
                "确认",
                "确定要通过此表单的审核吗？",
                yesText: "确定",
                cancelText: "取消");

            if (confirmed != true)
            {
                return;
            }

            await using CubeDbContext dbContext = await ContextFactory.CreateDbContextAsync();

            patient_event? patientEvent = await dbContext.patient_event
                    .FirstOrDefaultAsync(p => p.id == FormSetService.PatientEventID);

            if (patientEvent == null)
            {
                inj_snackbar.Add("未找到患者事件数据", Severity.Error);
                return;
            }

            string oldStatus = patientEvent.event_status;
            patientEvent.event_status = "已审核";
            await dbContext.SaveChangesAsync();

            if (OnApproved.HasDelegate)
            {
                await OnApproved.InvokeAsync(new SubmitOperationLogArgs
                {
                    PatientId = patientEvent.patient_id,
                    PatientEventId = patientEvent.id,
                    OldStatus = oldStatus,
                    NewStatus = "已审核"
                });
            }

            FormSetService.PatientEvent.event_status = "已审核";
            // The flag is set to true here whatever the user's permission; the next
            // OnParametersSetAsync recomputes it from the status and HasAdvancedReviewPermission.
            IsReadOnlyEvent = true;
            UpdateShareData("已审核", oldStatus);
            _logger.LogInformation($"表单审核通过，Patient_Event_Id: {FormSetService.PatientEventID}");
            inj_snackbar.Add("审核通过", Severity.Success);
            StateHasChanged();
        }

        catch (Exception ex)
        {
            _logger.LogError(ex, $"审核通过操作失败: {FormSetService.PatientEventID}");
            inj_snackbar.Add("操作失败，请重试", Severity.Error);
        }
    }

    /// <summary>
    /// 审核驳回
    /// </summary>
    private async Task OnRejectAsync()
    {
        // Same shape as OnApproveAsync with status "审核不通过". The read-only flag is left as it is,
        // since that status is not read-only under RecalcReadOnlyState.
        try
        {
            bool? confirmed = await inj_dialogService.ShowMessageBox(
                "确认",
                "确定要驳回此表单吗？",
                yesText: "确定",
                cancelText: "取消");

            if (confirmed != true)
            {
                return;
            }

            await using CubeDbContext dbContext = await ContextFactory.CreateDbContextAsync();

            patient_event? patientEvent = await dbContext.patient_event
                    .FirstOrDefaultAsync(p => p.id == FormSetService.PatientEventID);

            if (patientEvent == null)
            {
                inj_snackbar.Add("未找到患者事件数据", Severity.Error);
                return;
            }

            string oldStatus = patientEvent.event_status;
            patientEvent.event_status = "审核不通过";
            await dbContext.SaveChangesAsync();

            if (OnRejected.HasDelegate)
            {
                await OnRejected.InvokeAsync(new SubmitOperationLogArgs
                {
                    PatientId = patientEvent.patient_id,
                    PatientEventId = patientEvent.id,
                    OldStatus = oldStatus,
                    NewStatus = "审核不通过"
                });
            }

            FormSetService.PatientEvent.event_status = "审核不通过";
            UpdateShareData("审核不通过", oldStatus);
            _logger.LogInformation($"表单审核不通过，Patient_Event_Id: {FormSetService.PatientEventID}");
            inj_snackbar.Add("已驳回", Severity.Success);
            StateHasChanged();
        }

        catch (Exception ex)
        {
            _logger.LogError(ex, $"审核驳回操作失败: {FormSetService.PatientEventID}");
            inj_snackbar.Add("操作失败，请重试", Severity.Error);
        }
    }

    /// <summary>
    /// 更新共享数据中的待办数量
    /// </summary>
    private void UpdateShareData(string status, string oldStatus)
    {
        // Adjusts the two shared counters. A submit lowers unfinished unless the old status was
        // "审核不通过" and raises unchecked; approve or reject lower unchecked. Counts are clamped at
        // zero, and a zero count removes the key instead of storing 0. Example: unfinished 1 and
        // unchecked 2, submitted from "待录入", gives unfinished 0 (key removed) and unchecked 3.
        inj_staticDataService.SharedData.TryGetValue("UnfinishedTaskCount", out object? unfinishedValue);
        inj_staticDataService.SharedData.TryGetValue("UnCheckedTaskCount", out object? uncheckedValue);

        // A missing key yields null, which ToIntOrZero turns into 0.
        int unfinishedCount = ToIntOrZero(unfinishedValue);
        int uncheckedCount = ToIntOrZero(uncheckedValue);

        if (status == STATUS_PENDING_REVIEW)
        {
            if (oldStatus != "审核不通过")
            {
                unfinishedCount = Math.Max(0, unfinishedCount - 1);
            }
            uncheckedCount += 1;
        }
        else if (status == "审核不通过" || status == "已审核")
        {
            uncheckedCount = Math.Max(0, uncheckedCount - 1);
        }

        if (unfinishedCount <= 0)
        {
            inj_staticDataService.SharedData.TryRemove("UnfinishedTaskCount", out _);
        }
        else
        {
            inj_staticDataService.UpdateData("UnfinishedTaskCount", unfinishedCount);
        }

        if (uncheckedCount <= 0)
        {
            inj_staticDataService.SharedData.TryRemove("UnCheckedTaskCount", out _);
        }
        else
        {
            inj_staticDataService.UpdateData("UnCheckedTaskCount", uncheckedCount);
        }
    }

    /// <summary>
    /// 获取性能指标的元数据显示文本
    /// </summary>
    /// <param name="metrics">性能指标数据</param>
    /// <returns>格式化的元数据字符串</returns>
    private string GetMetadataDisplay(FormsetPerformanceMetrics metrics)
    {
        // Builds a short label from the metadata keys expected for each operation type. Empty
        // metadata or an unlisted type gives an empty string. Example: DataCreation with
        // TableCount 3 and NewEntityCount 5 gives "表: 3, 新建: 5".
        if (metrics.Metadata == null || !metrics.Metadata.Any())
            return string.Empty;

        switch (metrics.OperationType)
        {
            case Dorrinor.Core.FormSetDC.PerformanceOperationType.Initialization:
                return metrics.Metadata.TryGetValue("FormSetName", out var formSetName)
                    ? $"表单集: {formSetName}"
                    : string.Empty;

            case Dorrinor.Core.FormSetDC.PerformanceOperationType.DataCreation:
                var dataInfo = new List<string?>
                {
                    metrics.Metadata.TryGetValue("TableCount", out var tableCount)
                        ? $"表: {tableCount}"
                        : null,
                    metrics.Metadata.TryGetValue("RecordCount", out var recordCount)
                        ? $"记录: {recordCount}"
                        : null,
                    metrics.Metadata.TryGetValue("NewEntityCount", out var newEntityCount)
                        ? $"新建: {newEntityCount}"
                        : null
                };
                // Absent keys are dropped before joining, so they leave no empty parts or stray
                // separators.
                return string.Join(", ", dataInfo.Where(s => s != null));

            case Dorrinor.Core.FormSetDC.PerformanceOperationType.RuleExecution:
                return metrics.Metadata.TryGetValue("RuleCount", out var ruleCount)
                    ? $"规则: {ruleCount}"
                    : string.Empty;

            case Dorrinor.Core.FormSetDC.PerformanceOperationType.CompletionCalculation:
                return metrics.Metadata.TryGetValue("FormCount", out var formCount)
                    ? $"表单: {formCount}"
                    : string.Empty;

            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Only int values and strings that parse as int count: "12" gives 12, while "abc", null or a
    /// long such as 5L give 0.
    /// </summary>
    private static int ToIntOrZero(object? value)
    {
        return value switch
        {
            int i => i,
            string s when int.TryParse(s, out int parsed) => parsed,
            _ => 0
        };
    }

    #endregion

    /// <summary>
    /// 判断表单是否可见：任一题同时满足 TryGetQuestionStatus 与 TryGetCardStatus；表单无题时视为可见。
    /// </summary>
    private bool HasVisibleQuestion(form_form? form)
    {
        // Missing data never hides a form: a null form, service or question list returns true, and
        // so does a form with no questions. Otherwise at least one question must have both its own
        // status and its card's status true; Any stops at the first match.
        if (form == null || FormSetService == null || FormSet?.form_question == null)
            return true;

        IEnumerable<form_question> questions = FormSet.form_question.Where(q => q.form_id == form.id);
        if (!questions.Any())
            return true;

        return questions.Any(q =>
        {
            bool questionStatus = FormSetService.TryGetQuestionStatus(q);
            bool cardStatus = FormSetService.TryGetCardStatus(q.card_id);
            return questionStatus && cardStatus;
        });
    }

    /// <summary>
    /// 重算 _formDynamicVisibility 并在有变化时刷新界面；
    /// 若当前选中表单变为不可见，则改选第一个可见表单。
    /// 调用时机：完成度变化、表单内题值变化、初始加载。
    /// </summary>
    private void RefreshFormDynamicVisibility()
    {
        if (FormSet?.form_form == null)
            return;

        // Builds a fresh map for the non-hidden forms and compares it with the current one. It
        // counts as changed if the sizes differ or any key is missing or has a different value.
        // Only then is the map swapped and a render requested, so a value change that does not
        // affect visibility triggers no render.
        var next = new Dictionary<Guid, bool>();
        foreach (var form in FormSet.form_form.Where(f => !f.is_hidden))
        {
            next[form.id] = HasVisibleQuestion(form);
        }

        bool changed = _formDynamicVisibility.Count != next.Count
            || next.Any(kv => !_formDynamicVisibility.TryGetValue(kv.Key, out var prev) || prev != kv.Value);
        if (!changed)
            return;

        _formDynamicVisibility = next;

        // Statically hidden forms have no entry, so TryGetValue fails and a selected hidden form
        // is kept. A form that became dynamically invisible is replaced by the visible form with
        // the lowest sort_index, or by null if none is left.
        if (_selectedForm != null && _formDynamicVisibility.TryGetValue(_selectedForm.id, out var selVis) && !selVis)
        {
            _selectedForm = FormSet.form_form
                .Where(f => !f.is_hidden && _formDynamicVisibility.GetValueOrDefault(f.id, true))
                .OrderBy(f => f.sort_index)
                .FirstOrDefault();
        }

        // Called from service event handlers, so the render goes through InvokeAsync.
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Parameterless adapter that lets RefreshFormDynamicVisibility be subscribed to and
    /// unsubscribed from OnQuestionValueChangedInForm by a stable method reference.
    /// </summary>
    private void HandleQuestionValueChangedForFormVisibility()
    {
        RefreshFormDynamicVisibility();
    }

    /// <summary>
    /// The JS function receives the element id formed as "question-" plus the first question's id.
    /// Failures are only logged, and the caller still returns without submitting.
    /// </summary>
    private async Task ScrollToFirstRequiredQuestionAsync(List<form_question> unfilledQuestions)
    {
        if (unfilledQuestions == null || !unfilledQuestions.Any())
            return;

        try
        {
            // 获取第一个必填项
            form_question firstQuestion = unfilledQuestions.First();
            string questionId = $"question-{firstQuestion.id}";

            // 调用 JS 滚动函数
            var module = await GetDorrinorFormHelpersModuleAsync();
            await module.InvokeVoidAsync("scrollToRequiredQuestion", questionId);

            _logger.LogInformation("滚动到必填项：{QuestionName}", firstQuestion.display_name);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "滚动到必填项失败");
        }
    }

    /// <summary>
    /// Does no after-render work and does not call the base implementation.
    /// </summary>
    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        return Task.CompletedTask;
    }
    /// <summary>
    /// Unsubscribes first so no handler runs against the dictionaries being cleared, then clears
    /// local state and runs base disposal. The final log reads FormSet, so FormSet must still be
    /// set at this point.
    /// </summary>
    protected override async Task OnPageDisposedAsync()
    {
        // ✅ 取消订阅事件
        if (FormSetService != null)
        {
            FormSetService.OnCompletionPercentageChanged -= RecalcOverallPercent;
            FormSetService.OnQuestionValueChangedInForm -= HandleQuestionValueChangedForFormVisibility;
        }

        _selectedForm = null;
        _expandedGroups.Clear();
        _formAuditStatuses.Clear();
        _formDynamicVisibility.Clear();

        await base.OnPageDisposedAsync();

        _logger.LogWarning($"{nameof(DorrinorFormSetPC)} - {FormSet.name} - {FormSet.id} 销毁");
    }
}
