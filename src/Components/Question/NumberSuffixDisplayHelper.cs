/*
 * Formats the suffix text shown after a numeric answer and picks an arrow that marks a value
 * falling outside the limit written in that suffix. A suffix is read either as a comparison such
 * as "<5" or "≥2.5", or as a range "min~max". A value that meets the limit, or a suffix matching
 * neither form, gets no arrow.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Dorrinor.FormSetLib.Components.Question;

internal static class NumberSuffixDisplayHelper
{
    /// <summary>
    /// Accepts an optional minus and either digits with an optional fraction or a bare fraction
    /// like ".5"; exponents and group separators never match.
    /// </summary>
    private const string NumberPattern = @"-?(?:\d+(?:\.\d+)?|\.\d+)";

    private static readonly Regex ComparisonRegex = new(
        @"^\s*(?<operator>[<>≤≥])\s*(?<limit>" + NumberPattern + @")\s*$",
        RegexOptions.Compiled);

    private static readonly Regex RangeRegex = new(
        @"^\s*(?<min>" + NumberPattern + @")\s*~\s*(?<max>" + NumberPattern + @")\s*$",
        RegexOptions.Compiled);

    public static string FormatSuffix(string suffix, bool showBrackets)
    {
        return showBrackets ? $"（{suffix}）" : suffix;
    }

    public static string? GetArrow(decimal? value, string? suffix, bool showArrow)
    {
        if(!showArrow || value == null || string.IsNullOrWhiteSpace(suffix))
        {
            return null;
        }

        // Full-width brackets and tilde become ASCII so suffixes typed with CJK punctuation still
        // match; ≤ and ≥ are matched directly by the regex.
        string normalizedSuffix = suffix
            .Replace('＜', '<')
            .Replace('＞', '>')
            .Replace('～', '~');

        Match comparisonMatch = ComparisonRegex.Match(normalizedSuffix);

        if(comparisonMatch.Success && TryParseDecimal(comparisonMatch.Groups["limit"].Value, out decimal limit))
        {
            // The arrow flags a breach of the stated limit: with "<5", value 5 gives "↑" and 4
            // gives null; with "≥2", value 1 gives "↓".
            return comparisonMatch.Groups["operator"].Value switch
            {
                "<" when value.Value >= limit => "↑",
                "≤" when value.Value > limit => "↑",
                ">" when value.Value <= limit => "↓",
                "≥" when value.Value < limit => "↓",
                _ => null
            };
        }

        Match rangeMatch = RangeRegex.Match(normalizedSuffix);
        // A reversed range such as "5~3" gives no arrow.
        if(!rangeMatch.Success ||
            !TryParseDecimal(rangeMatch.Groups["min"].Value, out decimal min) ||
            !TryParseDecimal(rangeMatch.Groups["max"].Value, out decimal max) ||
            min > max)
        {
            return null;
        }

        // Both bounds are allowed: for "3~5", values 3 through 5 give null, 2 gives "↓" and 6
        // gives "↑".
        if(value.Value < min) return "↓";
        if(value.Value > max) return "↑";

        return null;
    }

    private static bool TryParseDecimal(string value, out decimal result)
    {
        // Invariant culture keeps "." as the decimal separator whatever the current culture is.
        return decimal.TryParse(
            value,
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture,
            out result);
    }
}
