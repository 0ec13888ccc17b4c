/*
 * Renders one date question of a form, reading its value and visibility from the cascaded form
 * service by question and optional sub-card id, and writing user edits back through the same
 * service. On initialization the component subscribes to the service's value-changed event, and
 * each event only asks for a render. ShouldRender then compares the current value, visibility and
 * identity against the cached previous state and skips renders when nothing relevant changed.
 * Edits go through OnValueChanged and SetQuestionValueSafeAsync before the service is notified,
 * and a question that goes from shown to hidden while holding a value is cleared to null.
 */
using Dorrinor.Core;
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.Models;
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using System;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Dorrinor.FormSetLib.Components;

public partial class DorrinorFormQuestionDateForIpad : Base,IAsyncDisposable
{
    #region Inject

    [Inject]
    private ILogger<DorrinorFormQuestionDateForIpad> _logger { get; set; } = default!;
    [Inject]
    private ILoggerFactory inj_loggerFactory { get; set; } = default!;
    [Inject]
    private IJSRuntime inj_jsRuntime { get; set; } = default!;
    [Inject]
    private ISnackbar inj_snackbar { get; set; } = default!;
    [Inject]
    private IDialogService inj_dialogService { get; set; } = default!;
    [Inject]
    private IStaticDataService inj_staticDataService { get; set; } = default!;
    [Inject]
    private IConfiguration inj_configuration { get; set; } = default!;
    [Inject]
    private IDbContextFactory<CubeDbContext> ContextFactory { get; set; }

    #endregion

    #region 渲染状态

    /// <summary>
    /// Baselines from the last render that ShouldRender compares against; they are updated only
    /// when ShouldRender returns true.
    /// </summary>
    private DateTime? _previousValue;
    private bool? _previousVisibility;
    /// <summary>
    /// Starts as Guid.Empty, so the first ShouldRender call for a question with a non-empty id
    /// takes the reset branch and always renders.
    /// </summary>
    private Guid _previousQuestionId;
    private Guid? _previousSubCardId;

    #endregion

    #region 参数

    /// <summary>
    /// 窗体服务实例（级联传递）
    /// </summary>
    [CascadingParameter(Name = "FormSetService")]
    [EditorRequired]
    public IFormsetService FormSetService { get; set; }

    /// <summary>
    /// 当前二级表格中的数据记录ID（用于 SubCard 数据隔离）
    /// 从 FormCardView 级联传递而来，当此组件位于二级表格中时有值
    /// </summary>
    [CascadingParameter(Name = "SubCardId")]
    [EditorRequired]
    public Guid? SubCardId { get; set; }

    /// <summary>
    /// 题目定义
    /// </summary>
    [Parameter]
    [EditorRequired]
    public form_question Question { get; set; } = default!;
    /// <summary>
    /// iPad设备类型
    /// </summary>
    [Parameter]
    public AdaptiveDeviceType AdaptiveDeviceType { get; set; }


    /// <summary>
    /// 当前组件位于二级表（从BioFormQuestionView接受参数）
    /// </summary>
    [Parameter]
    public bool IsInTable { get; set; } = false;

    #endregion

    #region 计算属性

    /// <summary>
    /// 是否只读状态（从级联参数获取）
    /// </summary>
    [CascadingParameter(Name = "IsReadOnlyEvent")]
    private bool IsReadOnly { get; set; } = false;

    /// <summary>
    /// 生成日期输入框的样式（基于 Question.text_width）
    /// </summary>
    private string _style => $"width: {Question.text_width ?? 100}%";

    /// <summary>
    /// 格式化后的日期格式（补全 MudBlazor 要求的完整格式）
    /// 处理 MySQL 中只存储 yyyy-MM 或 yyyy-MM-dd 的情况
    /// </summary>
    private string FormattedDateFormat => NormalizeDateFormat(Question.date_format);

    /// <summary>
    /// 题目值（从服务缓存获取，用于显示）
    /// 二级表格中使用不同的 SubCardId 可获取不同的值
    /// </summary>
    private DateTime? DisplayValue => (DateTime?)FormSetService?.GetQuestionValue(Question, SubCardId);

    /// <summary>
    /// 题目显示状态，由服务评估，这里单纯展示，外部调用刷新方法
    /// </summary>
    private bool QuestionDisplayStatus => FormSetService?.TryGetQuestionStatus(Question, SubCardId) ?? false;

    #endregion

    #region 生命周期方法

