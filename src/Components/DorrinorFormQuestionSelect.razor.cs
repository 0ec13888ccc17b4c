/*
 * Shows one choice question, either single or multiple choice, and keeps its selection in step
 * with a shared form service. The selection lives in _selectedSet, and each user handler edits
 * that list. The handler then enforces the exclusive-option rule, writes a copy through
 * SetQuestionValueSafeAsync, and on success calls NotifyQuestionValueChanged. The service's
 * form-wide change event flows back through HandleFormValueChanged. ShouldRender compares
 * snapshots of the stored value, the question's visibility and its visible options. When one of
 * these changes, it queues follow-up work: it clears the answer on hiding, applies defaults on
 * re-showing, and drops answers whose option became invisible. Initialization subscribes to the
 * service event and disposal unsubscribes, so the two must stay paired.
 */
using BootstrapBlazor.Components;
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Models;
using Dorrinor.Core.Enums;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.FormSetLib.Components.ImageHotspot;
using Dorrinor.FormSetLib.Components.Model3DHotspot;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Components.Web;
using Dorrinor.Core.Services;
using MudBlazor;
using Microsoft.JSInterop;
using Microsoft.Extensions.Configuration;
using Dorrinor.Models;

namespace Dorrinor.FormSetLib.Components
{
    public partial class DorrinorFormQuestionSelect : Base, IAsyncDisposable
    {
        /// <summary>
        /// Source of stored values, question status and visible options. Most members return null,
        /// return false or skip the write when it is absent.
        /// </summary>
        [CascadingParameter(Name = "FormSetService")] [EditorRequired] public IFormsetService? FormSetService { get; set; }

        /// <summary>
        /// Passed to every service read and write so each sub-card keeps its own answer;
        /// ShouldRender treats a change here like a different question.
        /// </summary>
        [CascadingParameter(Name = "SubCardId")] [EditorRequired] public Guid? SubCardId { get; set; }

        [Inject] private ILogger<DorrinorFormQuestionSelect> _logger { get; set; }
        [Inject] private ILoggerFactory inj_loggerFactory { get; set; }
        [Inject] private IJSRuntime inj_jsRuntime { get; set; }
        [Inject] private ISnackbar inj_snackbar { get; set; }
        [Inject] private IDialogService inj_dialogService { get; set; }
        [Inject] private IStaticDataService inj_staticDataService { get; set; }
        [Inject] private IConfiguration inj_configuration { get; set; }
        [Inject] private IDbContextFactory<CubeDbContext> ContextFactory { get; set; }

        /// <summary>
        /// Local working copy of the selection; handlers mutate it first and then hand the service
        /// a new list built from it, so the service never receives this instance except in the
        /// hotspot handler.
        /// </summary>
        private List<string> _selectedSet = new();
        /// <summary>
        /// Snapshot taken in OnParametersSet and after each handled change; OnSelectedValuesChanged
        /// diffs _selectedSet against it to find only the newly added items.
        /// </summary>
        private List<string> _previousSelectedSet = new();

        [Parameter, EditorRequired] public form_question? Question { get; set; }

        /// <summary>
        /// One item per option with Text and Value both set to the option string, so handlers can
        /// read either; IsDisabled carries the exclusive-option rule at the time the list was
        /// built.
        /// </summary>
        private List<SelectedItem> BootblazorOptions { get; set; } = new();

        /// <summary>
        /// 是否显示全选按钮
        /// </summary>
        [Parameter] public bool ShowSelectAllButton { get; set; } = false;

        /// <summary>
        /// 设备类型
        /// </summary>
        [Parameter] public AdaptiveDeviceType AdaptiveDeviceType { get; set; }

        /// <summary>
        /// A cascaded value here wins outright, even false; only when no value cascades does the
        /// event status decide.
        /// </summary>
        [CascadingParameter(Name = "IsReadOnly")]
        private bool? IsReadOnlyOverride { get; set; }

        /// <summary>
        /// True when the cascaded override says so, or, without an override, when the patient
        /// event's status equals either of the two listed strings; handlers return early while it
        /// holds.
        /// </summary>
        private bool IsReadOnly =>
            IsReadOnlyOverride ?? (
                FormSetService?.PatientEvent?.event_status == "已审核" ||
                FormSetService?.PatientEvent?.event_status == "已归档"
            );

        /// <summary>
        /// 是否在表格中
        /// </summary>
        [Parameter] public bool IsInTable { get; set; } = false;

