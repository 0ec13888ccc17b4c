/*
 * Renders a collapsible form card for the iPad layout and redraws it only when the card id, its
 * visibility (asked from the cascaded form-set service) or its collapse flag changes. On page
 * initialization it subscribes to the service's question-value-changed event and reads the tip
 * from the card's parameter; on disposal it unsubscribes. Value changes request a render, but
 * ShouldRender still filters them.
 */
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Components.Question;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.HtmlEditor;
using Dorrinor.Models;
using Markdig;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace Dorrinor.FormSetLib.Slot.FormEngine;

/// <summary>
/// Collapsible form card for the iPad layout that renders its nested cards and questions
/// </summary>
public partial class DorrinorFormCardForIpad : Base.Base, IAsyncDisposable
{
    /// <summary>
    /// Snapshot compared in ShouldRender. Because _isCollapsible starts true and this snapshot
    /// starts false, the first check always renders.
    /// </summary>
    private Guid _previousCardId;
    private bool _previousVisibility;
    private bool _previousIsCollapsible;
    #region Parameters

    [CascadingParameter(Name = "FormSetService")]
    [EditorRequired]
    public IFormsetService FormSetService { get; set; } = default!;

    [Parameter]
    [EditorRequired]
    public form_card Card { get; set; } = default!;

    [Parameter]
    public AdaptiveDeviceType AdaptiveDeviceType { get; set; } = AdaptiveDeviceType.None;

    [Parameter]
    public EventCallback OnParentRefresh { get; set; }
    [Parameter] public bool IsLastChild { get; set; }
    [Parameter] public int HierarchyLevel { get; set; }

    [Parameter] public bool HiddenHeader { get; set; } = false;
    #endregion

    #region Private Fields

    private bool _isCollapsible = true;
    private string _tipData = string.Empty;

    #endregion

    /// <summary>
    /// Read from the service on each access; with no service the card counts as hidden.
    /// </summary>
    private bool is_visible
    {
        get
        {
            if (FormSetService == null)
                return false;

            return FormSetService.TryGetCardStatus(Card.id);
        }
    }

    #region Lifecycle Methods

    protected override async Task OnPageInitializedAsync()
    {
        await base.OnPageInitializedAsync();

        if (FormSetService != null)
        {
            FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
        }
        ParseTipParameter();
    }

    private void HandleFormValueChanged()
    {
        // The event may be raised off the renderer's context, so the render request goes through
        // InvokeAsync.
        InvokeAsync(StateHasChanged);
    }

    protected override bool ShouldRender()
    {
        var currentCardId = Card.id;
        var currentVisibility = is_visible;
        var currentIsCollapsible = _isCollapsible;

        // Only render if something actually changed
        if (currentCardId != _previousCardId ||
            currentVisibility != _previousVisibility ||
            currentIsCollapsible != _previousIsCollapsible)
        {
            _previousCardId = currentCardId;
            _previousVisibility = currentVisibility;
            _previousIsCollapsible = currentIsCollapsible;
            return true;
        }

        return false;
    }

    private void ParseTipParameter()
    {
        // Parsed once at initialization; a later change to Card.parameter is not read again.
        _tipData = DorrinorFormCardParameterHelper.Parse(Card.parameter).Tip;
    }

    private bool ContainsImage(string text)
    {
        if (string.IsNullOrEmpty(text))
            return false;

        // A case-insensitive substring test, so an inline "data:image" source also counts.
        return text.Contains("<img", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("<picture", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("<image", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("data:image", StringComparison.OrdinalIgnoreCase);
    }
    private IEnumerable<object> GetOrderedItems()
    {
        // Keeps only the second element of each sorted pair.
        return FormSetService.GetSortedResultByCard(Card)
                             .Select(item => item.Item2);
    }

    private void ToggleCollapse()
    {
        _isCollapsible = !_isCollapsible;

        // Flipping the flag is what lets ShouldRender pass for this render.
        StateHasChanged();
    }

    protected override async Task OnPageDisposedAsync()
    {
        await base.OnPageDisposedAsync();

        if (FormSetService != null)
        {
            // Removes the handler so the service no longer holds a reference to this component.
            FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
        }
    }

    #endregion
}
