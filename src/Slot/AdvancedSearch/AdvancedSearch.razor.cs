/*
 * Drives an advanced-search panel that edits a tree of filter nodes. Each list in the tree holds
 * conditions and nested groups, and every node but the last carries the logical operator that
 * links it to its next sibling. Add, copy, remove and toggle actions find the affected list by
 * walking the tree from the root, then rewrite that list's operators so the siblings share one
 * operator and the last node holds null. Each of these edits ends in NotifyQueryRootChanged, which
 * rerenders and hands the root to the parent; search, clear and import pass the same root to
 * OnSearch. Export and import move the tree through polymorphic JSON with a "$type" discriminator,
 * using browser-side helpers for download, file picking and confirmation.
 */
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Models;
using Dorrinor.Models;
using MudBlazor;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.IO.Compression;
using Dorrinor.FormSetLib.Base;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using System.Data;
namespace Dorrinor.FormSetLib.Slot.AdvancedSearch
{
    public partial class AdvancedSearch : Base.Base
    {
        #region 注入服务
        [Inject]
        private ILogger<AdvancedSearch> inj_Logger { get; set; }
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
        #endregion

        #region 参数

        /// <summary>
        /// 查询条件根容器（树形结构）
        /// </summary>
        [Parameter] public QueryStructureRoot QueryRoot { get; set; }

        /// <summary>
        /// 查询条件变更事件
        /// </summary>
        [Parameter] public EventCallback<QueryStructureRoot> OnQueryRootChanged { get; set; }

        /// <summary>
        /// 执行查询事件
        /// </summary>
        [Parameter] public EventCallback<object> OnSearch { get; set; }

        /// <summary>
        /// 已弃用：级联选择器字典数据，请使用 TreeSelectItemDict
        /// </summary>
        [Parameter]
        [Obsolete("CascaderItemDict 已弃用，请改用 TreeSelectItemDict。")]
        public Dictionary<string, form_question> CascaderItemDict
        {
            // The getter returns the same dictionary instance as TreeSelectItemDict, so changes
            // made through either name are shared.
            get => TreeSelectItemDict;
            set
            {
                // A null assignment is ignored, which leaves the current TreeSelectItemDict (an
                // empty dictionary by default) in place instead of setting it to null.
                if (value != null)
                {
                    TreeSelectItemDict = value;
                }
            }
        }

        /// <summary>
        /// 是否显示模板保存/管理按钮
        /// </summary>
        [Parameter]
        public bool ShowTemplateButtons { get; set; } = false;

        /// <summary>
        /// 保存模板事件回调，参数为当前查询条件
        /// </summary>
        [Parameter]
        public EventCallback<QueryStructureRoot> OnSaveTemplate { get; set; }

        /// <summary>
        /// 打开模板管理事件回调
        /// </summary>
        [Parameter]
        public EventCallback OnTemplateManage { get; set; }
        /// <summary>
        /// 是否启用字段选择器弹窗模式（FieldSelectorDialog）
        /// </summary>
        [Parameter]
        public bool UseDialogFieldSelector { get; set; } = false;
        /// <summary>
        /// 树形选择项
        /// </summary>
        [Parameter]
        public List<TreeSelectItem> TreeSelectItems { get; set; } = new List<TreeSelectItem>();
        /// <summary>
        /// 已弃用：级联选择项，请使用 TreeSelectItems
        /// </summary>
        [Parameter]
        [Obsolete("CascaderItems 已弃用，请改用 TreeSelectItems。")]
        public List<CascaderItem> CascaderItems
        {
            // Builds a fresh CascaderItem tree on every read, so edits to the returned list or its
            // items do not reach TreeSelectItems.
            get => TreeSelectItems.Select(ConvertToCascaderItem).ToList();
            set
            {
                // A null value leaves TreeSelectItems untouched.
                if (value == null)
                {
                    return;
                }

                // Each item is rebuilt recursively into a new TreeSelectItem tree, and the
                // incoming objects are not stored.
                TreeSelectItems = value.Select(ConvertToTreeSelectItem).ToList();
            }
        }

