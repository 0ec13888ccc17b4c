/*
 * Maps slot names to component types; Resolve may return null.
 */
namespace Dorrinor.FormSetLib.Slot;

/// <summary>
/// 插槽注册中心:按插槽名称解析组件类型
/// </summary>
public interface IDorrinorSlotRegistry
{
    Type? Resolve(string slotName);

    void Register(string slotName, Type componentType);
}
