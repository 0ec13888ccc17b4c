/*
 * Renders one text question of a form and keeps its local display value in step with the form
 * service. Questions marked as links render as an anchor or a plain span; all other questions
 * render as an outlined single- or multi-line text field. Typing updates _localDisplayValue and
 * the validation text at once. The save itself happens after a 500 ms one-shot timer or on blur,
 * through SetQuestionValueSafeAsync, and is followed by NotifyQuestionValueChanged. Changes made
 * elsewhere in the form arrive through the OnQuestionValueChangedInForm subscription and are
 * copied in only while no save is pending. ShouldRender compares cached value, visibility,
 * disabled state and identity to skip redundant renders, and a hidden-to-visible change schedules
 * a resync from the service after rendering.
 */
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Base;
using Dorrinor.FormSetLib.Components.Debug;
using Dorrinor.FormSetLib.Components.Tip;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.FormSetLib.Slot.Dialog;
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

namespace Dorrinor.FormSetLib.Components.Question
{
   /// <summary>
   /// 文本问题组件
   /// 职责：
   /// 1. 显示和编辑单行文本数据
   /// 2. 处理文本的验证
   /// 3. 应用显示规则
   /// 
   /// 数据交互：
   /// - 输入：question 配置、问题当前的文本值
   /// - 输出：问题的文本值（通过回调）
   /// - 规则：支持验证规则、显示规则
   /// </summary>
   public class DorrinorFormQuestionText : Base.Base, IAsyncDisposable
   {
       #region 注入服务

       /// <summary>
       /// 组件级记录器
       /// </summary>
       [Inject] private ILogger<DorrinorFormQuestionText> _logger { get; set; }

       /// <summary>
       /// 日志工厂
       /// </summary>
       [Inject] private ILoggerFactory inj_loggerFactory { get; set; }

       /// <summary>
       /// JavaScript 运行时
       /// </summary>
       [Inject] private IJSRuntime inj_jsRuntime { get; set; }

       /// <summary>
       /// Mud 提示注入
       /// </summary>
       [Inject] private ISnackbar inj_snackbar { get; set; }

       /// <summary>
       /// 对话框服务注入
       /// </summary>
       [Inject] private IDialogService inj_dialogService { get; set; }

       /// <summary>
       /// 静态数据服务注入
       /// </summary>
       [Inject] private IStaticDataService inj_staticDataService { get; set; }

       /// <summary>
       /// 应用配置注入
       /// </summary>
       [Inject] private IConfiguration inj_configuration { get; set; }

       /// <summary>
       /// 数据库上下文工厂
       /// </summary>
       [Inject] private IDbContextFactory<CubeDbContext> ContextFactory { get; set; }

       #endregion

       #region 属性

       /// <summary>
       /// 表单服务 - 用于与各组件通信
       /// </summary>
       [CascadingParameter(Name = "FormSetService"), EditorRequired] public IFormsetService FormSetService { get; set; }
       
       /// <summary>
       /// 子卡Id - 用于无限子卡展开时区分不同子卡
       /// </summary>
       [CascadingParameter(Name = "SubCardId"), EditorRequired] public Guid? SubCardId { get; set; }

       /// <summary>
       /// 题目标题操作区域模板（由布局组件通过cascading传递）
       /// </summary>
       [CascadingParameter(Name = "QuestionTitleActions")] public Func<IFormsetService, form_question, Guid?, RenderFragment> QuestionTitleActions { get; set; }

       /// <summary>
       /// 问題内容 - 定义问题的显示和验证规则
       /// </summary>
       [Parameter, EditorRequired] public form_question Question { get; set; }

       /// <summary>
       /// 层级深度 - 用于控制嵌套层级的显示
       /// </summary>
       [Parameter] public int HierarchyLevel { get; set; }

       /// <summary>
       /// 自适应设备类型 — 用于控制移动端/桌面端的布局差异
       /// </summary>
       [Parameter] public AdaptiveDeviceType AdaptiveDeviceType { get; set; }

       /// <summary>
       /// 在表格布局中 - 自适应时取消标签和问题文本
       /// </summary>
       [Parameter] public bool IsInTable { get; set; }

       /// <summary>
       /// 只读模式 Cascading 参数（由父组件传递）
       /// </summary>
       [CascadingParameter(Name = "IsReadOnly")] private bool? IsReadOnlyOverride { get; set; }

