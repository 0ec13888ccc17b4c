/*
 * Defines the filter tree exchanged with the front end as JSON. A root holds a flat list of nodes,
 * and each node is either a leaf condition or a group that nests further nodes. Every node carries
 * an enabled flag and an optional AND/OR link to its siblings.
 */
using System.Text.Json.Serialization;

namespace Dorrinor.FormSetLib.Slot.AdvancedSearch;

#region 前端交互模型

/// <summary>
/// 表示查询结构中的节点
/// </summary>
public abstract class FilterNode
{
    /// <summary>
    /// Type is excluded from JSON, so it only tells nodes apart in .NET code.
    /// </summary>
    [JsonIgnore]
    public abstract string Type { get; }

    /// <summary>
    /// 逻辑连接符 (AND/OR)
    /// 表示此节点（组或条件）与其父节点中其他节点的关系
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LogicalOperator? NextLogicalOperator { get; set; }
    public bool IsEnabled { get; set; } = true;
}

/// <summary>
/// 具体的筛选条件（叶子节点）
/// </summary>
public class Condition : FilterNode
{
    [JsonIgnore]
    public override string Type => "condition";
    public string? FieldId { get; set; }
    public string FieldName { get; set; } = string.Empty;
    public string? FieldType { get; set; }
    /// <summary>
    /// Required, so every object initializer that creates a Condition must set Operator.
    /// </summary>
    public required string Operator { get; set; }
    public object? Value { get; set; }
    public List<string> Options { get; set; } = new();
}

/// <summary>
/// 筛选组（容器节点）
/// </summary>
public class FilterGroup : FilterNode
{
    [JsonIgnore]
    public override string Type => "group";
    public List<FilterNode> Filters { get; set; } = new List<FilterNode>();
}

/// <summary>
/// 查询结构的根
/// </summary>
public class QueryStructureRoot
{
    /// <summary>
    /// 根节点下的所有过滤器（平级）
    /// </summary>
    public List<FilterNode> Filters { get; set; } = new();
}
#endregion
