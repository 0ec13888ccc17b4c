/*
 * Renders a generic virtualized list with a header row of sortable columns, optional row
 * checkboxes and infinite scrolling. The parent owns the data and the selection. Items,
 * SelectedItem and SelectedKeys come in as parameters, and clicks, checkbox toggles and sort
 * changes go back out through callbacks carrying new values. The view therefore changes only when
 * the parent passes updated parameters back. For loading more, a render with more data pending
 * registers a sentinel element through DorrinorUI.observeLoadMore. JavaScript then calls
 * OnSentinelVisible, which unregisters the observer and awaits OnLoadMore, and the next qualifying
 * render registers the observer again. Sort state is kept locally, with at most one field active
 * at a time.
 */
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Slot.Wrappers;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace Dorrinor.FormSetLib.Slot.CommonUI;

public class ZenberioDataList<TItem> : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Added to every rendered element so this component's scoped stylesheet rules match. The
    /// AddMarkupContent strings embed it by hand because raw markup cannot receive attributes
    /// through AddAttribute.
    /// </summary>
    private const string ScopeAttribute = "b-ighg5yy49s";

    [Inject] IJSRuntime JS { get; set; } = null!;
    [Inject] IJSRuntime? inj_jsRuntime { get; set; }
    [Inject] ILoggerFactory? inj_loggerFactory { get; set; }
    [Inject] IDialogService? inj_dialogService { get; set; }
    [Inject] ISnackbar? inj_snackbar { get; set; }
    [Inject] IStaticDataService? inj_staticDataService { get; set; }
    [Inject] IConfiguration? inj_configuration { get; set; }
    [Inject] IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = null!;
    [Parameter] public List<TItem> Items { get; set; } = new();
    [Parameter] public List<ColumnDefinition<TItem>> Columns { get; set; } = new();
    /// <summary>
    /// Key selector behind row highlighting and checkbox state. Keys are compared with
    /// object.Equals and stored in a HashSet&lt;object&gt;, so they need value equality (int,
    /// string) or the selector must return the same instance each time. When it is null, every
    /// selection check returns false and the checkbox handlers return early.
    /// </summary>
    [Parameter] public Func<TItem, object> ItemKey { get; set; } = null!;
    [Parameter] public TItem? SelectedItem { get; set; }
    [Parameter] public EventCallback<TItem> OnItemSelected { get; set; }
    [Parameter] public bool ShowCheckboxes { get; set; } = false;
    /// <summary>
    /// Never mutated here. The checkbox handlers copy it into a new set and hand that set to
    /// OnSelectionChanged.
    /// </summary>
    [Parameter] public HashSet<object> SelectedKeys { get; set; } = new();
    [Parameter] public EventCallback<HashSet<object>> OnSelectionChanged { get; set; }
    // 加载更多回调
    [Parameter] public Func<Task>? OnLoadMore { get; set; }
    // 是否正在加载更多
    [Parameter] public bool IsLoading { get; set; } = false;
    // 是否还有更多数据
    [Parameter] public bool HasMore { get; set; } = true;
    // 记录总数（用于显示）
    [Parameter] public int TotalCount { get; set; } = 0;
    // 排序事件：(字段名, 方向：asc/desc/空)
    [Parameter] public EventCallback<(string field, string direction)> OnSortChanged { get; set; }
    /// <summary>
    /// Row height in pixels, passed to Virtualize as ItemSize. Virtualize uses it to size spacer
    /// regions before rows are measured.
    /// </summary>
    [Parameter] public int ItemHeight { get; set; } = 44;
    // 列表高度
    [Parameter] public string Height { get; set; } = "calc(100vh - 250px)";
    // 空数据显示文本
    [Parameter] public string EmptyText { get; set; } = "暂无数据";
    // 空数据显示图片
    [Parameter] public string? EmptyImage { get; set; }
    
    // 排序状态：0=默认不排序, 1=升序, 2=降序
    private readonly Dictionary<string, SortState> _sortStates = new();
    /// <summary>
    /// Holds the active sort field, or empty once that field cycles back to its default state.
    /// </summary>
    private string _currentSortField = "";
    
    // 加载更多状态管理
    private DotNetObjectReference<ZenberioDataList<TItem>>? _dotNetRef;
    /// <summary>
    /// True while the JS observer is registered. OnAfterRenderAsync uses it to register only once
    /// and to unregister when HasMore turns false or the list empties.
    /// </summary>
    private bool _observerInitialized = false;
    /// <summary>
    /// Guards OnSentinelVisible against overlapping calls while OnLoadMore is awaited. IsLoading
    /// alone cannot do this because it changes only after the parent re-renders this component.
    /// </summary>
    private bool _isLoadingMore = false;
    /// <summary>
    /// Unique per instance, so several lists on one page each register their own sentinel with the
    /// JS observer.
    /// </summary>
    private readonly string _sentinelId = $"dorrinor-sentinel-{Guid.NewGuid():N}";

    private enum SortState { Default, Ascending, Descending }

    /// <summary>
    /// Sequence numbers are fixed per source position so the renderer can match frames between
    /// renders. Numbers repeat inside loops and in the row fragment by design, but any newly added
    /// element needs a number of its own.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Shown only for a positive TotalCount. For example, TotalCount 120 with 40 loaded items
        // reads "共 120 条记录，已加载 40 条".
        if (TotalCount > 0)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "dorrinor-list-total");
            builder.AddAttribute(2, ScopeAttribute);
            builder.AddMarkupContent(3, "\n        共 ");
            builder.AddContent(4, TotalCount);
            builder.AddMarkupContent(5, " 条记录，已加载 ");
            builder.AddContent(6, Items?.Count ?? 0);
            builder.AddMarkupContent(7, " 条\n    ");
            builder.CloseElement();
        }

        // With no items, either a spinner (while IsLoading) or the EmptySlot component replaces
        // the whole list. No header and no sentinel are rendered in that case, so the load-more
        // observer can only start once items exist.
        if (Items == null || !Items.Any())
        {
            if (IsLoading)
            {
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "dorrinor-list-loading");
                builder.AddAttribute(10, ScopeAttribute);
                builder.OpenComponent<MudProgressCircular>(11);
                builder.AddComponentParameter(12, "Color", Color.Primary);
                builder.AddComponentParameter(13, "Size", Size.Small);
                builder.AddComponentParameter(14, "Indeterminate", true);
                builder.CloseComponent();
                builder.AddMarkupContent(15, "\n            ");
                builder.AddMarkupContent(16, "<span " + ScopeAttribute + ">加载中...</span>");
                builder.CloseElement();
                return;
            }

            builder.OpenComponent<EmptySlot>(17);
            builder.AddComponentParameter(18, "Text", EmptyText ?? "暂无数据");
            builder.AddComponentParameter(19, "Image", EmptyImage);
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "dorrinor-list-container");
        // Height goes into the style verbatim, so any CSS length or calc() expression works.
        builder.AddAttribute(22, "style", "height: " + Height + ";");
        builder.AddAttribute(23, ScopeAttribute);

        // 表头
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "dorrinor-list-header");
        builder.AddAttribute(26, ScopeAttribute);
        if (ShowCheckboxes)
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "dorrinor-list-cell dorrinor-list-checkbox");
            // The select-all handler sits on the cell, not on the input. The input's checked state
            // is recomputed from IsAllSelected on each render.
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSelectAll));
            builder.AddEventStopPropagationAttribute(30, "onclick", true);
            builder.AddAttribute(31, ScopeAttribute);
            builder.OpenElement(32, "input");
            builder.AddAttribute(33, "type", "checkbox");
            builder.AddAttribute(34, "checked", IsAllSelected());
            builder.AddEventStopPropagationAttribute(35, "onchange", true);
            builder.AddAttribute(36, ScopeAttribute);
            builder.CloseElement();
            builder.CloseElement();
        }
        foreach (var col in Columns)
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "dorrinor-list-cell");
            builder.AddAttribute(39, "style", $"min-width: {col.MinWidth}px; max-width: {col.MaxWidth}px;");
            // Non-sortable columns still get a handler, a no-op, so every header cell produces the
            // same attribute frames.
            builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                col.Sortable ? new Func<Task>(() => HandleSort(col.Field)) : () => Task.CompletedTask));
            builder.AddAttribute(41, ScopeAttribute);
            builder.AddContent(42, col.Title);
            if (col.Sortable)
            {
                builder.OpenElement(43, "span");
                // Class and glyph both derive from _sortStates: ⇅ for default, ↑ for ascending, ↓
                // for descending.
                builder.AddAttribute(44, "class", GetSortIconClass(col.Field));
                builder.AddAttribute(45, ScopeAttribute);
                builder.AddContent(46, GetSortIcon(col.Field));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(47, "\n\n        ");

        // 虚拟化行
        builder.OpenComponent<Virtualize<TItem>>(48);
        // Virtualize renders only the rows in view plus 10 extra on each side. The full Items list
        // is still held in memory.
        builder.AddComponentParameter(49, "Items", Items);
        builder.AddComponentParameter(50, "ItemSize", (float)ItemHeight);
        builder.AddComponentParameter(51, "OverscanCount", 10);
        builder.AddComponentParameter(52, "ChildContent", (RenderFragment<TItem>)(dataItem => rowBuilder =>
        {
            rowBuilder.OpenElement(53, "div");
            // Highlight compares keys with SelectedItem via ItemKey. An unselected row keeps a
            // trailing space in its class string.
            rowBuilder.AddAttribute(54, "class", "dorrinor-list-row " + (IsItemSelected(dataItem) ? "selected" : ""));
            // A row click only reports the item. The highlight moves once the parent passes the
            // item back as SelectedItem.
            rowBuilder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleItemClick(dataItem)));
            rowBuilder.AddAttribute(56, ScopeAttribute);
            if (ShowCheckboxes)
            {
                rowBuilder.OpenElement(57, "div");
                rowBuilder.AddAttribute(58, "class", "dorrinor-list-cell dorrinor-list-checkbox");
                // Stopping click propagation keeps a checkbox toggle from also firing the row's
                // click handler and selecting the row.
                rowBuilder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleCheckboxClick(dataItem)));
                rowBuilder.AddEventStopPropagationAttribute(60, "onclick", true);
                rowBuilder.AddAttribute(61, ScopeAttribute);
                rowBuilder.OpenElement(62, "input");
                rowBuilder.AddAttribute(63, "type", "checkbox");
                rowBuilder.AddAttribute(64, "checked", IsItemChecked(dataItem));
                rowBuilder.AddEventStopPropagationAttribute(65, "onchange", true);
                rowBuilder.AddAttribute(66, ScopeAttribute);
                rowBuilder.CloseElement();
                rowBuilder.CloseElement();
            }
            foreach (var column in Columns)
            {
                rowBuilder.OpenElement(67, "div");
                rowBuilder.AddAttribute(68, "class", "dorrinor-list-cell");
                rowBuilder.AddAttribute(69, "style", $"min-width: {column.MinWidth}px; max-width: {column.MaxWidth}px;");
                // The tooltip uses ValueGetter even when a Template renders the cell, and is empty
                // when there is no getter.
                rowBuilder.AddAttribute(70, "title", column.ValueGetter?.Invoke(dataItem) ?? "");
                rowBuilder.AddAttribute(71, ScopeAttribute);
                // Template takes precedence over ValueGetter. With neither set, the cell renders
                // empty.
                if (column.Template != null)
                {
                    rowBuilder.AddContent(72, column.Template(dataItem));
                }
                else if (column.ValueGetter != null)
                {
                    rowBuilder.AddContent(73, column.ValueGetter(dataItem));
                }
                rowBuilder.CloseElement();
            }
            rowBuilder.CloseElement();
        }));
        builder.CloseComponent();

        // The footer branches are mutually exclusive: a spinner while loading, else the sentinel
        // while more data exists, else an end marker. The sentinel is absent during loading, so
        // the observer has nothing to watch then.
        if (IsLoading)
        {
            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "dorrinor-list-loading");
            builder.AddAttribute(76, ScopeAttribute);
            builder.OpenComponent<MudProgressCircular>(77);
            builder.AddComponentParameter(78, "Color", Color.Primary);
            builder.AddComponentParameter(79, "Size", Size.Small);
            builder.AddComponentParameter(80, "Indeterminate", true);
            builder.CloseComponent();
            builder.AddMarkupContent(81, "\n                ");
            builder.AddMarkupContent(82, "<span " + ScopeAttribute + ">加载中...</span>");
            builder.CloseElement();
        }
        else if (HasMore)
        {
            // 滚动到此元素时触发加载更多
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "dorrinor-list-sentinel");
            builder.AddAttribute(85, "id", _sentinelId);
            builder.AddAttribute(86, ScopeAttribute);
            builder.CloseElement();
        }
        else if (Items.Count > 0)
        {
            builder.AddMarkupContent(87, "<div class=\"dorrinor-list-loading dorrinor-list-end\" " + ScopeAttribute + ">已加载全部数据</div>");
        }
        builder.CloseElement();
    }

    protected override async System.Threading.Tasks.Task OnAfterRenderAsync(bool firstRender)
    {
        // Registration requires a handler, pending data, no load in progress and a non-empty list,
        // because the sentinel is only rendered in that state. This runs after every render, not
        // only the first, which is how the observer returns after each page is loaded.
        if (HasMore && !_observerInitialized && OnLoadMore != null && !IsLoading && Items?.Any() == true)
        {
            // 延迟确保sentinel元素已渲染
            await Task.Delay(100);
            await SetupObserverAsync();
        }
        else if (!HasMore && _observerInitialized)
        {
            // 如果没有更多数据了，清理 observer
            await DisposeObserverAsync();
        }
        else if (Items?.Any() != true && _observerInitialized)
        {
            // 列表清空时哨兵元素已移除，清理 observer，数据再到时重新观察
            await DisposeObserverAsync();
        }
    }
    
    private async Task SetupObserverAsync()
    {
        try
        {
            // Created once and reused for every registration. It is disposed only in DisposeAsync.
            _dotNetRef ??= DotNetObjectReference.Create(this);
            await JS.InvokeVoidAsync("DorrinorUI.observeLoadMore", _dotNetRef, _sentinelId, "OnSentinelVisible");
            // Set only after the JS call succeeds, so a failed registration is retried on the next
            // render.
            _observerInitialized = true;
        }
        catch (Exception)
        {
            // 忽略错误：Blazor 组件可能已销毁
        }
    }
    
    private async Task DisposeObserverAsync()
    {
        try
        {
            await JS.InvokeVoidAsync("DorrinorUI.unobserve", _sentinelId);
            // If unobserve throws, the flag stays true and a later render will not register again
            // until it is cleared.
            _observerInitialized = false;
        }
        catch (Exception)
        {
            // 忽略错误：Blazor 组件可能已销毁
        }
    }
    
    [JSInvokable]
    public async Task OnSentinelVisible()
    {
        // Drops repeated visibility callbacks and calls arriving after loading started or data ran
        // out.
        if (_isLoadingMore || IsLoading || !HasMore || OnLoadMore == null) return;
        
        try
        {
            _isLoadingMore = true;
            // 先断开观察者避免重复触发
            await DisposeObserverAsync();
            // 调用父组件的加载更多方法
            await OnLoadMore();
        }
        finally
        {
            _isLoadingMore = false;
            // Re-renders once loading ends so OnAfterRenderAsync can register the observer again.
            // InvokeAsync is used because this method is entered from JS interop rather than the
            // renderer's dispatcher.
            await InvokeAsync(StateHasChanged);
        }
    }
    private bool IsItemSelected(TItem item)
    {
        if (SelectedItem == null || ItemKey == null) return false;
        return Equals(ItemKey(item), ItemKey(SelectedItem));
    }

    private bool IsItemChecked(TItem item)
    {
        if (ItemKey == null) return false;
        return SelectedKeys.Contains(ItemKey(item));
    }

    private bool IsAllSelected()
    {
        if (Items?.Any() != true || ItemKey == null) return false;
        // Checks every loaded item, not just the rows currently visible.
        return Items.All(item => SelectedKeys.Contains(ItemKey(item)));
    }

    private async Task HandleItemClick(TItem item)
    {
        if (OnItemSelected.HasDelegate)
        {
            await OnItemSelected.InvokeAsync(item);
        }
    }

    private async Task HandleCheckboxClick(TItem item)
    {
        if (ItemKey == null) return;

        var key = ItemKey(item);
        // The copy leaves the parameter set untouched. Whether the change is applied is up to the
        // parent.
        var newSelectedKeys = new HashSet<object>(SelectedKeys);

        if (newSelectedKeys.Contains(key))
        {
            newSelectedKeys.Remove(key);
        }
        else
        {
            newSelectedKeys.Add(key);
        }

        if (OnSelectionChanged.HasDelegate)
        {
            await OnSelectionChanged.InvokeAsync(newSelectedKeys);
        }
        // The checkboxes still read the old SelectedKeys until the parent supplies the new set.
        StateHasChanged();
    }

    private async Task HandleSelectAll()
    {
        if (ItemKey == null || Items == null) return;

        // The header acts as a toggle. If all loaded items are checked, an empty set is sent,
        // which also drops keys of items not in Items. Otherwise the set holds exactly the loaded
        // items' keys. For example, with {1,2} checked among items 1, 2 and 3, one click sends
        // {1,2,3} and the next sends {}.
        var allSelected = IsAllSelected();
        var newSelectedKeys = new HashSet<object>();

        if (!allSelected)
        {
            foreach (var item in Items)
            {
                newSelectedKeys.Add(ItemKey(item));
            }
        }

        if (OnSelectionChanged.HasDelegate)
        {
            await OnSelectionChanged.InvokeAsync(newSelectedKeys);
        }
        StateHasChanged();
    }

    private async Task HandleSort(string field)
    {
        // Cycles Default → Ascending → Descending → Default. Clicking "Name" three times sends
        // ("Name","asc"), then ("Name","desc"), then ("Name","").
        var currentState = _sortStates.GetValueOrDefault(field, SortState.Default);
        var newState = currentState switch
        {
            SortState.Default => SortState.Ascending,
            SortState.Ascending => SortState.Descending,
            _ => SortState.Default
        };

        // 清除其他字段的排序状态
        foreach (var key in _sortStates.Keys.ToList())
        {
            // Resetting the other fields means a click on a new column always starts that column
            // at ascending.
            if (key != field)
            {
                _sortStates[key] = SortState.Default;
            }
        }

        _sortStates[field] = newState;
        _currentSortField = newState == SortState.Default ? "" : field;

        var direction = newState switch
        {
            SortState.Ascending => "asc",
            SortState.Descending => "desc",
            _ => ""
        };

        if (OnSortChanged.HasDelegate)
        {
            await OnSortChanged.InvokeAsync((field, direction));
        }
        StateHasChanged();
    }

    private string GetSortIcon(string field)
    {
        var state = _sortStates.GetValueOrDefault(field, SortState.Default);
        return state switch
        {
            SortState.Ascending => "↑",
            SortState.Descending => "↓",
            _ => "⇅"
        };
    }

    private string GetSortIconClass(string field)
    {
        var state = _sortStates.GetValueOrDefault(field, SortState.Default);
        return state switch
        {
            SortState.Ascending => "dorrinor-sort-asc",
            SortState.Descending => "dorrinor-sort-desc",
            _ => "dorrinor-sort-default"
        };
    }

    /// <summary>
    /// 强制刷新列表（用于数据更新后）
    /// </summary>
    public void ForceRefresh()
    {
        // Re-renders only this component. It is public so a parent holding a component reference
        // can refresh the list after changing data.
        StateHasChanged();
    }

    /// <summary>
    /// Unregisters the observer first, then disposes the .NET reference in finally, so JavaScript
    /// can no longer call into this instance even if unobserve fails.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            await DisposeObserverAsync();
        }
        catch
        {
            // ignored
        }
        finally
        {
            _dotNetRef?.Dispose();
            _dotNetRef = null;
        }
    }
}
