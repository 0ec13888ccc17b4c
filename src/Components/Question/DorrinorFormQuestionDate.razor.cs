/*
 * Renders one date question of a form: it reads the answer and visibility from the cascaded
 * form-set service and shows a title, an optional label, prefix and suffix text and a date picker.
 * A picked date goes picker → OnValueChanged → SetQuestionValueSafeAsync (confirmation check, then
 * the service write) → a notification on the service. Initialization subscribes to the service's
 * value-changed event and disposal unsubscribes, so answers changed elsewhere re-render this
 * question. ShouldRender compares snapshots of value, visibility, ids and disabled state to skip
 * redundant renders, and a one-shot flag can force a render. The question's free-text date format
 * is rewritten as a .NET format string before it reaches the picker.
 */
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Base;
using Dorrinor.FormSetLib.Components.Debug;
using Dorrinor.FormSetLib.Components.Tip;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.HtmlEditor;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using System.Text.RegularExpressions;
 

namespace Dorrinor.FormSetLib.Components.Question;

/// <summary>
/// 表单问题组件 - 日期
/// </summary>
public class DorrinorFormQuestionDate : Base.Base, IAsyncDisposable
{
    /// <summary>
    /// Added as a bare attribute on every element this component renders, and repeated literally in
    /// the required-asterisk markup, so scoped CSS selectors match. A change has to be made in both
    /// places.
    /// </summary>
    private const string CssScope = "b-wcsk83dyfl";

    /// <summary>
    /// Passed as the Icon parameter of MudIcon, which takes raw SVG child markup instead of an icon
    /// name.
    /// </summary>
    private const string CheckCircleIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";

    [CascadingParameter(Name = "FormSetService"), EditorRequired]
    public IFormsetService? FormSetService { get; set; }

    [CascadingParameter(Name = "SubCardId"), EditorRequired]
    public Guid? SubCardId { get; set; } = null;

    /// <summary>
    /// 问题标题右侧操作按钮（由 Form.razor 注入）
    /// </summary>
    [CascadingParameter(Name = "QuestionTitleActions")]
    public Func<IFormsetService, form_question, Guid?, RenderFragment>? QuestionTitleActions { get; set; }

    /// <summary>
    /// 表单问题数据
    /// </summary>
    [Parameter, EditorRequired]
    public form_question? Question { get; set; } = null!;

    /// <summary>
    /// 自适应显示模式（由父组件传入）
    /// </summary>
    [Parameter]
    public AdaptiveDeviceType AdaptiveDeviceType { get; set; }

    /// <summary>
    /// 是否在表格列中使用
    /// </summary>
    [Parameter]
    public bool IsInTable { get; set; } = false;

    [Inject]
    private ILogger<DorrinorFormQuestionDate> _logger { get; set; } = null!;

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
    /// A question with no text_width gets "width: 100%"; text_width 60 gives "width: 60%".
    /// </summary>
    string _style => $"width: {Question!.text_width.GetValueOrDefault(100)}%";
    string FormattedDateFormat => NormalizeDateFormat(Question!.date_format); // 对日期格式进行标准化处理

    /// <summary>
    /// The service stores answers untyped, so the value is unboxed here. A missing service or a
    /// stored null both yield null, which counts as "no value".
    /// </summary>
    private DateTime? DisplayValue => (DateTime?)FormSetService?.GetQuestionValue(Question!, SubCardId);

    /// <summary>
    /// With no service the question counts as hidden, and BuildRenderTree outputs nothing.
    /// </summary>
    private bool QuestionDisplayStatus => FormSetService?.TryGetQuestionStatus(Question!, SubCardId) ?? false;

    private bool HasValue => DisplayValue.HasValue;

    [CascadingParameter(Name = "IsReadOnly")]
    private bool? IsReadOnlyOverride { get; set; }

    /// <summary>
    /// A cascaded IsReadOnly value, true or false, takes precedence. Only when none is cascaded
    /// does the patient event's status decide, and it makes the question read-only only if it
    /// equals one of the two compared status strings.
    /// </summary>
    private bool IsReadOnly => IsReadOnlyOverride ?? (FormSetService?.PatientEvent?.event_status == "已审核" || FormSetService?.PatientEvent?.event_status == "已归档");

