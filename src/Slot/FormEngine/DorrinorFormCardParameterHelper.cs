/*
 * Turns a card's JSON parameter string into options with defaults: an empty Tip, both flags false,
 * separator "/" and no dedup question. Parse never throws; blank input, a JSON null or any
 * deserialization failure all yield the defaults.
 */
using System.Text.Json;

namespace Dorrinor.FormSetLib.Slot.FormEngine;

internal sealed class DorrinorFormCardParameterOptions
{
    public string Tip { get; init; } = string.Empty;
    public bool ChildMultiSummaryEnabled { get; init; }
    public bool InlineQuestions { get; init; }
    public string QuestionSeparator { get; init; } = "/";
    public Guid? OptionDedupQuestionId { get; init; }
}

internal static class DorrinorFormCardParameterHelper
{
    public static DorrinorFormCardParameterOptions Parse(string? parameterJson)
    {
        if (string.IsNullOrWhiteSpace(parameterJson))
        {
            return new DorrinorFormCardParameterOptions();
        }

        // Parsing accepts any property-name case, trailing commas and comments:
        // {"InlineQuestions": true,} gives InlineQuestions true and leaves the rest at their
        // defaults.
        try
        {
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                AllowTrailingCommas = true,
                ReadCommentHandling = JsonCommentHandling.Skip
            };

            var parameter = JsonSerializer.Deserialize<ParameterModel>(parameterJson, options);
            if (parameter is null)
            {
                return new DorrinorFormCardParameterOptions();
            }

            // Missing or null booleans become false, and a null separator becomes "/", but an
            // empty-string separator is kept as empty.
            return new DorrinorFormCardParameterOptions
            {
                Tip = parameter.tip ?? string.Empty,
                ChildMultiSummaryEnabled = parameter.childMultiSummaryEnabled == true,
                InlineQuestions = parameter.inlineQuestions == true,
                QuestionSeparator = parameter.questionSeparator ?? "/",
                OptionDedupQuestionId = parameter.optionDedupQuestionId
            };
        }
        catch
        {
            // A single bad value, such as a non-GUID optionDedupQuestionId, makes Deserialize
            // throw and discards every other field too.
            return new DorrinorFormCardParameterOptions();
        }
    }

    private sealed class ParameterModel
    {
        public string? tip { get; set; }
        public bool? childMultiSummaryEnabled { get; set; }
        public bool? inlineQuestions { get; set; }
        public string? questionSeparator { get; set; }
        public Guid? optionDedupQuestionId { get; set; }
    }
}
