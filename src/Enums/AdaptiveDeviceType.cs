namespace Dorrinor.FormSetLib.Enums;

/// <summary>
/// 自适应设备类型：决定表单集以哪种布局渲染
/// </summary>
public enum AdaptiveDeviceType
{
    /// <summary>未指定（未传参时的默认值）</summary>
    None = 0,

    /// <summary>自动（由组件自行判断）</summary>
    Auto,

    /// <summary>PC 端工作台布局</summary>
    PC,

    /// <summary>桌面端（题目组件的默认显示模式）</summary>
    Desktop,

    /// <summary>手机端布局</summary>
    Phone
}
