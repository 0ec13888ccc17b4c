namespace Dorrinor.FormSetLib.Slot.AdvancedSearch;

/// <summary>
/// 高级检索中节点之间的逻辑连接符（界面显示为小写 and / or，JSON 序列化为 "AND" / "OR"）
/// </summary>
public enum LogicalOperator
{
    /// <summary>并且</summary>
    AND,

    /// <summary>或者</summary>
    OR
}
