/*
 * Renders one text question of a form set and keeps its answer in step with an IFormsetService.
 * Typing updates a local buffer. A one-shot 500 ms timer or a blur writes that buffer back through
 * SetQuestionValueSafeAsync, and the service's change event pulls outside updates into it. Every
 * path validates the buffer into _errorText, which the MudTextField shows on the next render.
 * ShouldRender compares the buffer, display status and disabled state with the values kept from
 * the previous render, and initialization must subscribe to the service event and create the timer
 * before input arrives, while disposal undoes both.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using Dorrinor.Core.Services;
using Dorrinor.Core.FormSetDC;
using Dorrinor.FormSetLib.Base;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.Models;
using Dorrinor.HtmlEditor;
using System.Threading.Tasks;
using System;
using Dorrinor.FormSetLib.Components.Tip;
using Microsoft.AspNetCore.Http;

namespace Dorrinor.FormSetLib.Components.Question
{
    public class DorrinorFormQuestionTextForIpad : Base.Base, IAsyncDisposable
    {
        #region Fields & Bootstrap Properties

        /// <summary>
        /// Scoped-style attribute added to every element this component emits so its isolated CSS
        /// selectors match. The required-star markup in the label hard-codes the same value, so
        /// both must change together.
        /// </summary>
        private const string ScopeAttribute = "b-roln2x3zeo";

        /// <summary>
        /// One-shot debounce timer created during initialization. Stop then Start on each keystroke
        /// restarts the countdown, and HandleFormValueChanged reads its Enabled flag to tell
        /// whether typed text is still unsaved.
        /// </summary>
        private System.Timers.Timer _debounceTimer;
        /// <summary>
        /// Text currently shown and edited. It can run ahead of the service value until the timer
        /// or a blur saves it.
        /// </summary>
        private string _localDisplayValue;
        /// <summary>
        /// Buffer value at the last render that ShouldRender allowed. Setting it to null makes the
        /// next comparison report a change unless the buffer is also null.
        /// </summary>
        private string _previousValue;
        /// <summary>
        /// Snapshots compared in ShouldRender. Each is updated there, and only there, apart from
        /// the resets in initialization and in a declined save.
        /// </summary>
        private bool? _previousVisibility;
        private Guid _previousQuestionId;
        private Guid? _previousSubCardId;
        private bool? _previousDisabled;

        [Inject] ILogger<DorrinorFormQuestionTextForIpad> _logger { get; set; }
        [Inject] ILoggerFactory inj_loggerFactory { get; set; }
        [Inject] IJSRuntime inj_jsRuntime { get; set; }
        [Inject] ISnackbar inj_snackbar { get; set; }
        [Inject] IDialogService inj_dialogService { get; set; }
        [Inject]
        IStaticDataService inj_staticDataService { get; set; }
        [Inject] IConfiguration inj_configuration { get; set; }
        [Inject] IDbContextFactory<CubeDbContext> ContextFactory { get; set; }
        [CascadingParameter(Name = "FormSetService")]
        [EditorRequired]
        public IFormsetService FormSetService { get; set; }
        [CascadingParameter(Name = "SubCardId")]
        [EditorRequired]
        public Guid? SubCardId { get; set; }
        [Parameter, EditorRequired]
        public form_question Question { get; set; }


        [Parameter]
        public int HierarchyLevel { get; set; }

        [Parameter]
        public AdaptiveDeviceType AdaptiveDeviceType { get; set; }

        [Parameter]
        public bool IsInTable { get; set; }

        /// <summary>
        /// Width of the input wrapper as a percentage of the row; a null text_width gives 100%.
        /// </summary>
        private string _style
        {
            get
            {
                return $"width: {Question.text_width ?? 100}%";
            }
        }

        private bool IsLinkDisplay => TextQuestionLinkHelper.IsLink(Question);

        /// <summary>
        /// Recomputed from the buffer on each read. When the helper returns null, the value is
        /// drawn as plain text instead of an anchor.
        /// </summary>
        private string LinkUrl => TextQuestionLinkHelper.GetSafeUrl(_localDisplayValue);

        /// <summary>
        /// Null when no service is cascaded. Only an explicit false hides the question, so null and
        /// true both render.
        /// </summary>
        private bool? QuestionDisplayStatus => FormSetService?.TryGetQuestionStatus(Question, SubCardId);

        /// <summary>
        /// Cascaded read-only flag. When set, the field is disabled and OnValueChanged ignores
        /// edits.
        /// </summary>
        [CascadingParameter(Name = "IsReadOnlyEvent")]
        private bool IsReadOnly { get; set; }


        #endregion

        /// <summary>
        /// Builds the markup by hand with fixed sequence numbers that Blazor uses to diff renders,
        /// so each call site keeps its own constant. The two text-field branches use separate
        /// ranges, so switching between them replaces the component instead of patching it.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (QuestionDisplayStatus == false)
            {
                return;
            }

            builder.OpenElement(0, "div");
            // Outside a table, the column class is 12 divided by placeholder_width_ratio; for
            // example, a ratio of 3 gives col-4. Inside a table, no grid class is used.
            builder.AddAttribute(1, "class", IsInTable ? "" : $"col-{12 / Question.placeholder_width_ratio}");
            // A left padding from offset is added only outside tables and only when offset is
            // non-zero; a null offset counts as zero.
            builder.AddAttribute(2, "style", "padding: 6px 8px;margin-bottom:1.1rem;"
                + (IsInTable || Question.offset.GetValueOrDefault() == 0 ? "" : $" padding-left:{Question.offset}px;"));
            builder.AddAttribute(3, ScopeAttribute);

            if (!IsInTable)
            {
                builder.OpenComponent<MudText>(4);
                builder.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
                {
                    if (Question.is_required)
                    {
                        content.AddMarkupContent(6, "<span style=\"color:red\" b-roln2x3zeo>* </span>");
                    }
                    content.AddContent(7, Question.display_name);
                    // With ShowDebugInfo on, the question id follows the name so a rendered field
                    // can be matched to its data.
                    if (ShowDebugInfo)
                    {
                        content.OpenElement(8, "span");
                        content.AddAttribute(9, ScopeAttribute);
                        content.AddContent(10, " - ");
                        content.AddContent(11, Question.id);
                        content.CloseElement();
                    }
                }));
                builder.CloseComponent();
            }

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "question-content");
            builder.AddAttribute(14, ScopeAttribute);

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "style", IsInTable ? "" : _style);
            builder.AddAttribute(17, ScopeAttribute);

            // Label text is shown either through the tip component or as raw HTML, chosen by
            // is_tip_label.
            if (Question.is_show_label)
            {
                if (Question.is_tip_label)
                {
                    builder.OpenComponent<DorrinorQuestionTipLabel>(18);
                    builder.AddComponentParameter(19, "LabelText", Question.label_text);
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenComponent<MudHtmlViewer>(20);
                    builder.AddComponentParameter(21, "Html", Question.label_text);
                    builder.CloseComponent();
                }
            }

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", IsInTable ? "" : "question-text-input-row");
            builder.AddAttribute(24, ScopeAttribute);

            if (!string.IsNullOrEmpty(Question.prefix_text))
            {
                builder.OpenElement(25, "span");
                builder.AddAttribute(26, "class", "mr-2");
                builder.AddAttribute(27, ScopeAttribute);
                builder.AddContent(28, Question.prefix_text);
                builder.CloseElement();
            }

            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", IsLinkDisplay ? "text-link-display" : null);
            builder.AddAttribute(31, "style", IsInTable ? "" : $"width: {Question.text_width ?? 100}%");
            builder.AddAttribute(32, ScopeAttribute);

            // Link mode replaces the input entirely, so a question shown as a link cannot be
            // edited here.
            if (IsLinkDisplay)
            {
                if (LinkUrl != null)
                {
                    builder.OpenElement(33, "a");
                    builder.AddAttribute(34, "href", LinkUrl);
                    // Opening in a new tab with noopener noreferrer keeps the opened page from
                    // reaching this window through window.opener.
                    builder.AddAttribute(35, "target", "_blank");
                    builder.AddAttribute(36, "rel", "noopener noreferrer");
                    builder.AddAttribute(37, "class", "text-question-link");
                    builder.AddAttribute(38, ScopeAttribute);
                    builder.AddContent(39, _localDisplayValue);
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(40, "span");
                    builder.AddAttribute(41, ScopeAttribute);
                    builder.AddContent(42, _localDisplayValue);
                    builder.CloseElement();
                }
            }
            else if (Question.text_is_multiple_line)
            {
                // Multi-line input grows from three lines and falls back to a 20000 character
                // limit, while the single-line branch falls back to 200. Both send typing to
                // OnValueChanged and blur to OnBlurAsync.
                builder.OpenComponent<MudTextField<string>>(43);
                builder.AddComponentParameter(44, "Value", _localDisplayValue);
                builder.AddComponentParameter(45, "ValueChanged", EventCallback.Factory.Create<string>(this, OnValueChanged));
                builder.AddComponentParameter(46, "OnBlur", EventCallback.Factory.Create<FocusEventArgs>(this, OnBlurAsync));
                builder.AddComponentParameter(47, "AutoGrow", true);
                builder.AddComponentParameter(48, "Lines", 3);
                builder.AddComponentParameter(49, "MaxLength", Question.text_max_length ?? 20000);
                builder.AddComponentParameter(50, "Placeholder", Question.prompt_text);
                builder.AddComponentParameter(51, "Required", Question.is_required);
                builder.AddComponentParameter(52, "RequiredError", "此项为必填项");
                // MudBlazor calls this during its own validation, and ValidateInput also
                // overwrites _errorText as a side effect.
                builder.AddComponentParameter(53, "Validation", new Func<string, string>(value => ValidateInput(value)));
                builder.AddComponentParameter(54, "Variant", Variant.Outlined);
                builder.AddComponentParameter(55, "Margin", Margin.Dense);
                builder.AddComponentParameter(56, "Disabled", Question.is_disabled || IsReadOnly);
                // Immediate makes ValueChanged fire on each keystroke rather than on blur, which
                // is what drives the debounce.
                builder.AddComponentParameter(57, "Immediate", true);
                // Error and ErrorText reflect the most recent ValidateInput call, whichever path
                // made it.
                builder.AddComponentParameter(58, "ErrorText", _errorText);
                builder.AddComponentParameter(59, "Error", !string.IsNullOrEmpty(_errorText));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<MudTextField<string>>(60);
                builder.AddComponentParameter(61, "Value", _localDisplayValue);
                builder.AddComponentParameter(62, "ValueChanged", EventCallback.Factory.Create<string>(this, OnValueChanged));
                builder.AddComponentParameter(63, "OnBlur", EventCallback.Factory.Create<FocusEventArgs>(this, OnBlurAsync));
                builder.AddComponentParameter(64, "MaxLength", Question.text_max_length ?? 200);
                builder.AddComponentParameter(65, "Placeholder", Question.prompt_text);
                builder.AddComponentParameter(66, "Required", Question.is_required);
                builder.AddComponentParameter(67, "RequiredError", "此项为必填项");
                builder.AddComponentParameter(68, "Validation", new Func<string, string>(value => ValidateInput(value)));
                builder.AddComponentParameter(69, "Variant", Variant.Outlined);
                builder.AddComponentParameter(70, "Margin", Margin.Dense);
                builder.AddComponentParameter(71, "Disabled", Question.is_disabled || IsReadOnly);
                builder.AddComponentParameter(72, "Immediate", true);
                builder.AddComponentParameter(73, "ErrorText", _errorText);
                builder.AddComponentParameter(74, "Error", !string.IsNullOrEmpty(_errorText));
                builder.CloseComponent();
            }

            builder.CloseElement();

            if (!string.IsNullOrEmpty(Question.suffix_text))
            {
                builder.OpenElement(75, "span");
                builder.AddAttribute(76, "class", "ml-2");
                builder.AddAttribute(77, ScopeAttribute);
                builder.AddContent(78, Question.suffix_text);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// 组件初始化完成后
        /// </summary>
        /// <returns>任务</returns>
        protected override async Task OnPageInitializedAsync()
        {
            await base.OnPageInitializedAsync();

            // 添加日志
            _logger.LogInformation($"DorrinorFormQuestionText - {Question.display_name} - {Question.id} 初始化");

            // 注册事件处理器
            if (FormSetService != null)
            {
                // Subscribed once here and removed in OnPageDisposedAsync; without the removal,
                // the service would keep calling into a disposed component.
                FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
            }

            // 初始化防抖定时器
            _debounceTimer = new System.Timers.Timer(500) { AutoReset = false };
            // Elapsed runs on a thread-pool thread, so the work is marshalled through InvokeAsync
            // onto the renderer's context. With AutoReset false, a burst of typing gives one save;
            // for example, keys at 0, 200 and 400 ms give a single save near 900 ms.
            _debounceTimer.Elapsed += async (sender, e) =>
            {
                try
                {
                    await InvokeAsync(async () =>
                    {
                        var validationResult = ValidateInput(_localDisplayValue);
                        // Saves valid text, and also empty text even when the question is
                        // required, so clearing a required field still clears the stored answer.
                        // Non-empty invalid text, such as 250 characters against a 200 limit,
                        // stays local only.
                        if (string.IsNullOrEmpty(validationResult) || string.IsNullOrEmpty(_localDisplayValue))
                        {
                            var saved = await SetQuestionValueSafeAsync(_localDisplayValue, SubCardId);
                            if (saved)
                            {
                                _logger.LogWarning($"DorrinorFormQuestionText - {Question.display_name} - {Question.id} = {_localDisplayValue} 保存完成");
                                FormSetService?.NotifyQuestionValueChanged();
                            }
                        }
                    });
                }
                catch (Exception ex)
                {
                    // The Elapsed handler is an async event callback, so no caller could observe
                    // this exception; it is logged instead.
                    _logger.LogError(ex, $"DorrinorFormQuestionText - {Question.display_name} - {Question.id} 防抖保存失败");
                }
            };

            // 从FormSetService获取最新值
            var value = FormSetService?.GetQuestionValue(Question, SubCardId) as string;

            // 设置显示值
            await SetDisplayValueAsync(value);

            // Aligns the snapshot with the value just loaded, so later comparisons in ShouldRender
            // start from it.
            _previousValue = _localDisplayValue;
        }


        /// <summary>
        /// 处理表单值变更事件
        /// </summary>
        private void HandleFormValueChanged()
        {
            // 从 FormSetService 获取当前值
            var serviceValue = FormSetService?.GetQuestionValue(Question, SubCardId) as string;

            // 只有在没有正在进行的防抖操作时才更新本地值
            var isDebouncing = _debounceTimer?.Enabled ?? false;
            // While the timer runs, the buffer holds typed text not yet saved, and the service
            // value would overwrite it, so the update is skipped and the pending save goes ahead.
            if (!isDebouncing && !string.Equals(_localDisplayValue, serviceValue, StringComparison.Ordinal))
            {
                _localDisplayValue = serviceValue;
                // Revalidates so _errorText matches the replaced text.
                ValidateInput(_localDisplayValue);
            }

            // The event can arrive outside the render context, so the redraw is queued through
            // InvokeAsync without being awaited. It is queued even when the value is unchanged, so
            // status changes still reach ShouldRender.
            InvokeAsync(StateHasChanged);
        }
        /// <summary>
        /// 组件参数设置后
        /// </summary>
        /// <returns>任务</returns>
        protected override async Task OnParametersSetAsync()
        {
            await base.OnParametersSetAsync();
        }
        /// <summary>
        /// Not consulted for the first render. Later renders happen only when a tracked snapshot
        /// changed, so markup inputs not tracked here, such as label text, do not trigger a redraw
        /// by themselves.
        /// </summary>
        protected override bool ShouldRender()
        {
            // 获取当前值和显示状态
            var currentValue = _localDisplayValue;
            // Despite the local name, this holds the display status itself, where false means
            // hidden.
            var hidden = QuestionDisplayStatus;

            // 记录禁用/只读状态
            var disabled = Question.is_disabled || IsReadOnly;
            // Recorded before the identity check so the snapshot stays current even when the reset
            // branch returns early.
            var disabledChanged = _previousDisabled != disabled;
            _previousDisabled = disabled;

            // 重置上一轮值（切换问题或切换子卡片时）
            if (Question.id != _previousQuestionId || SubCardId != _previousSubCardId)
            {
                _previousQuestionId = Question.id;
                _previousSubCardId = SubCardId;
                _previousValue = currentValue;
                _previousVisibility = hidden;
                // A different question or sub card always redraws and reseeds the value and
                // visibility snapshots from the current state.
                return true;
            }

            var valueChanged = !Equals(_previousValue, currentValue);
            var visibilityChanged = _previousVisibility != hidden;

            // 隐藏 -> 显示时重拉一次最新显示值，避免保留旧的换行渲染状态
            if (visibilityChanged && _previousVisibility == false && hidden == true)
            {
                // When the status goes from false to true, the value is reloaded from the service
                // and a second redraw is queued. This call still returns true below, because
                // visibility changed.
                _ = InvokeAsync(async () =>
                {
                    var latestValue = FormSetService?.GetQuestionValue(Question, SubCardId) as string;
                    await SetDisplayValueAsync(latestValue);
                    StateHasChanged();
                });
            }

            if (disabledChanged || valueChanged || visibilityChanged)
            {
                _previousValue = currentValue;
                _previousVisibility = hidden;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stores its message in _errorText and also returns it; empty means valid. For example,
        /// with text_max_length 10, an input of 12 characters fails. A null text_max_length applies
        /// no length check here, although the input itself still caps at 20000 or 200.
        /// </summary>
        private string ValidateInput(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                if (Question.is_required)
                {
                    _errorText = "此项为必填项";
                    return _errorText;
                }
                else
                {
                    _errorText = string.Empty;
                    return string.Empty;
                }
            }

            if (Question.text_max_length != null && value.Length > Question.text_max_length)
            {
                _errorText = $"输入文本不能超过 {Question.text_max_length} 个字符";
                return _errorText;
            }

            _errorText = string.Empty;
            return string.Empty;
        }

        private Task OnValueChanged(string newValue)
        {
            // In read-only mode, the edit is dropped without touching the buffer or the timer.
            if (IsReadOnly)
            {
                return Task.CompletedTask;
            }

            _localDisplayValue = newValue;

            // 实时验证
            ValidateInput(newValue);

            // 启动防抖定时器（表单服务更新在定时器中）
            _debounceTimer?.Stop();
            _debounceTimer?.Start();
            return Task.CompletedTask;
        }

        private Task OnBlurAsync(FocusEventArgs _)
        {
            return FlushPendingValueAsync();
        }

        /// <summary>
        /// Uses the same save rule as the timer, plus a comparison with the service value in which
        /// null and empty count as equal, so blurring an untouched field writes nothing. Stopping
        /// the timer first keeps the pending countdown from saving a second time.
        /// </summary>
        private async Task FlushPendingValueAsync()
        {
            // 失焦时立即提交当前输入，避免依赖计时器丢值
            _debounceTimer?.Stop();

            var validationResult = ValidateInput(_localDisplayValue);
            if (!string.IsNullOrEmpty(validationResult) && !string.IsNullOrEmpty(_localDisplayValue))
            {
                return;
            }

            var serviceValue = FormSetService?.GetQuestionValue(Question, SubCardId) as string;
            if (string.Equals(serviceValue ?? string.Empty, _localDisplayValue ?? string.Empty, StringComparison.Ordinal))
            {
                return;
            }

            var saved = await SetQuestionValueSafeAsync(_localDisplayValue, SubCardId);
            if (saved)
            {
                FormSetService?.NotifyQuestionValueChanged();
            }
        }

        /// <summary>
        /// Loads a service value into the buffer. If the value is empty and a default is
        /// configured, the default is shown and stored with triggerRules false, which skips the
        /// confirmation and passes false on to SetQuestionValue. Otherwise, null becomes an empty
        /// string.
        /// </summary>
        private async Task SetDisplayValueAsync(string value)
        {
            // 处理默认值
            if (string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(Question.text_default_value))
            {
                _localDisplayValue = Question.text_default_value;
                var saved = await SetQuestionValueSafeAsync(Question.text_default_value, SubCardId, triggerRules: false);
                if (saved)
                {
                    _logger.LogInformation($"DorrinorFormQuestionText - {Question.display_name} - {Question.id} 设置默认值: {Question.text_default_value}");
                }
            }
            else
            {
                _localDisplayValue = value ?? string.Empty;
            }

            // 验证输入
            ValidateInput(_localDisplayValue);
        }

        /// <summary>
        /// 组件渲染后
        /// </summary>
        /// <param name="firstRender">是否首次渲染</param>
        /// <returns>任务</returns>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            await base.OnAfterRenderAsync(firstRender);
        }

        /// <summary>
        /// 组件销毁
        /// </summary>
        protected override async Task OnPageDisposedAsync()
        {
            // Disposing the timer ends any countdown in progress, so text still waiting on it is
            // not saved here.
            await base.OnPageDisposedAsync();
            // 释放 System.Timers.Timer
            _debounceTimer?.Dispose();
            _logger.LogInformation($"DorrinorFormQuestionText - {Question.display_name} - {Question.id} 销毁");
            // 取消事件订阅（关键，防止内存泄漏）
            if (FormSetService != null)
            {
                FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;

            }
        }

        /// <summary>
        /// Returns true only after SetQuestionValue completes. It returns false when there is no
        /// service, when ConfirmAnswerClearAsync returns false, or when the service throws
        /// InvalidOperationException; other exceptions propagate to the caller.
        /// </summary>
        private async Task<bool> SetQuestionValueSafeAsync(object value, Guid? subCardId = default, bool triggerRules = true)
        {
            if (FormSetService == null)
            {
                return false;
            }

            try
            {
                // A null argument falls back to the cascaded SubCardId, and every caller here
                // passes that value.
                var targetSubCardId = subCardId ?? SubCardId;

                if (triggerRules)
                {
                    var shouldProceed = await ConfirmAnswerClearAsync(FormSetService, Question, value, targetSubCardId);
                    if (!shouldProceed)
                    {
                        // When the change is declined, the typed text is discarded: the timer
                        // stops, the buffer is reloaded from the service, and _previousValue is
                        // cleared so ShouldRender sees a change and redraws the reverted text.
                        _debounceTimer?.Stop();
                        _localDisplayValue = FormSetService.GetQuestionValue(Question, targetSubCardId) as string ?? string.Empty;
                        _previousValue = null;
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
                _logger.LogError(ex, $"DorrinorFormQuestionText - {Question.display_name} - {Question.id} 设置题目答案失败：数据记录未找到");

                // Besides the log entry, the user sees a snackbar asking for a page refresh, while
                // the buffer keeps its unsaved text.
                inj_snackbar.Add("数据记录未找到，请刷新页面后重试", Severity.Error);
                return false;
            }


        }

        /// <summary>
        /// Starts empty, so the field shows no error before the first validation.
        /// </summary>
        private string _errorText = string.Empty;
    }
}
