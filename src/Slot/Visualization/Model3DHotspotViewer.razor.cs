/*
 * Shows a 3D model with clickable hotspots by rendering a container div and driving a JS module,
 * babylon-model3d-viewer.js, through interop. OnParametersSetAsync compares incoming parameters
 * with stored copies and raises pending flags. OnAfterRenderAsync then runs after the container is
 * in the DOM and performs the first initialization or the incremental updates. JS calls back into
 * OnHotspotClicked and OnModelLoadError through a DotNetObjectReference. Selection is held as
 * FullNames on the .NET side and sent to JS as hotspot Ids. OnPageDisposedAsync tears down the
 * scene first and then releases the module.
 */
using Dorrinor.Core.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using Dorrinor.Core.Services;
using Dorrinor.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Dorrinor.FormSetLib.Slot.Visualization;

/// <summary>
/// 3D模型热点查看器组件
/// </summary>
public class Model3DHotspotViewer : Base.Base
{
    /// <summary>
    /// 样式隔离作用域属性
    /// </summary>
    private const string CssScope = "b-wuqg585bl4";

    /// <summary>
    /// 容器元素ID
    /// </summary>
    private string _containerId = $"model3d-{Guid.NewGuid():N}";

    /// <summary>
    /// 容器元素引用
    /// </summary>
    private ElementReference _containerElement;

    /// <summary>
    /// JS模块引用
    /// </summary>
    private IJSObjectReference? _jsModule;

    /// <summary>
    /// .NET对象引用，用于JS回调
    /// </summary>
    private DotNetObjectReference<Model3DHotspotViewer>? _dotNetRef;

    /// <summary>
    /// 加载状态
    /// </summary>
    private bool _isLoading = true;

    /// <summary>
    /// 加载错误标志
    /// </summary>
    private bool _loadError;

    /// <summary>
    /// 错误信息
    /// </summary>
    private string _errorMessage = "3D模型加载失败";

    /// <summary>
    /// 是否已初始化
    /// </summary>
    private bool _isInitialized;

    /// <summary>
    /// 是否需要初始化
    /// </summary>
    private bool _shouldInitialize;

    /// <summary>
    /// 当前ModelUrl值，用于检测变化
    /// </summary>
    private string? _currentModelUrl;

    /// <summary>
    /// 当前OptionTips JSON，用于检测变化
    /// </summary>
    private string? _currentOptionTipsJson;

    /// <summary>
    /// 上一轮SelectedIds引用，用于检测变化
    /// </summary>
    private List<string>? _previousSelectedIds;

    /// <summary>
    /// 上一轮DisabledIds引用，用于检测变化
    /// </summary>
    private List<string>? _previousDisabledIds;

    /// <summary>
    /// 是否需要同步选中状态
    /// </summary>
    private bool _shouldUpdateSelection;

    /// <summary>
    /// 是否需要同步禁用状态
    /// </summary>
    private bool _shouldUpdateDisabledIds;

    /// <summary>
    /// 是否需要同步选项提示
    /// </summary>
    private bool _shouldUpdateOptionTips;

    [Inject]
    private ILoggerFactory inj_loggerFactory { get; set; } = default!;

    [Inject]
    private IJSRuntime inj_jsRuntime { get; set; } = default!;

    [Inject]
    private ISnackbar inj_snackbar { get; set; } = default!;

    [Inject]
    private IDialogService inj_dialogService { get; set; } = default!;

    [Inject]
    private IStaticDataService inj_staticDataService { get; set; } = default!;

    [Inject]
    private IConfiguration inj_configuration { get; set; } = default!;

    [Inject]
    private IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = default!;

    /// <summary>
    /// 3D模型URL
    /// </summary>
    [Parameter]
    public string? ModelUrl { get; set; }

    /// <summary>
    /// 热点列表
    /// </summary>
    [Parameter]
    public List<UnifiedHotspot>? Hotspots { get; set; }

    /// <summary>
    /// 选项提示映射（key: fullName, value: tips文本）
    /// </summary>
    [Parameter]
    public Dictionary<string, string>? OptionTips { get; set; }

    /// <summary>
    /// 已选中的热点FullName列表
    /// </summary>
    [Parameter]
    public List<string>? SelectedIds { get; set; }

