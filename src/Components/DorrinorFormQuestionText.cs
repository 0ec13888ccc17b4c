/*
 * Renders one text question of a form as a single-line or multi-line field, and keeps a local copy
 * of the answer that it writes back to the cascaded form service once typing pauses. On page
 * initialization it reads the current answer from the service, subscribes to the service's
 * value-changed event and creates a 500 ms one-shot timer. Each keystroke restarts that timer, and
 * when it fires the latest value is validated, saved through SetQuestionValueSafeAsync, and
 * announced with NotifyQuestionValueChanged. ShouldRender compares the local value, the question
 * identity and its visibility with a stored snapshot, and clears the answer and saves null when a
 * shown question becomes hidden. Disposal saves any pending edit that passes validation, then
 * unsubscribes from the service event.
 */
#pragma warning disable 1591

namespace Dorrinor.FormSetLib.Components
{
    using Dorrinor.Core;
    using Dorrinor.Core.CellFormat;
    using Dorrinor.Core.FormSetBLL;
    using Dorrinor.Core.Services;
    using Dorrinor.FormSetLib;
    using Dorrinor.FormSetLib.Cmp_FormSet;
    using Dorrinor.FormSetLib.Enums;
    using Dorrinor.FormSetLib.Components.Cmp_Debug;
    using Dorrinor.HtmlEditor;
    using Dorrinor.Models;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.Logging;
    using Microsoft.JSInterop;
    using MudBlazor;
    using System;
    using System.IO;
    using System.Threading.Tasks;

    /// <summary>
    /// 文本输入组件
    /// </summary>
    public class DorrinorFormQuestionText : Base, IAsyncDisposable
    {
        /// <summary>
        /// 级联表单服务
        /// </summary>
        [CascadingParameter(Name = "FormSetService")]
        [EditorRequired]
        public Dorrinor.Core.FormSetDC.IFormsetService FormSetService { get; set; }

        /// <summary>
        /// 子卡片ID
        /// </summary>
        [CascadingParameter(Name = "SubCardId")]
        [EditorRequired]
        public Guid? SubCardId { get; set; }

        /// <summary>
        /// 表单问题
        /// </summary>
        [Parameter, EditorRequired]
        public form_question Question { get; set; }

        /// <summary>
        /// 层级级别，用于递归显示指示符
        /// </summary>
        [Parameter]
        public int HierarchyLevel { get; set; } = 0;

        /// <summary>
        /// 适配设备类型
        /// </summary>
        [Parameter]
        public AdaptiveDeviceType AdaptiveDeviceType { get; set; }

        /// <summary>
        /// Indicates whether the component is shown inside a data table
        /// </summary>
        [Parameter]
        public bool IsInTable { get; set; } = false;

        /// <summary>
        /// Cascading parameter to allow parent to force read-only state
        /// </summary>
        [CascadingParameter(Name = "IsReadOnly")]
        private bool? IsReadOnlyOverride { get; set; }


        /// <summary>
        /// 错误文本字符串
        /// </summary>
        private string _errorText = string.Empty;

        /// <summary>
        /// 防抖定时器
        /// </summary>
        private System.Timers.Timer _debounceTimer;

        /// <summary>
        /// Used for lifecycle messages and for save or initialization failures.
        /// </summary>
        [Inject]
        private ILogger<DorrinorFormQuestionText> _logger { get; set; }

        [Inject]
        private ILoggerFactory inj_loggerFactory { get; set; }

        [Inject]
        private IJSRuntime inj_jsRuntime { get; set; }

        [Inject]
        private ISnackbar inj_snackbar { get; set; }

        /// <summary>
        /// Used only to show the admin error dialog when the initial value cannot be read.
        /// </summary>
        [Inject]
        private IDialogService inj_dialogService { get; set; }

        [Inject]
        private IStaticDataService inj_staticDataService { get; set; }

        [Inject]
        private IConfiguration inj_configuration { get; set; }

        [Inject]
        private IDbContextFactory<CubeDbContext> ContextFactory { get; set; }