       /// <summary>
       /// An explicit cascaded value always wins. Only when none is cascaded does the event status
       /// decide: the field is read-only when the status equals either of the two fixed status
       /// strings. A missing service or event yields false.
       /// </summary>
       private bool IsReadOnly => IsReadOnlyOverride ?? (FormSetService?.PatientEvent?.event_status == "已审核" || FormSetService?.PatientEvent?.event_status == "已归档");
       

       /// <summary>
       /// 错误文本 - 用于显示验证错误信息
       /// </summary>
       private string _errorText = string.Empty;

       /// <summary>
       /// 宽度样式 - 计算输入框的宽度样式
       /// </summary>
       private string _style => $"width: {Question.text_width ?? 100}%";

       /// <summary>
       /// 链接显示模式
       /// </summary>
       private bool IsLinkDisplay => TextQuestionLinkHelper.IsLink(Question);

       /// <summary>
       /// 解析后的链接URL
       /// </summary>
       private string LinkUrl => TextQuestionLinkHelper.GetSafeUrl(_localDisplayValue);

       /// <summary>
       /// 问题显示状态
       /// </summary>
       private bool? QuestionDisplayStatus => FormSetService?.TryGetQuestionStatus(Question, SubCardId);

       /// <summary>
       /// 是否存在值 - 用于显示已填写图标
       /// </summary>
       private bool HasValue => !string.IsNullOrEmpty(_localDisplayValue);
       #endregion

       #region 私有字段

       /// <summary>
       /// 样式隔离作用域属性
       /// </summary>
       private const string ScopeAttribute = "b-0vnacegw97";

       /// <summary>
       /// 已填写图标
       /// </summary>
       private const string FilledIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";

       /// <summary>
       /// One-shot timer (AutoReset false) created in OnPageInitializedAsync and restarted on every
       /// keystroke, so only the last edit before a quiet half second is saved. Its Enabled flag
       /// also tells HandleFormValueChanged that a local edit is still unsaved.
       /// </summary>
       private System.Timers.Timer _debounceTimer;
       /// <summary>
       /// Text shown in the field and the value that gets saved. It is filled from the service on
       /// init, on external changes and on resync, and is normalised to empty rather than null
       /// after initialisation.
       /// </summary>
       private string _localDisplayValue;

       /// <summary>
       /// 管理员错误信息 - 包含详细的错误信息
       /// </summary>
       private string? _adminErrorMessage;

       /// <summary>
       /// 记录上次的值
       /// </summary>
       private string _previousValue;

       /// <summary>
       /// 记录上次的显示状态
       /// </summary>
       private bool? _previousVisibility;
       /// <summary>
       /// Question id and sub-card id seen by the last ShouldRender; a change in either forces a
       /// render and rebases the other caches.
       /// </summary>
       private Guid _previousQuestionId;
       private Guid? _previousSubCardId;
       /// <summary>
       /// Set by ShouldRender on a false-to-true visibility change and consumed once by
       /// ApplyPendingVisibilityChangesAsync after that render.
       /// </summary>
       private bool _pendingSyncWhenVisible;
       /// <summary>
       /// Re-entrancy guard, because ApplyPendingVisibilityChangesAsync calls StateHasChanged,
       /// whose render runs OnAfterRenderAsync again.
       /// </summary>
       private bool _isApplyingPostRenderChanges;
       /// <summary>
       /// Null at first, so the first ShouldRender always sees the disabled state as changed.
       /// </summary>
       private bool? _previousDisabled;
       #endregion

       #region 渲染

