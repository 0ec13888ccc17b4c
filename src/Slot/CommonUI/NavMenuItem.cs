using Microsoft.AspNetCore.Components.Routing;

namespace Dorrinor.FormSetLib.Slot.CommonUI;

/// <summary>
/// 导航菜单项记录类，用于定义导航菜单中的单个项目
/// </summary>
public record NavMenuItem
{
    /// <summary>
    /// 菜单项的显示文本
    /// </summary>
    public string Text { get; init; } = "";

    /// <summary>
    /// 菜单项的链接地址
    /// 可以是相对路径或绝对路径
    /// </summary>
    public string Href { get; init; } = "";

    /// <summary>
    /// 菜单项的图标标识符
    /// 可以是图标名称或图标类名
    /// </summary>
    public string Icon { get; init; } = "";

    /// <summary>
    /// 导航链接的匹配模式
    /// 默认为All，表示完全匹配URL
    /// 可以设置为Prefix进行前缀匹配
    /// </summary>
    public NavLinkMatch Match { get; init; } = NavLinkMatch.All;

    /// <summary>
    /// 菜单项所属的分组名称
    /// 用于将菜单项按类别分组显示
    /// 例如："主页面"、"质控"、"工具"、"病历编辑器"等
    /// </summary>
    public string? Group { get; init; }

    /// <summary>
    /// 徽章内容
    /// 可以是数字或简单文本，用于显示提示信息
    /// </summary>
    public object? BadgeContent { get; init; }

    /// <summary>
    /// 自定义点击事件回调函数
    /// 当用户点击此菜单项时执行的操作
    /// </summary>
    public Func<Task>? OnClick { get; init; }

    /// <summary>
    /// 子菜单项列表
    /// 用于创建层级菜单结构
    /// </summary>
    public List<NavMenuItem>? Children { get; init; }
}