        /// <summary>
        /// 树形选字典数据
        /// </summary>
        [Parameter] public Dictionary<string, form_question> TreeSelectItemDict { get; set; } = new Dictionary<string, form_question>();
        /// <summary>
        /// 是否显示操作按钮组
        /// </summary>
        [Parameter]
        public bool IsShowActionsBtn { get; set; } = true;
        /// <summary>
        /// 是否允许保存模板
        /// </summary>
        [Parameter]
        public bool CanSaveTemplate { get; set; } = true;

        /// <summary>
        /// 内部使用的查询条件
        /// </summary>
        private QueryStructureRoot queryRoot => QueryRoot ??= new QueryStructureRoot();

        #endregion

        /// <summary>
        /// Adds nothing beyond the base class initialization.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();
        }

        /// <summary>
        /// 将树形选择项转换为级联选择项
        /// </summary>
        private static CascaderItem ConvertToCascaderItem(TreeSelectItem item)
        {
            // Only Value and Text are copied. Recursion through Items rebuilds the whole subtree
            // depth first, so a root with two leaf children yields three new CascaderItem objects.
            CascaderItem cascaderItem = new CascaderItem(item.Value, item.Text);
            foreach (TreeSelectItem child in item.Items)
            {
                cascaderItem.AddItem(ConvertToCascaderItem(child));
            }

            return cascaderItem;
        }

        /// <summary>
        /// 将旧级联选择项转换为树形选择项
        /// </summary>
        private static TreeSelectItem ConvertToTreeSelectItem(TreeSelectItem item)
        {
            // Uses the same recursive rebuild as ConvertToCascaderItem, producing new
            // TreeSelectItem objects that share only Value and Text with the source.
            TreeSelectItem treeSelectItem = new TreeSelectItem(item.Value, item.Text);
            foreach (TreeSelectItem child in item.Items)
            {
                treeSelectItem.AddItem(ConvertToTreeSelectItem(child));
            }

            return treeSelectItem;
        }

        /// <summary>
        /// 切换逻辑运算符
        /// </summary>
        /// <param name="node">发生变化的节点</param>
        private void ToggleLogicalOperator(FilterNode node)
        {
            // 如果当前节点是最后一个节点，则无需同步
            if (node.NextLogicalOperator == null) return;

            // 找到节点所在的父列表
            List<FilterNode> parentList = GetParentList(node);
            // If the node is not found anywhere under the root, nothing is toggled and no change
            // notification is sent.
            if (parentList == null) return;

            // 切换运算符并同步到父列表中的所有节点
            LogicalOperator newOperator = node.NextLogicalOperator == LogicalOperator.AND ? LogicalOperator.OR : LogicalOperator.AND;
            // The new operator goes on every sibling except the last, which keeps null. For
            // example, toggling B in [A AND, B AND, C null] gives [A OR, B OR, C null], so each
            // list keeps one shared operator.
            for (int i = 0; i < parentList.Count - 1; i++)
            {
                parentList[i].NextLogicalOperator = newOperator;
            }

            // 通知根容器变更
            NotifyQueryRootChanged();
        }

        /// <summary>
        /// 获取节点的父列表
        /// </summary>
        private List<FilterNode> GetParentList(FilterNode node)
        {
            // 检查是否在根列表中
            if (queryRoot.Filters.Contains(node))
            {
                // Root-level nodes are matched here first. FindParentListRecursive would also find
                // them, because it checks the list it is given before it descends.
                return queryRoot.Filters;
            }

            // 在子组中递归查找
            return FindParentListRecursive(queryRoot.Filters, node);
        }

        /// <summary>
        /// 递归查找父列表
        /// </summary>
        private List<FilterNode> FindParentListRecursive(List<FilterNode> list, FilterNode targetNode)
        {
            // 先检查当前列表
            if (list.Contains(targetNode))
            {
                // Contains compares with Equals, which is reference identity unless FilterNode
                // overrides it.
                return list;
            }

            // 遍历列表中的每个节点
            foreach (var node in list)
            {
                // Only FilterGroup nodes have children, so conditions are skipped. The search is
                // depth first and returns the first list that contains the target.
                if (node is FilterGroup group)
                {
                    // 递归检查子组
                    var result = FindParentListRecursive(group.Filters, targetNode);
                    if (result != null)
                    {
                        return result;
                    }
                }
            }

            // Null means the node is not in this subtree; ToggleLogicalOperator treats it as
            // nothing to do.
            return null;
        }

