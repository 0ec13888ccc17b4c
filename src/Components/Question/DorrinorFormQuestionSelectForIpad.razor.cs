/*
 * Renders a single- or multiple-choice question as checkboxes, radios, a dropdown, a button group,
 * or an image or 3D hotspot viewer, picked by Question.display_component and
 * select_is_multiple_choice. The answer itself lives in the cascaded IFormsetService, and
 * _selectedSet is a local mirror of it. Every user handler edits that mirror, applies the
 * exclusive-option rules, saves through SetQuestionValueSafeAsync and then raises
 * NotifyQuestionValueChanged. Changes made elsewhere in the form arrive through
 * OnQuestionValueChangedInForm, which is subscribed at page init and removed at page dispose.
 * ShouldRender compares snapshots of the value, visibility, visible options, hotspot config and
 * tip config, and it also removes answers that linkage has hidden and re-applies defaults when the
 * question reappears.
 */
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Components.Tip;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.FormSetLib.Slot.FormEngine;
using Dorrinor.FormSetLib.Slot.Visualization;
using Dorrinor.HtmlEditor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Dorrinor.FormSetLib.Components.Question;

/// <summary>
/// iPad 专用选择题组件 - 使用 MudBlazor 组件替代 AntDesign
/// </summary>
public class DorrinorFormQuestionSelectForIpad : Base.Base, IAsyncDisposable
{
      /// <summary>
      /// The hotspot JSON text that UpdateImageHotspotsCache last parsed. It is compared by string
      /// value, so parsing runs again only when the config text changes.
      /// </summary>
      private string? _cachedImageHotspotsSource;
      /// <summary>
      /// Hotspots parsed from the cached JSON. This is null when there is no JSON or when
      /// UnifiedHotspotHelper yields no config; it is handed unchanged to every hotspot viewer.
      /// </summary>
      private List<Dorrinor.Core.Models.UnifiedHotspot>? _cachedImageHotspots;
      /// <summary>
      /// Positive integer image_width read from the same JSON. It stays null when the field is
      /// missing, zero, negative, fractional or non-numeric, or when the JSON cannot be parsed.
      /// </summary>
      private int? _cachedImageHotspotWidth;
      /// <summary>
      /// Positive integer image_height, taken by the same rules as the width.
      /// </summary>
      private int? _cachedImageHotspotHeight;
      /// <summary>
      /// The select_reserved6 text that _optionTips was built from. LoadOptionTips compares against
      /// it ordinally and skips reparsing when it is equal.
      /// </summary>
      private string? _loadedOptionTipConfig;

    /// <summary>
    /// 选项下拉快捷搜索时间间隔
    /// 当用户在下拉菜单中输入字符时，搜索匹配的间隔时间
    /// 设置为1秒
    /// </summary>
    private static readonly TimeSpan DropdownQuickSearchInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// 全选按钮图标（未全选时显示）
    /// </summary>
    private const string SelectAllIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.11 0 2-.9 2-2V5c0-1.1-.89-2-2-2zm-9 14l-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";

    /// <summary>
    /// 取消全选按钮图标（已全选时显示）
    /// </summary>
    private const string UnselectAllIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 5v14H5V5h14m0-2H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2z\"/>";

    // 当前选中值
    private List<string> _selectedSet = new List<string>();
    // 选项提示
    private Dictionary<string, string> _optionTips = new Dictionary<string, string>();
    // 上一次的选中值（用于计算新增选项）
    private List<string> _previousSelectedSet = new List<string>();

    // 缓存属性用于优化ShouldRender性能
    private List<string>? _previousValue;
    /// <summary>
    /// Snapshot of QuestionDisplayStatus from the last render ShouldRender allowed. A change from
    /// false to true triggers SetDefaultValueIfNeeded.
    /// </summary>
    private bool? _previousVisibility;
    /// <summary>
    /// Starts as Guid.Empty, so the first ShouldRender call takes the id-changed branch and seeds
    /// every snapshot, unless the question id is itself empty.
    /// </summary>
    private Guid _previousQuestionId;
    private Guid? _previousSubCardId;
    private List<string>? _previousVisibleOptions;
    private string? _previousImageHotspotUrl;
    private string? _previousImageHotspotsSource;
    private string? _previousOptionTipConfig;
    /// <summary>
    /// Set by HandleFormValueChanged and by a refused save. The next ShouldRender call consumes it,
    /// re-snapshots everything and returns true once.
    /// </summary>
    private bool _forceRenderOnce;
    private int _radioGroupKey;
    /// <summary>
    /// Null until the first ShouldRender call, so that first call always counts as a disabled-state
    /// change.
    /// </summary>
    private bool? _previousDisabled;

    #region 注入服务

    /// <summary>
    /// Used for lifecycle and debug traces, and passed to the tip and hotspot parsers so they can
    /// log their parse problems.
    /// </summary>
    [Inject]
    private ILogger<DorrinorFormQuestionSelectForIpad> _logger { get; set; } = null!;

    [Inject]
    private ILoggerFactory LoggerFactory { get; set; } = null!;

    [Inject]
    private IJSRuntime JsRuntime { get; set; } = null!;

    [Inject]
    private ISnackbar Snackbar { get; set; } = null!;

    [Inject]
    private IDialogService DialogService { get; set; } = null!;

    [Inject]
    private IStaticDataService StaticDataService { get; set; } = null!;

    [Inject]
    private IConfiguration Configuration { get; set; } = null!;

    [Inject]
    private IDbContextFactory<Dorrinor.Models.CubeDbContext> ContextFactory { get; set; } = null!;

    #endregion

    #region 级联参数

    /// <summary>
    /// 表单集服务（级联参数）
    /// </summary>
    [CascadingParameter(Name = "FormSetService")]
    [EditorRequired]
    public IFormsetService? FormSetService { get; set; }

    /// <summary>
    /// 子卡ID（级联参数）
    /// </summary>
    [CascadingParameter(Name = "SubCardId")]
    [EditorRequired]
    public Guid? SubCardId { get; set; }

    /// <summary>
    /// 选项跨组去重上下文（级联参数）
    /// </summary>
    [CascadingParameter(Name = "OptionDedupContext")]
    public OptionDedupContext? OptionDedupContext { get; set; }

    #endregion

    #region 组件参数

    /// <summary>
    /// 问题数据
    /// </summary>
    [Parameter]
    [EditorRequired]
    public Dorrinor.Models.form_question Question { get; set; } = null!;

    /// <summary>
    /// 是否显示全选按钮
    /// </summary>
    [Parameter]
    public bool ShowSelectAllButton { get; set; }

    /// <summary>
    /// 设备类型
    /// </summary>
    [Parameter]
    public AdaptiveDeviceType AdaptiveDeviceType { get; set; }

    /// <summary>
    /// 是否处于表格中
    /// </summary>
    [Parameter]
    public bool IsInTable { get; set; }

    #endregion


    #region 计算属性

    /// <summary>
    /// 获取有效选项列表（过滤空值）
    /// 优先使用FormSetService的可见选项，回退到问题本身的选项
    /// </summary>
    private List<string> Options
    {
        // Evaluated again on every access. Render loops, select-all and the hotspot disabled list
        // each query the service afresh, so they all see the current linkage result.
        get
        {
            // 优先使用FormSetService的可见选项（已考虑联动规则）
            var possibleValues = FormSetService?.GetQuestionVisibleOptions(Question, SubCardId);
            // A non-null but empty list is still used, so the question then shows no options at
            // all; the fallback below applies only when the service returns null or is absent.
            if (possibleValues != null)
            {
                return possibleValues
                    .Where(option => !string.IsNullOrWhiteSpace(option))
                    .ToList();
            }

            // The fallback list is copied as is, without the blank-entry filter applied to service
            // results.
            var options = Question.select_sorted_option_subset?.ToList()
                ?? new List<string>();

            return options;
        }
    }

    /// <summary>
    /// 是否只读（来自级联参数，优先级最高）
    /// </summary>
    [CascadingParameter(Name = "IsReadOnly")]
    private bool? IsReadOnlyOverride { get; set; }

