/*
 * Renders a form card as a grid of questions. The card's JSON parameter supplies comma-separated
 * column (X) and row (Y) titles, an optional HTML tip and optional reference-question ids.
 * ParseTableParameter orders the card's questions by their pre_uid/next_uid links and narrows the
 * titles to the reference questions' current answers. It then lays the questions into a
 * row-by-column matrix held in _tableData, which BuildRenderTree draws. The component subscribes
 * to the form service's value-changed event during initialization and unsubscribes in
 * OnPageDisposedAsync. Each change reparses and bumps _renderVersion so that ShouldRender, which
 * otherwise compares against cached previous values, lets the new table through.
 */
using Dorrinor.Core.FormSetDC;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.FormSetLib.Base;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Authorization;
using MudBlazor;
using Microsoft.JSInterop;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using Dorrinor.Core;
using Dorrinor.Core.Services;
using Dorrinor.HtmlEditor;
using Dorrinor.Models;
using System.Text.Json;
using System.Text.Encodings.Web;
using Dorrinor.FormSetLib.Components.Question;

namespace Dorrinor.FormSetLib.Slot.FormEngine
{
    public class DorrinorFormCardTable : Base.Base, IAsyncDisposable
    {
        /// <summary>
        /// Parsed table. It is null when the parameter is empty, cannot be deserialized, throws, or
        /// yields no visible row or column titles, and BuildCardBody then shows a warning alert
        /// instead of the table.
        /// </summary>
        private TableData? _tableData;
        
        // 渲染版本号，用于强制渲染
        private int _renderVersion = 0;
        
        // 上一次渲染时的值，用于判断是否需要重新渲染
        private Guid _previousCardId;
        /// <summary>
        /// These fields hold what ShouldRender saw the last time it returned true. They start at
        /// type defaults, and _previousIsCollapsible is false while _isCollapsible starts true, so
        /// the first ShouldRender call always returns true.
        /// </summary>
        private bool _previousVisibility;
        private bool _previousIsCollapsible;
        private Guid? _previousSubCardId;
        private int _previousRenderVersion;

        #region 注入服务
        [Inject]
        private ILogger<DorrinorFormCardTable> _logger { get; set; } = default!;

        [Inject]
        private ILoggerFactory inj_loggerFactory { get; set; } = default!;

        [Inject]
        private IJSRuntime inj_jsRuntime { get; set; } = default!;

        [Inject]
        private ISnackbar inj_snackbar { get; set; } = default!;

        [Inject]
        private IDialogService inj_dialogService { get; set; } = default!;

        [Inject]
        private IStaticDataService inj_staticDataService { get; set; } = default!;

        [Inject]
        private IConfiguration inj_configuration { get; set; } = default!;

        [Inject]
        private IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = default!;
        #endregion

        #region 参数定义
        /// <summary>
        /// Supplies visibility state, question values and the value-changed event; the lifecycle
        /// methods still check it for null before touching the event.
        /// </summary>
        [CascadingParameter(Name = "FormSetService")]
        [EditorRequired]
        public IFormsetService FormSetService { get; set; } = default!;

        /// <summary>
        /// Scopes visibility checks and value lookups to one sub-card instance. A reference value
        /// that is null under this id is looked up again with no sub-card.
        /// </summary>
        [CascadingParameter(Name = "SubCardId")]
        public Guid? SubCardId { get; set; }

        /// <summary>
        /// Optional factory called on every header render. Its fragment is wrapped in a span that
        /// stops click propagation, so clicking an action does not toggle the card.
        /// </summary>
        [CascadingParameter(Name = "CardHeaderActions")]
        public Func<IFormsetService, form_card, Guid?, RenderFragment>? CardHeaderActions { get; set; }

        [Parameter]
        [EditorRequired]
        public form_card Card { get; set; } = default!;

        [Parameter]
        public AdaptiveDeviceType AdaptiveDeviceType { get; set; }

        [Parameter]
        public EventCallback OnParentRefresh { get; set; }

        [Parameter]
        public bool IsLastChild { get; set; }

        [Parameter]
        public int HierarchyLevel { get; set; }

        /// <summary>
        /// When true, display depends only on IsSelfVisible instead of IsEffectiveVisible; see
        /// ShouldDisplayCard.
        /// </summary>
        [Parameter]
        public bool IgnoreCardVisibility { get; set; }
        #endregion

