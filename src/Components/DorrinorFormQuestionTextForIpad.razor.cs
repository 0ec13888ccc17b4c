/*
 * A Blazor text input that keeps its own display copy of a question's answer, validates it on
 * every keystroke, and saves it to the form service once typing has paused for 500 ms, using a
 * one-shot timer. Initialization reads the stored answer and subscribes to form-wide value
 * changes; the handler takes in outside updates only while no save is pending. ShouldRender
 * compares question id, sub card, value and visibility against cached copies. It reloads state
 * when the component is reused and clears the stored answer when the question goes from shown to
 * hidden. Disposal disposes the timer and unsubscribes.
 */
using System.Timers;
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.HtmlEditor;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace Dorrinor.FormSetLib.Components;

/// <summary>
/// iPad Pro 适配的文本输入组件
/// </summary>
public partial class DorrinorFormQuestionTextForIpad : Base, IAsyncDisposable
{
    [CascadingParameter(Name = nameof(FormSetService))]
    [EditorRequired]
    public IFormsetService FormSetService { get; set; }

    [CascadingParameter(Name = "SubCardId")]
    [EditorRequired]
    public Guid? SubCardId { get; set; }

    [Parameter, EditorRequired] public form_question Question { get; set; }

    [Parameter] public int HierarchyLevel { get; set; }

    /// <summary>
    /// iPad设备类型：横屏或竖屏
    /// </summary>
    [Parameter] public AdaptiveDeviceType AdaptiveDeviceType { get; set; }

    [Parameter] public bool IsInTable { get; set; }

    [CascadingParameter(Name = "IsReadOnlyEvent")]
    private bool IsReadOnly { get; set; }

    [Inject] private ILogger<DorrinorFormQuestionTextForIpad> _logger { get; set; }
    [Inject] private ILoggerFactory inj_loggerFactory { get; set; }
    [Inject] private IJSRuntime inj_jsRuntime { get; set; }
    [Inject] private ISnackbar inj_snackbar { get; set; }
    [Inject] private IDialogService inj_dialogService { get; set; }
    [Inject] private IStaticDataService inj_staticDataService { get; set; }
    [Inject] private IConfiguration inj_configuration { get; set; }
    [Inject] IDbContextFactory<CubeDbContext> ContextFactory { get; set; }

    private string _style
    {
        // A null text_width falls back to 100, so the input spans the full width; a width of 60
        // yields "width: 60%".
        get { return $"width: {Question.text_width ?? 100}%"; }
    }

    /// <summary>
    /// Null when no form service is cascaded; otherwise this is the service's display status for
    /// this question in the current sub card.
    /// </summary>
    private bool? QuestionDisplayStatus => FormSetService?.TryGetQuestionStatus(Question, SubCardId);

    protected override async Task OnPageInitializedAsync()
    {
        await base.OnPageInitializedAsync();
        _logger.LogInformation(
            $"DorrinorFormQuestionText - {Question?.display_name} - {Question?.id} 初始化");

        // 监听表单值变化事件，用于更新显示
        if (FormSetService != null)
        {
            // Paired with the removal in OnPageDisposedAsync so the service keeps no handler for a
            // disposed component.
            FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
        }

        // 初始化防抖计时器
        _debounceTimer = new System.Timers.Timer(500) { AutoReset = false };
        // Elapsed runs off the render context, so the save is marshalled through InvokeAsync; with
        // AutoReset false, each burst of typing produces a single save.
        _debounceTimer.Elapsed += async (sender, e) =>
        {
            try
            {
            await InvokeAsync(async () =>
            {
                // The value is validated again at save time, so text that breaks a rule stays only
                // in the input and is never written. An empty value on a non-required question
                // passes and is saved.
                var error = ValidateInput(_localDisplayValue);
                if (string.IsNullOrEmpty(error))
                {
                    var result = await SetQuestionValueSafeAsync(_localDisplayValue, SubCardId);
                    if (result)
                    {
                        _logger.LogWarning(
                            $"DorrinorFormQuestionText - {Question?.display_name} - {Question?.id} = {_localDisplayValue} 保存完成");

                        // 触发表单值变化通知
                        FormSetService?.NotifyQuestionValueChanged();
                    }
                }
            });
            }
            catch (Exception ex)
            {
                // Errors thrown while saving are logged here instead of leaving the timer
                // callback.
                _logger.LogError(ex,
                    $"DorrinorFormQuestionText - {Question?.display_name} - {Question?.id} 保存失败");
            }
        };

        // 初始化本地显示值
        var currentValue = FormSetService?.GetQuestionValue(Question, SubCardId) as string;
        // The stored answer is read with "as string", so a missing or non-string value shows as
        // empty text.
        _localDisplayValue = currentValue ?? string.Empty;
        _previousValue = _localDisplayValue;
    }

