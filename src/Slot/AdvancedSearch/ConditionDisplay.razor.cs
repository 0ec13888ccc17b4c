/*
 * Renders and edits one filter condition as a Blazor component built in code: copy and remove
 * buttons, an enabled checkbox, a field picker, an operator dropdown and a type-specific value
 * editor. All edits mutate the bound Condition in place and then raise OnChange so the parent can
 * react. The field is chosen either through a modal dialog or through an inline cascader that is
 * always rendered but only shown while editing; the inline path snapshots the condition first so
 * that losing focus can undo the choice. A set of per-type edit variables mirrors Condition.Value:
 * UpdateValueVariables fills them from the model, the editors bind to them, and
 * OnValueEditComplete writes them back. Choosing a new field or operator always clears the value
 * and re-derives those variables.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Models;
using Dorrinor.Models;

namespace Dorrinor.FormSetLib.Slot.AdvancedSearch
{
    /// <summary>
    /// Base.Base is the parent component class; rendering is done by the BuildRenderTree override
    /// below rather than by markup.
    /// </summary>
    public class ConditionDisplay : Base.Base
    {
        /// <summary>
        /// Must be non-null before initialization, because OnInitialized and every render read and
        /// write its members directly. The component changes this object in place rather than
        /// copying it.
        /// </summary>
        [Parameter]
        public Condition Condition { get; set; }

        /// <summary>
        /// Raised after the field, operator, value or enabled flag changes. Some call sites pass
        /// the condition as the argument and others pass nothing.
        /// </summary>
        [Parameter]
        public EventCallback OnChange { get; set; }

        /// <summary>
        /// Invoked with the condition when the remove button is clicked.
        /// </summary>
        [Parameter]
        public EventCallback<FilterNode> OnRemove { get; set; }

        /// <summary>
        /// Invoked with the condition when the copy button is clicked.
        /// </summary>
        [Parameter]
        public EventCallback<FilterNode> OnCopy { get; set; }

        /// <summary>
        /// Invoked with the condition by ToggleLogicalOperator, and only when a handler is
        /// attached.
        /// </summary>
        [Parameter]
        public EventCallback<FilterNode> OnLogicalOperatorToggle { get; set; }

        // Cascading parameters from parent components
        [CascadingParameter(Name = "TreeSelectItems")]
        public List<TreeSelectItem> TreeSelectItems { get; set; }

        /// <summary>
        /// Maps a field id, the value stored in Condition.FieldId, to its form_question. It
        /// supplies the breadcrumb text, the data type that picks the operator list, and the select
        /// options.
        /// </summary>
        [CascadingParameter(Name = "TreeSelectItemDict")]
        public Dictionary<string, form_question> TreeSelectItemDict { get; set; }

        /// <summary>
        /// When true, StartEditingField opens FieldSelectorDialog instead of showing the inline
        /// cascader.
        /// </summary>
        [CascadingParameter(Name = "UseDialogFieldSelector")]
        public bool UseDialogFieldSelector { get; set; }

        [Inject]
        private ILogger<ConditionDisplay> Logger { get; set; }

        [Inject]
        private ILoggerFactory loggerFactory { get; set; }

        [Inject]
        private IJSRuntime jsRuntime { get; set; }

        [Inject]
        private ISnackbar snackbar { get; set; }

        [Inject]
        private IDialogService dialogService { get; set; }

        [Inject]
        private IStaticDataService staticDataService { get; set; }

        [Inject]
        private IConfiguration configuration { get; set; }

        [Inject]
        private IDbContextFactory<CubeDbContext> ContextFactory { get; set; }

        // 控制编辑状态：属性显示为下拉菜单，值显示为文本框
        private bool isEditingOperator = true;
        /// <summary>
        /// Starts true, so a new condition shows its value editor at once. OnValueEditComplete
        /// clears it and a click on the value area sets it again through StartEditingValue.
        /// </summary>
        private bool isEditingValue = true;
        // 多选包含过滤器使用的值
        private IEnumerable<string> valueMultiOptions = new List<string>();

        // 字段选择相关
        private bool isEditingField = false;

        // 级联选择器样式（参考ConditionGroupDisplay）
        private string CascaderStyle => $"width: 300px; padding: 2px; display: {(isEditingField ? "block" : "none")}";
        /// <summary>
        /// The cascader and the breadcrumb are both always in the render tree and these two styles
        /// show exactly one of them. Keeping the cascader rendered keeps lazyLoadCascaderRef valid
        /// while it is hidden.
        /// </summary>
        private string FieldDisplayStyle => $"display: {(isEditingField ? "none" : "block")}";

        // 保存原始条件状态的字段，用于点击其他地方时恢复
        private string _originalFieldId;
        private string _originalFieldName;
        private string _originalFieldType;
        private string _originalOperator;
        private object _originalValue;
        /// <summary>
        /// ToList makes a separate list, so changes to Condition.Options while the cascader is open
        /// do not alter the snapshot that RestoreOriginalConditionState puts back.
        /// </summary>
        private List<string> _originalOptions;
        /// <summary>
        /// Passed to the cascader as AutoExpand. It is true from the moment field editing starts
        /// until the delayed expansion in StartEditingField has run.
        /// </summary>
        private bool shouldAutoExpand = false; // 控制是否需要自动展开

        // LazyLoadCascader组件引用
        private LazyLoadCascader lazyLoadCascaderRef;

        // 多选下拉组件引用
        private MudSelect<string> multiSelectRef;

        // 用于每个类型的编辑变量
        private string valueText;
        /// <summary>
        /// The editors bind to these nullable fields, not to Condition.Value. Null means "no
        /// value", and OnValueEditComplete will not overwrite the model with a null.
        /// </summary>
        private decimal? valueDecimal;
        private DateTime? valueDateTime;
        private bool? valueBool;
        private string valueSelectedOption;
        private List<string> selectOptions;  // 用于存储当前问题的选项

        // 级联选择器当前值
        private string _cascaderValue;
        /// <summary>
        /// Two-way bound to the cascader's Value and ValueChanged parameters. It holds a field id,
        /// not a multi-level path.
        /// </summary>
        private string cascaderValue
        {
            get => _cascaderValue;
            set => _cascaderValue = value;
        }

        /// <summary>
        /// Runs once. An empty or null operator is normalised to "=" so that the operator dropdown
        /// and GetOperatorOptions always have a concrete operator to match.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();

            if (string.IsNullOrEmpty(Condition.Operator))
            {
                Condition.Operator = "=";
            }

            // 初始化编辑变量
            UpdateValueVariables();
        }

        /// <summary>
        /// Runs on every parameter update, so the edit variables are re-derived from
        /// Condition.Value whenever the parent re-renders this component.
        /// </summary>
        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            UpdateValueVariables();
        }

        /// <summary>
        /// The callback is started without being awaited, so this method returns before the
        /// parent's handler finishes.
        /// </summary>
        private void ToggleLogicalOperator()
        {
            if (OnLogicalOperatorToggle.HasDelegate)
            {
                OnLogicalOperatorToggle.InvokeAsync(Condition);
            }
        }

        /// <summary>
        /// Builds the breadcrumb for a field as up to four parts: form set, form, card and
        /// "[data_type] display_name". Missing names are dropped and only the final part is
        /// flagged. For example, with form set "A", no form, card "C" and a 文本 field "Name", the
        /// result is ("A", false), ("C", false), ("[文本] Name", true).
        /// </summary>
        private List<(string Text, bool IsClickable)> GetQuestionNameParts(string questionId)
        {
            var result = new List<(string Text, bool IsClickable)>();

            if (string.IsNullOrEmpty(questionId) || TreeSelectItemDict == null)
            {
                return result;
            }

            // An id that is not in the dictionary produces an empty list, so the breadcrumb area
            // renders nothing for it.
            if (TreeSelectItemDict.TryGetValue(questionId, out form_question question))
            {
                // 层级1：表集名称（可点击）
                // 层级2：表点名称（可点击）
                // 层级3：卡片名称（可点击）
                // 层级4：[数据类型] 字段显示名称（可点击）
                var parts = new List<string>
                {
                    question.form_set?.name,          
                    question.form?.name,              
                    question.card?.name,              
                    $"[{question.data_type}] {question.display_name}"  
                };

                // Filtering happens before positions are counted, so a part's position in the list
                // is not its fixed level. In the example above the card ends up at position 2, not
                // 3.
                var validParts = parts.Where(x => !string.IsNullOrEmpty(x)).Select(x => x).ToList();

                // The flag is true only for the last surviving part. BuildRenderTree uses it to
                // choose between a full expansion and an expansion to a given level.
                for (int i = 0; i < validParts.Count; i++)
                {
                    // 最后一个部分为字段本身，点击时完全展开到字段
                    result.Add((validParts[i], i == validParts.Count - 1));
                }
            }

            return result;
        }

        /// <summary>
        /// maxLevel is the 1-based breadcrumb position that was clicked; null means expand all the
        /// way to the field. In dialog mode the level is ignored.
        /// </summary>
        private async Task StartEditingField(int? maxLevel = null)
        {
            // 如果使用对话框字段选择器，打开对话框
            if (UseDialogFieldSelector)
            {
                // The dialog path takes no snapshot, because a cancelled dialog leaves the
                // condition untouched.
                await OpenFieldSelectorDialog();
                return;
            }

            // 保存原始状态，以便点击其他地方时恢复
            SaveOriginalConditionState();

            // 直接同步路径，避免C#主线程与JS交互时序问题
            this.cascaderValue = GetCurrentCascaderPath();

            // Shows the cascader with auto-expand turned on. The re-render requested here must
            // happen before the cascader's expand methods are called.
            isEditingField = true;
            shouldAutoExpand = true; // 确保自动展开
            StateHasChanged();

            // 异步加载数据和展开
            if (!string.IsNullOrEmpty(this.cascaderValue) && lazyLoadCascaderRef != null)
            {
                // Fire-and-forget work that waits briefly and then uses InvokeAsync to return to
                // the component's synchronization context. This lets the pending render make the
                // cascader visible before expanding it.
                _ = Task.Run(async () =>
                {
                    // The 100 ms pause gives the render queued by StateHasChanged a chance to run
                    // first.
                    await Task.Delay(100);
                    // 根据点击的层级展开对应级别
                    await InvokeAsync(async () =>
                    {
                        // Clicking a breadcrumb level expands only that far. For example, clicking
                        // the first part passes 1 to ExpandToLevel with the current field id.
                        if (maxLevel.HasValue)
                        {
                            await lazyLoadCascaderRef.ExpandToLevel(this.cascaderValue, maxLevel.Value);
                        }
                        else
                        {
                            // 点击字段名称（原来的表现形式）或没有指定层级：完全展开到字段
                            await lazyLoadCascaderRef.ExpandToValue(this.cascaderValue);
                        }

                        // 设置初始导航路径，确保面包屑正确显示路径
                        if (!string.IsNullOrEmpty(Condition.FieldId))
                        {
                            // Gives the cascader the field id it started from.
                            await lazyLoadCascaderRef.SetOriginalValue(Condition.FieldId);
                        }

                        // Clears the flag without requesting a render, so the cascader receives
                        // AutoExpand=false only on the next render.
                        shouldAutoExpand = false;
                    });
                });
            }
            else
            {
                // Reached when the condition has no field yet or the cascader reference is
                // missing. The same delay applies, but nothing is expanded, and a render is
                // requested at the end.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(100);
                    await InvokeAsync(async () =>
                    {
                        if (lazyLoadCascaderRef != null && !string.IsNullOrEmpty(Condition.FieldId))
                        {
                            await lazyLoadCascaderRef.SetOriginalValue(Condition.FieldId);
                        }

                        shouldAutoExpand = false;
                        StateHasChanged();
                    });
                });
            }
        }

        /// <summary>
        /// Returns the field id itself only when it is known to TreeSelectItemDict, otherwise null.
        /// A null result sends StartEditingField down the branch that does not expand.
        /// </summary>
        private string GetCurrentCascaderPath()
        {
            // 在菜单模式下，直接返回完整的字段ID
            if (string.IsNullOrEmpty(Condition.FieldId) || TreeSelectItemDict == null)
            {
                return null;
            }

            if (TreeSelectItemDict.TryGetValue(Condition.FieldId, out form_question question))
            {
                // 返回完整字段ID，而不是构建完整路径
                return Condition.FieldId;
            }

            return null;
        }

        /// <summary>
        /// Snapshots everything that field selection and operator changes can overwrite, so that
        /// OnCascaderBlurRestore can undo an inline edit.
        /// </summary>
        private void SaveOriginalConditionState()
        {
            _originalFieldId = Condition.FieldId;
            _originalFieldName = Condition.FieldName;
            _originalFieldType = Condition.FieldType;
            _originalOperator = Condition.Operator;
            _originalValue = Condition.Value;
            _originalOptions = Condition.Options?.ToList();
        }

        /// <summary>
        /// Null operator and name in the snapshot are replaced by "=" and an empty string, and the
        /// options are copied again so the snapshot stays independent. The edit variables are then
        /// rebuilt from the restored value.
        /// </summary>
        private void RestoreOriginalConditionState()
        {
            Condition.FieldId = _originalFieldId;
            Condition.FieldName = _originalFieldName ?? string.Empty;
            Condition.FieldType = _originalFieldType;
            Condition.Operator = _originalOperator ?? "=";
            Condition.Value = _originalValue;
            Condition.Options = _originalOptions?.ToList() ?? new List<string>();

            // 同步更新编辑变量
            UpdateValueVariables();
        }

        /// <summary>
        /// 处理级联选择器失去焦点时的恢复操作
        /// </summary>
        private async Task OnCascaderBlurRestore()
        {
            // Called by the cascader when it loses focus. Even when the field was not changed, the
            // condition is reset to the snapshot and OnChange still fires.
            RestoreOriginalConditionState();
            isEditingField = false;

            // 通知父组件条件已更改
            if (OnChange.HasDelegate)
            {
                await OnChange.InvokeAsync();
            }

            StateHasChanged();
        }

        /// <summary>
        /// The data type is read from TreeSelectItemDict by FieldId, not from Condition.FieldType.
        /// A field with no id, or one not in the dictionary, gets the four-operator default list.
        /// </summary>
        private List<string> GetOperatorOptions()
        {
            string dataType = null;
            // 从TreeSelectItemDict获取数据类型
            if (!string.IsNullOrEmpty(Condition.FieldId) && TreeSelectItemDict.TryGetValue(Condition.FieldId, out form_question question))
            {
                dataType = question.data_type;
            }

            // Only 文本 fields get the text-matching operators, and 选择 fields get 包含/不包含, which
            // switch the value editor to multi-select.
            switch (dataType)
            {
                case "文本":
                    return new List<string> { "=", "!=", ">", ">=", "<", "<=", "包含", "不包含", "开头是", "开头不是", "结尾是", "结尾不是", "为空", "不为空" };
                case "数值":
                    return new List<string> { "=", "!=", "<", "<=", ">", ">=", "为空", "不为空" };
                case "选择":
                    return new List<string> { "=", "!=", "包含", "不包含", "为空", "不为空" };
                case "日期":
                    return new List<string> { "=", "!=", "<", "<=", ">", ">=", "为空", "不为空" };
                case "布尔":
                    return new List<string> { "=", "!=", "为空", "不为空" };
                default:
                    return new List<string> { "=", "!=", "为空", "不为空" };
            }
        }

        /// <summary>
        /// Handles a pick made in the inline cascader. The cascader is hidden first, so a pick that
        /// is empty or not in the dictionary leaves the condition unchanged and raises no OnChange.
        /// </summary>
        private async Task OnFieldSelected(TreeSelectItem[] items)
        {
            // 记录选择项数量
            Logger.LogInformation("字段选择完成，选择项数量: {Count}", items?.Length ?? 0);
            isEditingField = false;

            if (items != null && items.Length > 0)
            {
                // 获取最后一个选中的项（应该是form_question项）
                var selectedItem = items.Last();

                // 从字段字典中获取关联的问题
                if (TreeSelectItemDict.TryGetValue(selectedItem.Value, out form_question question))
                {
                    // 直接设置字段ID（已包含前缀），不覆盖
                    Condition.FieldId = selectedItem.Value;
                    // 设置字段显示名称（面包屑的最后一级）
                    Condition.FieldName = question.display_name;
                    // 设置字段类型
                    Condition.FieldType = question.data_type;

                    // 重置操作符为第一项
                    if (!GetOperatorOptions().Contains(Condition.Operator))
                    {
                        // The operator is kept when the new field's list still contains it. For
                        // example, ">" survives a switch from one 数值 field to another but becomes
                        // "=" on a 布尔 field.
                        Condition.Operator = "=";
                    }

                    // 如果是选择类型，设置选项
                    if (question.data_type == "选择")
                    {
                        // Condition.Options is the list AddOptionItems renders, so this is what
                        // fills the select editors. A question without a subset gets an empty
                        // list.
                        selectOptions = question.select_sorted_option_subset?.ToList() ?? new List<string>();
                        Condition.Options = selectOptions ?? new List<string>();
                    }
                    else
                    {
                        selectOptions = null;
                        Condition.Options = new List<string>();
                    }

                    // 重置值
                    Condition.Value = null;
                    UpdateValueVariables();

                    // 通知父组件条件已更改
                    if (OnChange.HasDelegate)
                    {
                        await OnChange.InvokeAsync();
                    }
                }
            }
        }

        private async Task OnOperatorSelected(ChangeEventArgs e)
        {
            string newOp = e.Value?.ToString();
            // An empty selection value falls back to "=", keeping the invariant set in
            // OnInitialized.
            Condition.Operator = string.IsNullOrEmpty(newOp) ? "=" : newOp;

            // 当操作符改变时，清空之前的值并重新加载对应类型的值（保持原有时序）
            Condition.Value = null;
            // The value is cleared because its shape depends on the operator: a single string for
            // =/!= and a list for 包含/不包含 on 选择 fields.
            UpdateValueVariables();

            // 通知父组件条件已更改
            if (OnChange.HasDelegate)
            {
                await OnChange.InvokeAsync();
            }
        }

        /// <summary>
        /// These two operators take no value. The value display is hidden for them and
        /// StartEditingValue does nothing.
        /// </summary>
        private bool IsNullOperator(string op)
        {
            return op == "为空" || op == "不为空";
        }

        /// <summary>
        /// Opens the value editor and seeds the edit variables from Condition.Value. A value that
        /// cannot be parsed for its type leaves the previous edit variable as it was.
        /// </summary>
        private void StartEditingValue()
        {
            // For 为空/不为空 the editor is never opened, because the condition has no value to enter.
            if (IsNullOperator(Condition.Operator)) return;
            isEditingValue = true;

            // 没有值时使用各类型的默认值
            if (Condition.Value == null)
            {
                // With no value, every editor starts at a concrete default (empty text, 0, today's
                // date, false, no selection) rather than null. This differs from
                // UpdateValueVariables, which sets them all to null.
                valueText = string.Empty;
                valueDecimal = 0m;
                valueDateTime = DateTime.Today;
                valueBool = false;
                valueSelectedOption = string.Empty;
                valueMultiOptions = new HashSet<string>();
                return;
            }

            // 根据类型初始化编辑变量
            switch (Condition.FieldType)
            {
                // Only the variable for the current FieldType is updated. The others keep whatever
                // they held before.
                case "文本":
                    if (Condition.Value != null)
                        valueText = Condition.Value.ToString();
                    break;
                case "数值":
                    if (Condition.Value is decimal dec)
                        valueDecimal = dec;
                    else if (decimal.TryParse(Condition.Value?.ToString(), out decimal dec2))
                        valueDecimal = dec2;
                    break;
                case "日期":
                    if (Condition.Value is DateTime dt)
                        valueDateTime = dt;
                    else if (DateTime.TryParse(Condition.Value?.ToString(), out DateTime dt2))
                        valueDateTime = dt2;
                    break;
                case "布尔":
                    if (Condition.Value is bool b)
                        valueBool = b;
                    else if (bool.TryParse(Condition.Value?.ToString(), out bool b2))
                        valueBool = b2;
                    break;
                case "选择":
                    // 单选下拉（等于/不等于）
                    if (Condition.Operator == "=" || Condition.Operator == "!=")
                    {
                        if (Condition.Value is string selectedStr)
                        {
                            valueSelectedOption = selectedStr;
                        }
                        else if (Condition.Value != null)
                        {
                            // 兼容历史数据：非字符串值直接转为字符串
                            valueSelectedOption = Condition.Value.ToString();
                        }
                    }
                    else
                    if (Condition.Operator == "包含" || Condition.Operator == "不包含")
                    {
                        // 多选下拉（包含/不包含）
                        if (Condition.Value is List<string> options)
                        {
                            // Copied into a HashSet, so duplicate entries in a stored list
                            // collapse to one selection.
                            valueMultiOptions = new HashSet<string>(options);
                        }
                        else if (Condition.Value is string s)
                        {
                            valueMultiOptions = new HashSet<string> { s };
                        }
                    }
                    else
                    {
                        // 兼容其他操作符退回到文本值编辑
                        if (Condition.Value != null)
                            valueText = Condition.Value.ToString();
                    }
                    break;
                default:
                    if (Condition.Value != null)
                        valueText = Condition.Value.ToString();
                    break;
            }
        }

        /// <summary>
        /// Rebuilds the edit variables from Condition.Value. It runs after parameter updates,
        /// restores, field changes and operator changes. Unlike StartEditingValue it sets
        /// unparsable values to null and handles JSON arrays.
        /// </summary>
        private void UpdateValueVariables()
        {
            // A null value nulls every variable, which is the state that field and operator
            // changes always lead to.
            if (Condition.Value == null)
            {
                valueText = null;
                valueDecimal = null;
                valueDateTime = null;
                valueBool = null;
                valueSelectedOption = null;
                valueMultiOptions = new List<string>();
                return;
            }

            // 尝试转换类型
            try
            {
                // FieldType chooses the conversion. An unknown or null type falls back to the text
                // variable.
                switch (Condition.FieldType)
                {
                    case "文本":
                        valueText = Condition.Value.ToString();
                        break;
                    case "数值":
                        // Accepts a stored decimal directly or parses the text form, for example
                        // "12.5" into 12.5m. Anything else becomes null.
                        if (Condition.Value is decimal dec)
                            valueDecimal = dec;
                        else if (decimal.TryParse(Condition.Value.ToString(), out decimal dec2))
                            valueDecimal = dec2;
                        else
                            valueDecimal = null;
                        break;
                    case "日期":
                        if (Condition.Value is DateTime dt)
                            valueDateTime = dt;
                        else if (DateTime.TryParse(Condition.Value.ToString(), out DateTime dt2))
                            valueDateTime = dt2;
                        else
                            valueDateTime = null;
                        break;
                    case "布尔":
                        if (Condition.Value is bool b)
                            valueBool = b;
                        else if (bool.TryParse(Condition.Value.ToString(), out bool b2))
                            valueBool = b2;
                        else
                            valueBool = null;
                        break;
                    case "选择":
                        // 兼容历史值：优先读取单值
                        if (Condition.Operator == "=" || Condition.Operator == "!=")
                        {
                            if (Condition.Value is string selStr)
                            {
                                valueSelectedOption = selStr;
                            }
                            else if (Condition.Value is List<string> list && list.Count > 0)
                            {
                                // An = or != condition holding a list shows only its first entry.
                                // For example, ["x","y"] selects "x".
                                valueSelectedOption = list[0]; // 取第一个
                            }
                            else
                            {
                                valueSelectedOption = Condition.Value?.ToString();
                            }
                        }
                        else if (Condition.Operator == "包含" || Condition.Operator == "不包含")
                        {
                            if (Condition.Value is List<string> options)
                            {
                                // Here the model list itself is assigned, not a copy, so the
                                // multi-select starts from the same list instance.
                                valueMultiOptions = options;
                            }
                            else if (Condition.Value is string s)
                            {
                                valueMultiOptions = new List<string> { s };
                            }
                            else if (Condition.Value is JsonElement { ValueKind: JsonValueKind.Array } imported)
                            {
                                // 导入的 JSON 中多选值为数组
                                valueMultiOptions = imported.EnumerateArray().Select(e => e.ToString()).ToList();
                            }
                            else
                            {
                                // Any other shape, such as a JSON value that is not an array,
                                // clears the multi-selection.
                                valueMultiOptions = new List<string>();
                            }
                        }
                        else
                        {
                            valueText = Condition.Value.ToString();
                        }
                        break;
                    default:
                        valueText = Condition.Value.ToString();
                        break;
                }
            }
            catch
            {
                // If any conversion throws, every edit variable is reset, the same as for a null
                // value.
                valueText = null;
                valueDecimal = null;
                valueDateTime = null;
                valueBool = null;
                valueSelectedOption = null;
                valueMultiOptions = new List<string>();
            }
        }

        /// <summary>
        /// Picks the edit variable that matches FieldType and, for 选择, the operator, then writes it
        /// to Condition.Value. It is wired to blur, close, picker-close and the check adornment, so
        /// it can run several times for one edit.
        /// </summary>
        private async Task OnValueEditComplete()
        {
            object finalValue = null;
            switch (Condition.FieldType)
            {
                case "文本":
                    finalValue = valueText;
                    break;
                case "数值":
                    finalValue = valueDecimal;
                    break;
                case "日期":
                    finalValue = valueDateTime;
                    break;
                case "布尔":
                    finalValue = valueBool;
                    break;
                case "选择":
                    if (Condition.Operator == "=" || Condition.Operator == "!=")
                    {
                        finalValue = valueSelectedOption;
                    }
                    else if (Condition.Operator == "包含" || Condition.Operator == "不包含")
                    {
                        // Copied to a List<string>, which is the shape FormatDisplayValue and
                        // UpdateValueVariables recognise for multi-select values.
                        finalValue = valueMultiOptions?.ToList();
                    }
                    else
                    {
                        finalValue = valueText;
                    }
                    break;
                default:
                    finalValue = valueText;
                    break;
            }
            // The editor closes even when nothing is written back.
            isEditingValue = false;

            // A null result leaves the old value in place and raises no OnChange. For example,
            // blurring an emptied number field keeps the previous number. An empty string is not
            // null and is stored.
            if (finalValue != null)
            {
                Condition.Value = finalValue;

                // 通知父组件条件已更改
                if (OnChange.HasDelegate)
                {
                    // Unlike the other OnChange calls in this component, this one passes the
                    // condition as the argument.
                    await OnChange.InvokeAsync(Condition);
                }
            }
        }

        /// <summary>
        /// Builds the read-only text shown when the editor is closed. Numbers use at most two
        /// decimals (3.456m gives "3.46", 2m gives "2"), dates use yyyy-MM-dd, booleans show 是/否,
        /// and lists are comma-joined.
        /// </summary>
        private string FormatDisplayValue()
        {
            // A missing value shows a click prompt.
            if (Condition.Value == null)
                return "<点击设置值>";

            var val = Condition.Value?.ToString() ?? string.Empty;
            switch (Condition.FieldType)
            {
                case "文本":
                    return string.IsNullOrWhiteSpace(val) ? "<点击设置值>" : val;
                case "数值":
                    if (Condition.Value is decimal dec)
                        return dec.ToString("0.##");
                    else
                        return val;
                case "日期":
                    // String dates, such as values from imported JSON, are parsed and reformatted.
                    // Text that cannot be parsed is shown unchanged.
                    if (Condition.Value is DateTime dt)
                        return dt.ToString("yyyy-MM-dd");
                    else if (DateTime.TryParse(val, out DateTime dt2))
                        return dt2.ToString("yyyy-MM-dd");
                    else
                        return val;
                case "布尔":
                    if (Condition.Value is bool b)
                        return b ? "是" : "否";
                    else if (bool.TryParse(val, out bool b2))
                        return b2 ? "是" : "否";
                    else
                        return val;
                case "选择":
                    // 兼容历史数据，优先显示多选列表，其次单值
                    if (Condition.Value is List<string> values)
                    {
                        // An empty list shows "<空>" instead of the click prompt.
                        return values.Any() ? string.Join(", ", values) : "<空>";
                    }
                    else if (Condition.Value is string strValue)
                    {
                        return string.IsNullOrEmpty(strValue) ? "<点击设置值>" : strValue;
                    }
                    return val;
                default:
                    return val;
            }
        }

        /// <summary>
        /// Adds the "editing" CSS class to the value container while the editor is open.
        /// </summary>
        private string GetValueEditClass()
        {
            return isEditingValue ? "editing" : "";
        }

        /// <summary>
        /// 打开字段选择器对话框（新模式）
        /// </summary>
        private async Task OpenFieldSelectorDialog()
        {
            // The dialog receives the same tree and dictionary as the inline cascader, plus the
            // current field id as its starting point.
            var parameters = new DialogParameters<FieldSelectorDialog>
            {
                { x => x.TreeSelectItems, TreeSelectItems },
                { x => x.QuestionDict, TreeSelectItemDict },
                { x => x.InitialFieldId, Condition.FieldId }
            };

            // A backdrop click does not close the dialog, so only the dialog's own actions or the
            // close button end it.
            var options = new DialogOptions
            {
                MaxWidth = MaxWidth.ExtraExtraLarge,
                FullWidth = true,
                CloseButton = true,
                BackdropClick = false
            };

            var dialog = await dialogService.ShowAsync<FieldSelectorDialog>("选择检索字段", parameters, options);
            // Waits until the dialog closes. Nothing else in this component moves forward until
            // the user finishes.
            var result = await dialog.Result;

            // A cancelled dialog, or a result whose Data is not a FieldSelectionResult, leaves the
            // condition exactly as it was.
            if (result != null && !result.Canceled)
            {
                if (result.Data is FieldSelectionResult selectionResult)
                {
                    await ApplyFieldSelection(selectionResult);
                }
            }
        }

        /// <summary>
        /// 应用字段选择结果
        /// </summary>
        private async Task ApplyFieldSelection(FieldSelectionResult result)
        {
            // 设置字段信息
            Condition.FieldId = result.FieldId;
            // Without a Question in the result, FieldType and Options keep their old values while
            // the id and name change.
            Condition.FieldName = result.DisplayName;

            if (result.Question != null)
            {
                Condition.FieldType = result.Question.data_type;

                // 如果是选择类型，设置选项
                if (result.Question.data_type == "选择")
                {
                    selectOptions = result.Question.select_sorted_option_subset?.ToList() ?? new List<string>();
                    Condition.Options = selectOptions ?? new List<string>();
                }
                else
                {
                    selectOptions = null;
                    Condition.Options = new List<string>();
                }
            }

            // 重置操作符为第一项（如果当前操作符不在新字段的操作符列表中）
            var availableOperators = GetOperatorOptions();
            // This is checked after the new FieldId is set, so the check uses the new field's data
            // type as found in TreeSelectItemDict.
            if (!availableOperators.Contains(Condition.Operator))
            {
                Condition.Operator = "=";
            }

            // 重置值
            Condition.Value = null;
            // Always clears the value, even when the same field is chosen again, because the old
            // value may not fit the new type.
            UpdateValueVariables();

            // 通知父组件条件已更改
            if (OnChange.HasDelegate)
            {
                await OnChange.InvokeAsync();
            }

            StateHasChanged();
        }

        /// <summary>
        /// Sequence numbers are fixed per source position so Blazor can diff renders. The editor
        /// helpers use reserved ranges starting at 100 so they never collide with the numbers used
        /// here.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // 复制按钮
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "class", "copy-btn");
            // Both buttons pass the condition itself so the parent can find the node in its tree.
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCopy.InvokeAsync(Condition)));
            builder.AddContent(3, "目");
            builder.CloseElement();

            // 删除按钮
            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "class", "remove-btn absolute-position");
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRemove.InvokeAsync(Condition)));
            builder.AddContent(7, "×");
            builder.CloseElement();

            // 启用复选框
            builder.OpenElement(8, "input");
            builder.AddAttribute(9, "type", "checkbox");
            builder.AddAttribute(10, "checked", Condition.IsEnabled);
            // A change event whose value is not a bool is treated as unchecked. OnChange is
            // started without awaiting.
            builder.AddAttribute(11, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                Condition.IsEnabled = (e.Value as bool?).GetValueOrDefault();
                OnChange.InvokeAsync();
            }));
            builder.CloseElement();

            // 级联字段选择器
            builder.OpenComponent<LazyLoadCascader>(12);
            // The cascader is rendered on every pass, and its visibility comes from CascaderStyle.
            builder.AddComponentParameter(13, "Items", TreeSelectItems);
            builder.AddComponentParameter(14, "OnSelectedItemChanged", EventCallback.Factory.Create<TreeSelectItem[]>(this, OnFieldSelected));
            builder.AddComponentParameter(15, "OnBlurRestore", EventCallback.Factory.Create(this, OnCascaderBlurRestore));
            builder.AddComponentParameter(16, "ParentSelectable", false);
            // Receives true only on the render that follows StartEditingField, which is what makes
            // the cascader open its menus.
            builder.AddComponentParameter(17, "AutoExpand", shouldAutoExpand);
            builder.AddComponentParameter(18, "Style", CascaderStyle);
            builder.AddComponentParameter(19, "Value", cascaderValue);
            builder.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<string>(this, value => cascaderValue = value));
            // The captured reference is what StartEditingField uses to call ExpandToLevel,
            // ExpandToValue and SetOriginalValue.
            builder.AddComponentReferenceCapture(21, component => lazyLoadCascaderRef = (LazyLoadCascader)component);
            builder.CloseComponent();

            // 字段名称显示
            builder.OpenElement(22, "div");
            // The breadcrumb is hidden while the cascader is shown.
            builder.AddAttribute(23, "style", FieldDisplayStyle);
            // A condition without a field shows only a prompt, and clicking it opens the field
            // picker.
            if (string.IsNullOrEmpty(Condition.FieldId))
            {
                builder.OpenElement(24, "span");
                builder.AddAttribute(25, "class", "field-name");
                builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartEditingField()));
                builder.AddContent(27, "请选择字段");
                builder.CloseElement();
            }
            else
            {
                // An id not found in TreeSelectItemDict yields no parts, so the div is empty apart
                // from its style.
                var nameParts = GetQuestionNameParts(Condition.FieldId);
                for (int i = 0; i < nameParts.Count; i++)
                {
                    var part = nameParts[i];
                    // Captured per iteration so each span's click handler keeps its own level.
                    int clickLevel = i + 1;
                    // The flagged last part (the field itself) expands fully. Every earlier part
                    // expands only to its own position and is followed by a ">" separator.
                    if (part.IsClickable)
                    {
                        builder.OpenElement(28, "span");
                        builder.AddAttribute(29, "class", "field-name");
                        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartEditingField()));
                        builder.AddContent(31, part.Text);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(32, "span");
                        builder.AddAttribute(33, "class", "field-name-clickable");
                        // For example, clicking the second visible part calls
                        // StartEditingField(2).
                        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartEditingField(clickLevel)));
                        builder.AddContent(35, part.Text);
                        builder.CloseElement();
                        builder.AddMarkupContent(36, "<span class=\"gray-separator\"> &gt; </span>");
                    }
                }
            }
            builder.CloseElement();

            // 操作符
            if (isEditingOperator)
            {
                // The operator list depends on the field's data type, and the option equal to
                // Condition.Operator is marked selected.
                builder.OpenElement(37, "select");
                builder.AddAttribute(38, "class", "operatorSelect");
                builder.AddAttribute(39, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnOperatorSelected));
                builder.AddAttribute(40, "style", "padding: 2px; z-index: 1100;");
                foreach (var op in GetOperatorOptions())
                {
                    builder.OpenElement(41, "option");
                    builder.AddAttribute(42, "value", op);
                    builder.AddAttribute(43, "selected", op == Condition.Operator);
                    builder.AddContent(44, op);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(45, "span");
                builder.AddAttribute(46, "class", "operator clickable");
                // Clicking the plain operator text switches it back to the dropdown on the next
                // render.
                builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => isEditingOperator = true));
                builder.AddContent(48, Condition.Operator);
                builder.CloseElement();
            }

            // 值
            if (!string.IsNullOrEmpty(Condition.FieldId))
            {
                // Value controls appear only after a field has been chosen, because the editor
                // type depends on FieldType.
                builder.OpenElement(49, "div");
                builder.AddAttribute(50, "class", "field-value " + GetValueEditClass());
                // Clicking the container opens the editor, and StartEditingValue reseeds the edit
                // variables.
                builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartEditingValue));
                if (isEditingValue)
                {
                    builder.OpenElement(52, "div");
                    builder.AddAttribute(53, "class", "value-editor");
                    // Stops clicks inside the editor from reaching the container, which would call
                    // StartEditingValue again and, for a null value, reset what was just typed.
                    builder.AddEventStopPropagationAttribute(53, "onclick", true);
                    BuildValueEditor(builder);
                    builder.CloseElement();
                }
                else if (!IsNullOperator(Condition.Operator))
                {
                    // With the editor closed, 为空/不为空 conditions show no value text at all.
                    builder.OpenElement(54, "span");
                    builder.AddAttribute(55, "class", "value-display");
                    builder.AddContent(56, FormatDisplayValue());
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Chooses the editor from FieldType and, for 选择, from the operator. Each branch binds to
        /// one edit variable and commits through OnValueEditComplete.
        /// </summary>
        private void BuildValueEditor(RenderTreeBuilder builder)
        {
            switch (Condition.FieldType)
            {
                case "文本":
                    AddTextField(builder, 100, "请输入文本值");
                    break;
                case "数值":
                    // Binds to decimal? so an emptied field yields null, which OnValueEditComplete
                    // ignores.
                    builder.OpenComponent<MudNumericField<decimal?>>(120);
                    builder.AddComponentParameter(121, "Immediate", true);
                    // AddAdornment uses four sequence numbers (122 to 125), so the next parameter
                    // starts at 126.
                    AddAdornment(builder, 122);
                    builder.AddComponentParameter(126, "AutoFocus", true);
                    // Immediate updates valueDecimal on every keystroke, so blurring commits the
                    // latest input.
                    builder.AddComponentParameter(127, "OnBlur", EventCallback.Factory.Create<FocusEventArgs>(this, OnValueEditComplete));
                    builder.AddComponentParameter(128, "Placeholder", "请输入数值");
                    builder.AddComponentParameter(129, "Value", valueDecimal);
                    builder.AddComponentParameter(130, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, value => valueDecimal = value));
                    builder.CloseComponent();
                    break;
                case "日期":
                    builder.OpenComponent<MudDatePicker>(140);
                    builder.AddComponentParameter(141, "AutoClose", true);
                    builder.AddComponentParameter(142, "Adornment", Adornment.End);
                    builder.AddComponentParameter(143, "AdornmentIcon", Icons.Material.Filled.Check);
                    builder.AddComponentParameter(144, "AdornmentColor", Color.Success);
                    // Commits when the picker closes. AutoClose closes it as soon as a date is
                    // picked.
                    builder.AddComponentParameter(145, "PickerClosed", EventCallback.Factory.Create(this, OnValueEditComplete));
                    builder.AddComponentParameter(146, "Placeholder", "请选择日期");
                    builder.AddComponentParameter(147, "Date", valueDateTime);
                    builder.AddComponentParameter(148, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, value => valueDateTime = value));
                    builder.CloseComponent();
                    break;
                case "布尔":
                    builder.OpenComponent<MudSelect<bool?>>(160);
                    AddAdornment(builder, 161);
                    builder.AddComponentParameter(165, "AutoFocus", true);
                    builder.AddComponentParameter(166, "OnBlur", EventCallback.Factory.Create<FocusEventArgs>(this, OnValueEditComplete));
                    builder.AddComponentParameter(167, "Value", valueBool);
                    builder.AddComponentParameter(168, "ValueChanged", EventCallback.Factory.Create<bool?>(this, value => valueBool = value));
                    // Offers only true and false as items.
                    builder.AddComponentParameter(169, "ChildContent", (RenderFragment)(items =>
                    {
                        AddBoolItem(items, 170, true, "是");
                        AddBoolItem(items, 175, false, "否");
                    }));
                    builder.CloseComponent();
                    break;
                case "选择":
                    if (Condition.Operator == "=" || Condition.Operator == "!=")
                    {
                        // 单选下拉
                        builder.OpenComponent<MudSelect<string>>(200);
                        AddAdornment(builder, 201);
                        builder.AddComponentParameter(205, "AutoFocus", true);
                        builder.AddComponentParameter(206, "OnClose", EventCallback.Factory.Create(this, OnValueEditComplete));
                        builder.AddComponentParameter(207, "Style", "min-width: 200px;");
                        builder.AddComponentParameter(208, "Value", valueSelectedOption);
                        // A single pick commits at once. OnClose then calls OnValueEditComplete
                        // again with the same value.
                        builder.AddComponentParameter(209, "ValueChanged", EventCallback.Factory.Create<string>(this, async value =>
                        {
                            valueSelectedOption = value;
                            await OnValueEditComplete();
                        }));
                        builder.AddComponentParameter(210, "ChildContent", (RenderFragment)(items => AddOptionItems(items, 211)));
                        builder.CloseComponent();
                    }
                    else if (Condition.Operator == "包含" || Condition.Operator == "不包含")
                    {
                        // 多选下拉
                        builder.OpenComponent<MudSelect<string>>(220);
                        // Opens the menu as soon as the select gains focus, using the reference
                        // captured below. On the first render that reference may not be set yet.
                        builder.AddComponentParameter(221, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () =>
                        {
                            if (multiSelectRef != null)
                            {
                                multiSelectRef.OpenMenu();
                            }
                        }));
                        builder.AddComponentParameter(222, "MultiSelection", true);
                        AddAdornment(builder, 223);
                        builder.AddComponentParameter(227, "AutoFocus", true);
                        builder.AddComponentParameter(228, "OnBlur", EventCallback.Factory.Create<FocusEventArgs>(this, OnValueEditComplete));
                        builder.AddComponentParameter(229, "OnClose", EventCallback.Factory.Create(this, OnValueEditComplete));
                        builder.AddComponentParameter(230, "Style", "min-width: 200px;");
                        // The HashSet or list prepared by StartEditingValue or
                        // UpdateValueVariables is shown as the current selection.
                        builder.AddComponentParameter(231, "SelectedValues", valueMultiOptions);
                        // Only replaces the edit variable. The model is updated when the select
                        // blurs or closes.
                        builder.AddComponentParameter(232, "SelectedValuesChanged", EventCallback.Factory.Create<IEnumerable<string>>(this, value => valueMultiOptions = value));
                        builder.AddComponentParameter(233, "ChildContent", (RenderFragment)(items => AddOptionItems(items, 234)));
                        // The captured reference is what the onfocus handler uses to open the
                        // menu.
                        builder.AddComponentReferenceCapture(237, component => multiSelectRef = (MudSelect<string>)component);
                        builder.CloseComponent();
                    }
                    else
                    {
                        AddTextField(builder, 240, "请输入值");
                    }
                    break;
                default:
                    AddTextField(builder, 260, "请输入值");
                    break;
            }
        }

        /// <summary>
        /// Adds a check icon at the end of the field that commits the value when clicked. Callers
        /// must leave four consecutive sequence numbers free, starting at sequence.
        /// </summary>
        private void AddAdornment(RenderTreeBuilder builder, int sequence)
        {
            builder.AddComponentParameter(sequence, "Adornment", Adornment.End);
            builder.AddComponentParameter(sequence + 1, "AdornmentIcon", Icons.Material.Filled.Check);
            builder.AddComponentParameter(sequence + 2, "AdornmentColor", Color.Success);
            builder.AddComponentParameter(sequence + 3, "OnAdornmentClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnValueEditComplete));
        }

        /// <summary>
        /// Uses sequence to sequence+10, so the callers' starting values 100, 240 and 260 leave no
        /// overlapping ranges.
        /// </summary>
        private void AddTextField(RenderTreeBuilder builder, int sequence, string placeholder)
        {
            builder.OpenComponent<MudTextField<string>>(sequence);
            builder.AddComponentParameter(sequence + 1, "Immediate", true);
            // The adornment takes sequence+2 to sequence+5.
            AddAdornment(builder, sequence + 2);
            builder.AddComponentParameter(sequence + 6, "AutoFocus", true);
            builder.AddComponentParameter(sequence + 7, "OnBlur", EventCallback.Factory.Create<FocusEventArgs>(this, OnValueEditComplete));
            builder.AddComponentParameter(sequence + 8, "Placeholder", placeholder);
            builder.AddComponentParameter(sequence + 9, "Value", valueText);
            builder.AddComponentParameter(sequence + 10, "ValueChanged", EventCallback.Factory.Create<string>(this, value => valueText = value));
            builder.CloseComponent();
        }

        /// <summary>
        /// Adds one MudSelectItem whose value is the given bool and whose displayed content is the
        /// given text.
        /// </summary>
        private static void AddBoolItem(RenderTreeBuilder builder, int sequence, bool value, string text)
        {
            builder.OpenComponent<MudSelectItem<bool?>>(sequence);
            builder.AddComponentParameter(sequence + 1, "Value", value);
            builder.AddComponentParameter(sequence + 2, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
            builder.CloseComponent();
        }

        /// <summary>
        /// Renders one item per entry in Condition.Options, in list order. A null list renders no
        /// items.
        /// </summary>
        private void AddOptionItems(RenderTreeBuilder builder, int sequence)
        {
            foreach (var option in Condition.Options ?? new List<string>())
            {
                // Every item reuses the same sequence number, which Blazor allows for repeated
                // frames inside a loop.
                builder.OpenComponent<MudSelectItem<string>>(sequence);
                builder.AddComponentParameter(sequence + 1, "Value", option);
                builder.AddComponentParameter(sequence + 2, "ChildContent", (RenderFragment)(content => content.AddContent(0, option)));
                builder.CloseComponent();
            }
        }
    }
}
