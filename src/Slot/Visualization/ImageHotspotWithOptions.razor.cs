/*
 * Renders a wrapper div holding an ImageHotspotViewer and, when Options has entries, a wrapping
 * row of small MudChip tags, one per option text. The viewer gets the image, hotspots, tips,
 * selection, disabled list and flags, and OnSelectionChanged is handed straight to it. Chips are
 * drawn from SelectedIds and DisabledIds on every render, and a chip click goes through
 * HandleOptionClicked to OnOptionClicked. The component keeps no selection state of its own, so
 * the parent must change SelectedIds for highlights to move.
 */
using Dorrinor.Core.Models;
using Dorrinor.FormSetLib.Components.Tip;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Dorrinor.FormSetLib.Slot.Visualization;

/// <summary>
/// 图片热点 + 选项列表：上方为 ImageHotspotViewer，下方把全部选项显示为可点击的标签，
/// 已选项高亮，禁用项不可点（用于 image_hotspot_is_show_options 的选择题）。
/// </summary>
public class ImageHotspotWithOptions : ComponentBase
{
    [Parameter] public string? ImageUrl { get; set; }
    [Parameter] public List<UnifiedHotspot>? Hotspots { get; set; }
    [Parameter] public int? ImageWidth { get; set; }
    [Parameter] public int? ImageHeight { get; set; }

    /// <summary>选项列表（显示在图片下方）</summary>
    [Parameter] public List<string>? Options { get; set; }

    /// <summary>
    /// Passed to the viewer and also read per chip by GetOptionTipHtml.
    /// </summary>
    [Parameter] public Dictionary<string, string>? OptionTips { get; set; }
    /// <summary>
    /// Entries are compared with option text by List.Contains, which is case-sensitive, so they
    /// must match the option strings exactly.
    /// </summary>
    [Parameter] public List<string>? SelectedIds { get; set; }
    [Parameter] public List<string>? DisabledIds { get; set; }
    /// <summary>
    /// Only forwarded to the viewer; the chips ignore it, so single or multiple choice on chip
    /// clicks is up to the OnOptionClicked handler.
    /// </summary>
    [Parameter] public bool IsMultiSelect { get; set; }
    [Parameter] public bool IsReadOnly { get; set; }

    /// <summary>点击下方选项时回调（参数为选项文字）</summary>
    [Parameter] public EventCallback<string> OnOptionClicked { get; set; }

    /// <summary>点击图片热点后的新选中集合</summary>
    [Parameter] public EventCallback<List<string>> OnSelectionChanged { get; set; }

    /// <summary>
    /// Sequence numbers are fixed literals that Blazor's diff uses to match frames between renders;
    /// the loop reuses 16 to 28 for every chip, and SetKey tells those chips apart.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "image-hotspot-with-options");

        __builder.OpenComponent<ImageHotspotViewer>(2);
        __builder.AddComponentParameter(3, "ImageUrl", ImageUrl);
        __builder.AddComponentParameter(4, "Hotspots", Hotspots);
        __builder.AddComponentParameter(5, "ImageWidth", ImageWidth);
        __builder.AddComponentParameter(6, "ImageHeight", ImageHeight);
        __builder.AddComponentParameter(7, "OptionTips", OptionTips);
        __builder.AddComponentParameter(8, "SelectedIds", SelectedIds);
        __builder.AddComponentParameter(9, "DisabledIds", DisabledIds);
        __builder.AddComponentParameter(10, "IsMultiSelect", IsMultiSelect);
        __builder.AddComponentParameter(11, "IsReadOnly", IsReadOnly);
        __builder.AddComponentParameter(12, "OnSelectionChanged", OnSelectionChanged);
        __builder.CloseComponent();

        // A null or empty Options list renders only the viewer, with no options container.
        if (Options is { Count: > 0 })
        {
            __builder.OpenElement(13, "div");
            __builder.AddAttribute(14, "class", "hotspot-options");
            __builder.AddAttribute(15, "style", "display:flex; flex-wrap:wrap; gap:4px; margin-top:8px;");
            foreach (var option in Options)
            {
                // Example: Options A, B and C, SelectedIds holding B, DisabledIds holding C, not
                // read-only: A is outlined and enabled, B is filled Primary, and C is outlined and
                // disabled.
                var isSelected = SelectedIds?.Contains(option) ?? false;
                var isDisabled = IsReadOnly || (DisabledIds?.Contains(option) ?? false);
                __builder.OpenComponent<MudChip<string>>(16);
                // The key lets Blazor keep each chip's instance when options reorder; option texts
                // must be unique, because Blazor throws when sibling components share a key.
                __builder.SetKey(option);
                __builder.AddComponentParameter(17, "Value", option);
                __builder.AddComponentParameter(18, "Color", isSelected ? Color.Primary : Color.Default);
                __builder.AddComponentParameter(19, "Variant", isSelected ? Variant.Filled : Variant.Outlined);
                __builder.AddComponentParameter(20, "Size", Size.Small);
                __builder.AddComponentParameter(21, "Disabled", isDisabled);
                // Each foreach iteration has its own option variable, so every chip reports its
                // own text; passing this as receiver re-renders this component after the handler.
                __builder.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleOptionClicked(option)));
                __builder.AddAttribute(23, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.OpenComponent<DorrinorSelectOptionTip>(24);
                    __builder2.AddComponentParameter(25, "TipHtml", GetOptionTipHtml(option));
                    __builder2.AddAttribute(26, "ChildContent", (RenderFragment)(__builder3 =>
                    {
                        __builder3.OpenElement(27, "span");
                        __builder3.AddContent(28, option);
                        __builder3.CloseElement();
                    }));
                    __builder2.CloseComponent();
                }));
                __builder.CloseComponent();
            }
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }

    /// <summary>
    /// 选项点击：交给 OnOptionClicked
    /// </summary>
    private async Task HandleOptionClicked(string option)
    {
        // Re-checked at click time so the callback is never raised for a read-only component or a
        // disabled option; a null DisabledIds counts as nothing disabled.
        if (IsReadOnly || DisabledIds?.Contains(option) == true) return;

        await OnOptionClicked.InvokeAsync(option);
    }

    /// <summary>
    /// Gives null when OptionTips is null or the helper finds no tip for the option.
    /// </summary>
    private string? GetOptionTipHtml(string option)
        => OptionTips == null ? null : SelectOptionTipHelper.TryGetTip(OptionTips, option, out var tip) ? tip : null;
}
