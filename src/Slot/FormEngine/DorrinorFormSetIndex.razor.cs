/*
 * A Blazor component that loads a patient event's form set and serves as the container for it. On
 * page initialization it looks up the form set by Patient_event_id, builds a form-set service
 * through the injected factory, loads the set's structure, and hands that service to the host
 * through OnFormSetServiceChanged. It records performance metrics that the service raises and
 * repaints when they arrive. Host-level submit and approve calls are passed to the child
 * DorrinorFormSetPC reference. On disposal it tells the host the service is gone (null) before
 * disposing it.
 */
using System.Threading.Tasks;
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Enums;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Dorrinor.FormSetLib.Base;
using Dorrinor.Models;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using static Dorrinor.FormSetLib.Slot.FormEngine.DorrinorFormSetPC;

namespace Dorrinor.FormSetLib.Slot.FormEngine;

/// <summary>
/// DorrinorFormSetPC 的主容器组件，负责整体的管理与组合。
/// </summary>
public partial class DorrinorFormSetIndex : Dorrinor.FormSetLib.Base.Base
{
    /// <summary>
    /// Key passed to FormsetHelper.GetFormDataAsync to find the form set. It is read only during
    /// page initialization, so changing it later does not reload the data.
    /// </summary>
    [Parameter, EditorRequired]
    public required string Patient_event_id
    {
        get; set;
    }

    /// <summary>
    /// 设置设备类型，默认为PC。
    /// </summary>
    [Parameter, EditorRequired]
    public AdaptiveDeviceType AdaptiveDeviceType
    {
        get; set;
    }



    // 顶端锚点
    [Parameter]
    public Guid? FocusFormId
    {
        get; set;
    }

    [Parameter]
    public Guid? FocusCardId
    {
        get; set;
    }

    [Parameter]
    public Guid? FocusCardSubId
    {
        get; set;
    }

    [Parameter]
    public Guid? FocusQuestionId
    {
        get; set;
    }

    /// <summary>
    /// IFormsetService 变更通知回调（用于宿主组装 cascading 链）
    /// </summary>
    [Parameter]
    public EventCallback<Dorrinor.Core.FormSetDC.IFormsetService> OnFormSetServiceChanged
    {
        get; set;
    }

    /// <summary>
    /// 宿主注入的题标题右侧操作区（题级摘要 / 查看全部等）
    /// </summary>
    [Parameter]
    public Func<Dorrinor.Core.FormSetDC.IFormsetService?, form_question, Guid?, Microsoft.AspNetCore.Components.RenderFragment?>? QuestionTitleActions
    {
        get; set;
    }

    /// <summary>
    /// 宿主注入的卡片 Header 右侧操作区（显示/重置/另存为新卡）
    /// </summary>
    [Parameter]
    public Func<Dorrinor.Core.FormSetDC.IFormsetService?, form_card, Guid?, Microsoft.AspNetCore.Components.RenderFragment?>? CardHeaderActions
    {
        get; set;
    }

    /// <summary>
    /// 记录已保存到数据库后的回调
    /// </summary>
    [Parameter]
    public Func<Dorrinor.Core.FormSetDC.IFormsetService, form_card, Guid, Task>? MultipleRecordSaved
    {
        get; set;
    }

    /// <summary>
    /// 记录已从数据库删除后的回调
    /// </summary>
    [Parameter]
    public Func<Dorrinor.Core.FormSetDC.IFormsetService, IReadOnlyList<(Guid CardId, Guid CardSubId)>, Task>? MultipleRecordsDeleted
    {
        get; set;
    }

    // ========== 权限控制参数（可选）==========

    /// <summary>
    /// 是否具有录入或管理权限（可选，用于控制输入框状态）
    /// </summary>
    [CascadingParameter(Name = nameof(HasEntryPermission))]
    public bool HasEntryPermission
    {
        get; set;
    }

    /// <summary>
    /// 是否具有核查或管理权限（可选）
    /// </summary>
    [CascadingParameter(Name = nameof(HasCheckPermission))]
    public bool HasCheckPermission
    {
        get; set;
    }

