/*
 * Renders an empty-state block: a container div whose height comes from Height, holding either the
 * caller's Image or a built-in MudIcon, followed by the caption Text. A non-empty Image replaces
 * the icon entirely, and Width sets the image width or the icon font size in pixels.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using Dorrinor.Core.Services;
using Dorrinor.Models;

namespace Dorrinor.FormSetLib.Components.Empty
{
    public class ZenberioEmpty : ComponentBase
    {
        /// <summary>
        /// Added as a valueless attribute to each plain element so scoped CSS selectors match them;
        /// the MudIcon component receives no such attribute.
        /// </summary>
        private const string CssScope = "b-gw0eipgjdn";

        /// <summary>
        /// SVG path markup handed to MudIcon as its Icon parameter whenever Image is null or empty.
        /// </summary>
        private const string DefaultIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 3H4.99c-1.11 0-1.98.89-1.98 2L3 19c0 1.1.88 2 1.99 2H19c1.1 0 2-.9 2-2V5c0-1.11-.9-2-2-2zm0 12h-4c0 1.66-1.35 3-3 3s-3-1.34-3-3H4.99V5H19v10z\"/>";

        [Inject]
        private ILoggerFactory inj_loggerFactory { get; set; }

        [Inject]
        private IJSRuntime inj_jsRuntime { get; set; }

        [Inject]
        private ISnackbar inj_snackbar { get; set; }

        [Inject]
        private IDialogService inj_dialogService { get; set; }

        [Inject]
        private IStaticDataService inj_staticDataService { get; set; }

        [Inject]
        private IConfiguration inj_configuration { get; set; }

        [Inject]
        private IDbContextFactory<CubeDbContext> ContextFactory { get; set; }

        /// <summary>
        /// 显示的文本，默认“暂无数据”
        /// </summary>
        [Parameter]
        public string Text { get; set; } = "暂无数据";

        /// <summary>
        /// 图标宽度/高度（像素），默认100
        /// </summary>
        [Parameter]
        public int Width { get; set; } = 100;

        /// <summary>
        /// 容器高度，默认100%（适应父容器）
        /// </summary>
        [Parameter]
        public string Height { get; set; } = "100%";

        /// <summary>
        /// 自定义图片URL，如果提供则优先显示图片并隐藏默认图标
        /// </summary>
        [Parameter]
        public string Image { get; set; }

        /// <summary>
        /// 容器样式，自动根据Height生成
        /// </summary>
        private string _containerStyle => $"height: {Height};";

        /// <summary>
        /// Sequence numbers are fixed per call site, so the renderer diffs the same element across
        /// renders even when the branch flips between img and icon. Example: Image null and Width
        /// 64 give the icon with style "font-size: 64px; color: var(--dorrinor-text-muted);".
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "dorrinor-empty");
            builder.AddAttribute(2, "style", _containerStyle);
            builder.AddAttribute(3, CssScope);
            if (!string.IsNullOrEmpty(Image))
            {
                builder.OpenElement(4, "img");
                builder.AddAttribute(5, "src", Image);
                // The alt text stays fixed and does not follow the Text parameter.
                builder.AddAttribute(6, "alt", "暂无数据");
                builder.AddAttribute(7, "style", $"width: {Width}px;");
                builder.AddAttribute(8, CssScope);
                builder.CloseElement();
            }
            else
            {
                builder.OpenComponent<MudIcon>(9);
                builder.AddComponentParameter(10, "Icon", DefaultIcon);
                builder.AddComponentParameter(11, "Style", $"font-size: {Width}px; color: var(--dorrinor-text-muted);");
                builder.CloseComponent();
            }
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "dorrinor-empty-text");
            builder.AddAttribute(14, CssScope);
            // Text is added as content, so any markup in it is encoded rather than rendered.
            builder.AddContent(15, Text);
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
