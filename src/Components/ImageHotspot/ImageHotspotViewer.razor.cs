/*
 * Shows an image with circular markers laid over it at percentage positions and reports selection
 * changes to the parent. FullName is the selection key: it is matched against SelectedIds to add
 * the selected class, and it is toggled on click. No selection is kept here; each click builds a
 * new list and hands it to OnSelectionChanged, so the highlight moves only once the parent passes
 * the updated SelectedIds back. Without ImageUrl a static placeholder is shown and Hotspots are
 * not drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using Dorrinor.Core.Models;
using Dorrinor.Core.Services;
using Dorrinor.Models;

namespace Dorrinor.FormSetLib.Components.ImageHotspot
{
    public class ImageHotspotViewer : ComponentBase
    {
        private const string CssScope = "b-z4cbvxmwqc";

        // 注入服务
        [Inject] private ILoggerFactory inj_loggerFactory { get; set; }
        [Inject] private IJSRuntime inj_jsRuntime { get; set; }
        [Inject] private ISnackbar inj_snackbar { get; set; }
        [Inject] private IDialogService inj_dialogService { get; set; }
        [Inject] private IStaticDataService inj_staticDataService { get; set; }
        [Inject] private IConfiguration inj_configuration { get; set; }
        [Inject] private IDbContextFactory<CubeDbContext> ContextFactory { get; set; }

        // 输入参数
        [Parameter] public string ImageUrl { get; set; }
        [Parameter] public List<UnifiedHotspot> Hotspots { get; set; }
        [Parameter] public List<string> SelectedIds { get; set; }
        [Parameter] public bool IsMultiSelect { get; set; }
        [Parameter] public bool IsReadOnly { get; set; }
        [Parameter] public EventCallback<List<string>> OnSelectionChanged { get; set; }

        // 渲染图片及热点
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "image-hotspot-viewer");
            builder.AddAttribute(2, CssScope);
            if (!string.IsNullOrEmpty(ImageUrl))
            {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "hotspot-container");
                builder.AddAttribute(5, CssScope);

                builder.OpenElement(6, "img");
                builder.AddAttribute(7, "src", ImageUrl);
                builder.AddAttribute(8, "class", "hotspot-image");
                builder.AddAttribute(9, "alt", "热点图片");
                builder.AddAttribute(10, CssScope);
                builder.CloseElement();
                builder.AddMarkupContent(11, "\n");

                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "hotspot-overlay");
                builder.AddAttribute(14, CssScope);
                // A null Hotspots leaves the overlay empty but still renders the image.
                if (Hotspots != null)
                {
                    foreach (var hotspot in Hotspots)
                    {
                        // A null SelectedIds counts as nothing selected; hotspots that share a
                        // FullName are selected together.
                        bool isSelected = SelectedIds?.Contains(hotspot.FullName) ?? false;
                        builder.OpenElement(15, "div");
                        // For a selected, editable hotspot this yields "hotspot-item circle
                        // selected " because the empty read-only slot leaves a trailing space.
                        builder.AddAttribute(16, "class", "hotspot-item circle " + (isSelected ? "selected" : "") + " " + (IsReadOnly ? "readonly" : ""));
                        builder.AddAttribute(17, "style", GetHotspotStyle(hotspot));
                        builder.AddAttribute(18, "title", hotspot.FullName);
                        // The foreach variable is fresh per iteration, so each marker's handler
                        // receives its own hotspot; read-only markers still get the handler, which
                        // returns early.
                        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnHotspotClick(hotspot)));
                        builder.AddAttribute(20, CssScope);
                        builder.OpenElement(21, "span");
                        builder.AddAttribute(22, "class", "hotspot-label");
                        builder.AddAttribute(23, CssScope);
                        builder.AddContent(24, hotspot.DisplayText);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // The scope attribute is written literally here and must equal CssScope for scoped
                // styles to apply.
                builder.AddMarkupContent(25, "<div class=\"hotspot-placeholder\" b-z4cbvxmwqc><span b-z4cbvxmwqc>暂无图片</span></div>");
            }
            builder.CloseElement();
        }

        // 生成热点内联样式（纯百分比定位，响应式）
        private string GetHotspotStyle(UnifiedHotspot hotspot)
        {
            // Position values are used directly as percentages of the overlay, e.g. X 25 and Y 40
            // give "left:25%; top:40%;".
            decimal leftPercent = hotspot.Position.X;
            decimal topPercent = hotspot.Position.Y;
            return $"left:{leftPercent}%; top:{topPercent}%;";
        }

        // 点击热点
        private async Task OnHotspotClick(UnifiedHotspot hotspot)
        {
            if (IsReadOnly) return;

            // Works on a copy, so the list the parent passed in is not modified.
            var currentSelection = SelectedIds?.ToList() ?? new List<string>();

            // Clicking a selected marker deselects it in either mode. Otherwise, with [A]
            // selected, clicking B gives [A, B] in multi-select and [B] in single-select.
            if (currentSelection.Contains(hotspot.FullName))
            {
                // 取消选中
                currentSelection.Remove(hotspot.FullName);
            }
            else
            {
                if (IsMultiSelect)
                {
                    // 多选模式：允许多个
                    currentSelection.Add(hotspot.FullName);
                }
                else
                {
                    // 单选模式：只允许一个
                    currentSelection.Clear();
                    currentSelection.Add(hotspot.FullName);
                }
            }

            // Raised even when the resulting list is empty.
            await OnSelectionChanged.InvokeAsync(currentSelection);
        }
    }
}
