/*
 * Shows one filter node and passes requests to add a condition or subgroup to the parent's
 * callbacks. Turning a group on or off sets the flag on it and on every nested node, then raises
 * OnChange once.
 */
using Microsoft.AspNetCore.Components;

namespace Dorrinor.FormSetLib.Slot.AdvancedSearch;

public partial class FilterNodeDisplay : Dorrinor.FormSetLib.Base.Base
{
    [Parameter] public FilterNode Node { get; set; } = null!;
    [Parameter] public int Level { get; set; } = 0;
    [Parameter] public bool IsGroupStart { get; set; } = false;

    [Parameter] public EventCallback OnChange { get; set; }
    [Parameter] public EventCallback<FilterNode> OnRemove { get; set; }
    [Parameter] public EventCallback<FilterNode> OnLogicalOperatorToggle { get; set; }
    [Parameter] public EventCallback<FilterGroup> OnAddCondition { get; set; }
    [Parameter] public EventCallback<FilterGroup> OnAddGroup { get; set; }

    /// <summary>
    /// The node does not change the group itself; the handler receives the group to add to.
    /// </summary>
    private void AddConditionToGroup(FilterGroup group)
    {
        OnAddCondition.InvokeAsync(group);
    }

    private void AddGroupToGroup(FilterGroup group)
    {
        OnAddGroup.InvokeAsync(group);
    }

    /// <summary>
    /// Only this entry point raises OnChange. The recursive helper does not, so toggling a whole
    /// subtree sends one notification.
    /// </summary>
    private void UpdateGroupEnabled(FilterGroup group, bool isEnabled)
    {
        group.IsEnabled = isEnabled;

        foreach (var filter in group.Filters)
        {
            // Conditions and groups both get the flag. For a group A holding condition c and group
            // B with condition d, A, c, B and d all end up with the same value.
            filter.IsEnabled = isEnabled;
            
            if (filter is FilterGroup childGroup)
            {
                UpdateGroupEnabledRecursively(childGroup, isEnabled);
            }
        }
        
        OnChange.InvokeAsync();
    }

    private void UpdateGroupEnabledRecursively(FilterGroup group, bool isEnabled)
    {
        group.IsEnabled = isEnabled;
        
        foreach (var filter in group.Filters)
        {
            filter.IsEnabled = isEnabled;
            
            if (filter is FilterGroup childGroup)
            {
                UpdateGroupEnabledRecursively(childGroup, isEnabled);
            }
        }
    }
}
