// ZenberioChart 的脚本模块:以 npm 包 chart.js 的 UMD 构建(构建时复制到 lib/chart.js/)在 canvas 上绘图
import '../lib/chart.js/chart.umd.min.js';

const Chart = globalThis.Chart;

// 按 Chart.js 配置(JSON 字符串)创建图表;同一 canvas 上已有的图表先销毁
export function create(canvas, configJson) {
    destroy(canvas);
    new Chart(canvas, JSON.parse(configJson));
}

// 销毁 canvas 上的图表
export function destroy(canvas) {
    Chart.getChart(canvas)?.destroy();
}
