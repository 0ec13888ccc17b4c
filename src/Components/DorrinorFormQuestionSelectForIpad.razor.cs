/*
 * Renders one select question of a form as a multiple-choice or single-choice widget, chosen by
 * Question.display_component: checkbox row or column, searchable dropdown, button row, image or 3D
 * hotspot viewer, or radio row or column. The answer is kept in _selectedSet and synced with the
 * cascaded IFormsetService, keyed by question and SubCardId. Each user handler updates
 * _selectedSet, writes a separate list through SetQuestionValue, then calls
 * NotifyQuestionValueChanged. Options in select_no_others_allowed are exclusive: picking one drops
 * the normal choices, and picking a normal option drops them. ShouldRender compares the stored
 * value, visibility and visible options with snapshots from its last allowed render. It clears the
 * answer when the question hides, reapplies defaults when it reappears, and prunes answers whose
 * options become hidden.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Models;
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Components.ImageHotspot;
using Dorrinor.FormSetLib.Components.Model3DHotspot;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.HtmlEditor;
using Dorrinor.Models;
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace Dorrinor.FormSetLib.Components;

public class DorrinorFormQuestionSelectForIpad : Base, IAsyncDisposable
{
    /// <summary>
    /// SVG path markup used as the select-all button's StartIcon; RenderSelectAllButton shows this
    /// one while not every visible option is selected.
    /// </summary>
    private const string CheckedBoxIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.11 0 2-.9 2-2V5c0-1.1-.89-2-2-2zm-9 14l-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";
    /// <summary>
    /// Used as the select-all StartIcon once _isAllSelected is true, when a click clears the
    /// selection.
    /// </summary>
    private const string EmptyBoxIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 5v14H5V5h14m0-2H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2z\"/>";

    /// <summary>
    /// Working copy of the answer. Handlers mutate it first and then pass SetQuestionValue a new
    /// list rather than this instance. Dropdown and hotspot viewers receive it directly as Value or
    /// SelectedIds.
    /// </summary>
    private List<string> _selectedSet = new();
    /// <summary>
    /// Items for the BootstrapBlazor dropdowns. Each item's IsDisabled is computed when the list is
    /// built, in OnPageInitializedAsync or RefreshOptions, and is not recomputed until the list is
    /// rebuilt.
    /// </summary>
    private List<SelectedItem> BootblazorOptions = new();
    /// <summary>
    /// Baseline for OnSelectedValuesChanged, which diffs against it to find options the dropdown
    /// just added. For example, previous [A] and new [A, None] give newly added [None].
    /// </summary>
    private List<string> _previousSelectedSet = new();

    /// <summary>
    /// Raw image_hotspots text the cached list was parsed from; UpdateImageHotspotsCache reparses
    /// only when Question.image_hotspots differs from it by string comparison.
    /// </summary>
    private string? _cachedImageHotspotsSource;
    /// <summary>
    /// Parsed hotspots handed to both hotspot viewers; null when Deserialize returns no config.
    /// </summary>
    private List<UnifiedHotspot>? _cachedImageHotspots;

    /// <summary>
    /// Snapshots recorded by ShouldRender at its last allowed render and compared with live service
    /// state to decide whether to render and which side effects to start.
    /// </summary>
    private List<string>? _previousValue;
    private bool? _previousVisibility;
    /// <summary>
    /// Question and sub-card identity of the snapshot; when either differs, ShouldRender resets
    /// every snapshot and renders.
    /// </summary>
    private Guid _previousQuestionId;
    private Guid? _previousSubCardId;
    private List<string>? _previousVisibleOptions;

    /// <summary>
    /// Counter mixed into the radio group's key. Incrementing it makes Blazor discard and recreate
    /// the MudRadioGroup instead of updating it in place.
    /// </summary>
    private int _radioGroupKey;

    [Inject]
    private ILogger<DorrinorFormQuestionSelectForIpad> _logger { get; set; } = null!;

    [Inject]
    private ILoggerFactory inj_loggerFactory { get; set; } = null!;

    [Inject]
    private IJSRuntime inj_jsRuntime { get; set; } = null!;

    [Inject]
    private MudBlazor.ISnackbar inj_snackbar { get; set; } = null!;

    [Inject]
    private MudBlazor.IDialogService inj_dialogService { get; set; } = null!;

    [Inject]
    private IStaticDataService inj_staticDataService { get; set; } = null!;

    [Inject]
    private IConfiguration inj_configuration { get; set; } = null!;

    [Inject]
    private IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = null!;

    [CascadingParameter(Name = "FormSetService")]
    [EditorRequired]
    public IFormsetService FormSetService { get; set; } = null!;

    [CascadingParameter(Name = "SubCardId")]
    [EditorRequired]
    public Guid? SubCardId { get; set; }

    [Parameter]
    [EditorRequired]
    public form_question Question { get; set; } = null!;

    [Parameter]
    public bool ShowSelectAllButton { get; set; } = false;

    [Parameter]
    public AdaptiveDeviceType AdaptiveDeviceType { get; set; }

    [Parameter]
    public bool IsInTable { get; set; } = false;

    private List<string> Options
    {
        // Recomputed on every access: the sorted options filtered through IsOptionVisible, which
        // queries the service once per option, so every loop over Options repeats that filtering.
        get
        {
            var options = Question.select_sorted_option_subset?.ToList() ?? new List<string>();
            return options.Where(option => IsOptionVisible(option)).ToList();
        }
    }

    /// <summary>
    /// A cascaded value wins outright, including false; only when nothing is cascaded does the
    /// event status decide.
    /// </summary>
    [CascadingParameter(Name = "IsReadOnly")]
    private bool? IsReadOnlyOverride { get; set; }

    /// <summary>
    /// Without an override, read-only only when the patient event status equals one of the two
    /// listed values; a null service or event yields false.
    /// </summary>
    private bool IsReadOnly => IsReadOnlyOverride ?? (FormSetService?.PatientEvent?.event_status == "已审核" || FormSetService?.PatientEvent?.event_status == "已归档");

    /// <summary>
    /// Width percentage, defaulting to 100 when text_width is null.
    /// </summary>
    private string _style => $"width: {Question.text_width ?? 100}%";
    /// <summary>
    /// True only for a non-empty selection that contains every visible option; an empty selection
    /// is never "all selected", even when Options is empty.
    /// </summary>
    private bool _isAllSelected => _selectedSet.Count > 0 && Options.All(option => _selectedSet.Contains(option));
    /// <summary>
    /// Read from the service on every access and normalised by ConvertToStringList; null when the
    /// service or the stored value is null.
    /// </summary>
    private List<string>? DisplayValue => ConvertToStringList(FormSetService?.GetQuestionValue(Question, SubCardId));
    /// <summary>
    /// Null when the service is null; only an explicit false hides the question.
    /// </summary>
    private bool? QuestionDisplayStatus => FormSetService?.TryGetQuestionStatus(Question, SubCardId);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A hidden question emits nothing, not even the grid column; null status falls through and
        // renders.
        if (QuestionDisplayStatus == false)
            return;

        builder.OpenElement(0, "div");
        // Column width comes from integer division, for example ratio 2 gives col-6 and ratio 5
        // gives col-2, so placeholder_width_ratio must be non-zero.
        builder.AddAttribute(1, "class", IsInTable ? "" : $"col-{12 / Question.placeholder_width_ratio}");
        // The offset applies only outside tables; for example, offset 20 appends "
        // margin-left:20px;".
        var offsetStyle = IsInTable || !Question.offset.HasValue ? "" : $" margin-left:{Question.offset}px;";
        builder.AddAttribute(2, "style", "padding: 6px 8px;margin-bottom:1.1rem;" + offsetStyle);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "style", "width: 100%;");

        // Inside a table no title row is rendered.
        if (!IsInTable)
        {
            builder.OpenComponent<MudText>(5);
            builder.AddAttribute(6, "ChildContent", (RenderFragment)RenderTitle);
            builder.CloseComponent();
        }

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "question-content");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "style", "margin-top: 0.4rem;width:100%;");

        // label_text appears either as a tip label or as HTML, depending on is_tip_label.
        if (Question.is_show_label)
        {
            if (Question.is_tip_label)
            {
                builder.OpenComponent<DorrinorQuestionTipLabel>(11);
                builder.AddComponentParameter(12, "LabelText", Question.label_text);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<MudHtmlViewer>(13);
                builder.AddComponentParameter(14, "Html", Question.label_text);
                builder.CloseComponent();
            }
        }

        builder.OpenElement(15, "div");

        if (!string.IsNullOrEmpty(Question.prefix_text))
        {
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "mr-2");
            builder.AddContent(18, Question.prefix_text);
            builder.CloseElement();
        }

        // Regions give each renderer its own sequence-number scope, so both renderers can number
        // from 0 without clashing with the numbers in this method.
        if (Question.select_is_multiple_choice)
        {
            builder.OpenRegion(19);
            RenderMultipleChoice(builder);
            builder.CloseRegion();
        }
        else
        {
            builder.OpenRegion(20);
            RenderSingleChoice(builder);
            builder.CloseRegion();
        }

        if (!string.IsNullOrEmpty(Question.suffix_text))
        {
            builder.OpenElement(21, "span");
            builder.AddAttribute(22, "class", "ml-2");
            builder.AddContent(23, Question.suffix_text);
            builder.CloseElement();
        }

        // Five closes unwind the divs opened above, innermost first.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderTitle(RenderTreeBuilder builder)
    {
        // Required questions get a red asterisk before the display name.
        if (Question.is_required)
        {
            builder.AddMarkupContent(0, "<span style=\"color:red\">* </span>");
        }

        builder.AddContent(1, Question.display_name);

        // Admins also see the question id after the name.
        if (IsCurrentUserAdmin)
        {
            builder.OpenElement(2, "span");
            builder.AddContent(3, " - ");
            builder.AddContent(4, Question.id);
            builder.CloseElement();
        }
    }

    private void RenderMultipleChoice(RenderTreeBuilder builder)
    {
        // An unrecognised display_component renders nothing here; OnPageInitializedAsync fills a
        // null value with checkbox-row.
        switch (Question.display_component)
        {
            case "checkbox-row":
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "d-flex flex-column");
                if (ShowSelectAllButton)
                {
                    RenderSelectAllButton(builder, 2);
                }
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "d-flex flex-row flex-wrap");
                // RenderCheckBox wraps each checkbox in its own region, so reusing sequence 5 for
                // every option is valid.
                foreach (var option in Options)
                {
                    RenderCheckBox(builder, 5, option);
                }
                builder.CloseElement();
                builder.CloseElement();
                break;

            case "checkbox-column":
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "d-flex flex-column gap-2");
                if (ShowSelectAllButton)
                {
                    RenderSelectAllButton(builder, 8);
                }
                foreach (var option in Options)
                {
                    RenderCheckBox(builder, 9, option);
                }
                builder.CloseElement();
                break;

            case "dropdownlist":
                // Bound directly to _selectedSet. ValueChanged replaces the list with the
                // component's list and then runs OnSelectedValuesChanged, which enforces exclusive
                // options by diffing against the previous snapshot.
                builder.OpenComponent<MultiSelect<List<string>>>(10);
                builder.AddComponentParameter(11, "Items", BootblazorOptions);
                builder.AddComponentParameter(12, "ShowSearch", true);
                builder.AddComponentParameter(13, "IsDisabled", IsReadOnly);
                builder.AddComponentParameter(14, "Value", _selectedSet);
                builder.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<List<string>>(this, async value =>
                {
                    _selectedSet = value;
                    await OnSelectedValuesChanged();
                }));
                builder.AddComponentParameter(16, "ValueExpression", (System.Linq.Expressions.Expression<Func<List<string>>>)(() => _selectedSet));
                builder.CloseComponent();
                break;

            case "button-row":
                // Multi-choice buttons toggle membership through ToggleOption, are drawn filled
                // when selected, and are disabled by the exclusivity rules or read-only state.
                RenderButtonGroup(builder, 17, ToggleOption, IsSelected, option => IsOptionDisabled(option) || IsReadOnly);
                break;

            case "image-hotspot":
                // The last argument true marks the viewer as multi-select.
                RenderHotspotViewer<ImageHotspotViewer>(builder, 18, "ImageUrl", true);
                break;

            case "model3d-hotspot":
                RenderHotspotViewer<Model3DHotspotViewer>(builder, 19, "ModelUrl", true);
                break;
        }
    }

    private void RenderSingleChoice(RenderTreeBuilder builder)
    {
        // The radio, dropdown and button variants read the answer from DisplayValue, which comes
        // from the service; the hotspot variants use _selectedSet.
        switch (Question.display_component)
        {
            case "radio-row":
                RenderRadioGroup(builder, 0, "d-flex flex-row flex-wrap");
                break;

            case "radio-column":
                RenderRadioGroup(builder, 1, "rg-radio-column");
                break;

            case "dropdownlist":
                builder.OpenComponent<Select<string>>(2);
                builder.AddComponentParameter(3, "Items", BootblazorOptions);
                builder.AddComponentParameter(4, "ShowSearch", true);
                // Only the first stored value is shown, so an answer holding several values
                // displays its first entry.
                builder.AddComponentParameter(5, "Value", DisplayValue?.FirstOrDefault());
                builder.AddComponentParameter(6, "IsDisabled", IsReadOnly);
                builder.AddComponentParameter(7, "IsClearable", true);
                // Clearing and choosing an item go to separate handlers.
                builder.AddComponentParameter(8, "OnClearAsync", (Func<Task>)OnSingleClearAsync);
                builder.AddComponentParameter(9, "OnSelectedItemChanged", (Func<SelectedItem, Task>)OnSingleValueChanged);
                builder.CloseComponent();
                break;

            case "button-row":
                // IsOptionDisabled is not consulted here, so only read-only state disables a
                // button. Clicking the active button clears the answer in OnValueChanged.
                RenderButtonGroup(builder, 10, OnValueChanged, option => DisplayValue?.Contains(option) ?? false, _ => IsReadOnly);
                break;

            case "image-hotspot":
                RenderHotspotViewer<ImageHotspotViewer>(builder, 11, "ImageUrl", false);
                break;

            case "model3d-hotspot":
                RenderHotspotViewer<Model3DHotspotViewer>(builder, 12, "ModelUrl", false);
                break;
        }
    }

    private void RenderSelectAllButton(RenderTreeBuilder builder, int sequence)
    {
        // The label and icon both flip on _isAllSelected, so when every visible option is selected
        // the button offers to clear.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-2");
        builder.OpenComponent<MudButton>(2);
        builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleSelectAll));
        builder.AddComponentParameter(4, "Variant", MudBlazor.Variant.Outlined);
        builder.AddComponentParameter(5, "Color", MudBlazor.Color.Primary);
        builder.AddComponentParameter(6, "Size", MudBlazor.Size.Large);
        builder.AddComponentParameter(7, "StartIcon", _isAllSelected ? EmptyBoxIcon : CheckedBoxIcon);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(content =>
        {
            content.AddContent(9, _isAllSelected ? "取消全选" : "全选");
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderCheckBox(RenderTreeBuilder builder, int sequence, string option)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudCheckBox<bool>>(0);
        builder.AddComponentParameter(1, "Label", option);
        builder.AddComponentParameter(2, "Value", IsSelected(option));
        // The lambda captures option, so each checkbox reports its own option together with the
        // new checked state.
        builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => OnCheckboxChanged(option, value)));
        builder.AddComponentParameter(4, "Color", MudBlazor.Color.Primary);
        // Disabled by the exclusivity rules in IsOptionDisabled or by read-only state.
        builder.AddComponentParameter(5, "Disabled", IsOptionDisabled(option) || IsReadOnly);
        builder.AddComponentParameter(6, "Dense", true);
        builder.AddComponentParameter(7, "Size", MudBlazor.Size.Large);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderButtonGroup(RenderTreeBuilder builder, int sequence, Func<string, Task> onClick, Func<string, bool> isActive, Func<string, bool> isDisabled)
    {
        // Shared by single and multi choice: callers supply the click action, the
        // filled-versus-outlined test and the disabled test, and one MudButton is produced per
        // visible option.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudButtonGroup>(0);
        builder.AddComponentParameter(1, "Color", MudBlazor.Color.Primary);
        builder.AddComponentParameter(2, "OverrideStyles", false);
        builder.AddComponentParameter(3, "Variant", MudBlazor.Variant.Outlined);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(group =>
        {
            foreach (var option in Options)
            {
                group.OpenComponent<MudButton>(5);
                group.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => onClick(option)));
                group.AddComponentParameter(7, "Color", MudBlazor.Color.Primary);
                group.AddComponentParameter(8, "Variant", isActive(option) ? MudBlazor.Variant.Filled : MudBlazor.Variant.Outlined);
                group.AddComponentParameter(9, "Disabled", isDisabled(option));
                group.AddComponentParameter(10, "Size", MudBlazor.Size.Large);
                group.AddAttribute(11, "ChildContent", (RenderFragment)(content =>
                {
                    content.AddContent(12, option);
                }));
                group.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderRadioGroup(RenderTreeBuilder builder, int sequence, string cssClass)
    {
        // The group gets no ValueChanged binding; selection is driven by the mousedown handler on
        // each option's wrapper div.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudRadioGroup<string>>(0);
        builder.AddComponentParameter(1, "Value", DisplayValue?.FirstOrDefault());
        builder.AddComponentParameter(2, "Class", cssClass);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(group =>
        {
            foreach (var option in Options)
            {
                group.OpenElement(4, "div");
                // HandleRadioMouseDown receives each press; the default action and propagation of
                // that mousedown are both suppressed.
                group.AddAttribute(5, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, e => HandleRadioMouseDown(option, e)));
                group.AddEventPreventDefaultAttribute(6, "onmousedown", true);
                group.AddEventStopPropagationAttribute(7, "onmousedown", true);
                group.OpenComponent<MudRadio<string>>(8);
                group.AddComponentParameter(9, "Size", MudBlazor.Size.Large);
                group.AddComponentParameter(10, "Value", option);
                group.AddComponentParameter(11, "Color", MudBlazor.Color.Primary);
                group.AddComponentParameter(12, "Disabled", IsOptionDisabled(option) || IsReadOnly);
                group.AddAttribute(13, "ChildContent", (RenderFragment)(content =>
                {
                    content.AddContent(14, option);
                }));
                group.CloseComponent();
                group.CloseElement();
            }
        }));
        // The key includes _radioGroupKey, so each increment, on a radio deselect or in
        // RefreshOptions, recreates the group on the next render.
        builder.SetKey($"{Question.id}_{_radioGroupKey}");
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderHotspotViewer<TViewer>(RenderTreeBuilder builder, int sequence, string urlParameter, bool isMultiSelect)
        where TViewer : Microsoft.AspNetCore.Components.IComponent
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<TViewer>(0);
        builder.AddComponentParameter(1, urlParameter, Question.image_hotspot_url);
        // The hotspots come from the cache refreshed in OnParametersSetAsync, not parsed on each
        // render.
        builder.AddComponentParameter(2, "Hotspots", _cachedImageHotspots);
        builder.AddComponentParameter(3, "SelectedIds", _selectedSet);
        builder.AddComponentParameter(4, "IsMultiSelect", isMultiSelect);
        builder.AddComponentParameter(5, "IsReadOnly", IsReadOnly);
        builder.AddComponentParameter(6, "OnSelectionChanged", EventCallback.Factory.Create<List<string>>(this, OnImageHotspotSelectionChanged));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        // Each parameter set resets the dropdown diff baseline to the current selection.
        _previousSelectedSet = new List<string>(_selectedSet);
    }

    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();
        // The hotspots are reparsed only if image_hotspots changed since the last parse.
        UpdateImageHotspotsCache();
    }

    protected override async Task OnPageInitializedAsync()
    {
        await base.OnPageInitializedAsync();
        _logger.LogInformation($"DorrinorFormQuestionSelect - {Question.display_name} - {Question.id} 初始化");

        if (FormSetService != null)
        {
            // Subscribes to value changes anywhere in the form so this question can resync;
            // OnPageDisposedAsync removes the handler.
            FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
        }

        if (Question.display_component == null)
        {
            // A missing display_component is written onto the shared Question object itself.
            Question.display_component = Question.select_is_multiple_choice ? "checkbox-row" : "radio-row";
        }

        // The working set and the diff baseline both start from the stored answer, or from an
        // empty list when there is none.
        var existingValue = ConvertToStringList(FormSetService!.GetQuestionValue(Question, SubCardId)) ?? new List<string>();
        _selectedSet = new List<string>(existingValue);
        _previousSelectedSet = new List<string>(existingValue);

        var currentValue = FormSetService.GetQuestionValue(Question, SubCardId);
        // Defaults apply only when the stored value is null or an empty List<string>. An empty
        // string or another empty collection type does not count.
        if (Question.select_default_option?.Any() == true && (currentValue == null || (currentValue is List<string> list && list.Count == 0)))
        {
            _selectedSet = new List<string>(Question.select_default_option);
            // The question's own default list is written to the service, while _selectedSet holds
            // a copy of it.
            await FormSetService.SetQuestionValue(Question, Question.select_default_option, SubCardId);
            _logger.LogInformation($"DorrinorFormQuestionSelect - {Question.display_name} - {Question.id} 设置默认值: {string.Join(", ", Question.select_default_option)}");
        }

        var (nagetiveTerms, selectedNagetiveTerms, hasSelectedNagetiveTerm, hasSelections) = GetNagetiveTermsInfo();
        // Dropdown items start with the same disable rule as IsOptionDisabled, evaluated once
        // against the selection loaded above.
        BootblazorOptions = Question.select_sorted_option_subset?.Where(option => IsOptionVisible(option)).Select(option => new SelectedItem
        {
            Text = option,
            Value = option,
            IsDisabled = hasSelectedNagetiveTerm
                ? !selectedNagetiveTerms.Any(term => option == term)
                : hasSelections
                    ? nagetiveTerms.Any(term => option == term)
                    : false
        }).ToList() ?? new List<SelectedItem>();
    }

    /// <summary>
    /// Runs on every value change in the form, not only this question's. It adopts the stored
    /// answer only when it differs in content or order, and a null stored value keeps the current
    /// selection. Every call rebuilds the dropdown items and bumps the radio key through
    /// RefreshOptions. InvokeAsync then schedules the render on the component's dispatcher, and
    /// ShouldRender still decides whether it happens.
    /// </summary>
    private void HandleFormValueChanged()
    {
        var newValue = ConvertToStringList(FormSetService?.GetQuestionValue(Question, SubCardId));
        if (newValue != null && !SequenceEqualAllowNull(_selectedSet, newValue))
        {
            _selectedSet = new List<string>(newValue);
        }
        RefreshOptions();
        InvokeAsync(StateHasChanged);
    }

    private (List<string> nagetiveTerms, List<string> selectedNagetiveTerms, bool hasSelectedNagetiveTerm, bool hasSelections) GetNagetiveTermsInfo()
    {
        // Exclusivity state against _selectedSet: the configured exclusive list (empty when null),
        // which of those are selected, and two flags. For example, exclusive [None] with selection
        // [None] gives ([None], [None], true, true).
        var nagetiveTerms = Question.select_no_others_allowed ?? new List<string>();
        var selectedNagetiveTerms = nagetiveTerms.Where(term => _selectedSet.Any(s => s == term)).ToList();
        var hasSelectedNagetiveTerm = selectedNagetiveTerms.Count > 0;
        var hasSelections = _selectedSet.Count > 0;
        return (nagetiveTerms, selectedNagetiveTerms, hasSelectedNagetiveTerm, hasSelections);
    }

    private bool IsOptionVisible(string option)
    {
        // A null list from the service means every option is visible; otherwise only the listed
        // options are.
        var visibleOptions = FormSetService?.GetQuestionVisibleOptions(Question, SubCardId);
        return visibleOptions == null || visibleOptions.Contains(option);
    }

    private bool IsOptionDisabled(string option)
    {
        // With any exclusive option selected, everything except the selected exclusive options is
        // disabled. Otherwise, once anything is selected, the exclusive options are disabled. With
        // nothing selected, everything is enabled. For example, with exclusive [None], selection
        // [A] disables None, and selection [None] disables every other option.
        var (nagetiveTerms, selectedNagetiveTerms, hasSelectedNagetiveTerm, hasSelections) = GetNagetiveTermsInfo();

        if (hasSelectedNagetiveTerm)
        {
            return !selectedNagetiveTerms.Any(term => option == term);
        }

        if (hasSelections)
        {
            return nagetiveTerms.Any(term => option == term);
        }

        return false;
    }

    private bool IsSelected(string option) => _selectedSet.Contains(option);

    private async Task OnCheckboxChanged(string option, bool isChecked)
    {
        if (IsReadOnly) return;

        if (isChecked)
        {
            // Duplicates are never added, and exclusivity runs only for a fresh addition.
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

        // The service receives a new list, separate from _selectedSet.
        await FormSetService!.SetQuestionValue(Question, new List<string>(_selectedSet), SubCardId);
        FormSetService.NotifyQuestionValueChanged();
    }

    private async Task OnSelectedValuesChanged()
    {
        if (IsReadOnly) return;

        if (Question.select_no_others_allowed?.Any() == true)
        {
            // Only options missing from the baseline count as new, handled in the order the
            // dropdown lists them. For example, with exclusive [None], previous [A] and new [A,
            // None], adding None removes A and leaves [None].
            var newlyAdded = _selectedSet.Except(_previousSelectedSet).ToList();
            foreach (var newOption in newlyAdded)
            {
                HandleExclusiveOptions(newOption);
            }
        }

        // The baseline is updated before the write, so the next dropdown change diffs against this
        // result.
        _previousSelectedSet = new List<string>(_selectedSet);
        await FormSetService!.SetQuestionValue(Question, new List<string>(_selectedSet), SubCardId);
        FormSetService.NotifyQuestionValueChanged();
        // Rebuilds the dropdown items so their IsDisabled reflects the new selection.
        RefreshOptions();
    }

    private async Task OnSingleClearAsync()
    {
        if (IsReadOnly) return;

        _selectedSet.Clear();
        await FormSetService!.SetQuestionValue(Question, new List<string>(), SubCardId);
        FormSetService.NotifyQuestionValueChanged();
        RefreshOptions();
    }

    private async Task OnSingleValueChanged(SelectedItem value)
    {
        // A non-null item stores its Text, not its Value; for items built here both are the option
        // string. A null item clears the answer the same way OnSingleClearAsync does.
        if (IsReadOnly) return;

        if (value != null)
        {
            _selectedSet = new List<string> { value.Text };
            await FormSetService!.SetQuestionValue(Question, new List<string> { value.Text }, SubCardId);
            FormSetService.NotifyQuestionValueChanged();
            RefreshOptions();
        }
        else
        {
            _selectedSet.Clear();
            await FormSetService!.SetQuestionValue(Question, new List<string>(), SubCardId);
            FormSetService.NotifyQuestionValueChanged();
            RefreshOptions();
        }
    }

    private async Task OnValueChanged(string? newValue)
    {
        if (IsReadOnly) return;

        // Clicking the option already stored first in the service clears the answer; any other
        // click replaces the answer with that option.
        var currentValue = DisplayValue?.FirstOrDefault();
        if (currentValue == newValue)
        {
            _selectedSet.Clear();
            // When GetQuestionValue returned a List<string>, ConvertToStringList hands back that
            // same instance and this clears it; otherwise it clears a new copy.
            DisplayValue?.Clear();
            await FormSetService!.SetQuestionValue(Question, new List<string>(), SubCardId);
            FormSetService.NotifyQuestionValueChanged();
        }
        else
        {
            _selectedSet = new List<string> { newValue };
            await FormSetService!.SetQuestionValue(Question, new List<string> { newValue }, SubCardId);
            FormSetService.NotifyQuestionValueChanged();
        }
    }

    private async Task HandleRadioMouseDown(string option, MouseEventArgs e)
    {
        if (IsReadOnly) return;

        // Focus is removed through a JS helper before the value changes. A disconnected circuit is
        // ignored silently, and other JS errors are logged; in both cases the value update below
        // still runs.
        try
        {
            var module = await GetDorrinorFormHelpersModuleAsync();
            await module.InvokeVoidAsync("blurActiveElement");
        }
        catch (JSDisconnectedException)
        {
        }
        catch (JSException jsEx)
        {
            _logger.LogWarning(jsEx, "移除焦点时发生 JS 异常，已忽略以继续执行");
        }

        // Same toggle rule as OnValueChanged: pressing the stored option clears it, and pressing
        // any other option selects it alone.
        var currentValue = DisplayValue?.FirstOrDefault();
        if (currentValue == option)
        {
            _selectedSet.Clear();
            DisplayValue?.Clear();
            // Bumping the key rebuilds the radio group, so it drops its internal checked state for
            // the deselected option.
            _radioGroupKey++;
            await FormSetService!.SetQuestionValue(Question, new List<string>(), SubCardId);
            FormSetService.NotifyQuestionValueChanged();
        }
        else
        {
            _selectedSet = new List<string> { option };
            await FormSetService!.SetQuestionValue(Question, new List<string> { option }, SubCardId);
            FormSetService.NotifyQuestionValueChanged();
        }
    }

    private async Task ToggleOption(string option)
    {
        if (IsReadOnly) return;

        // Removing an option needs no exclusivity check; only an addition can evict conflicting
        // options.
        if (_selectedSet.Contains(option))
        {
            _selectedSet.Remove(option);
        }
        else
        {
            _selectedSet.Add(option);
            HandleExclusiveOptions(option);
        }

        await FormSetService!.SetQuestionValue(Question, new List<string>(_selectedSet), SubCardId);
        FormSetService.NotifyQuestionValueChanged();
    }

    private async Task ToggleSelectAll()
    {
        if (IsReadOnly) return;

        // Select all replaces the current selection, including hidden options, with every visible
        // option that is not exclusive. For example, options [A, B, None] with exclusive [None]
        // give [A, B].
        if (_isAllSelected)
        {
            _selectedSet.Clear();
        }
        else
        {
            _selectedSet.Clear();
            foreach (var option in Options)
            {
                if (!(Question.select_no_others_allowed?.Contains(option) ?? false))
                {
                    _selectedSet.Add(option);
                }
            }
        }

        await FormSetService!.SetQuestionValue(Question, new List<string>(_selectedSet), SubCardId);
        FormSetService.NotifyQuestionValueChanged();
    }

    private List<UnifiedHotspot>? ParseImageHotspots(string? hotspotsJson)
    {
        // Returns the Hotspots of the deserialized config, or null when Deserialize returns no
        // config; the logger is passed to Deserialize.
        var config = UnifiedHotspotHelper.Deserialize(hotspotsJson, _logger);
        return config?.Hotspots;
    }

    private void UpdateImageHotspotsCache()
    {
        if (_cachedImageHotspotsSource == Question.image_hotspots)
            return;

        _cachedImageHotspotsSource = Question.image_hotspots;
        _cachedImageHotspots = ParseImageHotspots(_cachedImageHotspotsSource);
    }

    private async Task OnImageHotspotSelectionChanged(List<string> newSelection)
    {
        // The viewer reports its whole new selection, and only the last element is treated as the
        // new pick for exclusivity. For example, with exclusive [None], the selection [A, None]
        // becomes [None].
        if (IsReadOnly) return;

        _selectedSet = new List<string>(newSelection);

        if (newSelection.Count > 0 && Question.select_no_others_allowed?.Any() == true)
        {
            var latestSelected = newSelection.Last();
            HandleExclusiveOptions(latestSelected);
        }

        await FormSetService!.SetQuestionValue(Question, new List<string>(_selectedSet), SubCardId);
        FormSetService.NotifyQuestionValueChanged();
    }

    private void HandleExclusiveOptions(string changedOption)
    {
        // Mutates only _selectedSet and is a no-op for a null or empty option or when no exclusive
        // list is configured. An exclusive pick removes every non-exclusive selection and keeps
        // the other exclusive ones; a normal pick removes every exclusive selection. The option
        // passed in is never removed, because it belongs to the group that is kept.
        if (string.IsNullOrEmpty(changedOption)) return;

        var nagetiveTerms = Question.select_no_others_allowed ?? new List<string>();
        if (!nagetiveTerms.Any()) return;

        var isNagetiveTermChanged = nagetiveTerms.Any(term => changedOption == term);

        if (isNagetiveTermChanged)
        {
            // ToList builds the removal list first, so the loop never modifies the list it is
            // enumerating.
            var termsToRemove = _selectedSet.Where(item => !nagetiveTerms.Any(term => item == term)).ToList();
            foreach (var term in termsToRemove)
            {
                _selectedSet.Remove(term);
            }
        }
        else
        {
            var nagetiveTermsToRemove = _selectedSet.Where(item => nagetiveTerms.Any(term => item == term)).ToList();
            foreach (var term in nagetiveTermsToRemove)
            {
                _selectedSet.Remove(term);
            }
        }
    }

    private void RefreshOptions()
    {
        // Rebuilds the dropdown items from the currently visible options using the exclusivity
        // disable rule, and always bumps _radioGroupKey, so each call also recreates the radio
        // group on the next render.
        if (BootblazorOptions == null)
            return;

        var (nagetiveTerms, selectedNagetiveTerms, hasSelectedNagetiveTerm, hasSelections) = GetNagetiveTermsInfo();
        var visibleOptions = Question.select_sorted_option_subset?.Where(option => IsOptionVisible(option)).ToList() ?? new List<string>();

        BootblazorOptions = visibleOptions.Select(option => new SelectedItem
        {
            Text = option,
            Value = option,
            IsDisabled = hasSelectedNagetiveTerm
                ? !selectedNagetiveTerms.Any(term => option == term)
                : hasSelections
                    ? nagetiveTerms.Any(term => option == term)
                    : false
        }).ToList();

        _radioGroupKey++;

        _logger.LogDebug($"RefreshOptions: {Question.display_name} - 可见选项: [{string.Join(",", visibleOptions)}], 当前选中: [{string.Join(",", _selectedSet)}]");
    }

    protected override bool ShouldRender()
    {
        // Renders only when question identity, stored value, visibility or the visible option list
        // differs from the snapshot. The side effects it starts go through InvokeAsync and run
        // after this method returns.
        var currentValue = DisplayValue;
        var currentVisibility = QuestionDisplayStatus;
        var questionVisibleOptions = FormSetService?.GetQuestionVisibleOptions(Question, SubCardId);

        // A new question or sub-card resets every snapshot and renders without running any of the
        // transition side effects below.
        var questionChanged = _previousQuestionId != Question.id ||
                              _previousSubCardId != SubCardId;

        if (questionChanged)
        {
            _previousQuestionId = Question.id;
            _previousSubCardId = SubCardId;
            _previousValue = currentValue != null ? new List<string>(currentValue) : null;
            _previousVisibility = currentVisibility;
            _previousVisibleOptions = questionVisibleOptions != null ? new List<string>(questionVisibleOptions) : null;
            return true;
        }

        var valueChanged = !SequenceEqualAllowNull(_previousValue, currentValue);
        var visibilityChanged = _previousVisibility != currentVisibility;

        var visibleOptionsChanged = !SequenceEqualAllowNull(_previousVisibleOptions, questionVisibleOptions);

        // Only an explicit true-to-false change counts; null to false does not. A non-empty answer
        // is then cleared in the service, so a hidden question keeps no value.
        if (visibilityChanged && _previousVisibility == true && currentVisibility == false)
        {
            if (currentValue?.Count > 0)
            {
                _selectedSet.Clear();
                InvokeAsync(async () =>
                {
                    if (FormSetService != null)
                    {
                        await FormSetService.SetQuestionValue(Question, new List<string>(), SubCardId);
                        FormSetService.NotifyQuestionValueChanged();
                        RefreshOptions();
                    }
                });
            }
        }

        // Only an explicit false-to-true change counts; the defaults are reapplied if the answer
        // is empty.
        if (visibilityChanged && _previousVisibility == false && currentVisibility == true)
        {
            InvokeAsync(async () => await SetDefaultValueIfNeeded());
        }

        if (valueChanged || visibilityChanged || visibleOptionsChanged)
        {
            // All three snapshots are retaken whenever any one of them changed.
            _previousValue = currentValue != null ? new List<string>(currentValue) : null;
            _previousVisibility = currentVisibility;
            _previousVisibleOptions = questionVisibleOptions != null ? new List<string>(questionVisibleOptions) : null;

            if (visibleOptionsChanged)
            {
                _logger.LogDebug($"选项可见性发生变化: {Question.display_name} - 新的可见选项: [{(questionVisibleOptions == null ? "全部可见" : string.Join(",", questionVisibleOptions))}]");
                InvokeAsync(async () =>
                {
                    // With a null visible list, all sorted options count as visible. The answer
                    // captured above is pruned to the visible options; for example, visible [A, B]
                    // and answer [A, C] write back [A].
                    var currentVisibleOptionsList = questionVisibleOptions ?? Question.select_sorted_option_subset?.ToList() ?? new List<string>();
                    var currentAnswers = currentValue ?? new List<string>();
                    var validAnswers = currentAnswers.Where(answer => currentVisibleOptionsList.Contains(answer)).ToList();
                    var invalidAnswers = currentAnswers.Where(answer => !currentVisibleOptionsList.Contains(answer)).ToList();

                    if (invalidAnswers.Any())
                    {
                        _logger.LogDebug($"清理选项可见性变化导致的无效答案: {Question.display_name} - 无效答案: [{string.Join(",", invalidAnswers)}], 保留答案: [{string.Join(",", validAnswers)}]");

                        _selectedSet = new List<string>(validAnswers);
                        if (FormSetService != null)
                        {
                            await FormSetService.SetQuestionValue(Question, validAnswers, SubCardId);
                            FormSetService.NotifyQuestionValueChanged();
                        }

                        _logger.LogInformation($"选项可见性变化后答案已更新: {Question.display_name} - 最终答案: [{string.Join(",", validAnswers)}]");
                    }

                    // Runs whether or not anything was pruned, then requests a render that
                    // ShouldRender compares against the snapshot just taken.
                    RefreshOptions();
                    StateHasChanged();
                });
            }

            return true;
        }

        return false;
    }

    private bool SequenceEqualAllowNull(List<string>? list1, List<string>? list2)
    {
        // Comparison is order-sensitive: [A, B] and [B, A] differ. Two nulls are equal, and null
        // never equals an empty list.
        if (list1 == null && list2 == null) return true;
        if (list1 == null || list2 == null) return false;
        return list1.SequenceEqual(list2);
    }

    private async Task SetDefaultValueIfNeeded()
    {
        // Uses the same emptiness test as initialization, so only a null value or an empty
        // List<string> receives the defaults; this path also notifies and refreshes the options.
        if (Question.select_default_option?.Any() != true) return;

        var currentValue = FormSetService!.GetQuestionValue(Question, SubCardId);
        if (currentValue == null || (currentValue is List<string> list && list.Count == 0))
        {
            _selectedSet = new List<string>(Question.select_default_option);
            await FormSetService.SetQuestionValue(Question, Question.select_default_option, SubCardId);
            FormSetService.NotifyQuestionValueChanged();
            RefreshOptions();
            _logger.LogInformation($"DorrinorFormQuestionSelect - {Question.display_name} - {Question.id} 重新显示时设置默认值: {string.Join(", ", Question.select_default_option)}");
        }
    }

    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        return base.OnAfterRenderAsync(firstRender);
    }

    protected override async Task OnPageDisposedAsync()
    {
        // Removes the handler added at initialization, on the same cascaded service instance if it
        // is still the one set.
        await base.OnPageDisposedAsync();
        _logger.LogInformation($"DorrinorFormQuestionSelect - {Question.display_name} - {Question.id} 销毁");
        if (FormSetService != null)
        {
            FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
        }
    }

    private List<string>? ConvertToStringList(object? value)
    {
        // Normalises stored answers: null stays null, a List<string> is returned as the same
        // instance, and other string sequences are copied. A string is split on commas, trimmed,
        // with blanks dropped, and anything else becomes its ToString as one item. For example,
        // "A, B,,C" gives [A, B, C], "A" gives [A], and "" gives [].
        if (value == null) return null;
        if (value is List<string> list) return list;
        if (value is IEnumerable<string> enumerable && value is not string) return enumerable.ToList();
        if (value is string str)
        {
            if (string.IsNullOrEmpty(str)) return new List<string>();
            if (str.Contains(','))
            {
                return str.Split(',', StringSplitOptions.RemoveEmptyEntries)
                         .Select(s => s.Trim())
                         .Where(s => !string.IsNullOrEmpty(s))
                         .ToList();
            }
            return new List<string> { str };
        }
        var strValue = value.ToString();
        return string.IsNullOrEmpty(strValue) ? new List<string>() : new List<string> { strValue };
    }
}
