/*
 * Renders one numeric answer field for a form question and keeps it in step with the shared form
 * service. Edits go into a local display value and are written to the service only after a 500 ms
 * quiet period, and only when they pass validation. The initialization step subscribes to the
 * service's form-wide change event and creates the debounce timer. The change handler pulls
 * service values back in, but skips this while a local edit is still waiting to be saved.
 * ShouldRender compares snapshots of value, visibility and disabled state, and clears the answer
 * when the question becomes hidden. Disposal flushes a pending valid edit before unsubscribing.
 */
using Dorrinor.Core.FormSetDC;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using System;
using System.Threading.Tasks;

using Timer = System.Timers.Timer;

namespace Dorrinor.FormSetLib.Components;

/// <summary>
/// The lifecycle hooks OnPageInitializedAsync and OnPageDisposedAsync override members of Base, and
/// the handler subscription made in the first is removed in the second.
/// </summary>
public class DorrinorFormQuestionNumber : Base, IAsyncDisposable
{
    [Inject] private ILogger<DorrinorFormQuestionNumber> _logger { get; set; } = default!;
    [Inject] private ILoggerFactory inj_loggerFactory { get; set; } = default!;
    [Inject] private IJSRuntime inj_jsRuntime { get; set; } = default!;
    [Inject] private MudBlazor.ISnackbar inj_snackbar { get; set; } = default!;
    [Inject] private MudBlazor.IDialogService inj_dialogService { get; set; } = default!;
    [Inject] private Dorrinor.Core.Services.IStaticDataService inj_staticDataService { get; set; } = default!;
    [Inject] private IConfiguration inj_configuration { get; set; } = default!;
    [Inject] private IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = default!;

    /// <summary>
    /// Every read, write, visibility lookup and change notification goes through this service. When
    /// it is null, the field still renders, but SetQuestionValueSafeAsync returns false and nothing
    /// is saved.
    /// </summary>
    [CascadingParameter(Name = "FormSetService"), EditorRequired]
    public IFormsetService? FormSetService { get; set; }

    /// <summary>
    /// Passed to every GetQuestionValue, SetQuestionValue and TryGetQuestionStatus call, so the
    /// stored answer is scoped by this id as well as by the question.
    /// </summary>
    [CascadingParameter(Name = "SubCardId"), EditorRequired]
    public Guid? SubCardId { get; set; }

    /// <summary>
    /// Dereferenced with the null-forgiving operator throughout, so it must be set before
    /// initialization and rendering.
    /// </summary>
    [Parameter, EditorRequired]
    public form_question? Question { get; set; }//题目对象

    /// <summary>
    /// 当题目在容器中排序时，需要父容器级别来设置宽度
    /// </summary>
    [Parameter]
    public int HierarchyLevel { get; set; }

    [Parameter] public Dorrinor.FormSetLib.Enums.AdaptiveDeviceType AdaptiveDeviceType { get; set; }

    [Parameter] public bool IsInTable { get; set; }

    [CascadingParameter(Name = "IsReadOnly")]
    private bool? IsReadOnlyOverride { get; set; }

    /// <summary>
    /// A non-null cascaded override always wins, even false, so an override of false keeps the
    /// field editable whatever the event status is. Otherwise the field is read-only only when the
    /// event status equals one of the two listed values.
    /// </summary>
    private bool IsReadOnly => IsReadOnlyOverride ?? (FormSetService?.PatientEvent?.event_status == "已审核" || FormSetService?.PatientEvent?.event_status == "已归档");

    /// <summary>返回宽度样式</summary>
    private string _style
    {
        get
        {
            // A null text_width falls back to full width, so 60 gives "width: 60%" and null gives
            // "width: 100%".
            return $"width: {Question!.text_width ?? 100}%";
        }
    }

    /// <summary>
    /// Written only by ValidateInput and read by the numeric field's HelperText and Error
    /// parameters. The last validation run therefore decides what error is shown.
    /// </summary>
    private string _errorText = string.Empty;

