/*
 * Tree node for a nested summary column header: a card node carries a title and optional child
 * nodes, while a question node is always a leaf with no children.
 */
using Dorrinor.Models;

namespace Dorrinor.FormSetLib.Slot.FormEngine;

public sealed class DorrinorFormCardMultiNestedSummaryColumnNode
{
    /// <summary>
    /// A null children list becomes an empty array, so Children is never null and callers can
    /// iterate without checks.
    /// </summary>
    public DorrinorFormCardMultiNestedSummaryColumnNode(form_card card, string title, IReadOnlyList<DorrinorFormCardMultiNestedSummaryColumnNode>? children = null)
    {
        Card = card;
        Title = title;
        Children = children ?? Array.Empty<DorrinorFormCardMultiNestedSummaryColumnNode>();
    }

    public DorrinorFormCardMultiNestedSummaryColumnNode(form_question question, string title)
    {
        Question = question;
        Title = title;
        Children = Array.Empty<DorrinorFormCardMultiNestedSummaryColumnNode>();
    }

    public form_card? Card { get; }
    public form_question? Question { get; }
    public string Title { get; }
    public IReadOnlyList<DorrinorFormCardMultiNestedSummaryColumnNode> Children { get; }
}
