/*
 * Renders one date question of a form as a hand-built Blazor render tree, reading its value,
 * visibility and disabled state from the cascaded form-set service by question and sub-card. When
 * the picker reports a date, OnValueChanged drops disabled or unchanged input, passes the value
 * through ConfirmAnswerClearAsync (which can veto it), stores it through the service and then
 * raises the form-wide notification. The component subscribes to that notification on page init
 * and unsubscribes on page dispose. ShouldRender compares a snapshot of the tracked state and
 * honours a one-shot force flag. The question's date format is rewritten into .NET custom format
 * specifiers before it reaches the picker.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Dorrinor.Models;
using Dorrinor.FormSetLib.Base;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
using Dorrinor.HtmlEditor;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Dorrinor.FormSetLib.Components.Tip;
using MudBlazor;

namespace Dorrinor.FormSetLib.Components.Question;

public class  DorrinorFormQuestionDateForIpad : Dorrinor.FormSetLib.Base.Base, IAsyncDisposable
{
    [Inject] private ILogger<DorrinorFormQuestionDateForIpad> _logger { get; set; } = null!;
    [Inject] private ILoggerFactory inj_loggerFactory { get; set; } = null!;
    [Inject] private IJSRuntime inj_jsRuntime { get; set; } = null!;
    [Inject] private ISnackbar inj_snackbar { get; set; } = null!;
    [Inject] private IDialogService inj_dialogService { get; set; } = null!;
    [Inject] private IStaticDataService inj_staticDataService { get; set; } = null!;
    [Inject] private IConfiguration inj_configuration { get; set; } = null!;
    [Inject] private IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = null!;
    [CascadingParameter(Name = "FormSetService")][EditorRequired] public IFormsetService FormSetService { get; set; } = null!;
    [CascadingParameter(Name = "SubCardId")][EditorRequired] public Guid? SubCardId { get; set; } = null;
    [Parameter][EditorRequired] public form_question Question { get; set; } = null!;
    [Parameter] public AdaptiveDeviceType AdaptiveDeviceType { get; set; }
    [Parameter] public bool IsInTable { get; set; } = false;
    [CascadingParameter(Name = "IsReadOnlyEvent")] private bool IsReadOnly { get; set; }
    /// <summary>
    /// A null text_width falls back to 100, so 60 gives "width: 60%" and null gives "width: 100%".
    /// </summary>
    private string _style => $"width: {Question.text_width ?? 100}%";

    private string FormattedDateFormat => NormalizeDateFormat(Question.date_format);
    /// <summary>
    /// The stored object is cast directly to DateTime?, so a null service or a null stored value
    /// both yield null.
    /// </summary>
    private Nullable<DateTime> DisplayValue => (DateTime?)FormSetService?.GetQuestionValue(Question, SubCardId);
    
    /// <summary>
    /// A missing service counts as hidden, so nothing is rendered.
    /// </summary>
    private bool QuestionDisplayStatus => FormSetService?.TryGetQuestionStatus(Question, SubCardId) ?? false;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A hidden question renders no markup. ShouldRender still tracks visibility, so the
        // question is drawn again when it becomes visible.
        if (!QuestionDisplayStatus) return;

        builder.OpenElement(0, "div");
        // Integer division on a 12-column grid: ratio 2 gives col-6, 3 gives col-4, and 5 gives
        // col-2.
        builder.AddAttribute(1, "class", IsInTable ? "" : $"col-{12 / Question.placeholder_width_ratio}");
        // An offset of null or 0 adds nothing, while 20 appends " padding-left:20px;". Table cells
        // never get the offset.
        var paddingLeft = IsInTable || Question.offset.GetValueOrDefault() == 0 ? "" : $" padding-left:{Question.offset}px;";
        builder.AddAttribute(2, "style", "padding: 6px 8px;" + paddingLeft);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "style", "width: 100%;margin-bottom:1.1rem;");

        // Inside a table the title row is left out and only the input is shown.
        if (!IsInTable)
        {
            builder.OpenComponent<MudText>(7);
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(titleBuilder =>
            {
                if (Question.is_required)
                {
                    titleBuilder.AddMarkupContent(9, "<span style=\"color:red\">* </span>");
                }
                titleBuilder.AddContent(10, Question.display_name);
                // The debug suffix shows the question id after the title.
                if (ShowDebugInfo)
                {
                    titleBuilder.OpenElement(11, "span");
                    titleBuilder.AddContent(13, " - ");
                    titleBuilder.AddContent(14, Question.id);
                    titleBuilder.CloseElement();
                }
            }));
            builder.CloseComponent();
        }

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "question-content");

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "style", IsInTable ? "" : _style);

        // The label is shown either as a tip label or as raw HTML through the viewer, depending on
        // is_tip_label.
        if (Question.is_show_label)
        {
            if (Question.is_tip_label)
            {
                builder.OpenComponent<DorrinorQuestionTipLabel>(21);
                builder.AddComponentParameter(22, "LabelText", Question.label_text);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<MudHtmlViewer>(23);
                builder.AddComponentParameter(24, "Html", Question.label_text);
                builder.CloseComponent();
            }
        }

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", IsInTable ? "" : "d-flex align-items-center");

        if (!string.IsNullOrEmpty(Question.prefix_text))
        {
            builder.OpenElement(28, "span");
            builder.AddAttribute(29, "class", "mr-2");
            builder.AddContent(31, Question.prefix_text);
            builder.CloseElement();
        }

        builder.OpenElement(32, "div");
        // The picker is disabled when the question itself is disabled or when the cascaded
        // read-only flag is set. OnValueChanged checks the same condition again.
        builder.OpenComponent<EnhancedDateTimePicker>(34);
        builder.AddComponentParameter(35, "Value", DisplayValue);
        builder.AddComponentParameter(36, "DateTimeFormat", FormattedDateFormat);
        builder.AddComponentParameter(37, "IsDisabled", Question.is_disabled || IsReadOnly);
        builder.AddComponentParameter(38, "OnValueChanged", EventCallback.Factory.Create<DateTime?>(this, OnValueChanged));
        builder.AddComponentParameter(39, "ShowIcon", true);
        builder.CloseComponent();
        builder.CloseElement();

        if (!string.IsNullOrEmpty(Question.suffix_text))
        {
            builder.OpenElement(40, "span");
            builder.AddAttribute(41, "class", "ml-2");
            builder.AddContent(43, Question.suffix_text);
            builder.CloseElement();
        }

        // These five closes match, in reverse order, the divs opened at sequences 25, 18, 15, 4
        // and 0.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnPageInitializedAsync()
    {
        await base.OnPageInitializedAsync();
        _logger.LogInformation($"DorrinorFormQuestionDate - {Question.display_name} - {Question.id} 初始化");
        if (FormSetService != null)
        {
            // Every question sharing the service hears this event, so a change anywhere in the
            // form causes a re-check here.
            FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
        }
    }

    private void HandleFormValueChanged()
    {
        // InvokeAsync puts the rerender on the component's dispatcher, since the event can be
        // raised from outside it.
        InvokeAsync(StateHasChanged);
    }
    
    /// <summary>
    /// ShouldRender reads this flag once and then clears it.
    /// </summary>
    private bool _forceRenderOnce = false; // 标志位，强制下一次渲染

    private async Task OnValueChanged(DateTime? newValue)
    {
        if (Question.is_disabled || IsReadOnly)
        {
            return;
        }
        
        // The flag is set before the equality check so a render is still allowed when the value is
        // unchanged, letting the picker show the stored value again.
        _forceRenderOnce = true; // 强制下次渲染一次
        
        // Nullable DateTime equality is true when both are null or both hold the same value.
        if (newValue == DisplayValue) return;
        bool isChanged = await SetQuestionValueSafeAsync(newValue);
        // The notification is raised only when the write actually happened, not after a veto or a
        // caught failure.
        if(isChanged) FormSetService.NotifyQuestionValueChanged();
    }
    private Nullable<DateTime> _previousValue = null;
    private Nullable<bool> _previousVisibility = null;
    private Guid _previousQuestionId = Guid.Empty;
    private Guid? _previousSubCardId = null;

    private Nullable<bool> _previousDisabled = null;
    /// <summary>
    /// Reading the force flag and clearing it first means one forced pass allows exactly one
    /// render.
    /// </summary>
    protected override bool ShouldRender()
    {
        var currentValue = DisplayValue;
        var currentVisibility = QuestionDisplayStatus;
        var currentQuestionId = Question.id;
        var currentSubCardId = SubCardId;
        var currentDisabled = Question.is_disabled || IsReadOnly;
        // On the first call _previousDisabled is null, so the disabled state always counts as
        // changed.
        var disabledChanged = _previousDisabled != currentDisabled;
        var forceRenderOnce = _forceRenderOnce;
        _forceRenderOnce = false; // 只强制渲染一次
        _previousDisabled = currentDisabled;

        // 1. Question Id 或 SubCardId 变了，直接渲染
        if (currentQuestionId != _previousQuestionId || currentSubCardId != _previousSubCardId)
        {
            // Because the id starts as Guid.Empty, the first call takes this branch for any
            // non-empty question id and seeds the whole snapshot.
            _previousQuestionId = currentQuestionId;
            _previousSubCardId = currentSubCardId;
            _previousValue = currentValue;
            _previousVisibility = currentVisibility;
            return true;
        }

        // 2. 值变化 或 可见性变化 才渲染
        var valueChanged = !Equals(_previousValue, currentValue);
        // Visibility is tracked even while hidden, so a hide-to-show change triggers a render.
        var visibilityChanged = _previousVisibility != currentVisibility;

        if (forceRenderOnce || disabledChanged || valueChanged || visibilityChanged)
        {
            _previousValue = currentValue;
            _previousVisibility = currentVisibility;
            return true;
        }

        // Renders caused by parent updates or the form-wide event are skipped when nothing tracked
        // has changed.
        return false;
    }


    

    protected override async Task OnPageDisposedAsync()
    {
        await base.OnPageDisposedAsync();
        _logger.LogInformation($"DorrinorFormQuestionDate - {Question.display_name} - {Question.id} 销毁");
        // 取消事件订阅
        if (FormSetService != null)
        {
            FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
        }
    }

    private async Task<bool> SetQuestionValueSafeAsync(object? value, Guid? subCardId = null, bool triggerRules = true)
    {
        // Without a service nothing is stored, and the caller treats this as no change.
        if (FormSetService == null) return false;

        try
        {
            // 如果提供了 subCardId 参数，使用参数值；否则使用 CascadingParameter 的 SubCardId
            var targetSubCardId = subCardId ?? SubCardId;
            // On a veto the value is not written and a forced render lets the picker go back to
            // the stored value.
            if (triggerRules && !await ConfirmAnswerClearAsync(FormSetService, Question, value, targetSubCardId))
            {
                _forceRenderOnce = true;
                await InvokeAsync(StateHasChanged);
                return false;
            }

            // When triggerRules is true, the service gets the flag for this write as well as the
            // confirmation step above.
            await FormSetService.SetQuestionValue(Question, value, targetSubCardId, triggerRules);
            return true;
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is handled here, by logging it and showing an error
            // snackbar. Any other exception reaches the caller.
            _logger.LogError(ex, $"DorrinorFormQuestionDate - {Question.display_name} - {Question.id} 设置题目答案失败：数据记录未找到");
            inj_snackbar.Add("数据记录未找到，请刷新页面后重试", Severity.Error);
            return false;
        }
    }
    
    /// <summary>
    /// Example: "yyyy-mm-dd hh:mm" is upper-cased to "YYYY-MM-DD HH:MM". YYYY then becomes yyyy and
    /// DD becomes dd, and ":MM" becomes ":mm", giving "yyyy-MM-dd HH:mm". Hours stay HH.
    /// </summary>
    private string NormalizeDateFormat(string? dateFormat)
    {
        if (string.IsNullOrEmpty(dateFormat))
            return "yyyy-MM-dd";
        
        // Upper-casing merges month and minute into M, so minutes are told apart only by being
        // next to a colon in the regex steps below.
        var normalized = dateFormat.Trim().ToUpper();
        
        // 将大写转换为.NET格式
        normalized = normalized.Replace("YYYY", "yyyy").Replace("YY", "yy");
        // The double-letter form is replaced first, so a lone D or S left over afterwards still
        // becomes lower case.
        normalized = normalized.Replace("DD", "dd").Replace("D", "d");
        normalized = normalized.Replace("SS", "ss").Replace("S", "s");
        normalized = System.Text.RegularExpressions.Regex.Replace(normalized, ":MM", ":mm");
        normalized = System.Text.RegularExpressions.Regex.Replace(normalized, "MM:", "mm:");
        normalized = System.Text.RegularExpressions.Regex.Replace(normalized, ":M(?!M)", ":m");
        normalized = System.Text.RegularExpressions.Regex.Replace(normalized, "(?<!M)M:", "m:");
        
        // FormattedDateFormat is read on every render, so this line is logged once per render.
        _logger.LogInformation($"日期格式标准化: '{dateFormat}' -> '{normalized}'");
        
        return normalized;
    }
}