    /// <summary>
    /// 是否只读（状态为已审核或已归档时自动为只读）
    /// </summary>
    private bool IsReadOnly
    {
        // A non-null cascaded value wins even when it is false, which can make an archived event
        // editable. Without an override, read-only follows the event status compared against the
        // two status strings.
        get
        {
            // 级联参数优先（非null时覆盖自动判断）
            if (IsReadOnlyOverride != null)
                return IsReadOnlyOverride.Value;

            // 根据事件状态自动判断：已审核、已归档时为只读
            return FormSetService?.PatientEvent?.event_status == "已审核"
                || FormSetService?.PatientEvent?.event_status == "已归档";
        }
    }

    /// <summary>
    /// 样式（根据text_width动态计算）
    /// </summary>
    private string _style => $"width: {Question.text_width ?? 100}%";

    /// <summary>
    /// A runtime value from the service overrides the question's stored URL. A blank runtime value,
    /// e.g. "  ", normalizes to null, so the stored value is used instead.
    /// </summary>
    private string? CurrentImageHotspotUrl =>
        NormalizeRuntimeConfigValue(GetRuntimeQuestionConfigValue("image_hotspot_url"))
        ?? Question.image_hotspot_url;

    /// <summary>
    /// Same precedence as the URL: runtime hotspot JSON first, then Question.image_hotspots.
    /// </summary>
    private string? CurrentImageHotspotsJson =>
        NormalizeRuntimeConfigValue(GetRuntimeQuestionConfigValue("image_hotspots"))
        ?? Question.image_hotspots;

    /// <summary>
    /// Runs IsOptionDisabled for every current option. The hotspot viewers use the resulting list
    /// to grey out hotspots under the same exclusivity and dedup rules as the other layouts.
    /// </summary>
    private List<string> DisabledImageHotspotOptions =>
        Options.Where(IsOptionDisabled).ToList();

    /// <summary>
    /// 是否已全选（用于切换按钮文本）
    /// </summary>
    private bool _isAllSelected => _selectedSet.Count > 0 &&
        Options.All(option => _selectedSet.Contains(option));

    /// <summary>
    /// 当前显示值
    /// </summary>
    private List<string>? DisplayValue => ConvertToStringList(FormSetService?.GetQuestionValue(Question, SubCardId));

    /// <summary>
    /// 获取当前问题的状态
    /// </summary>
    private bool? QuestionDisplayStatus => FormSetService?.TryGetQuestionStatus(Question, SubCardId);

    #endregion

    #region 渲染

    /// <summary>
    /// Sequence numbers are fixed literals per call site so the renderer can match frames between
    /// renders. The choice-specific content sits inside region 23 so each helper can start its own
    /// numbering at 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // 项目用户类型的问题交由专用组件渲染
        if (ProjectUserOptions.GetRole(Question) != null)
        {
            // Questions that ProjectUserOptions assigns a role are handed to
            // DorrinorFormQuestionProjectUser with the question, sub-card and read-only flag. None
            // of the select UI below is built for them.
            builder.OpenComponent<DorrinorFormQuestionProjectUser>(0);
            builder.AddComponentParameter(1, "Question", Question);
            builder.AddComponentParameter(2, "SubCardId", SubCardId);
            builder.AddComponentParameter(3, "IsReadOnly", IsReadOnly);
            builder.CloseComponent();
            return;
        }

        // 问题被隐藏时不渲染
        if (QuestionDisplayStatus == false)
        {
            // Only an explicit false hides the question. A null status, such as when no service is
            // cascaded, still renders.
            return;
        }

