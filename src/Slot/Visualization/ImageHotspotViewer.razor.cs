/*
 * Draws an image with clickable circular hotspot markers placed by percentage coordinates, each
 * wrapped in a tip component. When ImageUrl is empty it shows a "暂无图片" placeholder instead. The
 * parent owns selection state: SelectedIds and DisabledIds set each marker's CSS classes, and
 * hotspots are matched to those ids by FullName. A click builds a new list and reports it through
 * OnSelectionChanged without changing SelectedIds, so markers only change once the parent passes
 * new ids back. Positive ImageWidth and ImageHeight cap the width and fix the aspect ratio, and
 * HotspotColorStyle picks the blue or white theme.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Dorrinor.Core.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Dorrinor.FormSetLib.Components.Tip;

namespace Dorrinor.FormSetLib.Slot.Visualization;

    public class ImageHotspotViewer : ComponentBase
    {
        [Parameter] public string? ImageUrl { get; set; }
        [Parameter] public List<Dorrinor.Core.Models.UnifiedHotspot>? Hotspots { get; set; }
        [Parameter] public int? ImageWidth { get; set; }
        [Parameter] public int? ImageHeight { get; set; }
        /// <summary>
        /// Keys are option names looked up through SelectOptionTipHelper.TryGetTip; a null map
        /// gives every hotspot null tip HTML.
        /// </summary>
        [Parameter] public Dictionary<string, string>? OptionTips { get; set; }

        [Parameter] public List<string>? SelectedIds { get; set; }
        [Parameter] public List<string>? DisabledIds { get; set; }
        [Parameter] public bool IsMultiSelect { get; set; }
        [Parameter] public bool IsReadOnly { get; set; }
        /// <summary>
        /// When true, clicking an already selected hotspot does nothing instead of deselecting it,
        /// so in single-select mode the current choice cannot be cleared by clicking it again.
        /// </summary>
        [Parameter] public bool IgnoreSelectedClick { get; set; }
        [Parameter] public string? HotspotColorStyle { get; set; }
        [Parameter] public EventCallback<List<string>> OnSelectionChanged { get; set; }

        [Inject] private Microsoft.Extensions.Logging.ILoggerFactory inj_loggerFactory { get; set; } = null!;
        [Inject] private Microsoft.JSInterop.IJSRuntime inj_jsRuntime { get; set; } = null!;
        [Inject] private MudBlazor.ISnackbar inj_snackbar { get; set; } = null!;
        [Inject] private MudBlazor.IDialogService inj_dialogService { get; set; } = null!;
        [Inject] private Dorrinor.Core.Services.IStaticDataService inj_staticDataService { get; set; } = null!;
        [Inject] private Microsoft.Extensions.Configuration.IConfiguration inj_configuration { get; set; } = null!;
        [Inject] private Microsoft.EntityFrameworkCore.IDbContextFactory<Dorrinor.Models.CubeDbContext> ContextFactory { get; set; } = null!;

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", GetViewerClass());
            __builder.AddAttribute(2, "style", GetViewerStyle());
            __builder.AddAttribute(3, "b-1t8s6bl9ei");
            // Null or empty ImageUrl takes the placeholder branch, which still applies the
            // container style so the empty box keeps the configured proportions.
            if (!string.IsNullOrEmpty(ImageUrl))
            {
                __builder.OpenElement(4, "div");
                __builder.AddAttribute(5, "class", "hotspot-container");
                __builder.AddAttribute(6, "style", GetContainerStyle());
                __builder.AddAttribute(7, "b-1t8s6bl9ei");
                __builder.OpenElement(8, "img");
                __builder.AddAttribute(9, "src", ImageUrl);
                __builder.AddAttribute(10, "class", "hotspot-image");
                __builder.AddAttribute(11, "alt", "热点图片");
                __builder.AddAttribute(12, "b-1t8s6bl9ei");
                __builder.CloseElement();
                __builder.AddMarkupContent(13, "\n            ");
                __builder.OpenElement(14, "div");
                __builder.AddAttribute(15, "class", "hotspot-overlay");
                __builder.AddAttribute(16, "b-1t8s6bl9ei");
                if (Hotspots != null)
                {
                    // The loop sets no key, so markers are matched between renders by their
                    // position in Hotspots.
                    foreach (var hotspot in Hotspots)
                    {
                        // Ids are compared by FullName, so hotspots sharing a FullName select,
                        // disable and toggle together.
                        var isSelected = SelectedIds?.Contains(hotspot.FullName) ?? false;
                        var isDisabled = DisabledIds?.Contains(hotspot.FullName) ?? false;
                        __builder.OpenElement(17, "div");
                        // translate(-50%,-50%) centres the marker on its point, so left:20%;
                        // top:35% puts the circle's centre 20% across and 35% down the overlay.
                        __builder.AddAttribute(18, "style", "position:absolute; " + GetHotspotStyle(hotspot) + " transform:translate(-50%,-50%);");
                        __builder.AddAttribute(19, "b-1t8s6bl9ei");
                        __builder.OpenComponent<DorrinorSelectOptionTip>(20);
                        __builder.AddComponentParameter(21, "TipHtml", RuntimeHelpers.TypeCheck<string?>(GetOptionTipHtml(hotspot.FullName)));
                        __builder.AddComponentParameter(22, "FallbackText", RuntimeHelpers.TypeCheck<string>(hotspot.FullName));
                        // The marker is passed as the tip's ChildContent. The foreach variable is
                        // fresh on each iteration, so each click lambda targets its own hotspot.
                        __builder.AddAttribute(23, "ChildContent", (RenderFragment)(__builder2 =>
                        {
                            __builder2.OpenElement(24, "div");
                            // Empty flags leave blank spaces that browsers ignore. Example:
                            // selected, not read-only, not disabled gives "hotspot-item circle
                            // selected  ".
                            __builder2.AddAttribute(25, "class", "hotspot-item circle " + (isSelected ? "selected" : "") + " " + (IsReadOnly ? "readonly" : "") + " " + (isDisabled ? "disabled" : ""));
                            // Read-only and disabled markers still get this handler;
                            // OnHotspotClick does the filtering.
                            __builder2.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnHotspotClick(hotspot)));
                            __builder2.AddAttribute(27, "b-1t8s6bl9ei");
                            __builder2.OpenElement(28, "span");
                            __builder2.AddAttribute(29, "class", "hotspot-label");
                            __builder2.AddAttribute(30, "b-1t8s6bl9ei");
                            // AddContent HTML-encodes the text, so the normalized line breaks
                            // arrive as plain newline characters, not markup.
                            __builder2.AddContent(31, NormalizeHotspotText(hotspot.DisplayText));
                            __builder2.CloseElement();
                            __builder2.CloseElement();
                        }));
                        __builder.CloseComponent();
                        __builder.CloseElement();
                    }
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(32, "div");
                __builder.AddAttribute(33, "class", "hotspot-placeholder");
                __builder.AddAttribute(34, "style", GetContainerStyle());
                __builder.AddAttribute(35, "b-1t8s6bl9ei");
                __builder.AddMarkupContent(36, "<span b-1t8s6bl9ei>暂无图片</span>");
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }

        /// <summary>
        /// X and Y are percentages of the overlay box, not pixels, and interpolation formats them
        /// with the current culture.
        /// </summary>
        private string GetHotspotStyle(Dorrinor.Core.Models.UnifiedHotspot hotspot)
        {
            // 1. 先把 X 和 Y 取出来
            var posX = hotspot.Position.X;
            var posY = hotspot.Position.Y;

            // 2. 拼接 CSS。用 C# 的字符串插值 $"" !!!
            // 拼接出来就是 left:20%; top:35%;，浏览器就能看懂了
            return $"left:{posX}%; top:{posY}%;";
        }
        /// <summary>
        /// Checks run in order: read-only, then disabled, then toggling on a copy of SelectedIds.
        /// An early return raises no event at all.
        /// </summary>
        private async Task OnHotspotClick(Dorrinor.Core.Models.UnifiedHotspot hotspot)
        {
            // 1. 优先拦截：如果是只读模式，直接退出，连发通知都不发
            if (IsReadOnly) return;

            // 2. 拦截禁用项
            if (DisabledIds?.Contains(hotspot.FullName) == true) return;

            // 3. 在本地副本上进行操作，避免直接改父组件传过来的 List
            var newSelected = SelectedIds?.ToList() ?? new List<string>();

            if (newSelected.Contains(hotspot.FullName))
            {
                // 如果开启了忽略已选项点击，这里直接 return 即可
                if (IgnoreSelectedClick) return;

                // 执行取消选中
                newSelected.Remove(hotspot.FullName);
            }
            else
            {
                // Examples: single-select with ["A"], clicking B gives ["B"]. Clicking A gives []
                // unless IgnoreSelectedClick is set. Multi-select with ["A"], clicking B gives
                // ["A","B"].
                if (IsMultiSelect)
                {
                    newSelected.Add(hotspot.FullName);
                }
                else
                {
                    newSelected.Clear();
                    newSelected.Add(hotspot.FullName);
                }
            }

            // Only the new list is reported. With no listener, InvokeAsync finishes without effect
            // and the markers keep their old state, because SelectedIds is unchanged.
            await OnSelectionChanged.InvokeAsync(newSelected);
        }
        private string? GetViewerStyle()
        {
            // Null or non-positive width leaves the viewer unstyled. Example: 600 gives
            // width:min(100%, 600px), which shrinks in narrower containers but never grows past
            // 600px.
            if (ImageWidth == null || ImageWidth <= 0) return null;
            return $"width:min(100%, {ImageWidth}px); max-width:none; min-width:0;";
        }
        private string GetViewerClass()
        {
            // Only "blue", in any case and with surrounding spaces ignored, selects the blue
            // theme; null, empty or any other value falls back to white.
            var normalized = string.Equals(HotspotColorStyle?.Trim(), "blue", StringComparison.OrdinalIgnoreCase) ? "blue" : "white";
            return $"image-hotspot-viewer hotspot-style-{normalized}";
        }
        private string? GetContainerStyle()
        {
            // Both dimensions must be positive. Example: 800 and 600 give aspect-ratio:800 / 600,
            // so the box keeps the image's proportions as its width changes.
            if (ImageWidth == null || ImageWidth <= 0 || ImageHeight == null || ImageHeight <= 0) return null;
            return $"aspect-ratio:{ImageWidth} / {ImageHeight};";
        }
        /// <summary>
        /// A null OptionTips map or a failed lookup both yield null, which the tip component
        /// receives as its TipHtml.
        /// </summary>
        private string? GetOptionTipHtml(string option)
            => OptionTips == null ? null : SelectOptionTipHelper.TryGetTip(OptionTips, option, out var tip) ? tip : null;

        /// <summary>
        /// Order matters: the literal backslash pair "\\r\\n" is replaced before its parts, so it
        /// becomes one break rather than two, and real CR LF pairs come before lone CR. Example:
        /// "A\\r\\nB" becomes "A\nB".
        /// </summary>
        private static string NormalizeHotspotText(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        // AI edges sometimes keep escaped line breaks such as "\r", "\n" or "\r\n".
        // Normalize those markers before Razor encodes the value as text.
        return text
            .Replace("\\r\\n", "\n")
            .Replace("\\n", "\n")
            .Replace("\\r", "\n")
            .Replace("\r\n", "\n")
            .Replace("\r", "\n");
    }
    }
