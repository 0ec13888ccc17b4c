/*
 * Renders one numeric form question as a Blazor component. It shows either a single decimal field
 * or, when the display component is "number-time", separate hour, minute and second fields whose
 * total is converted into the unit named by the dimension text. Edits update a local value and are
 * validated at once, then written to the cascaded form service after a 500 ms pause or straight
 * away on blur. A write can be refused by the answer-clear confirmation, which restores the stored
 * value. The component also listens to the service's value-changed event to pick up outside
 * changes, and ShouldRender limits redraws to changes in value, visibility, disabled state or
 * question identity.
 */
using Dorrinor.Core.FormSetDC;
using Dorrinor.FormSetLib.Base;
using Dorrinor.FormSetLib.Components.Tip;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.HtmlEditor;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using System;
using System.Threading.Tasks;

namespace Dorrinor.FormSetLib.Components.Question;

/// <summary>
/// The debounce timer and the service subscription created in OnPageInitializedAsync are released
/// in OnPageDisposedAsync.
/// </summary>
public class DorrinorFormQuestionNumberForIpad : Base.Base, IAsyncDisposable
{
    #region 注入服务
    /// <summary>
    /// The answer is read from and saved to this service. When it is null nothing is loaded or
    /// saved, QuestionDisplayStatus is null so the question still renders, and
    /// SetQuestionValueSafeAsync returns false.
    /// </summary>
    [CascadingParameter(Name = "FormSetService")]
    [EditorRequired]
    public IFormsetService? FormSetService { get; set; }

    /// <summary>
    /// Passed with every read and write to the service so the answer is scoped to the enclosing
    /// sub-card; ShouldRender treats a change of it like a switch to a different question.
    /// </summary>
    [CascadingParameter(Name = "SubCardId")]
    [EditorRequired]
    public Guid? SubCardId { get; set; }  // 变为子卡片中的子问卷
    #endregion
    #region 参数
    [Parameter]
    [EditorRequired]
    public form_question Question { get; set; } = null!;

    /// <summary>
    /// 层级
    /// </summary>
    [Parameter]
    public int HierarchyLevel { get; set; }

    /// <summary>
    /// 自适应设备类型
    /// </summary>
    [Parameter]
    public AdaptiveDeviceType AdaptiveDeviceType { get; set; }

    /// <summary>
    /// 是否在表格内
    /// </summary>
    [Parameter]
    public bool IsInTable { get; set; } = false;
    #endregion

    #region 级联参数
    /// <summary>
    /// Disables every input and makes all change handlers ignore edits; it is also part of the
    /// disabled state that ShouldRender compares between renders.
    /// </summary>
    [CascadingParameter(Name = "IsReadOnlyEvent")]
    private bool IsReadOnly { get; set; }
    #endregion

    #region ILogger定义
    [Inject]
    private ILogger<DorrinorFormQuestionNumberForIpad> _logger { get; set; } = null!;
    [Inject]
    private ILoggerFactory inj_loggerFactory { get; set; } = null!;
    [Inject]
    private IJSRuntime inj_jsRuntime { get; set; } = null!;
    [Inject]
    private ISnackbar inj_snackbar { get; set; } = null!;
    [Inject]
    private IDialogService inj_dialogService { get; set; } = null!;
    [Inject]
    private Dorrinor.Core.Services.IStaticDataService inj_staticDataService { get; set; } = null!;
    [Inject]
    private Microsoft.Extensions.Configuration.IConfiguration inj_configuration { get; set; } = null!;
    [Inject]
    private IDbContextFactory<Dorrinor.Models.CubeDbContext> ContextFactory { get; set; } = null!;
    #endregion

    // Debounce相关
    private System.Timers.Timer? _debounceTimer;
    /// <summary>
    /// Captured only in the decimal branch of the render; OnBlurAsync checks it before forcing the
    /// field to update and rewriting its text.
    /// </summary>
    private MudNumericField<decimal?>? _numberField;
    /// <summary>
    /// Captured around whichever inputs are shown and handed, with the formatted value, to the
    /// setNestedInputValue JS call on blur.
    /// </summary>
    private ElementReference _numberInputContainer;

    // 样式属性
    private string _style => $"width: {Question?.text_width ?? 100}%";