    protected override async Task OnPageInitializedAsync()
    {
        await base.OnPageInitializedAsync();
        _logger.LogInformation($"DorrinorFormQuestionDate - {Question.display_name} - {Question.id} 初始化");

        // 订阅服务的值变化事件
        if (FormSetService != null)
        {
            // The handler must be removed in OnPageDisposedAsync, otherwise the service keeps a
            // reference to this component and keeps calling it.
            FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
        }
    }

    /// <summary>
    /// 处理服务的值变化事件
    /// </summary>
    private void HandleFormValueChanged()
    {
        // InvokeAsync marshals onto the renderer's context because the event may be raised from
        // elsewhere; the render request still passes through ShouldRender, so only a change
        // affecting this question redraws it.
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// 获取日期选择器的打开模式
    /// </summary>
    private DatePickerViewMode GetDatePickerOpenTo()
    {
        //由于mysql中没有直接存储yyyy-MM-dd格式，仅仅存储了yyyy-MM、yyyy-MM-dd两种格式，导致这里需要进行转换。
        if (Question.date_format == "yyyy-MM")
            return DatePickerViewMode.Month;
        else if (Question.date_format == "yyyy-MM-dd")
            return DatePickerViewMode.Date;
        else
            return DatePickerViewMode.Year;
    }

    /// <summary>
    /// 获取 MudBlazor 日期选择器的打开模式
    /// </summary>
    /// <returns>MudBlazor OpenTo 枚举值</returns>
    private MudBlazor.OpenTo GetMudDatePickerViewMode()
    {
        // Uses the normalized format, so "YYYY-MM" becomes "yyyy-MM" and opens to Month, a null or
        // empty format becomes "yyyy-MM-dd" and opens to Date, and any other format such as
        // "yyyy/MM" also opens to Date.
        if (FormattedDateFormat == "yyyy")
            return MudBlazor.OpenTo.Year;
        else if (FormattedDateFormat == "yyyy-MM")
            return MudBlazor.OpenTo.Month;
        else
            return MudBlazor.OpenTo.Date;
    }

    /// <summary>
    /// 日期值变化事件处理
    /// 只更新服务内存，由服务的OnQuestionValueChangedInForm事件通知父级决定保存时机
    /// </summary>
    private async Task OnValueChanged(DateTime? newValue)
    {
        // 只读状态下不允许修改
        if (IsReadOnly)
            return;

        // 调用服务更新值
        bool success = await SetQuestionValueSafeAsync(newValue);

        // 只有保存成功才通知刷新
        if (success)
        {
            // Runs only after a successful write; a failed write has already shown a snackbar and
            // triggers no notification.
            FormSetService.NotifyQuestionValueChanged();
        }
    }

    /// <summary>
    /// 重写ShouldRender方法，只在显示值或显示状态变化时才重新渲染
    /// 这样可以避免父组件因其他题目变化而影响当前日期组件
    /// 同时监听题目变化、显示值变化和显示状态变化，确保各种情况下都能正确渲染
    /// </summary>
    /// <returns>是否需要重新渲染组件</returns>
    protected override bool ShouldRender()
    {
        // Value and visibility are read fresh from the service on every call, since this component
        // keeps no copy of its own apart from the baselines.
        var currentValue = DisplayValue;
        var currentVisibility = QuestionDisplayStatus;
        var questionId = Question.id;
        var subCardId = SubCardId;

        // 题目变化时必须渲染，并重置状态
        if (questionId != _previousQuestionId || subCardId != _previousSubCardId)
        {
            // Question or sub-card changed (for example the instance is reused for another row),
            // so the baselines are reset and the component renders even if the value happens to
            // match.
            _previousQuestionId = questionId;
            _previousSubCardId = subCardId;
            _previousValue = currentValue;
            _previousVisibility = currentVisibility;
            return true;
        }

        // Object.Equals treats two nulls as equal and null versus a date as different, so clearing
        // a value counts as a change.
        var valueChanged = !Equals(_previousValue, currentValue);
        var visibilityChanged = _previousVisibility != currentVisibility;

        // 当题目被隐藏且之前有值时，在后台异步更新数据库为null
        if (visibilityChanged && 
            _previousVisibility == true && 
            !currentVisibility && 
            currentValue != null)
        {
            // ShouldRender is synchronous, so the clear runs fire-and-forget through InvokeAsync;
            // it fires only on a true-to-false transition, not from the initial null baseline, and
            // uses the default triggerRules of true.
            _ = InvokeAsync(async () =>
            {
                bool success = await SetQuestionValueSafeAsync(null);
                // 只有保存成功才通知刷新
                if (success)
                {
                    FormSetService.NotifyQuestionValueChanged();
                }
            });
        }

        // 更新状态并决定是否渲染
        // 当值变化或可见性变化时渲染
        // 说明：可见性变化时也应该重新渲染，避免因题目显示状态变化导致的UI不同步问题
        if (valueChanged || visibilityChanged)
        {
            // Baselines move forward only here and in the reset branch, so a skipped render keeps
            // comparing against the last rendered state.
            _previousValue = currentValue;
            _previousVisibility = currentVisibility;
            return true;
        }

        // Neither value nor visibility changed, so a parent re-render caused by other questions
        // leaves this component untouched.
        return false;
    }

    protected override async Task OnPageDisposedAsync()
    {
        await base.OnPageDisposedAsync();
        _logger.LogInformation($"DorrinorFormQuestionDate - {Question.display_name} - {Question.id} 销毁");

        // 取消订阅事件
        if (FormSetService != null)
        {
            // Mirrors the subscription made in OnPageInitializedAsync; the null check matches the
            // one made there.
            FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
        }
    }

    /// <summary>
    /// 安全地设置题目的值
    /// </summary>
    private async Task<bool> SetQuestionValueSafeAsync(object? value, Guid? subCardId = null, bool triggerRules = true)
    {
        // Without a service nothing is written, and returning false keeps the callers from sending
        // a notification.
        if (FormSetService == null)
            return false;

        try
        {
            // A null subCardId falls back to the cascaded SubCardId, so callers in this class
            // always write into the current row.
            await FormSetService.SetQuestionValue(Question, value, subCardId ?? SubCardId, triggerRules);
            return true;
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is caught here; any other exception propagates to the
            // caller.
            _logger.LogError(ex, $"DorrinorFormQuestionDate - {Question.display_name} - {Question.id} 设置题目答案失败：数据记录未找到");
            inj_snackbar.Add("数据记录未找到，请刷新页面后重试", Severity.Error);
            return false;
        }
    }

    /// <summary>
    /// 标准化日期格式（处理用户输入的各种格式）
    /// 支持 PostgreSQL 和 MySQL 的格式化字符
    /// </summary>
    /// <param name="dateFormat">原始日期格式</param>
    /// <returns>标准化后的 C# 日期格式（大小写敏感，如 yyyy-MM-dd）</returns>
    private string NormalizeDateFormat(string dateFormat)
    {
        // A null or empty format defaults to full dates, for example "yyyy-MM-dd".
        if (string.IsNullOrEmpty(dateFormat))
            return "yyyy-MM-dd";

        // 先转换为大写进行统一处理（避免大小写混乱）
        string upper = dateFormat.Trim().ToUpper();

        // 处理年份格式
        upper = upper.Replace("YYYY", "yyyy").Replace("YY", "yy");

        // 处理日期格式
        upper = upper.Replace("DD", "dd").Replace("D", "d");

        // 处理秒格式
        upper = upper.Replace("SS", "ss").Replace("S", "s");

        // 处理分钟格式
        upper = System.Text.RegularExpressions.Regex.Replace(upper, ":MM", ":mm");
        // Trace for "yyyy-MM-dd HH:mm": upper-casing gives "YYYY-MM-DD HH:MM", the year and day
        // replacements give "yyyy-MM-dd HH:MM", and ":MM" becomes ":mm", giving "yyyy-MM-dd HH:mm"
        // with the month MM left intact.
        upper = System.Text.RegularExpressions.Regex.Replace(upper, "MM:", "mm:");

        // C#的mm和MM含义不同，冒号旁的单个M视为分钟
        upper = System.Text.RegularExpressions.Regex.Replace(upper, ":M(?!M)", ":m");
        // The look-arounds limit this to a lone M next to a colon, for example "H:M" becomes
        // "H:m", while the month in "yyyy-MM" is not touched.
        upper = System.Text.RegularExpressions.Regex.Replace(upper, "(?<!M)M:", "m:");

        // FormattedDateFormat is recomputed on every read, so this message is logged each time the
        // format is used.
        _logger.LogInformation($"日期格式标准化: '{dateFormat}' -> '{upper}'");
        return upper;
    }

    #endregion
}
