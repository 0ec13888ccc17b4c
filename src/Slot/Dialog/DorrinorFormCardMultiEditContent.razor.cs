/*
 * Provides the content of a multi-edit card dialog by flattening the card's child questions and
 * cards into one render list. Child nodes come either from the service's sorted results or, in
 * related-form mode, from the related form's root cards ordered by their pre/next links. Wrapper
 * cards that are hidden themselves and hold only cards are expanded in place, and their children
 * are marked to be checked for self-visibility only. The component subscribes to the service's
 * question-value event on init and unsubscribes on dispose, so these two overrides must stay
 * paired.
 */
using Dorrinor.Models;
using Dorrinor.Core.FormSetDC;
using Dorrinor.FormSetLib.Base;
using Dorrinor.FormSetLib.Components.Question;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.FormSetLib.Slot.FormEngine;
using Microsoft.AspNetCore.Components;

namespace Dorrinor.FormSetLib.Slot.Dialog;

public partial class DorrinorFormCardMultiEditContent : Dorrinor.FormSetLib.Base.Base
{
    [Parameter] public IFormsetService FormSetService { get; set; } = default!;
    [Parameter] public form_card Card { get; set; } = default!;
    [Parameter] public Guid? SubCardId { get; set; }
    [Parameter] public int HierarchyLevel { get; set; }
    [Parameter] public AdaptiveDeviceType AdaptiveDeviceType { get; set; }
    [Parameter] public Func<IFormsetService, form_question, Guid?, RenderFragment> QuestionTitleActions { get; set; }
    [Parameter] public OptionDedupContext OptionDedupContext { get; set; }
    [Parameter] public Func<IFormsetService, form_card, Guid, Task> MultipleRecordSaved { get; set; }
    [Parameter] public Func<IFormsetService, IReadOnlyList<(Guid itemRecordId, Guid savedRecordId)>, Task> MultipleRecordsDeleted { get; set; }
    [Parameter] public IReadOnlyCollection<Guid> HiddenQuestionIds { get; set; } = Array.Empty<Guid>();

    /// <summary>
    /// Re-evaluated on every read, so it follows the card's current source mode and related form
    /// id.
    /// </summary>
    private bool UseRelatedFormTree => ShouldUseRelatedFormTree(Card);

    protected override async Task OnPageInitializedAsync()
    {
        await base.OnPageInitializedAsync();
        if (FormSetService != null)
        {
            FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
        }
    }

    private void HandleFormValueChanged()
    {
        // Uses InvokeAsync because the event can be raised outside the renderer's context.
        InvokeAsync(StateHasChanged);
    }

    private List<(object Node, bool IgnoreCardVisibility)> GetRenderableNodes()
    {
        List<(object Node, bool IgnoreCardVisibility)> result = new();
        // Each top-level node starts with a fresh ancestry set, so a card seen in one branch does
        // not block it in a sibling branch.
        foreach (object node in GetDirectNodesByCard(Card))
            AppendRenderableNode(node, result, new HashSet<Guid>(), false);
        return result;
    }

    private void AppendRenderableNode(object node, List<(object Node, bool IgnoreCardVisibility)> result, HashSet<Guid> ancestry, bool ignoreCardVisibility)
    {
        if (node is form_question question)
        {
            // Hidden questions are dropped here, so they never reach the render list.
            if (HiddenQuestionIds.Contains(question.id))
                return;
            result.Add((question, ignoreCardVisibility));
            return;
        }

        if (node is not form_card childCard) return;
        if (!ShouldExpandWrapperCard(childCard, ancestry))
        {
            result.Add((childCard, ignoreCardVisibility));
            return;
        }

        // Expansion only happens for cards that are not self-visible, so this flag is true for
        // every expanded wrapper's children and they are checked by self-visibility alone.
        bool forceRenderSelfCard = ignoreCardVisibility || !IsCardSelfVisible(childCard);
        // A copy of the ancestry plus this card stops a card that appears among its own
        // descendants from expanding again.
        HashSet<Guid> nextAncestry = new(ancestry) { childCard.id };
        foreach (object current in GetDirectNodesByCard(childCard))
            AppendRenderableNode(current, result, nextAncestry, forceRenderSelfCard);
    }

