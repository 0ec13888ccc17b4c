/*
 * Partial code-behind for a Blazor component that renders one form question. It declares only the
 * component's inputs: the question, a form-set service cascaded from an ancestor, a callback for
 * asking the parent to refresh, and layout hints such as hierarchy level, device type, table
 * placement and dimension hiding.
 */
using Dorrinor.FormSetLib.Base;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using System.Text.Json;

namespace Dorrinor.FormSetLib.Components.Question;

public partial class DorrinorFormQuestion : Dorrinor.FormSetLib.Base.Base
{
    /// <summary>
    /// An ancestor must cascade this value under the exact name "FormSetService". EditorRequired
    /// only raises a design-time warning and does not enforce the value at runtime.
    /// </summary>
    [CascadingParameter(Name = "FormSetService"), EditorRequired]
    public IFormsetService FormSetService { get; set; }

    [Parameter, EditorRequired]
    public form_question Question { get; set; }

    [Parameter]
    public EventCallback OnParentRefresh { get; set; }

    [Parameter]
    public bool IsLastChild { get; set; }

    [Parameter]
    public int HierarchyLevel { get; set; }

    [Parameter]
    public AdaptiveDeviceType AdaptiveDeviceType { get; set; }

    [Parameter]
    public bool IsInTable { get; set; }

    [Parameter]
    public bool HideDimension { get; set; }
}
