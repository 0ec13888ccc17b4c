/*
 * Collects slot name to component type pairs through chainable Map calls into one internal
 * dictionary.
 */
using Microsoft.AspNetCore.Components;

namespace Dorrinor.FormSetLib.Slot;

/// <summary>
/// 槽位映射配置，用于将树形节点齿轮按钮"插入"到指定槽位。
/// </summary>
public class DorrinorSlotOptions
{
    /// <summary>
    /// Keys compare case-insensitively, so "Toolbar" and "toolbar" name the same slot.
    /// </summary>
    internal Dictionary<string, Type> Mappings { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>映射一个槽位名称到自定义组件类型</summary>
    public DorrinorSlotOptions Map(string slotName, Type componentType)
    {
        // Assigning through the indexer means a second Map for the same slot replaces the earlier
        // type instead of throwing.
        Mappings[slotName] = componentType;
        return this;
    }

    /// <summary>映射一个槽位名称到自定义组件（泛型版本）</summary>
    public DorrinorSlotOptions Map<TComponent>(string slotName) where TComponent : ComponentBase
    {
        Mappings[slotName] = typeof(TComponent);
        return this;
    }
}