    private bool IsCardVisible(form_card card)
    {
        return FormCardVisibilityHelper.IsEffectiveVisible(FormSetService, card.id, SubCardId);
    }

    private bool IsCardSelfVisible(form_card card)
    {
        return FormCardVisibilityHelper.IsSelfVisible(FormSetService, card.id, SubCardId);
    }

    private bool CanRenderCard(form_card card, bool ignoreCardVisibility)
    {
        // When a hidden wrapper was flattened away, effective visibility would inherit its hidden
        // state, so only the card's own visibility is checked.
        return ignoreCardVisibility ? IsCardSelfVisible(card) : IsCardVisible(card);
    }

    private bool ShouldExpandWrapperCard(form_card card, HashSet<Guid> ancestry)
    {
        // Multiple and table cards, cards already on the current path and self-visible cards keep
        // their own frame and are never flattened.
        if (card == null || ancestry.Contains(card.id) || string.Equals(card.type, "multiple", StringComparison.OrdinalIgnoreCase) || string.Equals(card.type, "table", StringComparison.OrdinalIgnoreCase) || IsCardSelfVisible(card))
            return false;
        var directNodes = GetDirectNodesByCard(card);
        // A card with no children, or with any question among them, is rendered as a card rather
        // than expanded.
        return directNodes.Count > 0 && directNodes.All(node => node is form_card);
    }

    private List<object> GetDirectNodesByCard(form_card targetCard)
    {
        if (targetCard == null || FormSetService == null)
            return new List<object>();
        if (ShouldUseRelatedFormTree(targetCard))
            return GetOrderedRootCards(targetCard).Cast<object>().ToList();
        // Keeps only the node from each sorted result pair, in the order the service returns them.
        return FormSetService.GetSortedResultByCard(targetCard).Select(item => item.Item2).ToList();
    }

    private bool ShouldUseRelatedFormTree(form_card? targetCard)
    {
        return targetCard != null
            && MultipleSourceModeResolver.Resolve(targetCard, FormSetService?.FormSet?.form_question) == MultipleSourceMode.RelatedForm
            && targetCard.related_form_id.HasValue;
    }

    private List<form_card> GetOrderedRootCards(form_card targetCard)
    {
        if (!ShouldUseRelatedFormTree(targetCard) || FormSetService?.FormSet == null)
            return new List<form_card>();
        var relatedForm = FormSetService.FormSet.form_form.FirstOrDefault(form => form.id == targetCard.related_form_id!.Value);
        if (relatedForm == null)
            return new List<form_card>();
        // Only top-level cards of the related form are taken; nested cards come through later
        // recursion.
        return SortLinkedCards(relatedForm.form_card.Where(card => !card.parent_id.HasValue));
    }

    private List<form_card> SortLinkedCards(IEnumerable<form_card> cards)
    {
        List<form_card> list = cards.ToList();
        if (list.Count == 0)
            return new List<form_card>();
        // Throws if two cards share an id.
        var cardMap = list.ToDictionary(card => card.id);
        HashSet<Guid> visited = new();
        List<form_card> result = new();
        while (visited.Count < list.Count)
        {
            // Starts each chain at an unvisited card with no predecessor, falling back to any
            // unvisited card when every remaining card has one, such as in a cycle.
            var current = list.FirstOrDefault(card => !visited.Contains(card.id) && !card.pre_uid.HasValue) ?? list.First(card => !visited.Contains(card.id));
            while (current != null)
            {
                if (!visited.Add(current.id))
                    break;
                result.Add(current);
                // With A→B→C linked by next ids the result is A, B, C; a next id that points
                // outside the list or back to a visited card ends the chain and the outer loop
                // picks a new start.
                current = current.next_uid.HasValue && cardMap.TryGetValue(current.next_uid.Value, out var nextCard) && !visited.Contains(nextCard.id) ? nextCard : null;
            }
        }
        return result;
    }

    protected override async Task OnPageDisposedAsync()
    {
        await base.OnPageDisposedAsync();
        if (FormSetService != null)
        {
            FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
        }
    }
}