    // 本地值
    private decimal? _localDisplayValue;
    /// <summary>
    /// Hour, minute and second inputs for time display; null means a blank box. When any part is
    /// set, BuildStoredValueFromTimeParts turns them into _localDisplayValue, which always stays in
    /// the question's own unit.
    /// </summary>
    private int? _timeHours;
    private int? _timeMinutes;
    private int? _timeSeconds;
    /// <summary>
    /// Written as a side effect by every validation path and read by the render for the field's
    /// error state and the time error line, so calling ValidateInput is also how the message is
    /// refreshed.
    /// </summary>
    private string _errorText = string.Empty;
    /// <summary>
    /// This and the following fields snapshot value, visibility, question id, sub-card and disabled
    /// state from the last render that ShouldRender allowed.
    /// </summary>
    private decimal? _previousValue;
    private bool? _previousVisibility;
    private Guid _previousQuestionId;
    private Guid? _previousSubCardId;
    private bool? _previousDisabled;
    /// <summary>
    /// Case-insensitive match that switches rendering, validation and value conversion over to the
    /// three time inputs.
    /// </summary>
    private bool IsTimeDisplay =>
        string.Equals(Question.display_component, "number-time", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Derived from the current local value and the suffix text; a non-null result adds a
    /// range-arrow span after the input.
    /// </summary>
    private string? SuffixArrow =>
        NumberSuffixDisplayHelper.GetArrow(_localDisplayValue, Question.suffix_text, Question.number_is_show_arrow ?? false);

    private string? SuffixDisplayText =>
        NumberSuffixDisplayHelper.FormatSuffix(Question.suffix_text, Question.number_is_show_brackets ?? false);

    /// <summary>
    /// Only an explicit false hides the question; null, as when there is no service, still renders
    /// it.
    /// </summary>
    private bool? QuestionDisplayStatus => FormSetService?.TryGetQuestionStatus(Question, SubCardId);

    /// <summary>
    /// Sequence numbers are fixed literals so Blazor's diff can match frames across renders, even
    /// where a branch skips some of them.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // 隐藏状态下不渲染
        if (QuestionDisplayStatus == false)
        {
            return;
        }

        // Table cells and a zero or missing offset get no left padding; an offset of 24 appends
        // padding-left:24px.
        var offsetStyle = IsInTable || Question.offset.GetValueOrDefault() == 0
            ? ""
            : $" padding-left:{Question.offset}px;";

        builder.OpenElement(0, "div");
        // Integer division on a 12-column grid: a width ratio of 3 gives col-4 and 2 gives col-6;
        // inside a table no column class is set.
        builder.AddAttribute(1, "class", IsInTable ? "" : $"col-{12 / Question.placeholder_width_ratio}");
        builder.AddAttribute(2, "style", "padding: 6px 8px;margin-bottom:1.1rem;" + offsetStyle);

        // 标题
        if (!IsInTable)
        {
            // Title shows a red asterisk when the question is required and, when ShowDebugInfo is
            // true, the question id after a dash.
            builder.OpenComponent<MudText>(3);
            builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(titleBuilder =>
            {
                if (Question.is_required == true)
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

        // 标签
        if (Question.is_show_label)
        {
            // A tip label uses the tip component; otherwise the label text is rendered as HTML
            // through the viewer.
            if (Question.is_tip_label)
            {
                builder.OpenComponent<DorrinorQuestionTipLabel>(14);
                builder.AddComponentParameter(15, "LabelText", Question.label_text);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<MudHtmlViewer>(16);
                builder.AddComponentParameter(17, "Html", Question.label_text);
                builder.CloseComponent();
            }
        }

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "question-number-input-row");

        // 前缀
        if (!string.IsNullOrEmpty(Question.prefix_text))
        {
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "question-number-inline-text mr-2");
            builder.AddContent(22, Question.prefix_text);
            builder.CloseElement();
        }

        builder.OpenElement(23, "div");
        // The container is rendered in both modes so the element reference always exists; in
        // decimal mode the null class attribute is left out of the markup.
        builder.AddAttribute(24, "class", IsTimeDisplay ? "question-number-time" : null);
        builder.AddAttribute(25, "style", "width:80%");
        builder.AddElementReferenceCapture(26, reference => _numberInputContainer = reference);

        if (IsTimeDisplay)
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "question-number-time__inputs");

            // 时
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "question-number-time__group");
            // Hours have a minimum of 0 but no maximum, unlike minutes and seconds, so totals
            // above a day are kept as entered. Each part's blur goes through OnBlurAsync, which in
            // time mode only flushes the pending value.
            builder.OpenComponent<MudNumericField<int?>>(31);
            builder.AddComponentParameter(32, "Value", _timeHours);
            builder.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<int?>(this, OnHoursChanged));
            builder.AddComponentParameter(34, "OnBlur", EventCallback.Factory.Create<FocusEventArgs>(this, OnBlurAsync));
            builder.AddComponentParameter(35, "Min", 0);
            builder.AddComponentParameter(36, "Placeholder", "时");
            builder.AddComponentParameter(37, "Variant", Variant.Outlined);
            builder.AddComponentParameter(38, "Margin", Margin.Dense);
            builder.AddComponentParameter(39, "Disabled", Question.is_disabled || IsReadOnly);
            builder.AddComponentParameter(40, "Immediate", true);
            builder.AddComponentParameter(41, "HideSpinButtons", true);
            builder.AddComponentParameter(42, "Class", "question-number-time__field");
            builder.CloseComponent();
            builder.AddMarkupContent(43, "<span class=\"question-number-time__label\">时</span>");
            builder.CloseElement();

            // 分
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "question-number-time__group");
            builder.OpenComponent<MudNumericField<int?>>(46);
            builder.AddComponentParameter(47, "Value", _timeMinutes);
            builder.AddComponentParameter(48, "ValueChanged", EventCallback.Factory.Create<int?>(this, OnMinutesChanged));
            builder.AddComponentParameter(49, "OnBlur", EventCallback.Factory.Create<FocusEventArgs>(this, OnBlurAsync));
            builder.AddComponentParameter(50, "Min", 0);
            builder.AddComponentParameter(51, "Max", 59);
            builder.AddComponentParameter(52, "Placeholder", "分");
            builder.AddComponentParameter(53, "Variant", Variant.Outlined);
            builder.AddComponentParameter(54, "Margin", Margin.Dense);
            builder.AddComponentParameter(55, "Disabled", Question.is_disabled || IsReadOnly);
            builder.AddComponentParameter(56, "Immediate", true);
            builder.AddComponentParameter(57, "HideSpinButtons", true);
            builder.AddComponentParameter(58, "Class", "question-number-time__field");
            builder.CloseComponent();
            builder.AddMarkupContent(59, "<span class=\"question-number-time__label\">分</span>");
            builder.CloseElement();

            // 秒
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "question-number-time__group");
            builder.OpenComponent<MudNumericField<int?>>(62);
            builder.AddComponentParameter(63, "Value", _timeSeconds);
            builder.AddComponentParameter(64, "ValueChanged", EventCallback.Factory.Create<int?>(this, OnSecondsChanged));
            builder.AddComponentParameter(65, "OnBlur", EventCallback.Factory.Create<FocusEventArgs>(this, OnBlurAsync));
            builder.AddComponentParameter(66, "Min", 0);
            builder.AddComponentParameter(67, "Max", 59);
            builder.AddComponentParameter(68, "Placeholder", "秒");
            builder.AddComponentParameter(69, "Variant", Variant.Outlined);
            builder.AddComponentParameter(70, "Margin", Margin.Dense);
            builder.AddComponentParameter(71, "Disabled", Question.is_disabled || IsReadOnly);
            builder.AddComponentParameter(72, "Immediate", true);
            builder.AddComponentParameter(73, "HideSpinButtons", true);
            builder.AddComponentParameter(74, "Class", "question-number-time__field");
            builder.CloseComponent();
            builder.AddMarkupContent(75, "<span class=\"question-number-time__label\">秒</span>");
            builder.CloseElement();

            builder.CloseElement();

            // Time mode has no MudBlazor error state of its own, so the shared message is drawn as
            // a separate line below the three inputs.
            if (!string.IsNullOrEmpty(_errorText))
            {
                builder.OpenElement(76, "div");
                builder.AddAttribute(77, "class", "question-number-time__error");
                builder.AddContent(78, _errorText);
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenComponent<MudNumericField<decimal?>>(79);
            builder.AddComponentParameter(80, "Value", _localDisplayValue);
            builder.AddComponentParameter(81, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, OnValueChanged));
            builder.AddComponentParameter(82, "OnBlur", EventCallback.Factory.Create<FocusEventArgs>(this, OnBlurAsync));
            builder.AddComponentParameter(83, "Min", Question.number_min);
            builder.AddComponentParameter(84, "Max", Question.number_max);
            // Format F plus the place count: with 2 places, 3.5 shows as 3.50; with no configured
            // places the format is plain F, which uses the culture's default digit count.
            builder.AddComponentParameter(85, "Format", $"F{Question.number_decimal_places}");
            builder.AddComponentParameter(86, "Placeholder", Question.prompt_text ?? "请输入数值");
            builder.AddComponentParameter(87, "Required", Question.is_required);
            builder.AddComponentParameter(88, "RequiredError", "此项为必填项");
            // MudBlazor calls this validator as well, and each call rewrites _errorText as a side
            // effect.
            builder.AddComponentParameter(89, "Validation", new Func<decimal?, string>(ValidateInput));
            builder.AddComponentParameter(90, "Variant", Variant.Outlined);
            builder.AddComponentParameter(91, "Margin", Margin.Dense);
            builder.AddComponentParameter(92, "Disabled", Question.is_disabled || IsReadOnly);
            builder.AddComponentParameter(93, "Immediate", true);
            // The error is driven by _errorText, so messages from ValidateInput show up on the
            // next render whichever path produced them.
            builder.AddComponentParameter(94, "ErrorText", _errorText);
            builder.AddComponentParameter(95, "Error", !string.IsNullOrEmpty(_errorText));
            builder.AddComponentReferenceCapture(96, component => _numberField = (MudNumericField<decimal?>)component);
            builder.CloseComponent();
        }

        builder.CloseElement();

        // 量纲
        if (!IsTimeDisplay && !string.IsNullOrEmpty(Question.dimension_text))
        {
            // Dimension text is not shown in time mode because there it names the unit the hours,
            // minutes and seconds are converted into.
            builder.OpenElement(97, "span");
            builder.AddAttribute(98, "class", "question-number-inline-text ml-2");
            builder.AddAttribute(99, "style", "font-size: 1.2rem;");
            builder.AddContent(100, Question.dimension_text);
            builder.CloseElement();
        }

        // 范围箭头
        if (SuffixArrow is not null)
        {
            builder.OpenElement(101, "span");
            builder.AddAttribute(102, "class", "question-number-inline-text question-number-range-arrow ml-2");
            builder.AddContent(103, SuffixArrow);
            builder.CloseElement();
        }

        // 后缀
        if (!string.IsNullOrEmpty(Question.suffix_text))
        {
            // Shows the helper-formatted suffix, possibly bracketed, whenever the raw suffix text
            // is not empty.
            builder.OpenElement(104, "span");
            builder.AddAttribute(105, "class", "question-number-inline-text ml-2");
            builder.AddAttribute(106, "style", "font-size: 1.2rem;");
            builder.AddContent(107, SuffixDisplayText);
            builder.CloseElement();
        }

        // Closes, in order, the input row, the 80% width block, the question-content block and the
        // outer column.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The subscription and timer are set up before the initial value is loaded. A stored value
    /// wins; only when none exists is the default both shown and saved, with rules triggered.
    /// </summary>
    protected override async Task OnPageInitializedAsync()
    {
        await base.OnPageInitializedAsync();

        _logger.LogInformation("DorrinorFormQuestionNumber - {QuestionDisplayName} - {QuestionId} 初始化",
    Question.display_name, Question.id);

        // 订阅值变更
        if (FormSetService is not null)
        {
            FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
        }

        // 初始化Debounce定时器
        _debounceTimer = new System.Timers.Timer(500) { AutoReset = false };
        // AutoReset false gives one firing per restart. Elapsed runs on a thread-pool thread, so
        // the save is marshalled onto the renderer; it uses whatever _localDisplayValue holds once
        // 500 ms pass without a further edit.
        _debounceTimer.Elapsed += async (sender, e) =>
        {
            try
            {
                await InvokeAsync(async () =>
                {
                    // 验证通过或值已清空时保存
                    var errorText = ValidateInput(_localDisplayValue);
                    // A cleared value is saved even when it fails the required check, so emptying
                    // a required field still clears the stored answer; any other invalid value is
                    // kept locally only.
                    if (string.IsNullOrEmpty(errorText) || _localDisplayValue is null)
                    {
                        bool success = await SetQuestionValueSafeAsync(_localDisplayValue, SubCardId, true);
                        if (success)
                        {
                            _logger.LogWarning("DorrinorFormQuestionNumber - {QuestionDisplayName} - {QuestionId} = {Value} 保存完成",
                                Question.display_name, Question.id, _localDisplayValue);
                            // 通知其他组件值已变更
                            FormSetService?.NotifyQuestionValueChanged();
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // The handler is async void and nothing awaits it, so exceptions from the
                // marshalled save end here and are only logged.
                _logger.LogError(ex, "DorrinorFormQuestionNumber - {QuestionDisplayName} - {QuestionId} 保存失败",
                    Question.display_name, Question.id);
            }
        };

        // 初始化值
        var value = ConvertToDecimal(FormSetService?.GetQuestionValue(Question, SubCardId));
        // Unset answer: with a default, the local value and time parts take it and it is saved at
        // once; without one, the field starts blank.
        if (value is null)
        {
            if (Question.number_default_value is not null)
            {
                _localDisplayValue = Question.number_default_value;
                SyncTimePartsFromStoredValue(_localDisplayValue);
                // 设置默认值
                var success = await SetQuestionValueSafeAsync(Question.number_default_value, SubCardId, true);
                if (success)
                {
                    _logger.LogInformation("DorrinorFormQuestionNumber - {QuestionDisplayName} - {QuestionId} 设置默认值: {DefaultValue}",
                        Question.display_name, Question.id, Question.number_default_value);
                }
            }
        }
        else
        {
            _localDisplayValue = value;
            SyncTimePartsFromStoredValue(_localDisplayValue);
        }

        // 初始化验证
        ValidateInput(_localDisplayValue);
    }

    /// <summary>
    /// Runs for every value change in the form, including ones this component reported through
    /// NotifyQuestionValueChanged. While the debounce timer is running, the user's unsaved entry is
    /// kept rather than replaced by the stored value.
    /// </summary>
    private void HandleFormValueChanged()
    {
        var newValue = ConvertToDecimal(FormSetService?.GetQuestionValue(Question, SubCardId));
        bool isTyping = _debounceTimer?.Enabled ?? false;
        if (!isTyping && _localDisplayValue != newValue)
        {
            _localDisplayValue = newValue;
            SyncTimePartsFromStoredValue(_localDisplayValue);
            ValidateInput(_localDisplayValue);
        }

        // A redraw is requested in every case and ShouldRender decides whether anything changes;
        // InvokeAsync is needed when the caller is not on the renderer's context.
        InvokeAsync(StateHasChanged);
    }

    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();
    }

    /// <summary>
    /// Returns true when the question or sub-card differs from the snapshot, or when value,
    /// visibility or disabled state changed; each true result refreshes the snapshot. A change to
    /// _errorText alone does not trigger a render.
    /// </summary>
    protected override bool ShouldRender()
    {
        var currentValue = _localDisplayValue;
        var currentVisibility = QuestionDisplayStatus;
        var currentDisabled = Question.is_disabled || IsReadOnly;
        if (Question.id != _previousQuestionId || SubCardId != _previousSubCardId)
        {
            _previousQuestionId = Question.id;
            _previousSubCardId = SubCardId;
            _previousValue = currentValue;
            _previousVisibility = currentVisibility;
            _previousDisabled = currentDisabled;
            return true;
        }

        bool contentChanged = !Equals(_previousValue, currentValue);
        bool visibilityChanged = _previousVisibility != currentVisibility;
        bool disabledChanged = _previousDisabled != currentDisabled;

        if (contentChanged || visibilityChanged || disabledChanged)
        {
            _previousValue = currentValue;
            _previousVisibility = currentVisibility;
            _previousDisabled = currentDisabled;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks run in the order required, minimum, maximum, and the first failure wins. With min 0
    /// and max 100, 120 gives the maximum message and -1 the minimum one; the bounds themselves
    /// pass.
    /// </summary>
    private string ValidateInput(decimal? value)
    {
        if (IsTimeDisplay)
        {
            return ValidateTimeInput(value);
        }

        if (value is null)
        {
            if (Question.is_required == true)
            {
                _errorText = "此项为必填项";
                return _errorText;
            }
            _errorText = string.Empty;
            return string.Empty;
        }

        // 范围验证
        if (Question.number_min.HasValue && value < Question.number_min)
        {
            _errorText = $"输入值不能小于 {Question.number_min}";
            return _errorText;
        }

        if (Question.number_max.HasValue && value > Question.number_max)
        {
            _errorText = $"输入值不能大于 {Question.number_max}";
            return _errorText;
        }

        _errorText = string.Empty;
        return string.Empty;
    }

    /// <summary>
    /// The unit check comes first, so a missing or unsupported dimension text shows its message
    /// even on an empty field. The part checks read the fields, not the argument, while min and max
    /// apply to the converted value in the question's unit.
    /// </summary>
    private string ValidateTimeInput(decimal? value)
    {
        if (!TryGetUnitSecondFactor(out _))
        {
            _errorText = GetUnsupportedTimeUnitMessage();
            return _errorText;
        }

        if (IsAllTimePartsEmpty())
        {
            if (Question.is_required == true)
            {
                _errorText = "此项为必填项";
                return _errorText;
            }

            _errorText = string.Empty;
            return string.Empty;
        }

        // Null parts count as 0, so only an entered negative number fails here.
        if ((_timeHours ?? 0) < 0 || (_timeMinutes ?? 0) < 0 || (_timeSeconds ?? 0) < 0)
        {
            _errorText = "时间输入不能小于 0";
            return _errorText;
        }

        if ((_timeMinutes ?? 0) > 59)
        {
            _errorText = "分钟必须在 0 到 59 之间";
            return _errorText;
        }

        if ((_timeSeconds ?? 0) > 59)
        {
            _errorText = "秒必须在 0 到 59 之间";
            return _errorText;
        }

        // A null value after the part checks passes; only a non-null value is held against min and
        // max.
        if (value is null)
        {
            _errorText = string.Empty;
            return string.Empty;
        }

        // 范围验证
        if (Question.number_min.HasValue && value < Question.number_min)
        {
            _errorText = $"输入值不能小于 {Question.number_min}";
            return _errorText;
        }

        if (Question.number_max.HasValue && value > Question.number_max)
        {
            _errorText = $"输入值不能大于 {Question.number_max}";
            return _errorText;
        }

        _errorText = string.Empty;
        return string.Empty;
    }

    /// <summary>
    /// Rounds to the configured places first so the displayed, validated and later saved value
    /// agree; 2 places turn 3.14159 into 3.14. Each keystroke restarts the 500 ms countdown, so the
    /// save happens only after a pause.
    /// </summary>
    private Task OnValueChanged(decimal? newValue)
    {
        // 只读时不处理
        if (IsReadOnly)
        {
            return Task.CompletedTask;
        }
        newValue = ApplyNumberDecimalPlaces(newValue);
        _localDisplayValue = newValue;
        // 立即验证并显示错误
        ValidateInput(newValue);
        // 重置debounce定时器
        _debounceTimer?.Stop();
        _debounceTimer?.Start();
        return Task.CompletedTask;
    }

    /// <summary>
    /// In decimal mode the field is forced to commit its text, then the input is rewritten through
    /// the JS helper with the value at the configured places, so 7 with 1 place reads 7.0. In both
    /// modes the pending value is then flushed without waiting for the timer.
    /// </summary>
    private async Task OnBlurAsync(FocusEventArgs _)
    {
        if (_numberField is not null)
        {
            await _numberField.ForceUpdate();
            var module = await GetDorrinorFormHelpersModuleAsync();
            var formattedValue = _localDisplayValue?.ToString($"F{Question.number_decimal_places}") ?? string.Empty;
            await module.InvokeVoidAsync("setNestedInputValue", _numberInputContainer, formattedValue);
        }

        await FlushPendingValueAsync();
    }

    /// <summary>
    /// Stops the timer first so the debounce handler cannot save the same value a second time.
    /// Invalid non-null values are not written, and a value equal to the stored one is skipped, so
    /// blurring an unchanged field makes no service call.
    /// </summary>
    private async Task FlushPendingValueAsync()
    {
        _debounceTimer?.Stop();

        var errorText = ValidateInput(_localDisplayValue);
        if (!string.IsNullOrEmpty(errorText) && _localDisplayValue is not null)
        {
            return;
        }

        var currentValue = ConvertToDecimal(FormSetService?.GetQuestionValue(Question, SubCardId));
        // Nullable.Equals treats two nulls as equal, so a field that is still empty and unset is
        // skipped too.
        if (Nullable.Equals(currentValue, _localDisplayValue))
        {
            return;
        }

        var success = await SetQuestionValueSafeAsync(_localDisplayValue, SubCardId, true);
        if (success)
        {
            FormSetService?.NotifyQuestionValueChanged();
        }
    }

    /// <summary>
    /// Each part handler stores its own field and rebuilds the total through OnTimeValueChanged;
    /// the read-only guard matches OnValueChanged.
    /// </summary>
    private Task OnHoursChanged(int? newValue)
    {
        if (IsReadOnly)
        {
            return Task.CompletedTask;
        }

        _timeHours = newValue;
        return OnTimeValueChanged();
    }

    private Task OnMinutesChanged(int? newValue)
    {
        if (IsReadOnly)
        {
            return Task.CompletedTask;
        }

        _timeMinutes = newValue;
        return OnTimeValueChanged();
    }

    private Task OnSecondsChanged(int? newValue)
    {
        if (IsReadOnly)
        {
            return Task.CompletedTask;
        }

        _timeSeconds = newValue;
        return OnTimeValueChanged();
    }

    /// <summary>
    /// With dimension 分 and two places, 1 h 30 min 15 s is 5415 s; divided by 60 that gives 90.25
    /// stored. The timer then restarts exactly as for decimal input.
    /// </summary>
    private Task OnTimeValueChanged()
    {
        _localDisplayValue = BuildStoredValueFromTimeParts();
        ValidateInput(_localDisplayValue);
        _debounceTimer?.Stop();
        _debounceTimer?.Start();
        return Task.CompletedTask;
    }

    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        return base.OnAfterRenderAsync(firstRender);
    }

    /// <summary>
    /// Disposing the timer cancels a pending debounced save, and an edit still waiting on it is not
    /// flushed here. Unsubscribing stops the service from calling HandleFormValueChanged on this
    /// instance.
    /// </summary>
    protected override async Task OnPageDisposedAsync()
    {
        await base.OnPageDisposedAsync();

        // 释放Timer资源
        _debounceTimer?.Dispose();

        _logger.LogInformation("DorrinorFormQuestionNumber - {QuestionDisplayName} - {QuestionId} 销毁",
            Question.display_name, Question.id);

        // 取消订阅
        if (FormSetService is not null)
        {
            FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
        }
    }

    /// <summary>
    /// Returns true only after the service accepted the value. With triggerRules set,
    /// ConfirmAnswerClearAsync is asked first; a false result stops the debounce, reloads the
    /// stored value into the local value and time parts, revalidates and redraws, so the rejected
    /// entry is replaced. Only InvalidOperationException is caught, logged and shown in a snackbar;
    /// other exceptions reach the caller.
    /// </summary>
    private async Task<bool> SetQuestionValueSafeAsync(object? value, Guid? subCardId = null, bool triggerRules = true)
    {
        if (FormSetService is null)
        {
            return false;
        }

        try
        {
            // Falls back to the cascaded SubCardId; every call in this component passes SubCardId
            // explicitly.
            var targetSubCardId = subCardId ?? SubCardId;

            if (triggerRules)
            {
                var canContinue = await ConfirmAnswerClearAsync(FormSetService, Question, value, targetSubCardId);
                if (!canContinue)
                {
                    _debounceTimer?.Stop();
                    _localDisplayValue = ConvertToDecimal(FormSetService.GetQuestionValue(Question, targetSubCardId));
                    SyncTimePartsFromStoredValue(_localDisplayValue);
                    ValidateInput(_localDisplayValue);
                    await InvokeAsync(StateHasChanged);
                    return false;
                }
            }

            await FormSetService.SetQuestionValue(Question, value, targetSubCardId, triggerRules);
            return true;
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogError(ex, "DorrinorFormQuestionNumber - {QuestionDisplayName} - {QuestionId} 设置题目答案失败：数据记录未找到",
                Question.display_name, Question.id);
            inj_snackbar.Add("数据记录未找到，请刷新页面后重试", Severity.Error);
            return false;
        }
    }

    /// <summary>
    /// Accepts decimal, double, float, int and long, plus strings parsed with decimal.TryParse
    /// under the current culture. Any other type, or a string that does not parse, is logged and
    /// treated as no answer, so "12.5" gives 12.5 while "abc" gives null.
    /// </summary>
    private decimal? ConvertToDecimal(object? value)
    {
        if (value is null) return null;

        if (value is decimal decimalValue)
            return decimalValue;

        if (value is double doubleValue)
            return Convert.ToDecimal(doubleValue);

        if (value is float floatValue)
            return Convert.ToDecimal(floatValue);

        if (value is int intValue)
            return Convert.ToDecimal(intValue);

        if (value is long longValue)
            return Convert.ToDecimal(longValue);

        if (value is string strValue && decimal.TryParse(strValue, out var result))
            return result;

        _logger.LogWarning("无法将值 '{Value}' (类型: {Type}) 转换为 decimal",
            value, value.GetType().Name);
        return null;
    }

    /// <summary>
    /// Inverse of BuildStoredValueFromTimeParts. A null value or an unsupported unit blanks all
    /// three parts. Otherwise the stored value times the unit factor gives seconds, negatives clamp
    /// to 0, and the result is rounded to whole seconds, midpoints away from zero. With unit 小时,
    /// 1.25 is 4500 s, so 1 h 15 min 0 s; hours are not capped at 24.
    /// </summary>
    private void SyncTimePartsFromStoredValue(decimal? storedValue)
    {
        if (!IsTimeDisplay)
        {
            return;
        }

        if (!TryGetUnitSecondFactor(out var unitSecondFactor))
        {
            _timeHours = null;
            _timeMinutes = null;
            _timeSeconds = null;
            return;
        }

        if (storedValue is null)
        {
            _timeHours = null;
            _timeMinutes = null;
            _timeSeconds = null;
            return;
        }

        var totalSeconds = ConvertStoredValueToTotalSeconds(storedValue.Value, unitSecondFactor);
        if (totalSeconds < 0)
        {
            totalSeconds = 0;
        }

        var normalizedTotalSeconds = decimal.ToInt64(decimal.Round(totalSeconds, 0, MidpointRounding.AwayFromZero));
        _timeHours = (int)(normalizedTotalSeconds / 3600);
        _timeMinutes = (int)((normalizedTotalSeconds % 3600) / 60);
        _timeSeconds = (int)(normalizedTotalSeconds % 60);
    }

    /// <summary>
    /// Returns null when every part is blank or the unit is unsupported. Blank parts beside filled
    /// ones count as 0, so minutes 5 alone with unit 秒 gives 300.
    /// </summary>
    private decimal? BuildStoredValueFromTimeParts()
    {
        if (IsAllTimePartsEmpty())
        {
            return null;
        }

        if (!TryGetUnitSecondFactor(out var unitSecondFactor))
        {
            return null;
        }

        var totalSeconds =
            (_timeHours ?? 0) * 3600m +
            (_timeMinutes ?? 0) * 60m +
            (_timeSeconds ?? 0);

        // Rounding to the configured places can change the parts on reload: with unit 分 and one
        // place, 20 s gives 0.333…, stored as 0.3, which SyncTimePartsFromStoredValue turns back
        // into 18 s.
        return ApplyNumberDecimalPlaces(ConvertTotalSecondsToStoredValue(totalSeconds, unitSecondFactor));
    }

    private bool IsAllTimePartsEmpty()
    {
        return _timeHours is null && _timeMinutes is null && _timeSeconds is null;
    }

    private decimal ConvertStoredValueToTotalSeconds(decimal storedValue, decimal unitSecondFactor)
    {
        return storedValue * unitSecondFactor;
    }

    private decimal ConvertTotalSecondsToStoredValue(decimal totalSeconds, decimal unitSecondFactor)
    {
        return totalSeconds / unitSecondFactor;
    }

    /// <summary>
    /// Midpoints round away from zero, so 2.5 with 0 places becomes 3 and -2.5 becomes -3; with no
    /// configured places the value passes through unchanged.
    /// </summary>
    private decimal? ApplyNumberDecimalPlaces(decimal? value)
    {
        if (value is not null && Question.number_decimal_places is not null)
        {
            return Math.Round(value.Value, (int)Question.number_decimal_places.Value, MidpointRounding.AwayFromZero);
        }

        return value;
    }

    /// <summary>
    /// Maps the trimmed, lower-cased dimension text to seconds per stored unit: 1 for second names,
    /// 60 for minute names, 3600 for hour names, so "Hours " matches. A missing or unknown text
    /// returns false with factor 0, and callers check this before any division.
    /// </summary>
    private bool TryGetUnitSecondFactor(out decimal factor)
    {
        var normalized = Question.dimension_text?.Trim().ToLowerInvariant();

        switch (normalized)
        {
            case "秒":
            case "秒钟":
            case "秒数":
            case "sec":
            case "secs":
            case "second":
            case "seconds":
            case "s":
                factor = 1m;
                return true;
            case "分":
            case "分钟":
            case "分钟数":
            case "min":
            case "mins":
            case "minute":
            case "minutes":
                factor = 60m;
                return true;
            case "时":
            case "小时":
            case "小时数":
            case "hr":
            case "hrs":
            case "hour":
            case "hours":
            case "h":
                factor = 3600m;
                return true;
            default:
                factor = 0m;
                return false;
        }
    }

    /// <summary>
    /// Quotes the configured dimension text, or a not-set placeholder when it is blank, in the
    /// message returned through ValidateTimeInput.
    /// </summary>
    private string GetUnsupportedTimeUnitMessage()
    {
        var dimensionText = string.IsNullOrWhiteSpace(Question.dimension_text)
            ? "未设置"
            : Question.dimension_text;
        return "量纲“" + dimensionText + "”暂不支持时间换算";
    }
}
