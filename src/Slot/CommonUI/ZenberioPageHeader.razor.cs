/*
 * Renders a page header block. It has a title area with an optional icon, help tooltip and
 * subtitle, an optional actions area beside it, then optional extra content and a divider below.
 * Each optional part is emitted only when its parameter is set, so an unused slot leaves no empty
 * wrapper element. BuildRenderTree nests the title area inside a main row, and the extra content
 * and divider sit under that row within the root element.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace Dorrinor.FormSetLib.Slot.CommonUI;

public class ZenberioPageHeader : Dorrinor.FormSetLib.Base.Base
{
    [Inject]
    private ILoggerFactory inj_loggerFactory { get; set; } = default!;

    [Inject]
    private IJSRuntime inj_jsRuntime { get; set; } = default!;

    [Inject]
    private ISnackbar inj_snackbar { get; set; } = default!;

    [Inject]
    private IDialogService inj_dialogService { get; set; } = default!;

    [Inject]
    private Dorrinor.Core.Services.IStaticDataService inj_staticDataService { get; set; } = default!;

    [Inject]
    private IConfiguration inj_configuration { get; set; } = default!;

    [Inject]
    private IDbContextFactory<Dorrinor.Models.CubeDbContext> ContextFactory { get; set; } = default!;

    /// <summary>
    /// Always rendered as the h3 text, even when empty, since no check guards it.
    /// </summary>
    [Parameter, EditorRequired]
    public string Title { get; set; } = "";

    [Parameter]
    public string? Subtitle { get; set; }

    [Parameter]
    public string? Icon { get; set; }

    [Parameter]
    public RenderFragment? HelpContent { get; set; }

    [Parameter]
    public RenderFragment? Actions { get; set; }

    [Parameter]
    public RenderFragment? Extra { get; set; }

    /// <summary>
    /// Extra CSS classes appended to the root's fixed class; a null value concatenates as an empty
    /// string, leaving a trailing space.
    /// </summary>
    [Parameter]
    public string? Class { get; set; }

    [Parameter]
    public bool ShowDivider { get; set; } = false;

    /// <summary>
    /// The nesting is root, then main row, then title area. Each Close call matches the most recent
    /// Open, so moving a block past a close changes which container holds it.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "zenberio-page-header " + Class);
        __builder.AddAttribute(2, "b-cytn9gmymz");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "zenberio-page-header__main");
        __builder.AddAttribute(5, "b-cytn9gmymz");
        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "zenberio-page-header__title-area");
        __builder.AddAttribute(8, "b-cytn9gmymz");

        // Skipped for both null and empty strings, so an empty icon value renders no icon element.
        if (!string.IsNullOrEmpty(Icon))
        {
            __builder.OpenComponent<MudIcon>(9);
            __builder.AddComponentParameter(10, "Icon", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Icon));
            __builder.AddComponentParameter(11, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Size>(Size.Small));
            __builder.AddComponentParameter(12, "Class", "zenberio-page-header__icon");
            __builder.CloseComponent();
        }

        __builder.OpenElement(13, "h3");
        __builder.AddAttribute(14, "class", "zenberio-page-header__title");
        __builder.AddAttribute(15, "b-cytn9gmymz");
        __builder.AddContent(16, Title);
        __builder.CloseElement();

        // The help element is a small icon button whose tooltip, with an arrow and end placement,
        // shows HelpContent. Nothing is rendered when no help fragment is passed.
        if (HelpContent is not null)
        {
            __builder.OpenComponent<MudTooltip>(17);
            __builder.AddComponentParameter(18, "Arrow", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder.AddComponentParameter(19, "Placement", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Placement>(Placement.End));
            __builder.AddAttribute(20, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<MudIconButton>(21);
                // The icon parameter receives raw SVG path markup rather than a named icon
                // constant.
                __builder2.AddComponentParameter(22, "Icon", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M11 18h2v-2h-2v2zm1-16C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8zm0-14c-2.21 0-4 1.79-4 4h2c0-1.1.9-2 2-2s2 .9 2 2c0 2-3 1.75-3 5h2c0-2.25 3-2.5 3-5 0-2.21-1.79-4-4-4z\"/>"));
                __builder2.AddComponentParameter(23, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Size>(Size.Small));
                __builder2.AddComponentParameter(24, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Color>(Color.Default));
                __builder2.CloseComponent();
            }));
            // The tooltip body comes wholly from the caller's fragment.
            __builder.AddAttribute(25, "TooltipContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
            {
                __builder2.AddContent(26, HelpContent);
            }));
            __builder.CloseComponent();
        }

        // The subtitle is placed in the title area after the heading and help button, and is
        // omitted when null or empty.
        if (!string.IsNullOrEmpty(Subtitle))
        {
            __builder.OpenComponent<MudText>(27);
            __builder.AddComponentParameter(28, "Typo", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Typo>(Typo.body2));
            __builder.AddComponentParameter(29, "Class", "zenberio-page-header__subtitle");
            __builder.AddAttribute(30, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
            {
                __builder2.AddContent(31, Subtitle);
            }));
            __builder.CloseComponent();
        }

        // Closes the title area, so the actions block below becomes its sibling inside the main
        // row.
        __builder.CloseElement();

        if (Actions is not null)
        {
            __builder.OpenElement(32, "div");
            __builder.AddAttribute(33, "class", "zenberio-page-header__actions");
            __builder.AddAttribute(34, "b-cytn9gmymz");
            __builder.AddContent(35, Actions);
            __builder.CloseElement();
        }

        // Closes the main row; Extra and the divider are therefore placed beneath it, still within
        // the root.
        __builder.CloseElement();

        if (Extra is not null)
        {
            __builder.OpenElement(36, "div");
            __builder.AddAttribute(37, "class", "zenberio-page-header__extra");
            __builder.AddAttribute(38, "b-cytn9gmymz");
            __builder.AddContent(39, Extra);
            __builder.CloseElement();
        }

        // Off by default, so callers opt in to the separating line.
        if (ShowDivider)
        {
            __builder.OpenComponent<MudDivider>(40);
            __builder.AddComponentParameter(41, "Class", "zenberio-page-header__divider");
            __builder.CloseComponent();
        }

        __builder.CloseElement();
    }
}