        /// <summary>
        /// 添加条件节点
        /// </summary>
        private void AddCondition()
        {
            // 确定当前列表的逻辑运算符
            LogicalOperator? groupOperator = DetermineGroupLogicalOperator(queryRoot.Filters);

            // 设置前一个节点的下一层逻辑运算符
            if (queryRoot.Filters.Count > 0)
            {
                // Before the append, the current last node gets the list's shared operator,
                // because it is about to gain a following sibling. With an empty list this step is
                // skipped and the new node becomes the only one. The appended node is last, so its
                // null operator keeps the invariant without a full UpdateNextLogicalOperators
                // pass.
                FilterNode lastNode = queryRoot.Filters[queryRoot.Filters.Count - 1];
                lastNode.NextLogicalOperator = groupOperator;
            }

            // 添加新条件
            queryRoot.Filters.Add(new Condition
            {
                IsEnabled = true,
                FieldName = "请选择字段",
                Operator = "="
                // NextLogicalOperator 保持为 null
            });

            NotifyQueryRootChanged();
        }

        /// <summary>
        /// 添加组节点
        /// </summary>
        private void AddGroup()
        {
            // 确定当前列表的逻辑运算符
            LogicalOperator? groupOperator = DetermineGroupLogicalOperator(queryRoot.Filters);

            // 设置前一个节点的下一层逻辑运算符
            if (queryRoot.Filters.Count > 0)
            {
                FilterNode lastNode = queryRoot.Filters[queryRoot.Filters.Count - 1];
                lastNode.NextLogicalOperator = groupOperator;
            }

            // A new group starts with one placeholder condition, so it is never created empty. Its
            // own NextLogicalOperator stays null because it is appended last.
            var newGroup = new FilterGroup
            {
                IsEnabled = true,
                NextLogicalOperator = null, // 初始为空
                Filters = new List<FilterNode>()
            };
            newGroup.Filters.Add(new Condition
            {
                IsEnabled = true,
                FieldName = "请选择字段",
                Operator = "="
                // NextLogicalOperator 保持为 null
            });
            // Appends at root level only; nested groups go through AddGroupToGroup.
            queryRoot.Filters.Add(newGroup);

            NotifyQueryRootChanged();
        }

        /// <summary>
        /// 在组内添加条件
        /// </summary>
        private void AddConditionToGroup(FilterGroup group)
        {
            // 确定组内列表的逻辑运算符
            LogicalOperator? groupOperator = DetermineGroupLogicalOperator(group.Filters);

            // 设置前一个节点的下一层逻辑运算符
            if (group.Filters.Count > 0)
            {
                // Applies the same append rule as AddCondition inside the given group: the group's
                // shared operator is read before the add and written onto its current last child.
                FilterNode lastNode = group.Filters[group.Filters.Count - 1];
                lastNode.NextLogicalOperator = groupOperator;
            }

            group.Filters.Add(new Condition
            {
                IsEnabled = true,
                FieldName = "请选择字段",
                Operator = "="
                // NextLogicalOperator 保持为 null
            });

            NotifyQueryRootChanged();
        }

        /// <summary>
        /// 在组内添加组
        /// </summary>
        private void AddGroupToGroup(FilterGroup group)
        {
            // 确定组内列表的逻辑运算符
            LogicalOperator? groupOperator = DetermineGroupLogicalOperator(group.Filters);

            // 设置前一个节点的下一层逻辑运算符
            if (group.Filters.Count > 0)
            {
                FilterNode lastNode = group.Filters[group.Filters.Count - 1];
                lastNode.NextLogicalOperator = groupOperator;
            }

            // Mirrors AddGroup but nests the new group inside the given one, so the tree can be
            // built to any depth.
            var newGroup = new FilterGroup
            {
                IsEnabled = true,
                NextLogicalOperator = null, // 初始为空
                Filters = new List<FilterNode>()
            };
            newGroup.Filters.Add(new Condition
            {
                IsEnabled = true,
                FieldName = "请选择字段",
                Operator = "="
                // NextLogicalOperator 保持为 null
            });
            // The new group is the last child of the given group, so its null operator already
            // fits the invariant.
            group.Filters.Add(newGroup);

            NotifyQueryRootChanged();
        }

