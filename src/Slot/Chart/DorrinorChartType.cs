namespace Dorrinor.FormSetLib.Slot.Chart;

/// <summary>
/// 图表类型（ZenberioChart 映射为 Chart.js 的 type）
/// </summary>
public enum DorrinorChartType
{
    /// <summary>柱状图</summary>
    Bar = 0,

    /// <summary>堆叠柱状图（bar + stacked）</summary>
    StackedBar,

    /// <summary>折线图</summary>
    Line,

    /// <summary>饼图</summary>
    Pie,

    /// <summary>环形图</summary>
    Doughnut
}