        #region 渲染
        /// <summary>
        /// Emitted on every render, even when the card itself is hidden; it removes header padding
        /// and the body's top border.
        /// </summary>
        private const string CardStyleMarkup = "<style>\n    .card-header {\n        padding: 0px !important\n    }\n\n    .card-body {\n        padding: 0 10px !important;\n        border-top: none !important\n    }\n</style>";

        /// <summary>
        /// Sequence numbers inside each builder method are fixed constants so the diffing algorithm
        /// can match frames between renders; the nested fragments restart their own numbering
        /// because each fragment is a separate builder scope.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (ShouldDisplayCard)
            {
                builder.OpenComponent<MudItem>(0);
                builder.AddAttribute(1, "xs", 12);
                builder.AddAttribute(2, "ChildContent", (RenderFragment)BuildCardPaper);
                builder.CloseComponent();
            }

            builder.AddMarkupContent(3, CardStyleMarkup);
        }

        private void BuildCardPaper(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudPaper>(0);
            builder.AddAttribute(1, "Outlined", true);
            // The card id gives each paper a unique CSS class. An offset of 20 produces
            // "margin-top:10px; margin-left:20px;", and with no offset only the top margin is set.
            builder.AddAttribute(2, "Class", $"pa-0 card-{Card.id}");
            builder.AddAttribute(3, "Style", "margin-top:10px;" + (Card.offset.HasValue ? $" margin-left:{Card.offset}px;" : ""));
            builder.AddAttribute(4, "Elevation", 0);
            builder.AddAttribute(5, "ChildContent", (RenderFragment)BuildCardContent);
            builder.CloseComponent();
        }

        private void BuildCardContent(RenderTreeBuilder builder)
        {
            BuildCardHeader(builder);
            BuildCardBody(builder);
        }