        /// <summary>
        /// 删除条件或组
        /// </summary>
        private void RemoveFilter(FilterNode node)
        {
            // The search starts at the root, so the node can be at any depth. If the node is not
            // found, the tree is unchanged but a change notification is still sent.
            RemoveNodeFromList(queryRoot.Filters, node);
            NotifyQueryRootChanged();
        }

        /// <summary>
        /// 复制条件或组
        /// </summary>
        private void CopyFilter(FilterNode node)
        {
            // Like RemoveFilter, this starts at the root and notifies even when the node is not
            // found.
            CopyNodeToSameLevel(queryRoot.Filters, node);
            NotifyQueryRootChanged();
        }

        /// <summary>
        /// 从列表中移除节点（递归，考虑嵌套组）
        /// </summary>
        private bool RemoveNodeFromList(List<FilterNode> nodes, FilterNode nodeToRemove)
        {
            // The list that directly holds the node is handled here, and only that list's
            // operators are rewritten after the removal.
            if (nodes.Contains(nodeToRemove))
            {
                int index = nodes.IndexOf(nodeToRemove);
                // After RemoveAt, a node that was second to last may now be last, so
                // UpdateNextLogicalOperators resets it to null. For example, removing C from [A
                // OR, B OR, C null] leaves [A OR, B null].
                nodes.RemoveAt(index);

                // 更新剩余节点的 NextLogicalOperator
                UpdateNextLogicalOperators(nodes);

                return true;
            }

            foreach (var node in nodes)
            {
                // Returns at the first group whose subtree contained the node, so at most one
                // occurrence is removed.
                if (node is FilterGroup group && RemoveNodeFromList(group.Filters, nodeToRemove))
                {
                    UpdateNextLogicalOperators(group.Filters);
                    return true;
                }
            }

            // False tells the caller that this subtree did not contain the node.
            return false;
        }

        /// <summary>
        /// 更新节点的 NextLogicalOperator
        /// </summary>
        private void UpdateNextLogicalOperators(List<FilterNode> nodes)
        {
            // The shared operator is read before the rewrite, so the list keeps the operator its
            // first non-last node already had, or AND if there is none.
            LogicalOperator? groupOperator = DetermineGroupLogicalOperator(nodes);
            for (int i = 0; i < nodes.Count; i++)
            {
                // Enforces the rule that only the last node has no operator; an empty list skips
                // the loop entirely.
                if (i < nodes.Count - 1)
                {
                    // 非最后一个节点
                    nodes[i].NextLogicalOperator = groupOperator;
                }
                else
                {
                    // 最后一个节点
                    nodes[i].NextLogicalOperator = null;
                }
            }
        }

        /// <summary>
        /// 复制节点到同级（递归，考虑嵌套组）
        /// </summary>
        private void CopyNodeToSameLevel(List<FilterNode> nodes, FilterNode nodeToCopy)
        {
            if (nodes.Contains(nodeToCopy))
            {
                int index = nodes.IndexOf(nodeToCopy);
                // The copy is inserted right after the original, and its operator is set by the
                // list rewrite. For example, copying B in [A AND, B null] first gives [A AND, B
                // null, B' null], which the rewrite turns into [A AND, B AND, B' null].
                FilterNode copiedNode = DeepCopyNode(nodeToCopy);
                nodes.Insert(index + 1, copiedNode);

                // 更新所有节点的 NextLogicalOperator
                UpdateNextLogicalOperators(nodes);

                return;
            }

            // The recursive call reports no result, so the loop keeps visiting the remaining
            // groups after a nested copy. Each list that contains the node gets its own copy.
            foreach (var node in nodes)
            {
                if (node is FilterGroup group)
                {
                    CopyNodeToSameLevel(group.Filters, nodeToCopy);
                }
            }
        }