        /// <summary>
        /// 选项列表，考虑排序和子集
        /// </summary>
        private List<string> Options
        {
            get
            {
                // Recomputed on every access and queries the service once per option, so callers
                // inside loops pay that cost each time; a null subset yields an empty list.
                var sortedOptions = Question.select_sorted_option_subset?.ToList() ?? new List<string>();
                // 强制检查可见性 - 确保只有可见选项才能通过这个属性
                var visibleOptions = sortedOptions.Where(option => IsOptionVisible(option)).ToList();
                return visibleOptions;
            }
        }

        private string _style
        {
            get
            {
                // A null text_width falls back to 100, giving "width: 100%"; a width of 60 gives
                // "width: 60%".
                return @$"width: {Question.text_width.GetValueOrDefault(100)}%";
            }
        }

        /// <summary>
        /// 缓存图片热点数据，方便 Razor 快速判断对应的渲染分支
        /// </summary>
        private string? _cachedImageHotspotsSource;
        /// <summary>
        /// Stays null when the hotspot JSON is null, empty or fails to deserialize, which the
        /// markup can test to pick its branch.
        /// </summary>
        private List<UnifiedHotspot>? _cachedImageHotspots;

        /// <summary>
        /// Snapshots compared in ShouldRender; stored as copies so later edits to a list returned
        /// by the service cannot make old and new look equal.
        /// </summary>
        private List<string>? _previousValue;
        private bool? _previousVisibility;
        private Guid _previousQuestionId;
        private Guid? _previousSubCardId;
        private List<string>? _previousVisibleOptions;
        /// <summary>
        /// Bumped whenever the radio group must be rebuilt, such as after deselecting the checked
        /// radio or regenerating the options.
        /// </summary>
        private int _radioGroupKey;

        private bool _isAllSelected
        {
            get
            {
                // An empty selection is never "all selected", even when Options is empty and All
                // would return true.
                return _selectedSet.Count > 0 && Options.All(option => _selectedSet.Contains(option));
            }
        }

        private List<string>? DisplayValue
        {
            get
            {
                // Reads the stored answer fresh on each access; when the stored value already is a
                // List<string>, ConvertToStringList returns that same instance rather than a copy.
                var finalValue = FormSetService?.GetQuestionValue(Question, SubCardId);
                return ConvertToStringList(finalValue);
            }
        }

        private bool? QuestionDisplayStatus
        {
            get
            {
                // Null when the service is absent; ShouldRender watches this value for shown and
                // hidden transitions.
                return FormSetService?.TryGetQuestionStatus(Question, SubCardId);
            }
        }

        private bool HasValue
        {
            get
            {
                //获取值
                var selectedSet = _selectedSet;
                // Looks only at the local selection, not at the stored value.
                return selectedSet?.Any() ?? false;
            }
        }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            // Resets the diff baseline so a selection that arrives with new parameters is not
            // mistaken for user additions.
            _previousSelectedSet = new List<string>(_selectedSet);
        }

        protected override async Task OnParametersSetAsync()
        {
            await base.OnParametersSetAsync();
            // Runs on every parameter update, but the cache only reparses when the JSON string
            // itself changed.
            UpdateImageHotspotsCache();
        }

        protected override async Task OnPageInitializedAsync()
        {
            await base.OnPageInitializedAsync();

            _logger.LogInformation($"DorrinorFormQuestionSelect - {Question.display_name} - {Question.id} 初始化");

            // 订阅FormSetService的OnQuestionValueChangedInForm事件
            if (FormSetService != null)
            {
                // Paired with the unsubscribe in OnPageDisposedAsync; without it the service would
                // keep calling into a disposed component.
                FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
            }

            if (Question.display_component == null)
            {
                // Writes the default into the Question model itself, so later readers of
                // display_component see it too.
                Question.display_component = Question.select_is_multiple_choice ? "checkbox-row" : "radio-row";
            }

            // Seeds both the working set and the diff baseline from the stored answer; a null
            // stored value leaves them empty.
            var finalValue = FormSetService?.GetQuestionValue(Question, SubCardId);
            var selectedSet = ConvertToStringList(finalValue);
            if (selectedSet != null)
            {
                _selectedSet = new List<string>(selectedSet);
                _previousSelectedSet = new List<string>(selectedSet);
            }

            var existingValue = FormSetService?.GetQuestionValue(Question, SubCardId);
            // Defaults apply only when the stored value is null or an empty List<string>. A stored
            // empty string or another empty type does not qualify. The write is awaited before the
            // options are built, so the disable flags reflect the default.
            if (Question.select_default_option?.Any() == true &&
                (existingValue == null ||
                  (existingValue is List<string> list && list.Count == 0)))
            {
                _selectedSet = new List<string>(Question.select_default_option);
                var updateResult = await SetQuestionValueSafeAsync(Question.select_default_option, SubCardId);
                if (updateResult)
                {
                    _logger.LogInformation($"DorrinorFormQuestionSelect - {Question.display_name} - {Question.id} 设置默认值: {string.Join(", ", Question.select_default_option)}");
                }
            }

            var (nagetiveTerms, selectedNagetiveTerms, hasSelectedNagetiveTerm, hasSelections) = GetNagetiveTermsInfo();

            // Unlike RefreshOptions, this build does not filter by visibility; RefreshOptions
            // later replaces the list with visible options only.
            BootblazorOptions = Question.select_sorted_option_subset?.Select(option => new SelectedItem
            {
                Text = option,
                Value = option,
                IsDisabled = hasSelectedNagetiveTerm ? !selectedNagetiveTerms.Any(term => option == term) :
                            hasSelections ? nagetiveTerms.Any(term => option == term) : false
            }).ToList() ?? new List<SelectedItem>();
        }

