namespace Dorrinor.FormSetLib.Slot.CommonUI;

/// <summary>
/// 搜索字段类型枚举
/// 定义了搜索表单中支持的各种控件类型
/// </summary>
public enum SearchFieldType
{
    /// <summary>
    /// 日期区间选择器
    /// 用于选择日期范围，如开始日期和结束日期
    /// </summary>
    DateRange,

    /// <summary>
    /// 多选下拉菜单
    /// 允许用户从预定义的选项中选择多个值
    /// </summary>
    SelectMulti,

    /// <summary>
    /// 文本输入框
    /// 用于输入纯文本内容
    /// </summary>
    Text,

    /// <summary>
    /// 正整数输入框
    /// 只允许输入正整数
    /// </summary>
    PositiveInt,

    /// <summary>
    /// 单选下拉菜单
    /// 允许用户从预定义的选项中选择一个值
    /// </summary>
    SelectSingle,

    /// <summary>
    /// 分段按钮
    /// 以按钮组的形式展示选项，每个选项占据一个按钮位置
    /// </summary>
    SelectSegment,

    /// <summary>
    /// 数值区间选择器
    /// 用于选择数值范围，如最小值和最大值
    /// </summary>
    NumberRange,

    /// <summary>
    /// 日期选择器
    /// 用于选择单个日期
    /// </summary>
    DatePicker,

    /// <summary>
    /// 数值输入框
    /// </summary>
    Number,

    /// <summary>
    /// 下拉选择(MultiSelect 决定单选或多选)
    /// </summary>
    Select,

    /// <summary>
    /// 单个日期
    /// </summary>
    Date
}
