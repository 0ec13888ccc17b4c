/*
 * Decides whether a text question renders as a link, matching its display component
 * case-insensitively.
 */
namespace Dorrinor.FormSetLib.Components.Question;

internal static class TextQuestionLinkHelper
{
    public const string DisplayComponent = "link";

    public static bool IsLink(Dorrinor.Models.form_question question)
    {
        return string.Equals(question.display_component, DisplayComponent, StringComparison.OrdinalIgnoreCase);
    }

    public static string? GetSafeUrl(string? value)
    {
        string? normalizedUrl = value?.Trim();
        // Null, blank or relative input fails here and yields null.
        if(!Uri.TryCreate(normalizedUrl, UriKind.Absolute, out Uri? uri))
        {
            return null;
        }

        bool isHttpUrl = uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
        // Only absolute http or https URLs with a host pass, and the trimmed input is returned as
        // typed.
        return isHttpUrl && !string.IsNullOrWhiteSpace(uri.Host) ? normalizedUrl : null;
    }
}
