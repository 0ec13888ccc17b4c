/*
 * Captures the current answers of a set of questions under one sub-card so they can later be
 * written back. GetQuestionsForSnapshot collects the questions from a card tree. CaptureAsync adds
 * related questions, deep-copies plain values and reads consumable usage lists. RestoreAsync
 * compares each saved item with what the service holds now and writes back only the differences.
 * If anything changed, it then refreshes linker rules and sends one change notification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dorrinor.Core.FormSetDC;
using Dorrinor.Models;

namespace Dorrinor.FormSetLib.Slot.FormEngine
{
    internal sealed class FormQuestionValueSnapshot
    {
        private readonly IFormsetService _service;
        private readonly IConsumableDataService _consumableDataService;
        private readonly Guid? _subCardId;
        private readonly List<QuestionValueEntry> _entries;
        private readonly List<ConsumableValueEntry> _consumableEntries;

        /// <summary>
        /// Walks the card tree depth first and returns questions in the order getDirectNodes yields
        /// them. A nested card's questions are placed where that card appears among its parent's
        /// nodes.
        /// </summary>
        internal static List<form_question> GetQuestionsForSnapshot(
            form_card root,
            Func<form_card, List<object>> getDirectNodes)
        {
            var result = new List<form_question>();
            var visitedCards = new HashSet<Guid>();

            void Collect(form_card card)
            {
                // HashSet.Add returns false for an id already seen, so a card reached twice
                // contributes its questions once and a cycle ends.
                if (!visitedCards.Add(card.id))
                {
                    return;
                }

                foreach (var node in getDirectNodes(card))
                {
                    switch (node)
                    {
                        case form_question question:
                            result.Add(question);
                            break;
                        // Child cards of type "multiple" are not descended into, so their
                        // questions are left out. Node kinds other than questions and cards are
                        // ignored.
                        case form_card childCard when childCard.type != "multiple":
                            Collect(childCard);
                            break;
                    }
                }
            }

            Collect(root);
            return result;
        }

        /// <summary>
        /// Private, so instances only come from CaptureAsync with already-cloned data.
        /// </summary>
        private FormQuestionValueSnapshot(
            IFormsetService service,
            IConsumableDataService consumableDataService,
            Guid? subCardId,
            List<QuestionValueEntry> entries,
            List<ConsumableValueEntry> consumableEntries)
        {
            _service = service;
            _consumableDataService = consumableDataService;
            _subCardId = subCardId;
            _entries = entries;
            _consumableEntries = consumableEntries;
        }

        public static async Task<FormQuestionValueSnapshot> CaptureAsync(
            IFormsetService service,
            IConsumableDataService consumableDataService,
            IEnumerable<form_question> questions,
            Guid? subCardId)
        {
            // Each question is followed by its related questions, and grouping by id keeps the
            // first occurrence. For example, A and B where A relates to B give A, B, B, which
            // becomes A, B.
            var expandedQuestions = questions
                .SelectMany(question => new[] { question }.Concat(service.GetRelatedQuestions(question)))
                .GroupBy(question => question.id)
                .Select(group => group.First())
                .ToList();

            // Questions with the consumable data type are kept out of the value entries and
            // handled as usage lists below. Values are cloned so later changes to a list or array
            // held by the service do not alter the snapshot.
            var entries = expandedQuestions
                .Where(question => !string.Equals(question.data_type, "耗材", StringComparison.OrdinalIgnoreCase))
                .Select(question => new QuestionValueEntry(
                    question,
                    CloneValue(service.GetQuestionValue(question, subCardId))))
                .ToList();

            var consumableEntries = new List<ConsumableValueEntry>();
            // Consumable usage is read only when PatientEventID differs from Guid.Empty. Otherwise
            // the consumable list stays empty and RestoreAsync has nothing of that kind to
            // restore.
            if (service.PatientEventID != Guid.Empty)
            {
                foreach (var question in expandedQuestions.Where(question => string.Equals(question.data_type, "耗材", StringComparison.OrdinalIgnoreCase)))
                {
                    var usages = await consumableDataService.GetUsageAsync(
                        service.PatientEventID,
                        question.id,
                        subCardId);
                    consumableEntries.Add(new ConsumableValueEntry(question, CloneUsages(usages)));
                }
            }

            return new FormQuestionValueSnapshot(
                service,
                consumableDataService,
                subCardId,
                entries,
                consumableEntries);
        }

        /// <summary>
        /// Values are restored first, each through SetQuestionValue with linkage refresh and
        /// notification enabled. Consumables are then compared with freshly read usage and saved in
        /// one batch. The final rule refresh and notification run only when at least one item
        /// differed.
        /// </summary>
        public async Task RestoreAsync()
        {
            var changed = false;

            foreach (var entry in _entries)
            {
                var currentValue = _service.GetQuestionValue(entry.Question, _subCardId);
                if (AreValuesEqual(entry.Value, currentValue))
                {
                    continue;
                }

                // A fresh clone is passed so the stored value stays untouched and RestoreAsync can
                // run again.
                await _service.SetQuestionValue(
                    entry.Question,
                    CloneValue(entry.Value),
                    _subCardId,
                    skipLinkageRefresh: false,
                    skipValueChangedNotification: false);
                changed = true;
            }

            // Keyed by question id; ids are unique because CaptureAsync removed duplicates.
            var restoredConsumables = new Dictionary<Guid, List<ConsumableUsageDto>>();
            foreach (var entry in _consumableEntries)
            {
                var currentUsages = await _consumableDataService.GetUsageAsync(
                    _service.PatientEventID,
                    entry.Question.id,
                    _subCardId);
                if (!AreUsagesEqual(entry.Usages, currentUsages))
                {
                    restoredConsumables[entry.Question.id] = CloneUsages(entry.Usages);
                    changed = true;
                }
            }

            if (restoredConsumables.Count > 0)
            {
                await _consumableDataService.SaveUsageBatchAsync(
                    _service.PatientEventID,
                    restoredConsumables,
                    _subCardId);
            }

            if (!changed)
            {
                return;
            }

            await _service.RefreshLinkerRulesAsync();
            _service.NotifyQuestionValueChanged();
        }

        /// <summary>
        /// List&lt;string&gt; is matched before IEnumerable&lt;string&gt;, so a list stays a list
        /// and an array stays an array. Any other string sequence becomes a List&lt;string&gt;. A
        /// plain string is not IEnumerable&lt;string&gt; and is returned as is, like every other
        /// value.
        /// </summary>
        private static object CloneValue(object value)
        {
            return value switch
            {
                List<string> list => new List<string>(list),
                string[] array => array.ToArray(),
                IEnumerable<string> enumerable => enumerable.ToList(),
                byte[] bytes => bytes.ToArray(),
                _ => value
            };
        }

        /// <summary>
        /// String sequences are compared item by item with ordinal comparison, whatever their
        /// collection type. For example, a list ["a","b"] equals an array ["a","b"], but ["a"] does
        /// not equal ["A"]. Byte arrays are compared by content; everything else goes through
        /// object.Equals, which also handles nulls.
        /// </summary>
        private static bool AreValuesEqual(object left, object right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (left is IEnumerable<string> leftStrings && right is IEnumerable<string> rightStrings)
            {
                return leftStrings.SequenceEqual(rightStrings, StringComparer.Ordinal);
            }

            if (left is byte[] leftBytes && right is byte[] rightBytes)
            {
                return leftBytes.AsSpan().SequenceEqual(rightBytes);
            }

            return Equals(left, right);
        }

        /// <summary>
        /// Each DTO is copied with a new SelectedValues dictionary, so edits to the service's
        /// dictionaries do not reach the snapshot.
        /// </summary>
        private static List<ConsumableUsageDto> CloneUsages(IEnumerable<ConsumableUsageDto> usages)
        {
            return usages.Select(usage => new ConsumableUsageDto
            {
                Id = usage.Id,
                CardSubId = usage.CardSubId,
                ConsumableConfigId = usage.ConsumableConfigId,
                SelectedValues = new Dictionary<string, string>(usage.SelectedValues, StringComparer.Ordinal),
                SortOrder = usage.SortOrder
            }).ToList();
        }

        /// <summary>
        /// Compares position by position, so the same usages in another order count as different.
        /// Id and CardSubId are not compared. Entries with equal config id and sort order whose
        /// SelectedValues hold the same keys with ordinal-equal values count as equal, even if
        /// their ids differ.
        /// </summary>
        private static bool AreUsagesEqual(
            IReadOnlyList<ConsumableUsageDto> left,
            IReadOnlyList<ConsumableUsageDto> right)
        {
            if (left.Count != right.Count)
            {
                return false;
            }

            return left.Zip(right).All(pair =>
                pair.First.ConsumableConfigId == pair.Second.ConsumableConfigId &&
                pair.First.SortOrder == pair.Second.SortOrder &&
                pair.First.SelectedValues.Count == pair.Second.SelectedValues.Count &&
                pair.First.SelectedValues.All(value =>
                    pair.Second.SelectedValues.TryGetValue(value.Key, out var rightValue) &&
                    string.Equals(value.Value, rightValue, StringComparison.Ordinal)));
        }

        private sealed record QuestionValueEntry(form_question Question, object Value);

        private sealed record ConsumableValueEntry(
            form_question Question,
            List<ConsumableUsageDto> Usages);
    }
}
