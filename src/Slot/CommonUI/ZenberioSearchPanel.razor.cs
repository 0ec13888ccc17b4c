/*
 * Renders a configurable search form: each SearchFieldDefinition in Fields becomes one or two
 * MudBlazor inputs laid out in a 12-column grid, followed by search and reset buttons and any
 * ExtraButtons. All inputs read from and write to one shared dictionary, _values, keyed by field
 * name. That dictionary starts as a copy of DefaultValues in OnInitialized and is refilled from it
 * on reset. Each input's change callback stores the new value and, because the callback is created
 * with this component as receiver, triggers a re-render that feeds the value back into the input.
 * Searching hands OnSearch a copy of the dictionary, not the dictionary itself.
 */
using Dorrinor.Core.Services;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace Dorrinor.FormSetLib.Slot.CommonUI;

/// <summary>
/// Search panel whose fields are configured via parameters.
/// </summary>
public class ZenberioSearchPanel : ComponentBase
{
    // ── Services ──

    [Inject] private ILoggerFactory inj_loggerFactory { get; set; }

    [Inject] private IJSRuntime inj_jsRuntime { get; set; }

    [Inject] private ISnackbar inj_snackbar { get; set; }

    [Inject] private IDialogService inj_dialogService { get; set; }

    [Inject] private IStaticDataService inj_staticDataService { get; set; }

    [Inject] private IConfiguration inj_configuration { get; set; }

    [Inject] private IDbContextFactory<CubeDbContext> ContextFactory { get; set; }

    // ── Parameters ──

    /// <summary>Search-field definitions (text, number, select, date, etc.)</summary>
    [Parameter] public List<SearchFieldDefinition> Fields { get; set; } = new();

    /// <summary>Initial values, also restored on reset</summary>
    [Parameter] public Dictionary<string, object> DefaultValues { get; set; }

    /// <summary>Fires when the user clicks Search — passes all current field values</summary>
    [Parameter] public EventCallback<Dictionary<string, object>> OnSearch { get; set; }

    /// <summary>Fires when the user clicks Reset</summary>
    [Parameter] public EventCallback OnReset { get; set; }

    /// <summary>Auto-trigger Search after the first render</summary>
    [Parameter] public bool AutoSearchOnInit { get; set; }

    /// <summary>Extra buttons rendered alongside Search / Reset</summary>
    [Parameter] public RenderFragment ExtraButtons { get; set; }

    [Parameter] public bool Collapsible { get; set; }

    /// <summary>Number of fields per row (controls column width: 12 / FieldsPerRow)</summary>
    [Parameter] public int FieldsPerRow { get; set; } = 4;

    // ── State ──

    private Dictionary<string, object> _values = new();

    // ── Lifecycle ──

    protected override void OnInitialized()
    {
        // Entries are copied rather than keeping the DefaultValues reference, so edits never
        // change the parent's dictionary and ResetValues can restore from it later.
        if (DefaultValues != null)
        {
            foreach (var kvp in DefaultValues)
            {
                _values[kvp.Key] = kvp.Value;
            }
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs once, after the first render, and only when AutoSearchOnInit is set. The values
        // sent are the ones seeded from DefaultValues, since no input has changed yet.
        if (firstRender && AutoSearchOnInit)
        {
            if (OnSearch.HasDelegate)
            {
                await OnSearch.InvokeAsync(GetCurrentValues());
            }
        }
    }

    // ── Rendering ──

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dorrinor-search-container");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "dorrinor-search-fields");
        foreach (var field in Fields)
        {
            // The region gives each field its own sequence-number scope. The fixed numbers inside
            // RenderItem and the Render* helpers restart at 0, and this keeps them distinct across
            // loop iterations.
            builder.OpenRegion(4);
            RenderField(builder, field);
            builder.CloseRegion();
        }
        builder.CloseElement();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "dorrinor-search-buttons");