        /// <summary>
        /// 深度复制节点（包括子节点）
        /// </summary>
        private FilterNode DeepCopyNode(FilterNode node)
        {
            // Options gets a list of its own, so edits to the copy's options do not touch the
            // original. Value is assigned directly, so it would be shared if it is a reference
            // type.
            if (node is Condition condition)
            {
                return new Condition
                {
                    FieldId = condition.FieldId,
                    FieldName = condition.FieldName,
                    FieldType = condition.FieldType,
                    Operator = condition.Operator,
                    Value = condition.Value,
                    IsEnabled = condition.IsEnabled,
                    Options = new List<string>(condition.Options ?? new List<string>()),
                    NextLogicalOperator = null
                };
            }
            else if (node is FilterGroup group)
            {
                // Children are copied recursively and their operators normalized. The copy's own
                // operator stays null until the list that receives it is updated.
                var newGroup = new FilterGroup
                {
                    IsEnabled = group.IsEnabled,
                    NextLogicalOperator = null
                };
                foreach (var child in group.Filters)
                {
                    newGroup.Filters.Add(DeepCopyNode(child));
                }
                UpdateNextLogicalOperators(newGroup.Filters);
                return newGroup;
            }

            // A FilterNode subtype other than Condition or FilterGroup cannot be copied and raises
            // this exception, which CopyFilter does not catch.
            throw new InvalidOperationException("不支持的筛选节点类型。");
        }

        /// <summary>
        /// 处理搜索事件
        /// </summary>
        private async Task HandleSearch()
        {
            // Passes the live root object rather than a copy, so the handler sees any later edits.
            if (OnSearch.HasDelegate)
            {
                await OnSearch.InvokeAsync(queryRoot);
            }
        }

        /// <summary>
        /// 处理清空事件
        /// </summary>
        private async Task HandleClear()
        {
            // Replaces the bound parameter with a new empty root. The queryRoot accessor then
            // returns this instance, and the parent learns of it only through OnQueryRootChanged.
            QueryRoot = new QueryStructureRoot();
            NotifyQueryRootChanged();

            // Runs the search with the empty root so the results are refreshed at once.
            if (OnSearch.HasDelegate)
            {
                await OnSearch.InvokeAsync(queryRoot);
            }
        }

        /// <summary>
        /// 通知查询根容器变更
        /// </summary>
        private async void NotifyQueryRootChanged()
        {
            // Because this method is async void, the edit methods call it without awaiting. They
            // return before the parent callback finishes, and any exception from that callback
            // does not reach them.
            StateHasChanged();
            if (OnQueryRootChanged.HasDelegate)
            {
                await OnQueryRootChanged.InvokeAsync(queryRoot);
            }
        }

        /// <summary>
        /// 为组确定前一个节点的 NextLogicalOperator
        /// 如果组内有节点，使用第一个节点的运算符
        /// 如果组为空，使用 AND 作为默认值
        /// </summary>
        private LogicalOperator? DetermineGroupLogicalOperator(List<FilterNode> nodes)
        {
            // 如果组为空，返回 AND 作为默认值
            if (nodes.Count == 0)
            {
                // An empty list defaults to AND, and that is the operator the first sibling link
                // will use.
                return LogicalOperator.AND;
            }

            // 检查组内所有节点的 NextLogicalOperator
            for (int i = 0; i < nodes.Count - 1; i++)
            {
                // Only non-last nodes are inspected, because the last node holds null by the
                // invariant. For example, [A null, B OR, C null] yields OR from B.
                if (nodes[i].NextLogicalOperator != null)
                {
                    // 找到第一个非空的运算符，返回它
                    return nodes[i].NextLogicalOperator;
                }
            }

            // 如果所有节点的 NextLogicalOperator 都为空，返回 AND 作为默认值
            return LogicalOperator.AND;
        }

