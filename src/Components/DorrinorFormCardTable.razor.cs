/*
 * Renders a form card as a grid. The card's JSON parameter supplies comma-separated column titles
 * (X), row titles (Y) and an optional HTML tip, and the card's questions, put in linked-list
 * order, fill the grid cells row by row. ParseTableParameter runs at initialization and stores its
 * result in _tableData, which BuildRenderTree reads on every render; a null _tableData shows a
 * warning alert instead of a table. Visibility comes from FormSetService per card id, and
 * ShouldRender only allows a redraw when the card id, that visibility or the expanded state differ
 * from the values recorded at the last allowed redraw. The service's value-changed event is
 * subscribed at initialization and removed at disposal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace Dorrinor.FormSetLib.Components;

/// <summary>
/// 表格卡片组件
/// 展示表格样式的卡片组件，用于特定的表单结构
/// </summary>
public class DorrinorFormCardTable : Base,IAsyncDisposable
{
    #region 依赖注入

    [Inject]
    private ILogger<DorrinorFormCardTable> _logger { get; set; } = null!;

    [Inject]
    private ILoggerFactory inj_loggerFactory { get; set; } = null!;

    [Inject]
    private IJSRuntime inj_jsRuntime { get; set; } = null!;

    [Inject]
    private ISnackbar inj_snackbar { get; set; } = null!;

    [Inject]
    private IDialogService inj_dialogService { get; set; } = null!;

    [Inject]
    private IStaticDataService inj_staticDataService { get; set; } = null!;

    [Inject]
    private IConfiguration inj_configuration { get; set; } = null!;

    [Inject]
    private IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = null!;

    #endregion

    #region 参数定义

    /// <summary> 表单集服务 </summary>
    [CascadingParameter(Name = "FormSetService")]
    [EditorRequired]
    public IFormsetService? FormSetService { get; set; }

    /// <summary> 当前卡片数据 </summary>
    [Parameter, EditorRequired] 
    public form_card Card { get; set; } = null!;

    /// <summary> 是否展开 </summary>
    private bool _isCollapsible = true;

    /// <summary> 设备类型 </summary>
    [Parameter]
    public AdaptiveDeviceType AdaptiveDeviceType { get; set; }

    /// <summary> 父组件刷新回调 </summary>
    [Parameter] 
    public EventCallback OnParentRefresh { get; set; }

    /// <summary> 是否是末端子节点 </summary>
    [Parameter] 
    public bool IsLastChild { get; set; }

    /// <summary> 层级深度 </summary>
    [Parameter] 
    public int HierarchyLevel { get; set; }

    /// <summary> 卡片可见性状态 </summary>
    private bool is_visible => FormSetService?.TryGetCardStatus(Card.id) ?? false;

    #endregion

    #region 表格数据定义

    /// <summary> 表格参数数据结构 </summary>
    private class TableParameter
    {
        /// <summary>
        /// After deserialization a missing x, y or tip leaves the property null despite its
        /// non-nullable type; ParseCommaSeparatedString and the tip fallback both treat null like
        /// an empty string.
        /// </summary>
        public string X { get; set; }       // 横坐标标题，用逗号分割
        public string Y { get; set; }       // 纵坐标标题，用逗号分割
        public string Tip { get; set; }    // 底部提示文本
    }

    /// <summary> 表格数据结构 </summary>
    private class TableData
    {
        /// <summary>
        /// An empty XTitles or YTitles list never reaches rendering, because ParseTableParameter
        /// replaces the whole table with null in that case.
        /// </summary>
        public List<string> XTitles { get; set; } = new();
        public List<string> YTitles { get; set; } = new();
        public string Tip { get; set; } = string.Empty;
    }

    /// <summary> 解析后的表格数据 </summary>
    private TableData? _tableData;

    /// <summary> 上一次的卡片ID，用于检测变化 </summary>
    private Guid _previousCardId;

    /// <summary> 上一次的可见性状态，用于检测变化 </summary>
    private bool _previousVisibility;

    /// <summary> 上一次的折叠状态，用于检测变化 </summary>
    private bool _previousIsCollapsible;

    #endregion

    #region 生命周期

    /// <summary>
    /// ParseTableParameter is called only here, so _tableData reflects Card.parameter as it was at
    /// initialization, even if the card parameter later changes.
    /// </summary>
    protected override async Task OnPageInitializedAsync()
    {
        await base.OnPageInitializedAsync();

        // Without the service no notifications arrive and is_visible stays false, so the card
        // renders nothing but its style block.
        if (FormSetService != null)
        {
            FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
        }
        
        // 解析表格参数
        ParseTableParameter();
    }

    // 通过 Action 订阅通知后请求重绘
    private void HandleFormValueChanged()
    {
        // 请求重绘组件
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// 自定义渲染逻辑，当关键状态变化时重新渲染组件
    /// </summary>
    /// <returns>是否需要重新渲染</returns>
    protected override bool ShouldRender()
    {
        // 检查卡片数据是否变化（基于 ID、可见性、折叠状态）
        var currentCardId = Card.id;
        // ShouldRender is not consulted for the very first render, so its first check compares
        // against defaults: _previousIsCollapsible starts false while _isCollapsible starts true,
        // which lets that re-render through and records the real state. After that, a
        // question-value notification redraws the card only when it changes this visibility
        // result.
        var currentVisibility = is_visible;
        var currentCollapsibleState = _isCollapsible;

        // 如果关键状态发生变化，重新渲染
        if (currentCardId != _previousCardId ||
            currentVisibility != _previousVisibility ||
            currentCollapsibleState != _previousIsCollapsible)
        {
            // Recording the values only on a change means a repeated request with identical state
            // is refused.
            _previousCardId = currentCardId;
            _previousVisibility = currentVisibility;
            _previousIsCollapsible = currentCollapsibleState;
            return true;
        }

        // 否则不重新渲染
        return false;
    }

    /// <summary>
    /// Emits a full-width MudItem wrapping a card whose header toggles the body and whose body
    /// holds the grid; the body is hidden with display:none rather than removed, so question
    /// components stay in the tree while collapsed.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (is_visible)
        {
            __builder.OpenComponent<MudItem>(0);
            __builder.AddComponentParameter(1, "xs", 12);
            __builder.AddAttribute(2, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<BootstrapBlazor.Components.Card>(3);
                // card-{id} gives each card its own CSS class; with offset 20 the style becomes
                // "margin-top:10px; margin-left:20px;", and a null offset adds no left margin.
                __builder2.AddComponentParameter(4, "Class", $"pa-0 card-{Card.id}");
                __builder2.AddComponentParameter(5, "style", "margin-top:10px;" + (Card.offset.HasValue ? $" margin-left:{Card.offset}px;" : ""));
                __builder2.AddAttribute(6, "HeaderTemplate", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                {
                    __builder3.OpenElement(7, "div");
                    // Clicking anywhere in the header flips _isCollapsible through ToggleCollapse.
                    __builder3.AddAttribute(8, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleCollapse));
                    __builder3.AddAttribute(9, "class", "my-card-header text-white");
                    __builder3.AddAttribute(10, "style", "background:#526671;");
                    __builder3.OpenElement(12, "div");
                    __builder3.AddAttribute(13, "style", "display: flex; align-items: center;");
                    __builder3.OpenElement(15, "div");
                    __builder3.AddAttribute(16, "Style", "margin: 0; flex-grow: 1; line-height: 1;font-size:16px");
                    __builder3.OpenElement(18, "span");
                    __builder3.AddContent(19, Card.name);
                    // When ShowDebugInfo is set, the title reads the card name, a dash and the
                    // card id.
                    if (ShowDebugInfo)
                    {
                        __builder3.OpenElement(20, "span");
                        __builder3.AddContent(21, " - ");
                        __builder3.AddContent(22, Card.id);
                        __builder3.CloseElement();
                    }
                    __builder3.CloseElement();
                    // The tip is drawn only when parsing produced a table with a non-empty tip,
                    // and it is passed to MudHtmlViewer as HTML, not as plain text.
                    if (!string.IsNullOrEmpty(_tableData?.Tip))
                    {
                        // Tips containing image markup go into a tooltip behind a small icon
                        // button; other tips are drawn inline next to the title.
                        if (ContainsImage(_tableData.Tip))
                        {
                            __builder3.OpenComponent<MudBlazor.MudTooltip>(24);
                            __builder3.AddComponentParameter(25, "Placement", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Placement>(MudBlazor.Placement.End));
                            __builder3.AddComponentParameter(26, "Color", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(MudBlazor.Color.Inherit));
                            __builder3.AddComponentParameter(27, "Style", "background:white");
                            __builder3.AddAttribute(28, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                            {
                                __builder4.OpenComponent<MudBlazor.MudIconButton>(29);
                                __builder4.AddComponentParameter(30, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-6h2v6zm0-8h-2V7h2v2z\"/>");
                                __builder4.AddComponentParameter(31, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Size>(MudBlazor.Size.Small));
                                __builder4.AddComponentParameter(32, "Style", "padding: 2px; color: white;");
                                __builder4.AddComponentParameter(33, "Color", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(MudBlazor.Color.Inherit));
                                __builder4.CloseComponent();
                            }
                            ));
                            __builder3.AddAttribute(34, "TooltipContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                            {
                                __builder4.OpenElement(36, "div");
                                __builder4.OpenComponent<Dorrinor.HtmlEditor.MudHtmlViewer>(37);
                                __builder4.AddComponentParameter(38, "Html", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_tableData.Tip));
                                __builder4.CloseComponent();
                                __builder4.CloseElement();
                            }
                            ));
                            __builder3.CloseComponent();
                        }
                        else
                        {
                            __builder3.OpenElement(40, "div");
                            __builder3.OpenComponent<Dorrinor.HtmlEditor.MudHtmlViewer>(41);
                            __builder3.AddComponentParameter(42, "Html", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_tableData.Tip));
                            __builder3.CloseComponent();
                            __builder3.CloseElement();
                        }
                    }
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(44, "\n                        ");
                    __builder3.OpenComponent<MudBlazor.MudIconButton>(45);
                    // The arrow icon follows _isCollapsible: one path while the body is shown, the
                    // other while it is hidden.
                    __builder3.AddComponentParameter(46, "Icon", _isCollapsible ? "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 8l-6 6 1.41 1.41L12 10.83l4.59 4.58L18 14z\"/>" : "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16.59 8.59L12 13.17 7.41 8.59 6 10l6 6 6-6z\"/>");
                    __builder3.AddComponentParameter(47, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Size>(MudBlazor.Size.Small));
                    __builder3.AddComponentParameter(48, "Style", "padding: 2px; color: white;");
                    __builder3.AddComponentParameter(49, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleCollapse));
                    __builder3.AddComponentParameter(50, "Color", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(MudBlazor.Color.Inherit));
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                }
                ));
                __builder2.AddAttribute(53, "BodyTemplate", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                {
                    __builder3.OpenElement(55, "div");
                    // true shows the body and false hides it.
                    __builder3.AddAttribute(56, "style", "display: " + (_isCollapsible ? "block" : "none") + ";");
                    if (_tableData != null)
                    {
                        __builder3.OpenElement(59, "div");
                        __builder3.AddAttribute(60, "class", "table-container");
                        __builder3.OpenElement(62, "table");
                        __builder3.AddAttribute(63, "class", "dorrinor-form-table");
                        __builder3.OpenElement(65, "thead");
                        __builder3.OpenElement(67, "tr");
                        // The empty corner cell sits above the column of row titles.
                        __builder3.AddMarkupContent(69, "<th></th>");
                        foreach (var xTitle in _tableData.XTitles)
                        {
                            __builder3.OpenElement(72, "th");
                            __builder3.AddContent(73, xTitle);
                            __builder3.CloseElement();
                        }
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(76, "\n                                ");
                        // 获取排序后的题目列表
                        var orderedItems = GetOrderedItems();
                        // itemIndex runs across all rows, so questions fill cells left to right,
                        // then top to bottom. With X "A,B", Y "1,2,3" and four questions, row 1
                        // gets questions 0 and 1, row 2 gets 2 and 3, and row 3 shows two dashes;
                        // questions beyond the X×Y cell count are not shown.
                        var itemIndex = 0;
                        __builder3.OpenElement(78, "tbody");
                        foreach (var yTitle in _tableData.YTitles)
                        {
                            __builder3.OpenElement(81, "tr");
                            __builder3.OpenElement(83, "td");
                            __builder3.AddContent(84, yTitle);
                            __builder3.CloseElement();
                            foreach (var xTitle in _tableData.XTitles)
                            {
                                __builder3.OpenElement(87, "td");
                                form_question? question = null;
                                if (itemIndex < orderedItems.Count)
                                {
                                    question = orderedItems[itemIndex];
                                    itemIndex++;
                                }
                                if (question != null)
                                {
                                    __builder3.OpenComponent<DorrinorFormQuestion>(91);
                                    __builder3.AddComponentParameter(92, "Question", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<form_question>(question));
                                    __builder3.AddComponentParameter(93, "AdaptiveDeviceType", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<AdaptiveDeviceType>(AdaptiveDeviceType));
                                    __builder3.AddComponentParameter(94, "IsInTable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                                    // Keying by question id lets the renderer match each question
                                    // component to the same question across re-renders, even if
                                    // the order shifts.
                                    __builder3.SetKey(question.id);
                                    __builder3.CloseComponent();
                                }
                                else
                                {
                                    // Cells with no question left show a grey dash.
                                    __builder3.AddMarkupContent(97, "<span style=\"color: #999;padding: 10px 8px;display: inline-block;\">-</span>");
                                }
                                __builder3.CloseElement();
                            }
                            __builder3.CloseElement();
                        }
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                    }
                    else
                    {
                        // Reached when the parameter was empty, failed to parse, or lacked X or Y
                        // titles.
                        __builder3.OpenElement(108, "div");
                        __builder3.AddAttribute(109, "style", "padding: 10px; color: #666;");
                        __builder3.OpenComponent<MudBlazor.MudAlert>(111);
                        __builder3.AddComponentParameter(112, "Severity", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Severity>(MudBlazor.Severity.Warning));
                        __builder3.AddComponentParameter(113, "Elevation", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(2));
                        __builder3.AddComponentParameter(114, "Class", "my-2");
                        __builder3.AddAttribute(115, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                        {
                            __builder4.AddMarkupContent(116, "\n                                表格配置错误或为空，请检查卡片参数配置\n                            ");
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.CloseElement();
                    }
                    __builder3.CloseElement();
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
        // This style block is emitted even when the card is hidden, and its rules apply to every
        // .card-header and .card-body in the document, not only this card.
        __builder.AddMarkupContent(121, "<style>\n    .card-header {\n        padding: 0px !important\n    }\n\n    .card-body {\n        padding: 0 10px !important;\n        border-top: none !important\n    }\n\n    \n</style>");
    }
    #endregion

    #region 参数解析方法

    /// <summary> 解析表格参数 </summary>
    private void ParseTableParameter()
    {
        // Any exception, such as a JsonException for malformed text or a mismatched value type,
        // lands in the catch and leaves _tableData null.
        try
        {
            // A null or empty parameter skips parsing, and the body then shows the warning alert.
            if (string.IsNullOrEmpty(Card.parameter))
            {
                _logger?.LogWarning("表格参数为空，请检查卡片配置");
                _tableData = null;
                return;
            }

            // The options below accept any property-name casing, trailing commas and JSON
            // comments, so {"x": "A,B", "Y": "1,2",} parses.
            _logger?.LogInformation("解析表格参数: {Parameter}", Card.parameter);

            // 创建一个支持注释的 JsonSerializerOptions
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                AllowTrailingCommas = true,
                ReadCommentHandling = JsonCommentHandling.Skip,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };

            // 直接使用 JsonSerializer 反序列化
            var parsed = JsonSerializer.Deserialize<TableParameter>(Card.parameter, options);

            // A parameter that is the JSON literal null deserializes to null and takes the else
            // branch.
            if (parsed != null)
            {
                _logger?.LogInformation("解析成功 - X: {X}, Y: {Y}, Tip: {Tip}",
                    parsed.X, parsed.Y, parsed.Tip);

                // 如果 Tip 为空,尝试手动提取
                var tip = parsed.Tip;
                // The fallback re-parses the raw text and looks up a property named exactly "tip",
                // returning an empty string whenever that fails.
                if (string.IsNullOrEmpty(tip))
                {
                    tip = ExtractTipFromJson(Card.parameter);
                    _logger?.LogInformation("手动提取 Tip: {Tip}", tip);
                }

                // For example, X " Q1, Q2 ,," gives ["Q1","Q2"], and a null tip becomes an empty
                // string.
                _tableData = new TableData
                {
                    XTitles = ParseCommaSeparatedString(parsed.X),
                    YTitles = ParseCommaSeparatedString(parsed.Y),
                    Tip = tip ?? string.Empty
                };

                // 验证数据
                if (!_tableData.XTitles.Any() || !_tableData.YTitles.Any())
                {
                    // The result is null, not a default layout: both title lists need at least one
                    // entry.
                    _logger?.LogWarning("表格参数格式不正确，使用默认值");
                    _tableData = null;
                }
            }
            else
            {
                _logger?.LogWarning("无法解析表格参数，使用默认表格结构");
                _tableData = null;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "解析表格参数失败: {Parameter}", Card.parameter);
            _tableData = null;
        }
    }

    /// <summary> 手动从JSON字符串中提取tip字段 </summary>
    private string ExtractTipFromJson(string jsonString)
    {
        try
        {
            _logger?.LogInformation("尝试手动提取 Tip，JSON: {Json}", jsonString);

            // JsonDocument.Parse uses default options here, which reject comments and trailing
            // commas, so a parameter the serializer accepted with those features throws and yields
            // an empty tip.
            using var doc = JsonDocument.Parse(jsonString);
            var root = doc.RootElement;

            // The lookup is case-sensitive, so a property written "Tip" or "TIP" is not found
            // here.
            if (root.TryGetProperty("tip", out var tipElement))
            {
                // GetString returns null for a JSON null and throws for a number or object, which
                // the catch turns into an empty string.
                var tipValue = tipElement.GetString();
                _logger?.LogInformation("成功提取 Tip: {Tip}", tipValue);
                return tipValue ?? string.Empty;
            }

            _logger?.LogWarning("JSON 中未找到 tip 属性");
            return string.Empty;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "手动提取 Tip 失败");
            return string.Empty;
        }
    }

    /// <summary> 将逗号分割的字符串解析为列表 </summary>
    private List<string> ParseCommaSeparatedString(string input)
    {
        // Null and empty input give an empty list, which ParseTableParameter treats as invalid.
        if (string.IsNullOrEmpty(input))
            return new List<string>();

        // RemoveEmptyEntries drops the blank piece between adjacent commas, but a piece of spaces
        // survives the split and is removed only after trimming: "a, ,b," becomes ["a","b"].
        return input.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => !string.IsNullOrEmpty(s))
            .ToList();
    }

    #endregion

    #region 表格渲染方法

    /// <summary> 获取按链表顺序排序的题目列表 </summary>
    private List<form_question> GetOrderedItems()
    {
        // Called on every render, so the order reflects the card's current question collection.
        var questions = Card.form_question.ToList();
        return SortQuestionsByLinkedList(questions);
    }

    /// <summary> 链表排序核心方法 </summary>
    private List<form_question> SortQuestionsByLinkedList(List<form_question> questions)
    {
        // Each question points to its predecessor (pre_uid) and successor (next_uid). The chain is
        // walked from the first question with no predecessor, then any questions not reached are
        // appended in their original order. Example: input [C(pre B), A(pre null, next B), B(next
        // C), D] yields A, B, C, D.
        var result = new List<form_question>();
        if (!questions.Any()) return result;

        // 1. 找到链表头节点
        var head = questions.FirstOrDefault(q => q.pre_uid == null);
        // When every question has a predecessor, the input list itself is returned unsorted.
        if (head == null)
        {
            // 如果没有头节点，按原顺序返回
            return questions;
        }
        // If several questions lack a predecessor, only the first in list order starts the chain;
        // the others and their successors land in the tail section in original order.
        result.Add(head);

        // 2. 遍历链表添加后续节点
        var current = head;
        // visitedIds guards the walk and later marks which questions already appear in the result.
        var visitedIds = new HashSet<Guid> { current.id };

        while (current.next_uid != null)
        {
            var next = questions.FirstOrDefault(q => q.id == current.next_uid);
            // A next_uid pointing to no question, or back to one already taken, ends the walk;
            // A→B→A stops after B instead of looping.
            if (next == null || visitedIds.Contains(next.id)) break; // 链表断裂或循环

            result.Add(next);
            visitedIds.Add(next.id);
            current = next;
        }

        // 3. 添加未在链表中的节点
        foreach (var q in questions)
        {
            // No question is added twice, because every question added by the walk is already in
            // visitedIds.
            if (!visitedIds.Contains(q.id))
            {
                result.Add(q);
            }
        }

        return result;
    }

    #endregion

    #region 交互事件

    /// <summary> 切换卡片展开/折叠状态 </summary>
    private void ToggleCollapse()
    {
        // Flipping the flag makes _isCollapsible differ from the value ShouldRender recorded, so
        // this redraw passes the check.
        _isCollapsible = !_isCollapsible;
        StateHasChanged();
    }

    #endregion

    #region 生命周期

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);
    }

    protected override async Task OnPageDisposedAsync()
    {
        await base.OnPageDisposedAsync();

        // 取消事件订阅
        if (FormSetService != null)
        {
            // Removing the handler stops the service from calling into this component after
            // disposal and releases the service's reference to it; it must be the same method
            // group subscribed in OnPageInitializedAsync.
            FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
        }

    }


    #endregion

    #region 辅助方法

    /// <summary>
    /// 检查文本是否包含图片
    /// </summary>
    /// <param name="text">要检查的文本</param>
    /// <returns>是否包含图片</returns>
    private bool ContainsImage(string text)
    {
        // Uses case-insensitive substring checks, so "<IMG src=...>" or an inline data:image URI
        // both count; null or empty text returns false.
        if (string.IsNullOrEmpty(text))
            return false;

        // 检查多种图片格式
        return text.Contains("<img", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("<picture", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("<image", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("data:image", StringComparison.OrdinalIgnoreCase);
    }
    #endregion
}