    /// <summary>
    /// Snapshots taken at the last render that ShouldRender allowed; they are compared against
    /// current values to decide whether to render again.
    /// </summary>
    private DateTime? _previousValue;
    private bool? _previousVisibility;
    private Guid _previousQuestionId;
    private Guid? _previousSubCardId;
    private bool? _previousDisabled;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!QuestionDisplayStatus) return;

        builder.OpenElement(0, "div");
        // The column class comes from integer division of 12, so ratio 2 gives col-6 and ratio 5
        // gives col-2. Inside a table no grid class is applied.
        builder.AddAttribute(1, "class", IsInTable ? "" : $"col-{12 / Question!.placeholder_width_ratio}");
        // The offset is added to the 6px base padding, so an offset of 10 gives padding-left:16px.
        // Table cells ignore the offset.
        builder.AddAttribute(2, "style", "padding: 6px 8px;" + (!IsInTable && Question!.offset.HasValue ? $" padding-left:{Question.offset + 6}px;" : ""));
        builder.AddAttribute(3, CssScope);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "style", "width: 100%; ");
        builder.AddAttribute(6, CssScope);

        if (!IsInTable)
        {
            builder.OpenComponent<MudText>(7);
            builder.AddAttribute(8, "ChildContent", (RenderFragment)BuildTitleContent);
            builder.CloseComponent();
        }
        else
        {
            // In a table cell the title text, required marker and check icon are left out; only
            // the title actions are rendered.
            builder.AddContent(23, QuestionTitleActions?.Invoke(FormSetService!, Question!, SubCardId));
        }

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "question-content");
        builder.AddAttribute(26, CssScope);

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "style", IsInTable ? "" : _style);
        builder.AddAttribute(29, CssScope);

        if (Question!.is_show_label)
        {
            if (Question.is_tip_label)
            {
                builder.OpenComponent<DorrinorQuestionTipLabel>(30);
                builder.AddComponentParameter(31, "LabelText", Question.label_text);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<MudHtmlViewer>(32);
                builder.AddComponentParameter(33, "Html", Question.label_text);
                builder.CloseComponent();
            }
        }

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", IsInTable ? "" : "d-flex align-items-center");
        builder.AddAttribute(36, CssScope);

        if (!string.IsNullOrEmpty(Question.prefix_text))
        {
            builder.OpenElement(37, "span");
            builder.AddAttribute(38, "class", "mr-2");
            builder.AddAttribute(39, CssScope);
            builder.AddContent(40, Question.prefix_text);
            builder.CloseElement();
        }

        builder.OpenElement(41, "div");
        builder.AddAttribute(42, CssScope);
        builder.OpenComponent<EnhancedDateTimePicker>(43);
        builder.AddComponentParameter(44, "Value", DisplayValue);
        builder.AddComponentParameter(45, "DateTimeFormat", FormattedDateFormat);
        builder.AddComponentParameter(46, "IsDisabled", Question.is_disabled || IsReadOnly);
        // The picker's changes always go through OnValueChanged, so the disabled and read-only
        // guards and the clear confirmation cannot be bypassed from the picker.
        builder.AddComponentParameter(47, "OnValueChanged", EventCallback.Factory.Create<DateTime?>(this, OnValueChanged));
        builder.AddComponentParameter(48, "ShowIcon", true);
        builder.AddComponentParameter(49, "class", "question-date");
        builder.CloseComponent();
        builder.CloseElement();

        if (!string.IsNullOrEmpty(Question.suffix_text))
        {
            builder.OpenElement(50, "span");
            builder.AddAttribute(51, "class", "ml-2");
            builder.AddAttribute(52, CssScope);
            builder.AddContent(53, Question.suffix_text);
            builder.CloseElement();
        }

        // These five closes match, innermost first, the flex row, the width wrapper, the
        // question-content div, the inner div and the outer column div. The picker's own div is
        // already closed above.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// 题目标题内容
    /// </summary>
    private void BuildTitleContent(RenderTreeBuilder builder)
    {
        // A check icon marks questions that already have an answer.
        if (HasValue)
        {
            builder.OpenComponent<MudIcon>(9);
            builder.AddComponentParameter(10, "Icon", CheckCircleIcon);
            builder.AddComponentParameter(11, "Color", Color.Primary);
            builder.AddComponentParameter(12, "Size", Size.Small);
            builder.AddComponentParameter(13, "Style", "vertical-align: middle; margin-right: 5px;");
            builder.CloseComponent();
        }

        if (Question!.is_required)
        {
            builder.AddMarkupContent(14, "<span style=\"color:red;display:inline-block;line-height:22px\" b-wcsk83dyfl>* </span>");
        }

        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "style", "display:inline-block;line-height:22px");
        builder.AddAttribute(17, CssScope);
        builder.AddContent(18, Question.display_name);
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n                    ");
        // The title actions are built by a delegate from the form and receive the service,
        // question and sub-card id, so they act on the same answer cell this component shows.
        builder.AddContent(20, QuestionTitleActions?.Invoke(FormSetService!, Question, SubCardId));

        // ShowDebugInfo is inherited, and when it is set the question's rule debug view is added
        // under the title.
        if (ShowDebugInfo)
        {
            builder.OpenComponent<Cmp_Debug_QuestionRules>(21);
            builder.AddComponentParameter(22, "Question", Question);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// 页面初始化
    /// </summary>
    protected override async Task OnPageInitializedAsync()
    {
        await base.OnPageInitializedAsync();
        _logger.LogInformation($"DorrinorFormQuestionDate - {Question!.display_name} - {Question.id} 初始化");

        // 订阅表单题目值变更事件，强制刷新 UI（用于联动更新）
        if (FormSetService != null)
        {
            // This handler has to be removed in OnPageDisposedAsync. Otherwise the service keeps a
            // reference to a disposed component and keeps calling into it.
            FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
        }
    }

    private void HandleFormValueChanged()
    {
        // 题目值变更时刷新 UI（跳过重渲染检查，确保联动数据显示）
        InvokeAsync(StateHasChanged);
    }

    private async Task OnValueChanged(DateTime? newValue)
    {
        if (Question!.is_disabled || IsReadOnly) return;
        // The flag is set before the equality check, so even an unchanged or rejected pick
        // re-renders once and the picker is reset to the stored value.
        _forceRenderOnce = true;
        // 值相同则跳过
        if (newValue == DisplayValue) return;

        // ✅ 清空操作需要确认（日期的 null 就是清空）
        bool confirmed = await SetQuestionValueSafeAsync(newValue, SubCardId, true);  // ← 默认 true，触发卡片规则
        // The service is notified only after the value was actually written, not when the write
        // was declined or failed.
        if (confirmed) FormSetService!.NotifyQuestionValueChanged();
    }

    private bool _forceRenderOnce;

    /// <summary>
    /// 优化重新渲染判断
    /// </summary>
    /// <returns></returns>
    protected override bool ShouldRender()
    {
        var currentValue = DisplayValue;
        var currentVisibility = QuestionDisplayStatus;
        var currentQuestionId = Question!.id;
        var currentSubCardId = SubCardId;
        var currentDisabled = Question.is_disabled || IsReadOnly;

        // 检查题目ID是否变化
        var questionIdChanged = currentQuestionId != _previousQuestionId;

        // 检查子卡片ID是否变化  
        var subCardIdChanged = (currentSubCardId != _previousSubCardId);

        // 检查禁用状态是否变化
        var disabledChanged = _previousDisabled != currentDisabled;

        var fr = _forceRenderOnce;
        // The force flag is consumed on the first check after it is set, whatever the result, so
        // it forces exactly one render.
        if (_forceRenderOnce) _forceRenderOnce = false;
        // The disabled snapshot is refreshed on every call, not only when a render is allowed, so
        // a change in disabled state is reported once.
        _previousDisabled = currentDisabled;

        if (questionIdChanged || subCardIdChanged)
        {
            // A different question or sub-card means the component now shows a different answer
            // cell, so all snapshots are reset without comparing them.
            _previousQuestionId = currentQuestionId;
            _previousSubCardId = currentSubCardId;
            _previousValue = currentValue;
            _previousVisibility = currentVisibility;
            return true;
        }

        var valueChanged = !Equals(_previousValue, currentValue);
        var visibilityChanged = _previousVisibility != currentVisibility;

        if (valueChanged || visibilityChanged || fr || disabledChanged)
        {
            _previousValue = currentValue;
            _previousVisibility = currentVisibility;
            return true;
        }

        return false;
    }

    /// <summary>
    /// 页面销毁
    /// </summary>
    protected override async Task OnPageDisposedAsync()
    {
        await base.OnPageDisposedAsync();
        _logger.LogInformation($"DorrinorFormQuestionDate - {Question!.display_name} - {Question.id} 销毁");

        // 取消订阅事件
        if (FormSetService != null)
        {
            FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
        }
    }

    /// <summary>
    /// 安全地设置题目值，防止DbContext处置后的操作
    /// </summary>
    /// <param name="value">要设置的值</param>
    /// <param name="subCardId">子卡片ID</param>
    /// <param name="triggerRules">是否触发卡片规则</param>
    private async Task<bool> SetQuestionValueSafeAsync(object? value, Guid? subCardId = null, bool triggerRules = true)
    {
        // Returns false when the value was not stored: no service, a declined confirmation or a
        // missing record. Callers use that result to skip notification.
        if (FormSetService == null) return false;

        try
        {
            // ✅ 清空确认检查（日期的 null 就是清空）
            if (triggerRules)
            {
                var targetSubCardId = subCardId ?? SubCardId;
                // ConfirmAnswerClearAsync is inherited, and it runs only when rules are triggered;
                // if it returns false the write is skipped.
                bool confirmed = await ConfirmAnswerClearAsync(FormSetService, Question!, value, targetSubCardId);
                if (!confirmed)
                {
                    _forceRenderOnce = true;
                    await InvokeAsync(StateHasChanged); // 恢复输入框显示
                    return false;
                }
            }

            // An explicit sub-card id takes precedence over the cascaded one.
            await FormSetService.SetQuestionValue(Question!, value, subCardId ?? SubCardId, triggerRules);
            return true;
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogError(ex, $"DorrinorFormQuestionDate - {Question!.display_name} - {Question.id} 设置题目答案失败：数据记录未找到");
            inj_snackbar.Add("数据记录未找到，请刷新页面后重试", Severity.Error);
            return false;
        }
    }

    /// <summary>
    /// 标准化日期格式，将用户输入的格式转换为C# DateTime.ToString() 支持的格式
    /// </summary>
    /// <param name="dateFormat">原始日期格式</param>
    /// <returns>标准化后的日期格式</returns>
    private string NormalizeDateFormat(string dateFormat)
    {
        if (string.IsNullOrEmpty(dateFormat))
        {
            // Null or empty formats fall back to year-month-day.
            return "yyyy-MM-dd";
        }

        // 去除空格并转换为大写进行处理
        var normalized = dateFormat.Trim().ToUpper();

        // 优先处理年份格式（避免后续替换影响）
        normalized = normalized.Replace("YYYY", "yyyy").Replace("YY", "yy");

        // 处理日格式（避免与其他格式冲突）
        normalized = normalized.Replace("DD", "dd").Replace("D", "d");

        // 处理秒格式
        normalized = normalized.Replace("SS", "ss").Replace("S", "s");

        // 最后处理月和分钟格式，使用正则表达式确保上下文正确
        // 分钟格式：使用正则表达式匹配时间部分的MM或M，通常出现在冒号前后
        normalized = Regex.Replace(normalized, @":MM", ":mm"); // 分钟在前面，如 :MM
        // Example "MM:SS" becomes "MM:ss" after the seconds step, and this line then yields
        // "mm:ss".
        normalized = Regex.Replace(normalized, @"MM:", "mm:"); // 分钟在后面，如 MM:
        // The lookahead leaves a following month "MM" untouched; "H:M" becomes "H:m".
        normalized = Regex.Replace(normalized, @":M(?!M)", ":m"); // 单M分钟在冒号后面
        // The lookbehind keeps "MM:" intact, though the earlier line has already rewritten that
        // case; "M:ss" becomes "m:ss".
        normalized = Regex.Replace(normalized, @"(?<!M)M:", "m:"); // 单M分钟在冒号前面

        _logger.LogInformation($"日期格式标准化: '{dateFormat}' -> '{normalized}'");

        return normalized;
    }
}
