namespace Dorrinor.FormSetLib.Slot.CommonUI;

/// <summary>
/// 状态徽章的预设颜色（ZenberioStatusBadge 映射为 zenberio-status-badge--xxx 样式类）
/// </summary>
public enum ZenberioStatusColor
{
    /// <summary>成功</summary>
    Success,

    /// <summary>错误</summary>
    Error,

    /// <summary>警告</summary>
    Warning,

    /// <summary>信息</summary>
    Info
}