        builder.OpenElement(4, "div");
        // Integer division of the 12-column grid by the ratio: a ratio of 2 gives col-6, 3 gives
        // col-4, and 5 gives col-2. Table cells get no column class.
        builder.AddAttribute(5, "class", IsInTable ? "" : $"col-{12 / Question.placeholder_width_ratio}");
        // Outside tables, a non-zero offset becomes left padding; for example, offset 20 appends "
        // padding-left:20px;" to the base style.
        var offsetStyle = IsInTable || Question.offset.GetValueOrDefault() == 0
            ? ""
            : $" padding-left:{Question.offset}px;";
        builder.AddAttribute(6, "style", "padding: 6px 8px;margin-bottom:1.1rem;" + offsetStyle);

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "style", "width: 100%;");

        // Inside a table no title is rendered. Otherwise a required question gets a red asterisk,
        // and when IsCurrentUserAdmin holds the question id follows the display name.
        if (!IsInTable)
        {
            builder.OpenComponent<MudText>(9);
            builder.AddAttribute(10, "ChildContent", (RenderFragment)(titleBuilder =>
            {
                if (Question.is_required)
                {
                    titleBuilder.AddMarkupContent(0, "<span style=\"color:red\">* </span>");
                }
                titleBuilder.AddContent(1, Question.display_name);
                if (IsCurrentUserAdmin)
                {
                    titleBuilder.OpenElement(2, "span");
                    titleBuilder.AddContent(3, " - ");
                    titleBuilder.AddContent(4, Question.id);
                    titleBuilder.CloseElement();
                }
            }));
            builder.CloseComponent();
        }

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "question-content");

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "style", "margin-top: 0.4rem;width:100%;");

        // The label renders either as a tip label or as raw HTML through MudHtmlViewer, depending
        // on is_tip_label.
        if (Question.is_show_label)
        {
            if (Question.is_tip_label)
            {
                builder.OpenComponent<DorrinorQuestionTipLabel>(15);
                builder.AddComponentParameter(16, "LabelText", Question.label_text);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<MudHtmlViewer>(17);
                builder.AddComponentParameter(18, "Html", Question.label_text);
                builder.CloseComponent();
            }
        }

        builder.OpenElement(19, "div");

        if (!string.IsNullOrEmpty(Question.prefix_text))
        {
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "mr-2");
            builder.AddContent(22, Question.prefix_text);
            builder.CloseElement();
        }

        // The region isolates the sequence numbers of the multi and single builders, which reuse
        // overlapping numbers starting from 0.
        builder.OpenRegion(23);
        if (Question.select_is_multiple_choice)
        {
            BuildMultipleChoiceContent(builder);
        }
        else
        {
            BuildSingleChoiceContent(builder);
        }
        builder.CloseRegion();

        if (!string.IsNullOrEmpty(Question.suffix_text))
        {
            builder.OpenElement(24, "span");
            builder.AddAttribute(25, "class", "ml-2");
            builder.AddContent(26, Question.suffix_text);
            builder.CloseElement();
        }

        // These five closes pair with the opens at sequences 19, 13, 11, 7 and 4, in reverse
        // order; changing the nesting above means adjusting this count.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// 渲染多选模式内容
    /// </summary>
    private void BuildMultipleChoiceContent(RenderTreeBuilder builder)
    {
        // A display_component value that matches no case renders no input at all, leaving only the
        // title, label, prefix and suffix.
        switch (Question.display_component)
        {
            // Select-all button above, then checkboxes wrapping horizontally. Every checkbox
            // reuses sequence 5 inside its own region, so the frames match by position within the
            // loop.
            case "checkbox-row":
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "d-flex flex-column");
                BuildSelectAllButton(builder, 2);
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "d-flex flex-row flex-wrap");
                foreach (var option in Options)
                {
                    BuildOptionCheckbox(builder, 5, option);
                }
                builder.CloseElement();
                builder.CloseElement();
                break;

            // Same as checkbox-row but stacked vertically with a gap, and the select-all button
            // sits inside the same column container.
            case "checkbox-column":
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "d-flex flex-column gap-2");
                BuildSelectAllButton(builder, 8);
                foreach (var option in Options)
                {
                    BuildOptionCheckbox(builder, 9, option);
                }
                builder.CloseElement();
                break;

            case "dropdownlist":
                builder.OpenComponent<MudSelect<string>>(10);
                builder.AddComponentParameter(11, "MultiSelection", true);
                // The current _selectedSet list is passed as is. The change handler assigns a new
                // list rather than editing this one in place.
                builder.AddComponentParameter(12, "SelectedValues", _selectedSet);
                builder.AddComponentParameter(13, "SelectedValuesChanged", EventCallback.Factory.Create<IEnumerable<string>>(this, OnMudSelectedValuesChanged));
                builder.AddComponentParameter(14, "Disabled", IsReadOnly);
                builder.AddComponentParameter(15, "Dense", true);
                builder.AddComponentParameter(16, "QuickSearchInterval", DropdownQuickSearchInterval);
                // Closed-state text joins the chosen values with ", ", e.g. ["A","B"] shows "A,
                // B".
                builder.AddComponentParameter(17, "MultiSelectionTextFunc", new Func<List<string>, string>(selected => string.Join(", ", selected)));
                builder.AddComponentParameter(18, "AnchorOrigin", Origin.BottomLeft);
                builder.AddComponentParameter(19, "TransformOrigin", Origin.TopLeft);
                builder.AddComponentParameter(20, "Variant", Variant.Outlined);
                builder.AddComponentParameter(21, "Margin", Margin.Dense);
                builder.AddAttribute(22, "ChildContent", (RenderFragment)BuildSelectItems);
                // Keyed by the counter, so after RefreshOptions the select is rebuilt from Options
                // and _selectedSet instead of keeping its previous internal state.
                builder.SetKey(_radioGroupKey);
                builder.CloseComponent();
                break;

            case "button-row":
                // Multi-select buttons toggle membership in _selectedSet, and a button shows
                // filled when its option is in that set.
                BuildOptionButtonGroup(builder, 23, ToggleOption, IsSelected);
                break;

            // Both hotspot variants report the full new selection back, so they share one handler
            // with the image variant.
            case "image-hotspot":
                BuildImageHotspot(builder, 24, isMultiSelect: true);
                break;

            case "model3d-hotspot":
                BuildModel3DHotspot(builder, 25, isMultiSelect: true);
                break;
        }
    }

    /// <summary>
    /// 渲染单选模式内容
    /// </summary>
    private void BuildSingleChoiceContent(RenderTreeBuilder builder)
    {
        // Single choice reads its current value from the service (DisplayValue) rather than from
        // _selectedSet.
        switch (Question.display_component)
        {
            case "radio-row":
                BuildRadioGroup(builder, 0, "d-flex flex-row flex-wrap");
                break;

            case "radio-column":
                BuildRadioGroup(builder, 1, "rg-radio-column");
                break;

            case "dropdownlist":
                builder.OpenComponent<MudSelect<string>>(2);
                // Only the first stored value is shown; if the service holds a list with several
                // entries, the rest are ignored here.
                builder.AddComponentParameter(3, "Value", DisplayValue?.FirstOrDefault());
                builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<string>(this, OnMudSingleValueChanged));
                builder.AddComponentParameter(5, "Disabled", IsReadOnly);
                // Clearing sends a null or empty value, which OnMudSingleValueChanged treats as
                // removing the answer.
                builder.AddComponentParameter(6, "Clearable", true);
                builder.AddComponentParameter(7, "Dense", true);
                builder.AddComponentParameter(8, "QuickSearchInterval", DropdownQuickSearchInterval);
                builder.AddComponentParameter(9, "AnchorOrigin", Origin.BottomLeft);
                builder.AddComponentParameter(10, "TransformOrigin", Origin.TopLeft);
                builder.AddComponentParameter(11, "Variant", Variant.Outlined);
                builder.AddComponentParameter(12, "Margin", Margin.Dense);
                builder.AddAttribute(13, "ChildContent", (RenderFragment)BuildSelectItems);
                builder.SetKey(_radioGroupKey);
                builder.CloseComponent();
                break;

            case "button-row":
                // Single-choice buttons call OnValueChanged, so clicking the already selected
                // button clears the answer. Its filled state comes from the service value.
                BuildOptionButtonGroup(builder, 14, OnValueChanged, option => DisplayValue?.Contains(option) ?? false);
                break;

            case "image-hotspot":
                BuildImageHotspot(builder, 15, isMultiSelect: false);
                break;

            case "model3d-hotspot":
                BuildModel3DHotspot(builder, 16, isMultiSelect: false);
                break;
        }
    }

    /// <summary>
    /// 渲染全选/取消全选按钮
    /// </summary>
    private void BuildSelectAllButton(RenderTreeBuilder builder, int sequence)
    {
        // Without the flag, nothing is emitted, not even the region, so the caller's next sequence
        // follows directly.
        if (!ShowSelectAllButton) return;

        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-2");
        builder.OpenComponent<MudButton>(2);
        builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleSelectAll));
        builder.AddComponentParameter(4, "Variant", Variant.Outlined);
        builder.AddComponentParameter(5, "Color", Color.Primary);
        builder.AddComponentParameter(6, "Size", Size.Large);
        // The icon and the caption both follow _isAllSelected, so they switch together after each
        // save and re-render.
        builder.AddComponentParameter(7, "StartIcon", _isAllSelected ? UnselectAllIcon : SelectAllIcon);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(textBuilder =>
            textBuilder.AddContent(0, _isAllSelected ? "取消全选" : "全选")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// 渲染单个多选框选项
    /// </summary>
    private void BuildOptionCheckbox(RenderTreeBuilder builder, int sequence, string option)
    {
        // Each checkbox is wrapped in a tip component. GetOptionTipHtml returns null when the
        // option has no configured tip.
        builder.OpenRegion(sequence);
        builder.OpenComponent<DorrinorSelectOptionTip>(0);
        builder.AddComponentParameter(1, "TipHtml", GetOptionTipHtml(option));
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(tipBuilder =>
        {
            tipBuilder.OpenComponent<MudCheckBox<bool>>(0);
            tipBuilder.AddComponentParameter(1, "Label", option);
            tipBuilder.AddComponentParameter(2, "Value", IsSelected(option));
            // The lambda captures this iteration's option, so each checkbox reports its own option
            // with the new checked state.
            tipBuilder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => OnCheckboxChanged(option, value)));
            tipBuilder.AddComponentParameter(4, "Color", Color.Primary);
            // Disabled when the component is read-only, or when IsOptionDisabled blocks the option
            // by exclusivity or cross-group dedup.
            tipBuilder.AddComponentParameter(5, "Disabled", IsOptionDisabled(option) || IsReadOnly);
            tipBuilder.AddComponentParameter(6, "Dense", true);
            tipBuilder.AddComponentParameter(7, "Size", Size.Large);
            tipBuilder.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// 渲染带提示的选项文本
    /// </summary>
    private void BuildOptionLabel(RenderTreeBuilder builder, int sequence, string option)
    {
        // Shared by dropdown items, buttons and radios, so every layout except checkboxes and
        // hotspots shows the same tip wrapper around the plain option text.
        builder.OpenRegion(sequence);
        builder.OpenComponent<DorrinorSelectOptionTip>(0);
        builder.AddComponentParameter(1, "TipHtml", GetOptionTipHtml(option));
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(tipBuilder =>
        {
            tipBuilder.OpenElement(0, "span");
            tipBuilder.AddContent(1, option);
            tipBuilder.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// 渲染下拉菜单选项
    /// </summary>
    private void BuildSelectItems(RenderTreeBuilder builder)
    {
        // Disabled options stay listed but cannot be picked. Read-only is not applied per item
        // because the whole MudSelect is disabled in that case.
        foreach (var option in Options)
        {
            builder.OpenComponent<MudSelectItem<string>>(0);
            builder.AddComponentParameter(1, "Value", option);
            builder.AddComponentParameter(2, "Disabled", IsOptionDisabled(option));
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(itemBuilder => BuildOptionLabel(itemBuilder, 0, option)));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// 渲染按钮组
    /// </summary>
    private void BuildOptionButtonGroup(RenderTreeBuilder builder, int sequence, Func<string, Task> onOptionClick, Func<string, bool> isOptionSelected)
    {
        // The two delegates make one builder serve both modes: multi passes ToggleOption and
        // IsSelected, single passes OnValueChanged and a DisplayValue membership check.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudButtonGroup>(0);
        builder.AddComponentParameter(1, "Color", Color.Primary);
        builder.AddComponentParameter(2, "OverrideStyles", false);
        builder.AddComponentParameter(3, "Variant", Variant.Outlined);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(groupBuilder =>
        {
            foreach (var option in Options)
            {
                groupBuilder.OpenComponent<MudButton>(0);
                groupBuilder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => onOptionClick(option)));
                groupBuilder.AddComponentParameter(2, "Color", Color.Primary);
                // Selected options render Filled and the others Outlined, which is the only visual
                // selection cue in this layout.
                groupBuilder.AddComponentParameter(3, "Variant", isOptionSelected(option) ? Variant.Filled : Variant.Outlined);
                groupBuilder.AddComponentParameter(4, "Disabled", IsOptionDisabled(option) || IsReadOnly);
                groupBuilder.AddComponentParameter(5, "Size", Size.Large);
                groupBuilder.AddAttribute(6, "ChildContent", (RenderFragment)(buttonBuilder => BuildOptionLabel(buttonBuilder, 0, option)));
                groupBuilder.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// 渲染单选组（点击已选中项可取消选择）
    /// </summary>
    private void BuildRadioGroup(RenderTreeBuilder builder, int sequence, string cssClass)
    {
        // The group gets Value from the service but no ValueChanged binding, so every selection
        // change goes through HandleRadioMouseDown on the wrapper div.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudRadioGroup<string>>(0);
        builder.AddComponentParameter(1, "Value", DisplayValue?.FirstOrDefault());
        builder.AddComponentParameter(2, "Class", cssClass);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(groupBuilder =>
        {
            foreach (var option in Options)
            {
                groupBuilder.OpenElement(0, "div");
                // The wrapper div's mousedown runs the select or deselect logic, and both the
                // browser default and further propagation of that mousedown are suppressed.
                groupBuilder.AddAttribute(1, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, e => HandleRadioMouseDown(option, e)));
                groupBuilder.AddEventPreventDefaultAttribute(2, "onmousedown", true);
                groupBuilder.AddEventStopPropagationAttribute(3, "onmousedown", true);
                groupBuilder.OpenComponent<MudRadio<string>>(4);
                groupBuilder.AddComponentParameter(5, "Size", Size.Large);
                groupBuilder.AddComponentParameter(6, "Value", option);
                groupBuilder.AddComponentParameter(7, "Color", Color.Primary);
                groupBuilder.AddComponentParameter(8, "Disabled", IsOptionDisabled(option) || IsReadOnly);
                groupBuilder.AddAttribute(9, "ChildContent", (RenderFragment)(radioBuilder => BuildOptionLabel(radioBuilder, 0, option)));
                groupBuilder.CloseComponent();
                groupBuilder.CloseElement();
            }
        }));
        // The key joins the question id and the counter, e.g. "<id>_3". Bumping the counter, as a
        // deselect does, gives a fresh MudRadioGroup instead of a diff against the old one.
        builder.SetKey(Question.id + "_" + _radioGroupKey);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// 渲染图片热点
    /// </summary>
    private void BuildImageHotspot(RenderTreeBuilder builder, int sequence, bool isMultiSelect)
    {
        // Hotspots and image size come from the cached fields filled in OnParametersSetAsync and
        // ShouldRender; no JSON is parsed during rendering.
        builder.OpenRegion(sequence);
        if (Question.image_hotspot_is_show_options)
        {
            // The variant that shows options also receives the option list and a per-option click
            // callback. Hotspot selection and option clicks arrive through separate handlers.
            builder.OpenComponent<ImageHotspotWithOptions>(0);
            builder.AddComponentParameter(1, "ImageUrl", CurrentImageHotspotUrl);
            builder.AddComponentParameter(2, "Hotspots", _cachedImageHotspots);
            builder.AddComponentParameter(3, "ImageWidth", _cachedImageHotspotWidth);
            builder.AddComponentParameter(4, "ImageHeight", _cachedImageHotspotHeight);
            builder.AddComponentParameter(5, "Options", Options);
            builder.AddComponentParameter(6, "OptionTips", _optionTips);
            builder.AddComponentParameter(7, "SelectedIds", _selectedSet);
            builder.AddComponentParameter(8, "DisabledIds", DisabledImageHotspotOptions);
            builder.AddComponentParameter(9, "IsMultiSelect", isMultiSelect);
            builder.AddComponentParameter(10, "IsReadOnly", IsReadOnly);
            builder.AddComponentParameter(11, "OnOptionClicked", EventCallback.Factory.Create<string>(this, OnImageHotspotOptionClicked));
            builder.AddComponentParameter(12, "OnSelectionChanged", EventCallback.Factory.Create<List<string>>(this, OnImageHotspotSelectionChanged));
            builder.CloseComponent();
        }
        else
        {
            // The viewer-only variant gets no option list and reports changes only as a whole new
            // selection list.
            builder.OpenComponent<ImageHotspotViewer>(13);
            builder.AddComponentParameter(14, "ImageUrl", CurrentImageHotspotUrl);
            builder.AddComponentParameter(15, "Hotspots", _cachedImageHotspots);
            builder.AddComponentParameter(16, "ImageWidth", _cachedImageHotspotWidth);
            builder.AddComponentParameter(17, "ImageHeight", _cachedImageHotspotHeight);
            builder.AddComponentParameter(18, "OptionTips", _optionTips);
            builder.AddComponentParameter(19, "SelectedIds", _selectedSet);
            builder.AddComponentParameter(20, "DisabledIds", DisabledImageHotspotOptions);
            builder.AddComponentParameter(21, "IsMultiSelect", isMultiSelect);
            builder.AddComponentParameter(22, "IsReadOnly", IsReadOnly);
            builder.AddComponentParameter(23, "OnSelectionChanged", EventCallback.Factory.Create<List<string>>(this, OnImageHotspotSelectionChanged));
            builder.CloseComponent();
        }
        builder.CloseRegion();
    }

    /// <summary>
    /// 渲染3D模型热点
    /// </summary>
    private void BuildModel3DHotspot(RenderTreeBuilder builder, int sequence, bool isMultiSelect)
    {
        // The model URL is read from the same image_hotspot_url setting that the image variant
        // uses. No render size is passed.
        builder.OpenRegion(sequence);
        builder.OpenComponent<Model3DHotspotViewer>(0);
        builder.AddComponentParameter(1, "ModelUrl", CurrentImageHotspotUrl);
        builder.AddComponentParameter(2, "Hotspots", _cachedImageHotspots);
        builder.AddComponentParameter(3, "OptionTips", _optionTips);
        builder.AddComponentParameter(4, "SelectedIds", _selectedSet);
        builder.AddComponentParameter(5, "DisabledIds", DisabledImageHotspotOptions);
        builder.AddComponentParameter(6, "IsMultiSelect", isMultiSelect);
        builder.AddComponentParameter(7, "IsReadOnly", IsReadOnly);
        builder.AddComponentParameter(8, "OnSelectionChanged", EventCallback.Factory.Create<List<string>>(this, OnImageHotspotSelectionChanged));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    #endregion

    #region 生命周期方法

    /// <summary>
    /// Snapshots the selection before each parameter-driven render. OnMudSelectedValuesChanged
    /// diffs against this baseline to find the options that were just added.
    /// </summary>
    protected override void OnParametersSet()
    {
        base.OnParametersSet();

        // 更新缓存的选中值
        _previousSelectedSet = new List<string>(_selectedSet);
    }

    /// <summary>
    /// Both calls return early when their source string is unchanged, so repeated parameter sets
    /// cost only a comparison.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();
        LoadOptionTips();
        UpdateImageHotspotsCache();
    }

    /// <summary>
    /// The order matters: subscribe first, fill in a default layout, make sure linkage options
    /// exist, read the stored value, then apply the default answer if nothing is stored.
    /// </summary>
    protected override async Task OnPageInitializedAsync()
    {
        await base.OnPageInitializedAsync();
        _logger.LogInformation($"DorrinorFormQuestionSelect - {Question.display_name} - {Question.id} 初始化");

        // 监听表单全局刷新事件
        if (FormSetService != null)
        {
            FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
        }

        // 设置默认组件（参考Ant Design版本，但使用MudBlazor的radio-row）
        if (Question.display_component == null)
        {
            // This writes into the shared question model, so a null display_component becomes
            // "checkbox-row" or "radio-row" for later renders too.
            Question.display_component = Question.select_is_multiple_choice ? "checkbox-row" : "radio-row";
        }

        // Runs before the value is read because refreshing linker rules can change the visible
        // options and stored values.
        await EnsureRuntimeOptionsLoadedAsync();

        // 初始化选中值
        var currentValue = ConvertToStringList(FormSetService!.GetQuestionValue(Question, SubCardId));
        // Two separate copies, so adding to _selectedSet later does not also change the diff
        // baseline.
        _selectedSet = new List<string>(currentValue ?? new List<string>());
        _previousSelectedSet = new List<string>(currentValue ?? new List<string>());

        // 设置默认值（参考Ant Design版本的逻辑）
        var questionValue = FormSetService.GetQuestionValue(Question, SubCardId);
        // Defaults apply only when the stored value is null or an empty List<string>. An empty
        // string, or an empty collection of another type, counts as answered.
        if (Question.select_default_option?.Any() == true &&
            (questionValue == null || (questionValue is List<string> list && list.Count == 0)))
        {
            // Example: default ["A"] with nothing stored makes _selectedSet ["A"] and saves it
            // with rules triggered but related questions not synced. Unlike the reappearance path,
            // no change notification is raised here.
            _selectedSet = new List<string>(Question.select_default_option);
            await SetQuestionValueSafeAsync(Question.select_default_option, SubCardId, triggerRules: true, syncRelatedQuestions: false);
            _logger.LogInformation($"DorrinorFormQuestionSelect - {Question.display_name} - {Question.id} 设置默认值: {string.Join(", ", Question.select_default_option)}");
        }
    }

    /// <summary>
    /// Asks the service to re-run linker rules only when the question has configured options but
    /// the service reports no non-blank visible ones. For example, a subset [A,B] with visible
    /// options null, [] or [" "] triggers a refresh.
    /// </summary>
    private async Task EnsureRuntimeOptionsLoadedAsync()
    {
        if (FormSetService == null)
        {
            return;
        }

        if (Question.select_sorted_option_subset?.Any() != true)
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

    /// <summary>
    /// Ordinal comparison against the last parsed text. On the first call, a null config equals the
    /// initial null, so parsing is skipped and _optionTips stays an empty dictionary.
    /// </summary>
    private void LoadOptionTips()
    {
        var configuration = Question.select_reserved6;
        if (string.Equals(_loadedOptionTipConfig, configuration, StringComparison.Ordinal))
        {
            return;
        }

        _optionTips = SelectOptionTipHelper.Parse(configuration, _logger, Question.id);
        _loadedOptionTipConfig = configuration;
    }

    /// <summary>
    /// Returns null when no tip matches, which the tip wrapper receives as its TipHtml.
    /// </summary>
    private string? GetOptionTipHtml(string option)
    {
        return SelectOptionTipHelper.TryGetTip(_optionTips, option, out var tipHtml)
            ? tipHtml
            : null;
    }

    /// <summary>
    /// 处理表单值变更
    /// </summary>
    private void HandleFormValueChanged()
    {
        // 更新本地选中值（如果FormSetService中的值发生了变化）
        var newValue = ConvertToStringList(FormSetService?.GetQuestionValue(Question, SubCardId));
        // A null service value leaves the local selection alone. A non-null list replaces it only
        // when it differs, and the comparison is order-sensitive: local [A,B] against service
        // [B,A] counts as a change.
        if (newValue != null && !SequenceEqualAllowNull(_selectedSet, newValue))
        {
            _selectedSet = new List<string>(newValue);
            _previousSelectedSet = new List<string>(_selectedSet);
            _forceRenderOnce = true;
        }

        // 刷新选项列表和MudBlazor组件
        RefreshOptions();
        UpdateImageHotspotsCache();
        // Marshals the re-render onto the component's dispatcher because this event handler can be
        // invoked from outside it. The returned task is not awaited.
        InvokeAsync(StateHasChanged);
    }

    #endregion

    #region 业务逻辑方法

    /// <summary>
    /// 获取否定词汇的相关信息
    /// </summary>
    /// <returns>返回否定词汇列表、已选中的否定词汇、是否选中了否定词汇、是否选中了其他选项</returns>
    private (List<string> NegativeTerms, List<string> SelectedNegativeTerms, bool HasSelectedNegativeTerm, bool HasAnySelection) GetNegativeTermsInfo()
    {
        // select_no_others_allowed lists the exclusive answers that cannot be combined with any
        // other option; null is treated as an empty list.
        var NegativeTerms = Question.select_no_others_allowed ?? new List<string>();
        // Keeps the order of the exclusive list and only the terms currently in _selectedSet.
        var selectedNegativeTerms = NegativeTerms.Where(term => _selectedSet.Any(s => s == term)).ToList();
        var hasSelectedNegativeTerm = selectedNegativeTerms.Count > 0;
        var hasAnySelection = _selectedSet.Count > 0;

        return (NegativeTerms, selectedNegativeTerms, hasSelectedNegativeTerm, hasAnySelection);
    }

    /// <summary>
    /// 检查选项是否在可见选项列表中（参考Ant Design版本）
    /// </summary>
    private bool IsOptionVisible(string option)
    {
        // A null result from the service means no restriction, so every option counts as visible.
        var possibleValues = FormSetService?.GetQuestionVisibleOptions(Question, SubCardId);
        return possibleValues == null || possibleValues.Contains(option);
    }

    private bool IsOptionDisabled(string option)
    {
        // Example with exclusive ["None"]: if "None" is selected, every other option is disabled;
        // if "A" is selected, only "None" is disabled; with nothing selected, only the dedup rule
        // applies. A dedup hit disables an option in every case.
        var (NegativeTerms, selectedNegativeTerms, hasSelectedNegativeTerm, hasAnySelection) = GetNegativeTermsInfo();
        // Tells the dedup context whether this option is already selected here. Without a cascaded
        // context, dedup never disables anything.
        var isRepeatedSelect = OptionDedupContext?.IsOptionDisabled(Question, SubCardId, option, _selectedSet.Contains(option)) ?? false;

        if (hasSelectedNegativeTerm)
        {
            var isSelectedNegativeTerm = selectedNegativeTerms.Any(term => option == term);
            return (!isSelectedNegativeTerm) || isRepeatedSelect;
        }
        else if (hasAnySelection)
        {
            var isNegativeTerm = NegativeTerms.Any(term => option == term);
            return isNegativeTerm || isRepeatedSelect;
        }

        return isRepeatedSelect;
    }

    /// <summary>
    /// 检查选项是否被选中
    /// </summary>
    private bool IsSelected(string option)
    {
        return _selectedSet.Contains(option);
    }

    /// <summary>
    /// 处理Checkbox选项变化
    /// </summary>
    private async Task OnCheckboxChanged(string option, bool isChecked)
    {
        // Read-only is checked again inside the handler, so a late event from a control that has
        // not yet re-rendered as disabled changes nothing.
        if (IsReadOnly) return;

        if (isChecked)
        {
            // Re-checking an option that is already present adds no duplicate, and exclusivity
            // runs only when the option was really added.
            if (!_selectedSet.Contains(option))
            {
                _selectedSet.Add(option);
                HandleExclusiveOptions(option);
            }
        }
        else
        {
            _selectedSet.Remove(option);
        }

        // A fresh copy is saved so the stored value is not the same list object that later
        // handlers edit.
        var setSucceeded = await SetQuestionValueSafeAsync(new List<string>(_selectedSet), SubCardId);
        if (setSucceeded)
        {
            // Notifies only after a successful save. On refusal, SetQuestionValueSafeAsync has
            // already reloaded _selectedSet from the service.
            FormSetService!.NotifyQuestionValueChanged();
        }
    }

    /// <summary>
    /// 处理多选值变化
    /// </summary>
    private async Task OnMudSelectedValuesChanged(IEnumerable<string> values)
    {
        if (IsReadOnly) return;

        // A null value list from the select is treated as an empty selection.
        var newSelectedSet = values?.ToList() ?? new List<string>();
        // Example: baseline [A] and new [A,None] give newly [None]; with "None" exclusive,
        // HandleExclusiveOptions then removes A, leaving [None].
        var newlySelected = newSelectedSet.Except(_previousSelectedSet).ToList();

        _selectedSet = newSelectedSet;

        // 处理互斥选项（否定词汇）
        if (Question.select_no_others_allowed?.Any() == true)
        {
            foreach (var option in newlySelected)
            {
                HandleExclusiveOptions(option);
            }
        }

        // The baseline is updated after the exclusivity pass, so the next diff compares against
        // what is actually being saved.
        _previousSelectedSet = new List<string>(_selectedSet);
        
        // 更新FormSetService的值
        var setSucceeded = await SetQuestionValueSafeAsync(new List<string>(_selectedSet), SubCardId);
        if (setSucceeded)
        {
            FormSetService!.NotifyQuestionValueChanged();
        }

        // 刷新选项候选集
        RefreshOptions();
    }

    /// <summary>
    /// 清除单选选择
    /// </summary>
    private async Task OnSingleClearAsync()
    {
        if (IsReadOnly) return;

        // Clears locally, then saves an empty list through the same confirm-and-notify path as the
        // other handlers.
        _selectedSet.Clear();
        var setSucceeded = await SetQuestionValueSafeAsync(new List<string>(), SubCardId);
        if (setSucceeded)
        {
            FormSetService!.NotifyQuestionValueChanged();
        }

        // 刷新选项候选集
        RefreshOptions();
    }

    /// <summary>
    /// 处理单选值变化（下拉菜单单选模式）
    /// </summary>
    private async Task OnMudSingleValueChanged(string value)
    {
        if (IsReadOnly) return;

        // A null or empty value comes from the Clearable button and removes the answer; any other
        // value becomes the single selection.
        if (!string.IsNullOrEmpty(value))
        {
            _selectedSet = new List<string> { value };
            var setSucceeded = await SetQuestionValueSafeAsync(new List<string> { value }, SubCardId);
            if (setSucceeded)
            {
                FormSetService!.NotifyQuestionValueChanged();
            }
            // 刷新选项候选集
            RefreshOptions();
        }
        else
        {
            _selectedSet.Clear();
            var setSucceeded = await SetQuestionValueSafeAsync(new List<string>(), SubCardId);
            if (setSucceeded)
            {
                FormSetService!.NotifyQuestionValueChanged();
            }
            // 刷新选项候选集
            RefreshOptions();
        }
    }

    /// <summary>
    /// 处理值变化
    /// </summary>
    private async Task OnValueChanged(string newValue)
    {
        if (IsReadOnly) return;

        // 如果选项值与当前显示值相同，表示取消选择
        var currentValue = DisplayValue?.FirstOrDefault();
        // Compared against the service value, not _selectedSet. With "A" stored, clicking A saves
        // [] and clicking B saves ["B"].
        if (currentValue == newValue)
        {
            // 清空选中值
            _selectedSet.Clear();
            var setSucceeded = await SetQuestionValueSafeAsync(new List<string>(), SubCardId);
            if (setSucceeded)
            {
                FormSetService!.NotifyQuestionValueChanged();
            }
        }
        else
        {
            _selectedSet = new List<string> { newValue };
            var setSucceeded = await SetQuestionValueSafeAsync(new List<string> { newValue }, SubCardId);
            if (setSucceeded)
            {
                FormSetService!.NotifyQuestionValueChanged();
            }
        }
    }

    /// <summary>
    /// 处理单选Radio鼠标按下事件（实现点击取消选择）
    /// 原理：第一次选择时触发OnChange；第二次点击已选中项时不触发OnChange，直接通过mousedown清空
    /// </summary>
    private async Task HandleRadioMouseDown(string option, MouseEventArgs e)
    {
        // Clicks on disabled options or in read-only mode do nothing, including the focus removal
        // below.
        if (IsReadOnly || IsOptionDisabled(option)) return;

        // 先移除当前焦点元素，防止浏览器级联滚动（Firefox需要此步骤）
        // 使用 blurActiveElement 只移除焦点，不会触发 keydown 来改变选择
        try
        {
            // Removing focus goes through the helper module's blurActiveElement. A dropped JS
            // connection is ignored silently and other JS errors are only logged, so the selection
            // logic below runs in either case.
            var helperModule = await GetDorrinorFormHelpersModuleAsync();
            await helperModule.InvokeVoidAsync("blurActiveElement");
        }
        catch (JSDisconnectedException)
        {
        }
        catch (JSException ex)
        {
            _logger.LogWarning(ex, "移除焦点时发生 JS 异常，已忽略以继续执行");
        }

        var currentValue = DisplayValue?.FirstOrDefault();
        if (currentValue == option)
        {
            // 当前选中项被再次点击 → 取消选择
            _selectedSet.Clear();
            // Clears the selection and bumps the key so the radio group is rebuilt with nothing
            // checked.
            _radioGroupKey++;
            var setSucceeded = await SetQuestionValueSafeAsync(new List<string>(), SubCardId);
            if (setSucceeded)
            {
                FormSetService!.NotifyQuestionValueChanged();
            }
        }
        else
        {
            // Any other option replaces the selection as a one-item list.
            _selectedSet = new List<string> { option };
            var setSucceeded = await SetQuestionValueSafeAsync(new List<string> { option }, SubCardId);
            if (setSucceeded)
            {
                FormSetService!.NotifyQuestionValueChanged();
            }
        }
    }

    /// <summary>
    /// 切换选项选择状态
    /// </summary>
    private async Task ToggleOption(string option)
    {
        if (IsReadOnly) return;

        // Removing an option skips exclusivity; only an addition can conflict with the other
        // selected options.
        if (_selectedSet.Contains(option))
        {
            _selectedSet.Remove(option);
        }
        else
        {
            _selectedSet.Add(option);
            HandleExclusiveOptions(option); // 处理互斥选项
        }

        var setSucceeded = await SetQuestionValueSafeAsync(new List<string>(_selectedSet), SubCardId);
        if (setSucceeded)
        {
            FormSetService!.NotifyQuestionValueChanged();
        }
    }

    /// <summary>
    /// 全选/取消全选
    /// </summary>
    private async Task ToggleSelectAll()
    {
        if (IsReadOnly) return;

        // _isAllSelected needs a non-empty selection that contains every current option, so the
        // same button clears everything once that holds.
        if (_isAllSelected)
        {
            // 取消全选
            _selectedSet.Clear();
        }
        else
        {
            // 全选（排除被禁用的选项）
            _selectedSet.Clear();
            foreach (var option in Options)
            {
                // Rebuilds from empty, skipping options that IsOptionDisabled blocks and all
                // exclusive options. With options [A,B,None] and exclusive [None], the result is
                // [A,B].
                if (!IsOptionDisabled(option) && !(Question.select_no_others_allowed?.Contains(option) ?? false))
                {
                    _selectedSet.Add(option);
                }
            }
        }

        var setSucceeded = await SetQuestionValueSafeAsync(new List<string>(_selectedSet), SubCardId);
        if (setSucceeded)
        {
            FormSetService!.NotifyQuestionValueChanged();
        }
    }

    /// <summary>
    /// 解析图片热点 JSON（使用统一解析器）
    /// </summary>
    private List<Dorrinor.Core.Models.UnifiedHotspot>? ParseImageHotspots(string? hotspotsJson)
    {
        // Only the hotspot list is kept; the image size is read from the same JSON separately by
        // ParseImageHotspotRenderSize.
        var config = Dorrinor.Core.FormSetDC.UnifiedHotspotHelper.Deserialize(hotspotsJson, _logger);
        return config?.Hotspots;
    }

    private static string? NormalizeRuntimeConfigValue(string? value)
    {
        // Blank and whitespace-only values become null so the ?? fallbacks in the hotspot
        // properties take effect.
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private string? GetRuntimeQuestionConfigValue(string configKey)
    {
        // Returns null without a service, which then falls through to the question's stored field.
        return FormSetService?.GetQuestionConfigValue(Question, configKey, SubCardId);
    }

    private static (int? Width, int? Height) ParseImageHotspotRenderSize(string? hotspotsJson)
    {
        // Example: {"image_width":800,"image_height":0} gives (800, null); a root that is an array
        // or a bare value gives (null, null).
        if (string.IsNullOrWhiteSpace(hotspotsJson))
        {
            return (null, null);
        }

        try
        {
            using var document = JsonDocument.Parse(hotspotsJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return (null, null);
            }

            return (
                ReadPositiveImageSize(document.RootElement, "image_width"),
                ReadPositiveImageSize(document.RootElement, "image_height"));
        }
        catch (JsonException)
        {
            // Malformed JSON yields no size instead of failing the render; the hotspots themselves
            // are parsed separately.
            return (null, null);
        }
    }

    private static int? ReadPositiveImageSize(JsonElement root, string propertyName)
    {
        // Accepts only a JSON number that fits an Int32 and is above zero: 800 is kept, while
        // 800.5, "800", 0 and -5 all give null.
        return root.TryGetProperty(propertyName, out var property)
            && property.ValueKind == JsonValueKind.Number
            && property.TryGetInt32(out var size)
            && size > 0
            ? size
            : null;
    }

    private void UpdateImageHotspotsCache()
    {
        var source = CurrentImageHotspotsJson;
        // Plain string equality with the last source. The first call with a null source returns
        // early, leaving all caches null, which is what parsing null would give anyway.
        if (_cachedImageHotspotsSource == source)
        {
            return;
        }

        _cachedImageHotspotsSource = source;
        // The list and the size are refreshed together so they always describe the same JSON text.
        _cachedImageHotspots = ParseImageHotspots(_cachedImageHotspotsSource);
        (_cachedImageHotspotWidth, _cachedImageHotspotHeight) = ParseImageHotspotRenderSize(_cachedImageHotspotsSource);
    }

    /// <summary>
    /// 处理图片热点选择改变（多选）
    /// </summary>
    private async Task OnImageHotspotSelectionChanged(List<string> newSelection)
    {
        if (IsReadOnly) return;

        // The viewer's list replaces the selection outright.
        _selectedSet = new List<string>(newSelection);

        // 处理互斥选项（否定词汇）- 与Ant Design版本一致
        if (newSelection.Count > 0 && Question.select_no_others_allowed?.Any() == true)
        {
            // 取最后选中的项进行互斥处理（与HandleSelectChange逻辑一致）
            var lastSelectedOption = newSelection.Last();
            // Treats the last entry as the option that just changed. For example, [A,None] with
            // "None" exclusive leaves [None], and [None,A] leaves [A].
            HandleExclusiveOptions(lastSelectedOption);
        }

        var setSucceeded = await SetQuestionValueSafeAsync(new List<string>(_selectedSet), SubCardId);
        if (setSucceeded)
        {
            FormSetService!.NotifyQuestionValueChanged();
        }
    }

    /// <summary>
    /// 处理 Hotspot 选项点击（单选模式）- 兼容 ImageHotspotWithOptions 组件
    /// </summary>
    private async Task OnImageHotspotOptionClicked(string option)
    {
        // The disabled check happens here, before dispatching to the multi or single handler.
        if (IsReadOnly || IsOptionDisabled(option)) return;

        // 根据当前模式调用相应的处理方法
        if (Question.select_is_multiple_choice)
        {
            // In multi mode, a click toggles membership just like a button-row click.
            await ToggleOption(option);
        }
        else
        {
            // In single mode, clicking the current option clears it; any other option replaces it.
            await OnValueChanged(option); // 单选模式使用 OnValueChanged
        }
    }

    /// <summary>
    /// 处理互斥选项逻辑（参考Ant Design版本）
    /// </summary>
    private void HandleExclusiveOptions(string changedOption)
    {
        // Edits _selectedSet only, so callers must save afterwards. An empty option name is
        // ignored.
        if (string.IsNullOrEmpty(changedOption)) return;

        // 获取否定答案列表（互斥选项）
        var negativeTerms = Question.select_no_others_allowed ?? new List<string>();
        // Without exclusive terms, any combination of options is allowed.
        if (!negativeTerms.Any()) return;

        // 判断刚刚改变的选项是否为否定词汇（互斥选项）
        bool isSelectedNegativeTerm = negativeTerms.Any(term => changedOption == term);

        // 清理与刚刚改变的选项互斥的选项
        if (isSelectedNegativeTerm)
        {
            // 如果刚刚选中了互斥词汇，则清空普通选项
            var validSelectedOptions = _selectedSet
                .Where(item => !negativeTerms.Any(term => item == term))
                .ToList();

            // 移除不兼容的选项
            foreach (var item in validSelectedOptions)
            {
                // Adding an exclusive term removes every non-exclusive option but keeps other
                // exclusive terms. With exclusive [None,Unknown], selected [A,Unknown] plus None
                // becomes [Unknown,None].
                _selectedSet.Remove(item);
            }
        }
        else
        {
            // 如果刚刚选中了普通选项，则清空互斥词汇
            var incompatibleValues = _selectedSet
                .Where(item => negativeTerms.Any(term => item == term))
                .ToList();

            // 移除不兼容的选项
            foreach (var item in incompatibleValues)
            {
                // Adding a regular option removes all exclusive terms: [None] plus A becomes [A].
                _selectedSet.Remove(item);
            }
        }
    }



    /// <summary>
    /// 刷新选项候选集（参考Ant Design版本）
    /// </summary>
    private void RefreshOptions()
    {
        // 通过改变radio组的key来强制重新渲染，实现选项候选集的刷新
        _radioGroupKey++;

        // 记录选项状态变化的调试信息
        var visibleOptions = Question.select_sorted_option_subset?
            .Where(option => IsOptionVisible(option))
            .ToList() ?? new List<string>();

        // Diagnostic only; the key increment above is the part that affects rendering, because it
        // rebuilds the keyed dropdowns and the radio group.
        _logger.LogDebug(
            $"RefreshOptions: {Question.display_name} - 可见选项: [{string.Join(",", visibleOptions)}], 当前选中: [{string.Join(",", _selectedSet)}]");
    }

    #endregion

    #region ShouldRender优化

    /// <summary>
    /// 检查是否需要重新渲染（参考BioFormDropdownListSingle）
    /// 比较多个关键属性避免不必要的渲染
    /// </summary>
    protected override bool ShouldRender()
    {
        // Every current value is read first, so each branch below can store the same readings as
        // its new snapshot.
        var currentValue = DisplayValue;
        var currentStatus = QuestionDisplayStatus;
        var currentQuestionId = Question.id;
        var currentSubCardId = SubCardId;
        var currentDisabled = Question.is_disabled || IsReadOnly;
        // The disabled state is compared and stored before any branch returns, so the forced and
        // id-changed paths also update it.
        var needsRender = _previousDisabled == null || _previousDisabled.Value != currentDisabled;
        _previousDisabled = currentDisabled;

        // 获取当前可见选项，用于检测联动效果
        var currentVisibleOptions = FormSetService?.GetQuestionVisibleOptions(Question, SubCardId);
        var currentImageHotspotUrl = CurrentImageHotspotUrl;
        var currentImageHotspotsSource = CurrentImageHotspotsJson;
        var currentOptionTipConfig = Question.select_reserved6;

        // 强制渲染标志：在表单全局刷新时设置为true，确保联动效果生效
        if (_forceRenderOnce)
        {
            _forceRenderOnce = false; // 重置标志
            // Copies are stored so a snapshot cannot change together with the list it was taken
            // from.
            _previousValue = currentValue == null ? null : new List<string>(currentValue);
            _previousVisibility = currentStatus;
            _previousVisibleOptions = currentVisibleOptions == null ? null : new List<string>(currentVisibleOptions);
            _previousImageHotspotUrl = currentImageHotspotUrl;
            _previousImageHotspotsSource = currentImageHotspotsSource;
            _previousOptionTipConfig = currentOptionTipConfig;
            // The forced path refreshes the hotspot cache but does not reload the tips.
            UpdateImageHotspotsCache();
            return true;
        }

        // 如果是第一次渲染或问题ID发生变化（导航切换），需要重新渲染
        if (_previousQuestionId != currentQuestionId || _previousSubCardId != currentSubCardId)
        {
            // The question or sub-card changed, as on the first call or after navigation. All
            // snapshots are reseeded, and tips and hotspots are reloaded.
            _previousQuestionId = currentQuestionId;
            _previousSubCardId = currentSubCardId;
            _previousValue = currentValue == null ? null : new List<string>(currentValue);
            _previousVisibility = currentStatus;
            _previousVisibleOptions = currentVisibleOptions == null ? null : new List<string>(currentVisibleOptions);
            _previousImageHotspotUrl = currentImageHotspotUrl;
            _previousImageHotspotsSource = currentImageHotspotsSource;
            _previousOptionTipConfig = currentOptionTipConfig;
            LoadOptionTips();
            UpdateImageHotspotsCache();
            return true;
        }

        // 检查值是否发生变化
        var valueChanged = !SequenceEqualAllowNull(_previousValue, currentValue);

        // 检查可见性状态是否发生变化 - 这是关键！
        var statusChanged = _previousVisibility != currentStatus;

        // 检查可见选项是否发生变化（联动效果）
        var visibleOptionsChanged = !SequenceEqualAllowNull(_previousVisibleOptions, currentVisibleOptions);
        // Compared by string value, so an identical JSON text from a different source object
        // counts as unchanged.
        var imageHotspotChanged = _previousImageHotspotUrl != currentImageHotspotUrl
            || _previousImageHotspotsSource != currentImageHotspotsSource;
        var optionTipConfigChanged = _previousOptionTipConfig != currentOptionTipConfig;

        // 如果可见性状态由隐藏变为可见，需要重新设置默认值
        if (_previousVisibility == false && currentStatus == true)
        {
            // Reappearance after being hidden re-applies defaults. It is scheduled through
            // InvokeAsync because ShouldRender is synchronous, and the task is not awaited.
            InvokeAsync(async () => await SetDefaultValueIfNeeded());
        }

        // 任何一个状态发生变化都需要重新渲染
        if (needsRender || valueChanged || statusChanged || visibleOptionsChanged
            || imageHotspotChanged || optionTipConfigChanged)
        {
            // The new snapshot is stored before returning true, so the same state does not cause
            // another render.
            _previousValue = currentValue == null ? null : new List<string>(currentValue);
            _previousVisibility = currentStatus;
            _previousVisibleOptions = currentVisibleOptions == null ? null : new List<string>(currentVisibleOptions);
            _previousImageHotspotUrl = currentImageHotspotUrl;
            _previousImageHotspotsSource = currentImageHotspotsSource;
            _previousOptionTipConfig = currentOptionTipConfig;

            // Tips are reparsed only when their config text changed; the hotspot cache always
            // checks its own source.
            if (optionTipConfigChanged)
            {
                LoadOptionTips();
            }
            UpdateImageHotspotsCache();

            // 如果可见选项发生变化，处理当前答案的清理
            if (visibleOptionsChanged)
            {
                _logger.LogDebug($"选项可见性发生变化: {Question.display_name} - 新的可见选项: [{(currentVisibleOptions == null ? "全部可见" : string.Join(",", currentVisibleOptions))}]");

                // 直接在这里处理答案清理，避免异步调用问题
                InvokeAsync(async () =>
                {
                    // When the service reports no restriction, the full option subset is used, so
                    // nothing is removed. Example: visible [A,B] and answer [A,C] drop C and save
                    // [A].
                    var visibleOptionsList = currentVisibleOptions ?? Question.select_sorted_option_subset?.ToList() ?? new List<string>();
                    var currentAnswers = currentValue ?? new List<string>();

                    // 先检查当前选中的选项是否仍然可见，不可见的要移除
                    var validAnswers = currentAnswers.Where(answer => visibleOptionsList.Contains(answer)).ToList();
                    var invalidAnswers = currentAnswers.Where(answer => !visibleOptionsList.Contains(answer)).ToList();

                    if (invalidAnswers.Any())
                    {
                        _logger.LogDebug($"清理选项可见性变化导致的无效答案: {Question.display_name} - 无效答案: [{string.Join(",", invalidAnswers)}], 保留答案: [{string.Join(",", validAnswers)}]");

                        // 更新本地选中值
                        _selectedSet = new List<string>(validAnswers);

                        // 直接更新FormSetService中的值
                        if (FormSetService != null)
                        {
                            // Saved with rules triggered but related questions not synced, the
                            // same flags used when applying defaults.
                            var cleanupSucceeded = await SetQuestionValueSafeAsync(validAnswers, SubCardId, triggerRules: true, syncRelatedQuestions: false);
                            if (cleanupSucceeded)
                            {
                                FormSetService.NotifyQuestionValueChanged();
                            }
                        }

                        _logger.LogInformation($"选项可见性变化后答案已更新: {Question.display_name} - 最终答案: [{string.Join(",", validAnswers)}]");
                    }

                    // Runs whether or not anything was removed, so keyed controls pick up the new
                    // option list.
                    RefreshOptions();
                    StateHasChanged(); // 强制重新渲染
                });
            }

            return true;
        }

        // Nothing tracked changed, so Blazor skips this render.
        return false;
    }

    /// <summary>
    /// 安全的列表比较，处理null值
    /// </summary>
    private bool SequenceEqualAllowNull(List<string>? list1, List<string>? list2)
    {
        // Order-sensitive, and null is not equal to an empty list: null against [] counts as a
        // change.
        if (list1 == null && list2 == null) return true;
        if (list1 == null || list2 == null) return false;
        return list1.SequenceEqual(list2);
    }

    /// <summary>
    /// 设置默认值（如果需要）
    /// </summary>
    private async Task SetDefaultValueIfNeeded()
    {
        // 检查是否有默认值设置
        if (Question.select_default_option?.Any() != true)
            return;

        // 检查当前值是否为空或矛盾
        var questionValue = FormSetService!.GetQuestionValue(Question, SubCardId);
        // Applies the same empty test as initialization. Unlike initialization, it raises a change
        // notification after a successful save and refreshes the options.
        if (questionValue == null || (questionValue is List<string> list && list.Count == 0))
        {
            _selectedSet = new List<string>(Question.select_default_option);
            var setSucceeded = await SetQuestionValueSafeAsync(Question.select_default_option, SubCardId, triggerRules: true, syncRelatedQuestions: false);
            if (setSucceeded)
            {
                FormSetService.NotifyQuestionValueChanged();
            }
            
            // 重新刷新选项，确保只显示可见的选项
            RefreshOptions();
            
            _logger.LogInformation($"DorrinorFormQuestionSelect - {Question.display_name} - {Question.id} 重新显示时设置默认值: {string.Join(", ", Question.select_default_option)}");
        }
    }

    #endregion

    #region 生命周期方法

    /// <summary>
    /// 组件渲染完成后的回调
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);
    }

    /// <summary>
    /// 异步释放资源
    /// </summary>
    protected override async Task OnPageDisposedAsync()
    {
        await base.OnPageDisposedAsync();
        _logger.LogInformation($"DorrinorFormQuestionSelect - {Question.display_name} - {Question.id} 销毁");

        // 取消订阅全局刷新事件
        if (FormSetService != null)
        {
            // Must remove the same handler that was added at init, or the service would keep
            // calling HandleFormValueChanged after the component is gone.
            FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
        }
    }

    #endregion

    /// <summary>
    /// Returns false without a service. A null subCardId falls back to the cascaded SubCardId, and
    /// when triggerRules is false no confirmation is requested.
    /// </summary>
    private async Task<bool> SetQuestionValueSafeAsync(object? value, Guid? subCardId = null, bool triggerRules = true, bool syncRelatedQuestions = true)
    {
        if (FormSetService == null)
        {
            return false;
        }

        var targetSubCardId = subCardId ?? SubCardId;
        // When ConfirmAnswerClearAsync returns false, nothing is saved. The local selection is
        // reloaded from the service, keyed controls are rebuilt and one render is forced, so the
        // UI shows the stored answer again.
        if (triggerRules && !await ConfirmAnswerClearAsync(FormSetService, Question, value, targetSubCardId))
        {
            SyncSelectedSetFromService();
            RefreshOptions();
            _forceRenderOnce = true;
            await InvokeAsync(StateHasChanged);
            return false;
        }

        // Only reached after confirmation, or when rules are not triggered; callers treat true as
        // permission to notify the form.
        await FormSetService.SetQuestionValue(Question, value, targetSubCardId, triggerRules, syncRelatedQuestions);
        return true;
    }

    /// <summary>
    /// Resets both the selection and the diff baseline to the stored value, using an empty list
    /// when nothing is stored.
    /// </summary>
    private void SyncSelectedSetFromService()
    {
        _selectedSet = ConvertToStringList(FormSetService?.GetQuestionValue(Question, SubCardId)) ?? new List<string>();
        _previousSelectedSet = new List<string>(_selectedSet);
    }

    /// <summary>
    /// 将服务值转换为字符串列表（与 DisplayValue 属性一致的逻辑）
    /// </summary>
    private List<string>? ConvertToStringList(object? value)
    {
        // Null stays null, which callers such as HandleFormValueChanged read as no value rather
        // than an empty selection.
        if (value == null) return null;

        if (value is List<string> stringList)
        {
            // The list is copied so callers can change the result without touching the service's
            // list.
            return new List<string>(stringList);
        }

        if (value is IEnumerable<string> stringEnumerable && value is not string)
        {
            return stringEnumerable.ToList();
        }

        if (value is string singleValue)
        {
            if (string.IsNullOrEmpty(singleValue))
            {
                return new List<string>();
            }

            // Comma-separated text is split, trimmed and stripped of blanks: "A, B,,C" gives
            // [A,B,C], while "A" gives [A].
            return singleValue.Contains(',')
                ? singleValue.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToList()
                : new List<string> { singleValue };
        }

        // Any other type falls back to ToString, e.g. 5 gives ["5"], and an empty result gives [].
        var stringValue = value.ToString();
        return string.IsNullOrEmpty(stringValue) ? new List<string>() : new List<string> { stringValue };
    }
}