        private void BuildCardHeader(RenderTreeBuilder builder)
        {
            builder.OpenElement(10, "div");
            // The whole header bar is a click target for ToggleCollapse.
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCollapse));
            builder.AddAttribute(12, "class", "my-card-header text-white");
            builder.AddAttribute(13, "style", "color: #18b797;");

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "style", "display: flex; align-items: center; gap: 8px;");

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "Style", "margin: 0; flex-grow: 1; line-height: 1;font-size:16px; display: flex; align-items: center; gap: 8px; flex-wrap: wrap;");

            builder.OpenElement(18, "span");
            builder.AddContent(19, Card.name);
            // ShowDebugInfo comes from the base class; when set, the card id is appended after the
            // name.
            if (ShowDebugInfo)
            {
                builder.OpenElement(20, "span");
                builder.AddContent(21, " - ");
                builder.AddContent(22, Card.id);
                builder.CloseElement();
            }
            builder.CloseElement();

            if (CardHeaderActions != null)
            {
                builder.OpenElement(23, "span");
                // Stopping propagation here keeps clicks on custom actions from reaching the
                // header's onclick and collapsing the card.
                builder.AddEventStopPropagationAttribute(24, "onclick", true);
                builder.AddContent(25, CardHeaderActions(FormSetService, Card, SubCardId));
                builder.CloseElement();
            }

            // The tip is read from the parsed table, so nothing shows until ParseTableParameter
            // has produced a non-null _tableData.
            if (!string.IsNullOrEmpty(_tableData?.Tip))
            {
                var tip = _tableData!.Tip;
                // Tips with image markup go into a tooltip behind an info icon, while text-only
                // tips are rendered inline as HTML in the header.
                if (ContainsImage(tip))
                {
                    builder.OpenComponent<MudTooltip>(26);
                    builder.AddAttribute(27, "Placement", Placement.End);
                    builder.AddAttribute(28, "Color", Color.Inherit);
                    builder.AddAttribute(29, "Style", "background:white");
                    builder.AddAttribute(30, "ChildContent", (RenderFragment)(tipBuilder =>
                    {
                        tipBuilder.OpenComponent<MudIconButton>(0);
                        tipBuilder.AddAttribute(1, "Icon", Icons.Material.Filled.Info);
                        tipBuilder.AddAttribute(2, "Size", Size.Small);
                        tipBuilder.AddAttribute(3, "Style", "padding: 2px; color: white;");
                        tipBuilder.AddAttribute(4, "Color", Color.Inherit);
                        tipBuilder.CloseComponent();
                    }));
                    builder.AddAttribute(31, "TooltipContent", (RenderFragment)(tipBuilder =>
                    {
                        tipBuilder.OpenElement(0, "div");
                        tipBuilder.OpenComponent<MudHtmlViewer>(1);
                        tipBuilder.AddAttribute(2, "Html", tip);
                        tipBuilder.CloseComponent();
                        tipBuilder.CloseElement();
                    }));
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenElement(32, "div");
                    builder.OpenComponent<MudHtmlViewer>(33);
                    builder.AddAttribute(34, "Html", tip);
                    builder.CloseComponent();
                    builder.CloseElement();
                }
            }

            builder.CloseElement();

            // 折叠/展开按钮
            builder.OpenComponent<MudIconButton>(40);
            // When _isCollapsible is true the body is shown, so the icon then offers to collapse
            // (ExpandLess).
            builder.AddAttribute(41, "Icon", _isCollapsible ? Icons.Material.Filled.ExpandLess : Icons.Material.Filled.ExpandMore);
            builder.AddAttribute(42, "Size", Size.Small);
            builder.AddAttribute(43, "Style", "padding: 2px; color: white;");
            builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCollapse));
            builder.AddAttribute(45, "Color", Color.Inherit);
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        private void BuildCardBody(RenderTreeBuilder builder)
        {
            builder.OpenElement(60, "div");
            // The body is always in the render tree and only hidden with display:none, so the
            // question components stay mounted while the card is collapsed.
            builder.AddAttribute(61, "style", "display: " + (_isCollapsible ? "block" : "none") + ";padding: 0 10px;");

            if (_tableData != null)
            {
                BuildTable(builder, _tableData);
            }
            else
            {
                builder.OpenElement(100, "div");
                builder.AddAttribute(101, "style", "padding: 10px; color: #666;");
                builder.OpenComponent<MudAlert>(102);
                builder.AddAttribute(103, "Severity", Severity.Warning);
                builder.AddAttribute(104, "Elevation", 2);
                builder.AddAttribute(105, "Class", "my-2");
                builder.AddAttribute(106, "ChildContent", (RenderFragment)(alertBuilder =>
                {
                    alertBuilder.AddContent(0, "表格配置错误或为空，请检查卡片参数配置");
                }));
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// The header row starts with an empty corner cell above the row titles. Each body row
        /// starts with its Y title, then one cell per X title, reading Cells[row][column] with the
        /// YTitles and XTitles counts as bounds.
        /// </summary>
        private void BuildTable(RenderTreeBuilder builder, TableData tableData)
        {
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "table-container");
            builder.OpenElement(64, "table");
            builder.AddAttribute(65, "class", "dorrinor-form-table");

            builder.OpenElement(66, "thead");
            builder.OpenElement(67, "tr");
            builder.AddMarkupContent(68, "<th></th>");
            foreach (var xTitle in tableData.XTitles)
            {
                builder.OpenElement(69, "th");
                builder.AddContent(70, xTitle);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(71, "tbody");
            for (var row = 0; row < tableData.YTitles.Count; row++)
            {
                builder.OpenElement(72, "tr");
                builder.OpenElement(73, "td");
                builder.AddContent(74, tableData.YTitles[row]);
                builder.CloseElement();

                for (var column = 0; column < tableData.XTitles.Count; column++)
                {
                    builder.OpenElement(75, "td");
                    var question = tableData.Cells[row][column];
                    // A null cell means no question was assigned to that position, and a grey dash
                    // is shown instead.
                    if (question != null)
                    {
                        builder.OpenElement(76, "div");
                        builder.AddAttribute(77, "style", "padding: 4px; border: 1px solid #e0e0e0; border-radius: 4px; background-color: #f9f9f9;");
                        if (tableData.ShowQuestionTitle)
                        {
                            builder.OpenElement(78, "div");
                            builder.AddAttribute(79, "style", "padding: 4px;");
                            builder.OpenElement(80, "div");
                            builder.AddAttribute(81, "style", "font-weight: bold; margin-bottom: 4px; font-size: 14px;");
                            builder.AddContent(82, question.display_name);
                            builder.CloseElement();
                            builder.CloseElement();
                        }

                        builder.OpenComponent<DorrinorFormQuestion>(83);
                        builder.AddAttribute(84, "Question", question);
                        builder.AddAttribute(85, "AdaptiveDeviceType", AdaptiveDeviceType);
                        builder.AddAttribute(86, "IsInTable", true);
                        // Keying by question id lets each question component be matched by
                        // identity rather than position when title filtering shifts cells between
                        // renders.
                        builder.SetKey(question.id);
                        builder.CloseComponent();
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(87, "<span style=\"color: #999;padding: 10px 8px;display: inline-block;\">-</span>");
                    }
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
        #endregion

        #region 核心逻辑
        /// <summary>
        /// Effective and self visibility both come from the shared helper using the card id and
        /// sub-card scope; ShouldDisplayCard picks between them.
        /// </summary>
        private bool is_visible => FormCardVisibilityHelper.IsEffectiveVisible(FormSetService, Card.id, SubCardId);
        private bool self_visible => FormCardVisibilityHelper.IsSelfVisible(FormSetService, Card.id, SubCardId);
        
        private bool ShouldDisplayCard => IgnoreCardVisibility ? self_visible : is_visible;

        #region 生命周期
        /// <summary>
        /// The handler is attached before the first parse, so answers to reference questions given
        /// later cause the table to be rebuilt.
        /// </summary>
        protected override async Task OnPageInitializedAsync()
        {
            await base.OnPageInitializedAsync();
            
            // 订阅表单值变化事件，确保表头引用题变化时能重新解析
            if (FormSetService != null)
            {
                FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
            }
            
            ParseTableParameter();
        }

        /// <summary>
        /// The parse alone would not appear on screen because ShouldRender ignores _tableData;
        /// bumping _renderVersion is what forces the render. InvokeAsync is used because the event
        /// may be raised outside the renderer's synchronization context.
        /// </summary>
        private void HandleFormValueChanged()
        {
            ParseTableParameter();
            _renderVersion++;
            // 强制重新渲染
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// 优化渲染控制，只在必要时重新渲染
        /// </summary>
        protected override bool ShouldRender()
        {
            // 强制渲染条件：卡片ID、可见性、折叠状态或强制刷新版本号发生变化
            if (Card.id != _previousCardId ||
                ShouldDisplayCard != _previousVisibility ||
                _isCollapsible != _previousIsCollapsible ||
                SubCardId != _previousSubCardId ||
                _renderVersion != _previousRenderVersion)
            {
                // 更新缓存值
                _previousCardId = Card.id;
                _previousVisibility = ShouldDisplayCard;
                _previousIsCollapsible = _isCollapsible;
                _previousSubCardId = SubCardId;
                _previousRenderVersion = _renderVersion;
                
                return true;
            }
            
            // Parent-driven re-renders are dropped when none of the tracked values changed. Any
            // new state that affects the output must therefore change one of them, as
            // HandleFormValueChanged does with _renderVersion.
            return false;
        }

        /// <summary>
        /// Rebuilds _tableData from Card.parameter, the card's current question order and the
        /// reference answers. Every failure path ends with _tableData set to null rather than
        /// leaving an older table in place.
        /// </summary>
        private void ParseTableParameter()
        {
            try
            {
                if (string.IsNullOrEmpty(Card.parameter))
                {
                    _logger.LogWarning("表格参数为空，请检查卡片配置");
                    _tableData = null;
                    return;
                }

                _logger.LogInformation("解析表格参数: {Parameter}", Card.parameter);
                
                // 使用 JsonSerializerOptions 提高兼容性
                var jsonOptions = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    AllowTrailingCommas = true,
                    ReadCommentHandling = JsonCommentHandling.Skip,
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                };
                
                // Case-insensitive matching lets lowercase keys such as "x", "y" and "tip" bind to
                // the PascalCase properties; the three id and flag properties also carry explicit
                // camelCase names.
                var parameters = JsonSerializer.Deserialize<TableParameter>(Card.parameter, jsonOptions);
                
                if (parameters != null)
                {
                    _logger.LogInformation("解析成功 - X: {X}, Y: {Y}, Tip: {Tip}, X引用题: {XQuestionId}, Y引用题: {YQuestionId}, 显示表格内标题: {ShowQuestionTitle}", 
                        parameters.X, parameters.Y, parameters.Tip, parameters.XQuestionId, parameters.YQuestionId, parameters.ShowQuestionTitle);
                    
                    // 如果 Tip 为空，手动从 JSON 中提取
                    string? tipValue = parameters.Tip;
                    if (string.IsNullOrEmpty(tipValue))
                    {
                        // The fallback reads only an exact-case "tip" property and returns an
                        // empty string when none is found.
                        tipValue = ExtractTipFromJson(Card.parameter);
                        _logger.LogInformation("手动提取 Tip: {Tip}", tipValue);
                    }
                    
                    var xTitles = ParseCommaSeparatedString(parameters.X);
                    var yTitles = ParseCommaSeparatedString(parameters.Y);
                    
                    // 根据题目的链表关系排序
                    var orderedQuestions = GetOrderedItems();
                    // Titles are filtered separately for each axis. The matrix builder also
                    // receives the unfiltered lists, so cells keep the positions of the configured
                    // titles rather than the filtered ones.
                    var visibleXTitles = ResolveVisibleTitles(xTitles, parameters.XQuestionId);
                    var visibleYTitles = ResolveVisibleTitles(yTitles, parameters.YQuestionId);
                    var cellQuestions = BuildConfiguredCellMatrix(orderedQuestions, xTitles, yTitles, visibleXTitles, visibleYTitles);
                    
                    // If either visible title list ends up empty, the table built here is
                    // discarded just below and the card shows the configuration warning.
                    _tableData = new TableData
                    {
                        XTitles = visibleXTitles,
                        YTitles = visibleYTitles,
                        Tip = tipValue ?? string.Empty,
                        ShowQuestionTitle = parameters.ShowQuestionTitle ?? false,
                        Cells = cellQuestions
                    };
                    
                    // 验证必要的字段
                    if (!_tableData.XTitles.Any() || !_tableData.YTitles.Any())
                    {
                        _logger.LogWarning("表格参数格式不正确，使用默认值");
                        _tableData = null;
                    }
                }
                else
                {
                    _logger.LogWarning("无法解析表格参数，使用默认表格结构");
                    _tableData = null;
                }
            }
            catch (Exception ex)
            {
                // Malformed JSON, a bad Guid in the id fields and lookup failures all land here;
                // the table is cleared so the body shows the warning alert.
                _logger.LogError(ex, "解析表格参数失败: {Parameter}", Card.parameter);
                _tableData = null;
            }
        }

        /// <summary>
        /// 手动从 JSON 字符串中提取 tip 字段
        /// </summary>
        private string ExtractTipFromJson(string jsonString)
        {
            // A non-string "tip" value makes GetString throw, and the catch turns that into an
            // empty string; a JSON null yields an empty string too.
            try
            {
                _logger.LogInformation("尝试手动提取 Tip，JSON: {Json}", jsonString);
                
                // 使用 JsonDocument 手动解析
                using var document = JsonDocument.Parse(jsonString);
                if (document.RootElement.TryGetProperty("tip", out var tipElement))
                {
                    var tip = tipElement.GetString();
                    _logger.LogInformation("成功提取 Tip: {Tip}", tip);
                    return tip ?? string.Empty;
                }
                else
                {
                    _logger.LogWarning("JSON 中未找到 tip 属性");
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "手动提取 Tip 失败");
                return string.Empty;
            }
        }

        /// <summary>
        /// Example: " A, ,B,," splits to " A", " " and "B", trims to "A", "" and "B", and the
        /// filter leaves ["A","B"]. Duplicates are kept and order is preserved.
        /// </summary>
        private List<string> ParseCommaSeparatedString(string? input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return new List<string>();
            }

            return input.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => !string.IsNullOrEmpty(s))
                .ToList();
        }

        /// <summary>
        /// Ordering matters because BuildCellMatrix assigns questions to cells strictly in list
        /// order.
        /// </summary>
        private List<form_question> GetOrderedItems()
        {
            // 获取所有题目
            var allQuestions = Card.form_question.ToList();
            
            // 根据链表关系排序
            return SortQuestionsByLinkedList(allQuestions);
        }

        /// <summary>
        /// Walks the chain from the first question whose pre_uid is null, following next_uid. The
        /// walk stops at a missing or already-visited id, which guards against cycles. Questions
        /// not reached keep their original relative order after the chain. Example: A→B, B→C with C
        /// absent, and an unlinked D gives A, B, D. If no question has a null pre_uid, the input
        /// list itself is returned unchanged.
        /// </summary>
        private List<form_question> SortQuestionsByLinkedList(List<form_question> questions)
        {
            var sortedQuestions = new List<form_question>();
            
            if (!questions.Any())
                return sortedQuestions;
            
            // 1. 找到链表的头部（pre_uid 为 null）
            var head = questions.FirstOrDefault(q => q.pre_uid == null);
            
            if (head == null)
            {
                return questions;
            }
            
            // 2. 从头部开始遍历链表
            sortedQuestions.Add(head);
            var current = head;
            var visited = new HashSet<Guid> { current.id };
            
            while (current?.next_uid != null)
            {
                var next = questions.FirstOrDefault(q => q.id == current.next_uid);
                
                if (next == null)
                {
                    break;
                }
                
                if (visited.Contains(next.id))
                {
                    break;
                }
                
                sortedQuestions.Add(next);
                visited.Add(next.id);
                current = next;
            }
            
            // 3. 检查是否有未被包含的题目（链表之外的题目）
            foreach (var question in questions)
            {
                if (!visited.Contains(question.id))
                {
                    sortedQuestions.Add(question);
                }
            }
            
            return sortedQuestions;
        }

        /// <summary>
        /// The flipped flag differs from the value cached in ShouldRender, so this StateHasChanged
        /// call is not suppressed.
        /// </summary>
        private void ToggleCollapse()
        {
            _isCollapsible = !_isCollapsible;
            StateHasChanged();
        }
        #endregion

        #region 组件加载与卸载
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            await base.OnAfterRenderAsync(firstRender);
        }

        /// <summary>
        /// Detaching the handler stops a disposed card from reparsing and re-rendering on later
        /// form changes.
        /// </summary>
        protected override async Task OnPageDisposedAsync()
        {
            await base.OnPageDisposedAsync();

            // 取消订阅事件
            if (FormSetService != null)
            {
                FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// Fills row by row in question order. Example: 5 questions in 2 rows × 3 columns give row
        /// 0 = q0, q1, q2 and row 1 = q3, q4, null. Questions beyond rows × columns are not placed.
        /// </summary>
        private List<List<form_question?>> BuildCellMatrix(List<form_question> orderedQuestions, int rowCount, int columnCount)
        {
            var cells = new List<List<form_question?>>();
            var index = 0;

            for (var row = 0; row < rowCount; row++)
            {
                var cellRow = new List<form_question?>();
                for (var column = 0; column < columnCount; column++)
                {
                    cellRow.Add(index < orderedQuestions.Count ? orderedQuestions[index++] : null);
                }

                cells.Add(cellRow);
            }

            return cells;
        }

        /// <summary>
        /// Chooses a layout by which axes were configured. With both configured, the full
        /// configured grid is filled and then cut down to the visible titles. With only X
        /// configured, rows come from the reference answers and are filled by name matching. With
        /// only Y configured, or neither, cells are filled in order.
        /// </summary>
        private List<List<form_question?>> BuildConfiguredCellMatrix(
            List<form_question> orderedQuestions,
            List<string> baseXTitles,
            List<string> baseYTitles,
            List<string> visibleXTitles,
            List<string> visibleYTitles)
        {
            // With no visible row or column there is nothing to place, and the caller then
            // discards the table anyway.
            if (!visibleXTitles.Any() || !visibleYTitles.Any())
            {
                return new List<List<form_question?>>();
            }

            if (baseXTitles.Any() && baseYTitles.Any())
            {
                var baseCells = BuildCellMatrix(orderedQuestions, baseYTitles.Count, baseXTitles.Count);
                return BuildVisibleCellMatrix(baseXTitles, baseYTitles, visibleXTitles, visibleYTitles, baseCells);
            }

            if (baseXTitles.Any() && !baseYTitles.Any())
            {
                return BuildDynamicRowCellMatrix(orderedQuestions, visibleYTitles, visibleXTitles.Count);
            }

            if (!baseXTitles.Any() && baseYTitles.Any())
            {
                return BuildCellMatrix(orderedQuestions, baseYTitles.Count, visibleXTitles.Count);
            }

            return BuildCellMatrix(orderedQuestions, visibleYTitles.Count, visibleXTitles.Count);
        }

        /// <summary>
        /// For each row title in order, takes the questions not yet used whose normalized display
        /// name contains the normalized title, and fills the row with the first columnCount of
        /// them. Every matched question is marked used, even beyond columnCount, so an earlier row
        /// can claim it. Example: with rows "Eye" then "Left Eye", the question "Left eye pressure"
        /// is taken by "Eye".
        /// </summary>
        private List<List<form_question?>> BuildDynamicRowCellMatrix(
            List<form_question> orderedQuestions,
            List<string> visibleYTitles,
            int columnCount)
        {
            var cells = new List<List<form_question?>>();
            var usedQuestionIds = new HashSet<Guid>();

            foreach (var yTitle in visibleYTitles)
            {
                var rowQuestions = orderedQuestions
                    .Where(question => !usedQuestionIds.Contains(question.id))
                    .Where(question => IsQuestionMatchedToRowTitle(question, yTitle))
                    .ToList();

                foreach (var question in rowQuestions)
                {
                    usedQuestionIds.Add(question.id);
                }

                var cellRow = new List<form_question?>();
                for (var column = 0; column < columnCount; column++)
                {
                    cellRow.Add(column < rowQuestions.Count ? rowQuestions[column] : null);
                }

                cells.Add(cellRow);
            }

            return cells;
        }

        /// <summary>
        /// Maps each configured title to its first index, so duplicate titles resolve to the first
        /// occurrence. A visible row with no configured index is skipped, and a visible column with
        /// none yields a null cell. Example: configured X [A,B,C] with visible [C,A] takes base
        /// columns 2 then 0.
        /// </summary>
        private List<List<form_question?>> BuildVisibleCellMatrix(
            List<string> baseXTitles,
            List<string> baseYTitles,
            List<string> visibleXTitles,
            List<string> visibleYTitles,
            List<List<form_question?>> baseCells)
        {
            var xIndexLookup = baseXTitles
                .Select((title, index) => new { title, index })
                .GroupBy(item => item.title, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First().index, StringComparer.Ordinal);

            var yIndexLookup = baseYTitles
                .Select((title, index) => new { title, index })
                .GroupBy(item => item.title, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First().index, StringComparer.Ordinal);

            var cells = new List<List<form_question?>>();

            foreach (var yTitle in visibleYTitles)
            {
                if (!yIndexLookup.TryGetValue(yTitle, out var yIndex) || yIndex >= baseCells.Count)
                {
                    continue;
                }

                var cellRow = new List<form_question?>();
                foreach (var xTitle in visibleXTitles)
                {
                    if (!xIndexLookup.TryGetValue(xTitle, out var xIndex) || xIndex >= baseCells[yIndex].Count)
                    {
                        cellRow.Add(null);
                        continue;
                    }

                    cellRow.Add(baseCells[yIndex][xIndex]);
                }

                cells.Add(cellRow);
            }

            return cells;
        }

        /// <summary>
        /// Filters configured titles to those exactly equal (ordinal) to the reference answer,
        /// keeping configured order. Example: with titles [A,B,C], the answer ["B","D"] gives [B],
        /// the answer ["D"] matches nothing and falls back to [A,B,C], and with no configured
        /// titles the answer list itself becomes the titles.
        /// </summary>
        private List<string> ResolveVisibleTitles(List<string> baseTitles, Guid? referenceQuestionId)
        {
            if (!referenceQuestionId.HasValue || referenceQuestionId.Value == Guid.Empty)
            {
                return baseTitles;
            }

            var referenceQuestion = FindReferenceQuestion(referenceQuestionId.Value);
            if (referenceQuestion == null || FormSetService == null)
            {
                return baseTitles;
            }

            var referenceValue = GetReferenceQuestionValue(referenceQuestion);
            var selectedValues = ConvertToTitleValues(referenceValue);

            if (selectedValues.Count == 0)
            {
                return baseTitles;
            }

            if (baseTitles.Count == 0)
            {
                return selectedValues;
            }

            var answerSet = new HashSet<string>(selectedValues, StringComparer.Ordinal);
            var filteredTitles = baseTitles.Where(title => answerSet.Contains(title)).ToList();
            return filteredTitles.Count > 0 ? filteredTitles : baseTitles;
        }

        /// <summary>
        /// Looks up the value in the current sub-card scope first, then without scope when that
        /// returns null, so a reference question outside the sub-card can still drive the titles.
        /// </summary>
        private object? GetReferenceQuestionValue(form_question question)
        {
            var value = FormSetService?.GetQuestionValue(question, SubCardId);
            if (value == null && SubCardId != null)
            {
                value = FormSetService?.GetQuestionValue(question, null);
            }

            return value;
        }

        /// <summary>
        /// Searches the current card first, then every card of every form in the form set.
        /// </summary>
        private form_question? FindReferenceQuestion(Guid questionId)
        {
            var currentCardQuestion = Card.form_question?.FirstOrDefault(question => question.id == questionId);
            if (currentCardQuestion != null)
            {
                return currentCardQuestion;
            }

            return FormSetService?.FormSet?.form_form?
                .SelectMany(form => form.form_card)
                .SelectMany(card => card.form_question)
                .FirstOrDefault(question => question.id == questionId);
        }

        /// <summary>
        /// A string sequence has blanks removed, is trimmed and is de-duplicated ordinally in
        /// first-seen order: {" A ", "A", ""} becomes ["A"]. Any other value is converted with
        /// ToString and trimmed, and a blank result gives an empty list.
        /// </summary>
        private static List<string> ConvertToTitleValues(object? value)
        {
            if (value == null)
            {
                return new List<string>();
            }

            if (value is IEnumerable<string> enumerable && value is not string)
            {
                return enumerable
                    .Where(item => !string.IsNullOrWhiteSpace(item))
                    .Select(item => item.Trim())
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
            }

            var title = value.ToString()?.Trim();
            return string.IsNullOrWhiteSpace(title) ? new List<string>() : new List<string> { title };
        }

        /// <summary>
        /// Example: row title "Left Eye" normalizes to "LeftEye", which matches the name "Left-eye
        /// (OD)" (normalized "LefteyeOD") because the containment test ignores case.
        /// </summary>
        private static bool IsQuestionMatchedToRowTitle(form_question question, string rowTitle)
        {
            var normalizedRowTitle = NormalizeTitle(rowTitle);
            if (string.IsNullOrEmpty(normalizedRowTitle))
            {
                return false;
            }

            return GetQuestionCandidateTexts(question)
                .Select(NormalizeTitle)
                .Any(text => !string.IsNullOrEmpty(text) && text.Contains(normalizedRowTitle, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Display name is currently the only text offered for matching, so a question without one
        /// never matches a row.
        /// </summary>
        private static IEnumerable<string> GetQuestionCandidateTexts(form_question question)
        {
            if (!string.IsNullOrWhiteSpace(question.display_name))
            {
                yield return question.display_name;
            }
        }

        /// <summary>
        /// Strips whitespace, punctuation and symbol characters: "Left Eye (OD)" becomes
        /// "LeftEyeOD". Blank input gives an empty string, which IsQuestionMatchedToRowTitle treats
        /// as no match.
        /// </summary>
        private static string NormalizeTitle(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            return new string(text.Where(ch => !char.IsWhiteSpace(ch) && !char.IsPunctuation(ch) && !char.IsSymbol(ch)).ToArray());
        }

        /// <summary>
        /// True means the body is visible; cards start expanded.
        /// </summary>
        private bool _isCollapsible = true;

        /// <summary>
        /// Cells is indexed [row][column] in the order of YTitles and XTitles, and a null entry is
        /// an empty cell.
        /// </summary>
        private class TableData
        {
            public List<string> XTitles { get; set; } = new();
            public List<string> YTitles { get; set; } = new();
            public string Tip { get; set; } = string.Empty;
            public bool ShowQuestionTitle { get; set; }
            public List<List<form_question?>> Cells { get; set; } = new();
        }
        
        /// <summary>
        /// X and Y are comma-separated title lists, and Tip is HTML; the two question ids name
        /// questions whose answers filter the titles.
        /// </summary>
        private class TableParameter
        {
            public string? X { get; set; }
            public string? Y { get; set; }
            public string? Tip { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("xQuestionId")]
            public Guid? XQuestionId { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("yQuestionId")]
            public Guid? YQuestionId { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("showQuestionTitle")]
            public bool? ShowQuestionTitle { get; set; }
        }
        
        /// <summary>
        /// A case-insensitive substring check, so "&lt;IMG src=...&gt;" or an inline data:image URI
        /// both make the tip render inside a tooltip.
        /// </summary>
        private bool ContainsImage(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            return text.Contains("<img", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("<picture", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("<image", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("data:image", StringComparison.OrdinalIgnoreCase);
        }
    }
}