       /// <summary>
       /// 构建组件界面
       /// </summary>
       protected override void BuildRenderTree(RenderTreeBuilder builder)
       {
           // Only an explicit false hides the question; null (no service or no known status) still
           // renders it.
           if (QuestionDisplayStatus == false)
           {
               return;
           }

           builder.OpenElement(0, "div");
           // Column class comes from the width ratio by integer division: ratio 2 gives col-6,
           // ratio 3 gives col-4 and ratio 5 gives col-2. Inside a table no column class is
           // applied.
           builder.AddAttribute(1, "class", IsInTable ? "" : $"col-{12 / Question.placeholder_width_ratio}");
           // Indent applies only outside tables and only for a non-zero offset; offset 20 yields
           // "padding: 6px 8px; padding-left:20px;".
           var offsetStyle = IsInTable || Question.offset.GetValueOrDefault() == 0
               ? ""
               : $" padding-left:{Question.offset}px;";
           builder.AddAttribute(2, "style", "padding: 6px 8px;" + offsetStyle);
           // The scope attribute is added with no value so that styles scoped to this component
           // also match the elements built by hand here.
           builder.AddAttribute(3, ScopeAttribute);

           // In a table the title row is omitted and only the cascaded title actions are rendered.
           if (!IsInTable)
           {
               builder.OpenComponent<MudText>(4);
               builder.AddComponentParameter(5, "ChildContent", (RenderFragment)RenderTitle);
               builder.CloseComponent();
           }
           else
           {
               // Sequence numbers stay unique across branches (4–19 belong to the title, 20 to
               // this branch), so the diff can match frames between renders.
               builder.AddContent(20, QuestionTitleActions?.Invoke(FormSetService, Question, SubCardId));
           }

           builder.OpenElement(21, "div");
           builder.AddAttribute(22, "class", "question-content");
           builder.AddAttribute(23, ScopeAttribute);

           builder.OpenElement(24, "div");
           builder.AddAttribute(25, "style", IsInTable ? "" : _style);
           builder.AddAttribute(26, ScopeAttribute);

           if (Question.is_show_label)
           {
               if (Question.is_tip_label)
               {
                   builder.OpenComponent<DorrinorQuestionTipLabel>(27);
                   builder.AddComponentParameter(28, "LabelText", Question.label_text);
                   builder.CloseComponent();
               }
               else
               {
                   builder.OpenComponent<MudHtmlViewer>(29);
                   builder.AddComponentParameter(30, "Html", Question.label_text);
                   builder.CloseComponent();
               }
           }

           builder.OpenElement(31, "div");
           builder.AddAttribute(32, "class", IsInTable ? "" : "question-text-input-row");
           builder.AddAttribute(33, ScopeAttribute);

           if (!string.IsNullOrEmpty(Question.prefix_text))
           {
               builder.OpenElement(34, "span");
               builder.AddAttribute(35, "class", "mr-2");
               builder.AddAttribute(36, ScopeAttribute);
               builder.AddContent(37, Question.prefix_text);
               builder.CloseElement();
           }

           builder.OpenElement(38, "div");
           // A null class value makes Blazor omit the attribute entirely.
           builder.AddAttribute(39, "class", IsLinkDisplay ? "text-link-display" : null);
           builder.AddAttribute(40, "style", IsInTable ? "" : _style);
           builder.AddAttribute(41, ScopeAttribute);

           if (IsLinkDisplay)
           {
               // When GetSafeUrl yields null, the text is shown as a plain span instead of an
               // anchor.
               if (LinkUrl != null)
               {
                   builder.OpenElement(42, "a");
                   builder.AddAttribute(43, "href", LinkUrl);
                   builder.AddAttribute(44, "target", "_blank");
                   // noopener noreferrer keeps the new tab from reaching this page through
                   // window.opener and withholds the referrer.
                   builder.AddAttribute(45, "rel", "noopener noreferrer");
                   builder.AddAttribute(46, "class", "text-question-link");
                   builder.AddAttribute(47, ScopeAttribute);
                   builder.AddContent(48, _localDisplayValue);
                   builder.CloseElement();
               }
               else
               {
                   builder.OpenElement(49, "span");
                   builder.AddAttribute(50, ScopeAttribute);
                   builder.AddContent(51, _localDisplayValue);
                   builder.CloseElement();
               }
           }
           else
           {
               // The editable path also serves read-only questions, because RenderTextField
               // disables the field rather than switching display mode.
               RenderTextField(builder, Question.text_is_multiple_line);
           }

           // Closes the value wrapper div.
           builder.CloseElement();

           if (!string.IsNullOrEmpty(Question.suffix_text))
           {
               builder.OpenElement(84, "span");
               builder.AddAttribute(85, "class", "ml-2");
               builder.AddAttribute(86, ScopeAttribute);
               builder.AddContent(87, Question.suffix_text);
               builder.CloseElement();
           }

           // These close, in order, the input row, the width div, the question-content div and the
           // outer column div.
           builder.CloseElement();
           builder.CloseElement();
           builder.CloseElement();
           builder.CloseElement();
       }