    // ✅ 防抖管理
    private Timer? _debounceTimer;
    /// <summary>
    /// The value the field shows. It can run ahead of the service value while the debounce timer is
    /// pending, and it keeps invalid entries even though they are never saved.
    /// </summary>
    private decimal? _localDisplayValue;
    /// <summary>
    /// Snapshot fields that ShouldRender compares against. _previousQuestionId starts as
    /// Guid.Empty, so the first check forces a render for any question with a non-empty id.
    /// </summary>
    private decimal? _previousValue;
    private bool? _previousVisibility;
    private Guid _previousQuestionId;
    private Guid? _previousSubCardId;
    private bool? _previousDisabled;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Only an explicit false hides the question. A null status, for example from a missing
        // service, renders it like true.
        if (QuestionDisplayStatus != false)
        {
            __builder.OpenElement(0, "div");
            // Outside a table the column class comes from dividing 12 by the width ratio, for
            // example a ratio of 2 gives "col-6".
            __builder.AddAttribute(1, "class", IsInTable ? "" : $"col-{12 / Question!.placeholder_width_ratio}");
            // The offset adds a left margin only outside a table, for example an offset of 20
            // gives "padding: 6px 8px; margin-left:20px;".
            __builder.AddAttribute(2, "style", "padding: 6px 8px;" + (IsInTable || !Question!.offset.HasValue ? "" : $" margin-left:{Question!.offset}px;"));

            if (!IsInTable)
            {
                __builder.OpenComponent<global::MudBlazor.MudText>(3);
                __builder.AddAttribute(4, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
                {
                    // The check icon follows the local display value, so it appears as soon as a
                    // number is typed, before the debounced save happens.
                    if (HasValue)
                    {
                        __builder2.OpenComponent<global::MudBlazor.MudIcon>(5);
                        __builder2.AddComponentParameter(6, "Icon", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((@"<path d=""M0 0h24v24H0z"" fill=""none""/><path d=""M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z""/>")));
                        __builder2.AddComponentParameter(7, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Color>(global::MudBlazor.Color.Primary));
                        __builder2.AddComponentParameter(8, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Size>(global::MudBlazor.Size.Small));
                        __builder2.AddComponentParameter(9, "Style", "vertical-align: middle; margin-right: 5px;");
                        __builder2.CloseComponent();
                    }

                    if (Question!.is_required == true)
                    {
                        __builder2.AddMarkupContent(10, "<span style=\"color:red;display:inline-block;line-height:22px\">* </span>");
                    }
                    __builder2.OpenElement(11, "span");
                    __builder2.AddAttribute(12, "style", "display:inline-block;line-height:22px");
                    __builder2.AddContent(13, Question!.display_name);
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(14, "\n                ");
                    __builder2.OpenComponent<Dorrinor.FormSetLib.Components.Cmp_Debug.Cmp_Debug_QuestionRules>(15);
                    __builder2.AddComponentParameter(16, "Question", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Dorrinor.Models.form_question>(Question!));
                    __builder2.CloseComponent();
                }));
                __builder.CloseComponent();
            }

            __builder.OpenElement(17, "div");
            __builder.AddAttribute(18, "class", "question-content");

            __builder.OpenElement(19, "div");
            __builder.AddAttribute(20, "style", IsInTable ? "" : _style);

