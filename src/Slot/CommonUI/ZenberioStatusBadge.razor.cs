/*
 * Renders a span showing Text, with a CSS class chosen from the Color preset and any
 * caller-supplied Class appended after it.
 */
using Dorrinor.Core.Services;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace Dorrinor.FormSetLib.Slot.CommonUI;

/// <summary>
/// Status / state badge with color presets.
/// </summary>
public class ZenberioStatusBadge : Base.Base
{
    [Inject] private ILoggerFactory inj_loggerFactory { get; set; }

    [Inject] private IJSRuntime inj_jsRuntime { get; set; }

    [Inject] private ISnackbar inj_snackbar { get; set; }

    [Inject] private IDialogService inj_dialogService { get; set; }

    [Inject] private IStaticDataService inj_staticDataService { get; set; }

    [Inject] private IConfiguration inj_configuration { get; set; }

    [Inject] private IDbContextFactory<CubeDbContext> ContextFactory { get; set; }

    /// <summary>Display text</summary>
    [Parameter, EditorRequired]
    public string Text { get; set; } = "";

    /// <summary>Color preset</summary>
    [Parameter]
    public ZenberioStatusColor Color { get; set; }

    /// <summary>Additional CSS class</summary>
    [Parameter]
    public string Class { get; set; }

    /// <summary>
    /// Each listed preset adds its modifier class to the base class; any other value gets the base
    /// class alone.
    /// </summary>
    private string _cssClass => Color switch
    {
        ZenberioStatusColor.Success => "zenberio-status-badge zenberio-status-badge--success",
        ZenberioStatusColor.Error => "zenberio-status-badge zenberio-status-badge--error",
        ZenberioStatusColor.Warning => "zenberio-status-badge zenberio-status-badge--warning",
        ZenberioStatusColor.Info => "zenberio-status-badge zenberio-status-badge--info",
        _ => "zenberio-status-badge"
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        // The two parts are joined with a space, so a null Class leaves only a trailing space
        // after the preset classes.
        builder.AddAttribute(1, "class", $"{_cssClass} {Class}");
        builder.AddContent(2, Text);
        builder.CloseElement();
    }
}