       /// <summary>
       /// 渲染题目标题
       /// </summary>
       private void RenderTitle(RenderTreeBuilder builder)
       {
           // The filled marker depends on the local text, so it also appears for typed text that
           // is not yet saved.
           if (HasValue)
           {
               builder.OpenComponent<MudIcon>(6);
               builder.AddComponentParameter(7, "Icon", FilledIcon);
               builder.AddComponentParameter(8, "Color", Color.Primary);
               builder.AddComponentParameter(9, "Size", Size.Small);
               builder.AddComponentParameter(10, "Style", "vertical-align: middle; margin-right: 5px;");
               builder.CloseComponent();
           }

           if (Question.is_required)
           {
               builder.AddMarkupContent(11, $"<span style=\"color:red;display:inline-block;line-height:22px\" {ScopeAttribute}>* </span>");
           }

           builder.OpenElement(12, "span");
           builder.AddAttribute(13, "style", "display:inline-block;line-height:22px");
           builder.AddAttribute(14, ScopeAttribute);
           builder.AddContent(15, Question.display_name);
           builder.CloseElement();
           builder.AddMarkupContent(16, " ");
           builder.AddContent(17, QuestionTitleActions?.Invoke(FormSetService, Question, SubCardId));

           // When the debug flag is set, the rule inspector is appended after the title actions.
           if (ShowDebugInfo)
           {
               builder.OpenComponent<Cmp_Debug_QuestionRules>(18);
               builder.AddComponentParameter(19, "Question", Question);
               builder.CloseComponent();
           }
       }

       /// <summary>
       /// 渲染文本输入框（单行或多行）
       /// </summary>
       private void RenderTextField(RenderTreeBuilder builder, bool multiLine)
       {
           builder.OpenComponent<MudTextField<string>>(52);
           builder.AddComponentParameter(53, "Value", _localDisplayValue);
           // ValueChanged only updates local state and restarts the debounce; no save happens
           // here.
           builder.AddComponentParameter(54, "ValueChanged", EventCallback.Factory.Create<string>(this, OnValueChanged));
           if (multiLine)
           {
               builder.AddComponentParameter(55, "AutoGrow", true);
           }
           builder.AddComponentParameter(56, "OnBlur", EventCallback.Factory.Create<FocusEventArgs>(this, OnBlurAsync));
           if (multiLine)
           {
               builder.AddComponentParameter(57, "Lines", 3);
           }
           // An explicit max length wins; otherwise the limit is 20000 characters for multi-line
           // and 200 for single-line. ValidateInput checks only the explicit limit.
           builder.AddComponentParameter(58, "MaxLength", Question.text_max_length ?? (multiLine ? 20000 : 200));
           builder.AddComponentParameter(59, "Placeholder", Question.prompt_text);
           builder.AddComponentParameter(60, "Required", Question.is_required);
           builder.AddComponentParameter(61, "RequiredError", "此项为必填项");
           // Returns the same message that ValidateInput stores in _errorText.
           builder.AddComponentParameter(62, "Validation", new Func<string, string>(ValidateInput));
           builder.AddComponentParameter(63, "Variant", Variant.Outlined);
           builder.AddComponentParameter(64, "Margin", Margin.Dense);
           builder.AddComponentParameter(65, "Disabled", Question.is_disabled || IsReadOnly);
           // Immediate makes ValueChanged fire on every keystroke instead of on blur, which is
           // what drives the debounce.
           builder.AddComponentParameter(66, "Immediate", true);
           // Error display is driven by _errorText from ValidateInput, so messages set by external
           // value changes show up as well.
           builder.AddComponentParameter(67, "ErrorText", _errorText);
           builder.AddComponentParameter(68, "Error", !string.IsNullOrEmpty(_errorText));
           builder.CloseComponent();
       }

       #endregion

       #region 生命周期

