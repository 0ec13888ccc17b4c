/*
 * Holds the inputs for showing one filter group at a nesting level. Edits such as removing,
 * copying, toggling the operator or adding a condition or subgroup are passed out through the
 * callbacks.
 */
using Microsoft.AspNetCore.Components;

namespace Dorrinor.FormSetLib.Slot.AdvancedSearch;

public partial class FilterGroupDisplay : Dorrinor.FormSetLib.Base.Base
{
    /// <summary>
    /// Must be set by the parent; the null! default only quiets nullable warnings.
    /// </summary>
    [Parameter] public FilterGroup Group { get; set; } = null!;
    [Parameter] public int Level { get; set; } = 0;

    [Parameter] public EventCallback OnChange { get; set; }
    [Parameter] public EventCallback<FilterNode> OnRemove { get; set; }
    [Parameter] public EventCallback<FilterNode> OnCopy { get; set; }
    [Parameter] public EventCallback<FilterNode> OnLogicalOperatorToggle { get; set; }
    [Parameter] public EventCallback<FilterGroup> OnAddCondition { get; set; }
    [Parameter] public EventCallback<FilterGroup> OnAddGroup { get; set; }
}
