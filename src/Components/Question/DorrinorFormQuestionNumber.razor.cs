/*
 * Renders one numeric form question as a Blazor component. It shows either a single decimal field
 * or, when display_component is "number-time", hour, minute and second fields whose total is
 * converted into the unit named by dimension_text. Edits only update _localDisplayValue and
 * restart a 500 ms one-shot timer. The timer's Elapsed handler, or a blur, then writes the value
 * to FormSetService through SetQuestionValueSafeAsync when it passes validation or is empty, and
 * calls NotifyQuestionValueChanged after a completed save. The component subscribes to
 * OnQuestionValueChangedInForm at initialization and unsubscribes on disposal, copying service
 * values into local state unless an edit is pending. ShouldRender limits re-rendering to changes
 * of value, visibility, disabled state or question identity.
 */
using System.Timers;
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Components.Debug;
using Dorrinor.FormSetLib.Components.Tip;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.FormSetLib.Models;
using Dorrinor.HtmlEditor;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace Dorrinor.FormSetLib.Components.Question;

public class DorrinorFormQuestionNumber : Base.Base, IAsyncDisposable
{
    /// <summary>
    /// AutoReset is set to false at init, so each Start schedules a single Elapsed after 500 ms,
    /// and Stop followed by Start restarts the window; keystrokes at 0, 300 and 600 ms therefore
    /// lead to one save near 1100 ms.
    /// </summary>
    private System.Timers.Timer _debounceTimer = null!;     // Debounce timer
    /// <summary>
    /// Set only when the decimal branch renders; OnBlurAsync calls ForceUpdate on it and skips that
    /// step while it is null or in time mode.
    /// </summary>
    private MudNumericField<decimal?>? _numberField;
    /// <summary>
    /// Wrapper around the input control, handed to the JavaScript helper in OnBlurAsync together
    /// with the formatted text.
    /// </summary>
    private ElementReference _numberInputContainer;
    /// <summary>
    /// Rewritten by every ValidateInput or ValidateTimeInput call as a side effect; an empty string
    /// means valid and also turns off the field's Error flag.
    /// </summary>
    private string _errorText = string.Empty;              // Error message
    /// <summary>
    /// In time mode this holds the value in the dimension unit, not in seconds; service values are
    /// copied into it only while no debounced edit is pending.
    /// </summary>
    private decimal? _localDisplayValue;                   // Local display value, avoid parent state refresh reset
    /// <summary>
    /// Time parts shown in time mode; null means the part is empty rather than zero, and
    /// SyncTimePartsFromStoredValue and BuildStoredValueFromTimeParts convert between these parts
    /// and _localDisplayValue.
    /// </summary>
    private int? _timeHours;
    private int? _timeMinutes;
    private int? _timeSeconds;
    /// <summary>
    /// Snapshots compared by ShouldRender; _previousQuestionId starts as Guid.Empty, so the first
    /// check with a non-empty question id returns true.
    /// </summary>
    private decimal? _previousValue;
    private bool? _previousVisibility;
    private Guid _previousQuestionId;
    private Guid? _previousSubCardId;
    private bool? _previousDisabled;

    /// <summary>
    /// SVG path markup passed as the Icon of the MudIcon that BuildTitleContent places before the
    /// title while HasValue is true.
    /// </summary>
    private const string CheckCircleIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";

    [Inject]
    private ILogger<DorrinorFormQuestionNumber> _logger { get; set; } = null!;

    [Inject]
    private ILoggerFactory inj_loggerFactory { get; set; } = null!;

    [Inject]
    private IJSRuntime inj_jsRuntime { get; set; } = null!;

    [Inject]
    private ISnackbar inj_snackbar { get; set; } = null!;

    [Inject]
    private IDialogService inj_dialogService { get; set; } = null!;

    [Inject]
    private IStaticDataService inj_staticDataService { get; set; } = null!;

    [Inject]
    private IConfiguration inj_configuration { get; set; } = null!;

    [Inject]
    private IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = null!;

    /// <summary>
    /// Answer store read and written per question and sub card; SetQuestionValueSafeAsync returns
    /// false without saving when it is absent.
    /// </summary>
    [CascadingParameter(Name = "FormSetService")]
    [EditorRequired]
    public IFormsetService FormSetService { get; set; } = null!;
    
    /// <summary>
    /// Passed with every read and write so one question can hold a separate answer per sub card; a
    /// change of it makes ShouldRender return true.
    /// </summary>
    [CascadingParameter(Name = "SubCardId")]
    [EditorRequired]
    public Guid? SubCardId { get; set; } = null;

