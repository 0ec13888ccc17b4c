/*
 * A Blazor component takes a patient event id, a device type, permission flags and callbacks from
 * its parent, and it holds one form set service that it reports back through
 * OnFormSetServiceChanged. When the page is disposed, it first tells the parent the service is
 * gone by sending null. It then disposes the service, preferring async disposal, and clears the
 * field. HandlePerformanceMetrics may be called from any thread, so it moves each update onto the
 * renderer before storing it by operation type and re-rendering.
 */
using Dorrinor.Core;
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace Dorrinor.FormSetLib.Components.FormSet;

/// <summary>
/// DorrinorFormSetIndex.razor 的程式碼隱藏檔案
/// </summary>
public partial class DorrinorFormSetIndex()
{
    #region 表單集合

    /// <summary>
    /// 表單集合資料
    /// </summary>
    private form_form_set? _formSet;

    /// <summary>
    /// 表單集合服務
    /// </summary>
    private IFormsetService? _formSetService;

    #endregion 表單集合

    #region 生命週期事件

    /// <summary>
    /// 處理效能監控事件
    /// </summary>
    private void HandlePerformanceMetrics(FormsetPerformanceMetrics metrics)
    {
        // InvokeAsync runs the lambda on the component's synchronization context, so the handler
        // can be raised from a non-UI thread; the returned task is discarded, so the caller does
        // not wait for the re-render.
        _ = InvokeAsync(() =>
        {
            // The indexer replaces any earlier entry with the same OperationType, so the
            // dictionary keeps only the latest metrics per type; for example, two Load reports
            // leave just the second one.
            _performanceMetrics[metrics.OperationType] = metrics;
            // Requests a re-render so the markup shows the updated metrics.
            StateHasChanged();
        });
    }

