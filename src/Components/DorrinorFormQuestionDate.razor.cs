/*
 * Renders a date question of a form and keeps its value in a cascaded form service, keyed by
 * question and optional sub-card ID. The service is the only store: DisplayValue reads from it,
 * while OnValueChanged writes to it through SetQuestionValueSafeAsync and then raises the
 * form-wide change notification. Every subscribed component, this one included, queues
 * StateHasChanged on that notification. ShouldRender compares the value, visibility and identity
 * with cached copies, so only real changes redraw, and it clears the value when the question
 * becomes hidden. NormalizeDateFormat turns the configured format into a .NET format string that
 * also picks the picker's opening view.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Dorrinor.Core.FormSetDC;
using Dorrinor.Models;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Helper;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Components.Rendering;
using Dorrinor.HtmlEditor;
using Dorrinor.Core.Helper;
using System.Text.Json.Nodes;
using System.Text.Json;
using Dorrinor.FormSetLib.Helper.TableHelper;

namespace Dorrinor.FormSetLib.Components
{
    /// <summary>
    /// 题目类型 - 日期控件
    /// </summary>
    public partial class DorrinorFormQuestionDate : Base, IAsyncDisposable
    {
        #region 级联参数和题目参数

        /// <summary>
        /// 级联参数：表单服务
        /// 用于获取和设置题目值，以及管理表单状态
        /// </summary>
        [CascadingParameter(Name = "FormSetService")]
        [EditorRequired]
        public IFormsetService FormSetService { get; set; } = default!;

        /// <summary>
        /// 级联参数：子卡片ID
        /// 在表格列表页面使用，用于区分不同行的题目
        /// </summary>
        [CascadingParameter(Name = "SubCardId")]
        [EditorRequired]
        public Guid? SubCardId { get; set; }

        [Inject]
        private ILogger<DorrinorFormQuestionDate> _logger { get; set; } = default!;

        /// <summary>
        /// 题目信息
        /// </summary>
        [Parameter, EditorRequired]
        public form_question Question { get; set; } = default!;
        [Parameter]
        public AdaptiveDeviceType AdaptiveDeviceType { get; set; }

        [Parameter]
        public bool IsInTable { get; set; }

        // 已填写标记图标
        private const string CheckIconSvg = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";

        // 日历图标
        private const string CalendarIconSvg = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 3h-1V1h-2v2H7V1H5v2H4c-1.1 0-2 .9-2 2v16c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm0 18H4V8h16v13z\"/>";

        /// <summary>
        /// A null text_width falls back to 100, so text_width 50 gives "width: 50%" and null gives
        /// "width: 100%".
        /// </summary>
        string _style => $"width: {Question.text_width.GetValueOrDefault(100)}%";

        // 格式化的日期格式
        private string FormattedDateFormat => NormalizeDateFormat(Question.date_format);

        // 当前显示的日期值，用于MudDatePicker和EnhancedDateTimePicker
        private DateTime? DisplayValue => FormSetService?.GetQuestionValue<DateTime?>(Question, SubCardId);

        /// <summary>
        /// This is false when the form service is missing, so a component without a service is
        /// treated as hidden.
        /// </summary>
        private bool QuestionDisplayStatus => FormSetService?.TryGetQuestionStatus(Question, SubCardId) ?? false;

        private bool HasValue => DisplayValue != null;
        /// <summary>
        /// A cascaded true or false always wins; null lets the patient event's status decide.
        /// </summary>
        [CascadingParameter(Name = "IsReadOnly")]
        private bool? IsReadOnlyOverride { get; set; }

        private bool IsReadOnly
        {
            get
            {
                if (IsReadOnlyOverride != null)
                {
                    return IsReadOnlyOverride.Value;
                }

                // Read-only only when the event status equals one of two fixed values; a missing
                // service or event yields false.
                return FormSetService?.PatientEvent?.event_status == "已审核" ||
                      FormSetService?.PatientEvent?.event_status == "已归档";
            }
        }

        // 用于存储上一次的值，避免不必要的重新渲染
        private DateTime? _previousValue;

        // 添加上一次的可见性状态
        private bool? _previousVisibility;

        /// <summary>
        /// Starts as Guid.Empty, so the first ShouldRender check treats any real question as newly
        /// bound.
        /// </summary>
        private Guid _previousQuestionId;

        private Guid? _previousSubCardId;

        #endregion

        #region 初始化和生命周期方法

        protected override async Task OnPageInitializedAsync()
        {
            await base.OnPageInitializedAsync();
            _logger.LogInformation($"DorrinorFormQuestionDate - {Question.display_name} - {Question.id} 初始化");

            // 订阅表单值变化事件，实现题目间的联动
            if (FormSetService != null)
            {
                // Every value change anywhere in the form re-enters this component; the handler
                // must be removed in OnPageDisposedAsync or the service keeps referencing this
                // instance.
                FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
            }
        }

        // 处理表单中任意题目值变化的事件
        private void HandleFormValueChanged()
        {
            // 异步触发重新渲染
            InvokeAsync(StateHasChanged);
        }

        #endregion
        #region 业务逻辑方法

        /// <summary>
        /// 根据配置的日期格式，获取合适的MudDatePicker视图模式
        /// </summary>
        /// <returns>适当的MudDatePicker视图模式</returns>
        private MudBlazor.OpenTo GetMudDatePickerViewMode()
        {
            // 首先检查日期格式，这是最直接的指示
            if (FormattedDateFormat == "yyyy")
            {
                // 如果格式只有年份，使用年份选择视图
                return MudBlazor.OpenTo.Year;
            }
            else if (FormattedDateFormat == "yyyy-MM")
            {
                // 如果格式只有年和月，使用月份选择视图
                return MudBlazor.OpenTo.Month;
            }

            // 默认使用日期选择视图（完整日期选择）
            return MudBlazor.OpenTo.Date;
        }

        /// <summary>
        /// 日期值改变事件处理
        /// </summary>
        /// <param name="newValue">新的日期值</param>
        private async Task OnValueChanged(DateTime? newValue)
        {
            // This guards writes even if the picker still fires while the event is locked.
            if (IsReadOnly)
            {
                return; // 只读状态下不允许修改
            }

            var success = await SetQuestionValueSafeAsync(newValue, SubCardId);

            // The notification is sent only after a successful save, so a failed save does not
            // make other questions re-evaluate.
            if (success)
            {
                // 成功更新题目值，通知表单值已变化
                FormSetService.NotifyQuestionValueChanged();
            }
        }
        #endregion

        #region 优化渲染逻辑

        /// <summary>
        /// 控制组件是否需要重新渲染
        /// </summary>
        /// <returns>是否应该重新渲染</returns>
        protected override bool ShouldRender()
        {
            // 获取当前日期值和状态
            var currentValue = DisplayValue;
            // Read through the service on every call, so visibility changed by rules elsewhere is
            // noticed here.
            var currentVisibility = QuestionDisplayStatus;
            var currentQuestionId = Question.id;
            var currentSubCardId = SubCardId;

            // 当题目ID或子卡片ID发生变化时，强制重新渲染
            if (currentQuestionId != _previousQuestionId ||
                (currentSubCardId != _previousSubCardId &&
                    (currentSubCardId.HasValue != _previousSubCardId.HasValue ||
                     currentSubCardId.GetValueOrDefault() != _previousSubCardId.GetValueOrDefault())))
            {
                // A new question or row resets all caches to this binding and forces a render,
                // even when value and visibility happen to match.
                _previousQuestionId = currentQuestionId;
                _previousSubCardId = currentSubCardId;
                _previousValue = currentValue;
                _previousVisibility = currentVisibility;
                return true;
            }

            // 检查值或可见性是否变化
            bool valueChanged = !Equals(_previousValue, currentValue);
            // _previousVisibility starts null, so the first comparison always counts as a change.
            bool visibilityChanged = _previousVisibility != currentVisibility;

            // 关键：当题目被隐藏且之前有值时，自动清空值
            if (visibilityChanged && _previousVisibility == true && currentVisibility == false && currentValue.HasValue)
            {
                // The clear runs only on a true-to-false transition while a value exists, and it
                // is queued on the dispatcher instead of running inside ShouldRender. Its
                // notification later re-enters ShouldRender, where the now-null value counts as a
                // change.
                _ = InvokeAsync(async () =>
                {
                    // triggerRules keeps its default of true, so clearing also runs the form
                    // rules.
                    var success = await SetQuestionValueSafeAsync(null, SubCardId);
                    if (success)
                    {
                        // 成功清空题目值
                        FormSetService.NotifyQuestionValueChanged();
                    }
                });
            }

            // 如果任一状态变化则重新渲染
            if (valueChanged || visibilityChanged)
            {
                // Caches update only when a render is accepted, so later calls compare against
                // what was last drawn.
                _previousValue = currentValue;
                _previousVisibility = currentVisibility;
                return true;
            }

            // 其他情况跳过渲染
            return false;
        }

        #endregion

        /// <summary>
        /// 资源释放
        /// </summary>
        protected override async Task OnPageDisposedAsync()
        {
            await base.OnPageDisposedAsync();

            _logger.LogInformation($"DorrinorFormQuestionDate - {Question.display_name} - {Question.id} 销毁");
        
            // 取消事件订阅，避免内存泄漏
            if (FormSetService != null)
            {
                // Removes the handler added in OnPageInitializedAsync, using the same null check
                // as the subscription.
                FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
               
            }
        }

        /// <summary>
        /// 直接设置题目值的方法
        /// </summary>
        /// <param name="value">新的题目值</param>
        /// <param name="triggerRules">是否触发规则执行</param>
        /// <returns>操作是否成功</returns>
        private async Task<bool> SetQuestionValueSafeAsync(object value, Guid? subCardId = default, bool triggerRules = true)
        {
            // With no service there is nowhere to store the value, so callers get false and skip
            // the notification.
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
                // Only InvalidOperationException becomes false plus a log entry and an error
                // snackbar; any other exception propagates to the caller.
                _logger.LogError(ex, $"DorrinorFormQuestionDate - {Question.display_name} - {Question.id} 设置题目答案失败：数据记录未找到");
                // 显示用户友好的错误消息
                inj_snackbar.Add("数据记录未找到，请刷新页面后重试", MudBlazor.Severity.Error);
                return false;
            }
        }

        /// <summary>
        /// 标准化日期格式，将Flutter/moment.js格式转换为C#格式：
        /// - YYYY → yyyy 年
        /// - DD → dd 日
        /// - SS → ss 秒
        /// - D → d 日
        /// - S → s 秒 (单数)
        /// - MM → MM 月 (保持不变，用于月份)
        /// - M → M 月 (保持不变，用于月份) 
        /// - 冒号相邻的MM/M转换为分钟mm/m
        /// </summary>
        /// <param name="dateFormat">原始日期格式</param>
        /// <returns>标准化后的日期格式</returns>
        private string NormalizeDateFormat(string dateFormat)
        {
            // The default full-date pattern also makes GetMudDatePickerViewMode open the day view.
            if (string.IsNullOrEmpty(dateFormat))
            {
                return "yyyy-MM-dd"; // 默认格式
            }

            // Upper-casing makes the input case-insensitive. Lowercase "mm" is first read as
            // month, and "hh" ends up as 24-hour "HH".
            var normalizedFormat = dateFormat.Trim().ToUpper();

            // 将大写格式转换为C#格式
            normalizedFormat = normalizedFormat
                .Replace("YYYY", "yyyy")   // 年份：YYYY -> yyyy
                .Replace("YY", "yy");       // 年份：YY -> yy

            normalizedFormat = normalizedFormat
                .Replace("DD", "dd")        // 天数：DD -> dd
                .Replace("D", "d");         // 天数：D -> d

            // Seconds are lowercased the same way, and any other capital S in the text also
            // becomes s.
            normalizedFormat = normalizedFormat
                .Replace("SS", "ss")        // 秒：SS -> ss
                .Replace("S", "s");         // 秒：S -> s

            // 分钟：在转换时先处理冲突：:MM -> :mm，并避免影响月份的 MM
            normalizedFormat = Regex.Replace(normalizedFormat, @":MM", ":mm");
            // Only M next to a colon is taken as minutes, so month tokens elsewhere stay upper
            // case. For example, "yyyy-mm-dd hh:mm:ss" becomes "yyyy-MM-dd HH:mm:ss".
            normalizedFormat = Regex.Replace(normalizedFormat, @"MM:", "mm:");
            // The lookarounds stop a single-letter token such as "H:M" from touching a
            // neighbouring MM, so "H:M" becomes "H:m".
            normalizedFormat = Regex.Replace(normalizedFormat, @":M(?!M)", ":m");
            normalizedFormat = Regex.Replace(normalizedFormat, @"(?<!M)M:", "m:");

            // FormattedDateFormat recomputes and logs on each read, for example twice per
            // GetMudDatePickerViewMode call when the format is not "yyyy".
            _logger.LogInformation($"日期格式标准化: '{dateFormat}' -> '{normalizedFormat}'");
            return normalizedFormat;
        }
    }
}
