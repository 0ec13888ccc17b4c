/*
 * Turns a JSON object mapping option values to tip strings into a dictionary of sanitized HTML
 * tips, and looks tips up by option value. Parse deserializes the object and drops blank keys and
 * values. It runs each value through a sanitizer limited to basic formatting tags, a short
 * attribute list, some inline CSS properties and http/https links. It then drops values that
 * sanitizing left blank. A URL filter also lets base64 image data URLs through. Each Parse call
 * builds a fresh sanitizer.
 */
using System.Text.Json;
using Ganss.Xss;
using Microsoft.Extensions.Logging;

namespace Dorrinor.FormSetLib.Components.Tip;

internal static class SelectOptionTipHelper
{
    /// <summary>
    /// A URL whose start matches one of these prefixes, ignoring case, is kept as written even
    /// though data is not an allowed scheme.
    /// </summary>
    private static readonly string[] SafeImageMimeTypes =
    {
        "data:image/png;base64,",
        "data:image/jpeg;base64,",
        "data:image/gif;base64,",
        "data:image/webp;base64,"
    };

    /// <summary>
    /// 从数据库读取的 JSON 字符串解析为选项提示字典，并对值执行安全清洗。
    /// </summary>
    /// <param name="json">数据库中的选择题选项提示配置。</param>
    /// <param name="logger">日志记录器。</param>
    /// <param name="questionId">题目 ID，用于日志追踪。</param>
    /// <returns>清洗后的选项提示字典。</returns>
    public static Dictionary<string, string> Parse(
        string? json,
        ILogger? logger = null,
        Guid? questionId = null)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            // Null, empty or whitespace input yields an empty dictionary without logging, unlike
            // malformed JSON.
            return new Dictionary<string, string>();
        }

        try
        {
            Dictionary<string, string?>? options;
            options = JsonSerializer.Deserialize<Dictionary<string, string?>>(json);

            // The JSON literal null deserializes to null, so the input "null" ends here.
            if (options == null)
            {
                return new Dictionary<string, string>();
            }

            HtmlSanitizer sanitizer = CreateSanitizer();

            // Blanks are filtered twice, before and after sanitizing, because markup made only of
            // disallowed tags can sanitize to an empty string. For example, {"A":"<b>x</b>","B":"
            // "} gives the single entry A -> <b>x</b>. Keys use the default case-sensitive
            // comparer.
            return options
                .Where(item => !string.IsNullOrWhiteSpace(item.Key) && !string.IsNullOrWhiteSpace(item.Value))
                .Select(item => new KeyValuePair<string, string>(item.Key, sanitizer.Sanitize(item.Value ?? string.Empty)))
                .Where(item => !string.IsNullOrWhiteSpace(item.Value))
                .ToDictionary(item => item.Key, item => item.Value);
        }
        catch (JsonException exception)
        {
            // Only JSON errors are caught. A JSON array, or a number where a string is expected,
            // logs this warning with the question id and returns an empty dictionary.
            logger?.LogWarning(exception, "选择题选项提示配置解析失败，QuestionId: {QuestionId}", questionId);
            return new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// 根据选项值获取解析后的 HTML 提示。
    /// </summary>
    /// <param name="optionTips">已解析的选项提示字典。</param>
    /// <param name="option">当前选项值。</param>
    /// <param name="tipHtml">匹配到的 HTML 提示。</param>
    /// <returns>存在可展示提示时返回 true，否则返回 false。</returns>
    public static bool TryGetTip(
        IReadOnlyDictionary<string, string> optionTips,
        string option,
        out string tipHtml)
    {
        // tipHtml is only meaningful when this returns true. A stored blank value also gives
        // false.
        return optionTips.TryGetValue(option, out tipHtml!) && !string.IsNullOrWhiteSpace(tipHtml);
    }

    /// <summary>
    /// 创建适合选项提示展示的 HTML 清洗器，放行基础格式标签并限制行内样式。
    /// </summary>
    /// <returns>配置完成的 HTML 清洗器。</returns>
    private static HtmlSanitizer CreateSanitizer()
    {
        // Every allow-list uses a case-insensitive comparer, so IMG, Style or HTTPS match the same
        // entries as their lowercase forms.
        HtmlSanitizer sanitizer = new(new HtmlSanitizerOptions
        {
            AllowedTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "div",
                "p",
                "span",
                "br",
                "strong",
                "b",
                "em",
                "i",
                "u",
                "ul",
                "ol",
                "li",
                "img"
            },
            AllowedAttributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "class",
                "title",
                "src",
                "alt",
                "width",
                "height",
                "style"
            },
            AllowedCssProperties = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "color",
                "background",
                "background-color",
                "font-size",
                "font-weight",
                "font-style",
                "text-align",
                "margin",
                "padding",
                "width",
                "height",
                "max-width",
                "max-height",
                "display",
                "line-height",
                "white-space"
            },
            AllowedSchemes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "http",
                "https"
            }
        });
        // Overrides SanitizedUrl with the original only for a matching image data prefix. Any
        // other URL keeps the result the sanitizer already produced.
        sanitizer.FilterUrl += (_, args) =>
        {
            if (SafeImageMimeTypes.Any(mime => args.OriginalUrl.StartsWith(mime, StringComparison.OrdinalIgnoreCase)))
            {
                args.SanitizedUrl = args.OriginalUrl;
            }
        };

        return sanitizer;
    }
}
