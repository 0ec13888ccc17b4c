using System.Collections.Generic;

namespace Dorrinor.FormSetLib.Models;

/// <summary>
/// 树形选择器的数据项，用于树形下拉菜单显示
/// </summary>
public class TreeSelectItem
{
    /// <summary>
    /// 获取或设置项目的值
    /// </summary>
    public string Value { get; set; } = "";

    /// <summary>
    /// 获取或设置项目的显示文本
    /// </summary>
    public string Text { get; set; } = "";

    /// <summary>
    /// 获取树形选择器子项集合
    /// </summary>
    public List<TreeSelectItem> Items { get; } = new List<TreeSelectItem>();

    /// <summary>
    /// 初始化 <see cref="TreeSelectItem" /> 类的新实例
    /// </summary>
    public TreeSelectItem()
    {
    }

    /// <summary>
    /// 使用指定值和文本初始化 <see cref="TreeSelectItem" /> 类的新实例
    /// </summary>
    /// <param name="value">项目的值</param>
    /// <param name="text">项目的显示文本</param>
    public TreeSelectItem(string value, string text)
    {
        // Null arguments are stored as given and replace the empty-string defaults.
        Value = value;
        Text = text;
    }

    /// <summary>
    /// 添加子项到树形选择器项目中
    /// </summary>
    /// <param name="item">要添加的子项</param>
    public void AddItem(TreeSelectItem item)
    {
        // Items keeps insertion order and does not check for duplicates. The list cannot be
        // replaced, but callers may still modify it directly.
        Items.Add(item);
    }
}
