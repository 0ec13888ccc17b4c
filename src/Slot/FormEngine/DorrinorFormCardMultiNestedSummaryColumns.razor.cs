/*
 * Code-behind parameters for a Razor component: a required list of column nodes, an optional row
 * sub-card id, a header flag, and a required callback that turns a node and a nullable id into a
 * string.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;

namespace Dorrinor.FormSetLib.Slot.FormEngine
{
    public partial class DorrinorFormCardMultiNestedSummaryColumns
    {
        [Parameter] [EditorRequired] public IReadOnlyList<DorrinorFormCardMultiNestedSummaryColumnNode> Nodes { get; set; } = Array.Empty<DorrinorFormCardMultiNestedSummaryColumnNode>();
        [Parameter] public Guid? RowSubCardId { get; set; }
        [Parameter] public bool IsHeader { get; set; }
        [Parameter] [EditorRequired] public Func<DorrinorFormCardMultiNestedSummaryColumnNode, Guid?, string> ValueFactory { get; set; }
    }
}
