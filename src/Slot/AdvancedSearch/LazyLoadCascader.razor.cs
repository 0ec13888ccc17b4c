/*
 * A cascading dropdown for picking one node from a tree of TreeSelectItem values, with one menu
 * column per tree level and the chosen path shown as "A > B > C". Each parameter pass rebuilds the
 * column list (ActiveMenus) and the selected path (SelectedPath) from Items and Value. Clicks and
 * hovers then trim and extend those two lists. A click on a leaf, or on any item when
 * ParentSelectable is set, commits the last path item's Value through ValueChanged and
 * OnSelectedItemChanged. A snapshot of value and path is taken when the dropdown opens, and a
 * click outside restores it and raises OnBlurRestore. An inline script defines the window
 * functions that the C# side calls by name to position deeper columns and to report outside
 * clicks.
 */
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Models;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dorrinor.FormSetLib.Slot.AdvancedSearch
{
    /// <summary>
    /// Implements IDisposable so the document click listener and the .NET object reference passed
    /// to it can be released when the component is removed.
    /// </summary>
    public class LazyLoadCascader : ComponentBase, IDisposable
    {
        /// <summary>
        /// Renders a container holding a clickable field with DisplayText and an arrow. Only while
        /// IsOpen, it also renders one column per entry of ActiveMenus. Column ids
        /// "cascader-dropdown-{level}" and item ids "cascader-item-{level}-{Value}" are the exact
        /// strings the positioning methods send to JavaScript, so any change to these formats must
        /// be made in both places.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "bb-cascader cascader " + CssClass);
            __builder.AddAttribute(2, "style", Style);
            __builder.AddAttribute(3, "b-b9zo9o7rty");
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "form-control");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(6, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new Func<Task>(ToggleDropdown)));
            Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventPreventDefaultAttribute(__builder, 7, "onclick", true);
            Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 8, "onclick", true);
            __builder.AddAttribute(9, "b-b9zo9o7rty");
            __builder.OpenElement(10, "span");
            __builder.AddAttribute(11, "class", "cascader-label");
            __builder.AddAttribute(12, "b-b9zo9o7rty");
            __builder.AddContent(13, DisplayText);
            __builder.CloseElement();
            __builder.AddMarkupContent(14, "\n        ");
            __builder.OpenElement(15, "i");
            __builder.AddAttribute(16, "class", "fa fa-angle-down cascader-arrow " + (IsOpen ? "open" : ""));
            __builder.AddAttribute(17, "b-b9zo9o7rty");
            __builder.CloseElement();
            __builder.CloseElement();
            if (IsOpen)
            {
                // Each pass of this loop renders the menu column for one level, starting at the
                // root column at index 0.
                for (int i = 0; i < ActiveMenus.Count; i++)
                {
                    // The loop counter is copied into a local because a C# for-loop variable is
                    // shared across iterations; lambdas capturing i directly would all see the
                    // final count.
                    int currentLevel = i;
                    List<TreeSelectItem> menuItems = ActiveMenus[currentLevel];
                    // Columns sit side by side; for example, level 2 gets left 602px from
                    // GetLeftOffset, while top starts at "100%" for the root and "0px" for deeper
                    // columns until the script moves them.
                    int leftOffset = GetLeftOffset(currentLevel);
                    __builder.OpenElement(18, "div");
                    __builder.AddAttribute(19, "class", "dropdown-menu show cascader-level-dropdown");
                    __builder.AddAttribute(20, "data-level", (object)currentLevel);
                    __builder.AddAttribute(21, "id", "cascader-dropdown-" + currentLevel.ToString());
                    __builder.AddAttribute(22, "style", "left: " + leftOffset.ToString() + "px; top: " + GetInitialTopPosition(currentLevel) + "; width: 300px;");
                    Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 23, "onclick", true);
                    Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 24, "onfocus", true);
                    __builder.AddAttribute(25, "b-b9zo9o7rty");
                    __builder.OpenElement(26, "ul");
                    __builder.AddAttribute(27, "class", "cascader-menu");
                    __builder.AddAttribute(28, "b-b9zo9o7rty");
                    foreach (var item in menuItems)
                    {
                        var currentItem = item;
                        // An item is highlighted when SelectedPath holds it at this same level.
                        bool active = IsItemSelected(currentItem, currentLevel);
                        bool hasChildren = HasChildren(currentItem);
                        __builder.OpenElement(29, "li");
                        __builder.AddAttribute(30, "class", "cascader-menu-item " + (active ? "is-active" : "") + " " + (hasChildren ? "has-children" : ""));
                        // getElementById uses this id to find the parent row of the next column,
                        // so item Values need to be unique within a level for positioning to find
                        // the right row.
                        __builder.AddAttribute(31, "id", "cascader-item-" + currentLevel.ToString() + "-" + currentItem.Value);
                        // A click changes the selection and may commit it.
                        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(32, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new Func<Task>(() =>
                        {
                            return HandleItemClick(currentItem, currentLevel);
                        })));
                        // Hovering only opens the next column and leaves SelectedPath unchanged.
                        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(33, "onmouseover", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new Func<Task>(() =>
                        {
                            return HandleItemHover(currentItem, currentLevel);
                        })));
                        __builder.AddAttribute(34, "title", currentItem.Text);
                        __builder.AddAttribute(35, "b-b9zo9o7rty");
                        __builder.OpenElement(36, "span");
                        __builder.AddAttribute(37, "class", "cascader-menu-item-text");
                        __builder.AddAttribute(38, "b-b9zo9o7rty");
                        __builder.AddContent(39, currentItem.Text);
                        __builder.CloseElement();
                        if (hasChildren)
                        {
                            __builder.AddMarkupContent(40, "<i class=\"fa fa-angle-right cascader-menu-item-expand-icon\" b-b9zo9o7rty></i>");
                        }
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(41, "\n\n\n");
            // updateCascaderDropdownPosition keeps one pending request per dropdown id, so a newer
            // call for the same column replaces an older one. It handles the queue on the next
            // animation frame. It sets the column's left offset and its top equal to the parent
            // row's top relative to the enclosing .bb-cascader. If either element is missing, the
            // row has zero size, or the relative top falls outside 0 to 999, it retries up to five
            // times at 10 ms intervals. registerClickOutside calls OnClickOutside for clicks
            // outside every .bb-cascader while any level dropdown exists, and returns an object
            // whose dispose removes the listener.
            __builder.AddMarkupContent(42, "<script b-b9zo9o7rty>\n    window.updateCascaderDropdownPosition = (function() {\n        const updateQueue = new Map();\n        let isProcessing = false;\n\n        function processQueue() {\n            if (isProcessing || updateQueue.size === 0) return;\n\n            isProcessing = true;\n\n            try {\n                // 逐个处理更新请求，确保每个都能正确定位\n                for (const [dropdownId, { parentItemId, leftOffset }] of updateQueue) {\n                    // 多次尝试获取元素，确保DOM已渲染\n                    let attempts = 0;\n                    const maxAttempts = 5;\n\n                    const tryPosition = () => {\n                        const parentItem = document.getElementById(parentItemId);\n                        const dropdown = document.getElementById(dropdownId);\n\n                        if (parentItem && dropdown) {\n                            const parentRect = parentItem.getBoundingClientRect();\n                            const cascaderContainer = parentItem.closest('.bb-cascader');\n\n                            if (cascaderContainer && parentRect.width > 0 && parentRect.height > 0) {\n                                const containerRect = cascaderContainer.getBoundingClientRect();\n                                const relativeTop = parentRect.top - containerRect.top;\n\n                                if (relativeTop >= 0 && relativeTop < 1000) {\n                                    dropdown.style.left = leftOffset + 'px';\n                                    dropdown.style.top = relativeTop + 'px';\n                                    return true; // 定位成功\n                                }\n                            }\n                        }\n\n                        // 如果定位失败且还有重试次数，延迟重试\n                        attempts++;\n                        if (attempts < maxAttempts) {\n                            setTimeout(tryPosition, 10);\n                        }\n                        return false;\n                    };\n\n                    tryPosition();\n                }\n\n                updateQueue.clear();\n            } catch (error) {\n                // 静默处理错误\n            } finally {\n                isProcessing = false;\n            }\n        }\n\n        const updateFunction = function(parentItemId, dropdownId, leftOffset) {\n            updateQueue.set(dropdownId, { parentItemId, leftOffset });\n\n            // 使用requestAnimationFrame确保在下一帧更新\n            requestAnimationFrame(processQueue);\n        };\n\n        // 添加清理缓存的方法\n        updateFunction.clearCache = function() {\n            updateQueue.clear();\n            isProcessing = false;\n        };\n\n        return updateFunction;\n    })();\n\n    window.registerClickOutside = function(dotNetRef) {\n        const onClick = function(event) {\n            const cascaderElement = event.target.closest('.bb-cascader');\n            if (!cascaderElement) {\n                const hasOpenDropdown = document.querySelectorAll('.cascader-level-dropdown').length > 0;\n                if (hasOpenDropdown) {\n                    try {\n                        dotNetRef.invokeMethodAsync('OnClickOutside');\n                    } catch (error) {\n                        // 静默处理错误\n                    }\n                }\n            }\n        };\n        document.addEventListener('click', onClick);\n\n        // 组件销毁时移除监听\n        return { dispose: () => document.removeEventListener('click', onClick) };\n    };\n</script>");
        }
        #region JSRuntime注入
        /// <summary>
        /// Used for every JavaScript call in this component: listener registration and column
        /// positioning.
        /// </summary>
        [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
        #endregion

        [Inject] private ILoggerFactory inj_loggerFactory { get; set; } = default!;
        [Inject] private IJSRuntime inj_jsRuntime { get; set; } = default!;
        [Inject] private ISnackbar inj_snackbar { get; set; } = default!;
        [Inject] private IDialogService inj_dialogService { get; set; } = default!;
        [Inject] private IStaticDataService inj_staticDataService { get; set; } = default!;
        [Inject] private IConfiguration inj_configuration { get; set; } = default!;
        [Inject] private IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = default!;

        /// <summary>
        /// Root nodes of the tree. Each node's Items are its children, Value is matched against the
        /// Value parameter, and Text is displayed.
        /// </summary>
        [Parameter] public List<TreeSelectItem> Items { get; set; } = new();
        /// <summary>
        /// Value of the chosen node at any depth. An empty string means no selection, so
        /// Placeholder is shown.
        /// </summary>
        [Parameter] public string Value { get; set; } = "";
        [Parameter] public EventCallback<string> ValueChanged { get; set; }
        [Parameter] public EventCallback<TreeSelectItem[]> OnSelectedItemChanged { get; set; }
        [Parameter] public string Placeholder { get; set; } = "请选择";
        [Parameter] public string CssClass { get; set; } = "";
        [Parameter] public string Style { get; set; } = "";
        /// <summary>
        /// When true, clicking an item that has children commits it instead of opening the next
        /// column.
        /// </summary>
        [Parameter] public bool ParentSelectable { get; set; } = false;
        /// <summary>
        /// When true, every parameter pass reopens the dropdown if it is closed.
        /// </summary>
        [Parameter] public bool AutoExpand { get; set; } = false;
        /// <summary>
        /// Raised after an outside click has put Value and SelectedPath back to the snapshot; it
        /// carries no argument.
        /// </summary>
        [Parameter] public EventCallback OnBlurRestore { get; set; } // 新增：失焦恢复回调

        /// <summary>
        /// Nodes from the root to the current choice; the list index equals the column level.
        /// </summary>
        private List<TreeSelectItem> SelectedPath = new();
        private string DisplayText = "";
        private bool IsOpen = false;

        // 状态管理优化：使用更高效的数据结构
        private List<List<TreeSelectItem>> ActiveMenus = new();
        /// <summary>
        /// Child lists keyed by node Value. An entry is built once and reused until ClearCache
        /// empties the whole dictionary.
        /// </summary>
        private Dictionary<string, List<TreeSelectItem>> _childrenCache = new();
        /// <summary>
        /// Snapshot of Value and SelectedPath that OnClickOutside restores. SaveOriginalState,
        /// UpdateOriginalState and SetOriginalValue write it.
        /// </summary>
        private string _originalValue = "";
        private List<TreeSelectItem> _originalSelectedPath = new();
        /// <summary>
        /// Lets the script call OnClickOutside. It is created on first render and disposed in
        /// Dispose.
        /// </summary>
        private DotNetObjectReference<LazyLoadCascader>? _dotNetRef;
        /// <summary>
        /// Handle returned by registerClickOutside; its dispose function detaches the document
        /// listener.
        /// </summary>
        private IJSObjectReference? _clickOutsideListener;

        /// <summary>
        /// Any navigation in progress is replaced by the path for Value whenever the parent
        /// re-renders this component. The snapshot is then aligned with that path. InitializeMenus
        /// must run before UpdateDisplayText because the text is built from SelectedPath.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            await base.OnParametersSetAsync();
            await InitializeMenus();
            UpdateDisplayText();
            UpdateOriginalState();

            // AutoExpand优化：参数设置时立即展开（快速响应）
            if (AutoExpand && !IsOpen)
            {
                IsOpen = true;
            }
        }

        /// <summary>
        /// The listener is registered only once, after the first render, and its handle is kept for
        /// Dispose.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // 注册点击外部事件处理
                _dotNetRef = DotNetObjectReference.Create(this);
                _clickOutsideListener = await JSRuntime.InvokeAsync<IJSObjectReference>("registerClickOutside", _dotNetRef);
            }
        }

        #region 性能优化的核心方法

        // 优化1：实现真正的懒加载 - 只加载必要的数据
        private Task InitializeMenus()
        {
            // Both lists are emptied first, so an empty Items and empty Value leave no columns and
            // no path.
            ActiveMenus.Clear();
            SelectedPath.Clear();

            // 清理旧的缓存，避免内存泄漏
            ClearCache();

            // 只在有数据时初始化第一级菜单
            if (Items?.Any() == true)
            {
                // The root column is a copy of Items, not the caller's list.
                ActiveMenus.Add([.. Items]);
            }

            // 根据Value构建选中路径（延迟加载，按需构建）
            if (!string.IsNullOrEmpty(Value))
            {
                BuildSelectedPathLazy();
            }

            return Task.CompletedTask;
        }

        // 优化2：按需构建选中路径，支持级数限制
        private void BuildSelectedPathLazy(int? maxLevel = null)
        {
            // Finds the path by depth-first search. If Value is not found, SelectedPath and
            // ActiveMenus keep what InitializeMenus left. Otherwise the root column is reset, and
            // one column is opened per path node except the last. For example, path A>B>C yields
            // columns Items, children of A, and children of B. C's children stay closed.
            if (string.IsNullOrEmpty(Value) || Items?.Any() != true) return;

            var pathNodes = FindItemPath(Items, Value);
            if (pathNodes?.Any() != true) return;

            SelectedPath = pathNodes;

            // 确保级联菜单结构正确 - 参考原组件的BuildExpandRoute方法
            ActiveMenus.Clear();
            ActiveMenus.Add([.. Items]);

            // 如果有级数限制，只构建到指定级数
            if (maxLevel.HasValue)
            {
                // With maxLevel 2 and path A>B>C, maxRequired is 2, so only Items and A's children
                // open. SelectedPath still holds the full three-node path.
                int maxRequired = Math.Min(maxLevel.Value, pathNodes.Count);

                for (int i = 0; i < maxRequired - 1; i++)
                {
                    var children = GetChildrenLazy(pathNodes[i]);
                    if (children?.Any() == true)
                    {
                        ActiveMenus.Add(children);
                    }
                }
            }
            else
            {
                // 按需加载所有级菜单
                for (int i = 0; i < pathNodes.Count - 1; i++)
                {
                    var children = GetChildrenLazy(pathNodes[i]);
                    if (children?.Any() == true)
                    {
                        ActiveMenus.Add(children);
                    }
                }
            }
        }

        // 优化3：懒加载子节点获取
        private List<TreeSelectItem>? GetChildrenLazy(TreeSelectItem item)
        {
            // Returns null when the node has no child list. An empty child list is cached and
            // returned as empty, and callers check Any before use.
            if (item?.Items == null) return null;

            // 如果还没缓存，立即构建并缓存
            if (!_childrenCache.TryGetValue(item.Value, out var cached))
            {
                // The cache holds a copy, so later changes to item.Items are not seen until the
                // cache is cleared.
                cached = [.. item.Items];
                _childrenCache[item.Value] = cached;
            }

            return cached;
        }

        // 优化4：路径查找
        private List<TreeSelectItem>? FindItemPath(IEnumerable<TreeSelectItem> items, string value)
        {
            // Returns the first match in depth-first order as a root-to-match list, or null. For
            // example, a value under A then B gives [A, B, match]. Every node it visits gets its
            // children cached as a side effect.
            if (items == null) return null;

            foreach (var item in items)
            {
                if (item.Value == value)
                {
                    return [item];
                }

                // 检查子节点
                var childPath = GetChildrenLazy(item);
                if (childPath?.Any() == true)
                {
                    var result = FindItemPath(childPath, value);
                    if (result != null)
                    {
                        var path = new List<TreeSelectItem> { item };
                        path.AddRange(result);
                        return path;
                    }
                }
            }

            return null;
        }

        #endregion

        #region 布局优化方法

        // 优化5：简化的选中状态判断
        private bool IsItemSelected(TreeSelectItem item, int level)
        {
            // A level past the end of the path is never selected, so unreached columns have no
            // highlight.
            return SelectedPath.Count > level && SelectedPath[level].Value == item.Value;
        }

        // 优化6：简化的子节点检查
        private bool HasChildren(TreeSelectItem item)
        {
            return item?.Items?.Any() == true;
        }

        // 优化11：简化的位置计算方法
        private int GetLeftOffset(int level)
        {
            if (level == 0) return 0;
            // Each column is 300px wide, plus 1px of spacing.
            return level * 301; // 300px宽度 + 1px间距
        }

        private string GetInitialTopPosition(int level)
        {
            if (level == 0)
            {
                // The root column opens below the field; deeper columns start at the top and are
                // moved later by the script.
                return "100%"; // 第一级显示在下方
            }
            else
            {
                // 后续级别初始位置设为顶部，后续会通过JavaScript动态调整
                return "0px";
            }
        }

        #endregion

        #region UI事件处理

        // 优化18：高效的显示文本更新
        private void UpdateDisplayText()
        {
            if (SelectedPath?.Any() == true)
            {
                // Shows the full path text joined with " > ", not just the last node.
                DisplayText = string.Join(" > ", SelectedPath.Select(x => x.Text));
            }
            else
            {
                // An empty path falls back to Placeholder.
                DisplayText = Placeholder;
            }
        }

        // 优化19：简化的下拉框切换
        private async Task ToggleDropdown()
        {
            // 如果即将打开下拉框，保存当前状态（用于恢复）
            if (!IsOpen)
            {
                // The snapshot is taken only when opening. Closing again with the field does not
                // restore it; only an outside click does.
                SaveOriginalState();
            }

            IsOpen = !IsOpen;

            // 如果打开下拉框且有选中路径，智能定位所有级联菜单
            if (IsOpen && SelectedPath?.Any() == true)
            {
                // 确保下拉框已渲染
                StateHasChanged();
                // StateHasChanged followed by a 30 ms wait gives the columns time to render before
                // the script looks up their ids.
                await Task.Delay(30);
                await PositionDropdownsForSelectedPath();
            }
        }

        // 点击外部方法
        [JSInvokable]
        public async Task OnClickOutside()
        {
            // Called from JavaScript, so the restore is dispatched through InvokeAsync onto the
            // renderer's context.
            if (IsOpen)
            {
                // 在UI线程上执行状态恢复（必须在调用JSInvokable后异步执行）
                await InvokeAsync(async () => {
                    await RestorePreviousState();
                });
            }
        }

        // 恢复到之前的状态
        private async Task RestorePreviousState()
        {
            // 恢复到保存的状态
            Value = _originalValue ?? "";
            // The snapshot is copied again so later edits to SelectedPath cannot alter it. Value
            // is set locally, and the parent hears of the restore only through OnBlurRestore, not
            // ValueChanged.
            SelectedPath = _originalSelectedPath?.ToList() ?? new List<TreeSelectItem>();

            // 通知父组件状态已恢复（关键！）
            if (OnBlurRestore.HasDelegate)
            {
                await OnBlurRestore.InvokeAsync();
            }

            IsOpen = false;
            UpdateDisplayText();
            StateHasChanged();
        }

        // 保存当前状态（用于失焦恢复）
        private void SaveOriginalState()
        {
            _originalValue = Value ?? "";
            // Copies the list so that trimming or adding items to SelectedPath while browsing
            // leaves the snapshot intact.
            _originalSelectedPath = SelectedPath?.ToList() ?? new List<TreeSelectItem>();
        }

        // 更新原始状态（选择完成后）
        private void UpdateOriginalState()
        {
            // Same copy as SaveOriginalState, but used after a parameter pass or a commit, so the
            // committed state becomes the new restore point.
            _originalValue = Value ?? "";
            _originalSelectedPath = SelectedPath?.ToList() ?? new List<TreeSelectItem>();
        }

        // 优化20：完成选择
        private async Task CompleteSelection()
        {
            // With an empty path nothing is committed, and the method only re-renders.
            if (SelectedPath?.Any() == true)
            {
                var lastSelected = SelectedPath.Last();
                Value = lastSelected.Value;
                UpdateDisplayText();

                IsOpen = false;

                // 通知值变化
                if (ValueChanged.HasDelegate)
                    await ValueChanged.InvokeAsync(Value);

                // 通知选中事件
                if (OnSelectedItemChanged.HasDelegate)
                    await OnSelectedItemChanged.InvokeAsync(SelectedPath.ToArray());

                // 选择完成后更新原始状态
                UpdateOriginalState();
            }

            StateHasChanged();
        }

        #region 优化布局实现

        // 优化2：延迟渲染
        private async Task HandleItemClick(TreeSelectItem item, int level)
        {
            // 清除当前级别之后的选择
            SelectedPath = SelectedPath.Take(level).ToList();
            // Keeps the ancestors above the clicked column and replaces the rest. For example,
            // path [A, B, C] with X clicked at level 1 becomes [A, X].
            SelectedPath.Add(item);

            // An item with children opens its column unless ParentSelectable lets it be committed
            // directly.
            if (HasChildren(item) && !ParentSelectable)
            {
                await LoadNextLevel(level, item);
            }
            else
            {
                // 没有子节点或父节点可选，完成选择
                await CompleteSelection();
            }
        }

        // 添加hover事件处理方法
        private async Task HandleItemHover(TreeSelectItem item, int level)
        {
            // 只在hover时展开子菜单，不改变选中状态，不关闭下拉框
            if (HasChildren(item))
            {
                // Hover can open a column for an item other than the highlighted one, because
                // SelectedPath is left as is.
                await LoadNextLevel(level, item);
            }
        }

        // 优化1：简化的级别加载
        private Task LoadNextLevel(int level, TreeSelectItem parentItem)
        {
            // A node with no children leaves the columns unchanged.
            var children = GetChildrenLazy(parentItem);

            if (children?.Any() != true)
            {
                return Task.CompletedTask;
            }

            // 清除当前级别之后的菜单
            int nextLevel = level + 1;
            // Removes columns deeper than the clicked level. For example, 4 columns and level 1
            // give nextLevel 2: columns drop to 2, then the new one makes 3.
            while (ActiveMenus.Count > nextLevel)
            {
                ActiveMenus.RemoveAt(ActiveMenus.Count - 1);
            }

            ActiveMenus.Add(children);

            // 先让新下拉框渲染出来
            StateHasChanged();

            // 等待渲染完成后再进行定位
            _ = Task.Run(async () =>
            {
                // The wait runs off the render path and comes back through InvokeAsync, so the new
                // column is in the DOM before the script positions it.
                await Task.Delay(30);
                await InvokeAsync(() => UpdateDropdownPosition(nextLevel, parentItem));
            });

            return Task.CompletedTask;
        }

        // 参考原组件的DropdownPosition机制
        private async Task UpdateDropdownPosition(int level, TreeSelectItem parentItem)
        {
            // The root column is never repositioned; its top stays at "100%".
            if (level == 0 || parentItem == null) return;

            try
            {

                // 使用新的基于ID的定位机制
                var parentItemId = $"cascader-item-{level - 1}-{parentItem.Value}";
                var dropdownId = $"cascader-dropdown-{level}";
                var leftOffset = GetLeftOffset(level);

                // The parent row id uses level - 1 because the row lives in the column to the left
                // of the one being placed.
                await JSRuntime.InvokeVoidAsync("updateCascaderDropdownPosition",
                    parentItemId,
                    dropdownId,
                    leftOffset);
            }
            catch
            {
                // 静默处理定位错误，不影响功能
            }
        }

        // 为选中路径智能定位所有级联菜单 - 类似原组件的智能机制
        private async Task PositionDropdownsForSelectedPath()
        {
            // With only the root column there is nothing to place beside a parent row.
            if (SelectedPath.Count == 0 || ActiveMenus.Count <= 1) return;

            try
            {
                // 智能定位：为每个级联菜单级别查找对应的父元素并定位
                for (int level = 1; level < ActiveMenus.Count && level <= SelectedPath.Count; level++)
                {
                    // Column level hangs off SelectedPath[level - 1]. Each call is awaited and
                    // followed by a short wait so columns are placed from left to right.
                    int parentIndex = level - 1;

                    if (parentIndex < SelectedPath.Count)
                    {
                        var parentSelectedItem = SelectedPath[parentIndex];
                        var parentItemId = $"cascader-item-{parentIndex}-{parentSelectedItem.Value}";
                        var dropdownId = $"cascader-dropdown-{level}";
                        var leftOffset = GetLeftOffset(level);

                        await JSRuntime.InvokeVoidAsync("updateCascaderDropdownPosition",
                            parentItemId,
                            dropdownId,
                            leftOffset);

                        // DOM更新后再进行下一级菜单的定位
                        await Task.Delay(10);
                    }
                }
            }
            catch
            {
                // 静默处理定位错误，不影响功能
            }
        }

        #endregion
        #endregion

        #region 公共方法

        // 优化16：高效的值展示方法
        public async Task ExpandToValue(string value)
        {
            // An empty value is ignored and leaves the component unchanged. Otherwise the snapshot
            // is saved first, so an outside click returns to the state before this call.
            if (!string.IsNullOrEmpty(value))
            {
                // 保存当前状态用于失焦恢复
                SaveOriginalState();

                Value = value;
                // The full path for the new value is opened. The parent is not notified, because
                // ValueChanged is not invoked here.
                BuildSelectedPathLazy(); // 构建完整路径
                IsOpen = true;

                // 确保下拉框已渲染，然后使用智能定位
                StateHasChanged();
                await Task.Delay(30);
                await PositionDropdownsForSelectedPath();
            }
        }

        public async Task ExpandToLevel(string value, int maxLevel)
        {
            // Behaves like ExpandToValue but opens columns only up to maxLevel, as described in
            // BuildSelectedPathLazy.
            if (!string.IsNullOrEmpty(value))
            {
                // 保存当前状态用于失焦恢复
                SaveOriginalState();

                Value = value;
                BuildSelectedPathLazy(maxLevel); // 只构建到指定级数
                IsOpen = true;

                // 确保下拉框已渲染，然后使用智能定位
                StateHasChanged();
                await Task.Delay(30);
                await PositionDropdownsForSelectedPath();
            }
        }

        // 性能优化方法：设置原始值用于失焦恢复
        public Task SetOriginalValue(string originalValue)
        {
            // Replaces the restore point without touching Value or the open columns. An unknown or
            // empty value gives an empty restore path.
            _originalValue = originalValue ?? "";

            // 预计算原始状态的路径（用于快速恢复）
            if (!string.IsNullOrEmpty(originalValue))
            {
                var originalPath = FindItemPath(Items, originalValue);
                _originalSelectedPath = originalPath?.ToList() ?? new List<TreeSelectItem>();
            }
            else
            {
                _originalSelectedPath = new List<TreeSelectItem>();
            }

            return Task.CompletedTask;
        }

        #endregion

        #region 内存优化

        // 优化21：内存管理
        public void Dispose()
        {
            // Clears cached and visible state, tells the script to detach its document listener,
            // releases the JavaScript handle without awaiting it, and then disposes the .NET
            // reference.
            _childrenCache?.Clear();
            ActiveMenus?.Clear();
            SelectedPath?.Clear();

            // 移除点击外部监听并释放 .NET 对象引用
            _ = _clickOutsideListener?.InvokeVoidAsync("dispose");
            _ = _clickOutsideListener?.DisposeAsync();
            _dotNetRef?.Dispose();
        }

        // 定期清理缓存的方法
        private void ClearCache()
        {
            // The cache is cleared only after it grows past 100 entries. Because InitializeMenus
            // calls this on every parameter pass, smaller caches survive across passes.
            if (_childrenCache.Count > 100) // 限制缓存大小
            {
                _childrenCache.Clear();
            }
        }
        #endregion
    }
}