    /// <summary>
    /// 組件渲染後呼叫
    /// </summary>
    /// <param name="firstRender"></param>
    /// <returns></returns>
    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        // Nothing happens after rendering, whether or not it is the first render.
        return Task.CompletedTask;
    }

    /// <summary>
    ///     頁面釋放時執行的方法，通知父組件並釋放表單集合服務。
    /// </summary>
    protected override async Task OnPageDisposedAsync()
    {
        // The parent is told first, with null, so it drops its reference before the service below
        // is disposed; with no bound handler this completes at once.
        await NotifyFormSetServiceAsync(null);

        // The field is null if no service was assigned or if an earlier disposal already cleared
        // it, so a repeated call skips straight to the base method.
        if (_formSetService != null)
        {
            try
            {
                // The async interface is checked first, so a service implementing both interfaces
                // is disposed once, asynchronously, and Dispose is not also called.
                if (_formSetService is IAsyncDisposable asyncDisposable)
                {
                    await asyncDisposable.DisposeAsync();
                }
                else if (_formSetService is IDisposable disposable)
                {
                    // The synchronous path runs only for services that lack IAsyncDisposable.
                    disposable.Dispose();
                }
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("only implements IAsyncDisposable"))
            {
                // 同步釋放時遇到 IAsyncDisposable 的情況，忽略這個錯誤
            }
            catch
            {
                // 忽略其他釋放錯誤
            }
            finally
            {
                // Clearing the field in finally means it is nulled whether disposal succeeded or
                // threw, so later calls never dispose the same instance again.
                _formSetService = null;
            }
        }

        // The base page disposal runs last, after the parent has been notified and the service
        // released.
        await base.OnPageDisposedAsync();
    }

    /// <summary>
    /// 通知父組件表單集合服務已變更
    /// </summary>
    private Task NotifyFormSetServiceAsync(IFormsetService? service)
    {
        // HasDelegate is false when the parent bound no handler, and in that case an
        // already-completed task is returned instead of invoking an empty callback.
        if (!OnFormSetServiceChanged.HasDelegate)
        {
            return Task.CompletedTask;
        }

        // Returns the callback's task, so OnPageDisposedAsync awaits the parent's handler before
        // it disposes the service.
        return OnFormSetServiceChanged.InvokeAsync(service);
    }

    #endregion 生命週期事件

    #region 錯誤訊息

    /// <summary>
    /// 錯誤訊息
    /// </summary>
    private string _errorMessage = string.Empty;

    #endregion 錯誤訊息

    #region 依賴注入

    /// <summary>
    /// 表單集合服務的工廠
    /// </summary>
    [Inject]
    private FormSetServiceFactory _formSetServiceFactory { get; set; } = default!;

    /// <summary>
    /// 日誌記錄服務實例
    /// </summary>
    [Inject]
    private ILogger<DorrinorFormSetIndex> _logger { get; set; } = default!;

    /// <summary>
    /// 日誌工廠
    /// </summary>
    [Inject]
    private ILoggerFactory inj_loggerFactory { get; set; } = default!;

    /// <summary>
    /// JavaScript 操作
    /// </summary>
    [Inject]
    private IJSRuntime inj_jsRuntime { get; set; } = default!;

    /// <summary>
    /// Snackbar 操作
    /// </summary>
    [Inject]
    private ISnackbar inj_snackbar { get; set; } = default!;

    /// <summary>
    /// 對話框服務
    /// </summary>
    [Inject]
    private IDialogService inj_dialogService { get; set; } = default!;

    /// <summary>
    /// 靜態資料服務
    /// </summary>
    [Inject]
    private IStaticDataService inj_staticDataService { get; set; } = default!;

    /// <summary>
    /// 設定項目
    /// </summary>
    [Inject]
    private IConfiguration inj_configuration { get; set; } = default!;

    /// <summary>
    /// 資料庫上下文
    /// </summary>
    [Inject]
    private IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = default!;

    #endregion 依賴注入

    #region 本頁 父組件傳入參數 Parameter

    /// <summary>
    /// 檢體編號
    /// </summary>
    [Parameter]
    [EditorRequired]
    public required string Patient_event_id { get; set; }

    /// <summary>
    /// 裝置類型
    /// </summary>
    [Parameter, EditorRequired]
    public AdaptiveDeviceType AdaptiveDeviceType { get; set; }

    /// <summary>
    /// 表單集合服務建立後的回呼事件
    /// </summary>
    [Parameter]
    public EventCallback<IFormsetService?> OnFormSetServiceChanged { get; set; }

    /// <summary>
    /// 是否有錄入權限
    /// </summary>
    [CascadingParameter(Name = "HasEntryPermission")]
    public bool HasEntryPermission { get; set; }

    /// <summary>
    /// 是否有初檢權限
    /// </summary>
    [CascadingParameter(Name = "HasCheckPermission")]
    public bool HasCheckPermission { get; set; }

    /// <summary>
    /// 是否有複核權限
    /// </summary>
    [CascadingParameter(Name = "HasAdvancedReviewPermission")]
    public bool HasAdvancedReviewPermission { get; set; }

    /// <summary>
    /// 提交按钮点击回呼事件
    /// </summary>
    [Parameter]
    public EventCallback OnSubmit { get; set; }

    /// <summary>
    /// 執行表單送出作業後的回呼事件
    /// </summary>
    [Parameter]
    public EventCallback<DorrinorFormSetPC.SubmitOperationLogArgs> OnSubmitted { get; set; }

    /// <summary>
    /// 執行表單核可作業後的回呼事件
    /// </summary>
    [Parameter]
    public EventCallback<DorrinorFormSetPC.SubmitOperationLogArgs> OnApproved { get; set; }

    /// <summary>
    /// 執行表單核退作業後的回呼事件
    /// </summary>
    [Parameter]
    public EventCallback<DorrinorFormSetPC.SubmitOperationLogArgs> OnRejected { get; set; }

    /// <summary>
    /// 遮罩是否顯示
    /// </summary>
    [Parameter]
    public bool ShowMask { get; set; } = false;

    /// <summary>
    /// 是否為預覽模式
    /// </summary>
    [Parameter]
    public bool IsPreview { get; set; }

    /// <summary>
    /// 是否為唯讀模式
    /// </summary>
    [Parameter]
    public bool? IsReadOnly { get; set; }

    #endregion 本頁 父組件傳入參數 Parameter

    #region 效能監控
    
    /// <summary>
    /// 效能監控數據字典
    /// </summary>
    private Dictionary<PerformanceOperationType, FormsetPerformanceMetrics> _performanceMetrics = new();
    
    #endregion
}