            // Label text appears only when is_show_label is true. It is shown as a tip label or as
            // rendered HTML depending on is_tip_label.
            if (Question!.is_show_label == true)
            {
                if (Question!.is_tip_label == true)
                {
                    __builder.OpenComponent<Dorrinor.FormSetLib.Components.DorrinorQuestionTipLabel>(21);
                    __builder.AddComponentParameter(22, "LabelText", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Question!.label_text!));
                    __builder.CloseComponent();
                }
                else
                {
                    __builder.OpenComponent<Dorrinor.HtmlEditor.MudHtmlViewer>(23);
                    __builder.AddComponentParameter(24, "Html", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Question!.label_text!));
                    __builder.CloseComponent();
                }
            }

            // 创建一个flex容器来放置前缀、数字框和单位
            __builder.OpenElement(25, "div");
            __builder.AddAttribute(26, "class", IsInTable ? "" : "d-flex align-items-center");

            // 前缀文本
            if (!string.IsNullOrEmpty(Question!.prefix_text))
            {
                __builder.OpenElement(27, "span");
                __builder.AddAttribute(28, "class", "mr-2");
                __builder.AddContent(29, Question!.prefix_text);
                __builder.CloseElement();
            }

            // 数字输入框
            __builder.OpenElement(30, "div");
            __builder.AddAttribute(31, "style", IsInTable ? "" : $"width: {Question!.text_width ?? 100}%");
            // Value and ValueChanged are wired separately rather than two-way bound, so the
            // displayed value changes only through OnValueChanged or the service-sync paths.
            __builder.OpenComponent<global::MudBlazor.MudNumericField<decimal?>>(32);
            __builder.AddComponentParameter(33, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Nullable<decimal>>(_localDisplayValue));
            __builder.AddComponentParameter(34, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<System.Nullable<decimal>>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Nullable<decimal>>(this, OnValueChanged)));
            __builder.AddComponentParameter(35, "Min", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Nullable<decimal>>(Question!.number_min));
            __builder.AddComponentParameter(36, "Max", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Nullable<decimal>>(Question!.number_max));
            // Builds a fixed-point format from the decimal places, for example 2 gives "F2".
            __builder.AddComponentParameter(37, "Format", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>($"F{Question!.number_decimal_places}"));
            __builder.AddComponentParameter(38, "Placeholder", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Question!.prompt_text ?? "请输入数值"));
            __builder.AddComponentParameter(39, "Required", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Question!.is_required == true));
            __builder.AddComponentParameter(40, "RequiredError", "此项为必填项");
            // The validation delegate is ValidateInput, which also updates _errorText as a side
            // effect.
            __builder.AddComponentParameter(41, "Validation", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<object>(new Func<decimal?, string>(ValidateInput)));
            __builder.AddComponentParameter(42, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Variant>(global::MudBlazor.Variant.Outlined));
            __builder.AddComponentParameter(43, "Margin", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Margin>(global::MudBlazor.Margin.Dense));
            __builder.AddComponentParameter(44, "Disabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Question!.is_disabled == true || IsReadOnly));
            // With Immediate set, ValueChanged fires on each keystroke rather than on blur, and
            // that is why the save is debounced.
            __builder.AddComponentParameter(45, "Immediate", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder.AddComponentParameter(46, "HelperText", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_errorText));
            __builder.AddComponentParameter(47, "Error", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(!string.IsNullOrEmpty(_errorText)));
            __builder.CloseComponent();
            __builder.CloseElement();

            // 量纲文本
            if (!string.IsNullOrEmpty(Question!.dimension_text))
            {
                __builder.OpenElement(48, "span");
                __builder.AddAttribute(49, "class", "ml-2");
                __builder.AddContent(50, Question!.dimension_text);
                __builder.CloseElement();
            }

            // 后缀文本（单位）
            if (!string.IsNullOrEmpty(Question!.suffix_text))
            {
                __builder.OpenElement(51, "span");
                __builder.AddAttribute(52, "class", "ml-2");
                __builder.AddContent(53, Question!.suffix_text);
                __builder.CloseElement();
            }

            __builder.CloseElement();

            __builder.CloseElement();

            __builder.CloseElement();

            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Null when there is no service, which the render check treats as visible.
    /// </summary>
    private bool? QuestionDisplayStatus => FormSetService?.TryGetQuestionStatus(Question!, SubCardId);

    // 辅助属性：检查是否有有效值
    private bool HasValue => _localDisplayValue != null;

    protected override async Task OnPageInitializedAsync()
    {
        await base.OnPageInitializedAsync();

        _logger.LogInformation("DorrinorFormQuestionNumber - {DisplayName} - {Id} 初始化", Question!.display_name, Question.id);

        if (FormSetService != null)
        {
            // Subscribed once here and removed in OnPageDisposedAsync. This lets changes made
            // elsewhere in the form reach this field.
            FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
        }

        // ✅ 初始化防抖定时器
        _debounceTimer = new Timer(500) { AutoReset = false }; // 500ms 防抖
        // Elapsed runs on a thread-pool thread, so the work is marshalled through InvokeAsync. The
        // value is validated again when the timer fires, using whatever the user typed last.
        _debounceTimer.Elapsed += async (sender, e) =>
        {
            try
            {
            await InvokeAsync(async () =>
            {
                // ✅ 非法值不保存
                string vResult = ValidateInput(_localDisplayValue);
                if (string.IsNullOrEmpty(vResult))
                {
                    // 防抖后自动保存
                    bool vResult2 = await SetQuestionValueSafeAsync(_localDisplayValue, SubCardId);
                    if (vResult2)
                    {
                        _logger.LogWarning("DorrinorFormQuestionNumber - {DisplayName} - {Id} = {Value} 保存完成", Question!.display_name, Question.id, _localDisplayValue?.ToString());
                        FormSetService?.NotifyQuestionValueChanged();
                    }
                }
            });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "DorrinorFormQuestionNumber - {DisplayName} - {Id} 防抖保存失败", Question?.display_name, Question?.id);
            }
        };

        // ✅ 只在初始化时设置一次默认值，避免在 ShouldRender 中重复设置
        var currentValue = ConvertToDecimal(FormSetService?.GetQuestionValue(Question!, SubCardId));
        // The default applies only when nothing is stored. For example, stored null with default
        // 37.5 shows 37.5 and saves it with rules off and no change notification.
        if (currentValue == null && Question!.number_default_value.HasValue)
        {
            // 如果当前值为空且有默认值，则设置默认值
            _localDisplayValue = Question.number_default_value;
            bool vResult2 = await SetQuestionValueSafeAsync(Question.number_default_value, SubCardId, false);
            if (vResult2)
            {
                _logger.LogInformation("DorrinorFormQuestionNumber - {DisplayName} - {Id} 设置默认值: {DefaultValue}", Question!.display_name, Question.id, Question.number_default_value);
            }
        }
        else
        {
            _localDisplayValue = currentValue;
            _logger.LogInformation("DorrinorFormQuestionNumber - {DisplayName} - {Id} 使用现有值: {Value}", Question!.display_name, Question.id, _localDisplayValue);
        }
    }

    /// <summary>
    /// Runs whenever any question in the form reports a change, not only this one. It therefore
    /// rereads this question's own value from the service.
    /// </summary>
    private void HandleFormValueChanged()
    {
        var serviceValue = ConvertToDecimal(FormSetService?.GetQuestionValue(Question!, SubCardId));
        // An enabled timer means a local edit has not been saved yet. Syncing now would replace
        // the typed number with the older service value.
        var isDebouncing = _debounceTimer?.Enabled ?? false;

        _logger.LogInformation($"[{Question!.display_name}] HandleFormValueChanged triggered. ServiceValue={serviceValue}, Current LocalValue={_localDisplayValue}, IsUserInputPending={isDebouncing}");

        // ✅ 只在用户没有正在输入时才更新（防抖期间跳过）
        if (!isDebouncing)
        {
            // ✅ 只有当值真的不同时才更新
            if (_localDisplayValue != serviceValue)
            {
                // ✅ 避免将默认值覆盖掉用户已有值
                bool shouldSync = true;
                // Blocks only the case where a non-default local value would be replaced by the
                // default. For example, with default 60, local 80 and service 60 keeps 80, local
                // 60 and service 45 syncs to 45, and local null always syncs.
                if (_localDisplayValue != null && Question!.number_default_value != null && 
                    serviceValue != null && !_localDisplayValue.Equals(Question.number_default_value.Value) && 
                    serviceValue.Equals(Question.number_default_value.Value))
                {
                    shouldSync = false;
                    _logger.LogInformation($"[{Question.display_name}] HandleFormValueChanged: 保护用户值 {_localDisplayValue}，不被默认值 {serviceValue} 覆盖");
                }

                if (shouldSync)
                {
                    _logger.LogInformation($"[{Question!.display_name}] HandleFormValueChanged: SYNCING LocalValue from ServiceValue. Old Local={_localDisplayValue}, New Service={serviceValue}");
                    _localDisplayValue = serviceValue;
                    // Re-running validation here only refreshes _errorText for the synced value;
                    // the returned message is not used.
                    ValidateInput(_localDisplayValue); // 重新验证
                }
            }
        }

        // A re-render is queued even when nothing synced, but ShouldRender still decides whether
        // output actually changes.
        InvokeAsync(StateHasChanged);
    }

    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();
    }

    // ✅ 优化：移除 ShouldRender 中的副作用，只负责判断是否需要重新渲染
    protected override bool ShouldRender()
    {
        // 检查关键状态（在方法开头取当前值，供后续比较与保存）
        var currentValue = _localDisplayValue;
        // The visibility snapshot can be null, true or false, and the hide-clearing below reacts
        // only to true changing to false.
        var currentVisibility = QuestionDisplayStatus;
        bool currentDisabled = Question!.is_disabled == true || IsReadOnly;

        // 检查题目是否变化（题目ID、SubCardId）
        bool hasQuestionChanged = _previousQuestionId != Question!.id ||
                                  _previousSubCardId != SubCardId;

        // A change of question or sub card resets all snapshots and always renders, so stale
        // comparisons from the old question cannot suppress the first render.
        if (hasQuestionChanged)
        {
            // 更新记录的状态
            _previousQuestionId = Question.id;
            _previousSubCardId = SubCardId;
            _previousValue = currentValue;
            _previousVisibility = currentVisibility;
            _previousDisabled = currentDisabled;
            return true;
        }

        // 检查值是否变化
        bool valueChanged = !Equals(_previousValue, currentValue);
        bool disabledChanged = _previousDisabled != currentDisabled;

        // 单独检查可见性变化（用于隐藏后清值，但不影响其他判断）
        bool visibilityChanged = _previousVisibility != currentVisibility;

        // ✅ 当题目会隐藏时，清除其答案值
        if (visibilityChanged && _previousVisibility == true && currentVisibility == false && _localDisplayValue != null)
        {
            _debounceTimer?.Stop();
            _localDisplayValue = null;
            // The null write runs fire-and-forget with rules triggered. _previousValue keeps the
            // old number, so the next ShouldRender sees the change to null and renders again.
            _ = InvokeAsync(async () =>
            {
                var vResult = await SetQuestionValueSafeAsync(null, SubCardId);
                if (vResult)
                    FormSetService?.NotifyQuestionValueChanged();
            });
        }

        // A render happens if the value, visibility or disabled state moved. Snapshots update only
        // then, so small repeated changes are still measured from the last rendered state.
        var result = valueChanged || visibilityChanged || disabledChanged;

        if (result)
        {
            // 更新记录的值
            _previousValue = currentValue;
            _previousDisabled = currentDisabled;
            _previousVisibility = currentVisibility;
        }

        return result;
    }

    /// <summary>
    /// Checks run in a fixed order: empty and required first, then the minimum, then the maximum.
    /// With min 0 and max 200, -1 gets the minimum message, 250 gets the maximum message, and null
    /// gets the required message only when the question is required.
    /// </summary>
    private string ValidateInput(decimal? value)
    {
        if (value == null)
        {
            if (Question!.is_required == true)
            {
                _errorText = "此项为必填项";
                return _errorText;
            }
            _errorText = string.Empty;
            return string.Empty;
        }

        if (Question!.number_min.HasValue && value < Question.number_min.Value)
        {
            _errorText = $"输入值不能小于 {Question.number_min.Value}";
            return _errorText;
        }
        if (Question!.number_max.HasValue && value > Question.number_max.Value)
        {
            _errorText = $"输入值不能大于 {Question.number_max.Value}";
            return _errorText;
        }

        _errorText = string.Empty;
        return string.Empty;
    }

    /// <summary>
    /// 值变更事件 - 使用防抖避免无限循环
    /// </summary>
    private Task OnValueChanged(decimal? newValue)
    {
        // ✅ 如果有小数位数限制，先进行四舍五入
        if (newValue.HasValue && Question!.number_decimal_places.HasValue)
        {
            // AwayFromZero rounding means that with one decimal place 2.45 becomes 2.5, and with
            // zero places 2.5 becomes 3 rather than 2.
            newValue = Math.Round(newValue.Value, (int)Question.number_decimal_places.Value, MidpointRounding.AwayFromZero);
        }
        
        // The value is stored and shown even when invalid, and the timer handler later refuses to
        // save it.
        _localDisplayValue = newValue;
        ValidateInput(newValue);

        // ✅ 重置定时器，实现防抖
        _debounceTimer?.Stop();
        // Stop followed by Start restarts the full 500 ms countdown. For example, typing 1, 12 and
        // 123 less than 500 ms apart produces one save, of 123.
        _debounceTimer?.Start();

        return Task.CompletedTask;
    }

    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        return base.OnAfterRenderAsync(firstRender);
    }

    protected override async Task OnPageDisposedAsync()
    {
        await base.OnPageDisposedAsync();
        // Whether a save is pending is read before the timer is disposed. The last valid unsaved
        // edit is then written directly instead of being lost.
        bool pending = _debounceTimer?.Enabled ?? false;
        _debounceTimer?.Dispose();
        if (pending && string.IsNullOrEmpty(ValidateInput(_localDisplayValue)) && await SetQuestionValueSafeAsync(_localDisplayValue, SubCardId))
            FormSetService?.NotifyQuestionValueChanged();
        _logger.LogInformation("DorrinorFormQuestionNumber - {DisplayName} - {Id} 销毁", Question!.display_name, Question.id);
        if (FormSetService != null)
        {
            FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
        }
    }

    /// <summary>
    /// 安全地设置题目答案值，自动处理记录不存在的异常
    /// </summary>
    private async Task<bool> SetQuestionValueSafeAsync(object? value, Guid? subCardId = null, bool triggerRules = true)
    {
        if (FormSetService == null)
            return false;

        try
        {
            await FormSetService.SetQuestionValue(Question!, value, subCardId ?? SubCardId, triggerRules);
            return true;
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogError(ex, "DorrinorFormQuestionNumber - {DisplayName} - {Id} 设置题目答案失败：数据记录未找到", Question!.display_name, Question.id);
            inj_snackbar.Add("数据记录未找到，请刷新页面后重试", MudBlazor.Severity.Error);
            return false;
        }
    }

    /// <summary>
    /// 安全地转换object到decimal，处理各种可能的数据库返回类型
    /// </summary>
    private decimal? ConvertToDecimal(object? value)
    {
        // Handles decimal, double, float, int and long, plus strings that parse under the current
        // culture, for example "12.5" gives 12.5. Convert.ToDecimal throws OverflowException for a
        // double or float that is NaN or outside the decimal range.
        if (value == null)
            return null;

        // 如果已经是decimal类型，直接返回
        if (value is decimal decimalValue)
            return decimalValue;

        // 如果是double类型
        if (value is double doubleValue)
            return Convert.ToDecimal(doubleValue);

        // 如果是float类型
        if (value is float floatValue)
            return Convert.ToDecimal(floatValue);

        // 如果是int类型
        if (value is int intValue)
            return Convert.ToDecimal(intValue);

        // 如果是long类型
        if (value is long longValue)
            return Convert.ToDecimal(longValue);

        // 如果是字符串类型，尝试解析
        if (value is string stringValue && decimal.TryParse(stringValue, out var parsedDecimal))
            return parsedDecimal;

        // Any other type, such as short or bool, and any unparseable string are logged and treated
        // as empty.
        _logger.LogWarning("无法将值 '{Value}' (类型: {Type}) 转换为 decimal", value, value.GetType().Name);
        return null;
    }
}
