/*
 * Code-behind for a dialog that edits the questions of a form card's record and saves or rolls
 * back those edits. When editing an existing record, opening the dialog captures a snapshot of the
 * question values, and Cancel restores it before dismissing. Save runs several checks in order:
 * consumable validation, caller validation, then the record-time check and save. It then saves
 * consumables and closes with Ok(true). The shared `_saving` flag makes Save and Cancel ignore
 * clicks while a save is running.
 */
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Components.Tip;
using Dorrinor.FormSetLib.Slot.FormEngine;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using MudBlazor.Utilities;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Text.Json;

namespace Dorrinor.FormSetLib.Slot.Dialog;

/// <summary>
/// 表单多记录编辑对话框
/// </summary>
public partial class DorrinorFormCardMultiEditDialog
{
    /// <summary>
    /// Time shown when the dialog opened, set only when ShowRecordTimeEditor is true; Save compares
    /// against it to decide whether SaveRecordTimeAsync must run.
    /// </summary>
    private DateTime? _initialRecordTime;
    private DateTime? _recordTime;
    /// <summary>
    /// Captured only when IsAdding is false, and Cancel restores it only in that same case, so it
    /// is non-null wherever it is used.
    /// </summary>
    private FormQuestionValueSnapshot _questionSnapshot;
    /// <summary>
    /// True only while Save runs; both Save and Cancel return early while it is set, so a cancel
    /// cannot restore values in the middle of a save.
    /// </summary>
    private bool _saving;

    /// <summary>
    /// 服务依赖
    /// </summary>
    [Inject] private IConsumableDataService _consumableDataService { get; set; }
    [Inject] private ILoggerFactory inj_loggerFactory { get; set; }
    [Inject] private IJSRuntime inj_jsRuntime { get; set; }
    [Inject] private ISnackbar inj_snackbar { get; set; }
    [Inject] private IDialogService inj_dialogService { get; set; }
    [Inject] private IStaticDataService inj_staticDataService { get; set; }
    [Inject] private IConfiguration inj_configuration { get; set; }
    [Inject] private IDbContextFactory<CubeDbContext> ContextFactory { get; set; }
    /// <summary>
    /// Mud对话框参数
    /// </summary>
    [CascadingParameter] MudBlazor.IMudDialogInstance MudDialog { get; set; }

    /// <summary>
    /// 表单集服务
    /// </summary>
    [Parameter] public IFormsetService FormSetService { get; set; }

    /// <summary>
    /// 表单卡ID
    /// </summary>
    [Parameter] public Guid CardId { get; set; }

    /// <summary>
    /// 表单卡信息
    /// </summary>
    [Parameter] public form_card Card { get; set; }

    /// <summary>
    /// 子卡片ID
    /// </summary>
    [Parameter] public Guid? SubCardId { get; set; }

    /// <summary>
    /// 层级深度
    /// </summary>
    [Parameter] public int HierarchyLevel { get; set; }

    /// <summary>
    /// 自适应设备类型
    /// </summary>
    [Parameter] public AdaptiveDeviceType AdaptiveDeviceType { get; set; }

    /// <summary>
    /// 是否为新增模式
    /// </summary>
    [Parameter] public bool IsAdding { get; set; }

    /// <summary>
    /// 保存前校验条件
    /// </summary>
    [Parameter] public Func<Task<bool>> ValidateBeforeSave { get; set; }

    /// <summary>
    /// 耗材字段保存上下文。
    /// </summary>
    [Parameter] public ConsumableEditSaveContext ConsumableSaveContext { get; set; }

    [Parameter] public Func<IFormsetService, form_question, Guid?, RenderFragment> QuestionTitleActions { get; set; }
    [Parameter] public OptionDedupContext OptionDedupContext { get; set; }
    [Parameter] public Func<IFormsetService, form_card, Guid, Task> MultipleRecordSaved { get; set; }
    [Parameter] public Func<IFormsetService, IReadOnlyList<(Guid CardId, Guid RecordId)>, Task> MultipleRecordsDeleted { get; set; }

    [Parameter] public List<form_question> SortedQuestions { get; set; } = [];
    [Parameter] public IReadOnlyCollection<Guid> HiddenQuestionIds { get; set; } = Array.Empty<Guid>();

    [Parameter] public bool ShowValidationFailureMessage { get; set; } = true;
    [Parameter] public bool ShowRecordTimeEditor { get; set; }
    [Parameter] public DateTime? RecordTime { get; set; }
    [Parameter] public Func<DateTime, Task<bool>> SaveRecordTimeAsync { get; set; }

