using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;

namespace Dorrinor.FormSetLib.Slot.CommonUI;

/// <summary>
/// 表格列定义记录，用于定义数据表格的列配置信息
/// </summary>
/// <typeparam name="TItem">表格数据项的类型</typeparam>
public record ColumnDefinition<TItem>
{
    /// <summary>
    /// 字段名称，用于指定列对应的数据字段
    /// </summary>
    public string Field { get; init; } = "";

    /// <summary>
    /// 列标题，显示在表格头部
    /// </summary>
    public string Title { get; init; } = "";

    /// <summary>
    /// 最小宽度（像素），默认120像素
    /// </summary>
    public int MinWidth { get; init; } = 120;

    /// <summary>
    /// 最大宽度（像素），默认200像素
    /// </summary>
    public int MaxWidth { get; init; } = 200;

    /// <summary>
    /// 是否启用排序功能，默认为true
    /// </summary>
    public bool Sortable { get; init; } = true;

    /// <summary>
    /// 值获取函数，用于从数据项中提取要显示的值
    /// 如果设置了此属性，将覆盖Field属性的默认取值方式
    /// </summary>
    public Func<TItem, string>? ValueGetter { get; init; }

    /// <summary>
    /// 自定义模板，用于自定义单元格的渲染方式
    /// </summary>
    public RenderFragment<TItem>? Template { get; init; }
}
