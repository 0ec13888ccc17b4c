// 替身(stand-in):代替厂商 Dorrinor.Models 中的 MultipleSourceMode 与其判定器,只含本库调用的成员。
// Stand-in for the maker's MultipleSourceMode / MultipleSourceModeResolver.
namespace Dorrinor.Models;

/// <summary>Where the rows (sub records) of a "multiple" card take their structure from.</summary>
public enum MultipleSourceMode
{
    /// <summary>A "multiple" card that mirrors the records of another card (<c>related_card_id</c> is set).</summary>
    LinkedForm,
    /// <summary>The card's content is the card tree of another form of the same form set (<c>related_form_id</c>).</summary>
    RelatedForm,
    /// <summary>The card uses its own child cards and questions (no source elsewhere).</summary>
    Reference,
}

public static class MultipleSourceModeResolver
{
    /// <summary>
    /// Decides a card's source mode from the card alone (plus the form set's questions):
    /// <list type="number">
    /// <item>a "multiple" card with <c>related_card_id</c> set (not empty) → <see cref="MultipleSourceMode.LinkedForm"/>.
    /// This is the callers' "linked card mode" (DorrinorFormCardMulti.IsLinkedCardMode and the summary panel test exactly
    /// this: read-only display of the other card's records). Other card types may carry related_card_id for layout
    /// copying only, so it is ignored for them.</item>
    /// <item>else <c>related_form_id</c> set → <see cref="MultipleSourceMode.RelatedForm"/> when that form belongs to the
    /// form set (some question of <paramref name="questions"/> has that form_id, or <paramref name="questions"/> is null).
    /// RelatedForm is what the edit content, DorrinorFormCardMulti and the child-multiple summary panel test before they
    /// show the related form's root cards.</item>
    /// <item>else → <see cref="MultipleSourceMode.Reference"/>: the card's own children (GetSortedResultByCard).</item>
    /// </list>
    /// Callers only branch on RelatedForm (and, in DorrinorFormCardMultiViewDialog, on LinkedForm + related_form_id);
    /// every other value means "use the card's own structure".
    /// </summary>
    public static MultipleSourceMode Resolve(form_card card, IEnumerable<form_question>? questions)
    {
        ArgumentNullException.ThrowIfNull(card);

        if (string.Equals(card.type, "multiple", StringComparison.OrdinalIgnoreCase)
            && card.related_card_id is { } relatedCardId && relatedCardId != Guid.Empty)
            return MultipleSourceMode.LinkedForm;

        if (card.related_form_id is { } relatedFormId && relatedFormId != Guid.Empty
            && (questions == null || questions.Any(q => q.form_id == relatedFormId)))
            return MultipleSourceMode.RelatedForm;

        return MultipleSourceMode.Reference;
    }
}
