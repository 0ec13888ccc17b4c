/*
 * Keeps one question's option answers unique across sibling sub-records of a card under the same
 * parent. IsOptionDisabled and GetDuplicateOptions each rebuild, on every call, the set of options
 * used by the other siblings through IFormsetService. They then compare trimmed answer text
 * ordinally against that set. Only the question matching QuestionId is affected; for any other
 * question neither method imposes a restriction.
 */
#nullable disable
using Dorrinor.Core.FormSetDC;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using MudBlazor;
using Dorrinor.Models;
using System.Collections.Generic;
using System.Linq;
using System;

namespace Dorrinor.FormSetLib.Slot.FormEngine;

/// <summary>
/// 选项去重上下文（不继承 Base）——
/// 同一父记录下的子记录共享，
/// 某一子记录已选中的选项在其他同级子记录中被禁用。
/// </summary>
public sealed class OptionDedupContext
{
    private readonly IFormsetService _formSetService;
    private readonly Guid _cardId;
    private readonly Guid? _parentSubCardId;

    internal OptionDedupContext(IFormsetService formSetService, Guid cardId, Guid? parentSubCardId, Guid questionId)
    {
        _formSetService = formSetService;
        _cardId = cardId;
        _parentSubCardId = parentSubCardId;
        QuestionId = questionId;
    }

    /// <summary>目标题目ID</summary>
    public Guid QuestionId { get; }

    /// <summary>
    /// 判断某条选项是否应在当前记录下被禁用（已被同级其他子记录选中且当前记录未选中）
    /// </summary>
    internal bool IsOptionDisabled(form_question question, Guid? currentSubCardId, string option, bool isSelectedInCurrentRecord = false)
    {
        if (question.id != QuestionId)
        {
            return false;
        }

        if (isSelectedInCurrentRecord)
        {
            return false;
        }

        // The option is compared as passed, without trimming, against the trimmed stored answers,
        // so " A" does not match a stored "A".
        var usedOptions = GetUsedOptionsByOtherRecords(question, currentSubCardId);
        return usedOptions.Contains(option);
    }

    /// <summary>
    /// 取当前记录下与其他记录重复的选项列表
    /// </summary>
    internal List<string> GetDuplicateOptions(form_question question, Guid? currentSubCardId)
    {
        if (question.id != QuestionId || !currentSubCardId.HasValue)
        {
            return new List<string>();
        }

        // If siblings answered "A" and ["B"] and the current record holds ["B", "C"], the result
        // is ["B"].
        var usedOptions = GetUsedOptionsByOtherRecords(question, currentSubCardId);
        object answer = _formSetService.GetQuestionValue(question, currentSubCardId);
        return GetAnswerOptions(answer)
            .Where(usedOptions.Contains)
            .Distinct(System.StringComparer.Ordinal)
            .ToList();
    }

    private HashSet<string> GetUsedOptionsByOtherRecords(form_question question, Guid? currentSubCardId)
    {
        var usedOptions = new HashSet<string>(System.StringComparer.Ordinal);

        foreach (var subCardId in _formSetService.GetSubCardIdList(_cardId, _parentSubCardId))
        {
            // With a null currentSubCardId nothing is skipped, and every sub-card's answer counts
            // as used.
            if (currentSubCardId.HasValue && subCardId == currentSubCardId.Value)
            {
                continue;
            }

            var value = _formSetService.GetQuestionValue(question, subCardId);
            usedOptions.UnionWith(GetAnswerOptions(value));
        }

        return usedOptions;
    }

    private static IEnumerable<string> GetAnswerOptions(object answer)
    {
        // Only non-blank strings and string sequences yield options. Null, a blank string (which
        // is not an IEnumerable<string>) or any other type yields nothing.
        switch (answer)
        {
            case string text when !string.IsNullOrWhiteSpace(text):
                yield return text.Trim();
                break;
            case IEnumerable<string> texts:
                foreach (var value in texts.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()))
                {
                    yield return value;
                }

                break;
        }
    }
}