    private void HandleFormValueChanged()
    {
        // 只有在没有正在进行的输入时才更新显示值
        // 避免在用户输入时覆盖用户的输入
        var currentValue = FormSetService?.GetQuestionValue(Question, SubCardId) as string;

        // 检查是否真的需要更新显示
        var shouldUpdateDisplay = _debounceTimer?.Enabled != true &&
                                  !string.Equals(_localDisplayValue, currentValue, StringComparison.Ordinal);

        // A running timer means a save is still pending. Taking the outside value then would
        // overwrite the user's unsaved text. For example, "ab" typed 200 ms ago stays on screen.
        if (shouldUpdateDisplay)
        {
            // Unlike initialization, no empty-string fallback is applied, so the display value can
            // become null here.
            _localDisplayValue = currentValue;
            // 重新验证
            ValidateInput(_localDisplayValue);
        }

        // 总是触发重新渲染
        InvokeAsync(StateHasChanged);
    }

    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();
    }

    protected override bool ShouldRender()
    {
        var currentValue = _localDisplayValue;
        var currentDisplayStatus = QuestionDisplayStatus;

        // 检查题目或SubCardId是否发生变化（组件复用场景）
        var questionChanged = (Question?.id != _previousQuestionId) ||
                              (SubCardId != _previousSubCardId);

        if (questionChanged)
        {
            // 题目或SubCardId发生变化，更新状态并重新渲染
            if (_previousQuestionId != Guid.Empty)
            {
                _localDisplayValue = FormSetService?.GetQuestionValue(Question, SubCardId) as string ?? string.Empty;
                currentValue = _localDisplayValue;
                ValidateInput(_localDisplayValue);
            }

            _previousQuestionId = Question?.id ?? Guid.Empty;
            _previousSubCardId = SubCardId;
            _previousValue = currentValue;
            _previousVisibility = currentDisplayStatus;
            return true;
        }

        // 检查值或可见性是否发生变化
        var valueChanged = !Equals(_previousValue, currentValue);
        // Visibility is tri-state: a change between null, true and false all counts.
        var visibilityChanged = _previousVisibility != currentDisplayStatus;

        // 检查是否需要清空数据
        // 条件：从显示状态切换到隐藏状态，且题目有值
        if (visibilityChanged && _previousVisibility == true && currentDisplayStatus == false &&
            _localDisplayValue != null)
        {
            // 停止防抖计时器，避免延迟保存
            _debounceTimer?.Stop();

            // 清空本地显示值
            _localDisplayValue = null;

            // 异步清空数据（不阻塞渲染）
            InvokeAsync(async () =>
            {
                // The timer was stopped above, so a pending debounced save cannot write the old
                // text back after this null clears the answer. The notification lets dependent
                // questions recompute.
                var result = await SetQuestionValueSafeAsync(null, SubCardId);
                if (result)
                {
                    // 触发表单值变化通知，确保计算题目重新计算
                    FormSetService?.NotifyQuestionValueChanged();
                }
            });
        }

        // Renders only when the value or visibility moved since the last render. Other parameter
        // updates alone cause no redraw.
        if (valueChanged || visibilityChanged)
        {
            _previousValue = currentValue;
            _previousVisibility = currentDisplayStatus;
            return true;
        }

        return false;
    }

    private string _errorText = string.Empty;

    /// <summary>
    /// Sets _errorText and returns it. Emptiness is checked first, against is_required, and then
    /// the length. For example, with text_max_length 10, an 11-character input gives the length
    /// error, while 10 characters pass.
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

            _errorText = string.Empty;
            return string.Empty;
        }

        // 长度验证
        if (Question.text_max_length.HasValue && value.Length > Question.text_max_length.Value)
        {
            _errorText = $"输入文本不能超过 {Question.text_max_length} 个字符";
            return _errorText;
        }

        _errorText = string.Empty;
        return string.Empty;
    }

    /// <summary>
    /// Stopping and then starting the timer restarts the 500 ms window. Keys typed 300 ms apart
    /// therefore delay the save until 500 ms after the last one.
    /// </summary>
    private Task OnValueChanged(string newValue)
    {
        // 只读模式不处理输入
        if (IsReadOnly)
        {
            return Task.CompletedTask;
        }

        // 更新本地显示值，保持用户输入的原始状态
        _localDisplayValue = newValue;

        // 触发验证
        ValidateInput(newValue);

        // 使用防抖机制，避免频繁保存
        _debounceTimer?.Stop();
        _debounceTimer?.Start();

        return Task.CompletedTask;
    }

    private System.Timers.Timer _debounceTimer;
    private string _localDisplayValue;

    // 用于跟踪显示状态变化
    private string _previousValue;
    /// <summary>
    /// Null until a display status has been recorded, which also matches the status when no service
    /// is present.
    /// </summary>
    private bool? _previousVisibility;

    // 用于组件复用场景的状态跟踪
    private Guid _previousQuestionId = Guid.Empty;
    private Guid? _previousSubCardId;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);
    }

    protected override async Task OnPageDisposedAsync()
    {
        await base.OnPageDisposedAsync();

        // The timer is disposed before unsubscribing; HandleFormValueChanged uses null-conditional
        // access on it.
        _debounceTimer?.Dispose();

        _logger.LogInformation(
            $"DorrinorFormQuestionText - {Question?.display_name} - {Question?.id} 销毁");

        if (FormSetService != null)
        {
            FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
        }
    }

    /// <summary>
    /// 安全地设置题目值，处理数据记录不存在的情况
    /// </summary>
    private async Task<bool> SetQuestionValueSafeAsync(object value, Guid? subCardId = null,
        bool triggerRules = true)
    {
        // Returning false keeps callers from sending change notifications when there is nowhere to
        // save.
        if (FormSetService == null)
        {
            return false;
        }

        try
        {
            // A null subCardId falls back to the cascaded SubCardId.
            await FormSetService.SetQuestionValue(Question, value, subCardId ?? SubCardId, triggerRules);
            return true;
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is handled and shown to the user as a snackbar; other
            // exception types reach the caller.
            _logger.LogError(ex,
                $"DorrinorFormQuestionText - {Question?.display_name} - {Question?.id} 设置题目答案失败：数据记录未找到");
            inj_snackbar.Add("数据记录未找到，请刷新页面后重试", Severity.Error);
            return false;
        }
    }
}
