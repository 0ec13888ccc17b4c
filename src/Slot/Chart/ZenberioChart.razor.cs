/*
 * Renders a chart in a titled container by building a nested dictionary configuration from its
 * parameters. The configuration is serialized to JSON and passed, with a captured canvas element,
 * to a JavaScript module. After the first render the module is imported and the chart is drawn
 * once; later parameter changes redraw through the same module call. Disposal destroys the chart
 * on the canvas and releases the module.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using Microsoft.Extensions.Logging;
using MudBlazor;
using Dorrinor.Core.Services;
using Dorrinor.Models;
using Dorrinor.FormSetLib.Base;

namespace Dorrinor.FormSetLib.Slot.Chart;

public class ZenberioChart : Base.Base, IAsyncDisposable
{
    [Parameter] public List<string> Labels { get; set; } = new();
    [Parameter] public List<DorrinorChartDataset> Datasets { get; set; } = new();
    [Parameter] public string? Title { get; set; }
    [Parameter] public string Height { get; set; } = "300px";
    [Parameter] public DorrinorChartType ChartType { get; set; }
    [Parameter] public bool ShowLegend { get; set; } = true;
    [Parameter] public string LegendPosition { get; set; } = "bottom";
    [Parameter] public bool BeginAtZero { get; set; } = true;
    [Parameter] public string? XAxisTitle { get; set; }
    [Parameter] public string? YAxisTitle { get; set; }

    [Inject] private ILoggerFactory LoggerFactory { get; set; } = null!;
    [Inject] private IJSRuntime JsRuntime { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private IStaticDataService StaticDataService { get; set; } = null!;
    [Inject] private IConfiguration Configuration { get; set; } = null!;
    [Inject] private IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = null!;

    /// <summary>Canvas 引用，用于 JS 互操作。</summary>
    private ElementReference _canvasRef;

    /// <summary>JS 模块引用。</summary>
    private IJSObjectReference? _jsModule;

    /// <summary>
    /// Set only after both the module import and the first draw succeed; if either throws, it stays
    /// false and parameter updates never redraw.
    /// </summary>
    private bool _isInitialized = false;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dorrinor-chart-container");

        if (!string.IsNullOrEmpty(Title))
        {
            builder.OpenElement(2, "p");
            builder.AddAttribute(3, "class", "dorrinor-chart-title");
            builder.AddContent(4, Title);
            builder.CloseElement();
        }

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "dorrinor-chart-canvas-wrapper");
        // Height is inserted as-is into the inline style, so it must carry its own unit, as the
        // default 300px does.
        builder.AddAttribute(7, "style", "height:" + Height);
        builder.OpenElement(8, "canvas");
        // The canvas is captured here so RenderChartAsync can pass it to the JS module; the
        // reference is set only once the element has rendered.
        builder.AddElementReferenceCapture(9, value => _canvasRef = value);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The canvas reference does not exist before the first render, so the import and initial
        // draw happen only here.
        if (firstRender)
        {
            try
            {
                // 加载 JS 模块
                _jsModule = await JsRuntime.InvokeAsync<IJSObjectReference>(
                    "import", "./_content/Dorrinor.FormSetLib/js/dorrinor-chart.js");

                // 渲染图表
                await RenderChartAsync();
                _isInitialized = true;
            }
            catch (Exception ex)
            {
                // Logger comes from the base class; a failure is only logged, leaving
                // _isInitialized false.
                Logger.LogError(ex, "图表初始化失败");
            }
        }
    }

    /// <summary>
    /// Runs on every parameter update, including before the first render, when _isInitialized is
    /// still false and drawing is left to OnAfterRenderAsync.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // 参数变化时重新渲染
        if (_isInitialized && _jsModule != null)
        {
            await RenderChartAsync();
        }
    }

    private async Task RenderChartAsync()
    {
        var config = BuildConfig();
        var json = JsonSerializer.Serialize(config);
        // Called only after the import has set _jsModule; each draw passes the whole configuration
        // again through the module's create function.
        await _jsModule!.InvokeVoidAsync("create", _canvasRef, json);
    }

    private object BuildConfig()
    {
        // StackedBar shares the bar type and is told apart later by stacked flags on both axes;
        // any other value falls back to bar.
        var typeStr = ChartType switch
        {
            DorrinorChartType.Bar => "bar",
            DorrinorChartType.StackedBar => "bar", // 使用 bar + stacked 配置
            DorrinorChartType.Line => "line",
            DorrinorChartType.Pie => "pie",
            DorrinorChartType.Doughnut => "doughnut",
            _ => "bar"
        };

        // Each dataset becomes its own dictionary with label, data and borderWidth, plus
        // backgroundColor and borderColor taken from the dataset's colour lists or, when a list is
        // empty, a single default colour string. For example, a dataset with no BackgroundColor
        // entries gets rgba(54, 162, 235, 0.5). The keys never repeat, so ToDictionary cannot
        // throw here.
        var datasetsConfig = Datasets.Select(ds => new Dictionary<string, object?>
        {
            ["label"] = ds.Label,
            ["data"] = ds.Data,
            ["borderWidth"] = ds.BorderWidth
        }.Concat(ds.BackgroundColor.Count > 0 ? new Dictionary<string, object?>
        {
            ["backgroundColor"] = ds.BackgroundColor
        } : new Dictionary<string, object?>
        {
            ["backgroundColor"] = "rgba(54, 162, 235, 0.5)"
        }).Concat(ds.BorderColor.Count > 0 ? new Dictionary<string, object?>
        {
            ["borderColor"] = ds.BorderColor
        } : new Dictionary<string, object?>
        {
            ["borderColor"] = "rgb(54, 162, 235)"
        }).ToDictionary(kv => kv.Key, kv => kv.Value)).ToList();

        // Pie and doughnut charts get no scales; StackedBar counts as bar here because typeStr is
        // already bar.
        var showAxes = typeStr == "bar" || typeStr == "line";

        var options = new Dictionary<string, object?>
        {
            ["responsive"] = true,
            ["maintainAspectRatio"] = false,
            ["layout"] = new Dictionary<string, object?>
            {
                ["padding"] = 10
            },
            ["plugins"] = new Dictionary<string, object?>
            {
                ["legend"] = new Dictionary<string, object?>
                {
                    ["display"] = ShowLegend,
                    ["position"] = LegendPosition
                }
            }
        };

        if (showAxes)
        {
            // Each axis title is shown only when its text is non-empty; for StackedBar both axes
            // are then marked stacked by casting back into these nested dictionaries.
            options["scales"] = new Dictionary<string, object?>
            {
                ["y"] = new Dictionary<string, object?>
                {
                    ["beginAtZero"] = BeginAtZero,
                    ["title"] = new Dictionary<string, object?>
                    {
                        ["display"] = !string.IsNullOrEmpty(YAxisTitle),
                        ["text"] = YAxisTitle
                    }
                },
                ["x"] = new Dictionary<string, object?>
                {
                    ["title"] = new Dictionary<string, object?>
                    {
                        ["display"] = !string.IsNullOrEmpty(XAxisTitle),
                        ["text"] = XAxisTitle
                    }
                }
            };

            // 堆叠柱状图特殊配置
            if (ChartType == DorrinorChartType.StackedBar)
            {
                ((Dictionary<string, object?>)((Dictionary<string, object?>)options["scales"]!)["x"]!)["stacked"] = true;
                ((Dictionary<string, object?>)((Dictionary<string, object?>)options["scales"]!)["y"]!)["stacked"] = true;
            }
        }

        // The result holds type, data with the shared Labels and the dataset list, and options;
        // RenderChartAsync serializes it.
        return new Dictionary<string, object?>
        {
            ["type"] = typeStr,
            ["data"] = new Dictionary<string, object?>
            {
                ["labels"] = Labels,
                ["datasets"] = datasetsConfig
            },
            ["options"] = options
        };
    }

    /// <summary>
    /// Destroys the chart for this canvas before disposing the module; a lost connection or an
    /// already disposed module is ignored because nothing is left to clean up.
    /// </summary>
    protected override async Task OnPageDisposedAsync()
    {
        if (_jsModule != null)
        {
            try
            {
                await _jsModule.InvokeVoidAsync("destroy", _canvasRef);
                await _jsModule.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
                // 连接已断开，忽略
            }
            catch (ObjectDisposedException)
            {
                // 已销毁，忽略
            }
            // Clearing the reference makes a second call, such as the one from IAsyncDisposable
            // after page disposal, skip the JS steps.
            _jsModule = null;
        }

        await base.OnPageDisposedAsync();
    }

    /// <summary>
    /// Explicit interface disposal reuses the page disposal path, so both routes run the same
    /// cleanup, including the base class's.
    /// </summary>
    async ValueTask IAsyncDisposable.DisposeAsync()
    {
        await OnPageDisposedAsync();
    }
}
