using System;

namespace Dorrinor.FormSetLib.Models;

/// <summary>
/// 级联选择器的数据项，用于级联下拉菜单显示
/// </summary>
[Obsolete("CascaderItem 已弃用，请改用 TreeSelectItem。")]
public class CascaderItem : TreeSelectItem
{
    /// <summary>
    /// 初始化 <see cref="CascaderItem" /> 类的新实例
    /// </summary>
    public CascaderItem() : base()
    {
    }

    /// <summary>
    /// 使用指定值和文本初始化 <see cref="CascaderItem" /> 类的新实例
    /// </summary>
    /// <param name="value">项目的值</param>
    /// <param name="text">项目的显示文本</param>
    public CascaderItem(string value, string text) : base(value, text)
    {
    }
}