        // Search button, wired to HandleSearch.
        builder.OpenComponent<MudButton>(7);
        builder.AddComponentParameter(8, "Variant", Variant.Outlined);
        builder.AddComponentParameter(9, "Color", Color.Info);
        builder.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSearch));
        builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(content => content.AddContent(0, "检索")));
        builder.CloseComponent();

        // Reset button, wired to HandleReset.
        builder.OpenComponent<MudButton>(12);
        builder.AddComponentParameter(13, "Variant", Variant.Outlined);
        builder.AddComponentParameter(14, "Color", Color.Primary);
        builder.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleReset));
        builder.AddComponentParameter(16, "ChildContent", (RenderFragment)(content => content.AddContent(0, "重置")));
        builder.CloseComponent();

        // Adds nothing when ExtraButtons is null.
        builder.AddContent(17, ExtraButtons);
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderField(RenderTreeBuilder builder, SearchFieldDefinition field)
    {
        // Field types not listed here produce no output, so such a field takes no grid slot.
        // DateRange is the only case that emits two grid items, one for each end of the range.
        switch (field.Type)
        {
            case SearchFieldType.Text:
                RenderItem(builder, GetFieldSpan(field), content => RenderTextField(content, field));
                break;
            case SearchFieldType.Number:
                RenderItem(builder, GetFieldSpan(field), content => RenderNumericField(content, field));
                break;
            case SearchFieldType.Select:
                RenderItem(builder, GetFieldSpan(field), content => RenderSelect(content, field));
                break;
            case SearchFieldType.Date:
                RenderItem(builder, GetFieldSpan(field),
                    content => RenderDatePicker(content, field.Label, field.Field, field.Placeholder));
                break;
            case SearchFieldType.DateRange:
                RenderItem(builder, GetDateRangeStartSpan(field),
                    content => RenderDatePicker(content, field.Label + "开始", field.Field + "_start", "开始时间"));
                RenderItem(builder, GetDateRangeEndSpan(field),
                    content => RenderDatePicker(content, field.Label + "结束", field.Field + "_end", "结束时间"));
                break;
        }
    }

    /// <summary>
    /// The content is wrapped in a MudItem whose xs value is its width out of the 12 grid columns.
    /// </summary>
    private static void RenderItem(RenderTreeBuilder builder, int span, RenderFragment content)
    {
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", span);
        builder.AddComponentParameter(2, "ChildContent", content);
        builder.CloseComponent();
    }

    private void RenderTextField(RenderTreeBuilder builder, SearchFieldDefinition field)
    {
        builder.OpenComponent<MudTextField<string>>(0);
        builder.AddComponentParameter(1, "Value", GetStringValue(field.Field));
        // The callback stores the typed text. Its receiver is this component, so the panel
        // re-renders afterwards and passes the stored value back in as Value.
        builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<string>(this, v => SetValue(field.Field, v)));
        builder.AddComponentParameter(3, "Label", field.Label);
        builder.AddComponentParameter(4, "Variant", Variant.Outlined);
        builder.AddComponentParameter(5, "Placeholder", field.Placeholder);
        builder.AddComponentParameter(6, "Margin", Margin.Dense);
        builder.CloseComponent();
    }

    private void RenderNumericField(RenderTreeBuilder builder, SearchFieldDefinition field)
    {
        builder.OpenComponent<MudNumericField<double?>>(0);
        // Only values boxed as double are shown. A default supplied as an int, for example 5,
        // fails the type test in GetNumericValue, and the field renders empty.
        builder.AddComponentParameter(1, "Value", GetNumericValue(field.Field));
        builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<double?>(this, v => SetValue(field.Field, v)));
        builder.AddComponentParameter(3, "Label", field.Label);
        builder.AddComponentParameter(4, "Variant", Variant.Outlined);
        builder.AddComponentParameter(5, "Placeholder", field.Placeholder);
        builder.AddComponentParameter(6, "Margin", Margin.Dense);
        builder.CloseComponent();
    }

    private void RenderSelect(RenderTreeBuilder builder, SearchFieldDefinition field)
    {
        RenderFragment options = content => RenderOptions(content, field);

        // Multi-select binds SelectedValues to a string collection and returns early, so the
        // single-value parameters below are never added for it.
        if (field.MultiSelect)
        {
            builder.OpenComponent<MudSelect<string>>(0);
            builder.AddComponentParameter(1, "SelectedValues", GetMultiSelectValues(field.Field));
            builder.AddComponentParameter(2, "SelectedValuesChanged",
                EventCallback.Factory.Create<IEnumerable<string>>(this, v => SetValue(field.Field, v)));
            builder.AddComponentParameter(3, "Label", field.Label);
            builder.AddComponentParameter(4, "Variant", Variant.Outlined);
            builder.AddComponentParameter(5, "Placeholder", "请选择");
            builder.AddComponentParameter(6, "Margin", Margin.Dense);
            builder.AddComponentParameter(7, "MultiSelection", true);
            builder.AddComponentParameter(8, "SelectAll", true);
            builder.AddComponentParameter(9, "SelectAllText", "全选");
            builder.AddComponentParameter(10, "ChildContent", options);
            builder.CloseComponent();
            return;
        }

        // Sequence numbers continue from the multi-select branch instead of restarting, which
        // keeps the two alternative component frames distinct.
        builder.OpenComponent<MudSelect<string>>(11);
        builder.AddComponentParameter(12, "Value", GetStringValue(field.Field));
        builder.AddComponentParameter(13, "ValueChanged", EventCallback.Factory.Create<string>(this, v => SetValue(field.Field, v)));
        builder.AddComponentParameter(14, "Label", field.Label);
        builder.AddComponentParameter(15, "Variant", Variant.Outlined);
        builder.AddComponentParameter(16, "Placeholder", "请选择");
        builder.AddComponentParameter(17, "Margin", Margin.Dense);
        builder.AddComponentParameter(18, "ChildContent", options);
        builder.CloseComponent();
    }

    private static void RenderOptions(RenderTreeBuilder builder, SearchFieldDefinition field)
    {
        // A select with null Options still renders, just with no items.
        if (field.Options == null)
            return;

        foreach (var opt in field.Options)
        {
            builder.OpenComponent<MudSelectItem<string>>(0);
            builder.AddComponentParameter(1, "Value", opt.Value);
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, opt.Text)));
            builder.CloseComponent();
        }
    }

    private void RenderDatePicker(RenderTreeBuilder builder, string label, string key, string placeholder)
    {
        builder.OpenComponent<MudDatePicker>(0);
        builder.AddComponentParameter(1, "Label", label);
        // Only a stored DateTime is shown. Clearing the picker stores null under the key rather
        // than removing it, so the key still appears in the searched values.
        builder.AddComponentParameter(2, "Date", GetDateValue(key));
        builder.AddComponentParameter(3, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, v => SetValue(key, v)));
        builder.AddComponentParameter(4, "ShowToolbar", false);
        builder.AddComponentParameter(5, "Clearable", true);
        builder.AddComponentParameter(6, "Placeholder", placeholder);
        builder.AddComponentParameter(7, "Variant", Variant.Outlined);
        builder.AddComponentParameter(8, "AutoClose", true);
        builder.CloseComponent();
    }

    // ── Helpers ──

    /// <summary>Column span: 12 / FieldsPerRow per ColSpan unit, capped at 12.</summary>
    private int GetFieldSpan(SearchFieldDefinition field)
        => Math.Min(12, 12 / FieldsPerRow * field.ColSpan);

    /// <summary>Date-range start half spans the first slot.</summary>
    private int GetDateRangeStartSpan(SearchFieldDefinition field)
    {
        // With FieldsPerRow 4 and ColSpan 1 the total is 3, giving the start 3 / 2 = 1 column and
        // the end 2 columns; with ColSpan 2 the total is 6 and each half gets 3. Integer division
        // truncates: FieldsPerRow 5 gives 12 / 5 = 2 per unit, and ColSpan 5 at FieldsPerRow 4
        // gives 15, which is capped to 12.
        var total = GetFieldSpan(field);
        return total / 2;
    }

    /// <summary>Date-range end half spans the remaining slots.</summary>
    private int GetDateRangeEndSpan(SearchFieldDefinition field)
    {
        // Subtracting the truncated half, instead of halving again, gives the end the odd column,
        // so the two halves always add up to the full span.
        var total = GetFieldSpan(field);
        return total - (total / 2);
    }

    /// <summary>
    /// A missing key and a null value both give an empty string, so text inputs and single selects
    /// never receive null.
    /// </summary>
    private string GetStringValue(string field)
        => _values.TryGetValue(field, out var v) ? v?.ToString() ?? "" : "";

    private double? GetNumericValue(string field)
        => _values.TryGetValue(field, out var v) && v is double d ? d : null;

    private DateTime? GetDateValue(string field)
        => _values.TryGetValue(field, out var v) && v is DateTime d ? d : null;

    private IEnumerable<string> GetMultiSelectValues(string field)
    {
        // When nothing is stored, a fresh empty set is returned without being saved in _values.
        // The key therefore stays absent from the searched values until the selection changes.
        if (_values.TryGetValue(field, out var v) && v is IEnumerable<string> list)
            return list;
        return new HashSet<string>();
    }

    /// <summary>
    /// Adds the key or overwrites it. No re-render is requested here, because the EventCallback
    /// that calls this triggers one.
    /// </summary>
    private void SetValue(string field, object value)
        => _values[field] = value;

    // ── Public API ──

    /// <summary>Returns all current search values for programmatic use</summary>
    public Dictionary<string, object> GetCurrentValues()
    {
        // Builds a new dictionary with the same entries, so callers can add or remove keys without
        // touching the panel's state. The stored objects themselves, such as a multi-select
        // collection, are shared.
        return new Dictionary<string, object>(_values);
    }

    /// <summary>Resets all values back to DefaultValues</summary>
    public void ResetValues()
    {
        // Clearing first drops keys that exist only through user input, such as a date-range
        // _start key, so after a reset only the default keys remain.
        _values.Clear();
        if (DefaultValues != null)
        {
            foreach (var kvp in DefaultValues)
            {
                _values[kvp.Key] = kvp.Value;
            }
        }
        // A re-render is requested explicitly because ResetValues is public and may be called from
        // outside, where no event callback would trigger one.
        StateHasChanged();
    }

    // ── Event Handlers ──

    private async Task HandleSearch()
    {
        if (OnSearch.HasDelegate)
        {
            await OnSearch.InvokeAsync(GetCurrentValues());
        }
    }

    private async Task HandleReset()
    {
        // Values are reset before either callback runs, so handlers see the defaults. When OnReset
        // is bound, only it is invoked. Otherwise the reset is followed by a search with the
        // default values, so an unbound reset still refreshes results.
        ResetValues();

        if (OnReset.HasDelegate)
        {
            await OnReset.InvokeAsync();
        }
        else if (OnSearch.HasDelegate)
        {
            await OnSearch.InvokeAsync(GetCurrentValues());
        }
    }
}
