/*
 * Carries one chart series: its label, numeric values, fill and border colours, and border width.
 */
namespace Dorrinor.FormSetLib.Slot.Chart;

/// <summary>
/// 图表数据集
/// </summary>
public class DorrinorChartDataset
{
    public string Label { get; set; } = "";
    public List<double> Data { get; set; } = new();
    public List<string> BackgroundColor { get; set; } = new();
    public List<string> BorderColor { get; set; } = new();
    public int BorderWidth { get; set; } = 1;
}