    /// <summary>
    /// 是否具有高级审查权限（可选）
    /// </summary>
    [CascadingParameter(Name = nameof(HasAdvancedReviewPermission))]
    public bool HasAdvancedReviewPermission
    {
        get; set;
    }

    /// <summary>
    /// 每题提交成功后触发（回调父组件做其他操作）
    /// </summary>
    [Parameter]
    public EventCallback OnSubmit
    {
        get; set;
    }

    [Parameter]
    public EventCallback<SubmitOperationLogArgs> OnSubmitted
    {
        get; set;
    }

    [Parameter]
    public EventCallback<SubmitOperationLogArgs> OnApproved
    {
        get; set;
    }

    [Parameter]
    public EventCallback<SubmitOperationLogArgs> OnRejected
    {
        get; set;
    }

    [Parameter]
    public bool ShowSubmitButton
    {
        get; set;
    } = true;

    [Parameter]
    public bool ShowReviewButtons
    {
        get; set;
    } = true;

    [Parameter]
    public bool ShowRejectButton
    {
        get; set;
    } = true;

    [Parameter]
    public bool ShowMask
    {
        get; set;
    } = false;

    /// <summary>
    /// 是否开启预览模式（不写数据库，回传数据到 OnSubmitted 等回调）
    /// </summary>
    [Parameter]
    public bool IsPreview
    {
        // Copied into the service's Options only once, after the structure loads, and only when
        // true. A false value leaves the service option as it is, and later changes are not
        // applied.
        get; set;
    }

    /// <summary>
    /// 宿主显式指定整表只读（为 null 时沿用测评规则）
    /// </summary>
    [Parameter]
    public bool? IsReadOnly
    {
        get; set;
    }

    /// <summary>
    /// Filled only when loading fails. It holds the exception message after a fixed prefix and
    /// otherwise stays empty.
    /// </summary>
    private string _errorMessage = string.Empty;
    /// <summary>
    /// Stays null if the lookup throws or returns something other than a form_form_set.
    /// </summary>
    private Dorrinor.Models.form_form_set _formSet;

    // 服务实例
    private Dorrinor.Core.FormSetDC.IFormsetService _formSetService;

    // 性能指标相关
    private readonly Dictionary<PerformanceOperationType, FormsetPerformanceMetrics> _performanceMetrics = new();

    // 引用
    private DorrinorFormSetPC _pcFormSet;

    #region 依赖注入

    [Inject]
    private FormSetServiceFactory _formSetServiceFactory
    {
        get; set;
    }

    [Inject]
    private ILogger<DorrinorFormSetIndex> _logger
    {
        get; set;
    }

    [Inject]
    private ILoggerFactory inj_loggerFactory
    {
        get; set;
    }

    [Inject]
    private IJSRuntime inj_jsRuntime
    {
        get; set;
    }

    [Inject]
    private ISnackbar inj_snackbar
    {
        get; set;
    }

    [Inject]
    private IDialogService inj_dialogService
    {
        get; set;
    }

    [Inject]
    private IStaticDataService inj_staticDataService
    {
        get; set;
    }

    [Inject]
    private IConfiguration inj_configuration
    {
        get; set;
    }

    [Inject]
    private IDbContextFactory<Dorrinor.Models.CubeDbContext> ContextFactory
    {
        get; set;
    }
    #endregion




    #region 生命周期方法

