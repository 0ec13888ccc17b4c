using MudBlazor;

namespace Dorrinor.FormSetLib.Slot.CommonUI;

/// <summary>
/// 搜索字段定义记录类
/// 用于定义搜索表单中各个字段的属性和行为
/// </summary>
public record SearchFieldDefinition
{
    /// <summary>
    /// 字段名称
    /// 字段在数据模型中的属性名
    /// </summary>
    public string Field { get; init; } = "";

    /// <summary>
    /// 字段标签
    /// 显示在输入框上方的标签文本
    /// </summary>
    public string Label { get; init; } = "";

    /// <summary>
    /// 字段类型
    /// 指定该字段的输入控件类型
    /// </summary>
    public SearchFieldType Type { get; init; }

    /// <summary>
    /// 选项列表
    /// 当Type为Select或DatePicker等需要选项的类型时使用
    /// </summary>
    public List<SelectOption>? Options { get; init; }

    /// <summary>
    /// 是否启用多选
    /// 只对支持多选的控件类型有效
    /// </summary>
    public bool MultiSelect { get; init; } = false;

    /// <summary>
    /// 列跨度
    /// 控件在网格布局中占用的列数，默认为1
    /// </summary>
    public int ColSpan { get; init; } = 1;

    /// <summary>
    /// 占位符文本
    /// 输入框为空时显示的提示文本
    /// </summary>
    public string Placeholder { get; init; } = "请输入";
}

/// <summary>
/// 下拉选项记录类
/// 用于定义下拉选择框或分段按钮的选项
/// </summary>
public record SelectOption(string Value, string Text);
