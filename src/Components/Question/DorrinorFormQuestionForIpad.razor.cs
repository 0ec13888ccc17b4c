/*
 * Declares the inputs of a tablet-layout question component: a cascaded form service, the
 * question, a parent-refresh callback and layout hints; lifecycle overrides simply defer to the
 * base class.
 */
using Dorrinor.FormSetLib.Enums;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;

namespace Dorrinor.FormSetLib.Components.Question;

public partial class DorrinorFormQuestionForIpad
{
    /// <summary>
    /// Set only by an ancestor's cascading value named "FormSetService"; null! silences nullable
    /// warnings until Blazor assigns it.
    /// </summary>
    [CascadingParameter(Name = "FormSetService"), EditorRequired] public Core.FormSetDC.IFormsetService FormSetService { get; set; } = null!;
    [Parameter, EditorRequired] public form_question Question { get; set; } = null!;
    /// <summary>
    /// Left unbound, this stays a default callback, and invoking it does nothing.
    /// </summary>
    [Parameter] public EventCallback OnParentRefresh { get; set; }
    [Parameter] public bool IsLastChild { get; set; }
    [Parameter] public int HierarchyLevel { get; set; }
    [Parameter] public AdaptiveDeviceType AdaptiveDeviceType { get; set; }
    [Parameter] public bool IsInTable { get; set; }

    protected override async Task OnPageInitializedAsync()
    {
        await base.OnPageInitializedAsync();
    }

    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        return base.OnAfterRenderAsync(firstRender);
    }

    protected override async Task OnPageDisposedAsync()
    {
        await base.OnPageDisposedAsync();
    }
}
