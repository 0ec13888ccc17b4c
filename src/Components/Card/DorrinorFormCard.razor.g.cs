#pragma warning disable 1591
namespace Dorrinor.FormSetLib.Components.Card
{
    using System;
    using System.Linq;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.AspNetCore.Components.Authorization;
    using Dorrinor.FormSetLib.Components.Card;
    using Dorrinor.Models;

    public partial class DorrinorFormCard : Dorrinor.FormSetLib.Base.Base, IAsyncDisposable
    {
        [Inject] private Microsoft.Extensions.Logging.ILoggerFactory inj_loggerFactory { get; set; }
        [Inject] private Microsoft.JSInterop.IJSRuntime inj_jsRuntime { get; set; }
        [Inject] private global::MudBlazor.ISnackbar inj_snackbar { get; set; }
        [Inject] private global::MudBlazor.IDialogService inj_dialogService { get; set; }
        [Inject] private global::Dorrinor.Core.Services.IStaticDataService inj_staticDataService { get; set; }
        [Inject] private Microsoft.Extensions.Configuration.IConfiguration inj_configuration { get; set; }
        [Inject] private Microsoft.EntityFrameworkCore.IDbContextFactory<global::Dorrinor.Models.CubeDbContext> ContextFactory { get; set; }

        #pragma warning disable 1998
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            if (is_visible)
            {
                __builder.OpenComponent<global::MudBlazor.MudItem>(0);
                __builder.AddComponentParameter(1, "xs", (object)(int)(12));
                __builder.AddComponentParameter(2, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                    __builder2.OpenComponent<global::MudBlazor.MudPaper>(3);
                    __builder2.AddComponentParameter(4, "Outlined", (object)(bool)(true));
                    __builder2.AddComponentParameter(5, "Class", (object)(string)($"pa-0 card-{this.Card.id}"));
                    __builder2.AddComponentParameter(6, "Style", (object)(string)("margin-top:6px;padding-bottom: " + ((_isCollapsible ? "10px" : "0px")) + ";" + ((this.Card.offset.HasValue ? $" margin-left:{this.Card.offset}px;" : ""))));
                    __builder2.AddComponentParameter(7, "Elevation", (object)(int)(0));
                    __builder2.AddComponentParameter(8, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.OpenElement(9, "div");
                        __builder3.AddAttribute(10, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleCollapse));
                        __builder3.AddAttribute(11, "class", "my-card-header");
                        __builder3.AddAttribute(12, "b-s6lohezxbl");
                        __builder3.OpenElement(13, "div");
                        __builder3.AddAttribute(14, "style", "display: flex; align-items: center;");
                        __builder3.AddAttribute(15, "b-s6lohezxbl");
                        __builder3.OpenElement(16, "div");
                        __builder3.AddAttribute(17, "Style", "margin: 0; flex-grow: 1; line-height: 1;font-size:16px");
                        __builder3.AddAttribute(18, "b-s6lohezxbl");
                        __builder3.OpenElement(19, "span");
                        __builder3.AddAttribute(20, "b-s6lohezxbl");
                        __builder3.AddContent(21, this.Card.name);
                        if (ShowDebugInfo)
                        {
                            __builder3.OpenElement(22, "span");
                            __builder3.AddAttribute(23, "b-s6lohezxbl");
                            __builder3.AddContent(24, " - ");
                            __builder3.AddContent(25, this.Card.id);
                            __builder3.CloseElement();
                        }
                        __builder3.CloseElement();
                        if (!string.IsNullOrEmpty(_tipData))
                        {
                            if (ContainsImage(_tipData))
                            {
                                __builder3.OpenComponent<global::MudBlazor.MudTooltip>(26);
                                __builder3.AddComponentParameter(27, "Placement", (object)(global::MudBlazor.Placement.End));
                                __builder3.AddComponentParameter(28, "Color", (object)(global::MudBlazor.Color.Inherit));
                                __builder3.AddComponentParameter(29, "Style", (object)("background:#18b797"));
                                __builder3.AddComponentParameter(30, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                                    __builder4.OpenComponent<global::MudBlazor.MudIconButton>(31);
                                    __builder4.AddComponentParameter(32, "Icon", (object)(string)("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-6h2v6zm0-8h-2V7h2v2z\"/>"));
                                    __builder4.AddComponentParameter(33, "Size", (object)(global::MudBlazor.Size.Small));
                                    __builder4.AddComponentParameter(34, "Style", (object)("padding: 2px; color: #18b797;"));
                                    __builder4.AddComponentParameter(35, "Color", (object)(global::MudBlazor.Color.Inherit));
                                    __builder4.CloseComponent();
                                }
                                ));
                                __builder3.AddComponentParameter(36, "TooltipContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                                    __builder4.OpenElement(37, "div");
                                    __builder4.AddAttribute(38, "b-s6lohezxbl");
                                    __builder4.OpenComponent<global::Dorrinor.HtmlEditor.MudHtmlViewer>(39);
                                    __builder4.AddComponentParameter(40, "Html", (object)(string)(_tipData));
                                    __builder4.CloseComponent();
                                    __builder4.CloseElement();
                                }
                                ));
                                __builder3.CloseComponent();
                            }
                            else
                            {
                                __builder3.OpenElement(41, "div");
                                __builder3.AddAttribute(42, "b-s6lohezxbl");
                                __builder3.OpenComponent<global::Dorrinor.HtmlEditor.MudHtmlViewer>(43);
                                __builder3.AddComponentParameter(44, "Html", (object)(string)(_tipData));
                                __builder3.CloseComponent();
                                __builder3.CloseElement();
                            }
                        }
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(45, "\n                        ");
                        __builder3.OpenComponent<global::MudBlazor.MudIconButton>(46);
                        __builder3.AddComponentParameter(47, "Icon", (object)(string)(_isCollapsible ? "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 8l-6 6 1.41 1.41L12 10.83l4.59 4.58L18 14z\"/>" : "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16.59 8.59L12 13.17 7.41 8.59 6 10l6 6 6-6z\"/>"));
                        __builder3.AddComponentParameter(48, "Size", (object)(global::MudBlazor.Size.Small));
                        __builder3.AddComponentParameter(49, "Style", (object)("padding: 2px; color: #18b797;"));
                        __builder3.AddComponentParameter(50, "onclick", (object)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleCollapse));
                        __builder3.AddComponentParameter(51, "Color", (object)(global::MudBlazor.Color.Inherit));
                        __builder3.CloseComponent();
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(52, "\n                ");
                        __builder3.OpenElement(53, "div");
                        __builder3.AddAttribute(54, "style", "display: " + (_isCollapsible ? "block" : "none") + "; padding: 0 10px;");
                        __builder3.AddAttribute(55, "b-s6lohezxbl");
                        __builder3.OpenElement(56, "div");
                        __builder3.AddAttribute(57, "style", "display:flex;flex-wrap:wrap;");
                        __builder3.AddAttribute(58, "b-s6lohezxbl");
                        var orderedItems = GetOrderedItems().ToList();
                        for (int i = 0; i < orderedItems.Count; i++)
                        {
                            var item = orderedItems[i];
                            if (item is form_card card)
                            {
                                if (card.type == "multiple")
                                {
                                    __builder3.OpenComponent<Dorrinor.FormSetLib.Components.Card.DorrinorFormCardMulti>(59);
                                    __builder3.AddComponentParameter(60, "Card", (object)(form_card)(card));
                                    __builder3.AddComponentParameter(61, "IsLastChild", (object)(bool)(i == orderedItems.Count - 1));
                                    __builder3.AddComponentParameter(62, "HierarchyLevel", (object)(int)(HierarchyLevel + 1));
                                    __builder3.AddComponentParameter(63, "AdaptiveDeviceType", (object)(Dorrinor.FormSetLib.Enums.AdaptiveDeviceType)(AdaptiveDeviceType));
                                    __builder3.SetKey(card.id);
                                    __builder3.CloseComponent();
                                }
                                else if (card.type == "table")
                                {
                                    __builder3.OpenComponent<Dorrinor.FormSetLib.Components.Card.DorrinorFormCardTable>(64);
                                    __builder3.AddComponentParameter(65, "Card", (object)(form_card)(card));
                                    __builder3.AddComponentParameter(66, "IsLastChild", (object)(bool)(i == orderedItems.Count - 1));
                                    __builder3.AddComponentParameter(67, "HierarchyLevel", (object)(int)(HierarchyLevel + 1));
                                    __builder3.AddComponentParameter(68, "AdaptiveDeviceType", (object)(Dorrinor.FormSetLib.Enums.AdaptiveDeviceType)(AdaptiveDeviceType));
                                    __builder3.SetKey(card.id);
                                    __builder3.CloseComponent();
                                }
                                else
                                {
                                    __builder3.OpenComponent<Dorrinor.FormSetLib.Components.Card.DorrinorFormCard>(69);
                                    __builder3.AddComponentParameter(70, "Card", (object)(form_card)(card));
                                    __builder3.AddComponentParameter(71, "IsLastChild", (object)(bool)(i == orderedItems.Count - 1));
                                    __builder3.AddComponentParameter(72, "HierarchyLevel", (object)(int)(HierarchyLevel + 1));
                                    __builder3.AddComponentParameter(73, "AdaptiveDeviceType", (object)(Dorrinor.FormSetLib.Enums.AdaptiveDeviceType)(AdaptiveDeviceType));
                                    __builder3.SetKey(card.id);
                                    __builder3.CloseComponent();
                                }
                            }
                            else if (item is form_question question)
                            {
                                __builder3.OpenComponent<Dorrinor.FormSetLib.Components.Question.DorrinorFormQuestion>(74);
                                __builder3.AddComponentParameter(75, "Question", (object)(form_question)(question));
                                __builder3.AddComponentParameter(76, "IsLastChild", (object)(bool)(i == orderedItems.Count - 1));
                                __builder3.AddComponentParameter(77, "HierarchyLevel", (object)(int)(HierarchyLevel + 1));
                                __builder3.AddComponentParameter(78, "AdaptiveDeviceType", (object)(Dorrinor.FormSetLib.Enums.AdaptiveDeviceType)(AdaptiveDeviceType));
                                __builder3.SetKey(question.id);
                                __builder3.CloseComponent();
                            }
                        }
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                    }
                    ));
                    __builder2.CloseComponent();
                }
                ));
                __builder.CloseComponent();
            }
        }
        #pragma warning restore 1998
    }
}
#pragma warning restore 1591