        /// <summary>
        /// 是否为只读状态
        /// </summary>
        private bool IsReadOnly
        {
            get
            {
                // A non-null cascaded override wins even when it is false; otherwise the field is
                // read-only only when the patient event status equals one of the two literal
                // status strings. A missing service or event gives false, so the field stays
                // editable.
                return IsReadOnlyOverride ?? (
                    FormSetService?.PatientEvent?.event_status == "已审核"
                    || FormSetService?.PatientEvent?.event_status == "已归档"
                );
            }
        }





        private string _style
        {
            get
            {
                // A null text_width falls back to 100, so the style becomes "width: 100%"; a value
                // of 60 gives "width: 60%".
                return $"width: {Question.text_width ?? 100}%";
            }
        }

        /// <summary>
        /// 问题显示状态（与 ShouldRender 保持一致，优先使用 PageView 状态）
        /// </summary>
        private bool? QuestionDisplayStatus => FormSetService?.TryGetQuestionStatus(Question, SubCardId);

        /// <summary>
        /// 是否有值
        /// </summary>
        private bool HasValue => !string.IsNullOrEmpty(_localDisplayValue);

        /// <summary>
        /// 页面初始化完成后调用，用于订阅表单问题值变更事件并初始化本地显示值。
        /// </summary>
        protected override async Task OnPageInitializedAsync()
        {
            // Base initialization runs before the subscription and the timer are set up.
            await base.OnPageInitializedAsync();
            _logger.LogInformation($"DorrinorFormQuestionText - {Question.display_name} - {Question.id} 初始化");

            if (FormSetService != null)
            {
                // The handler is attached as a method group, so the matching -= in
                // OnPageDisposedAsync removes this exact delegate.
                FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
            }

            // With AutoReset false the timer fires once per Start; Enabled stays true from Start
            // until it fires or is stopped, and other methods read that flag to detect a pending
            // save.
            _debounceTimer = new System.Timers.Timer(500);
            _debounceTimer.AutoReset = false;
            // Elapsed runs on a thread-pool thread, so the work is marshalled through InvokeAsync
            // onto the renderer's context. The handler is an async void lambda, so any exception
            // must be caught here or it is lost.
            _debounceTimer.Elapsed += async (sender, e) =>
            {
                try
                {
                    await InvokeAsync(async () =>
                    {
                        // Reads _localDisplayValue when the timer fires, so only the last typed
                        // text is saved. An invalid value stays local and unsaved, and _errorText
                        // keeps the message shown under the field.
                        string err = ValidateInput(_localDisplayValue);
                        if (string.IsNullOrEmpty(err))
                        {
                            var success = await SetQuestionValueSafeAsync(_localDisplayValue, SubCardId);
                            if (success)
                            {
                                _logger.LogWarning($"DorrinorFormQuestionText - {Question.display_name} - {Question.id} = {_localDisplayValue} 保存完成");
                                // Other components are notified only after the service accepted
                                // the value.
                                FormSetService?.NotifyQuestionValueChanged();
                            }
                        };
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"DorrinorFormQuestionText - {Question.display_name} - {Question.id} 保存题目答案失败");
                }
            };

            try
            {
                // 初始化本地显示值
                var currentValue = FormSetService?.GetQuestionValue(Question, SubCardId);
                // A stored value that is not a string, or a missing value, becomes an empty
                // string.
                _localDisplayValue = (currentValue as string) ?? string.Empty;

                // Seeds the snapshot that ShouldRender compares against, so the first comparison
                // does not count the loaded value as a change.
                _previousValue = _localDisplayValue;
            }
            catch (Exception ex)
            {
                // Structured placeholders keep the question id and column definition id as
                // separate log properties.
                _logger.LogError(ex, "初始化问题值时发生异常，QuestionId: {QuestionId}, ColumnDefinitionId: {ColumnDefId}",
                    Question.id, Question.column_definition_id);

                // 对于管理员，显示详细错误信息
                if (IsCurrentUserAdmin)
                {
                    // Built only for admins, so other users see just an empty field.
                    _adminErrorMessage = $"字段: {Question.display_name} (ID: {Question.id})\n列定义ID: {Question.column_definition_id}\n错误: {ex.GetType().Name}: {ex.Message}";

                    // 显示管理员错误对话框
                    _ = InvokeAsync(async () =>
                    {
                        // The dialog runs in a discarded InvokeAsync task, so initialization does
                        // not wait for it; a failure to show it is only logged.
                        var parameters = new DialogParameters
                        {
                            ["Message"] = _adminErrorMessage,
                            ["IsError"] = true
                        };

                        var options = new DialogOptions
                        {
                            MaxWidth = MaxWidth.ExtraSmall
                        };

                        try
                        {
                            await inj_dialogService.ShowAsync<AdminErrorDialog>("数据错误", parameters, options);
                        }
                        catch (Exception dialogEx)
                        {
                            _logger.LogError(dialogEx, "显示管理员错误对话框失败");
                        }
                    });
                }
            }

            // After a caught exception both fields may still be null, and this normalizes them to
            // empty text.
            if (_localDisplayValue == null)
            {
                _localDisplayValue = string.Empty;
            }
            if (_previousValue == null)
            {
                _previousValue = _localDisplayValue;
            }
        }

        /// <summary>
        /// 表单问题值变更处理
        /// </summary>
        private void HandleFormValueChanged()
        {
            // The as cast yields null when the service holds no value or holds a non-string value.
            var currentValue = FormSetService?.GetQuestionValue(Question, SubCardId) as string;

            // 只有在没有防抖计时器运行且值确实发生变化时才同步
            // 防止在用户输入时，服务端广播导致的延迟更新覆盖用户输入
            bool debounceRunning = _debounceTimer?.Enabled ?? false;
            // The broadcast is not copied in while the debounce timer is running, because it would
            // overwrite text the user has typed but not yet saved. The ordinal comparison treats a
            // case-only change as a change.
            if (!debounceRunning && !string.Equals(_localDisplayValue, currentValue, StringComparison.Ordinal))
            {
                _localDisplayValue = currentValue;
                // Refreshes _errorText for the incoming value; the returned message itself is not
                // needed here.
                ValidateInput(_localDisplayValue);
            }

            // A render is always requested, and ShouldRender decides whether anything actually
            // changed.
            InvokeAsync(StateHasChanged);
        }

        protected override async Task OnParametersSetAsync()
        {
            await base.OnParametersSetAsync();
        }

        /// <summary>
        /// 仅在显示状态或问题值发生变化时重新渲染
        /// </summary>
        /// <returns>是否应该重新渲染</returns>
        protected override bool ShouldRender()
        {
            // The value and visibility are captured once, so the snapshot stores exactly what was
            // compared.
            var currentValue = _localDisplayValue;
            var currentVisibility = QuestionDisplayStatus;

            // On the first call _previousQuestionId is Guid.Empty, so any question with a real id
            // counts as changed and forces the first render.
            bool questionChanged =
                Question.id != _previousQuestionId
                || SubCardId != _previousSubCardId;

            if (questionChanged)
            {
                // 问题变化时强制渲染
                _previousQuestionId = Question.id;
                _previousSubCardId = SubCardId;
                _previousValue = currentValue;
                _previousVisibility = currentVisibility;
                return true;
            }

            // object.Equals treats two nulls as equal and a null compared with a string as a
            // change.
            bool valueChanged = !object.Equals(_previousValue, currentValue);
            bool visibilityChanged = _previousVisibility != currentVisibility;

            // 如果显示状态从显示变为隐藏，清空本地值
            if (visibilityChanged && _previousVisibility == true && currentVisibility == false)
            {
                // Only an explicit change from true to false clears the answer; a change from null
                // to false does not. The timer is stopped first so a pending save cannot write the
                // old text after null has been saved.
                if (_localDisplayValue != null)
                {
                    _debounceTimer?.Stop();
                    _localDisplayValue = null;
                    _ = InvokeAsync(async () =>
                    {
                        // Saves null with rules triggered, the default, so dependent questions can
                        // react to the cleared answer.
                        var result = await SetQuestionValueSafeAsync(null, SubCardId);
                        if (result)
                        {
                            FormSetService?.NotifyQuestionValueChanged();
                        }
                    });
                }
            }

            // The snapshot is updated only when rendering, so a later call compares against what
            // was last drawn.
            if (valueChanged || visibilityChanged)
            {
                _previousValue = currentValue;
                _previousVisibility = currentVisibility;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns an error message, or an empty string when the value is valid, and stores the
        /// same text in _errorText for HelperText and Error. Example: with text_max_length 10,
        /// "hello world!" has 12 characters and gets the length message.
        /// </summary>
        private string ValidateInput(string value)
        {
            // Empty or null input is judged only on is_required; the length rule is never reached.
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

            // A null text_max_length disables the length check here, although the input fields
            // still apply their own default limits.
            if (Question.text_max_length != null && value.Length > Question.text_max_length)
            {
                _errorText = $"输入文本不能超过 {Question.text_max_length} 个字符";
                return _errorText;
            }

            _errorText = string.Empty;
            return string.Empty;
        }

        /// <summary>
        /// 当输入值发生变化时触发，启动防抖定时器延迟保存答案。
        /// </summary>
        /// <param name="newValue">输入框最新值。</param>
        /// <returns>表示异步操作的任务。</returns>
        private Task OnValueChanged(string newValue)
        {
            // With Immediate set, this runs on every keystroke. Stop and then Start restart the
            // 500 ms window, so keys typed 200 ms apart produce one save, 500 ms after the last
            // key.
            _localDisplayValue = newValue;
            ValidateInput(newValue);
            _debounceTimer?.Stop();
            _debounceTimer?.Start();
            return Task.CompletedTask;
        }



        /// <summary>
        /// 组件渲染完成后调用事件处理。
        /// </summary>
        /// <param name="firstRender">是否为首次渲染。</param>
        /// <returns>表示异步操作的任务。</returns>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // No work is done after rendering beyond the base class.
            await base.OnAfterRenderAsync(firstRender);
        }

        /// <summary>
        /// 页面销毁时释放资源并解除事件绑定。
        /// </summary>
        /// <returns>表示异步操作的任务。</returns>
        protected override async Task OnPageDisposedAsync()
        {
            await base.OnPageDisposedAsync();

            // The pending flag must be read before Dispose, because after disposal the timer can
            // no longer report or complete the save.
            bool pendingSave = _debounceTimer?.Enabled ?? false;
            _debounceTimer?.Dispose();
            // Only a pending edit that passes validation is saved on disposal; an invalid pending
            // value is dropped.
            if (pendingSave && string.IsNullOrEmpty(ValidateInput(_localDisplayValue)))
            {
                try
                {
                    // SetQuestionValueSafeAsync catches only InvalidOperationException, so this
                    // try block handles any other failure during disposal.
                    if (await SetQuestionValueSafeAsync(_localDisplayValue, SubCardId))
                    {
                        FormSetService?.NotifyQuestionValueChanged();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"DorrinorFormQuestionText - {Question.display_name} - {Question.id} 保存题目答案失败");
                }
            }

            _logger.LogInformation($"DorrinorFormQuestionText - {Question.display_name} - {Question.id} 销毁");

            if (FormSetService != null)
            {
                // Without this the service would keep calling the handler of a disposed component.
                FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
            }
        }

        /// <summary>
        /// 安全地设置问题值，处理数据记录未找到的异常
        /// </summary>
        /// <param name="value">要设置的值</param>
        /// <param name="subCardId">子卡片ID</param>
        /// <param name="triggerRules"></param>
        /// <returns>是否设置成功</returns>
        private async Task<bool> SetQuestionValueSafeAsync(object value, Guid? subCardId = null, bool triggerRules = true)
        {
            // Without a service nothing is saved and callers skip the change notification.
            if (FormSetService == null)
            {
                return false;
            }

            try
            {
                // A null subCardId argument falls back to the cascaded SubCardId.
                await FormSetService.SetQuestionValue(Question, value, subCardId ?? SubCardId, triggerRules);
                return true;
            }
            catch (InvalidOperationException ex)
            {
                _logger.LogError(ex, $"DorrinorFormQuestionText - {Question.display_name} - {Question.id} 设置题目答案失败：数据记录未找到");
                inj_snackbar.Add("数据记录未找到，请刷新页面后重试", Severity.Error);
                return false;
            }
        }

        /// <summary>
        /// 构建此组件的渲染树。
        /// </summary>
        /// <param name="__builder">渲染树构建器。</param>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // Null counts as visible, so the question is hidden only when the service reports
            // false.
            if (QuestionDisplayStatus != false)
            {
                // Text Component
                __builder.OpenElement(0, "div");
                // Outside a table the column class is 12 divided by placeholder_width_ratio: a
                // ratio of 2 gives "col-6", 3 gives "col-4", and 5 gives "col-2" after integer
                // division.
                __builder.AddAttribute(1, "class", IsInTable ? "" : $"col-{12 / Question.placeholder_width_ratio}");
                // The margin is added only outside a table when offset has a value; an offset of
                // 20 gives "padding: 6px 8px; margin-left:20px;".
                __builder.AddAttribute(2, "style", $"padding: 6px 8px;{(IsInTable || !Question.offset.HasValue ? "" : $" margin-left:{Question.offset}px;")}");
                // Inside a table the label row is left out and the field fills its cell.
                if(!IsInTable)
                {
                    // Label
                    __builder.OpenComponent<MudText>(3);
                    __builder.AddAttribute(4, "ChildContent", (RenderFragment)((__builder2) => {
                        // The icon is shown only when the local text is not empty.
                        if (HasValue)
                        {
                            __builder2.OpenComponent<MudIcon>(5);
                            __builder2.AddComponentParameter(6, "Icon", (string)(@"<path d=""M0 0h24v24H0z"" fill=""none""/><path d=""M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z""/>"));
                            __builder2.AddComponentParameter(7, "Color", Color.Primary);
                            __builder2.AddComponentParameter(8, "Size", Size.Small);
                            __builder2.AddComponentParameter(9, "Style", "vertical-align: middle; margin-right: 5px;");
                            __builder2.CloseComponent();
                        }
                        // Required questions get a red asterisk before the name.
                        if (Question.is_required)
                        {
                            __builder2.AddMarkupContent(10, "<span style=\"color:red;display:inline-block;line-height:22px\">* </span>");
                        }
                        __builder2.OpenElement(11, "span");
                        __builder2.AddAttribute(12, "style", "display:inline-block;line-height:22px");
                        __builder2.AddContent(13, Question.display_name);
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(14, "\n                ");
                        __builder2.OpenComponent<Dorrinor.FormSetLib.Components.Cmp_Debug.Cmp_Debug_QuestionRules>(15);
                        __builder2.AddComponentParameter(16, "Question", (form_question)(Question));
                        __builder2.CloseComponent();
                    }));
                    __builder.CloseComponent();
                }

                // Body
                __builder.OpenElement(17, "div");
                __builder.AddAttribute(18, "class", "question-content");
                // Tip
                __builder.OpenElement(19, "div");
                __builder.AddAttribute(20, "style", IsInTable ? "" : _style);
                // The label text is shown either as a tip label or as raw HTML, depending on
                // is_tip_label.
                if (Question.is_show_label)
                {
                    if (Question.is_tip_label)
                    {
                        __builder.OpenComponent<DorrinorQuestionTipLabel>(21);
                        __builder.AddComponentParameter(22, "LabelText", (string)(Question.label_text));
                        __builder.CloseComponent();
                    }
                    else
                    {
                        __builder.OpenComponent<MudHtmlViewer>(23);
                        __builder.AddComponentParameter(24, "Html", (string)(Question.label_text));
                        __builder.CloseComponent();
                    }
                }

                // Input
                __builder.OpenElement(25, "div");
                __builder.AddAttribute(26, "class", IsInTable ? "" : "d-flex align-items-center");
                if (!string.IsNullOrEmpty(Question.prefix_text))
                {
                    __builder.OpenElement(27, "span");
                    __builder.AddAttribute(28, "class", "mr-2");
                    __builder.AddContent(29, Question.prefix_text);
                    __builder.CloseElement();
                }
                __builder.OpenElement(30, "div");
                __builder.AddAttribute(31, "style", $"{(IsInTable ? "" : $"width: {Question.text_width ?? 100}%")}");
                // The multi-line field grows from 3 lines and allows 20000 characters by default;
                // the single-line field below allows 200.
                if (Question.text_is_multiple_line)
                {
                    __builder.OpenComponent<MudTextField<string>>(32);
                    __builder.AddComponentParameter(33, "Value", (string)(_localDisplayValue));
                    __builder.AddComponentParameter(34, "ValueChanged", EventCallback.Factory.Create<string>(this, OnValueChanged));
                    __builder.AddComponentParameter(35, "AutoGrow", (bool)(true));
                    __builder.AddComponentParameter(36, "Lines", (int)(3));
                    __builder.AddComponentParameter(37, "MaxLength", (int)(Question.text_max_length ?? 20000));
                    __builder.AddComponentParameter(38, "Placeholder", (string)(Question.prompt_text));
                    __builder.AddComponentParameter(39, "Required", (bool)(Question.is_required));
                    __builder.AddComponentParameter(40, "RequiredError", "此项为必填项");
                    // The delegate calls ValidateInput, which also overwrites _errorText, so
                    // HelperText and Error below reflect the last validated value.
                    __builder.AddComponentParameter(41, "Validation", (object)(new Func<string, string>((value) =>
                    {
                        return ValidateInput(value);
                    })));
                    __builder.AddComponentParameter(42, "Variant", Variant.Outlined);
                    __builder.AddComponentParameter(43, "Margin", Margin.Dense);
                    // Disabled when the question itself is disabled or the form is read-only.
                    __builder.AddComponentParameter(44, "Disabled", (bool)(Question.is_disabled || IsReadOnly));
                    __builder.AddComponentParameter(45, "Immediate", (bool)(true));
                    __builder.AddComponentParameter(46, "HelperText", (string)(_errorText));
                    __builder.AddComponentParameter(47, "Error", (bool)(!string.IsNullOrEmpty(_errorText)));
                    __builder.CloseComponent();
                }
                else
                {
                    // Uses the same value, callback and validation wiring as the multi-line field,
                    // without AutoGrow or Lines.
                    __builder.OpenComponent<MudTextField<string>>(48);
                    __builder.AddComponentParameter(49, "Value", (string)(_localDisplayValue));
                    __builder.AddComponentParameter(50, "ValueChanged", EventCallback.Factory.Create<string>(this, OnValueChanged));
                    __builder.AddComponentParameter(51, "MaxLength", (int)(Question.text_max_length ?? 200));
                    __builder.AddComponentParameter(52, "Placeholder", (string)(Question.prompt_text));
                    __builder.AddComponentParameter(53, "Required", (bool)(Question.is_required));
                    __builder.AddComponentParameter(54, "RequiredError", "此项为必填项");
                    __builder.AddComponentParameter(55, "Validation", (object)(new Func<string, string>((value) =>
                    {
                        return ValidateInput(value);
                    })));
                    __builder.AddComponentParameter(56, "Variant", Variant.Outlined);
                    __builder.AddComponentParameter(57, "Margin", Margin.Dense);
                    __builder.AddComponentParameter(58, "Disabled", (bool)(Question.is_disabled || IsReadOnly));
                    __builder.AddComponentParameter(59, "Immediate", (bool)(true));
                    __builder.AddComponentParameter(60, "HelperText", (string)(_errorText));
                    __builder.AddComponentParameter(61, "Error", (bool)(!string.IsNullOrEmpty(_errorText)));
                    __builder.CloseComponent();
                }
                __builder.CloseElement();
                // Suffix text is placed after the field only when it is not empty.
                if (!string.IsNullOrEmpty(Question.suffix_text))
                {
                    __builder.OpenElement(62, "span");
                    __builder.AddAttribute(63, "class", "ml-2");
                    __builder.AddContent(64, Question.suffix_text);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();


                // End Body
                __builder.CloseElement();
                // End Component
                __builder.CloseElement();
            }
        }

        /// <summary>
        /// The text shown in the field; it can become null after the question is hidden or a
        /// broadcast value is copied in.
        /// </summary>
        private string _localDisplayValue;
        /// <summary>
        /// Null until the first ShouldRender, and null also when the service reports no status.
        /// </summary>
        private bool? _previousVisibility;
        private Guid _previousQuestionId;
        private Guid? _previousSubCardId;
        /// <summary>
        /// Filled only for admins when reading the initial value fails.
        /// </summary>
        private string _adminErrorMessage;
        /// <summary>
        /// Snapshot of the last rendered value, compared by ShouldRender.
        /// </summary>
        private string _previousValue;
    }
}
