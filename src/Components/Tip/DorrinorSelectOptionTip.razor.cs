/*
 * Wraps an option's child content in a MudBlazor tooltip and picks the tooltip body from what it
 * was given. Sanitized HTML in TipHtml comes first. Plain FallbackText comes next. With neither,
 * the child content renders bare with no tooltip. Both tooltip branches put the content in the
 * same anchor span, so its styling is the same whichever body is shown.
 */
using Dorrinor.Core.Services;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace Dorrinor.FormSetLib.Components.Tip;

public class DorrinorSelectOptionTip : Dorrinor.FormSetLib.Base.Base
{
    /// <summary>
    /// 已清洗的选项 HTML 提示。
    /// </summary>
    [Parameter]
    public string? TipHtml { get; set; }

    /// <summary>
    /// 无提示配置时使用的降级选项名称。
    /// </summary>
    [Parameter]
    public string? FallbackText { get; set; }

    /// <summary>
    /// 需要绑定悬浮提示的选项内容。
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// 悬浮提示展示位置，默认显示在右侧。
    /// </summary>
    [Parameter]
    public Placement Placement { get; set; } = Placement.Right;

    [Inject]
    private ILoggerFactory inj_loggerFactory { get; set; } = default!;

    [Inject]
    private IJSRuntime inj_jsRuntime { get; set; } = default!;

    [Inject]
    private ISnackbar inj_snackbar { get; set; } = default!;

    [Inject]
    private IDialogService inj_dialogService { get; set; } = default!;

    [Inject]
    private IStaticDataService inj_staticDataService { get; set; } = default!;

    [Inject]
    private IConfiguration inj_configuration { get; set; } = default!;

    [Inject]
    private IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = default!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Whitespace-only HTML counts as absent, so a tip made only of spaces falls through to the
        // fallback text instead of showing an empty tooltip.
        if (!string.IsNullOrWhiteSpace(TipHtml))
        {
            __builder.OpenComponent<MudTooltip>(0);
            __builder.AddAttribute(1, "Class", "dorrinor-select-option-tooltip");
            __builder.AddAttribute(2, "Placement", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Placement));
            __builder.AddAttribute(3, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
            {
                __builder2.OpenElement(4, "span");
                __builder2.AddAttribute(5, "class", "dorrinor-select-option-tip-anchor");
                __builder2.AddContent(6, ChildContent);
                __builder2.CloseElement();
            }));
            __builder.AddAttribute(7, "TooltipContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
            {
                __builder2.OpenElement(8, "div");
                __builder2.AddAttribute(9, "class", "dorrinor-select-option-tip-content");
                // TipHtml is added as raw markup, not encoded text, so its tags render as HTML and
                // whatever it contains reaches the page unchanged.
                __builder2.AddMarkupContent(10, TipHtml);
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
            // Returning here keeps the fallback branch from also rendering, so at most one tooltip
            // ever wraps the content.
            return;
        }

        if (!string.IsNullOrWhiteSpace(FallbackText))
        {
            // Sequence numbers carry on from the HTML branch instead of restarting, so the
            // renderer's diff sees the two branches as different frames when the component
            // switches between them.
            __builder.OpenComponent<MudTooltip>(11);
            // The fallback goes through the tooltip's plain Text parameter, so the option name is
            // shown as text, never parsed as markup.
            __builder.AddAttribute(12, "Text", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(FallbackText));
            __builder.AddAttribute(13, "Placement", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Placement));
            __builder.AddAttribute(14, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
            {
                __builder2.OpenElement(15, "span");
                __builder2.AddAttribute(16, "class", "dorrinor-select-option-tip-anchor");
                __builder2.AddContent(17, ChildContent);
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
            return;
        }

        // With neither a tip nor a fallback, the content renders without the anchor span or any
        // tooltip.
        __builder.AddContent(18, ChildContent);
    }
}
