/*
 * Turns Markdown text into sanitized HTML for display. OnParametersSet converts Content with a
 * Markdig pipeline that uses advanced extensions, emoji and Bootstrap classes. It then cleans the
 * result with an HtmlSanitizer that is built on first use and cached for the component's lifetime.
 * The cleaned string is written as raw HTML inside a markdown-content div.
 */
using Microsoft.AspNetCore.Components;
using Markdig;
using Ganss.Xss;

namespace Dorrinor.FormSetLib.Components.Display;

public partial class MarkdownRenderer
{
    [Parameter] public string? Content { get; set; }

    private string _htmlContent = string.Empty;

    private HtmlSanitizer? _sanitizer;

    /// <summary>
    /// Builds the sanitizer only once per instance; the allow-lists below limit tags, attributes,
    /// inline CSS properties and URL schemes, each compared case-insensitively.
    /// </summary>
    private HtmlSanitizer GetSanitizer()
    {
        if (_sanitizer != null)
        {
            return _sanitizer;
        }

        var options = new HtmlSanitizerOptions
        {
            // 允许的标签
            AllowedTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "div", "p", "span", "br", "hr",
                "strong", "b", "em", "i", "u", "s", "del", "ins", "mark", "small", "sub", "sup",
                "h1", "h2", "h3", "h4", "h5", "h6",
                "ul", "ol", "li", "dl", "dt", "dd",
                "table", "thead", "tbody", "tfoot", "tr", "th", "td", "caption",
                "a", "img", "blockquote", "pre", "code", "abbr", "cite", "kbd", "q", "samp", "var",
                "details", "summary", "section", "article", "aside", "nav", "header", "footer", "main"
            },
            // 允许的属性
            AllowedAttributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "class", "id", "style", "title", "href", "src", "alt", "width", "height",
                "align", "valign", "colspan", "rowspan", "data-*", "aria-*", "role"
            },
            // 允许的 CSS 属性
            AllowedCssProperties = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "color", "background", "background-color", "font-size", "font-weight", "font-style",
                "font-family", "text-align", "text-decoration", "text-transform",
                "margin", "margin-top", "margin-bottom", "margin-left", "margin-right",
                "padding", "padding-top", "padding-bottom", "padding-left", "padding-right",
                "border", "border-radius", "border-width", "border-color", "border-style",
                "width", "height", "max-width", "max-height", "min-width", "min-height",
                "display", "float", "clear", "overflow", "line-height", "white-space"
            },
            // 允许的 URI 模式
            AllowedSchemes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "http", "https", "mailto"
            }
        };

        // 添加自定义的 URL 清理逻辑
        var sanitizer = new HtmlSanitizer(options);

        // 处理 data URIs
        sanitizer.FilterUrl += (sender, args) =>
        {
            // data: is not among the allowed schemes. This handler restores the original URL only
            // when it starts with one of the listed image prefixes; otherwise the sanitizer's own
            // result stands.
            if (args.OriginalUrl.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                // 允许安全的 data URI（图片）
                var isSafeDataUri = SafeImageMimeTypes.Any(mime =>
                    args.OriginalUrl.StartsWith(mime, StringComparison.OrdinalIgnoreCase));

                if (isSafeDataUri)
                {
                    args.SanitizedUrl = args.OriginalUrl;
                }
            }
        };

        _sanitizer = sanitizer;
        return _sanitizer;
    }

    /// <summary>
    /// Compared as case-insensitive prefixes: a src starting data:image/png;base64, is kept, while
    /// data:image/svg+xml, matches none.
    /// </summary>
    private static readonly string[] SafeImageMimeTypes = new[]
    {
        "data:image/png;base64,",
        "data:image/jpeg;base64,",
        "data:image/gif;base64,",
        "data:image/webp;base64,"
    };

    /// <summary>
    /// Recomputes on every parameter set; null or empty Content clears the output rather than
    /// keeping earlier HTML.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (!string.IsNullOrEmpty(Content))
        {
            // 配置 Markdown 管道：支持图片、格式保留等
            var pipeline = new MarkdownPipelineBuilder()
                .UseAdvancedExtensions()
                .UseEmojiAndSmiley()
                .UseBootstrap()
                .Build();

            var html = Markdig.Markdown.ToHtml(Content, pipeline);

            // 使用 HtmlSanitizer 防止 XSS 攻击
            var sanitizer = GetSanitizer();
            // Only sanitized output is stored, because the markup emits _htmlContent as raw HTML
            // without further encoding.
            _htmlContent = sanitizer.Sanitize(html);
        }
        else
        {
            _htmlContent = string.Empty;
        }
    }
}
