/*
 * Turns the Markdown in Content into HTML with Markdig and passes it through an HtmlSanitizer that
 * has allow-lists for tags, attributes, CSS properties and URL schemes. The result is rendered as
 * raw markup inside a div. OnParametersSet does the conversion, so _htmlContent is ready before
 * BuildRenderTree reads it. The sanitizer is built once per component instance on first use and
 * then reused. Its FilterUrl handler also lets through data URLs that start with one of the listed
 * base64 image prefixes.
 */
using Dorrinor.Core.Services;
using Dorrinor.Models;
using Markdig;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using Ganss.Xss;
namespace Dorrinor.FormSetLib.Slot.Display
{
    public class MarkdownRenderer : ComponentBase
    {
        [Parameter] public string Content { get; set; } = null!;
        /// <summary>
        /// Holds the sanitized HTML between OnParametersSet and rendering. It is emptied whenever
        /// Content is null or empty.
        /// </summary>
        private string _htmlContent = string.Empty;
        // 允许的图片MIME类型
        private static readonly string[] SafeImageMimeTypes = new[]
        {
        "data:image/png;base64,",
        "data:image/jpeg;base64,",
        "data:image/gif;base64,",
        "data:image/webp;base64,"
        };

        /// <summary>
        /// GetSanitizer creates this on first use and keeps it for the life of the component, so
        /// later parameter changes reuse the same configured instance.
        /// </summary>
        private HtmlSanitizer? _sanitizer;

        [Inject] private ILoggerFactory inj_loggerFactory { get; set; } = default!;
        [Inject] private IJSRuntime inj_jsRuntime { get; set; } = default!;
        [Inject] private ISnackbar inj_snackbar { get; set; } = default!;
        [Inject] private IDialogService inj_dialogService { get; set; } = default!;
        [Inject] private IStaticDataService inj_staticDataService { get; set; } = default!;
        [Inject] private IConfiguration inj_configuration { get; set; } = default!;
        [Inject] private IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = default!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "markdown-content");
            builder.AddAttribute(2, "b-4r8qt23s91");
            // MarkupString writes the string into the DOM as HTML without encoding, so whatever
            // survives sanitization is exactly what the page receives.
            builder.AddContent(3, (MarkupString)_htmlContent);
            builder.CloseElement();
        }

        protected override void OnParametersSet()
        {
            // Null and empty Content both take the else branch and clear the output, but
            // whitespace-only Content is still converted. The Markdig pipeline is rebuilt on every
            // parameter set.
            if (!string.IsNullOrEmpty(Content))
            {
                // 配置Markdig管道
                var pipeline = new MarkdownPipelineBuilder()
                    .UseAdvancedExtensions()
                    .UseEmojiAndSmiley()
                    .UseBootstrap()
                    .Build();

                // 将Markdown转换为HTML
                var rawHtml = Markdig.Markdown.ToHtml(Content, pipeline);

                // HTML清理，防止XSS攻击
                _htmlContent = GetSanitizer().Sanitize(rawHtml);
            }
            else
            {
                _htmlContent = string.Empty;
            }
        }

        // 初始化清理器（包含data URL处理器）
        private HtmlSanitizer GetSanitizer()
        {
            // Every call after the first returns the cached instance, so the FilterUrl handler is
            // attached exactly once to a single sanitizer.
            if (_sanitizer != null)
                return _sanitizer;

            // All four sets compare case-insensitively, so a tag written as DIV or a scheme
            // written as HTTPS matches the same entries as div and https.
            _sanitizer = new HtmlSanitizer(new HtmlSanitizerOptions
            {
                // 允许的标签
                AllowedTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                // 块级元素
                "div", "p", "span", "br", "hr", "strong", "b", "em", "i", "u", "s", "del", "ins", "mark", "small", "sub", "sup",
                "h1", "h2", "h3", "h4", "h5", "h6", "ul", "ol", "li", "dl", "dt", "dd", 
                // 表格
                "table", "thead", "tbody", "tfoot", "tr", "th", "td", "caption",
                // 媒体 - 图片的data URL由下面的FilterUrl事件处理
                "img",
                // 链接
                "a",
                // 块级格式
                "blockquote", "pre", "code", "abbr", "cite", "kbd", "q", "samp", "var", 
                // 详情
                "details", "summary",
                // 结构
                "section", "article", "aside", "nav", "header", "footer", "main"
            },

                // 允许的属性
                AllowedAttributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "class", "id", "style", "title",
                "href", "src", "alt", "width", "height",
                "align", "valign", "colspan", "rowspan",
                "data-*", "aria-*", "role"
            },

                // 允许的CSS属性
                AllowedCssProperties = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "color", "background", "background-color", "font-size", "font-weight", "font-style", "font-family",
                "text-align", "text-decoration", "text-transform",
                "margin", "margin-top", "margin-bottom", "margin-left", "margin-right",
                "padding", "padding-top", "padding-bottom", "padding-left", "padding-right",
                "border", "border-radius", "border-width", "border-color", "border-style",
                "width", "height", "max-width", "max-height", "min-width", "min-height",
                "display", "float", "clear", "overflow", "line-height", "white-space"
            },

                // 允许的URL协议 - 明确指定允许的协议
                AllowedSchemes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "http", "https", "mailto" // 不默认包含data，data URL由下面事件处理器单独处理
            }
            });

            // 处理所有URL，决定是否允许data URL
            _sanitizer.FilterUrl += (sender, args) =>
            {
                // 检查是否是data URL
                if (args.OriginalUrl.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    // 检查是否是允许的图片MIME类型
                    var isAllowedImage = SafeImageMimeTypes.Any(mime =>
                        args.OriginalUrl.StartsWith(mime, StringComparison.OrdinalIgnoreCase));

                    // Matching is by prefix and ignores case. For example,
                    // data:IMAGE/PNG;base64,... is kept. A data:image/svg+xml;base64,... URL, or a
                    // png data URL without ;base64, matches no entry and is not copied to
                    // SanitizedUrl.
                    if (isAllowedImage)
                    {
                        // 允许白名单内的图片data URL
                        args.SanitizedUrl = args.OriginalUrl;
                    }
                    // 否则保持null，丢弃不安全的data URL
                }
                // 其他协议由AllowedSchemes控制
            };

            return _sanitizer;
        }
    }
}