    /// <summary>
    /// Fragment factory rendered after the title text, or on its own in place of the title when
    /// IsInTable is true.
    /// </summary>
    [CascadingParameter(Name = "QuestionTitleActions")]
    public Func<IFormsetService, form_question, Guid?, RenderFragment>? QuestionTitleActions { get; set; } = null!;
    
    [Parameter]
    [EditorRequired]
    public form_question Question { get; set; } = null!;

    [Parameter]
    public int HierarchyLevel { get; set; } = 0;

    [Parameter]
    public AdaptiveDeviceType AdaptiveDeviceType { get; set; } = AdaptiveDeviceType.Desktop;

    [Parameter]
    public bool IsInTable { get; set; } = false;

    // 添加隐藏量纲的参数
    [Parameter]
    public bool HideDimension { get; set; } = false;

    [CascadingParameter(Name = "IsReadOnly")]
    private bool? IsReadOnlyOverride { get; set; }

    /// <summary>
    /// A non-null cascaded IsReadOnly wins; otherwise the field is read-only when the patient event
    /// status equals either of the two status strings, and editable when the service or event is
    /// missing.
    /// </summary>
    private bool IsReadOnly => IsReadOnlyOverride ?? (FormSetService?.PatientEvent?.event_status == "已审核" || FormSetService?.PatientEvent?.event_status == "已归档");

    #region 工具方法
    /// <summary>
    /// Width from text_width, so 80 gives "width: 80%" and null falls back to 100%; it is applied
    /// to the content div outside tables and to the input control.
    /// </summary>
    private string _style => $"width: {Question.text_width ?? 100}%";

