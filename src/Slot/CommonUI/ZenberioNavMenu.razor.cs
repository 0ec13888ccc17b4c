/*
 * Renders a side navigation menu inside a MudNavMenu from the flat MenuItems list. BuildRenderTree
 * walks the list once. When group headers are on, each new non-empty Group becomes an expanded
 * MudNavGroup holding every item of that group, and ungrouped items render in place.
 * RenderMenuItem decides for each item between a nested group, when it has children, and a single
 * link with an optional badge; nested groups recurse through RenderMenuItems.
 */
using Dorrinor.FormSetLib.Base;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace Dorrinor.FormSetLib.Slot.CommonUI;

public class ZenberioNavMenu : ComponentBase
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
    /// Read in order on every render; with group headers on, a group appears where its first item
    /// stands, and ungrouped items keep their own positions.
    /// </summary>
    [Parameter]
    public List<NavMenuItem> MenuItems { get; set; } = [];

    /// <summary>
    /// 选中项的高亮背景色
    /// </summary>
    [Parameter]
    public string ActiveBgColor { get; set; } = "var(--dorrinor-sidebar-active-bg)";

    /// <summary>
    /// 选中项的文字颜色
    /// </summary>
    [Parameter]
    public string ActiveTextColor { get; set; } = "#fff";

    /// <summary>
    /// 是否显示分组标题
    /// </summary>
    [Parameter]
    public bool ShowGroupHeaders { get; set; } = true;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "dorrinor-nav-menu-root");
        __builder.AddAttribute(2, "b-66owrmzcg4");
        __builder.OpenComponent<global::MudBlazor.MudNavMenu>(3);
        __builder.AddComponentParameter(4, "Style", "color:#fff");
        __builder.AddComponentParameter(5, "Class", "dorrinor-nav-menu");
        __builder.AddAttribute(6, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
        {
            // Remembers the group last opened, so that later items of that group match no branch
            // below and are not rendered a second time.
            string? currentGroup = null;

            foreach (var item in MenuItems)
            {
                // With headers off, Group is ignored and every item renders as a top-level entry
                // in list order.
                if (!ShowGroupHeaders)
                {
                    __builder2.AddContent(7, RenderMenuItem(item));
                }
                else if (!string.IsNullOrEmpty(item.Group) && item.Group != currentGroup)
                {
                    currentGroup = item.Group;
                    // Copied into a loop-local variable because the child fragment runs later and
                    // would otherwise see currentGroup after the loop has moved on.
                    var group = currentGroup;
                    __builder2.OpenComponent<global::MudBlazor.MudNavGroup>(8);
                    __builder2.AddComponentParameter(9, "Title", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(item.Group));
                    // The group header takes the icon of the first item found in that group.
                    __builder2.AddComponentParameter(10, "Icon", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(item.Icon));
                    __builder2.AddComponentParameter(11, "Expanded", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                    __builder2.AddComponentParameter(12, "Style", "margin-top: 0px");
                    __builder2.AddAttribute(13, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                    {
                        // Collects the group's members from the whole list, not just from adjacent
                        // items. For example, P(Group X), Q(no group), R(Group X) give a group X
                        // holding P and R, then Q as a plain link, and R is skipped when the loop
                        // reaches it.
                        __builder3.AddContent(14, RenderMenuItems(MenuItems.Where(m => m.Group == group)));
                    }));
                    __builder2.CloseComponent();
                }
                else if (string.IsNullOrEmpty(item.Group))
                {
                    // Reached only for ungrouped items; an item whose group was already opened
                    // matches no branch and renders nothing here.
                    __builder2.AddContent(15, RenderMenuItem(item));
                }
            }
        }));
        __builder.CloseComponent();
        __builder.CloseElement();
    }

    /// <summary>
    /// Writes every item's fragment into the same builder in turn, which lets RenderMenuItem
    /// recurse for nested children.
    /// </summary>
    private RenderFragment RenderMenuItems(IEnumerable<NavMenuItem> items)
    {
        return builder =>
        {
            foreach (var item in items)
            {
                RenderMenuItem(item)(builder);
            }
        };
    }

    /// <summary>
    /// Returns a fragment rather than writing directly, so it can be added as content or invoked
    /// with an outer builder. Items with at least one child become an expanded group titled by
    /// Text; all others become a MudNavLink.
    /// </summary>
    private RenderFragment RenderMenuItem(NavMenuItem item)
    {
        return builder =>
        {
            if (item.Children?.Any() == true)
            {
                builder.OpenComponent<MudNavGroup>(0);
                builder.AddAttribute(1, "Title", item.Text);
                builder.AddAttribute(2, "Icon", item.Icon);
                builder.AddAttribute(3, "Expanded", true);
                builder.AddAttribute(4, "ChildContent", RenderMenuItems(item.Children));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<MudNavLink>(0);
                // Running sequence counter, since the number of attributes written depends on
                // which branches below are taken.
                int b = 1;

                // When OnClick is set it takes precedence: Href and Match are not passed, and a
                // click calls the item's handler instead.
                if (item.OnClick is not null)
                {
                    builder.AddAttribute(b++, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _ => item.OnClick()));
                }
                else
                {
                    builder.AddAttribute(b++, "Href", item.Href);
                    builder.AddAttribute(b++, "Match", item.Match);
                }

                builder.AddAttribute(b++, "Icon", item.Icon);
                builder.AddAttribute(b++, "Style", "margin-top: 0px");

                // Non-null badge content wraps the text in an error-coloured MudBadge anchored at
                // the centre right; otherwise the text is the only child content.
                if (item.BadgeContent is not null)
                {
                    builder.AddAttribute(b++, "ChildContent", new RenderFragment(childBuilder =>
                    {
                        childBuilder.OpenComponent<MudBadge>(0);
                        childBuilder.AddAttribute(1, "Color", Color.Error);
                        childBuilder.AddAttribute(2, "Content", item.BadgeContent);
                        childBuilder.AddAttribute(3, "Origin", Origin.CenterRight);
                        childBuilder.AddAttribute(4, "BadgeClass", "mx-2");
                        childBuilder.AddAttribute(5, "ChildContent", new RenderFragment(badgeBuilder =>
                        {
                            badgeBuilder.AddContent(0, item.Text);
                        }));
                        childBuilder.CloseComponent();
                    }));
                }
                else
                {
                    builder.AddAttribute(b++, "ChildContent", new RenderFragment(childBuilder =>
                    {
                        childBuilder.AddContent(0, item.Text);
                    }));
                }

                builder.CloseComponent();
            }
        };
    }
}