        /// <summary>
        /// 表单级值变化事件处理
        /// </summary>
        private void HandleFormValueChanged()
        {
            // A null converted value leaves the local selection as it is; an equal value skips the
            // copy but still refreshes the options.
            var finalValue = FormSetService?.GetQuestionValue(Question, SubCardId);
            var convertedValue = ConvertToStringList(finalValue);

            // 只有当值真正发生变化时才更新UI
            if (convertedValue != null && !SequenceEqualAllowNull(_selectedSet, convertedValue))
            {
                _selectedSet = new List<string>(convertedValue);
            }

            // 始终需要刷新选项和UI状态
            RefreshOptions();
            // InvokeAsync moves StateHasChanged onto the component's dispatcher, since the event
            // may be raised from another component's handler; the returned task is not awaited.
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// 获取排他式选项信息
        /// </summary>
        private (List<string> nagetiveTerms, List<string> selectedNagetiveTerms, bool hasSelectedNagetiveTerm, bool hasSelections) GetNagetiveTermsInfo()
        {
            // Returns the configured exclusive options, those currently selected, and two flags. A
            // missing configuration gives an empty list, so both "selected" results come out empty
            // or false.
            var nagetiveTerms = Question.select_no_others_allowed ?? new List<string>();
            var selectedNagetiveTerms = nagetiveTerms.Where(term => _selectedSet.Any(s => s == term)).ToList();
            var hasSelectedNagetiveTerm = selectedNagetiveTerms.Count > 0;
            var hasSelections = _selectedSet.Count > 0;

            return (nagetiveTerms, selectedNagetiveTerms, hasSelectedNagetiveTerm, hasSelections);
        }

        /// <summary>
        /// 检查选项是否可见
        /// </summary>
        private bool IsOptionVisible(string option)
        {
            // A null result from the service means no visibility rule, so every option counts as
            // visible.
            var visibleOptions = FormSetService?.GetQuestionVisibleOptions(Question, SubCardId);
            if (visibleOptions == null) return true; // 如果没有可见性规则，则所有选项都可见

            return visibleOptions.Contains(option);
        }

        /// <summary>
        /// 检查选项是否被禁用
        /// </summary>
        private bool IsOptionDisabled(string option)
        {
            // Exclusive rule: with an exclusive option selected, every other option is disabled.
            // With only normal options selected, every exclusive option is disabled. With nothing
            // selected, nothing is disabled by this rule.
            var (nagetiveTerms, selectedNagetiveTerms, hasSelectedNagetiveTerm, hasSelections) = GetNagetiveTermsInfo();

            // 检查排他式选项禁用逻辑
            bool isExclusiveDisabled = false;
            if (hasSelectedNagetiveTerm)
            {
                // 如果有排他选项被选中，只有被选中的排他选项可用，其他选项禁用
                var isCurrentOptionSelected = selectedNagetiveTerms.Any(term => option == term);
                isExclusiveDisabled = !isCurrentOptionSelected;
            }
            else if (hasSelections)
            {
                // 如果有普通选项被选中，排他选项禁用
                var isCurrentOptionNagetive = nagetiveTerms.Any(term => option == term);
                isExclusiveDisabled = isCurrentOptionNagetive;
            }

            // 检查可见性禁用逻辑
            bool isVisibilityDisabled = false;
            // Invisible options are also reported as disabled, so ToggleSelectAll skips them even
            // if they reached its loop.
            var visibleOptions = FormSetService?.GetQuestionVisibleOptions(Question, SubCardId);
            if (visibleOptions != null)
            {
                isVisibilityDisabled = !visibleOptions.Contains(option);
            }

            return isExclusiveDisabled || isVisibilityDisabled;
        }

        /// <summary>
        /// 检查选项是否被选中
        /// </summary>
        private bool IsSelected(string option)
        {
            return _selectedSet.Contains(option);
        }

        /// <summary>
        /// 单个复选框状态改变时的处理方法
        /// </summary>
        private async Task OnCheckboxChanged(string option, bool isChecked)
        {
            // Checking an already selected option changes nothing locally but still writes the
            // current selection.
            if (isChecked)
            {
                if (!_selectedSet.Contains(option))
                {
                    _selectedSet.Add(option);
                    // 处理排他式选项的互斥逻辑
                    HandleExclusiveOptions(option);
                }
            }
            else
            {
                _selectedSet.Remove(option);
            }
            // A fresh list is passed so the service and _selectedSet never share one instance.
            var updateResult = await SetQuestionValueSafeAsync(new List<string>(_selectedSet), SubCardId);

            // 通知表单有值变化
            if (updateResult)
            {
                FormSetService?.NotifyQuestionValueChanged();
            }
        }

        /// <summary>
        /// 当选择值发生变化时
        /// </summary>
        private async Task OnSelectedValuesChanged()
        {
            // Reads the new selection from _selectedSet, which the bound control is expected to
            // have updated before this runs.
            if (IsReadOnly) return;

            // 检查是否有新增的选项需要处理排他逻辑
            if (Question.select_no_others_allowed?.Any() == true)
            {
                // With several new items, each is processed in order, so a later exclusive item
                // can remove earlier normal ones and the reverse.
                var newlyAdded = _selectedSet.Except(_previousSelectedSet).ToList();

                foreach (string newValue in newlyAdded)
                {
                    // 只在新增时处理排他逻辑，不要循环处理所有选中的选项
                    HandleExclusiveOptions(newValue);
                }
            }

            // The baseline is updated before the await, so a re-entrant call diffs against this
            // selection.
            _previousSelectedSet = new List<string>(_selectedSet);
            var updateResult = await SetQuestionValueSafeAsync(new List<string>(_selectedSet), SubCardId);

            // 通知表单有值变化
            if (updateResult)
            {
                FormSetService?.NotifyQuestionValueChanged();
            }

            RefreshOptions();
        }

        /// <summary>
        /// 单选下拉框清除事件
        /// </summary>
        private async Task OnSingleClearAsync()
        {
            // Clears both the local set and the stored answer to an empty list rather than null.
            if (IsReadOnly) return;
            _selectedSet.Clear();
            var updateResult = await SetQuestionValueSafeAsync(new List<string>(), SubCardId);

            // 通知表单有值变化
            if (updateResult)
            {
                FormSetService?.NotifyQuestionValueChanged();
            }
            RefreshOptions();
        }

        /// <summary>
        /// 单选下拉框值发生变化时的处理方法
        /// </summary>
        private async Task OnSingleValueChanged(SelectedItem? value)
        {
            if (IsReadOnly) return;
            if (value != null)
            {
                // Text is used as the value; both hold the same option string because every
                // SelectedItem is built that way.
                _selectedSet = new List<string> { value.Text };
                var updateResult = await SetQuestionValueSafeAsync(new List<string> { value.Text }, SubCardId);

                // 通知表单有值变化
                if (updateResult)
                {
                    FormSetService?.NotifyQuestionValueChanged();
                }
                RefreshOptions();
            }
            else
            {
                // 如果值为空，清除选项
                _selectedSet.Clear();
                var updateResult = await SetQuestionValueSafeAsync(new List<string>(), SubCardId);

                // 通知表单有值变化
                if (updateResult)
                {
                    FormSetService?.NotifyQuestionValueChanged();
                }
                RefreshOptions();
            }
        }

        /// <summary>
        /// 单选按钮组的值改变时的处理方法
        /// </summary>
        private async Task OnValueChanged(string newValue)
        {
            if (IsReadOnly) return;
            // 检查是否点击了已经选中的选项
            if (DisplayValue?.FirstOrDefault() == newValue)
            {
                // 取消选择
                _selectedSet.Clear();
                DisplayValue?.Clear();
                var updateResult = await SetQuestionValueSafeAsync(new List<string>(), SubCardId);

                // 通知表单有值变化
                if (updateResult)
                {
                    FormSetService?.NotifyQuestionValueChanged();
                }
            }
            else
            {
                // 选择新选项
                _selectedSet = new List<string> { newValue };
                var updateResult = await SetQuestionValueSafeAsync(new List<string> { newValue }, SubCardId);

                // 通知表单有值变化
                if (updateResult)
                {
                    FormSetService?.NotifyQuestionValueChanged();
                }
            }
        }

        /// <summary>
        /// 单选按钮按下时的处理方法
        /// </summary>
        private async Task HandleRadioMouseDown(string option, MouseEventArgs e)
        {
            if (IsReadOnly) return;

            // 让当前控件失焦，避免遮挡住表格的按键交互
            try
            {
                // Blurring first lets the table's keyboard handling regain focus. Disconnects are
                // ignored silently and other JS errors are only logged, but any other exception
                // still propagates and stops the selection change.
                var dorrinor_formhelpers = await GetDorrinorFormHelpersModuleAsync();
                await dorrinor_formhelpers.InvokeVoidAsync("blurActiveElement");
            }
            catch (JSDisconnectedException)
            {
                // 断线时静默
            }
            // 应该只要方法执行了就行，不能因为方法内部的异常卡住
            catch (JSException jsEx)
            {
                // 记录 JS 调用异常，但不向 UI 抛出以免中断后续逻辑
                _logger.LogWarning(jsEx, "移除焦点时发生 JS 异常，已忽略以继续执行");
            }

            // Compared against the stored value, not _selectedSet, so the toggle follows what the
            // service holds.
            var currentValue = DisplayValue?.FirstOrDefault();

            if (currentValue == option)
            {
                // 如果点击的是当前已选中的值，则取消选择
                _selectedSet.Clear();
                DisplayValue?.Clear();
                _radioGroupKey++; // 强制重新创建RadioGroup
                var updateResult = await SetQuestionValueSafeAsync(new List<string>(), SubCardId);

                // 通知表单有值变化
                if (updateResult)
                {
                    FormSetService?.NotifyQuestionValueChanged();
                }
            }
            else
            {
                // 正常选择新选项
                _selectedSet = new List<string> { option };
                var updateResult = await SetQuestionValueSafeAsync(new List<string> { option }, SubCardId);

                // 通知表单有值变化
                if (updateResult)
                {
                    FormSetService?.NotifyQuestionValueChanged();
                }
            }
        }

        /// <summary>
        /// 切换选项的选择状态
        /// </summary>
        private async Task ToggleOption(string option)
        {
            if (IsReadOnly) return;
            // Removal does not re-run the exclusive rule, because removing an option cannot create
            // a conflict.
            if (_selectedSet.Contains(option))
            {
                _selectedSet.Remove(option);
            }
            else
            {
                _selectedSet.Add(option);
                // 处理排他式选项的互斥逻辑
                HandleExclusiveOptions(option);
            }
            var updateResult = await SetQuestionValueSafeAsync(new List<string>(_selectedSet), SubCardId);

            // 通知表单有值变化
            if (updateResult)
            {
                FormSetService?.NotifyQuestionValueChanged();
            }
        }

        /// <summary>
        /// 解析图片热点配置
        /// </summary>
        private List<UnifiedHotspot>? ParseImageHotspots(string? hotspotsJson)
        {
            // Returns null when deserialization yields no configuration.
            var config = UnifiedHotspotHelper.Deserialize(hotspotsJson, _logger);
            return config?.Hotspots;
        }

        /// <summary>
        /// 更新热点缓存（避免在每次渲染时反序列化）
        /// </summary>
        private void UpdateImageHotspotsCache()
        {
            // Plain string equality. Before the first call both sides may be null, so a question
            // without hotspot JSON returns here and keeps the cache empty.
            if (_cachedImageHotspotsSource == Question.image_hotspots)
            {
                return;
            }

            _cachedImageHotspotsSource = Question.image_hotspots;
            _cachedImageHotspots = ParseImageHotspots(_cachedImageHotspotsSource);
        }

        /// <summary>
        /// 图片热点选择变化事件处理
        /// </summary>
        private async Task OnImageHotspotSelectionChanged(List<string> newSelection)
        {
            if (IsReadOnly) return;

            // Takes the control's list as the whole new selection. The last element is treated as
            // the item just added when applying the exclusive rule, so an exclusive item at the
            // end drops all normal ones.
            _selectedSet = new List<string>(newSelection);

            // 🔥 处理排他选项逻辑（与其他组件保持一致）
            if (newSelection.Count > 0 && Question.select_no_others_allowed?.Any() == true)
            {
                // 处理排他选项逻辑：如果新增了排他选项，清除所有非排他选项
                HandleExclusiveOptions(newSelection.Last());
            }

            // The working set itself is passed here, not a copy.
            var updateResult = await SetQuestionValueSafeAsync(_selectedSet, SubCardId);
            if (updateResult)
            {
                FormSetService?.NotifyQuestionValueChanged();
            }
        }

        /// <summary>
        /// 全选/取消全选切换
        /// </summary>
        private async Task ToggleSelectAll()
        {
            if (IsReadOnly) return;
            // When everything is already selected, this clears the selection.
            if (_isAllSelected)
            {
                // 取消全选
                _selectedSet.Clear();
            }
            else
            {
                // 全选
                _selectedSet.Clear();
                // The disabled check reads _selectedSet as it grows, so option order decides the
                // result. With options [None, A, B] and None exclusive, None is added first and
                // then A and B count as disabled, giving [None]. With [A, None, B], A is added,
                // None is then disabled, and B is added, giving [A, B].
                foreach (var option in Options)
                {
                    if (!IsOptionDisabled(option))
                    {
                        _selectedSet.Add(option);
                    }
                }
            }
            var updateResult = await SetQuestionValueSafeAsync(new List<string>(_selectedSet), SubCardId);

            // 通知表单有值变化
            if (updateResult)
            {
                FormSetService?.NotifyQuestionValueChanged();
            }
        }

        /// <summary>
        /// 处理排他式选项的互斥逻辑
        /// </summary>
        private void HandleExclusiveOptions(string changedOption)
        {
            // Null or empty input is ignored.
            if (string.IsNullOrEmpty(changedOption))
                return;

            // 获取排他式选项配置
            var nagetiveTerms = Question.select_no_others_allowed ?? new List<string>();
            // Without exclusive options configured, the selection is left untouched.
            if (!nagetiveTerms.Any()) return;

            // 检查改变的选项是否为排他式选项
            var isChangedOptionNagetive = nagetiveTerms.Any(term => changedOption == term);

            // Example with None as the exclusive option: adding None to [A, B] leaves [None], and
            // adding A to [None] leaves [A]. The changed option itself always survives.
            if (isChangedOptionNagetive)
            {
                // 如果选中了排他式选项，清除所有非排他式选项
                var normalSelectedOptions = _selectedSet.Where(item => !nagetiveTerms.Any(term => item == term))
                                                        .ToList();
                foreach (var item in normalSelectedOptions)
                {
                    _selectedSet.Remove(item);
                }
            }
            else
            {
                // 如果选中了普通选项，清除所有排他式选项
                var nagetiveTermsSelected = _selectedSet.Where(item => nagetiveTerms.Any(term => item == term))
                                                        .ToList();
                foreach (var item in nagetiveTermsSelected)
                {
                    _selectedSet.Remove(item);
                }
            }
        }

        /// <summary>
        /// 刷新选项列表，包括禁用状态
        /// </summary>
        private void RefreshOptions()
        {
            // Nothing to refresh before the list exists, though the initializer always assigns
            // one.
            if (BootblazorOptions == null)
            {
                return;
            }

            // 强制重新计算可见性和选项状态
            var (nagetiveTerms, selectedNagetiveTerms, hasSelectedNagetiveTerm, hasSelections) = GetNagetiveTermsInfo();

            // 立即重新生成显示的选项，确保不可见选项被过滤
            var currentOptions = Question.select_sorted_option_subset?.Where(option => IsOptionVisible(option)).ToList() ?? new List<string>();

            BootblazorOptions = currentOptions.Select(option => new SelectedItem
            {
                Text = option,
                Value = option,
                IsDisabled = hasSelectedNagetiveTerm ? !selectedNagetiveTerms.Any(term => option == term) :
                            hasSelections ? nagetiveTerms.Any(term => option == term) : false
            }).ToList();

            // The key is bumped on every refresh, so the radio group is rebuilt even when the
            // options are unchanged.
            _radioGroupKey++; // 强制重新创建RadioGroup

            // 添加详细的调试日志
            _logger.LogDebug($"RefreshOptions: {Question.display_name} - 可见选项: [{string.Join(",", currentOptions)}], 当前选中: [{string.Join(",", _selectedSet)}]");
        }

        /// <summary>
        /// Besides deciding whether to render, this method schedules side effects through
        /// InvokeAsync; they run after the current render decision and their tasks are not awaited.
        /// </summary>
        protected override bool ShouldRender()
        {
            // 只在必要时重新渲染
            var currentValue = DisplayValue;
            var currentVisibility = QuestionDisplayStatus;
            var currentQuestionId = Question.id;
            var currentSubCardId = SubCardId;

            // 检查选项可见性是否变化
            var currentVisibleOptions = FormSetService?.GetQuestionVisibleOptions(Question, SubCardId);

            // 如果问题ID或SubCardId变了，说明这是不同的组件实例，必须重新渲染
            if (currentQuestionId != _previousQuestionId || currentSubCardId != _previousSubCardId)
            {
                _previousQuestionId = currentQuestionId;
                _previousSubCardId = currentSubCardId;
                _previousValue = currentValue == null ? null : new List<string>(currentValue);
                _previousVisibility = currentVisibility;
                _previousVisibleOptions = currentVisibleOptions == null ? null : new List<string>(currentVisibleOptions);
                return true;
            }

            // Order-sensitive comparison, so the same items in a different order count as a
            // change.
            var valueChanged = !SequenceEqualAllowNull(_previousValue, currentValue);
            var visibilityChanged = _previousVisibility != currentVisibility;

            // 始终检查选项可见性变化，包括无初始可见性限制的情况
            bool optionsVisibilityChanged = !SequenceEqualAllowNull(_previousVisibleOptions, currentVisibleOptions);

            // Only a shown-to-hidden move clears the answer; a move from an unknown status (null)
            // does not.
            if (visibilityChanged && _previousVisibility == true && currentVisibility == false)
            {
                // 变为不可见，检查当前选值是否需要清理
                if (currentValue?.Count > 0)
                {
                    _selectedSet.Clear();
                    _ = InvokeAsync(async () =>
                    {
                        var updateResult = await SetQuestionValueSafeAsync(new List<string>(), SubCardId);

                        // 通知表单有值变化
                        if (updateResult)
                        {
                            FormSetService?.NotifyQuestionValueChanged();
                        }
                        RefreshOptions();
                    });
                }
            }

            // 检查从不可见变为可见的情况，需要设置默认值
            if (visibilityChanged && _previousVisibility == false && currentVisibility == true)
            {
                _ = InvokeAsync(async () => await SetDefaultValueIfNeeded());
            }

            // All three snapshots are refreshed together, so each change triggers its follow-up
            // work once.
            if (valueChanged || visibilityChanged || optionsVisibilityChanged)
            {
                _previousValue = currentValue == null ? null : new List<string>(currentValue);
                _previousVisibility = currentVisibility;
                _previousVisibleOptions = currentVisibleOptions == null ? null : new List<string>(currentVisibleOptions);

                // 如果选项可见性变化，需要强制刷新选项列表和选中值
                if (optionsVisibilityChanged)
                {
                    _logger.LogDebug($"选项可见性发生变化: {Question.display_name} - 新的可见选项: [{(currentVisibleOptions == null ? "全部可见" : string.Join(",", currentVisibleOptions))}]");

                    // 在下一次渲染周期刷新选项并过滤无效选中值
                    _ = InvokeAsync(async () =>
                    {
                        // A null visible list means every option in the sorted subset is allowed.
                        var currentVisibleOptionsList = currentVisibleOptions ?? Question.select_sorted_option_subset?.ToList() ?? new List<string>();

                        // 检查当前选中的值中是否有不在可见选项中的项目
                        var currentSelectedValues = currentValue ?? new List<string>();
                        // Example: with stored [A, C] and visible [A, B], this keeps [A], removes
                        // [C], and writes [A]. If nothing is removed, nothing is written, but the
                        // options are still refreshed.
                        var validAnswers = currentSelectedValues.Where(answer => currentVisibleOptionsList.Contains(answer)).ToList();
                        var removedAnswers = currentSelectedValues.Where(answer => !currentVisibleOptionsList.Contains(answer)).ToList();

                        // 如果有无效答案被移除，更新数据源
                        if (removedAnswers.Any())
                        {
                            _logger.LogDebug($"清理选项可见性变化导致的无效答案: {Question.display_name} - 无效答案: [{string.Join(",", removedAnswers)}], 保留答案: [{string.Join(",", validAnswers)}]");

                            // 更新选中值
                            _selectedSet = new List<string>(validAnswers);

                            // 保存更新后的值到数据源
                            var updateResult = await SetQuestionValueSafeAsync(validAnswers, SubCardId);
                            if (updateResult)
                            {
                                // 通知表单有值变化
                                FormSetService?.NotifyQuestionValueChanged();
                                _logger.LogInformation($"选项可见性变化后答案已更新: {Question.display_name} - 最终答案: [{string.Join(",", validAnswers)}]");
                            }
                        }

                        // 最后刷新UI显示
                        RefreshOptions();
                        StateHasChanged();
                    });
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// 比较两个字符串列表是否相等（考虑null）
        /// </summary>
        private bool SequenceEqualAllowNull(List<string>? list1, List<string>? list2)
        {
            // Two nulls count as equal, and one null against a list, even an empty list, counts as
            // different.
            if (list1 == null && list2 == null) return true;
            if (list1 == null || list2 == null) return false;
            return list1.SequenceEqual(list2);
        }

        /// <summary>
        /// 根据需要设置默认值（用于问题重新显示时）
        /// </summary>
        private async Task SetDefaultValueIfNeeded()
        {
            // Without configured defaults there is nothing to restore.
            if (Question.select_default_option?.Any() != true)
            {
                return;
            }

            var existingValue = FormSetService?.GetQuestionValue(Question, SubCardId);
            // 检查是否需要设置默认值
            if (existingValue == null ||
                (existingValue is List<string> list && list.Count == 0))
            {
                _selectedSet = new List<string>(Question.select_default_option);
                var updateResult = await SetQuestionValueSafeAsync(Question.select_default_option, SubCardId);
                if (updateResult)
                {
                    FormSetService?.NotifyQuestionValueChanged();
                    _logger.LogInformation($"DorrinorFormQuestionSelect - {Question.display_name} - {Question.id} 重新显示时设置默认值: {string.Join(", ", Question.select_default_option)}");
                }

                // 刷新选项UI
                RefreshOptions();
            }
        }
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            await base.OnAfterRenderAsync(firstRender);
        }

        /// <summary>
        /// 组件销毁时清理资源
        /// </summary>
        protected override async Task OnPageDisposedAsync()
        {
            await base.OnPageDisposedAsync();

            // 清理资源
            _logger.LogInformation($"DorrinorFormQuestionSelect - {Question.display_name} - {Question.id} 销毁");
            if (FormSetService != null)
            {
                // Must mirror the subscription made during initialization.
                FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
            }
        }

        /// <summary>
        /// 将对象安全转换为字符串列表
        /// </summary>
        private List<string>? ConvertToStringList(object? value)
        {
            // Null stays null, which callers read as "no value" rather than "empty".
            if (value == null) return null;

            // 直接是 List<string> 类型
            if (value is List<string> stringList)
                return stringList;

            // 是其他集合类型
            if (value is IEnumerable<string> enumerable && !(value is string))
                return enumerable.ToList();

            // 是单个字符串
            if (value is string strValue)
            {
                // 如果是空字符串，返回空列表
                if (string.IsNullOrEmpty(strValue))
                    return new List<string>();

                // 如果包含逗号，可能是未转换的列表字符串，尝试解析
                if (strValue.Contains(','))
                    return strValue.Split(',', StringSplitOptions.RemoveEmptyEntries)
                                   .Select(s => s.Trim())
                                   .Where(s => !string.IsNullOrEmpty(s))
                                   .ToList();

                // 单个字符串值
                return new List<string> { strValue };
            }

            // 其他类型，尝试转为字符串
            var valueToString = value.ToString();
            if (string.IsNullOrEmpty(valueToString))
                return new List<string>();

            return new List<string> { valueToString };
        }

        /// <summary>
        /// 安全地设置题目答案，处理异常情况
        /// </summary>
        /// <param name="value">要设置的值</param>
        /// <param name="subCardId">子卡片ID</param>
        /// <param name="triggerRules">是否触发规则</param>
        /// <returns>设置是否成功</returns>
        private async Task<bool> SetQuestionValueSafeAsync(object? value, Guid? subCardId = default, bool triggerRules = true)
        {
            // Without a service nothing is written, and callers skip the notification.
            if (FormSetService == null)
                return false;

            try
            {
                // A null sub-card argument falls back to the component's own SubCardId; every call
                // in this class leaves triggerRules at true.
                await FormSetService.SetQuestionValue(Question, value, subCardId ?? SubCardId, triggerRules);
                return true;
            }
            catch (InvalidOperationException ex)
            {
                _logger.LogError(ex, $"DorrinorFormQuestionSelect - {Question.display_name} - {Question.id} 设置题目答案失败：数据记录未找到");

                // 在UI上显示错误提示
                inj_snackbar.Add("数据记录未找到，请刷新页面后重试", Severity.Error);

                return false;
            }
        }

    }
}