       /// <summary>
       /// 页面初始化
       /// </summary>
       protected override async Task OnPageInitializedAsync()
       {
           await base.OnPageInitializedAsync();
           _logger.LogInformation($"DorrinorFormQuestionText - {Question.display_name} - {Question.id} 初始化");

           // 订阅表单值变化事件（包括清空操作）
           if (FormSetService != null)
           {
               // The matching unsubscribe happens in OnPageDisposedAsync.
               FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
           }

           // 初始化防抖定时器
           _debounceTimer = new System.Timers.Timer(500)
           {
               AutoReset = false
           };
           // Elapsed fires on a thread-pool thread, so the body moves onto the renderer's
           // dispatcher with InvokeAsync before touching component state.
           _debounceTimer.Elapsed += async (sender, e) =>
           {
               try
               {
               await InvokeAsync(async () =>
               {
                   // 防抖结束后保存数据
                   // 先验证才进行保存
                   string errorText = ValidateInput(_localDisplayValue);
                   // Saves when the text is valid or empty. A cleared required field is therefore
                   // saved as blank while the required error still shows, and over-length text is
                   // never saved.
                   if (string.IsNullOrEmpty(errorText) || string.IsNullOrEmpty(_localDisplayValue))
                   {
                       // triggerRules true routes the save through the clear confirmation and form
                       // rules. On a false result, SetQuestionValueSafeAsync has already reverted
                       // the field.
                       bool saved = await SetQuestionValueSafeAsync(_localDisplayValue, SubCardId, true);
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
                   // Exceptions from the save or the notification are logged here rather than
                   // escaping the timer thread.
                   _logger.LogError(ex, $"DorrinorFormQuestionText - {Question.display_name} - {Question.id} 防抖保存失败");
               }
           };

           // 读取当前答案并填充显示值
           try
           {
               // The stored value is read as a string, so any non-string value becomes null and is
               // treated as empty, which can apply the default.
               var value = FormSetService?.GetQuestionValue(Question, SubCardId) as string;
               await SetDisplayValueAsync(value);
               // Sets the baseline for ShouldRender's value comparison.
               _previousValue = _localDisplayValue;
           }
           catch (Exception ex)
           {
               _logger.LogError(ex, "初始化问题值时发生异常，QuestionId: {QuestionId}, ColumnDefinitionId: {ColumnDefId}", 
                   Question.id, Question.column_definition_id);
               
               if (IsCurrentUserAdmin)
               {
                   _adminErrorMessage = $"字段: {Question.display_name} (ID: {Question.id})\n" +
                                       $"列定义ID: {Question.column_definition_id}\n" +
                                       $"错误: {ex.GetType().Name}: {ex.Message}";
                   
                   // Fire-and-forget on the dispatcher, so initialisation finishes without waiting
                   // for the dialog to close.
                   _ = InvokeAsync(async () =>
                   {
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
           
           // 防御性检查
           if (_localDisplayValue == null)
           {
               // Reached when reading the value threw before SetDisplayValueAsync assigned
               // anything.
               _localDisplayValue = string.Empty;
           }
           
           if (_previousValue == null)
           {
               // Also covers the exception path, where _previousValue was never set.
               _previousValue = _localDisplayValue;
           }
       }

       /// <summary>
       /// 处理表单值变化事件
       /// </summary>
       private void HandleFormValueChanged()
       {
           string? value = FormSetService?.GetQuestionValue(Question, SubCardId) as string;
           // While the timer runs the user holds unsaved text; copying the service value over it
           // would drop keystrokes, so the pending save wins instead.
           var timerIsActive = _debounceTimer?.Enabled ?? false;

           if (!timerIsActive && !string.Equals(_localDisplayValue, value, StringComparison.Ordinal))
           {
               _localDisplayValue = value;
               // Revalidates so the error text matches the newly copied value.
               ValidateInput(_localDisplayValue);
           }

           // InvokeAsync moves the render request onto the dispatcher and is not awaited;
           // ShouldRender still decides whether anything is redrawn.
           InvokeAsync(StateHasChanged);
       }

       /// <summary>
       /// 参数设置异步处理
       /// </summary>
       protected override async Task OnParametersSetAsync()
       {
           await base.OnParametersSetAsync();
       }

       /// <summary>
       /// 控制组件是否重新渲染
       /// </summary>
       protected override bool ShouldRender()
       {
           var currentValue = _localDisplayValue;
           var currentVisibility = QuestionDisplayStatus;
           var currentQuestionId = Question.id;
           var currentSubCardId = SubCardId;
           var currentIsDisabled = Question.is_disabled || IsReadOnly;
           // The disabled state is updated on every call, so toggling read-only or is_disabled
           // forces one render even when value and visibility are unchanged.
           var disabledChanged = _previousDisabled != currentIsDisabled;
           _previousDisabled = currentIsDisabled;

           // A new question or sub-card on this instance always renders and rebases every cache
           // without further comparison.
           if (currentQuestionId != _previousQuestionId || currentSubCardId != _previousSubCardId)
           {
               _previousQuestionId = currentQuestionId;
               _previousSubCardId = currentSubCardId;
               _previousValue = currentValue;
               _previousVisibility = currentVisibility;

               return true;
           }

           // object.Equals treats null and empty as different, so setting _previousValue to null
           // elsewhere forces the next render.
           bool valueChanged = !object.Equals(_previousValue, currentValue); 
           bool visibilityChanged = _previousVisibility != currentVisibility;

           if (visibilityChanged)
           {
               // 问题由隐藏变为显示时，渲染后从服务重新同步输入框的值
               if (_previousVisibility == false && currentVisibility == true)
               {
                   // The input may hold a stale value from before it was hidden; the resync waits
                   // until after render so that the field exists.
                   _pendingSyncWhenVisible = true;
               }
           }

           if (valueChanged || visibilityChanged || disabledChanged)
           {
               _previousValue = currentValue;
               _previousVisibility = currentVisibility;
               return true;
           }
           
           // Nothing tracked has changed, so renders requested by parent parameter updates or
           // events are skipped.
           return false;
       }

       /// <summary>
       /// 验证输入内容
       /// 检查必填项及文本长度是否符合要求
       /// </summary>
       private string ValidateInput(string value)
       {
           // 必填验证（最高优先级）
           if (string.IsNullOrEmpty(value))
           {
               // An empty required value reports only the required message, never the length one.
               if (Question.is_required)
               {
                   _errorText = "此项为必填项";
                   return _errorText;
               }
               // 不必填且为空，清空错误信息
               _errorText = string.Empty;
               // An empty optional value is valid, and the length rule is not checked.
               return string.Empty;
           }

           // 长度验证
           if (Question.text_max_length != null
              && value.Length > Question.text_max_length)
           {
               // With a limit of 10, 11 characters produce this message, while exactly 10 pass
               // because the check is strictly greater.
               _errorText = $"输入文本不能超过 {Question.text_max_length} 个字符";
               return _errorText;
           }

           // 通过验证
           _errorText = string.Empty;
           return string.Empty;
       }

       /// <summary>
       /// 处理值变化事件
       /// 验证并更新本地状态，由防抖定时器延迟保存
       /// </summary>
       private Task OnValueChanged(string newValue)
       {
           // The local text updates at once, so the field and filled icon reflect it before any
           // save.
           _localDisplayValue = newValue;
           ValidateInput(newValue);

           // Stop then Start restarts the countdown; typing at 0, 300 and 600 ms yields a single
           // save at about 1100 ms.
           _debounceTimer?.Stop();
           _debounceTimer?.Start();

           return Task.CompletedTask;
       }

       private Task OnBlurAsync(FocusEventArgs _)
       {
           // Blur saves at once instead of waiting for the debounce.
           return FlushPendingValueAsync();
       }

       private async Task FlushPendingValueAsync()
       {
           // Cancels the pending timer first, so the same value is not saved twice.
           _debounceTimer?.Stop();

           var errorText = ValidateInput(_localDisplayValue);
           // Same gate as the timer: invalid non-empty text stays unsaved.
           if (!string.IsNullOrEmpty(errorText) && !string.IsNullOrEmpty(_localDisplayValue))
           {
               return;
           }

           var currentValue = FormSetService?.GetQuestionValue(Question, SubCardId) as string;
           // Null and empty compare equal here, so blurring an untouched empty field runs no save
           // and no rules.
           if (string.Equals(currentValue ?? string.Empty, _localDisplayValue ?? string.Empty, StringComparison.Ordinal))
           {
               return;
           }

           var saved = await SetQuestionValueSafeAsync(_localDisplayValue, SubCardId, true);
           if (saved)
           {
               FormSetService?.NotifyQuestionValueChanged();
           }
       }

       /// <summary>
       /// 设置显示值 - 值为空时应用并保存默认值
       /// </summary>
       private async Task SetDisplayValueAsync(string? value)
       {
           // The default applies only when the stored value is empty and a default exists. It is
           // saved with triggerRules false, so no confirmation or rules run, and the field shows
           // the default even if the save fails.
           if (string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(Question.text_default_value))
           {
               _localDisplayValue = Question.text_default_value;
               var saved = await SetQuestionValueSafeAsync(Question.text_default_value, SubCardId, false);
               if (saved)
               {
                   _logger.LogInformation($"DorrinorFormQuestionText - {Question.display_name} - {Question.id} 设置默认值: {Question.text_default_value}");
               }
           }
           else
           {
               _localDisplayValue = value ?? string.Empty;
           }

           // Keeps _errorText consistent with whatever was loaded, including defaults.
           ValidateInput(_localDisplayValue);
       }

       protected override async Task OnAfterRenderAsync(bool firstRender)
       {
           await base.OnAfterRenderAsync(firstRender);
           // Runs after every render; the call returns at once unless a hidden-to-visible change
           // was recorded.
           await ApplyPendingVisibilityChangesAsync();
       }

       /// <summary>
       /// 页面销毁
       /// </summary>
       protected override async Task OnPageDisposedAsync()
       {
           await base.OnPageDisposedAsync();
           // 释放定时器
           _debounceTimer?.Dispose();
           // The timer is disposed before unsubscribing, so no debounced save can start after this
           // point.
           _logger.LogInformation($"DorrinorFormQuestionText - {Question.display_name} - {Question.id} 销毁");
           if (FormSetService != null)
           {
               // Unsubscribing prevents the service from calling back into a disposed component.
               FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
           }
       }

       /// <summary>
       /// 安全设置新值 - 返回是否设置成功
       /// </summary>
       private async Task<bool> SetQuestionValueSafeAsync(object value, Guid? subCardId = null, bool triggerRules = true)
       {
          // Without a service nothing is saved, and callers treat false as not saved.
          if (FormSetService == null) return false;
          try
           {
               // A null argument falls back to the component's own sub-card.
               Guid? targetSubCardId = subCardId ?? SubCardId;
               // Only rule-triggering saves pass through ConfirmAnswerClearAsync; when it returns
               // false, the edit is rolled back.
               if (triggerRules && !await ConfirmAnswerClearAsync(FormSetService, Question, value, targetSubCardId))
               {
                   _debounceTimer?.Stop();
                   // Stops any pending save and restores the field to the service's current value.
                   _localDisplayValue = FormSetService.GetQuestionValue(Question, targetSubCardId) as string ?? string.Empty;
                   // Null never equals the restored text, so ShouldRender is forced to redraw it.
                   _previousValue = null;
                   ValidateInput(_localDisplayValue);
                   await InvokeAsync(StateHasChanged);
                   return false;
               }

               // The answer is written only once the check has passed.
               await FormSetService.SetQuestionValue(Question, value, targetSubCardId, triggerRules);
               return true;
           }
           catch (InvalidOperationException ex)
           {
               // Only InvalidOperationException is handled here; other exceptions propagate to the
               // caller.
               _logger.LogError(ex, $"DorrinorFormQuestionText - {Question.display_name} - {Question.id} 设置题目答案失败：数据记录未找到");
               inj_snackbar.Add("数据记录未找到，请刷新页面后重试", Severity.Error);
               return false;
           }
       }

       private async Task ApplyPendingVisibilityChangesAsync()
       {
           // Returns at once when already running or when no resync is pending.
           if (_isApplyingPostRenderChanges || !_pendingSyncWhenVisible)
           {
               return;
           }

           _isApplyingPostRenderChanges = true;
           try
           {
               var shouldSyncFromService = _pendingSyncWhenVisible;
               // The flag is cleared before any await, so a render triggered meanwhile does not
               // repeat the sync.
               _pendingSyncWhenVisible = false;

               var stateChanged = false;

               if (shouldSyncFromService)
               {
                   var serviceValue = FormSetService?.GetQuestionValue(Question, SubCardId) as string;
                   // Going through SetDisplayValueAsync re-applies the default when the stored
                   // value is empty and revalidates the text.
                   await SetDisplayValueAsync(serviceValue);
                   stateChanged = true;
               }

               if (stateChanged)
               {
                   // The resulting render runs OnAfterRenderAsync again; the cleared flag makes
                   // that call return immediately.
                   StateHasChanged();
               }
           }
           finally
           {
               // Releases the guard even if the sync throws, so later visibility changes can still
               // resync.
               _isApplyingPostRenderChanges = false;
           }
       }

       #endregion
   }
}