    /// <summary>
    /// 禁用（已选但不可修改）的热点FullName列表
    /// </summary>
    [Parameter]
    public List<string>? DisabledIds { get; set; }

    /// <summary>
    /// 是否多选模式
    /// </summary>
    [Parameter]
    public bool IsMultiSelect { get; set; }

    /// <summary>
    /// 只读模式（查看时不可操作）
    /// </summary>
    [Parameter]
    public bool IsReadOnly { get; set; }

    /// <summary>
    /// 选择变更回调
    /// </summary>
    [Parameter]
    public EventCallback<List<string>?> OnSelectionChanged { get; set; }

    /// <summary>
    /// 渲染组件界面
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The outer wrapper is always rendered, so the viewer and the placeholder share one root.
        // Every hand-built element gets the CssScope attribute so that scoped styles still match
        // it.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "model3d-hotspot-viewer");
        builder.AddAttribute(2, CssScope);

        // Viewer markup exists only for a non-empty URL. Initialization is also scheduled only for
        // a non-empty URL, so the div with _containerId is present whenever JS is initialized.
        if (!string.IsNullOrEmpty(ModelUrl))
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "model3d-container");
            builder.AddAttribute(5, CssScope);
            builder.AddElementReferenceCapture(6, value => _containerElement = value);

            builder.OpenElement(7, "div");
            // The id comes from a GUID in "N" format, which has no hyphens, and is created once
            // per component instance. Every JS call passes this id to address this viewer's scene.
            builder.AddAttribute(8, "id", _containerId);
            builder.AddAttribute(9, "style", "width:100%; height:100%; position:relative;");
            builder.AddAttribute(10, CssScope);
            // The canvas is emitted as raw markup inside the id div that JS receives.
            builder.AddMarkupContent(11, $"<canvas style=\"width:100%; height:100%;\" {CssScope}></canvas>");
            builder.CloseElement();

            // 加载中遮罩
            if (_isLoading)
            {
                // _isLoading starts out true and is set to true again on every change to a
                // non-empty URL. It stays true until initialization finishes, fails, or JS reports
                // a load error.
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "loading-overlay");
                builder.AddAttribute(14, CssScope);
                builder.OpenComponent<MudProgressCircular>(15);
                builder.AddComponentParameter(16, "Color", Color.Primary);
                builder.CloseComponent();
                builder.AddMarkupContent(18, $"<p class=\"mt-2\" {CssScope}>正在加载3D模型...</p>");
                builder.CloseElement();
            }

            // 加载错误遮罩
            if (_loadError)
            {
                // This overlay appears after a failed InitializeViewer or a call to
                // OnModelLoadError. The text comes from _errorMessage.
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "error-overlay");
                builder.AddAttribute(21, CssScope);
                builder.OpenComponent<MudAlert>(22);
                builder.AddComponentParameter(23, "Severity", Severity.Warning);
                builder.AddComponentParameter(24, "ChildContent", (RenderFragment)(content => content.AddContent(25, _errorMessage)));
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.CloseElement();
        }
        else
        {
            // A null or empty ModelUrl shows this placeholder instead of the viewer.
            builder.AddMarkupContent(26, $"<div class=\"model3d-placeholder\" {CssScope}><span {CssScope}>暂无3D模型</span></div>");
        }

        builder.CloseElement();
    }

    /// <summary>
    /// 参数设置后触发
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // 始终显示UI，只有在有模型URL时才初始化Babylon
        // 检测ModelUrl是否发生变化
        var modelChanged = _currentModelUrl != ModelUrl;
        // Tips are compared as serialized JSON rather than by reference. A new dictionary with the
        // same content therefore triggers no update, and both null and an empty dictionary become
        // "{}".
        var optionTipsJson = JsonSerializer.Serialize(OptionTips ?? new Dictionary<string, string>());
        var optionTipsChanged = _currentOptionTipsJson != optionTipsJson;
        
        // 如果URL变化且之前已经初始化过，先清理旧的模型
        if (modelChanged && _isInitialized && !string.IsNullOrEmpty(_currentModelUrl))
        {
            // Teardown happens only when a previous non-empty URL was actually initialized.
            // Afterwards _isInitialized is false, which the tip and selection checks below rely
            // on.
            await CleanupViewer();
        }
        
        // 更新当前ModelUrl
        if (modelChanged)
        {
            _currentModelUrl = ModelUrl;
            
            if (!string.IsNullOrEmpty(ModelUrl))
            {
                // Initialization is deferred to OnAfterRenderAsync because the container div only
                // exists after the render that follows this call.
                _shouldInitialize = true;
                _isLoading = true;
                _loadError = false; // 重置错误状态
                _errorMessage = "3D模型加载失败"; // 重置错误信息
            }
            else
            {
                // 没有URL时不进行初始化，但保持UI显示
                _shouldInitialize = false;
                // With no URL the placeholder renders, so no loading overlay is needed.
                _isLoading = false;
            }
        }
        
        if (optionTipsChanged)
        {
            _currentOptionTipsJson = optionTipsJson;
            // The update is queued only when the viewer is already initialized. Before that, or
            // right after the cleanup above, InitializeViewer sends _currentOptionTipsJson itself.
            _shouldUpdateOptionTips = _isInitialized;
        }
        
        // Selection 当参数变化时同步到 JS（使用列表相等性比较需要值比较）
        if (_isInitialized && !SequenceEqual(_previousSelectedIds, SelectedIds))
        {
            // The comparison is skipped before initialization, because InitializeViewer sends the
            // current selection and stores a snapshot of it. The snapshot is copied with ToList,
            // so later in-place edits to the parent's list still count as a change.
            _shouldUpdateSelection = true;
            _previousSelectedIds = SelectedIds?.ToList();
        }
        if (_isInitialized && !SequenceEqual(_previousDisabledIds, DisabledIds))
        {
            _shouldUpdateDisabledIds = true;
            _previousDisabledIds = DisabledIds?.ToList();
        }

        await base.OnParametersSetAsync();
    }

    /// <summary>
    /// 渲染完成后触发
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // 如果需要初始化但尚未初始化
        if (_shouldInitialize && !_isInitialized)
        {
            // The flag is cleared before awaiting. StateHasChanged triggers another render and
            // another OnAfterRenderAsync, and without this the initialization would start again.
            _shouldInitialize = false; // 防止重复调用
            
            try
            {
                // 调用初始化方法
                await InitializeViewer();
            }
            catch (Exception ex)
            {
                // Failures from the import or the initialize call show the error overlay instead
                // of propagating out of the render cycle.
                _loadError = true;
                _errorMessage = "3D模型初始化失败，请刷新页面重试";
                Logger.LogError(ex, "3D模型初始化失败");
            }
            finally
            {
                _isLoading = false;
                // Re-rendering removes the loading overlay. The next OnAfterRenderAsync finds
                // _shouldInitialize false, so no loop follows.
                StateHasChanged();
            }
        }

        // 增量同步 Selection（只在 JS 已初始化后执行一次）
        if (_shouldUpdateSelection && _jsModule is not null)
        {
            // Each flag is cleared before its call. While _jsModule is still null, the flags stay
            // set and the sync waits for a later render.
            _shouldUpdateSelection = false;
            await SyncSelectionToJs();
        }
        if (_shouldUpdateDisabledIds && _jsModule is not null)
        {
            _shouldUpdateDisabledIds = false;
            await SyncDisabledIdsToJs();
        }
        if (_shouldUpdateOptionTips && _jsModule is not null)
        {
            _shouldUpdateOptionTips = false;
            // The stored JSON is sent, with "{}" as the fallback, matching what initialize
            // receives.
            await _jsModule.InvokeVoidAsync("updateOptionTips", _containerId, _currentOptionTipsJson ?? "{}");
        }
    }

    /// <summary>
    /// 初始化3D查看器
    /// </summary>
    private async Task InitializeViewer()
    {
        if (_isInitialized) return;
        // The flag is set before any await, so an overlapping call returns at once. Only
        // CleanupViewer resets it.
        _isInitialized = true;

        var config = new UnifiedHotspotConfig
        {
            Hotspots = Hotspots ?? new List<UnifiedHotspot>()
        };
        var hotspotsJson = Dorrinor.Core.FormSetDC.UnifiedHotspotHelper.Serialize(config);
        // FullNames are mapped to hotspot Ids, and names with no matching hotspot are dropped. For
        // example, ["A","X"] with only A present as Id "h1" gives ["h1"].
        var selectedIdsJson = JsonSerializer.Serialize(
            (SelectedIds ?? new List<string>())
                .Select(fullName => Hotspots?.FirstOrDefault(h => h.FullName == fullName)?.Id)
                .Where(id => id != null)
                .ToList());

        // 传入禁用热点 JSON
        var disabledIdsJson = GetHotspotIdsJson(DisabledIds);

        // ??= reuses the imported module across re-initializations after a URL change.
        // CleanupViewer disposes the scene but keeps the module, and only OnPageDisposedAsync
        // releases it.
        _jsModule ??= await inj_jsRuntime.InvokeAsync<IJSObjectReference>("import", "./_content/Dorrinor.FormSetLib/js/babylon-model3d-viewer.js");
        
        // A new reference is created on every initialization because CleanupViewer disposed the
        // previous one.
        _dotNetRef = DotNetObjectReference.Create(this);
        
        await _jsModule.InvokeVoidAsync("initialize",
            _containerId,
            ModelUrl,
            hotspotsJson,
            _dotNetRef,
            selectedIdsJson,
            IsReadOnly,
            _currentOptionTipsJson ?? "{}",
            disabledIdsJson);

        // These snapshots stop the first parameter pass after initialization from resending the
        // same lists.
        _previousSelectedIds = SelectedIds?.ToList();
        _previousDisabledIds = DisabledIds?.ToList();
        
        _isLoading = false;
        StateHasChanged();
    }

    /// <summary>
    /// 清理3D查看器
    /// </summary>
    private async Task CleanupViewer()
    {
        // Nothing was set up, so there is nothing to tear down.
        if (!_isInitialized)
        {
            return;
        }

        try
        {
            if (_jsModule is not null)
            {
                // A disconnected circuit or an already disposed module is expected during teardown
                // and is ignored silently. Any other error is only logged.
                await _jsModule.InvokeVoidAsync("dispose", _containerId);
            }
        }
        catch (JSDisconnectedException)
        {
            // 连接已断开时跳过 JS 清理
        }
        catch (ObjectDisposedException)
        {
            // 模块已释放，跳过
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "清理 3D 场景时发生错误");
        }
        finally
        {
            // Running this in finally means the .NET reference is released and the flag cleared
            // even when the JS call fails, so a new URL can initialize again.
            _dotNetRef?.Dispose();
            _dotNetRef = null;
            _isInitialized = false;
        }
    }

    /// <summary>
    /// 两个字符串列表的值相等性比较（忽略顺序和重复）
    /// </summary>
    private static bool SequenceEqual(List<string>? a, List<string>? b)
    {
        if (a is null && b is null) return true;
        if (a is null || b is null) return false;
        // The lists must have the same count and each must contain every element of the other.
        // ["b","a"] equals ["a","b"], and ["a","a","b"] equals ["a","b","b"], but ["a","a"] and
        // ["a"] differ because the counts are 2 and 1.
        if (a.Count != b.Count) return false;
        return !a.Except(b).Any() && !b.Except(a).Any();
    }

    /// <summary>
    /// 增量同步 Selection 到 JS
    /// </summary>
    private async Task SyncSelectionToJs()
    {
        var selectedIdsJson = JsonSerializer.Serialize(
            (SelectedIds ?? new List<string>())
                .Select(fn => Hotspots?.FirstOrDefault(h => h.FullName == fn)?.Id)
                .Where(id => id != null)
                .ToList());

        // 统一使用 updateSelection
        await _jsModule!.InvokeVoidAsync("updateSelection", _containerId, selectedIdsJson);
    }

    /// <summary>
    /// 增量同步 DisabledIds 到 JS
    /// </summary>
    private async Task SyncDisabledIdsToJs()
    {
        // This shares the name-to-Id mapping in GetHotspotIdsJson with the disabled list passed to
        // initialize.
        await _jsModule!.InvokeVoidAsync("updateDisabledIds", _containerId, GetHotspotIdsJson(DisabledIds));
    }

    /// <summary>
    /// 将 fullName 列表转为热点 ID 列表的 JSON
    /// </summary>
    private string GetHotspotIdsJson(List<string>? fullNames)
    {
        // A null list, or null Hotspots, yields "[]". Names without a matching hotspot are
        // skipped.
        return JsonSerializer.Serialize(
            (fullNames ?? new List<string>())
                .Select(fullName => Hotspots?.FirstOrDefault(h => h.FullName == fullName)?.Id)
                .Where(id => id != null)
                .ToList());
    }

    /// <summary>
    /// 热点点击回调（由JS调用）
    /// </summary>
    [JSInvokable]
    public async Task OnHotspotClicked(string hotspotId)
    {
        // The read-only check runs on the .NET side, whatever the JS side does with the IsReadOnly
        // value it received at initialization.
        if (IsReadOnly) return; // 只读模式下不处理点击

        // JS reports a hotspot Id. It is mapped back to a FullName because the parameters and the
        // callback both use FullNames.
        var hotspot = Hotspots?.FirstOrDefault(h => h.Id == hotspotId);
        if (hotspot is null)
        {
            Logger.LogWarning("热点 {HotspotId} 未找到", hotspotId);
            return;
        }

        var fullName = hotspot.FullName;
        // Work happens on a copy, so the parent's list is never modified in place and the parent
        // receives a new list.
        var currentSelection = SelectedIds?.ToList() ?? new List<string>();

        // 禁用热点且未选中时：不可操作
        if (DisabledIds?.Contains(fullName) == true && !currentSelection.Contains(fullName))
        {
            // A disabled hotspot that is not selected ignores the click. A disabled hotspot that
            // is currently selected passes this check and is toggled off below.
            return;
        }

        // 切换选中状态
        if (currentSelection.Contains(fullName))
        {
            currentSelection.Remove(fullName);
        }
        else
        {
            if (IsMultiSelect)
            {
                currentSelection.Add(fullName);
            }
            else
            {
                // In single-select mode, clicking B while ["A"] is selected gives ["B"]. Clicking
                // the selected hotspot again removes it and leaves [].
                currentSelection.Clear();
                currentSelection.Add(fullName);
            }
        }

        // 直接更新 JS 选中状态，避免 OnParametersSet 重跑和相机闪烁
        if (_jsModule is not null)
        {
            // The JS selection is updated immediately from the local copy. _previousSelectedIds is
            // not changed here.
            var selectedIdsJson = JsonSerializer.Serialize(
                currentSelection
                    .Select(fn => Hotspots?.FirstOrDefault(h => h.FullName == fn)?.Id)
                    .Where(id => id != null)
                    .ToList());

            // 统一使用 updateSelection
            await _jsModule.InvokeVoidAsync("updateSelection", _containerId, selectedIdsJson);
        }

        // 通知父组件
        await OnSelectionChanged.InvokeAsync(currentSelection);
    }

    /// <summary>
    /// 模型加载错误回调（由JS调用）
    /// </summary>
    [JSInvokable]
    public void OnModelLoadError(string errorMessage)
    {
        // JS calls this when the model fails to load. The overlay replaces the loading state.
        _loadError = true;
        _errorMessage = $"3D模型加载失败：{errorMessage}";
        _isLoading = false;
        Logger.LogError("3D模型加载失败：{Error}", errorMessage);
        // JS-invoked methods may not run on the component's synchronization context, so the render
        // is dispatched through InvokeAsync without being awaited.
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// 页面释放时
    /// </summary>
    protected override async Task OnPageDisposedAsync()
    {
        // The scene is disposed first while the module is still alive, because the dispose call
        // goes through the module.
        await CleanupViewer();
        
        if (_jsModule is not null)
        {
            try
            {
                await _jsModule.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
                // 电路已断开，忽略
            }
            catch (ObjectDisposedException)
            {
                // 模块已被释放，忽略
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "释放 JS 模块时发生错误");
            }
            finally
            {
                // The module is cleared in every case, so no later call tries to use a released
                // module.
                _jsModule = null;
            }
        }
        
        await base.OnPageDisposedAsync();
    }
}
