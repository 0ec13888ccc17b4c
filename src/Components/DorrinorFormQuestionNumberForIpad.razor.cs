/*
 * Renders one numeric form question as a MudBlazor numeric field and keeps its answer in step with
 * the shared form service. Typing updates a local display value at once, validates it and restarts
 * a 500 ms one-shot timer. When the timer fires, the value is checked again, saved through the
 * service with rules triggered, and the rest of the form is notified. Values changed elsewhere in
 * the form arrive through the service's event and replace the local value unless a save is still
 * pending. ShouldRender compares a cached value and visibility so the field redraws only when one
 * of them changes, and it clears the stored answer when the question turns hidden.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.Models;
using System;
using Dorrinor.FormSetLib.Utils;
using MudBlazor;
using Microsoft.EntityFrameworkCore;
using Dorrinor.Core.FormSetDC;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Microsoft.Extensions.Configuration;
using Dorrinor.Core.Services;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using System.Runtime.ExceptionServices;

namespace Dorrinor.FormSetLib.Components
{
    /// <summary>
    /// Lifecycle work happens in the OnPageInitializedAsync and OnPageDisposedAsync overrides of
    /// Base: setup, subscription and timer creation on init, and teardown on dispose.
    /// </summary>
    public class DorrinorFormQuestionNumberForIpad : Base, IAsyncDisposable
    {
        #region 节数属性
        [Inject] ILogger<DorrinorFormQuestionNumberForIpad> _logger { get; set; } = default!;
        [Inject] ILoggerFactory inj_loggerFactory { get; set; } = default!;
        [Inject] IJSRuntime inj_jsRuntime { get; set; } = default!;
        [Inject] MudBlazor.ISnackbar inj_snackbar { get; set; } = default!;
        [Inject] IDialogService inj_dialogService { get; set; } = default!;
        [Inject] IStaticDataService inj_staticDataService { get; set; } = default!;
        [Inject] IConfiguration inj_configuration { get; set; } = default!;
        [Inject] IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = default!;


        /// <summary>
        /// Reads, writes, visibility checks and the form-wide change event all go through this
        /// cascaded service; when it is null, saves return false and the question counts as
        /// visible.
        /// </summary>
        [CascadingParameter(Name = "FormSetService")]
        [EditorRequired]
        public IFormsetService FormSetService { get; set; } = default!;

        /// <summary>
        /// Passed with every read, write and visibility check on the service, so each call targets
        /// this sub card's answer.
        /// </summary>
        [CascadingParameter(Name = "SubCardId")]
        [EditorRequired]
        public Guid? SubCardId { get; set; } = default!;

        [Parameter, EditorRequired] public form_question Question { get; set; } = default!;
        [Parameter] public int HierarchyLevel { get; set; }
        [Parameter] public AdaptiveDeviceType AdaptiveDeviceType { get; set; }
        [Parameter] public bool IsInTable { get; set; }

        /// <summary>
        /// Cascaded read-only flag: it disables the field and makes OnValueChanged drop input.
        /// </summary>
        [CascadingParameter(Name = "IsReadOnlyEvent")]
        private bool IsReadOnly { get; set; }

        /// <summary>
        /// One-shot 500 ms debounce timer; while it is Enabled a save is pending, and
        /// HandleFormValueChanged leaves the local value alone.
        /// </summary>
        private System.Timers.Timer? _debounceTimer;
        /// <summary>
        /// The field binds to this value, which holds the latest rounded entry before it is saved,
        /// so it can differ from the service value for up to 500 ms.
        /// </summary>
        private decimal? _localDisplayValue; // 本地值，用于立即更新UI

        // ⭐️ 渲染优化：缓存上次的值和可见性状态
        private decimal? _previousValue;
        /// <summary>
        /// Together with _previousValue, these fields are the snapshot that ShouldRender compares
        /// against and updates; _previousVisibility starts null, so the first status seen counts as
        /// a change.
        /// </summary>
        private bool? _previousVisibility;
        private Guid _previousQuestionId;
        private Guid? _previousSubCardId;



        #endregion

        #region 计算属性
        // 使用不同的变量名来避免Razor组件中的语法冲突
        // Razor组件中不能声明带有访问修饰符的局部变量
        private string _style => $"width: {Question?.text_width ?? 100}%"; // 默认宽度为100%

        /// <summary>
        /// A null status, or no service, counts as visible: only an explicit false hides the
        /// question in BuildRenderTree.
        /// </summary>
        private bool? QuestionDisplayStatus => FormSetService?.TryGetQuestionStatus(Question, SubCardId);
        /// <summary>
        /// Set as a side effect of every ValidateInput call and shown as the field's helper text
        /// and error state; a change here alone does not make ShouldRender return true.
        /// </summary>
        private string _errorText = string.Empty;
        #endregion

        #region 渲染
        /// <summary>
        /// The render tree is hand-written with fixed sequence numbers so Blazor's diff can match
        /// elements between renders; everything except the trailing style block is skipped when the
        /// question is hidden.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (QuestionDisplayStatus != false)
            {
                builder.OpenElement(0, "div");
                // Column class from integer division: placeholder_width_ratio 2 gives col-6 and 3
                // gives col-4; inside a table no column class is set.
                builder.AddAttribute(1, "class", IsInTable ? "" : $"col-{12 / Question.placeholder_width_ratio}");
                // The offset applies only outside tables, e.g. offset 20 appends "
                // margin-left:20px;" to the padding style.
                var offsetStyle = IsInTable || !Question.offset.HasValue ? "" : $" margin-left:{Question.offset}px;";
                builder.AddAttribute(2, "style", "padding: 6px 8px;margin-bottom:1.1rem;" + offsetStyle);
                if (!IsInTable)
                {
                    builder.OpenComponent<MudText>(3);
                    // The title is omitted in table cells; a red asterisk marks required
                    // questions, and the debug suffix shows the question id.
                    builder.AddAttribute(4, "ChildContent", (RenderFragment)(titleBuilder =>
                    {
                        if (Question.is_required)
                        {
                            titleBuilder.AddMarkupContent(5, "<span style=\"color:red\">* </span>");
                        }
                        titleBuilder.AddContent(6, Question.display_name);
                        if (ShowDebugInfo)
                        {
                            titleBuilder.OpenElement(7, "span");
                            titleBuilder.AddContent(8, " - ");
                            titleBuilder.AddContent(9, Question.id);
                            titleBuilder.CloseElement();
                        }
                    }));
                    builder.CloseComponent();
                }

                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "question-content");
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "style", "width:80%;margin-top: 0.2rem;");
                // Optional label above the input, shown either as a tip label or as label_text
                // rendered as HTML.
                if (Question.is_show_label)
                {
                    if (Question.is_tip_label)
                    {
                        builder.OpenComponent<DorrinorQuestionTipLabel>(14);
                        builder.AddComponentParameter(15, "LabelText", Question.label_text);
                        builder.CloseComponent();
                    }
                    else
                    {
                        builder.OpenComponent<Dorrinor.HtmlEditor.MudHtmlViewer>(16);
                        builder.AddComponentParameter(17, "Html", Question.label_text);
                        builder.CloseComponent();
                    }
                }

                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", IsInTable ? "" : "d-flex align-items-center");
                if (!string.IsNullOrEmpty(Question.prefix_text))
                {
                    builder.OpenElement(20, "span");
                    builder.AddAttribute(21, "class", "mr-2");
                    builder.AddContent(22, Question.prefix_text);
                    builder.CloseElement();
                }

                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "style", "width:80%");
                builder.OpenComponent<MudNumericField<decimal?>>(25);
                // Binds to the local value rather than the service value, so typed input shows at
                // once while the save waits for the debounce timer.
                builder.AddComponentParameter(26, "Value", _localDisplayValue);
                builder.AddComponentParameter(27, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, OnValueChanged));
                builder.AddComponentParameter(28, "Min", Question.number_min);
                builder.AddComponentParameter(29, "Max", Question.number_max);
                // Display format comes from the decimal places setting, e.g. 2 gives "F2"; the
                // value itself is rounded separately in OnValueChanged.
                builder.AddComponentParameter(30, "Format", $"F{Question.number_decimal_places}");
                builder.AddComponentParameter(31, "Placeholder", Question.prompt_text ?? "请输入数值");
                builder.AddComponentParameter(32, "Required", Question.is_required);
                builder.AddComponentParameter(33, "RequiredError", "此项为必填项");
                // ValidateInput is reused as the field's validation function, so field validation
                // also refreshes _errorText.
                builder.AddComponentParameter(34, "Validation", (object)new Func<decimal?, string>(ValidateInput));
                builder.AddComponentParameter(35, "Variant", Variant.Outlined);
                builder.AddComponentParameter(36, "Margin", Margin.Dense);
                builder.AddComponentParameter(37, "Disabled", Question.is_disabled || IsReadOnly);
                // Immediate makes ValueChanged fire as the user types instead of on blur, which is
                // why saves go through the debounce timer.
                builder.AddComponentParameter(38, "Immediate", true);
                builder.AddComponentParameter(39, "HelperText", _errorText);
                builder.AddComponentParameter(40, "Error", !string.IsNullOrEmpty(_errorText));
                builder.CloseComponent();
                builder.CloseElement();

                if (!string.IsNullOrEmpty(Question.dimension_text))
                {
                    builder.OpenElement(41, "span");
                    builder.AddAttribute(42, "class", "ml-2");
                    builder.AddAttribute(43, "style", "font-size: 1.2rem;");
                    builder.AddContent(44, Question.dimension_text);
                    builder.CloseElement();
                }
                if (!string.IsNullOrEmpty(Question.suffix_text))
                {
                    builder.OpenElement(45, "span");
                    builder.AddAttribute(46, "class", "ml-2");
                    builder.AddAttribute(47, "style", "font-size: 1.2rem;");
                    builder.AddContent(48, Question.suffix_text);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            // This block sits outside the visibility check and has its own sequence number, so it
            // is emitted even when the question is hidden.
            builder.AddMarkupContent(49, "<style>\n    .mud-input{\n        line-height: 2.5rem!important;\n    }\n</style>");
        }
        #endregion

        #region 生命周期方法
        /// <summary>
        /// Runs once: subscribes to form-wide changes, builds the debounce timer, then loads the
        /// stored answer or falls back to the default.
        /// </summary>
        protected override async Task OnPageInitializedAsync()
        {
            await base.OnPageInitializedAsync();
            _logger.LogInformation($"DorrinorFormQuestionNumber - {Question.display_name} - {Question.id} 初始化");
            if (FormSetService is not null)
            {
                FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
            }

            // AutoReset false makes the timer fire once per Start; because OnValueChanged restarts
            // it, only the last entry in a 500 ms quiet window is saved.
            _debounceTimer = new System.Timers.Timer(500) { AutoReset = false };
            _debounceTimer.Elapsed += async (sender, e) => // 双向绑定触发回调
            {
                // Catches errors that SetQuestionValueSafeAsync lets through, i.e. anything other
                // than InvalidOperationException; they are only logged.
                try
                {
                // Elapsed runs on a thread pool thread, so the work is marshalled through
                // InvokeAsync onto the renderer's context before it touches component state. The
                // value is revalidated at fire time, and an invalid value is not saved.
                await InvokeAsync(async () =>
                {
                    var validationError = ValidateInput(_localDisplayValue);
                    if (string.IsNullOrEmpty(validationError))
                    {
                        var saveSuccess = await SetQuestionValueSafeAsync(_localDisplayValue, SubCardId, triggerRules: true);
                        if (saveSuccess)
                        {
                            _logger.LogWarning($"DorrinorFormQuestionNumber - {Question.display_name} - {Question.id} = {_localDisplayValue?.ToString()} 保存完成");
                            // The form is notified only after a successful save, so listeners read
                            // the new value from the service.
                            FormSetService?.NotifyQuestionValueChanged();
                        }
                    }
                });
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"DorrinorFormQuestionNumber - {Question.display_name} - {Question.id} 保存失败");
                }
            };
            // 读取题目的值
            var orgValue = ConvertToDecimal(FormSetService?.GetQuestionValue(Question, SubCardId)); // 先查一次，触发EfCoreAccessor的异步查询
            // The default applies only when nothing usable is stored: a missing value and one
            // ConvertToDecimal cannot read both give null. The default is shown at once and saved
            // with rules, and the local value keeps the default even if that save fails.
            if (orgValue == null && Question.number_default_value is not null)
            {
                _localDisplayValue = Question.number_default_value;
                var saveComplete = await SetQuestionValueSafeAsync(Question.number_default_value, SubCardId, triggerRules: true);
                if (saveComplete)
                {
                    _logger.LogInformation($"DorrinorFormQuestionNumber - {Question.display_name} - {Question.id} 设置默认值: {Question.number_default_value}");
                }
            }
            else
            {
                _localDisplayValue = orgValue;
            }
        }

        // ⭐️ 新增：处理表单值变化的私有方法
        private void HandleFormValueChanged()
        {
            // Raised for any question change in the form, so this handler re-reads this question's
            // value each time. While a debounced save is pending the unsaved entry wins; otherwise
            // a differing service value replaces it and is revalidated to refresh _errorText.
            var newValue = ConvertToDecimal(FormSetService?.GetQuestionValue(Question, SubCardId));

            // 【防抖期间跳过 StateHasChanged，避免覆盖用户正在输入的值】
            if (!(_debounceTimer?.Enabled ?? false))
            {
                // 值变化时，重新验证输入
                if (_localDisplayValue != newValue)
                {
                    _localDisplayValue = newValue;
                    ValidateInput(_localDisplayValue);
                }
            }
            // A render is always requested, even when the value is unchanged, because visibility
            // may have changed; ShouldRender then decides whether to redraw.
            InvokeAsync(StateHasChanged); // 满足transition机制的触发。需要调用 InvokeAsync来满足Blazor的同步上下文要求
        }
        protected override async Task OnParametersSetAsync()
        {
            await base.OnParametersSetAsync();
        }

        /// <summary>
        /// Returns true only when the question or sub card changed, or when the local value or
        /// visibility differs from the last snapshot; each true result updates the snapshot. Blazor
        /// does not consult it for the first render.
        /// </summary>
        protected override bool ShouldRender()
        {
            var currentValue = _localDisplayValue;
            var currentVisibility = QuestionDisplayStatus;
            // 检查是否切换了问题或子卡片
            if (_previousQuestionId != Question.id ||
                _previousSubCardId != SubCardId)
            {
                // Switching question or sub card reseeds the whole snapshot and forces a render;
                // the hide check below is skipped for that call.
                _previousQuestionId = Question.id;
                _previousSubCardId = SubCardId;
                _previousValue = currentValue;
                _previousVisibility = currentVisibility;
                return true;
            }
            // Object.Equals treats two nulls as equal and compares boxed decimals by value, e.g.
            // 1.5 and 1.50 are equal.
            bool valueChanged = !Object.Equals(_previousValue, currentValue);
            bool visibilityChanged = _previousVisibility != currentVisibility;

            // 当组件从显示变为隐藏时，清空已填写的值
            if (visibilityChanged && _previousVisibility == true && currentVisibility == false)
            {
                // A null-to-false change does not clear anything, and nothing is saved when the
                // field is already empty.
                if (_localDisplayValue != null)
                {
                    // Stopping the timer cancels a pending debounced save, so it cannot write the
                    // old value back after the null is saved.
                    _debounceTimer?.Stop();
                    _localDisplayValue = null;
                    // Runs fire-and-forget because ShouldRender is synchronous; the null save
                    // triggers rules and, on success, notifies the form.
                    _ = InvokeAsync(async () =>
                    {
                        var isSave = await SetQuestionValueSafeAsync(null, SubCardId, true);
                        if (isSave)
                        {
                            FormSetService?.NotifyQuestionValueChanged();
                        }
                    });
                }
            }
            // 只有值或可见性确实发生变化时才重新渲染
            if (valueChanged || visibilityChanged)
            {
                // currentValue was captured before the clearing step, so after a clear the
                // snapshot still holds the old value, and the next check sees the change to null
                // and renders again.
                _previousValue = currentValue;
                _previousVisibility = currentVisibility;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns the first failing rule's message, or empty when valid, and stores it in
        /// _errorText. Null fails only if the question is required; then min and max are checked,
        /// both inclusive, e.g. with min 0 and max 100, -1 and 101 fail while 0 and 100 pass.
        /// </summary>
        private string ValidateInput(decimal? value)
        {
            if (value is null)
            {
                if (Question.is_required)
                {
                    _errorText = "此项为必填项";
                    return _errorText;
                }
                _errorText = string.Empty;
                return string.Empty;
            }
            if (Question.number_min is not null && value < Question.number_min)
            {
                _errorText = $"输入值不能小于 {Question.number_min}";
                return _errorText;
            }
            if (Question.number_max is not null && value > Question.number_max)
            {
                _errorText = $"输入值不能大于 {Question.number_max}";
                return _errorText;
            }

            _errorText = string.Empty;
            return string.Empty;
        }
        /// <summary>
        /// Keeps edits local: it rounds, validates and restarts the debounce timer, leaving the
        /// save to the timer. In read-only mode input is dropped and the local value is not
        /// changed.
        /// </summary>
        private Task OnValueChanged(decimal? newValue)
        {
            if (IsReadOnly)
                return Task.CompletedTask;

            // 应用精度处理
            if (newValue.HasValue && Question.number_decimal_places.HasValue)
            {
                // AwayFromZero rounding: with 2 places, 1.245 becomes 1.25 and -1.245 becomes
                // -1.25, where default banker's rounding would give 1.24.
                newValue = Math.Round(newValue.Value, (int)Question.number_decimal_places.Value, MidpointRounding.AwayFromZero);
            }

            // 更新本地值，但不触发表单级别的变更事件
            _localDisplayValue = newValue;
            ValidateInput(newValue);
            // Stop then Start restarts the full 500 ms interval on every keystroke.
            _debounceTimer?.Stop();
            _debounceTimer?.Start();
            return Task.CompletedTask;
        }
        protected override Task OnAfterRenderAsync(bool firstRender)
        {
            return base.OnAfterRenderAsync(firstRender);
        }

        /// <summary>
        /// Disposes the timer and removes the event handler, so the service no longer calls into
        /// this instance after disposal.
        /// </summary>
        protected override async Task OnPageDisposedAsync()
        {
            await base.OnPageDisposedAsync();
            _debounceTimer?.Dispose();
            _logger.LogInformation($"DorrinorFormQuestionNumber - {Question.display_name} - {Question.id} 销毁");
            if (FormSetService is not null)
            {
                FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
            }
        }
        /// <summary>
        /// Wraps SetQuestionValue and returns false when there is no service or the record is
        /// missing (InvalidOperationException, logged and shown in a snackbar); other exceptions
        /// reach the caller. A null subCardId falls back to the cascaded SubCardId.
        /// </summary>
        private async Task<bool> SetQuestionValueSafeAsync(object? value, Guid? subCardId = null, bool triggerRules = true)
        {
            if (FormSetService is null) { return false; }
            try
            {
                await FormSetService.SetQuestionValue(Question, value, subCardId ?? SubCardId, triggerRules);
                return true;
            }
            catch (InvalidOperationException ex)
            {
                _logger.LogError(ex, $"DorrinorFormQuestionNumber - {Question.display_name} - {Question.id} 设置题目答案失败：数据记录未找到");
                // 给用户友好的提示
                inj_snackbar.Add("数据记录未找到，请刷新页面后重试", Severity.Error);
                return false;
            }
        }

        /// <summary>
        /// 将值安全地转换为decimal类型
        /// </summary>
        /// <param name="value">要转换的值，可以是decimal、double、float、int、long或string类型</param>
        /// <returns>转换后的decimal值，如果转换失败则返回null</returns>
        private decimal? ConvertToDecimal(object? value)
        {
            // 如果值为null，直接返回null
            if (value is null)
                return null;
            // 如果值已经是decimal类型，直接返回
            if (value is decimal decimalValue)
                return decimalValue;

            // 处理double类型
            // 使用Convert.ToDecimal方法进行转换
            if (value is double doubleValue)
                return Convert.ToDecimal(doubleValue);

            // 处理float类型
            // 使用Convert.ToDecimal方法进行转换
            if (value is float floatValue)
                return Convert.ToDecimal(floatValue);

            // 处理int类型
            // 使用Convert.ToDecimal方法进行转换
            if (value is int intValue)
                return Convert.ToDecimal(intValue);

            // 处理long类型
            // 使用Convert.ToDecimal方法进行转换
            if (value is long longValue)
                return Convert.ToDecimal(longValue);

            // 处理string类型
            // 尝试解析字符串为decimal值
            if (value is string stringValue && decimal.TryParse(stringValue, out var stringDecimal))
                return stringDecimal;

            // 处理其他所有类型的兜底情况
            // 记录警告日志，说明无法转换的值的类型和内容
            _logger.LogWarning("无法将值 '{Value}' (类型: {Type}) 转换为 decimal",
                value, value.GetType().Name);
            // Reached by unsupported types and by strings that decimal.TryParse rejects under the
            // current culture, so both read as empty. Doubles and floats outside decimal's range,
            // NaN or infinity never get here, because Convert.ToDecimal throws OverflowException
            // for them.
            return null;
        }

        #endregion
    }
}