        /// <summary>
        /// 处理导出事件
        /// </summary>
        private async Task HandleExport()
        {
            // Export and import use the same resolver and camel-case policy, so the "$type"
            // discriminator and property names written here can be read back by
            // HandleFileSelected.
            try
            {
                // 配置JSON序列化选项，支持多态序列化
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    TypeInfoResolver = new DefaultJsonTypeInfoResolver
                    {
                        Modifiers = { PolymorphicTypeResolver }
                    }
                };

                // 序列化查询条件
                var json = JsonSerializer.Serialize(queryRoot, options);

                // 生成文件名（包含日期）
                var fileName = $"advanced_search_{DateTime.Now:yy_MM_dd}.json";

                // 将JSON字符串转换为Base64
                var jsonBytes = System.Text.Encoding.UTF8.GetBytes(json);
                // Base64 carries the UTF-8 bytes through JS interop as a string to the page's
                // downloadFileFromBase64 function. The file name uses a two-digit year, month and
                // day.
                var base64Json = Convert.ToBase64String(jsonBytes);

                // 调用JavaScript方法下载文件
                await inj_jsRuntime.InvokeVoidAsync("downloadFileFromBase64", fileName, base64Json, "application/json");

                // 显示成功消息
                inj_snackbar.Add("查询条件已成功导出", Severity.Success);
            }
            catch (Exception ex)
            {
                // A failure in serialization or interop is shown to the user and logged instead of
                // being propagated.
                inj_snackbar.Add($"导出失败: {ex.Message}", Severity.Error);
                inj_Logger.LogError(ex, "导出查询条件时发生错误");
            }
        }

        /// <summary>
        /// 处理导入事件
        /// </summary>
        private async Task HandleImport()
        {
            // This only asks the helper module to trigger the input with id importFile; reading
            // the chosen file happens in the file-change handler.
            try
            {
                // 触发文件输入
                var module = await GetDorrinorFormHelpersModuleAsync();
                await module.InvokeVoidAsync("triggerFileInput", "importFile");
            }
            catch (Exception ex)
            {
                inj_snackbar.Add($"启动导入失败: {ex.Message}", Severity.Error);
                inj_Logger.LogError(ex, "启动文件选择器时发生错误");
            }
        }

        /// <summary>
        /// 处理文件选择
        /// </summary>
        private async Task HandleFileSelected(InputFileChangeEventArgs e)
        {
            try
            {
                // A missing file is reported as a warning and nothing else happens.
                if (e.File == null)
                {
                    inj_snackbar.Add("未选择任何文件", Severity.Warning);
                    return;
                }

                // 检查文件大小（限制1MB以内）
                if (e.File.Size > 1024 * 1024)
                {
                    // Files over 1,048,576 bytes (1024 × 1024) are refused up front. The same
                    // number is passed as OpenReadStream's limit, which throws if a stream goes
                    // past it.
                    inj_snackbar.Add("文件过大，请选择小于1MB的文件", Severity.Warning);
                    return;
                }

                // 读取文件内容
                using (var reader = new StreamReader(e.File.OpenReadStream(1024 * 1024)))
                {
                    // The whole file is read as text. StreamReader uses UTF-8 unless a byte order
                    // mark indicates another encoding.
                    var json = await reader.ReadToEndAsync();

                    try
                    {
                        // 配置JSON反序列化选项，支持多态反序列化
                        var options = new JsonSerializerOptions
                        {
                            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                            TypeInfoResolver = new DefaultJsonTypeInfoResolver
                            {
                                Modifiers = { PolymorphicTypeResolver }
                            }
                        };

                        // 反序列化查询条件
                        var importedRoot = JsonSerializer.Deserialize<QueryStructureRoot>(json, options);

                        // A root whose Filters deserialized as null counts as invalid. An empty
                        // Filters list passes the check and, once confirmed, clears the current
                        // conditions.
                        if (importedRoot != null && importedRoot.Filters != null)
                        {
                            // 确认导入操作
                            bool confirmed = await inj_jsRuntime.InvokeAsync<bool>("confirm", "导入将覆盖当前的所有查询条件，确定要继续吗？");

                            // If the browser confirm dialog is declined, everything stays
                            // unchanged and no message is shown.
                            if (confirmed)
                            {
                                // 清空当前条件并导入新条件
                                queryRoot.Filters.Clear();
                                // The existing root is cleared and refilled in place rather than
                                // replaced, so the parent keeps the same object reference.
                                // Imported nodes keep the operators read from the file.
                                foreach (var filter in importedRoot.Filters)
                                {
                                    queryRoot.Filters.Add(filter);
                                }

                                NotifyQueryRootChanged();
                                inj_snackbar.Add("查询条件已成功导入", Severity.Success);

                                // 自动执行搜索
                                if (OnSearch.HasDelegate)
                                {
                                    // The search runs automatically after a confirmed import.
                                    await OnSearch.InvokeAsync(queryRoot);
                                }
                            }
                        }
                        else
                        {
                            inj_snackbar.Add("导入的文件格式无效：缺少查询结构", Severity.Error);
                        }
                    }
                    catch (JsonException ex)
                    {
                        // 捕获更具体的JSON解析异常，提供更详细的错误信息
                        inj_snackbar.Add($"导入失败：文件格式错误或与当前查询结构不兼容。\n错误详情：{ex.Message}",
                            Severity.Error);
                        // JsonException covers malformed JSON and shape mismatches. Both inner
                        // catches keep errors from the outer handler, which therefore only sees
                        // failures from opening or reading the file.
                        inj_Logger.LogError(ex, "反序列化查询条件时发生错误");

                    }
                    catch (Exception ex)
                    {
                        // 捕获其他可能的异常
                        inj_snackbar.Add($"处理导入文件时发生意外错误：{ex.Message}", Severity.Error);
                        inj_Logger.LogError(ex, "处理导入文件时发生意外错误");
                    }
                }
            }
            catch (Exception ex)
            {
                inj_snackbar.Add($"读取文件失败：{ex.Message}", Severity.Error);
                inj_Logger.LogError(ex, "读取导入文件时发生错误");
            }
        }

        /// <summary>
        /// 多态类型解析器，用于处理抽象类型的序列化和反序列化
        /// </summary>
        private static void PolymorphicTypeResolver(JsonTypeInfo jsonTypeInfo)
        {
            // 支持FilterNode的多态序列化和反序列化
            if (jsonTypeInfo.Type == typeof(FilterNode))
            {
                // Applies only to values typed as FilterNode. Each Condition or FilterGroup is
                // written with "$type" set to "condition" or "group", and that property selects
                // the type on read. Serializing any other subtype fails, and unknown "$type"
                // values are not rejected at the discriminator step.
                jsonTypeInfo.PolymorphismOptions = new JsonPolymorphismOptions
                {
                    TypeDiscriminatorPropertyName = "$type",
                    IgnoreUnrecognizedTypeDiscriminators = true,
                    UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FailSerialization,
                    DerivedTypes =
                    {
                        new JsonDerivedType(typeof(Condition), "condition"),
                        new JsonDerivedType(typeof(FilterGroup), "group")
                    }
                };
            }
        }

        /// <summary>
        /// Passes the live root to the parent for saving; without a handler nothing happens.
        /// </summary>
        private async Task HandleSaveTemplate()
        {
            if (OnSaveTemplate.HasDelegate)
                await OnSaveTemplate.InvokeAsync(queryRoot);
        }

        /// <summary>
        /// Forwards the request only when a handler is bound.
        /// </summary>
        private async Task HandleTemplateManage()
        {
            if (OnTemplateManage.HasDelegate)
                await OnTemplateManage.InvokeAsync();
        }
        /* Lifecycle methods section - Started */
        /// <summary>
        /// 页面释放时调用的异步方法
        /// </summary>
        protected override async Task OnPageDisposedAsync()
        {
            // Does no cleanup of its own and leaves disposal to the base class.
            await base.OnPageDisposedAsync();
        }
        /* Lifecycle methods section - Ended */
    }
}
