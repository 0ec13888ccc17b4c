/*
 * Displays items as a date-sorted timeline, with a left navigation column of dates and labels and
 * a right column of detail cards, one per item. Selection comes from the SelectedKey parameter,
 * otherwise from the earlier selection if it is still present, otherwise from the first item. With
 * lazy loading, each card shows a placeholder until the JS helper reports it visible through
 * OnItemVisible or the user clicks its navigation entry. At that point the key joins _loadedKeys
 * and the template renders. Element ids built from the item key link the cards, observer
 * registration, the visibility callback and scrolling.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using Dorrinor.Core.Services;
using Dorrinor.Models;
using Dorrinor.FormSetLib.Slot.Wrappers;

namespace Dorrinor.FormSetLib.Slot.CommonUI;

/// <summary>
/// 高性能时间轴组件，内置渐进式懒加载 (IntersectionObserver)。
/// </summary>
public class ZenberioTimeline<TItem> : ComponentBase, IAsyncDisposable
{
    #region Parameters

    /// <summary>数据源集合</summary>
    [Parameter] public List<TItem> Items { get; set; } = new();

    /// <summary>获取唯一键的函数</summary>
    [Parameter] public Func<TItem, object> ItemKey { get; set; } = null!;

    /// <summary>获取日期的函数 (必填)</summary>
    [Parameter] public Func<TItem, DateTime> DateGetter { get; set; } = null!;

    /// <summary>获取主要标签的函数 (可选)</summary>
    [Parameter] public Func<TItem, string>? LabelGetter { get; set; }

    /// <summary>获取次要标签的函数 (可选)</summary>
    [Parameter] public Func<TItem, string>? SubLabelGetter { get; set; }

    /// <summary>当前选中的项</summary>
    [Parameter] public object? SelectedKey { get; set; }

    /// <summary>选中变更事件</summary>
    [Parameter] public EventCallback<TItem> OnItemSelected { get; set; }

    /// <summary>详情卡片内容模板</summary>
    [Parameter] public RenderFragment<TItem>? DetailTemplate { get; set; }

    /// <summary>右侧顶部自定义内容 (如导出按钮)</summary>
    [Parameter] public RenderFragment? HeaderContent { get; set; }

    /// <summary>是否启用延迟加载详情 (默认true)</summary>
    [Parameter] public bool LazyLoadDetails { get; set; } = true;

    /// <summary>是否显示加载骨架</summary>
    [Parameter] public bool ShowLoading { get; set; }

    /// <summary>左侧导航栏宽度</summary>
    [Parameter] public string TimelineWidth { get; set; } = "180px";

    /// <summary>空状态提示文本</summary>
    [Parameter] public string EmptyMessage { get; set; } = "暂无数据";

    #endregion

    #region Services

    [Inject] private ILoggerFactory LoggerFactory { get; set; } = null!;
    [Inject] private IJSRuntime JsRuntime { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private IStaticDataService StaticDataService { get; set; } = null!;
    [Inject] private IConfiguration Configuration { get; set; } = null!;
    [Inject] private IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = null!;

    #endregion

    #region State

    /// <summary>
    /// Items ordered by DateGetter and rebuilt on each parameter set; both columns render from this
    /// list, not from Items.
    /// </summary>
    private List<TItem> _sortedItems = new();
    /// <summary>
    /// Keys whose DetailTemplate is rendered instead of a placeholder; keys are only ever added, so
    /// a loaded card stays loaded.
    /// </summary>
    private HashSet<object> _loadedKeys = new(); // 已加载过内容的 Key 集合
    private ElementReference _detailContainer; // 详情容器引用
    /// <summary>
    /// Created on the first observer registration so JS can call OnItemVisible, and disposed in
    /// DisposeAsync.
    /// </summary>
    private DotNetObjectReference<ZenberioTimeline<TItem>>? _dotNetRef;
    /// <summary>
    /// JS runtime used for every interop call here: observer registration, scrolling and observer
    /// cleanup.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    /// <summary>
    /// Reset on every parameter set so the next render registers observers for any new
    /// placeholders.
    /// </summary>
    private bool _observersInitialized;
    /// <summary>
    /// Keys already registered with the JS observer, so repeated renders do not register the same
    /// placeholder twice.
    /// </summary>
    private HashSet<object> _observedKeys = new(); // 已注册观察者的 Key 集合
    /// <summary>
    /// Internal selection that drives the active class; click handling changes it without waiting
    /// for the SelectedKey parameter.
    /// </summary>
    private object? _selectedKey;

    #endregion

    #region Rendering

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dorrinor-timeline-box");

        // The loading state takes priority: while ShowLoading is true, neither the empty message
        // nor the items render, even if Items has content.
        if (ShowLoading)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "dorrinor-timeline-loading");
            builder.OpenComponent<MudProgressCircular>(4);
            builder.AddComponentParameter(5, "Color", Color.Primary);
            builder.AddComponentParameter(6, "Indeterminate", true);
            builder.CloseComponent();
            builder.OpenComponent<MudText>(7);
            builder.AddComponentParameter(8, "Typo", Typo.body1);
            builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(content => content.AddContent(10, "加载中...")));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (Items == null || !Items.Any())
        {
            // Null or empty Items shows EmptySlot; a null EmptyMessage falls back to the default
            // text.
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "dorrinor-timeline-empty");
            builder.OpenComponent<EmptySlot>(13);
            builder.AddComponentParameter(14, "Text", EmptyMessage ?? "暂无数据");
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            if (HeaderContent != null)
            {
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "dorrinor-timeline-header");
                builder.AddContent(17, HeaderContent);
                builder.CloseElement();
            }

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "dorrinor-timeline-body");

            // 左侧导航
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "dorrinor-timeline-nav");
            builder.AddAttribute(22, "style", "width: " + TimelineWidth + ";");
            foreach (var item in _sortedItems)
            {
                // Keys are compared with Equals, so boxed value-type keys such as ints match by
                // value.
                var key = ItemKey(item);
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "dorrinor-timeline-item " + (Equals(key, _selectedKey) ? "active" : ""));
                // The item is captured per iteration, so each entry's click passes its own item to
                // HandleTimelineClick.
                builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleTimelineClick(item)));

                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "dorrinor-timeline-date");
                builder.AddContent(28, DateGetter(item).ToString("yyyy/MM/dd"));
                builder.CloseElement();

                if (LabelGetter != null)
                {
                    builder.OpenElement(29, "div");
                    builder.AddAttribute(30, "class", "dorrinor-timeline-label");
                    builder.AddContent(31, LabelGetter(item));
                    builder.CloseElement();
                }

                if (SubLabelGetter != null)
                {
                    builder.OpenElement(32, "div");
                    builder.AddAttribute(33, "class", "dorrinor-timeline-sublabel");
                    builder.AddContent(34, SubLabelGetter(item));
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
            builder.CloseElement();

            // 右侧详情
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "dorrinor-timeline-detail");
            builder.AddElementReferenceCapture(37, value => _detailContainer = value);
            foreach (var item in _sortedItems)
            {
                var key = ItemKey(item);
                var keyText = key?.ToString() ?? "";

                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "dorrinor-timeline-card");
                // The card id dorrinor-tl-{key} is the scroll target in HandleTimelineClick; a
                // null key gives just dorrinor-tl-.
                builder.AddAttribute(40, "id", "dorrinor-tl-" + keyText);

                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "dorrinor-timeline-card-header");
                builder.AddContent(43, DateGetter(item).ToString("yyyy/MM/dd"));
                if (LabelGetter != null)
                {
                    builder.OpenElement(57, "span");
                    builder.AddAttribute(58, "class", "dorrinor-timeline-label");
                    builder.AddContent(44, LabelGetter(item));
                    builder.CloseElement();
                }
                if (SubLabelGetter != null)
                {
                    builder.OpenElement(59, "span");
                    builder.AddAttribute(60, "class", "dorrinor-timeline-sublabel");
                    builder.AddContent(45, SubLabelGetter(item));
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(46, "div");
                builder.AddAttribute(47, "class", "dorrinor-timeline-card-content");
                if (DetailTemplate != null)
                {
                    // With lazy loading off, every card renders its template at once; with it on,
                    // only keys in _loadedKeys do, and the rest get a placeholder. Without a
                    // DetailTemplate the content area stays empty.
                    if (!LazyLoadDetails || _loadedKeys.Contains(key!))
                    {
                        builder.AddContent(48, DetailTemplate(item));
                    }
                    else
                    {
                        builder.OpenElement(49, "div");
                        builder.AddAttribute(50, "class", "dorrinor-timeline-placeholder");
                        // The placeholder id dorrinor-tl-ph-{key} is what InitializeObservers
                        // registers and what OnItemVisible strips back to the key text.
                        builder.AddAttribute(51, "id", "dorrinor-tl-ph-" + keyText);
                        builder.OpenComponent<MudProgressCircular>(52);
                        builder.AddComponentParameter(53, "Color", Color.Primary);
                        builder.AddComponentParameter(54, "Size", Size.Small);
                        builder.AddComponentParameter(55, "Indeterminate", true);
                        builder.CloseComponent();
                        builder.AddMarkupContent(56, "<span>加载中...</span>");
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    #endregion

    #region Lifecycle

    protected override void OnParametersSet()
    {
        // OrderBy is stable, so items with equal dates keep their order from Items; null Items
        // gives an empty list.
        _sortedItems = Items?.OrderBy(DateGetter).ToList() ?? new List<TItem>();
        // Example: with SelectedKey null, a previous selection of key 5 is kept if an item with
        // key 5 still exists; otherwise the first sorted item's key is chosen, or null when there
        // are no items.
        _selectedKey = SelectedKey
            ?? (_selectedKey != null && _sortedItems.Any(i => Equals(ItemKey(i), _selectedKey))
                ? _selectedKey
                : (_sortedItems.Any() ? ItemKey(_sortedItems.First()) : null));
        _observersInitialized = false;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs after every render but registers only when lazy loading is on, observers were reset
        // by a parameter set, and there is something to observe.
        if (LazyLoadDetails && !_observersInitialized && _sortedItems.Any())
        {
            await InitializeObservers();
        }
    }

    private async Task InitializeObservers()
    {
        if (_sortedItems == null || !_sortedItems.Any()) return;

        try
        {
            // 创建 .NET 引用以供 JS 回调
            _dotNetRef ??= DotNetObjectReference.Create(this);

            // 为每个子项的占位符注册观察者
            foreach (var item in _sortedItems)
            {
                var key = ItemKey(item);
                // Loaded cards have no placeholder and observed ones are already registered, so
                // both are skipped; a re-run after a parameter set registers only new items.
                if (_loadedKeys.Contains(key) || _observedKeys.Contains(key)) continue;

                // Interpolating the key gives the same text as keyText in BuildRenderTree,
                // including an empty string for a null key, so this matches the placeholder id
                // there.
                var elementId = $"dorrinor-tl-ph-{key}";

                // 调用 JS 初始化 observer，绑定触发回调方法名 "OnItemVisible"
                await JS.InvokeVoidAsync("DorrinorUI.observeElement", _dotNetRef, elementId, "OnItemVisible");
                _observedKeys.Add(key);
            }
            // Set only when every registration succeeded.
            _observersInitialized = true;
        }
        catch
        {
            // JS瞬断或报错时降级：直接全部展开
            foreach (var item in _sortedItems)
            {
                _loadedKeys.Add(ItemKey(item));
            }
            // The re-render shows the templates, but _observersInitialized stays false, so the
            // next render re-enters InitializeObservers, which now skips every key and sets the
            // flag.
            StateHasChanged();
        }
    }

    /// <summary>
    /// Called from JS when an item placeholder becomes visible
    /// </summary>
    [JSInvokable]
    public void OnItemVisible(string elementId)
    {
        // elementId example: "dorrinor-tl-ph-123" or "dorrinor-tl-ph-key"
        var prefix = "dorrinor-tl-ph-";
        // Replace removes the prefix wherever it occurs; for dorrinor-tl-ph-123 this leaves 123,
        // which is compared with each key's ToString.
        var keyStr = elementId.Replace(prefix, "");

        foreach (var item in _sortedItems)
        {
            // Only the first item whose key text matches is marked; an id that matches no item
            // changes nothing but still triggers a re-render.
            if (ItemKey(item)?.ToString() == keyStr)
            {
                _loadedKeys.Add(ItemKey(item));
                break;
            }
        }

        // Must invoke on UI thread
        InvokeAsync(StateHasChanged);
    }

    #endregion

    #region Interaction

    /// <summary>
    /// Marks the clicked key as selected and loaded, scrolls to its card, notifies the parent, then
    /// re-renders so the active class and the full template appear.
    /// </summary>
    private async Task HandleTimelineClick(TItem item)
    {
        var key = ItemKey(item);

        _selectedKey = key;

        // 强制确保该项已加载
        _loadedKeys.Add(key);

        // 滚动到目标
        try
        {
            // Scroll failures are ignored, so a JS error never blocks selection or the
            // OnItemSelected callback.
            await JS.InvokeVoidAsync("DorrinorUI.scrollToElement", $"dorrinor-tl-{key}", true);
        }
        catch { }

        // The parent callback runs after the internal selection is set; if the parent then passes
        // a different SelectedKey, that parameter wins in OnParametersSet.
        if (OnItemSelected.HasDelegate)
        {
            await OnItemSelected.InvokeAsync(item);
        }

        StateHasChanged();
    }

    #endregion

    #region Cleanup

    /// <summary>
    /// Asks JS to clean up the observers, ignoring any error, and always disposes the .NET
    /// reference so JS can no longer call OnItemVisible.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            await JS.InvokeVoidAsync("DorrinorUI.cleanupObservers");
        }
        catch { }
        finally
        {
            _dotNetRef?.Dispose();
            _dotNetRef = null;
        }
    }

    #endregion
}
