/*
 * Renders an in-memory list through Blazor's Virtualize, with a totals banner, a header row of
 * sortable column titles, an optional checkbox column and a footer that shows a spinner, a scroll
 * sentinel or an end message. The parent owns the data and the selection: clicks build a new key
 * set, a sort direction or the clicked item and pass it to OnSelectionChanged, OnSortChanged or
 * OnItemSelected, without changing Items or SelectedKeys in place. For infinite scrolling,
 * OnAfterRenderAsync asks the JS function DorrinorUI.observeLoadMore to watch the sentinel div. JS
 * then calls OnSentinelVisible, which stops watching and awaits OnLoadMore. The observer is set up
 * again after a later render where loading has finished and rows exist. It is torn down when
 * HasMore turns false, the rows disappear or the component is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Components.Empty;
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

namespace Dorrinor.FormSetLib.Components.DataList
{
    /// <summary>
    /// 虚拟化列表组件，支持批量加载、滚动触底、勾选和行点击。
    /// </summary>
    public class ZenberioDataList<TItem> : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// 当前数据项（已加载到内存中的数据）。
        /// </summary>
        [Parameter]
        public List<TItem> Items { get; set; } = new();

        /// <summary>
        /// 列定义集合。
        /// </summary>
        [Parameter]
        public List<ColumnDefinition<TItem>> Columns { get; set; } = new();

        /// <summary>
        /// 获取数据项唯一键的函数。
        /// </summary>
        [Parameter]
        public Func<TItem, object> ItemKey { get; set; }

        /// <summary>
        /// 当前选中的数据项。
        /// </summary>
        [Parameter]
        public TItem SelectedItem { get; set; }

        /// <summary>
        /// 行点击回调。
        /// </summary>
        [Parameter]
        public EventCallback<TItem> OnItemSelected { get; set; }

        /// <summary>
        /// 是否显示勾选列。
        /// </summary>
        [Parameter]
        public bool ShowCheckboxes { get; set; }

        /// <summary>
        /// 已选中项的键集合。
        /// </summary>
        [Parameter]
        public HashSet<object> SelectedKeys { get; set; } = new();

        /// <summary>
        /// 选中状态变化回调。
        /// </summary>
        [Parameter]
        public EventCallback<HashSet<object>> OnSelectionChanged { get; set; }

        /// <summary>
        /// 触底时加载更多的回调。
        /// </summary>
        [Parameter]
        public Func<Task> OnLoadMore { get; set; }

        /// <summary>
        /// 是否正在加载数据。
        /// </summary>
        [Parameter]
        public bool IsLoading { get; set; }

        /// <summary>
        /// 是否还有更多数据可以加载。
        /// </summary>
        [Parameter]
        public bool HasMore { get; set; } = true;

        /// <summary>
        /// 数据总数。
        /// </summary>
        [Parameter]
        public int TotalCount { get; set; }

        /// <summary>
        /// 每行默认高度（像素）。
        /// </summary>
        [Parameter]
        public int ItemHeight { get; set; } = 44;

        /// <summary>
        /// 列表容器高度。
        /// </summary>
        [Parameter]
        public string Height { get; set; } = "calc(100vh - 250px)";

        /// <summary>
        /// 服务端排序变更回调。
        /// </summary>
        [Parameter]
        public EventCallback<(string Field, string Direction)> OnSortChanged { get; set; }

        /// <summary>
        /// 空状态文本。
        /// </summary>
        [Parameter]
        public string EmptyText { get; set; } = "暂无数据";

        /// <summary>
        /// 空状态图片 URL。
        /// </summary>
        [Parameter]
        public string EmptyImage { get; set; }

        /// <summary>
        /// Runtime used for every observer call into DorrinorUI.
        /// </summary>
        [Inject]
        private IJSRuntime JS { get; set; }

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

        /// <summary>
        /// 排序状态字典（Field -> SortState）。
        /// </summary>
        private readonly Dictionary<string, SortState> _sortStates = new();

        /// <summary>
        /// 当前排序字段（传给父容器参考）。
        /// </summary>
        private string _currentSortField = "";

        /// <summary>
        /// 哨兵元素 ID。
        /// </summary>
        private readonly string _sentinelId = $"dorrinor-sentinel-{Guid.NewGuid():N}";

        /// <summary>
        /// DotNet 对象引用（用于 JSInterop 回调）。
        /// </summary>
        private DotNetObjectReference<ZenberioDataList<TItem>> _dotNetRef;

        /// <summary>
        /// JS 观察器是否已初始化。
        /// </summary>
        private bool _observerInitialized;

        /// <summary>
        /// 防止并发加载数据。
        /// </summary>
        private bool _isLoadingMore;

        /// <summary>
        /// 渲染总数、表头、虚拟化行以及加载状态。
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The banner appears only with a positive TotalCount; the loaded count uses
            // Items?.Count ?? 0, so a null list shows 0.
            if (TotalCount > 0)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "dorrinor-list-total");
                builder.AddContent(2, "共 ");
                builder.AddContent(3, TotalCount);
                builder.AddContent(4, " 条记录，已加载 ");
                builder.AddContent(5, Items?.Count ?? 0);
                builder.AddContent(6, " 条");
                builder.CloseElement();
            }

            // For a null or empty list, this branch returns early, so no container, header or
            // sentinel is rendered. OnAfterRenderAsync then removes any observer that is still
            // active.
            if (Items == null || !Items.Any())
            {
                if (IsLoading)
                {
                    builder.OpenElement(7, "div");
                    builder.AddAttribute(8, "class", "dorrinor-list-loading");
                    builder.OpenComponent<MudProgressCircular>(9);
                    builder.AddComponentParameter(10, "Color", Color.Primary);
                    builder.AddComponentParameter(11, "Size", Size.Small);
                    builder.AddComponentParameter(12, "Indeterminate", true);
                    builder.CloseComponent();
                    builder.OpenElement(13, "span");
                    builder.AddContent(14, "加载中...");
                    builder.CloseElement();
                    builder.CloseElement();
                    return;
                }

                // EmptyText is passed again with a fallback because a parent can pass null and
                // override the property default.
                builder.OpenComponent<ZenberioEmpty>(15);
                builder.AddComponentParameter(16, "Text", EmptyText ?? "暂无数据");
                builder.AddComponentParameter(17, "Image", EmptyImage);
                builder.CloseComponent();
                return;
            }

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "dorrinor-list-container");
            // Height is written into the inline style as given, so any CSS length or calc()
            // expression works.
            builder.AddAttribute(20, "style", "height: " + Height + ";");

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "dorrinor-list-header");
            if (ShowCheckboxes)
            {
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "dorrinor-list-cell dorrinor-list-checkbox");
                // A click on the header checkbox cell toggles the selection of every loaded row.
                // The checked state always comes from IsAllSelected on the next render, not from
                // the input's own state.
                builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSelectAll));
                builder.AddEventStopPropagationAttribute(26, "onclick", true);
                builder.OpenElement(27, "input");
                builder.AddAttribute(28, "type", "checkbox");
                builder.AddAttribute(29, "checked", IsAllSelected());
                builder.AddEventStopPropagationAttribute(30, "onchange", true);
                builder.CloseElement();
                builder.CloseElement();
            }
            foreach (var col in Columns)
            {
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "dorrinor-list-cell");
                builder.AddAttribute(33, "style", "min-width: " + col.MinWidth.ToString() + "px; max-width: " + col.MaxWidth.ToString() + "px;");
                // Non-sortable columns get a no-op callback. Each lambda captures its own col,
                // because a foreach variable is new on every iteration.
                builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    col.Sortable ? (Func<Task>)(() => HandleSort(col.Field)) : () => Task.CompletedTask));
                builder.AddContent(35, col.Title);
                if (col.Sortable)
                {
                    builder.OpenElement(36, "span");
                    builder.AddAttribute(37, "class", GetSortIconClass(col.Field));
                    builder.AddContent(38, GetSortIcon(col.Field));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            // Virtualize renders only the rows in view plus 10 overscan rows on each side. It uses
            // ItemHeight as the estimated row size in pixels, so the value should match the CSS
            // row height.
            builder.OpenComponent<Virtualize<TItem>>(39);
            builder.AddComponentParameter(40, "Items", Items);
            builder.AddComponentParameter(41, "ItemSize", (float)ItemHeight);
            builder.AddComponentParameter(42, "OverscanCount", 10);
            builder.AddComponentParameter(43, "ChildContent", (RenderFragment<TItem>)(dataItem => rowBuilder =>
            {
                rowBuilder.OpenElement(44, "div");
                // A row gets the "selected" class when its key equals the key of SelectedItem,
                // which is separate from the checkbox selection.
                rowBuilder.AddAttribute(45, "class", "dorrinor-list-row " + (IsItemSelected(dataItem) ? "selected" : ""));
                rowBuilder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleItemClick(dataItem)));
                if (ShowCheckboxes)
                {
                    rowBuilder.OpenElement(47, "div");
                    rowBuilder.AddAttribute(48, "class", "dorrinor-list-cell dorrinor-list-checkbox");
                    // The checkbox cell stops click propagation, so ticking a row does not also
                    // fire the row click and select the row.
                    rowBuilder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleCheckboxClick(dataItem)));
                    rowBuilder.AddEventStopPropagationAttribute(50, "onclick", true);
                    rowBuilder.OpenElement(51, "input");
                    rowBuilder.AddAttribute(52, "type", "checkbox");
                    rowBuilder.AddAttribute(53, "checked", IsItemChecked(dataItem));
                    rowBuilder.AddEventStopPropagationAttribute(54, "onchange", true);
                    rowBuilder.CloseElement();
                    rowBuilder.CloseElement();
                }
                foreach (var column in Columns)
                {
                    rowBuilder.OpenElement(55, "div");
                    rowBuilder.AddAttribute(56, "class", "dorrinor-list-cell");
                    rowBuilder.AddAttribute(57, "style", "min-width: " + column.MinWidth.ToString() + "px; max-width: " + column.MaxWidth.ToString() + "px;");
                    // The tooltip text comes from ValueGetter even when a Template renders the
                    // cell. Without a ValueGetter the tooltip is an empty string.
                    rowBuilder.AddAttribute(58, "title", column.ValueGetter?.Invoke(dataItem) ?? "");
                    // Template takes precedence over ValueGetter. A column with neither renders an
                    // empty cell.
                    if (column.Template != null)
                    {
                        rowBuilder.AddContent(59, column.Template(dataItem));
                    }
                    else if (column.ValueGetter != null)
                    {
                        rowBuilder.AddContent(60, column.ValueGetter(dataItem));
                    }
                    rowBuilder.CloseElement();
                }
                rowBuilder.CloseElement();
            }));
            builder.CloseComponent();

            // The footer shows exactly one of three states. The spinner wins while loading;
            // otherwise the sentinel appears while more data exists, so the observer has something
            // to watch. When HasMore is false, the end message appears.
            if (IsLoading)
            {
                builder.OpenElement(61, "div");
                builder.AddAttribute(62, "class", "dorrinor-list-loading");
                builder.OpenComponent<MudProgressCircular>(63);
                builder.AddComponentParameter(64, "Color", Color.Primary);
                builder.AddComponentParameter(65, "Size", Size.Small);
                builder.AddComponentParameter(66, "Indeterminate", true);
                builder.CloseComponent();
                builder.OpenElement(67, "span");
                builder.AddContent(68, "加载中...");
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (HasMore)
            {
                builder.OpenElement(69, "div");
                builder.AddAttribute(70, "class", "dorrinor-list-sentinel");
                builder.AddAttribute(71, "id", _sentinelId);
                builder.CloseElement();
            }
            else if (Items.Count > 0)
            {
                builder.OpenElement(72, "div");
                builder.AddAttribute(73, "class", "dorrinor-list-loading dorrinor-list-end");
                builder.AddContent(74, "已加载全部数据");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// 页面渲染后初始化 IntersectionObserver。
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Registration happens only when more data can be loaded, a loader exists, nothing is
            // loading and the observer is not already set up. Rendering the sentinel in the same
            // pass makes it present in the DOM.
            if (HasMore && !_observerInitialized && OnLoadMore != null && !IsLoading)
            {
                if (Items?.Any() == true)
                {
                    // The 100 ms pause delays registration after a render that has rows; without
                    // rows nothing is registered.
                    await Task.Delay(100);
                    await SetupObserverAsync();
                }
            }
            else if (!HasMore && _observerInitialized)
            {
                await DisposeObserverAsync();
            }
            else if (Items?.Any() != true && _observerInitialized)
            {
                await DisposeObserverAsync();
                _observerInitialized = false;
            }
        }

        /// <summary>
        /// JS errors are swallowed and leave _observerInitialized false, so the next qualifying
        /// render tries the registration again.
        /// </summary>
        private async Task SetupObserverAsync()
        {
            try
            {
                _dotNetRef ??= DotNetObjectReference.Create(this);
                // The last argument must equal the name of the [JSInvokable] method below, because
                // JS calls back by that name.
                await JS.InvokeVoidAsync("DorrinorUI.observeLoadMore", _dotNetRef, _sentinelId, "OnSentinelVisible");
                _observerInitialized = true;
            }
            catch { }
        }

        /// <summary>
        /// The flag is cleared only when the unobserve call succeeds; on failure it stays true.
        /// </summary>
        private async Task DisposeObserverAsync()
        {
            try
            {
                await JS.InvokeVoidAsync("DorrinorUI.unobserve", _sentinelId);
                _observerInitialized = false;
            }
            catch { }
        }

        /// <summary>
        /// 哨兵元素进入可视区域时触发加载。
        /// </summary>
        [JSInvokable]
        public async Task OnSentinelVisible()
        {
            // Calls that arrive during a load, after the data ends or without a loader are
            // ignored. This stops the sentinel from triggering overlapping requests.
            if (_isLoadingMore || IsLoading || !HasMore || OnLoadMore == null)
                return;

            try
            {
                _isLoadingMore = true;
                // Observation stops before the load starts, so the sentinel staying in view cannot
                // fire again. After the load, the next render sets up the observer again through
                // OnAfterRenderAsync, because the flag is now false.
                await DisposeObserverAsync();
                await OnLoadMore();
            }
            finally
            {
                // The finally block resets the guard even if OnLoadMore throws. The re-render goes
                // through InvokeAsync because this method is entered from a JS callback.
                _isLoadingMore = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        #region 选中行
        /// <summary>
        /// Keys are compared with object.Equals, so boxed value keys match by value: two boxed ints
        /// of 5 are equal, and the row is highlighted.
        /// </summary>
        private bool IsItemSelected(TItem item)
        {
            if (SelectedItem == null || ItemKey == null)
                return false;
            return Equals(ItemKey(item), ItemKey(SelectedItem));
        }

        /// <summary>
        /// Nothing changes locally; the highlight moves only when the parent sets SelectedItem in
        /// response.
        /// </summary>
        private async Task HandleItemClick(TItem item)
        {
            if (OnItemSelected.HasDelegate)
            {
                await OnItemSelected.InvokeAsync(item);
            }
        }
        #endregion

        #region 勾选列
        /// <summary>
        /// Lookup uses the comparer of the parent's SelectedKeys set. With no ItemKey, every
        /// checkbox shows unticked.
        /// </summary>
        private bool IsItemChecked(TItem item)
        {
            if (ItemKey == null) return false;
            return SelectedKeys.Contains(ItemKey(item));
        }

        private async Task HandleCheckboxClick(TItem item)
        {
            if (ItemKey == null) return;

            var key = ItemKey(item);
            // The parent's set is copied and not changed. If OnSelectionChanged has no handler,
            // the toggled set is discarded and the checkbox keeps its old state.
            var newKeys = new HashSet<object>(SelectedKeys);

            if (newKeys.Contains(key))
                newKeys.Remove(key);
            else
                newKeys.Add(key);

            if (OnSelectionChanged.HasDelegate)
                await OnSelectionChanged.InvokeAsync(newKeys);

            StateHasChanged();
        }

        private async Task HandleSelectAll()
        {
            if (ItemKey == null || Items == null) return;

            // When every loaded row is already ticked, an empty set is sent, which also drops keys
            // of rows not in Items. Otherwise the set holds only the keys of loaded rows. Example:
            // rows with keys 1, 2, 3 and SelectedKeys {1} send {1, 2, 3}; a second click sends {}.
            if (IsAllSelected())
            {
                var newKeys = new HashSet<object>();
                if (OnSelectionChanged.HasDelegate)
                    await OnSelectionChanged.InvokeAsync(newKeys);
            }
            else
            {
                var newKeys = new HashSet<object>();
                foreach (var item in Items)
                    newKeys.Add(ItemKey(item));
                if (OnSelectionChanged.HasDelegate)
                    await OnSelectionChanged.InvokeAsync(newKeys);
            }

            StateHasChanged();
        }

        /// <summary>
        /// An empty or null list, or a missing ItemKey, counts as not all selected, so the header
        /// box is unticked.
        /// </summary>
        private bool IsAllSelected()
        {
            if (Items == null || !Items.Any() || ItemKey == null)
                return false;
            return Items.All(item => SelectedKeys.Contains(ItemKey(item)));
        }
        #endregion

        #region 排序
        private async Task HandleSort(string field)
        {
            // Each click moves a field through Default, Ascending, Descending and back to Default.
            var current = _sortStates.GetValueOrDefault(field, SortState.Default);
            var next = current switch
            {
                SortState.Default => SortState.Ascending,
                SortState.Ascending => SortState.Descending,
                _ => SortState.Default
            };

            // Keys are copied with ToList because the dictionary is written inside the loop.
            // Resetting every other field keeps at most one sorted column.
            foreach (var other in _sortStates.Keys.ToList())
            {
                if (other != field)
                    _sortStates[other] = SortState.Default;
            }
            _sortStates[field] = next;
            _currentSortField = next == SortState.Default ? "" : field;

            // Going back to Default sends the field with an empty direction, for example ("Name",
            // ""), so the parent can drop that sort.
            var direction = next switch
            {
                SortState.Ascending => "asc",
                SortState.Descending => "desc",
                _ => ""
            };

            if (OnSortChanged.HasDelegate)
                await OnSortChanged.InvokeAsync((field, direction));

            StateHasChanged();
        }

        private string GetSortIcon(string field)
        {
            // An unsorted or never-clicked field shows the two-way arrow.
            return _sortStates.GetValueOrDefault(field, SortState.Default) switch
            {
                SortState.Ascending => "↑",
                SortState.Descending => "↓",
                _ => "⇅"
            };
        }

        private string GetSortIconClass(string field)
        {
            return _sortStates.GetValueOrDefault(field, SortState.Default) switch
            {
                SortState.Ascending => "dorrinor-sort-asc",
                SortState.Descending => "dorrinor-sort-desc",
                _ => "dorrinor-sort-default"
            };
        }
        #endregion
        /// <summary>
        /// 强制刷新组件状态（供外部调用）。
        /// </summary>
        public void ForceRefresh()
        {
            StateHasChanged();
        }

        /// <summary>
        /// Default is the first member, value 0, so default(SortState) also means unsorted.
        /// </summary>
        private enum SortState
        {
            Default,
            Ascending,
            Descending
        }

        public async ValueTask DisposeAsync()
        {
            try
            {
                // The sentinel is unobserved first; the reference is disposed in finally so it is
                // released even when the JS call fails.
                await DisposeObserverAsync();
            }
            catch { }
            finally
            {
                _dotNetRef?.Dispose();
                _dotNetRef = null;
            }
        }
    }
}