    /// <summary>
    /// The order matters: the base initializes first, then the lookup, service creation, structure
    /// load, preview flag, event subscription and host notification. Any exception in the first
    /// three steps ends the method early, so the host is never notified and the service may remain
    /// null.
    /// </summary>
    protected override async Task OnPageInitializedAsync()
    {
        await base.OnPageInitializedAsync();

        // 创建并注入 FormsetService 实例
        try
        {
            var formSet = await FormsetHelper.GetFormDataAsync(typeof(form_form_set), Patient_event_id);
            // A null result or any other type fails the pattern match, so both cases go through
            // the catch block below.
            if (formSet is not form_form_set loadedFormSet)
            {
                throw new InvalidOperationException("无效的专家库实例。");
            }
            _formSet = loadedFormSet;
            // The service is built from the loaded entity. The structure load that follows uses
            // the same entity's id.
            _formSetService = _formSetServiceFactory.Create(_formSet);

            // 加载表单集

            await _formSetService.LoadStructureAsync(_formSet.id);
        }
        catch (Exception ex)
        {
            _errorMessage = $"加载表单集失败: {ex.Message}";
            // _formSet may still be null when the lookup itself failed, so the log records a null
            // id in that case.
            _logger.LogError(ex, "加载表单集失败: {FormId}", _formSet?.id);
            // Returning here skips the subscription and the notification. A service that was
            // created but failed in LoadStructureAsync stays assigned without being handed to the
            // host.
            return;
        }

        if (IsPreview)
        {
            _formSetService.Options.IsPreview = true;
        }

        // 订阅性能指标更新事件
        if (_formSetService != null)
        {
            // The handler is attached only after a successful load, so metrics are never received
            // for a failed load.
            _formSetService.PerformanceMetricsUpdated += HandlePerformanceMetrics;
        }
        // The host receives the ready service only after its structure has loaded and its options
        // are set.
        await NotifyFormSetServiceAsync(_formSetService);
    }

    /// <summary>
    /// The service may raise this event off the renderer's sync context, so InvokeAsync marshals
    /// the work onto it. Each operation type keeps only its most recent metrics: a second report
    /// for the same type replaces the first.
    /// </summary>
    private void HandlePerformanceMetrics(FormsetPerformanceMetrics metrics)
    {
        // 在UI线程更新
        InvokeAsync(() =>
        {
            _performanceMetrics[metrics.OperationType] = metrics;
            StateHasChanged();
        });
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await Task.CompletedTask;
    }

    protected override async Task OnPageDisposedAsync()
    {
        // The host is told first with null so it stops using the service before the service is
        // disposed.
        await NotifyFormSetServiceAsync(null);

        // 清理服务资源
        try
        {
            // Async disposal is tried before sync disposal. Exceptions raised while disposing are
            // swallowed by the catch blocks below.
            if (_formSetService is IAsyncDisposable asyncDisposable)
            {
                await asyncDisposable.DisposeAsync();
            }
            else if (_formSetService is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("only implements IAsyncDisposable"))
        {
        }
        catch
        {
            // 清理时忽略异常，避免影响页面跳转
        }
        finally
        {
            // Cleared in finally, so the field is null after disposal even when disposal throws.
            _formSetService = null;
        }

        await base.OnPageDisposedAsync();
    }

    #endregion

    #region 公共方法

    /// <summary>
    /// 由宿主注入状态写入委托（签名：service, action, detail, statusBefore, statusAfter）。
    /// 供病例级按钮调用 FormSetPC.SubmitFromHostAsync，保证与题内动作共用同一套门禁与回滚。
    /// </summary>
    public Task SubmitFromHostAsync(Func<Dorrinor.Core.FormSetDC.IFormsetService, string, string, object?, object?, Task>? statusAuditWriter)
        => _pcFormSet?.SubmitFromHostAsync(statusAuditWriter) ?? Task.CompletedTask;

    /// <summary>
    /// Like SubmitFromHostAsync, this becomes a no-op completed task while the child reference is
    /// not yet set, for example before the first render.
    /// </summary>
    public Task ApproveFromHostAsync(Func<Dorrinor.Core.FormSetDC.IFormsetService, string, string, object?, object?, Task>? statusAuditWriter)
        => _pcFormSet?.ApproveFromHostAsync(statusAuditWriter) ?? Task.CompletedTask;

    #endregion

    /// <summary>
    /// Returning a completed task when there is no listener means callers can always await this
    /// method. Passing null signals that the service is being released.
    /// </summary>
    private Task NotifyFormSetServiceAsync(Dorrinor.Core.FormSetDC.IFormsetService service)
    {
        if (!OnFormSetServiceChanged.HasDelegate)
        {
            return Task.CompletedTask;
        }

        return OnFormSetServiceChanged.InvokeAsync(service);
    }

}