    /// <summary>
    /// Case-insensitive, so "Number-Time" also selects the hour/minute/second layout and the
    /// time-specific validation and conversion paths.
    /// </summary>
    private bool IsTimeDisplay => string.Equals(Question.display_component, "number-time", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null hides the arrow span; it depends on the current local value, so the arrow follows the
    /// user's typing.
    /// </summary>
    private string? SuffixArrow => NumberSuffixDisplayHelper.GetArrow(_localDisplayValue, Question.suffix_text, Question.number_is_show_arrow ?? false);

    private string SuffixDisplayText => NumberSuffixDisplayHelper.FormatSuffix(Question.suffix_text, Question.number_is_show_brackets ?? false);

    /// <summary>
    /// false hides the whole question in BuildRenderTree; null, as when FormSetService is missing,
    /// still renders it.
    /// </summary>
    private bool? QuestionDisplayStatus => FormSetService?.TryGetQuestionStatus(Question, SubCardId);

    /// <summary>
    /// Drives the check icon in the title; in time mode it is true once any part yields a stored
    /// value.
    /// </summary>
    private bool HasValue => _localDisplayValue.HasValue;
    #endregion

    #region 渲染
    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match nodes across renders; the time
    /// branch uses 23–32 and the decimal branch 33–50, so switching between them never reuses a
    /// number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Returning before any element opens renders nothing at all, not even the column wrapper.
        if (QuestionDisplayStatus == false)
        {
            return;
        }

        // Indentation applies only outside tables; an offset of 20 appends " padding-left:20px;"
        // to the wrapper style.
        var offsetStyle = !IsInTable && Question.offset.GetValueOrDefault() != 0
            ? $" padding-left:{Question.offset}px;"
            : "";

        builder.OpenElement(0, "div");
        // A placeholder_width_ratio of 2 yields col-6, so two such questions share one 12-column
        // row; inside tables no grid class is set.
        builder.AddAttribute(1, "class", IsInTable ? "" : $"col-{12 / Question.placeholder_width_ratio}");
        builder.AddAttribute(2, "style", "padding: 6px 8px;" + offsetStyle);

        if (!IsInTable)
        {
            builder.OpenComponent<MudText>(3);
            builder.AddComponentParameter(4, "ChildContent", (RenderFragment)BuildTitleContent);
            builder.CloseComponent();
        }
        else
        {
            // Inside a table the title text is omitted and only the action fragment, if any, is
            // emitted.
            builder.AddContent(5, QuestionTitleActions?.Invoke(FormSetService, Question, SubCardId));
        }

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "question-content");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "style", IsInTable ? "" : _style);

        // is_tip_label selects the tip component; otherwise label_text is rendered as HTML through
        // MudHtmlViewer.
        if (Question.is_show_label)
        {
            if (Question.is_tip_label)
            {
                builder.OpenComponent<DorrinorQuestionTipLabel>(10);
                builder.AddComponentParameter(11, "LabelText", Question.label_text);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<MudHtmlViewer>(12);
                builder.AddComponentParameter(13, "Html", Question.label_text);
                builder.CloseComponent();
            }
        }

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "question-number-input-row " + (IsInTable ? "question-number-input-row--table" : ""));

        if (!string.IsNullOrEmpty(Question.prefix_text))
        {
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "question-number-inline-text mr-2");
            builder.AddContent(18, Question.prefix_text);
            builder.CloseElement();
        }

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "question-number-input-control" + (IsTimeDisplay ? " question-number-time" : ""));
        builder.AddAttribute(21, "style", _style);
        // Captured so OnBlurAsync can reach the input nested in this wrapper from JavaScript.
        builder.AddElementReferenceCapture(22, reference => _numberInputContainer = reference);

        if (IsTimeDisplay)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "question-number-time__inputs");
            // Hours get no maximum so durations of 24 hours or more stay possible; minutes and
            // seconds are capped at 59, matching ValidateTimeInput.
            AddTimePartGroup(builder, 25, _timeHours, OnHoursChanged, null, "时");
            builder.AddMarkupContent(26, " ");
            AddTimePartGroup(builder, 27, _timeMinutes, OnMinutesChanged, 59, "分");
            builder.AddMarkupContent(28, " ");
            AddTimePartGroup(builder, 29, _timeSeconds, OnSecondsChanged, 59, "秒");
            builder.CloseElement();

            // Time mode has no single field to carry ErrorText, so the message is rendered as its
            // own div.
            if (!string.IsNullOrEmpty(_errorText))
            {
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "question-number-time__error");
                builder.AddContent(32, _errorText);
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenComponent<MudNumericField<decimal?>>(33);
            builder.AddComponentParameter(34, "Value", _localDisplayValue);
            // ValueChanged only updates local state and restarts the debounce; the service is
            // written later by the timer or on blur.
            builder.AddComponentParameter(35, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, OnValueChanged));
            builder.AddComponentParameter(36, "OnBlur", EventCallback.Factory.Create<FocusEventArgs>(this, OnBlurAsync));
            builder.AddComponentParameter(37, "Min", Question.number_min);
            builder.AddComponentParameter(38, "Max", Question.number_max);
            // The format follows number_decimal_places, so 2 gives F2 and 3.5 shows as 3.50;
            // OnValueChanged rounds the value to the same places.
            builder.AddComponentParameter(39, "Format", $"F{Question.number_decimal_places}");
            builder.AddComponentParameter(40, "Placeholder", Question.prompt_text ?? "请输入数值");
            builder.AddComponentParameter(41, "Required", Question.is_required);
            builder.AddComponentParameter(42, "RequiredError", "此项为必填项");
            // MudBlazor calls ValidateInput as well, and each call also rewrites _errorText.
            builder.AddComponentParameter(43, "Validation", new Func<decimal?, string>(ValidateInput));
            builder.AddComponentParameter(44, "Variant", Variant.Outlined);
            builder.AddComponentParameter(45, "Margin", Margin.Dense);
            builder.AddComponentParameter(46, "Disabled", Question.is_disabled || IsReadOnly);
            // Immediate makes ValueChanged fire per keystroke rather than on blur, which is what
            // the debounce timer works on.
            builder.AddComponentParameter(47, "Immediate", true);
            builder.AddComponentParameter(48, "ErrorText", _errorText);
            builder.AddComponentParameter(49, "Error", !string.IsNullOrEmpty(_errorText));
            builder.AddComponentReferenceCapture(50, component => _numberField = (MudNumericField<decimal?>)component);
            builder.CloseComponent();
        }

        builder.CloseElement();

        // In time mode dimension_text is the conversion unit and each part carries its own label,
        // so the unit text is not shown.
        if (!HideDimension && !IsTimeDisplay && !string.IsNullOrEmpty(Question.dimension_text))
        {
            builder.OpenElement(51, "span");
            builder.AddAttribute(52, "class", "question-number-inline-text ml-2");
            builder.AddContent(53, Question.dimension_text);
            builder.CloseElement();
        }

        if (SuffixArrow != null)
        {
            builder.OpenElement(54, "span");
            builder.AddAttribute(55, "class", "question-number-inline-text question-number-range-arrow ml-2");
            builder.AddContent(56, SuffixArrow);
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(Question.suffix_text))
        {
            builder.OpenElement(57, "span");
            builder.AddAttribute(58, "class", "question-number-inline-text ml-2");
            builder.AddContent(59, SuffixDisplayText);
            builder.CloseElement();
        }

        // Closes, in order, the input row, the width div, question-content and the outer column
        // div.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Title fragment placed inside MudText: an optional check icon, a red asterisk for required
    /// questions, the display name, the action fragment and, with ShowDebugInfo, the rule debug
    /// panel.
    /// </summary>
    private void BuildTitleContent(RenderTreeBuilder titleBuilder)
    {
        if (HasValue)
        {
            titleBuilder.OpenComponent<MudIcon>(0);
            titleBuilder.AddComponentParameter(1, "Icon", CheckCircleIcon);
            titleBuilder.AddComponentParameter(2, "Color", Color.Primary);
            titleBuilder.AddComponentParameter(3, "Size", Size.Small);
            titleBuilder.AddComponentParameter(4, "Style", "vertical-align: middle; margin-right: 5px;");
            titleBuilder.CloseComponent();
        }

        if (Question.is_required)
        {
            titleBuilder.AddMarkupContent(5, "<span style=\"color:red;display:inline-block;line-height:22px\">* </span>");
        }

        titleBuilder.OpenElement(6, "span");
        titleBuilder.AddAttribute(7, "style", "display:inline-block;line-height:22px");
        titleBuilder.AddContent(8, Question.display_name);
        titleBuilder.CloseElement();
        titleBuilder.AddMarkupContent(9, " ");
        titleBuilder.AddContent(10, QuestionTitleActions?.Invoke(FormSetService, Question, SubCardId));

        if (ShowDebugInfo)
        {
            titleBuilder.OpenComponent<Cmp_Debug_QuestionRules>(11);
            titleBuilder.AddComponentParameter(12, "Question", Question);
            titleBuilder.CloseComponent();
        }
    }

    /// <summary>
    /// OpenRegion scopes the inner sequence numbers 0–18, so hours, minutes and seconds reuse the
    /// same numbering without clashing; each caller passes a distinct outer sequence.
    /// </summary>
    private void AddTimePartGroup(RenderTreeBuilder builder, int sequence, int? value, Func<int?, Task> onChanged, int? max, string unitLabel)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "question-number-time__group");

        builder.OpenComponent<MudNumericField<int?>>(2);
        builder.AddComponentParameter(3, "Value", value);
        builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<int?>(this, onChanged));
        // A blur on any part saves the combined value at once; OnBlurAsync skips its formatting
        // step in time mode.
        builder.AddComponentParameter(5, "OnBlur", EventCallback.Factory.Create<FocusEventArgs>(this, OnBlurAsync));
        builder.AddComponentParameter(6, "Min", 0);
        // The Max parameter is left out entirely, not passed as null, when the part has no upper
        // bound.
        if (max.HasValue)
        {
            builder.AddComponentParameter(7, "Max", max);
        }
        builder.AddComponentParameter(8, "Placeholder", unitLabel);
        builder.AddComponentParameter(9, "Variant", Variant.Outlined);
        builder.AddComponentParameter(10, "Margin", Margin.Dense);
        builder.AddComponentParameter(11, "Disabled", Question.is_disabled || IsReadOnly);
        builder.AddComponentParameter(12, "Immediate", true);
        builder.AddComponentParameter(13, "HideSpinButtons", true);
        builder.AddComponentParameter(14, "Class", "question-number-time__field");
        builder.CloseComponent();

        builder.AddMarkupContent(15, " ");
        builder.OpenElement(16, "span");
        builder.AddAttribute(17, "class", "question-number-time__label");
        builder.AddContent(18, unitLabel);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }
    #endregion

    #region 生命周期方法

    /// <summary>
    /// The subscription and timer are set up before the initial value is read; the value then comes
    /// from the service, or from number_default_value when the service has none.
    /// </summary>
    protected override async Task OnPageInitializedAsync()
    {
        await base.OnPageInitializedAsync();
        _logger.LogInformation($"DorrinorFormQuestionNumber - {Question.display_name} - {Question.id} 初始化");

        // Subscribe to service value changed event
        if (FormSetService != null)
        {
            // Lets values changed elsewhere in the form, for example by rules, flow into
            // _localDisplayValue; OnPageDisposedAsync removes the same handler.
            FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
        }
        
        _debounceTimer = new System.Timers.Timer(500) // 0.5 second debounce
        {
            AutoReset = false
        };
        // Elapsed runs on a thread-pool thread, so the save is marshalled through InvokeAsync onto
        // the renderer's context; exceptions escaping it, including any SetQuestionValueSafeAsync
        // does not catch, reach the catch below and show an error snackbar.
        _debounceTimer.Elapsed += async (sender, e) =>
        {
            try
            {
            await InvokeAsync(async () => {
                // Call safe setter
                // Validate input
                var validationResult = ValidateInput(_localDisplayValue);
                // Saves when the value passes validation or is empty, so clearing a required field
                // is still written even though it shows the required error, while an out-of-range
                // number stays local only.
                if (string.IsNullOrEmpty(validationResult) || _localDisplayValue == null)
                {
                    var isCompleted = await SetQuestionValueSafeAsync(_localDisplayValue, SubCardId);
                    if(isCompleted)
                    {
                        _logger.LogWarning($"DorrinorFormQuestionNumber - {Question.display_name} - {Question.id} = {_localDisplayValue?.ToString()} 保存完成");
                        // Notification is sent only after a completed save, not when the confirm
                        // step declined it.
                        FormSetService?.NotifyQuestionValueChanged();
                    }
                }
            });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"DorrinorFormQuestionNumber - {Question.display_name} - {Question.id} 保存失败");
                inj_snackbar.Add("保存失败，请稍后重试", Severity.Error);
            }
        };

        // Sync initial value to local
        var initialValue = ConvertToDecimal(FormSetService?.GetQuestionValue(Question, SubCardId));

        // 设置默认值逻辑
        if (initialValue == null && Question.number_default_value != null)
        {
            // 如果当前值为空，且有默认值，则使用默认值
            _localDisplayValue = Question.number_default_value;
            // Fills the time parts from the default before the first render.
            SyncTimePartsFromStoredValue(_localDisplayValue);
            // 先 SetQuestionValueSafeAsync 设置默认值，在 StateHasChanged 之前进行
            // 使用安全的方式设置默认值，避免并发问题
            var defaultSuccess = await SetQuestionValueSafeAsync(Question.number_default_value, SubCardId, false);
            if (defaultSuccess)
            {
                _logger.LogInformation($"DorrinorFormQuestionNumber - {Question.display_name} - {Question.id} 设置默认值: {Question.number_default_value}");
            }                               
        }
        else
        {                                                       
            // 使用现有值
            _localDisplayValue = initialValue;
            SyncTimePartsFromStoredValue(_localDisplayValue);
            _logger.LogInformation($"DorrinorFormQuestionNumber - {Question.display_name} - {Question.id} 使用现有值: {_localDisplayValue}");                
        }

        // Runs once so a required empty question, or a stored value out of range, shows its error
        // on first render.
        ValidateInput(_localDisplayValue);
    }

    /// <summary>
    /// Handles changes raised anywhere in the form. While the debounce timer runs, the user's
    /// pending edit wins and the service value is ignored; otherwise the service value replaces the
    /// local one, except in the default-value case below.
    /// </summary>
    private void HandleFormValueChanged()
    {
        var serviceValue = ConvertToDecimal(FormSetService?.GetQuestionValue(Question, SubCardId));
        var isTimerRunning = _debounceTimer?.Enabled == true;

        _logger.LogInformation($"[{Question.display_name}] HandleFormValueChanged triggered. ServiceValue={serviceValue}, Current LocalValue={_localDisplayValue}, IsUserInputPending={isTimerRunning}");

        if (!isTimerRunning)
        {
            if (_localDisplayValue != serviceValue)
            {
                // 保护机制：如果 ServiceValue 是因为默认值回传导致的，且当前 LocalValue 不是空的，
                // 可能是时序竞争（用户已经输入了新值）。
                // 但是，这里的难点在于：如果 LocalValue 确实需要被清空（因为依赖变化），
                // 但是 Service 返回了旧的或默认值，我们不能轻易拒绝。
                bool shouldUpdate = true;
                // Example: default 5, local 8, service now reports 5, so shouldUpdate becomes
                // false and 8 stays. If the service reports 3, or the local value is null or
                // already 5, the service value is taken.
                if (_localDisplayValue != null && Question.number_default_value != null && _localDisplayValue != Question.number_default_value)
                {                    
                    if (serviceValue == Question.number_default_value)
                    {
                        // 这是一个快速的输入 A，服务器因为规则触发返回了默认值。
                        // 在这里我们选择拒绝这个默认值的回传，仅保留用户本地输入
                        shouldUpdate = false;
                        _logger.LogInformation($"[{Question.display_name}] HandleFormValueChanged: 保护用户值 {_localDisplayValue}，不被默认值 {serviceValue} 覆盖");
                    }
                }

                if (shouldUpdate)
                {
                    _logger.LogInformation($"[{Question.display_name}] HandleFormValueChanged: SYNCING LocalValue from ServiceValue. Old Local={_localDisplayValue}, New Service={serviceValue}");
                    _localDisplayValue = serviceValue;
                    SyncTimePartsFromStoredValue(_localDisplayValue);
                    ValidateInput(_localDisplayValue);
                }
            }
        }
        // 无论是否更新，都通知 UI 刷新（例如依赖关系的可见性可能变了）
        _ = InvokeAsync(StateHasChanged);
    }

    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();
    }

    /// <summary>
    /// Returns true when question id or sub card changes, or when value, visibility or disabled
    /// state differ from the last snapshot, and updates the snapshot whenever it does. A change
    /// only to _errorText or to other question properties does not by itself re-render; an
    /// out-of-range entry renders because the value changed.
    /// </summary>
    protected override bool ShouldRender()
    {
        var currentValue = _localDisplayValue;
        var currentVisibility = QuestionDisplayStatus;
        var currentDisabled = Question.is_disabled || IsReadOnly;

        // 检测重置或切换（关键：必须重渲染以解绑旧引用）
        if (Question.id != _previousQuestionId || SubCardId != _previousSubCardId)
        {
            _previousQuestionId = Question.id;
            _previousSubCardId = SubCardId;
            _previousValue = currentValue;
            _previousVisibility = currentVisibility;
            _previousDisabled = currentDisabled;
            return true;
        }

        // 原有检测
        var valueChanged = !Equals(_previousValue, currentValue);
        var visibilityChanged = _previousVisibility != currentVisibility;
        var disabledChanged = _previousDisabled != currentDisabled;

        if (valueChanged || visibilityChanged || disabledChanged)
        {
            _previousValue = currentValue;
            _previousVisibility = currentVisibility;
            _previousDisabled = currentDisabled;
            return true;
        }
        return false;
    }
    #endregion

    #region 辅助方法
    /// <summary>
    /// Returns the error text and stores it in _errorText, with empty meaning valid; time mode goes
    /// to ValidateTimeInput. An empty, non-required value is valid, and because min is checked
    /// before max only the first failing bound is reported.
    /// </summary>
    private string ValidateInput(decimal? value)
    {
        if (IsTimeDisplay)
        {
            return ValidateTimeInput(value);
        }

        if (!value.HasValue)
        {
            if (Question.is_required)
            {
                _errorText = "此项为必填项";
                return _errorText;
            }
        }
        else
        {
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
        }

        _errorText = string.Empty;
        return string.Empty;
    }

    /// <summary>
    /// Checks run in order: a recognised unit, all parts empty, negative parts, minutes or seconds
    /// above 59, then the converted value against number_min and number_max. The bounds are in the
    /// dimension unit, so with unit minutes and max 90, parts of 1 h 31 min 0 s give 91 and report
    /// the max error.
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
            if (Question.is_required)
            {
                _errorText = "此项为必填项";
                return _errorText;
            }

            _errorText = string.Empty;
            return string.Empty;
        }

        // GetValueOrDefault counts an empty part as 0; negative parts or parts above 59 can occur
        // when typed past the field limits.
        if (_timeHours.GetValueOrDefault() < 0 || _timeMinutes.GetValueOrDefault() < 0 || _timeSeconds.GetValueOrDefault() < 0)
        {
            _errorText = "时间输入不能小于 0";
            return _errorText;
        }

        if (_timeMinutes.GetValueOrDefault() > 59)
        {
            _errorText = "分钟必须在 0 到 59 之间";
            return _errorText;
        }

        if (_timeSeconds.GetValueOrDefault() > 59)
        {
            _errorText = "秒必须在 0 到 59 之间";
            return _errorText;
        }

        if (value.HasValue)
        {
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
        }

        _errorText = string.Empty;
        return string.Empty;
    }

    /// <summary>
    /// Rounds first, so with one decimal place an input of 2.35 is kept as 2.4 (away from zero)
    /// before validation; the service is untouched until the timer fires or the field loses focus.
    /// </summary>
    private Task OnValueChanged(decimal? newValue)
    {
        // Update local variable only, don't call service
        newValue = ApplyNumberDecimalPlaces(newValue);
        _localDisplayValue = newValue;

        // Validate input
        ValidateInput(newValue);

        // Restart debounce timer
        _debounceTimer?.Stop();
        _debounceTimer?.Start();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Each part handler stores its own part and then recomputes the combined value through
    /// OnTimeValueChanged.
    /// </summary>
    private Task OnHoursChanged(int? newValue)
    {
        _timeHours = newValue;
        return OnTimeValueChanged();
    }

    private Task OnMinutesChanged(int? newValue)
    {
        _timeMinutes = newValue;
        return OnTimeValueChanged();
    }

    private Task OnSecondsChanged(int? newValue)
    {
        _timeSeconds = newValue;
        return OnTimeValueChanged();
    }

    /// <summary>
    /// Rebuilds from all three parts, so clearing one part while another holds a value still yields
    /// a number, with the empty part counted as 0.
    /// </summary>
    private Task OnTimeValueChanged()
    {
        _localDisplayValue = BuildStoredValueFromTimeParts();

        ValidateInput(_localDisplayValue);

        _debounceTimer?.Stop();
        _debounceTimer?.Start();

        return Task.CompletedTask;
    }

    /// <summary>
    /// For the decimal field, ForceUpdate runs and the rounded local value, formatted with the
    /// question's places, is passed with the input container to setNestedInputValue; any pending
    /// value is then saved at once instead of waiting for the timer.
    /// </summary>
    private async Task OnBlurAsync(FocusEventArgs args)
    {
        if (!IsTimeDisplay && _numberField != null)
        {
            await _numberField.ForceUpdate();

            var jsModule = await GetDorrinorFormHelpersModuleAsync();

            // With number_decimal_places null the format is "F", which falls back to the culture's
            // default number of digits.
            string newValueText = _localDisplayValue?.ToString($"F{Question.number_decimal_places}") ?? string.Empty; //格式化显示内容;

            await jsModule.InvokeVoidAsync("setNestedInputValue", _numberInputContainer, newValueText);
        }

        await FlushPendingValueAsync();
    }

    /// <summary>
    /// Stops the timer so the same value is not saved twice, skips invalid non-empty values, and
    /// skips values equal to the service's current one; an empty value that differs from the
    /// service is still written.
    /// </summary>
    private async Task FlushPendingValueAsync()
    {
        _debounceTimer?.Stop();

        var validationResult = ValidateInput(_localDisplayValue);
        if (!string.IsNullOrEmpty(validationResult) && _localDisplayValue != null)
        {
            return;
        }

        var currentServiceValue = ConvertToDecimal(FormSetService?.GetQuestionValue(Question, SubCardId));
        // Nullable.Equals treats two nulls as equal, so blurring an untouched empty field does no
        // write.
        if (Nullable.Equals(currentServiceValue, _localDisplayValue))
        {
            return;
        }

        var isCompleted = await SetQuestionValueSafeAsync(_localDisplayValue, SubCardId);
        if (isCompleted)
        {
            FormSetService?.NotifyQuestionValueChanged();
        }
    }

    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        return base.OnAfterRenderAsync(firstRender);
    }

    /// <summary>
    /// Disposing the timer keeps it from firing after teardown, and detaching the handler stops the
    /// service from calling into this instance.
    /// </summary>
    protected override async Task OnPageDisposedAsync()
    {
        await base.OnPageDisposedAsync();
        _debounceTimer?.Dispose();
        _logger.LogInformation($"DorrinorFormQuestionNumber - {Question.display_name} - {Question.id} 销毁");

        // Unsubscribe from service
        if (FormSetService != null)
        {
            FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
        }
    }
    
    // Add safe save method
    private async Task<bool> SetQuestionValueSafeAsync(object? value, Guid? subCardId = null, bool triggerRules = true)
    {
        // Returns true only after SetQuestionValue completes; it returns false with no service,
        // when the confirm step declines, or when an InvalidOperationException is caught, and
        // other exceptions reach the caller.
        if (FormSetService == null)
        {
            return false;
        }

        try
        {
            // A null argument falls back to this component's own SubCardId.
            var targetSubCardId = subCardId ?? SubCardId;
            // With triggerRules set, ConfirmAnswerClearAsync decides whether the write proceeds;
            // on refusal the pending timer is stopped and the local value, time parts and error
            // are reset from the service's stored value before re-rendering.
            if (triggerRules && !await ConfirmAnswerClearAsync(FormSetService, Question, value, targetSubCardId))
            {
                _debounceTimer?.Stop();
                _localDisplayValue = ConvertToDecimal(FormSetService.GetQuestionValue(Question, targetSubCardId));
                SyncTimePartsFromStoredValue(_localDisplayValue);
                ValidateInput(_localDisplayValue);
                await InvokeAsync(StateHasChanged);
                return false;
            }

            await FormSetService.SetQuestionValue(Question, value, targetSubCardId, triggerRules);
            return true;
        }
        catch (InvalidOperationException ex)
        {
            // A snackbar asks the user to refresh, and the local value stays as typed.
            _logger.LogError(ex, $"DorrinorFormQuestionNumber - {Question.display_name} - {Question.id} 设置题目答案失败：数据记录未找到");
            inj_snackbar.Add($"数据记录未找到，请刷新页面后重试", Severity.Error);
            return false;
        }
    }

    // 添加类型转换辅助方法
    private decimal? ConvertToDecimal(object? value)
    {
        // Turns the service's boxed answer into decimal: numeric types convert directly, strings
        // parse with the current culture, and other types such as bool are logged and become null.
        // Convert.ToDecimal throws OverflowException for a double that is NaN or out of decimal
        // range.
        if (value == null)
            return null;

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
        
        if (value is string stringValue && decimal.TryParse(stringValue, out var parsedValue))
            return parsedValue;
        
        // 如果无法转换，记录日志并返回null
        _logger.LogWarning("无法将值 '{Value}' (类型: {Type}) 转换为 decimal", value, value.GetType().Name);
        return null;
    }

    /// <summary>
    /// Splits the stored value into parts, in time mode only. Stored 1.5 with unit "分" (factor 60)
    /// is 90 seconds, giving 0 h, 1 min, 30 s; an unknown unit or null value empties all parts.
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

        if (!storedValue.HasValue)
        {
            _timeHours = null;
            _timeMinutes = null;
            _timeSeconds = null;
            return;
        }

        var totalSeconds = ConvertStoredValueToTotalSeconds(storedValue.Value, unitSecondFactor);
        // A negative stored value shows as all zeros rather than as negative parts.
        if (totalSeconds < 0)
        {
            totalSeconds = 0;
        }

        // Fractions of a second round away from zero: 0.0125 hours is exactly 45 s, while 0.01
        // minutes is 0.6 s and shows as 1 s.
        var roundedTotalSeconds = (long)decimal.Round(totalSeconds, 0, MidpointRounding.AwayFromZero);
        _timeHours = (int)(roundedTotalSeconds / 3600);
        _timeMinutes = (int)((roundedTotalSeconds % 3600) / 60);
        _timeSeconds = (int)(roundedTotalSeconds % 60);
    }

    /// <summary>
    /// Inverse of SyncTimePartsFromStoredValue: 1 h 2 min 3 s is 3723 s, or 62.05 with unit "min",
    /// which one decimal place rounds to 62.1, so a later sync shows 1 h 2 min 6 s. Returns null
    /// when all parts are empty or the unit is not recognised.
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

        var totalSeconds = (_timeHours ?? 0) * 3600m
            + (_timeMinutes ?? 0) * 60m
            + (_timeSeconds ?? 0);

        return ApplyNumberDecimalPlaces(ConvertTotalSecondsToStoredValue(totalSeconds, unitSecondFactor));
    }

    private bool IsAllTimePartsEmpty()
    {
        return !_timeHours.HasValue && !_timeMinutes.HasValue && !_timeSeconds.HasValue;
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
    /// Rounds away from zero only when number_decimal_places is set; Math.Round accepts 0 to 28
    /// decimals and throws ArgumentOutOfRangeException outside that range.
    /// </summary>
    private decimal? ApplyNumberDecimalPlaces(decimal? value)
    {
        if (value.HasValue && Question.number_decimal_places.HasValue)
        {
            return Math.Round(value.Value, (int)Question.number_decimal_places.Value, MidpointRounding.AwayFromZero);
        }

        return value;
    }

    /// <summary>
    /// Maps dimension_text, trimmed and lower-cased, to seconds per unit: 1 for second names, 60
    /// for minute names, 3600 for hour names. Other text, including null or empty, returns false,
    /// which the time path reports as an unsupported unit.
    /// </summary>
    private bool TryGetUnitSecondFactor(out decimal factor)
    {
        var normalizedUnit = Question.dimension_text?.Trim().ToLowerInvariant();
        switch (normalizedUnit)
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
            case "小时":
            case "时":
            case "hr":
            case "hrs":
            case "小时数":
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
    /// Puts the configured unit in the message, or a placeholder word when the unit is blank.
    /// </summary>
    private string GetUnsupportedTimeUnitMessage()
    {
        var rawUnit = string.IsNullOrWhiteSpace(Question.dimension_text) ? "未设置" : Question.dimension_text;
        return $"量纲“{rawUnit}”暂不支持时间换算";
    }
    #endregion
}
