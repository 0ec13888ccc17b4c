/*
 * Hosts a 3D model scene run by a JavaScript module and keeps its hotspot selection in step with
 * the parent. OnParametersSetAsync only records changes in flags; OnAfterRenderAsync acts on them
 * after rendering, importing the module and calling initialize, or later updateSelection. The
 * script calls back into OnHotspotClicked and OnModelLoadError through a DotNetObjectReference.
 * Selection is held as FullName strings here but sent to the script as a JSON array of hotspot
 * Ids. A ModelUrl change disposes the old scene before a new one is built, and page disposal
 * releases scene, reference and module in that order.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using Dorrinor.Core.Models;
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
using Dorrinor.Models;
using System.Text.Json;

namespace Dorrinor.FormSetLib.Components.Model3DHotspot
{
    /// <summary>
    /// Logger and the OnPageDisposedAsync hook used below come from Base.Base.
    /// </summary>
    public class Model3DHotspotViewer : Base.Base
    {
        // ==================== 注入服务 ====================

        [Inject]
        private ILoggerFactory inj_loggerFactory { get; set; }

        [Inject]
        private IJSRuntime inj_jsRuntime { get; set; }

        [Inject]
        private ISnackbar inj_snackbar { get; set; }

        [Inject]
        private IDialogService inj_dialogService { get; set; }

        [Inject]
        private IStaticDataService inj_staticDataService { get; set; }

        [Inject]
        private IConfiguration inj_configuration { get; set; }

        [Inject]
        private IDbContextFactory<CubeDbContext> ContextFactory { get; set; }

        // ==================== 参数 ====================

        [Parameter]
        public string ModelUrl { get; set; }

        [Parameter]
        public List<UnifiedHotspot> Hotspots { get; set; }

        [Parameter]
        public List<string> SelectedIds { get; set; }

        [Parameter]
        public bool IsMultiSelect { get; set; }

        [Parameter]
        public bool IsReadOnly { get; set; }

        [Parameter]
        public EventCallback<List<string>> OnSelectionChanged { get; set; }

        // ==================== 私有字段 ====================

        private const string CssScope = "b-tgdw0hgfg2";

        private ElementReference _containerElement;
        /// <summary>
        /// Unique per instance (32 hex digits, format N) so several viewers on one page each
        /// address their own scene; every script call is keyed by this id.
        /// </summary>
        private string _containerId = $"model3d-{Guid.NewGuid():N}";
        /// <summary>
        /// Imported once and reused across model switches; only OnPageDisposedAsync releases it.
        /// </summary>
        private IJSObjectReference? _jsModule;
        /// <summary>
        /// Created anew in each InitializeViewer and disposed in CleanupViewer.
        /// </summary>
        private DotNetObjectReference<Model3DHotspotViewer>? _dotNetRef;
        /// <summary>
        /// Starts true so the first render with a ModelUrl already shows the loading overlay.
        /// </summary>
        private bool _isLoading = true;
        private bool _loadError = false;
        private string _errorMessage = "3D模型加载失败";
        private bool _isInitialized = false;          // 防止重复初始化
        private bool _shouldInitialize = false;       // 延迟初始化标志
        /// <summary>
        /// Starts null, so a first ModelUrl of null counts as unchanged, while an empty string
        /// counts as a change that only clears the flags.
        /// </summary>
        private string? _currentModelUrl = null;       // 记录当前加载的模型URL，用于检测切换
        /// <summary>
        /// Holds a copy, so in-place edits to the parent's list still compare as changed.
        /// </summary>
        private List<string>? _previousSelectedIds;    // 记录上一次的选中ID，用于检测变化
        private bool _shouldUpdateSelection = false;   // 延迟同步选中状态标志

        // ==================== 渲染 ====================

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "model3d-hotspot-viewer");
            builder.AddAttribute(2, CssScope);
            if (!string.IsNullOrEmpty(ModelUrl))
            {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "model3d-container");
                builder.AddAttribute(5, CssScope);
                builder.AddElementReferenceCapture(6, value => _containerElement = value);

                builder.OpenElement(7, "div");
                // The script finds the container by this id.
                builder.AddAttribute(8, "id", _containerId);
                builder.AddAttribute(9, "style", "width:100%; height:100%; position:relative;");
                builder.AddAttribute(10, CssScope);
                builder.AddMarkupContent(11, "<canvas style=\"width:100%; height:100%;\" b-tgdw0hgfg2></canvas>");
                builder.CloseElement();

                if (_isLoading)
                {
                    builder.OpenElement(12, "div");
                    builder.AddAttribute(13, "class", "loading-overlay");
                    builder.AddAttribute(14, CssScope);
                    builder.OpenComponent<MudProgressCircular>(15);
                    builder.AddComponentParameter(16, "Color", Color.Primary);
                    builder.CloseComponent();
                    builder.AddMarkupContent(17, "\n");
                    builder.AddMarkupContent(18, "<p class=\"mt-2\" b-tgdw0hgfg2>正在加载3D模型...</p>");
                    builder.CloseElement();
                }

                if (_loadError)
                {
                    builder.OpenElement(19, "div");
                    builder.AddAttribute(20, "class", "error-overlay");
                    builder.AddAttribute(21, CssScope);
                    builder.OpenComponent<MudAlert>(22);
                    builder.AddComponentParameter(23, "Severity", Severity.Warning);
                    // The message is added as text content, so error text coming from the script
                    // is encoded.
                    builder.AddAttribute(24, "ChildContent", (RenderFragment)(content => content.AddContent(25, _errorMessage)));
                    builder.CloseComponent();
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(26, "<div class=\"model3d-placeholder\" b-tgdw0hgfg2><span b-tgdw0hgfg2>暂无3D模型</span></div>");
            }
            builder.CloseElement();
        }

        // ==================== 参数变化处理 ====================

        protected override async Task OnParametersSetAsync()
        {
            bool modelChanged = _currentModelUrl != ModelUrl;

            // 如果模型URL发生变化（切换模型），先清理之前的资源
            if (modelChanged && _isInitialized && !string.IsNullOrEmpty(_currentModelUrl))
            {
                // Only a built scene is disposed; before the first initialization _isInitialized
                // is false and this is skipped.
                await CleanupViewer();
            }

            if (modelChanged)
            {
                _currentModelUrl = ModelUrl;
                // Example: "a.glb" to "b.glb" disposes the old scene, shows the loading overlay
                // and builds the new one after the next render; "a.glb" to null disposes it and
                // shows the placeholder with no new build.
                if (!string.IsNullOrEmpty(ModelUrl))
                {
                    _shouldInitialize = true;
                    _isLoading = true;
                    _loadError = false;
                    _errorMessage = "3D模型加载失败";
                }
                else
                {
                    _shouldInitialize = false;
                    _isLoading = false;
                }
            }

            // 检测 SelectedIds 是否发生变化，如果有且已初始化，则同步到 JS
            if (_isInitialized && !SequenceEqual(_previousSelectedIds, SelectedIds))
            {
                // Before initialization this block is skipped, since InitializeViewer reads
                // SelectedIds itself and records the baseline.
                _shouldUpdateSelection = true;
                _previousSelectedIds = SelectedIds?.ToList();
            }

            await base.OnParametersSetAsync();
        }

        /// <summary>
        /// firstRender is not consulted: the flags make initialization also happen after a model
        /// switch, not only on the first render.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // 延迟初始化：等待一次渲染周期后再初始化，确保 ElementReference 可用
            if (_shouldInitialize && !_isInitialized)
            {
                // Cleared before the await so a render finishing while initialization runs does
                // not start a second one.
                _shouldInitialize = false;
                try
                {
                    await InitializeViewer();
                }
                catch (Exception ex)
                {
                    // _isInitialized stays true after a failure, so the same URL is not retried; a
                    // later ModelUrl change runs CleanupViewer, which resets it.
                    _loadError = true;
                    _errorMessage = "3D模型初始化失败，请刷新页面重试";
                    Logger.LogError(ex, "3D模型初始化失败");
                }
                finally
                {
                    _isLoading = false;
                    StateHasChanged();
                }
            }

            // 处理选中状态的延迟同步（在下一个渲染周期执行，确保 JS 模块已加载）
            if (_shouldUpdateSelection && _jsModule != null)
            {
                // Reached only once the module exists; if it never loaded, the flag stays set for
                // a later render.
                _shouldUpdateSelection = false;
                await SyncSelectionToJs();
            }
        }

        // ==================== 初始化和销毁 ====================

        private async Task InitializeViewer()
        {
            if (_isInitialized) return;   // 防止重复初始化
            // Set before the first await so a second call arriving meanwhile returns at the guard
            // above.
            _isInitialized = true;

            var config = new UnifiedHotspotConfig
            {
                Hotspots = this.Hotspots ?? new List<UnifiedHotspot>()
            };
            // The hotspot list, or an empty one for null Hotspots, is serialized into the
            // hotspotsJson argument of initialize.
            string hotspotsJson = UnifiedHotspotHelper.Serialize(config);

            // 将 SelectedIds（fullName 列表）转换为 ID 列表传入 3D 场景
            var selectedIdsFromNames = SelectedIds?.Select(fullName =>
                Hotspots?.FirstOrDefault(h => h.FullName == fullName)?.Id)
                .Where(id => id != null)
                .ToList() ?? new List<string>();
            string selectedIdsJson = JsonSerializer.Serialize(selectedIdsFromNames);

            // ??= imports the module only on the first initialization; after a model switch the
            // loaded module is reused.
            _jsModule ??= await inj_jsRuntime.InvokeAsync<IJSObjectReference>(
                "import", "./_content/Dorrinor.FormSetLib/js/babylon-model3d-viewer.js");

            _dotNetRef = DotNetObjectReference.Create(this);
            // Arguments are positional and must match the script's initialize parameters in order.
            await _jsModule.InvokeVoidAsync("initialize",
                _containerId,
                ModelUrl,
                hotspotsJson,
                _dotNetRef,
                selectedIdsJson,
                IsReadOnly);

            // 记录初始选中状态，避免首次渲染后多余同步
            _previousSelectedIds = SelectedIds?.ToList();
            _isLoading = false;
            StateHasChanged();
        }

        private async Task CleanupViewer()
        {
            // Returning here also skips the finally block, so nothing is disposed when no scene
            // exists.
            if (!_isInitialized) return;

            try
            {
                if (_jsModule != null)
                {
                    await _jsModule.InvokeVoidAsync("dispose", _containerId);
                }
            }
            catch (JSDisconnectedException)
            {
                // 页面已关闭，JS运行时不可用，忽略
            }
            catch (ObjectDisposedException)
            {
                // 对象已被释放，忽略
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "清理 3D 场景时发生错误");
            }
            finally
            {
                // Runs even when the script call fails, so the callback reference is freed and
                // _isInitialized is reset for the next model.
                _dotNetRef?.Dispose();
                _dotNetRef = null;
                _isInitialized = false;          // 重置标志，允许重新初始化
            }
        }

        // ==================== 辅助方法 ====================

        private static bool SequenceEqual(List<string>? a, List<string>? b)
        {
            // Order is ignored: ["a","b"] equals ["b","a"]. Counts must match and each list's
            // distinct items must all appear in the other, so ["a","a","b"] also equals
            // ["a","b","b"].
            if (a == null && b == null) return true;
            if (a == null || b == null) return false;
            if (a.Count != b.Count) return false;
            return !a.Except(b).Any() && !b.Except(a).Any();
        }

        /// <summary>
        /// Called only after OnAfterRenderAsync has checked _jsModule for null; uses the same
        /// FullName to Id mapping as InitializeViewer.
        /// </summary>
        private async Task SyncSelectionToJs()
        {
            var selectedIdsFromNames = SelectedIds?.Select(fullName =>
                Hotspots?.FirstOrDefault(h => h.FullName == fullName)?.Id)
                .Where(id => id != null)
                .ToList() ?? new List<string>();
            string selectedIdsJson = JsonSerializer.Serialize(selectedIdsFromNames);
            await _jsModule.InvokeVoidAsync("updateSelection", _containerId, selectedIdsJson);
        }

        // ==================== JS 可调用方法 ====================

        [JSInvokable]
        public async Task OnHotspotClicked(string hotspotId)
        {
            // In read-only mode a scene click changes nothing on either side.
            if (IsReadOnly) return;

            // The script reports an Id; it is mapped back to the FullName used as the selection
            // key.
            var hotspot = Hotspots?.FirstOrDefault(h => h.Id == hotspotId);
            if (hotspot == null)
            {
                Logger.LogWarning("热点 {HotspotId} 未找到", hotspotId);
                return;
            }

            string fullName = hotspot.FullName;
            var currentSelection = SelectedIds?.ToList() ?? new List<string>();

            // A selected hotspot is removed; otherwise it is added in multi-select, or replaces
            // the whole selection in single-select.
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
                    currentSelection.Clear();
                    currentSelection.Add(fullName);
                }
            }

            // The scene is updated at once instead of waiting for the parent; _previousSelectedIds
            // is left as is, so when the parent passes the new list back the same Ids are sent
            // once more.
            if (_jsModule != null)
            {
                var selectedIds = currentSelection
                    .Select(fn => Hotspots?.FirstOrDefault(h => h.FullName == fn)?.Id)
                    .Where(id => id != null).ToList();
                string selectedIdsJson = System.Text.Json.JsonSerializer.Serialize(selectedIds);
                await _jsModule.InvokeVoidAsync("updateSelection", _containerId, selectedIdsJson);
            }

            // The parent receives FullName strings, not Ids.
            await OnSelectionChanged.InvokeAsync(currentSelection);
        }

        [JSInvokable]
        public void OnModelLoadError(string errorMessage)
        {
            // Error text from the script is appended to a fixed prefix and shown in the error
            // overlay.
            _loadError = true;
            _errorMessage = "3D模型加载失败：" + errorMessage;
            _isLoading = false;
            Logger.LogError("3D模型加载失败：{Error}", errorMessage);
            // Called by the script outside the renderer's context, so the re-render is dispatched
            // through InvokeAsync and its task is not awaited.
            _ = InvokeAsync(StateHasChanged);
        }

        // ==================== 资源释放 ====================

        protected override async Task OnPageDisposedAsync()
        {
            // The scene is disposed first because CleanupViewer needs the module to call dispose.
            await CleanupViewer();

            if (_jsModule != null)
            {
                try
                {
                    await _jsModule.DisposeAsync();
                }
                catch (JSDisconnectedException)
                {
                    // 页面已关闭，忽略
                }
                catch (ObjectDisposedException)
                {
                    // 对象已被释放，忽略
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "释放 JS 模块时发生错误");
                }
                finally
                {
                    // Cleared even when DisposeAsync throws, so a repeated disposal skips this
                    // block.
                    _jsModule = null;
                }
            }
            await base.OnPageDisposedAsync();
        }
    }
}
