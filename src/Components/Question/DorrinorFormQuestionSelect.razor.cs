/*
 * Renders a single- or multiple-choice question and keeps a local selection list, _selectedSet, in
 * step with the answer stored by the form service. Each user path edits _selectedSet, applies the
 * exclusive-option rule and writes the answer through SetQuestionValueSafeAsync. These paths are
 * checkbox, radio mouse and keyboard, MudBlazor select, phone panel, image hotspot and select-all.
 * A declined confirmation in that write reloads the local list from the service. ShouldRender
 * compares the answer, visibility, visible options, hotspot and tip config, disabled state and
 * panel state against stored snapshots, and it flags deferred work. OnAfterRenderAsync then
 * applies that work: filling defaults when the question reappears and dropping answers whose
 * options were hidden.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Models;
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Components.Debug;
using Dorrinor.FormSetLib.Components.Tip;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.FormSetLib.Slot.FormEngine;
using Dorrinor.HtmlEditor;
using Dorrinor.Models;
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Dorrinor.FormSetLib.Slot.Visualization;
using Dorrinor.FormSetLib.Base;

namespace Dorrinor.FormSetLib.Components.Question;

public partial class DorrinorFormQuestionSelect : Dorrinor.FormSetLib.Base.Base, IAsyncDisposable
{
    static readonly TimeSpan DropdownQuickSearchInterval = TimeSpan.FromSeconds(1);

    [Inject] ILogger<DorrinorFormQuestionSelect> _logger { get; set; }
    [Inject] ILoggerFactory inj_loggerFactory { get; set; }
    [Inject] IJSRuntime inj_jsRuntime { get; set; }
    [Inject] ISnackbar inj_snackbar { get; set; }
    [Inject] IDialogService inj_dialogService { get; set; }
    [Inject] IStaticDataService inj_staticDataService { get; set; }
    [Inject] IConfiguration inj_configuration { get; set; }
    [Inject] private IDbContextFactory<CubeDbContext> ContextFactory { get; set; }

    // 内部状态变量
    private List<string> _selectedSet = new();
    /// <summary>
    /// Maps option text to tip HTML, parsed from select_reserved6 by LoadOptionTips;
    /// _loadedOptionTipConfig holds the raw string it was built from, so parsing reruns only when
    /// that string changes under ordinal comparison.
    /// </summary>
    private Dictionary<string, string> _optionTips = new();
    /// <summary>
    /// Cache key for the hotspot fields below: the hotspot JSON last parsed, from which
    /// UpdateImageHotspotsCache derives the hotspot list, width and height together.
    /// </summary>
    private string _cachedImageHotspotsSource;
    private List<UnifiedHotspot> _cachedImageHotspots;
    private int? _cachedImageHotspotWidth;
    private int? _cachedImageHotspotHeight;
    private string _loadedOptionTipConfig;
    /// <summary>
    /// Snapshot of _selectedSet that OnMudSelectedValuesChanged diffs against; it is refreshed on
    /// every parameter set, on every external value sync and after each select change.
    /// </summary>
    private List<string> _previousSelectedSet = new();

    // <summary>
    // 当前题目关联的表单级联上下文
    // </summary>
    [CascadingParameter(Name = "FormSetService")]
    [EditorRequired]
    public IFormsetService FormSetService { get; set; }

    // <summary>
    // 当前卡片的子卡片 ID，为空表示不属于分卡。
    // </summary>
    [CascadingParameter(Name = "SubCardId")]
    [EditorRequired]
    public Guid? SubCardId { get; set; }

    // <summary>
    // 单选题/多选题之间的跨题禁选上下文，为空表示当前文件夹内不参与共享去重。
    // </summary>
    [CascadingParameter(Name = "OptionDedupContext")]
    public OptionDedupContext OptionDedupContext { get; set; }

    // <summary>
    // 表单题目标题区额外操作插槽，表单结构导航在这里声明自己的操作
    // </summary>
    [CascadingParameter(Name = "QuestionTitleActions")]
    public Func<IFormsetService, form_question, Guid?, RenderFragment> QuestionTitleActions { get; set; }

    [Parameter, EditorRequired]
    public form_question Question { get; set; }
    [Parameter]
    public bool ShowSelectAllButton { get; set; }
    [Parameter]
    public AdaptiveDeviceType AdaptiveDeviceType { get; set; }
    [Parameter]
    public bool IsInTable { get; set; }

    // 从服务获取选项
    private List<string> Options =>
        FormSetService?.GetQuestionVisibleOptions(Question, SubCardId)?.Where(option => !string.IsNullOrWhiteSpace(option)).ToList()
        ?? Question.select_sorted_option_subset?.ToList()
        ?? new List<string>();

    /// <summary>
    /// When cascaded as non-null this wins outright, so a cascaded false makes the question
    /// editable whatever the event status is.
    /// </summary>
    [CascadingParameter(Name = "IsReadOnly")]
    private bool? IsReadOnlyOverride { get; set; }

    /// <summary>
    /// With no override, the question is read-only only when the patient event status equals one of
    /// two fixed status strings; a null service or event gives false, leaving the question
    /// editable.
    /// </summary>
    private bool IsReadOnly => IsReadOnlyOverride ?? (FormSetService?.PatientEvent?.event_status == "已审核" || FormSetService?.PatientEvent?.event_status == "已归档");

    // 单选多选的包裹容器样式
    private string _style => $"width: {Question.text_width ?? 100}%";
    /// <summary>
    /// A runtime config value for this question and sub card takes precedence; blank or whitespace
    /// values are normalized to null so the static question field is used instead.
    /// </summary>
    private string CurrentImageHotspotUrl =>
        NormalizeRuntimeConfigValue(GetRuntimeQuestionConfigValue("image_hotspot_url")) ?? Question.image_hotspot_url;
    private string CurrentImageHotspotsJson =>
        NormalizeRuntimeConfigValue(GetRuntimeQuestionConfigValue("image_hotspots")) ?? Question.image_hotspots;
    /// <summary>
    /// Evaluates IsOptionDisabled for every option, so each option costs one dedup check and one
    /// visible-option lookup on the service.
    /// </summary>
    private List<string> DisabledImageHotspotOptions => Options.Where(IsOptionDisabled).ToList();
    /// <summary>
    /// Needs at least one selection and every current option selected; extra selected values
    /// outside Options don't matter, e.g. options [A,B] with selection [A,B,C] gives true.
    /// </summary>
    private bool _isAllSelected => _selectedSet.Count > 0 && Options.All(option => _selectedSet.Contains(option));

    // 获取值
    private List<string> DisplayValue => ConvertToStringList(FormSetService?.GetQuestionValue(Question, SubCardId));

    // 获取题目的显示状态
    private bool? QuestionDisplayStatus => FormSetService?.TryGetQuestionStatus(Question, SubCardId);

    // 检查是否已有值（用于UI显示）
    private bool HasValue => _selectedSet?.Any() == true;
    /// <summary>
    /// Phone layout with the dropdown display component switches to the custom select panel whose
    /// touch scrolling is guarded through JS after render.
    /// </summary>
    private bool IsPhoneDropdownList => AdaptiveDeviceType == AdaptiveDeviceType.Phone && Question.display_component == "dropdownlist";
    /// <summary>
    /// Refreshes pass this flag so that toggling options in an open phone multi-select panel
    /// doesn't close it; single-choice panels close after a pick.
    /// </summary>
    private bool ShouldPreserveMobileMultiSelectPanel => IsPhoneDropdownList && Question.select_is_multiple_choice && IsMobileSelectPanelOpen;
    private bool IsMobileSelectPanelOpen { get; set; }

    // 记录上一次值、可见性和选项的状态，用于判断是否需要重新渲染
    private List<string> _previousValue = null;
    /// <summary>
    /// Snapshots that ShouldRender compares against; each is updated together whenever ShouldRender
    /// returns true.
    /// </summary>
    private bool? _previousVisibility = null;
    /// <summary>
    /// Starts as Guid.Empty so the first ShouldRender sees a different question id and renders.
    /// </summary>
    private Guid _previousQuestionId = Guid.Empty; // 记录上一次的问题ID
    /// <summary>
    /// Starts as Guid.Empty rather than null, so a null SubCardId also counts as changed on the
    /// first comparison.
    /// </summary>
    private Guid? _previousSubCardId = Guid.Empty; // 记录上一次的子卡片ID
    private List<string> _previousVisibleOptions = null;
    private string _previousImageHotspotUrl = null;
    private string _previousImageHotspotsSource = null;
    private string _previousOptionTipConfig = null;
    private bool _previousIsMobileSelectPanelOpen = false;
    /// <summary>
    /// Set by ShouldRender when visibility goes from false to true, and consumed after render by
    /// ApplyPendingRenderChangesAsync, which fills defaults.
    /// </summary>
    private bool _pendingSetDefaultWhenVisible = false;
    /// <summary>
    /// Set by ShouldRender when the visible-option list changes; after render, answers no longer
    /// visible are removed.
    /// </summary>
    private bool _pendingRefreshForOptionVisibility = false;
    /// <summary>
    /// Guards ApplyPendingRenderChangesAsync against re-entry while its own awaits or
    /// StateHasChanged cause another after-render pass.
    /// </summary>
    private bool _isApplyingPostRenderChanges = false;
    /// <summary>
    /// Makes the next ShouldRender return true and resnapshot, used after an external value change
    /// or a declined write, where the snapshots alone might not differ.
    /// </summary>
    private bool _forceRenderOnce = false;
    private ElementReference _mobileSelectOverlayRef;
    private ElementReference _mobileSelectOptionsRef;
    /// <summary>
    /// Incremented on every RefreshOptions and on radio deselection, so whatever reads it sees a
    /// new value after each such step.
    /// </summary>
    private int _radioGroupKey;
    /// <summary>
    /// Null until the first ShouldRender, so the first comparison always counts as a disabled-state
    /// change.
    /// </summary>
    private bool? _previousDisabled;

    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        // Resets the diff base for OnMudSelectedValuesChanged to the selection as it stands when
        // parameters arrive.
        _previousSelectedSet = new List<string>(_selectedSet);
    }

    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();
        // Both calls compare their source strings first, so repeated parameter sets without config
        // changes do no parsing.
        LoadOptionTips();
        UpdateImageHotspotsCache();
    }

    protected override async Task OnPageInitializedAsync()
    {
        await base.OnPageInitializedAsync();

        _logger.LogInformation($"DorrinorFormQuestionSelect - {Question.display_name} - {Question.id} 初始化");

        // 订阅表单值变化事件
        if (FormSetService != null)
        {
            // Subscribes to the form-wide change event; OnPageDisposedAsync removes the same
            // handler.
            FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
        }

        // 为了向后兼容，如果没有设置display_component，则根据select_is_multiple_choice设置默认值
        if (Question.display_component == null)
        {
            // Older questions with no display component fall back to the checkbox row for multiple
            // choice and the radio row for single choice.
            Question.display_component = Question.select_is_multiple_choice
                ? "checkbox-row"
                : "radio-row";
        }

        // Runs before the value is read, so options derived from linker rules exist when the
        // selection and defaults are set up.
        await EnsureRuntimeOptionsLoadedAsync();

        // 通过服务初始化值（避免直接访问Question.answer_string）
        var val = ConvertToStringList(FormSetService?.GetQuestionValue(Question, SubCardId));
        // Null comes only from a null service or a null stored value; in that case _selectedSet
        // keeps its initial empty list.
        if (val != null)
        {
            _selectedSet = new List<string>(val);
            _previousSelectedSet = new List<string>(val);
        }

        // 默认值：当有默认值且当前无任何选中时设置一次（对分卡也生效，但每个卡片独立回填）
        var existingValue = FormSetService?.GetQuestionValue(Question, SubCardId);
        // Defaults apply only when the stored value is null or an empty List<string>; a stored
        // empty string is not a list, so the cast yields null, null == 0 is false, and no default
        // is written.
        if (Question.select_default_option?.Any() == true &&
            (existingValue == null || (existingValue as List<string>)?.Count == 0))
        {
            _selectedSet = new List<string>(Question.select_default_option);
            // Related questions are not synced and no change notification is raised here, unlike
            // the default fill in SetDefaultValueIfNeeded.
            var ok = await SetQuestionValueSafeAsync(Question.select_default_option, SubCardId, triggerRules: true, syncRelatedQuestions: false);
            if (ok)
            _logger.LogInformation(
                $"DorrinorFormQuestionSelect - {Question.display_name} - {Question.id} 设置默认值: {string.Join(", ", Question.select_default_option)}");
        }
    }

    /// <summary>
    /// Refreshes linker rules only as a last resort: a non-empty static option subset or any
    /// non-blank visible option from the service returns early.
    /// </summary>
    private async Task EnsureRuntimeOptionsLoadedAsync()
    {
        if (FormSetService == null || Question.select_sorted_option_subset?.Any() == true)
        {
            return;
        }

        var visibleOptions = FormSetService.GetQuestionVisibleOptions(Question, SubCardId);
        if (visibleOptions?.Any(option => !string.IsNullOrWhiteSpace(option)) == true)
        {
            return;
        }

        await FormSetService.RefreshLinkerRulesAsync();
    }

    private void LoadOptionTips()
    {
        // select_reserved6 holds the raw option-tip configuration that SelectOptionTipHelper
        // parses.
        var rawConfig = Question.select_reserved6;
        if (string.Equals(_loadedOptionTipConfig, rawConfig, StringComparison.Ordinal))
        {
            return;
        }

        _optionTips = SelectOptionTipHelper.Parse(rawConfig, _logger, Question.id);
        _loadedOptionTipConfig = rawConfig;
    }

    private string GetOptionTipHtml(string option)
    {
        // Returns null when the option has no tip, which callers can use to skip rendering one.
        return SelectOptionTipHelper.TryGetTip(_optionTips, option, out var tipHtml) ? tipHtml : null;
    }

    /// <summary>
    /// 处理表单值变化事件 - 当Form中有题目值发生变化时，重新刷新选项显示
    /// </summary>
    private void HandleFormValueChanged()
    {
        // The event fires for changes anywhere in the form, so this rereads its own value and
        // adopts it only when non-null and different in content or order; [A,B] versus [B,A]
        // counts as different.
        var latestValue = ConvertToStringList(FormSetService?.GetQuestionValue(Question, SubCardId));
        if (latestValue != null && !SequenceEqualAllowNull(_selectedSet, latestValue))
        {
            _selectedSet = new List<string>(latestValue);
            _previousSelectedSet = new List<string>(_selectedSet);
            // Forces the next render even if the value snapshot in ShouldRender already matches
            // the new value.
            _forceRenderOnce = true;
        }

        // Keeps an open phone multi-select panel open; other cases close the panel.
        RefreshOptions(ShouldPreserveMobileMultiSelectPanel);
        UpdateImageHotspotsCache();
        // Queues the render on the component's dispatcher; the returned task is not awaited.
        InvokeAsync(StateHasChanged);
    }

    // 获取禁选选项的逻辑
    private (List<string> negativeTerms, List<string> selectedTerms, bool selectedNegative, bool hasAnySelection)
        GetNegativeTermsInfo()
    {
        // select_no_others_allowed lists the exclusive options that cannot be combined with any
        // non-exclusive one.
        var allNegativeTerms = Question.select_no_others_allowed ?? new List<string>();
        var selectedTerms = allNegativeTerms.Where(term => _selectedSet.Any(s => s == term)).ToList();
        var selectedNegative = selectedTerms.Count > 0;
        var hasAnySelection = _selectedSet.Count > 0;
        return (allNegativeTerms, selectedTerms, selectedNegative, hasAnySelection);
    }

    // 判断选项是否可见（根据规则可见性）
    private bool IsOptionVisible(string option)
    {
        // A null visible-option list from the service means no rule restricts options, so every
        // option counts as visible.
        var visibleOptions = FormSetService?.GetQuestionVisibleOptions(Question, SubCardId);
        return visibleOptions == null || visibleOptions.Contains(option);
    }

    // 判断选项是否可选（根据互斥关系）
    private bool IsOptionDisabled(string option)
    {
        // Exclusive rule, e.g. exclusive [None]: with [None] selected, A is disabled and None
        // stays enabled; with [A] selected, None is disabled; with nothing selected, only hidden
        // and dedup checks apply.
        var (negativeTerms, selectedTerms, selectedNegative, hasAnySelection) = GetNegativeTermsInfo();
        bool disableFlag = false;
        bool hiddenFlag = false;
        var questionSpecificDisabled =
            OptionDedupContext?.IsOptionDisabled(Question, SubCardId, option, _selectedSet.Contains(option)) == true;

        if (selectedNegative)
        {
            // 如果选择了否定项，只能保留已选的否定项
            var optionIsNegative = selectedTerms.Any(term => option == term);
            disableFlag = !optionIsNegative;
        }
        else if (hasAnySelection)
        {
            // 如果选择了其他选项，不能选择否定项
            var optionIsNegative = negativeTerms.Any(term => option == term);
            disableFlag = optionIsNegative;
        }

        // 不在规则可见选项中的选项同样禁用
        var visibleOptions = FormSetService?.GetQuestionVisibleOptions(Question, SubCardId);
        if (visibleOptions != null)
        {
            hiddenFlag = !visibleOptions.Contains(option);
        }

        // Any one of the three reasons disables the option: exclusivity, hidden by rules, or taken
        // through cross-question dedup.
        return disableFlag || hiddenFlag || questionSpecificDisabled;
    }

    // 判断选项是否已选中
    private bool IsSelected(string option)
    {
        return _selectedSet.Contains(option);
    }

    /// <summary>
    /// Adding an option that is already present is a no-op, and exclusivity runs only on a real
    /// add, so unchecking never removes other options.
    /// </summary>
    private async Task OnCheckboxChanged(string option, bool isChecked)
    {
        if (isChecked)
        {
            // 添加到选中集合
            if (!_selectedSet.Contains(option))
            {
                _selectedSet.Add(option);

                // 处理解锁逻辑
                HandleExclusiveOptions(option);
            }
        }
        else
        {
            // 从选中集合移除
            _selectedSet.Remove(option);
        }

        // Writes a new list, so later edits to _selectedSet don't change the list handed to the
        // service; notification happens only after a successful write.
        var ok = await SetQuestionValueSafeAsync(new List<string>(_selectedSet));
        if (ok)
        {
            FormSetService?.NotifyQuestionValueChanged();
        }
    }

    // 清空选择
    // <summary>
    // 执行单选题的清空逻辑：清空当前值并同步更新题目答案。(Legacy)
    // </summary>
    private async Task OnSingleClearAsync()
    {
        await ClearSelectionAsync();
    }

    // <summary>
    // 执行多选题的清空逻辑：清空当前所有选中项并同步更新题目答案。
    // </summary>
    private async Task ClearSelectionAsync()
    {
        // Clears locally before writing; if the write is declined, SetQuestionValueSafeAsync
        // reloads the stored value over this cleared list.
        if (IsReadOnly) return;
        _selectedSet.Clear();
        var ok = await SetQuestionValueSafeAsync(new List<string>());
        if (ok)
        {
            FormSetService?.NotifyQuestionValueChanged();
        }

        // Called without preserving the panel, so the phone panel closes after a clear.
        RefreshOptions();
    }

    private async Task OnMudSingleValueChanged(string value)
    {
        if (IsReadOnly) return;
        // An empty or null value from the select means the user cleared it, which goes through the
        // shared clear path.
        if (!string.IsNullOrEmpty(value))
        {
            _selectedSet = new List<string> { value };
            var ok = await SetQuestionValueSafeAsync(new List<string> { value });
            if (ok)
            {
                FormSetService?.NotifyQuestionValueChanged();
            }

            RefreshOptions();
        }
        else
        {
            await ClearSelectionAsync();
        }
    }

    private void OpenMobileSelectPanel()
    {
        if (IsReadOnly) return;
        IsMobileSelectPanelOpen = true;
    }

    private void CloseMobileSelectPanel()
    {
        IsMobileSelectPanelOpen = false;
    }

    private async Task OnMobileSingleOptionClickedAsync(string option)
    {
        // Clicks on disabled options are ignored; after selecting, the panel closes even though
        // RefreshOptions has already closed it.
        if (IsOptionDisabled(option) || IsReadOnly) return;
        await OnMudSingleValueChanged(option);
        CloseMobileSelectPanel();
    }

    private async Task OnMobileMultiOptionClickedAsync(string option)
    {
        // Uses ToggleOption, which doesn't call RefreshOptions, so the multi-select panel stays
        // open between clicks.
        if (IsOptionDisabled(option) || IsReadOnly) return;
        await ToggleOption(option);
    }

    private string GetMobileSelectDisplayText()
    {
        if (_selectedSet.Count == 0)
        {
            return Question.select_is_multiple_choice ? "请选择一个或多个选项" : "请选择一个选项";
        }

        // Multiple choice joins all selections with the ideographic enumeration comma; single
        // choice shows only the first entry.
        return Question.select_is_multiple_choice
            ? string.Join("、", _selectedSet)
            : _selectedSet[0];
    }

    private string GetMobileSelectSummaryText()
    {
        if (_selectedSet.Count == 0)
        {
            return Question.select_is_multiple_choice
                ? "点击选项即可增删，多选后点完成关闭面板"
                : "点击任一选项后立即完成选择";
        }

        return Question.select_is_multiple_choice
            ? $"当前已选择 {_selectedSet.Count} 项"
            : $"当前选择：{_selectedSet[0]}";
    }

    private async Task OnMudSelectedValuesChanged(IEnumerable<string> values)
    {
        if (IsReadOnly) return;
        var currentValues = values?.ToList() ?? new List<string>();
        // Collects values in the new list that are absent from the previous snapshot, i.e. newly
        // added ones; e.g. previous [A], new [A,None] gives [None], and exclusivity then removes
        // A, leaving [None].
        var removedValues = currentValues.Except(_previousSelectedSet).ToList();

        // Adopts the incoming list itself, so the exclusive handling below edits it in place.
        _selectedSet = currentValues;

        // 如果是多选且有互斥规则，处理互斥关系
        if (Question.select_no_others_allowed?.Any() == true)
        {
            foreach (var removedValue in removedValues)
            {
                HandleExclusiveOptions(removedValue);
            }
        }

        // Snapshot is updated before the write, so the next change diffs against this result even
        // if the write is declined.
        _previousSelectedSet = new List<string>(_selectedSet);
        var ok = await SetQuestionValueSafeAsync(new List<string>(_selectedSet));
        if (ok)
        {
            FormSetService?.NotifyQuestionValueChanged();
        }

        RefreshOptions();
    }

    private async Task OnValueChanged(string newValue)
    {
        if (IsReadOnly) return;
        // 统一单选内部为多选集合存储
        var current = DisplayValue?.FirstOrDefault();
        // Compares with the stored answer rather than _selectedSet, so clicking the currently
        // stored option deselects it and clicking another replaces it.
        if (current == newValue)
        {
            // 点击已选 => 取消选择为空
            _selectedSet.Clear();
            var ok = await SetQuestionValueSafeAsync(new List<string>());
            if (ok)
            {
                FormSetService?.NotifyQuestionValueChanged();
            }
        }
        else
        {
            // 选择新值
            _selectedSet = new List<string> { newValue };
            var ok = await SetQuestionValueSafeAsync(new List<string> { newValue });
            if (ok)
            {
                FormSetService?.NotifyQuestionValueChanged();
            }
        }
    }

    private async Task HandleRadioMouseDown(string option, MouseEventArgs e)
    {
        // Ignores clicks when read-only or disabled before any JS call is made.
        if (IsReadOnly || IsOptionDisabled(option)) return;
        try
        {
            // Removes focus from the active element before changing the value; JS failures are
            // logged or ignored so the selection still proceeds.
            var dorrinorFormHelpersModule = await GetDorrinorFormHelpersModuleAsync();
            await dorrinorFormHelpersModule.InvokeVoidAsync("blurActiveElement");
        }
        catch (JSDisconnectedException)
        {
            // 静默处理
        }
        catch (JSException jsEx)
        {
            // 捕获所有JS异常，防止影响主流程
            _logger.LogWarning(jsEx, "移除焦点时发生 JS 异常，已忽略以继续执行");
        }

        // 状态检查
        var current = DisplayValue?.FirstOrDefault();
        // Same toggle as OnValueChanged: clicking the stored option clears the answer, and any
        // other option becomes the only selection.
        if (current == option)
        {
            // 取消选择
            _selectedSet.Clear();
            // Incremented only when deselecting, where the radio group's own checked state would
            // otherwise not be reset by a new value.
            _radioGroupKey++;
            var ok = await SetQuestionValueSafeAsync(new List<string>());
            if (ok)
            {
                FormSetService?.NotifyQuestionValueChanged();
            }
        }
        else
        {
            // 选择新值
            _selectedSet = new List<string> { option };
            var ok = await SetQuestionValueSafeAsync(new List<string> { option });
            if (ok)
            {
                FormSetService?.NotifyQuestionValueChanged();
            }
        }
    }

    private async Task HandleRadioKeyDown(string option, KeyboardEventArgs e)
    {
        // Only the first, non-repeat press of Space (in its several key names) or Enter acts, and
        // it uses the same toggle as a click.
        if (!e.Repeat && (e.Key == " " || e.Key == "Space" || e.Key == "Spacebar" || e.Key == "Enter"))
        {
            // 只对键盘激活相关的事件进行处理
            await OnValueChanged(option);
        }
    }

    private async Task ToggleOption(string option)
    {
        if (IsReadOnly) return;
        // Present options are removed, absent ones added and then passed through the exclusive
        // rule; no panel refresh happens here.
        if (_selectedSet.Contains(option))
        {
            _selectedSet.Remove(option);
        }
        else
        {
            _selectedSet.Add(option);

            // 处理解锁逻辑
            HandleExclusiveOptions(option);
        }

        var ok = await SetQuestionValueSafeAsync(new List<string>(_selectedSet));
        if (ok)
        {
            FormSetService?.NotifyQuestionValueChanged();
        }
    }

    #region 图片热点相关方法

    /// <summary>
    /// 解析图片热点JSON（使用统一热点格式）
    /// </summary>
    private List<UnifiedHotspot> ParseImageHotspots(string hotspotsJson)
    {
        // Returns null when deserialization yields no config, which the hotspot list cache then
        // holds.
        var config = UnifiedHotspotHelper.Deserialize(hotspotsJson, _logger);
        return config?.Hotspots;
    }

    /// <summary>
    /// Treats empty and whitespace runtime values the same as missing.
    /// </summary>
    private static string NormalizeRuntimeConfigValue(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private string GetRuntimeQuestionConfigValue(string configKey)
    {
        // Null when there is no service, which makes the properties above fall back to the
        // question's own fields.
        return FormSetService?.GetQuestionConfigValue(Question, configKey, SubCardId);
    }

    /// <summary>
    /// Reads optional positive image sizes from the hotspot JSON:
    /// {"image_width":800,"image_height":0} gives (800, null); a non-object root or malformed JSON
    /// gives (null, null).
    /// </summary>
    private static (int? ImageWidth, int? ImageHeight) ParseImageHotspotRenderSize(string hotspotsJson)
    {
        if (string.IsNullOrWhiteSpace(hotspotsJson))
        {
            return (null, null);
        }

        try
        {
            using var document = JsonDocument.Parse(hotspotsJson);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return (null, null);
            }

            return (ReadPositiveImageSize(root, "image_width"), ReadPositiveImageSize(root, "image_height"));
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }

    private static int? ReadPositiveImageSize(JsonElement root, string propertyName)
    {
        // The value must be a JSON number that fits Int32 and is above zero; 12.5 or -3 both give
        // null.
        return root.TryGetProperty(propertyName, out var sizeElement)
            && sizeElement.ValueKind == JsonValueKind.Number
            && sizeElement.TryGetInt32(out var size)
            && size > 0
                ? size
                : null;
    }

    private void UpdateImageHotspotsCache()
    {
        // The cached source starts as null, so a null hotspot JSON on the first call returns early
        // and the list and sizes stay null.
        var source = CurrentImageHotspotsJson;
        if (_cachedImageHotspotsSource == source)
        {
            return;
        }

        _cachedImageHotspotsSource = source;
        _cachedImageHotspots = ParseImageHotspots(_cachedImageHotspotsSource);
        var imageRenderSize = ParseImageHotspotRenderSize(_cachedImageHotspotsSource);
        _cachedImageHotspotWidth = imageRenderSize.ImageWidth;
        _cachedImageHotspotHeight = imageRenderSize.ImageHeight;
    }

    /// <summary>
    /// 图片热点选择变化事件处理
    /// </summary>
    private async Task OnImageHotspotSelectionChanged(List<string> newSelection)
    {
        // Hotspot changes go through the read-only check like the other edit handlers.
        if (IsReadOnly) return;
        _selectedSet = new List<string>(newSelection);

        // 处理互斥选项
        if (Question.select_no_others_allowed?.Any() == true && newSelection.Count > 0)
        {
            // Exclusivity is applied only for the last element of the new selection, treated as
            // the option just changed.
            HandleExclusiveOptions(newSelection.Last());
        }
        var ok = await SetQuestionValueSafeAsync(_selectedSet);
        if (ok)
        {
            FormSetService?.NotifyQuestionValueChanged();
        }
    }

    private async Task OnImageHotspotOptionClicked(string option)
    {
        if (IsReadOnly || IsOptionDisabled(option)) return;

        // Multiple choice toggles the option; single choice uses the radio-style toggle against
        // the stored answer.
        if (Question.select_is_multiple_choice)
        {
            await ToggleOption(option);
            return;
        }

        await OnValueChanged(option);
    }

    #endregion

    private async Task ToggleSelectAll()
    {
        if (IsReadOnly) return;
        // If everything is already selected, select-all acts as clear-all.
        if (_isAllSelected)
        {
            // 全部清空
            _selectedSet.Clear();
        }
        else
        {
            // 全选所有未禁用的选项
            _selectedSet.Clear();
            // The set is cleared first, so IsOptionDisabled sees no selection and disables only
            // hidden or dedup-taken options; exclusive options are skipped explicitly.
            foreach (var option in Options)
            {
                if (!IsOptionDisabled(option) && !(Question.select_no_others_allowed?.Contains(option) ?? false))
                {
                    _selectedSet.Add(option);
                }
            }
        }
        var ok = await SetQuestionValueSafeAsync(new List<string>(_selectedSet));
        if (ok)
        {
            FormSetService?.NotifyQuestionValueChanged();
        }
    }

    // 处理互斥选项：移除与当前选项冲突的已选项
    private void HandleExclusiveOptions(string changedOption)
    {
        // Keeps the exclusive rule after a change: with exclusive [None], adding None to [A,B]
        // leaves [None], while adding A to [None] leaves [A]; two exclusive options can stay
        // selected together.
        if (string.IsNullOrEmpty(changedOption))
            return;

        var negativeTerms = Question.select_no_others_allowed ?? new List<string>();
        if (!negativeTerms.Any())
            return;

        bool isNegativeOption = negativeTerms.Any(term => changedOption == term);
        if (isNegativeOption)
        {
            // 清除所有非否定项选项
            var toRemove = _selectedSet.Where(item =>
                !negativeTerms.Any(term => item == term)).ToList();
            foreach (var item in toRemove)
            {
                _selectedSet.Remove(item);
            }
        }
        else
        {
            // 清除所有否定项选项
            var toRemove = _selectedSet.Where(item =>
                negativeTerms.Any(term => item == term)).ToList();
            foreach (var item in toRemove)
            {
                _selectedSet.Remove(item);
            }
        }
    }

    // 刷新选项（主要是为了更新MudSelect组件）
    private void RefreshOptions(bool preserveMobilePanelState = false)
    {
        // Every refresh bumps the radio key and, unless told to keep it, closes the phone panel;
        // the visible-option list below is computed for the debug log.
        _radioGroupKey++;
        if (!preserveMobilePanelState)
        {
            // 关闭手机端选择面板
            IsMobileSelectPanelOpen = false;
        }
        var visibleOptions =
            Question.select_sorted_option_subset?.Where(option => IsOptionVisible(option)).ToList() ??
            new List<string>();
        _logger.LogDebug(
            $"RefreshOptions: {Question.display_name} - 可见选项: [{string.Join(",", visibleOptions)}], 当前选中: [{string.Join(",", _selectedSet)}]");
    }

    protected override bool ShouldRender()
    {
        // Runs on every render request and reads the service each time, comparing the current
        // state with the snapshots to decide whether to render.
        var currentAnswer = DisplayValue;
        var isDisplayed = QuestionDisplayStatus;
        var currentQuestionId = Question.id;
        var currentSubCardId = SubCardId;
        var isDisabled = Question.is_disabled || IsReadOnly;

        // 保存上一次的禁用状态
        var wasDisabled = _previousDisabled;
        // Tracks either the question's own disabled flag or read-only state, so switching between
        // them triggers one render.
        var isDisabledChanged = wasDisabled != isDisabled;
        if (isDisabledChanged)
        {
            _previousDisabled = isDisabled;
        }

        // 获取当前值和可见选项
        var currentVisibleOptions = FormSetService?.GetQuestionVisibleOptions(Question, SubCardId);
        var currentImageHotspotUrl = CurrentImageHotspotUrl;
        var currentImageHotspotsSource = CurrentImageHotspotsJson;
        var currentOptionTipConfig = Question.select_reserved6;

        // 优先处理强制渲染（外部值变化后的状态同步）
        if (_forceRenderOnce)
        {
            // 重置标记并更新渲染参考值
            _forceRenderOnce = false;
            _previousValue = currentAnswer == null ? null : new List<string>(currentAnswer);
            _previousVisibility = isDisplayed;
            _previousVisibleOptions = currentVisibleOptions == null ? null : new List<string>(currentVisibleOptions);
            _previousImageHotspotUrl = currentImageHotspotUrl;
            _previousImageHotspotsSource = currentImageHotspotsSource;
            _previousOptionTipConfig = currentOptionTipConfig;
            _previousIsMobileSelectPanelOpen = IsMobileSelectPanelOpen;
            UpdateImageHotspotsCache();

            return true;
        }

        // 检查是否需要重新渲染
        // 如果问题ID或子卡片ID发生变化，强制重新渲染
        if (currentQuestionId != _previousQuestionId || currentSubCardId != _previousSubCardId)
        {
            _previousQuestionId = currentQuestionId;
            _previousSubCardId = currentSubCardId;
            _previousValue = currentAnswer == null ? null : new List<string>(currentAnswer);
            _previousVisibility = isDisplayed;
            _previousVisibleOptions = currentVisibleOptions == null ? null : new List<string>(currentVisibleOptions);
            _previousImageHotspotUrl = currentImageHotspotUrl;
            _previousImageHotspotsSource = currentImageHotspotsSource;
            _previousOptionTipConfig = currentOptionTipConfig;
            _previousIsMobileSelectPanelOpen = IsMobileSelectPanelOpen;
            LoadOptionTips();
            UpdateImageHotspotsCache();
            return true;
        }

        // 检查值是否发生变化
        var hasValueChanged = !SequenceEqualAllowNull(_previousValue, currentAnswer);

        // 检查可见性是否发生变化
        var hasVisibilityChanged = _previousVisibility != isDisplayed;

        // 检查可见选项是否发生变化
        var hasVisibleOptionsChanged = !SequenceEqualAllowNull(_previousVisibleOptions, currentVisibleOptions);
        var hasImageHotspotChanged = _previousImageHotspotUrl != currentImageHotspotUrl ||
                                     _previousImageHotspotsSource != currentImageHotspotsSource;
        var hasOptionTipConfigChanged = _previousOptionTipConfig != currentOptionTipConfig;
        var hasMobilePanelStateChanged = _previousIsMobileSelectPanelOpen != IsMobileSelectPanelOpen;

        if (hasVisibilityChanged)
        {
            // 如果从不可见变为可见，需要设置默认值
            if (_previousVisibility == false && isDisplayed == true)
            {
                _pendingSetDefaultWhenVisible = true;
            }
        }

        // 只有值、可见性或可见选项发生变化时才重新渲染
        if (isDisabledChanged || hasValueChanged || hasVisibilityChanged || hasVisibleOptionsChanged || hasImageHotspotChanged || hasOptionTipConfigChanged || hasMobilePanelStateChanged)
        {
            _previousValue = currentAnswer == null ? null : new List<string>(currentAnswer);
            _previousVisibility = isDisplayed;
            _previousVisibleOptions = currentVisibleOptions == null ? null : new List<string>(currentVisibleOptions);
            _previousImageHotspotUrl = currentImageHotspotUrl;
            _previousImageHotspotsSource = currentImageHotspotsSource;
            _previousOptionTipConfig = currentOptionTipConfig;
            _previousIsMobileSelectPanelOpen = IsMobileSelectPanelOpen;
            // Tips are reparsed only when their config string changed, while the hotspot cache
            // check runs on every change.
            if (hasOptionTipConfigChanged)
            {
                LoadOptionTips();
            }
            UpdateImageHotspotsCache();

            // 如果可见选项发生变化，输出调试信息
            if (hasVisibleOptionsChanged)
            {
                _logger.LogDebug(
                    $"选项可见性发生变化: {Question.display_name} - 新的可见选项: [{(currentVisibleOptions == null ? "全部可见" : string.Join(",", currentVisibleOptions))}]");
                // 标记需要在渲染后刷新当前可见选项，清理无效答案
                _pendingRefreshForOptionVisibility = true;
            }

            return true;
        }

        // 如果没有发生变化，不需要重新渲染
        return false;
    }

    // 辅助方法：安全比较两个列表是否相等（处理null情况）
    private bool SequenceEqualAllowNull(List<string> list1, List<string> list2)
    {
        // Two nulls count as equal and a single null as different; non-null lists compare in
        // order, so reordering counts as a change.
        if (list1 == null && list2 == null) return true;
        if (list1 == null || list2 == null) return false;
        return list1.SequenceEqual(list2);
    }

    // 设置默认值的方法
    private async Task SetDefaultValueIfNeeded()
    {
        // Same emptiness rule as initialization, but this path also notifies the form and
        // refreshes options, closing the phone panel.
        if (Question.select_default_option?.Any() != true) return;

        var existingValue = FormSetService?.GetQuestionValue(Question, SubCardId);
        if (existingValue == null || (existingValue as List<string>)?.Count == 0)
        {
            _selectedSet = new List<string>(Question.select_default_option);
            var ok = await SetQuestionValueSafeAsync(Question.select_default_option, SubCardId, triggerRules: true, syncRelatedQuestions: false);
            if (ok)
            {
                FormSetService?.NotifyQuestionValueChanged();
                _logger.LogInformation($"DorrinorFormQuestionSelect - {Question.display_name} - {Question.id} 重新显示时设置默认值: {string.Join(", ", Question.select_default_option)}");
            }

            RefreshOptions();
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);
        // Guard sync runs first, then deferred changes, which may call StateHasChanged and cause
        // another after-render pass.
        await SyncMobileSelectTouchScrollGuardAsync();
        await ApplyPendingRenderChangesAsync();
    }

    protected override async Task OnPageDisposedAsync()
    {
        // Detaches the touch guard before base disposal, then removes the event handler so the
        // service stops calling this component.
        await ReleaseMobileSelectTouchScrollGuardAsync();
        await base.OnPageDisposedAsync();

        _logger.LogInformation($"DorrinorFormQuestionSelect - {Question.display_name} - {Question.id} 销毁");

        // 取消订阅表单值变化事件
        if (FormSetService != null)
        {
            FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
        }
    }

    private async Task SyncMobileSelectTouchScrollGuardAsync()
    {
        // Attaches the guard only while the phone dropdown panel is open; closing the panel does
        // not detach it here.
        if (!IsPhoneDropdownList || !IsMobileSelectPanelOpen)
        {
            return;
        }

        try
        {
            var dorrinorFormHelpersModule = await GetDorrinorFormHelpersModuleAsync();
            await dorrinorFormHelpersModule.InvokeVoidAsync(
                "attachTouchScrollGuard",
                _mobileSelectOverlayRef,
                _mobileSelectOptionsRef);
        }
        catch (JSDisconnectedException)
        {
            // 静默处理断开
        }
        catch (ObjectDisposedException)
        {
            // 组件已销毁，静默忽略
        }
        catch (JSException jsEx)
        {
            _logger.LogWarning(jsEx, "同步手机端下拉面板触摸滚动守卫时发生 JS 异常");
        }
    }

    private async Task ReleaseMobileSelectTouchScrollGuardAsync()
    {
        try
        {
            // Runs on disposal whether or not a guard was ever attached; disconnection and
            // disposal errors are ignored.
            var dorrinorFormHelpersModule = await GetDorrinorFormHelpersModuleAsync();
            await dorrinorFormHelpersModule.InvokeVoidAsync("detachTouchScrollGuard", _mobileSelectOverlayRef);
        }
        catch (JSDisconnectedException)
        {
            // 静默处理断开
        }
        catch (ObjectDisposedException)
        {
            // 组件已销毁，静默忽略
        }
        catch (JSException jsEx)
        {
            _logger.LogWarning(jsEx, "释放手机端下拉面板触摸滚动守卫时发生 JS 异常");
        }
    }

    // 方法：字符串值转换为字符串列表
    private List<string> ConvertToStringList(object value)
    {
        // Normalizes stored values: null stays null, lists are copied, "A, B,,C" gives [A,B,C],
        // "A" gives [A], "" gives an empty list, and any other object becomes its ToString text.
        if (value == null)
            return null;

        // 如果已经是List<string>
        if (value is List<string> stringList)
            return new List<string>(stringList);

        // 如果是其他IEnumerable<string>类型
        if (value is IEnumerable<string> enumerable && !(value is string))
            return enumerable.ToList();

        // 处理字符串类型
        if (value is string strValue)
        {
            if (string.IsNullOrEmpty(strValue))
                return new List<string>();

            // 存在分隔符则按逗号分割
            if (strValue.Contains(','))
                return strValue.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToList();
            // 单个项目视为只有一个选择的情况
            else
                return new List<string> { strValue };
        }

        // 转换字符串
        var asString = value.ToString();
        return string.IsNullOrEmpty(asString) ? new List<string>() : new List<string> { asString };
    }

    /// <summary>
    /// 安全设置题目值（更新状态并通知容器）
    /// </summary>
    private async Task<bool> SetQuestionValueSafeAsync(
        object value,
        Guid? subCardId = null,
        bool triggerRules = true,
        bool syncRelatedQuestions = true)
    {
        // Returns false with no service, so callers skip notifications; local state is left as the
        // caller set it.
        if (FormSetService == null)
        {
            return false;
        }
        
        try
        {
            // A null subCardId falls back to the component's own sub card.
            var targetSubCardId = subCardId ?? SubCardId;
            if (triggerRules)
            {
                // Only runs the confirmation when rules are triggered; a false result restores
                // _selectedSet from the service, refreshes, forces a render and reports failure.
                var confirmed = await ConfirmAnswerClearAsync(FormSetService, Question, value, targetSubCardId);
                if (!confirmed)
                {
                    SyncSelectedSetFromService();
                    RefreshOptions(ShouldPreserveMobileMultiSelectPanel);
                    _forceRenderOnce = true;
                    await InvokeAsync(StateHasChanged);
                    return false;
                }
            }

            // Rule triggering and related-question syncing are passed on to the service unchanged.
            await FormSetService.SetQuestionValue(Question, value, targetSubCardId, triggerRules, syncRelatedQuestions);
            return true;
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is caught, logged as a missing data record and shown
            // to the user; other exceptions propagate to the caller.
            _logger.LogError(ex, $"DorrinorFormQuestionSelect - {Question.display_name} - {Question.id} 设置题目答案失败：数据记录未找到");
            inj_snackbar.Add("数据记录未找到，请刷新页面后重试", Severity.Error);
            return false;
        }
    }

    private void SyncSelectedSetFromService()
    {
        // A null stored value becomes an empty selection, and the diff snapshot is reset to match.
        _selectedSet = ConvertToStringList(FormSetService?.GetQuestionValue(Question, SubCardId)) ?? new List<string>();
        _previousSelectedSet = new List<string>(_selectedSet);
    }

    /// <summary>
    /// 统一在安全的渲染窗口应用挂起的状态更新，避免在渲染窗口期间触发级联重渲染导致布局抖动
    /// </summary>
    private async Task ApplyPendingRenderChangesAsync()
    {
        // Skips when already applying or when nothing is pending, which stops the StateHasChanged
        // below from looping.
        if (_isApplyingPostRenderChanges || (!_pendingSetDefaultWhenVisible && !_pendingRefreshForOptionVisibility))
        {
            return;
        }

        _isApplyingPostRenderChanges = true;

        try
        {
            // Flags are copied and cleared before any await, so a ShouldRender during the awaits
            // can queue new work for the next pass.
            var currentPendingSetDefaultWhenVisible = _pendingSetDefaultWhenVisible;
            var shouldRefreshForOptionVisibility = _pendingRefreshForOptionVisibility;
            _pendingSetDefaultWhenVisible = false;
            _pendingRefreshForOptionVisibility = false;

            var shouldStateHasChanged = false;

            // 重新显示时设置默认值
            if (currentPendingSetDefaultWhenVisible)
            {
                await SetDefaultValueIfNeeded();
                shouldStateHasChanged = true;
            }

            // 如果需要清理选项可见性变化导致的无效答案
            if (shouldRefreshForOptionVisibility)
            {
                // Falls back from the service's visible options to the static option subset and
                // then to an empty list; with an empty list every current answer is treated as
                // invalid.
                var currentVisibleOptions = FormSetService?.GetQuestionVisibleOptions(Question, SubCardId)
                                           ?? Question.select_sorted_option_subset?.ToList() ?? [];
                var currentAnswer = DisplayValue ?? [];

                // 找出当前答案中仍然可见的选项
                var validAnswers = currentAnswer.Where(answer => currentVisibleOptions.Contains(answer)).ToList();
                var invalidAnswers = currentAnswer.Where(answer => !currentVisibleOptions.Contains(answer)).ToList();

                // 如果有无效答案被清理
                if (invalidAnswers.Any())
                {
                    // 记录日志并更新答案
                    _logger.LogDebug($"清理选项可见性变化导致的无效答案: {Question.display_name} - 无效答案: [{string.Join(",", invalidAnswers)}], 保留答案: [{string.Join(",", validAnswers)}]");

                    // 更新选中集合
                    _selectedSet = new List<string>(validAnswers);

                    // 通过服务更新问题值
                    var updateStatus = await SetQuestionValueSafeAsync(validAnswers, SubCardId, triggerRules: true, syncRelatedQuestions: false);
                    if (updateStatus)
                    {
                        FormSetService?.NotifyQuestionValueChanged();
                        _logger.LogInformation($"选项可见性变化后答案已更新: {Question.display_name} - 最终答案: [{string.Join(",", validAnswers)}]");
                    }
                }

                // 刷新选项显示
                RefreshOptions(ShouldPreserveMobileMultiSelectPanel);
                shouldStateHasChanged = true;
            }

            // 统一通知重新渲染
            if (shouldStateHasChanged)
            {
                // A single render request covers both deferred steps; the guard flag is still set
                // here and is cleared in finally.
                StateHasChanged();
            }
        }
        finally
        {
            _isApplyingPostRenderChanges = false;
        }
    }
}