    /// <summary>
    /// 页面初始化完成
    /// </summary>
    protected override async Task OnPageInitializedAsync()
    {
        await base.OnPageInitializedAsync();
        if (ShowRecordTimeEditor)
        {
            // A null RecordTime falls back to the current local time, so the editor starts with a
            // value.
            _initialRecordTime = RecordTime ?? DateTime.Now;
            _recordTime = _initialRecordTime;
        }

        if (!IsAdding)
        {
            // Records the current values of SortedQuestions for SubCardId before the user edits
            // them, so Cancel can roll those edits back.
            _questionSnapshot = await FormQuestionValueSnapshot.CaptureAsync(
                FormSetService,
                _consumableDataService,
                SortedQuestions,
                SubCardId);
        }
    }

    private async Task Cancel()
    {
        if (_saving)
        {
            return;
        }
        try
        {
            if (!IsAdding)
            {
                // Restore runs before the dialog is cancelled; if it throws, the dialog stays open
                // and the error text is shown.
                await _questionSnapshot.RestoreAsync();
            }
            MudDialog.Cancel();
        }
        catch (Exception ex)
        {
            inj_snackbar.Add($"取消失败：{ex.Message}", Severity.Error);
        }
    }
    private async Task Save()
    {
        if (_saving)
        {
            return;
        }

        // Set before the first await, so a second click during any awaited step hits the early
        // return above.
        _saving = true;
        try
        {
            // A failed consumable validation returns without a snackbar here, unlike the caller
            // validation below.
            if (ConsumableSaveContext is not null && !await ConsumableSaveContext.ValidateAsync())
            {
                return;
            }
            // 执行额外校验
            if (ValidateBeforeSave is not null)
            {
                bool isValid = await ValidateBeforeSave();
                if (!isValid)
                {
                    if (ShowValidationFailureMessage)
                    {
                        inj_snackbar.Add("请检查必填项是否填写完整", Severity.Error);
                    }
                    return;
                }
            }
            if (ShowRecordTimeEditor)
            {
                // The default DateTime counts as empty as well as null.
                if (!_recordTime.HasValue || _recordTime.Value == default)
                {
                    inj_snackbar.Add("记录时间不能为空", Severity.Error);
                    return;
                }
                // The time is only saved when it changed at whole-second precision. If
                // SaveRecordTimeAsync is null, the change is not saved but Save carries on. The
                // time is saved before consumables, so a later consumable failure leaves the new
                // time stored.
                if (!AreRecordTimesEqual(_initialRecordTime, _recordTime) &&
                    SaveRecordTimeAsync is not null &&
                    !await SaveRecordTimeAsync(_recordTime.Value))
                {
                    inj_snackbar.Add("记录时间保存失败", Severity.Error);
                    return;
                }
            }
            if (ConsumableSaveContext is not null)
            {
                await ConsumableSaveContext.SaveAsync(_consumableDataService, FormSetService);
            }
            // Reached only when every step succeeds; any exception goes to the catch block and
            // leaves the dialog open.
            MudDialog.Close(DialogResult.Ok(true));
        }
        catch (Exception ex)
        {
            inj_loggerFactory.CreateLogger<DorrinorFormCardMultiEditDialog>().LogError(ex, "复选记录保存失败");
            inj_snackbar.Add("保存失败，请重试", Severity.Error);
        }
        finally
        {
            // Runs on every exit, including the early validation returns, so Save and Cancel work
            // again afterwards.
            _saving = false;
        }
    }

    /// <summary>
    /// Only stores the value; whether it differs from the initial time is decided in Save.
    /// </summary>
    private Task OnRecordTimeChanged(DateTime? value)
    {
        _recordTime = value;
        return Task.CompletedTask;
    }

    private static bool AreRecordTimesEqual(DateTime? left, DateTime? right)
    {
        // Two nulls compare equal; one null and one value compare unequal.
        if (!left.HasValue || !right.HasValue)
        {
            return left.HasValue == right.HasValue;
        }
        return ToSecondTicks(left.Value) == ToSecondTicks(right.Value);
    }

    /// <summary>
    /// Integer division drops sub-second ticks: 10:00:00.300 and 10:00:00.900 map to the same
    /// second and count as equal, while 10:00:00.900 and 10:00:01.100 differ although only 0.2 s
    /// apart.
    /// </summary>
    private static long ToSecondTicks(DateTime value) => value.Ticks / TimeSpan.TicksPerSecond;
}
