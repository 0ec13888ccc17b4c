/*
 * Renders a form card as a collapsible grid of questions. The card's JSON parameter gives the
 * column titles (X), the row titles (Y) and an optional HTML tip, and the card's questions are
 * ordered by following their pre_uid and next_uid links, then placed into the cells row by row.
 * Visibility is asked of the cascading FormSetService on each render. The component subscribes to
 * that service's question-value event when the page initializes and unsubscribes when it is
 * disposed. ShouldRender compares the card id, visibility and collapse flag against snapshots, and
 * a render goes ahead only when one of them differs.
 */
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Base;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.FormSetLib.Components.Question;
using Dorrinor.HtmlEditor;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using Microsoft.Extensions.Configuration;
using MudBlazor;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading.Tasks;
using System.Text.Json;

namespace Dorrinor.FormSetLib.Components.Card
{
    /// <summary>
    /// The lifecycle hooks it overrides, OnPageInitializedAsync and OnPageDisposedAsync, come from
    /// Base.Base and are where the event subscription is added and removed.
    /// </summary>
    public class DorrinorFormCardTable : Base.Base, IAsyncDisposable
    {
        // Card distribution parameters, visibility, and note value
        [CascadingParameter(Name = "FormSetService")]
        [EditorRequired]
        public IFormsetService FormSetService { get; set; }

        [Parameter, EditorRequired] public form_card Card { get; set; }
        [Parameter] public AdaptiveDeviceType AdaptiveDeviceType { get; set; }
        [Parameter] public EventCallback OnParentRefresh { get; set; }
        [Parameter] public bool IsLastChild { get; set; }
        [Parameter] public int HierarchyLevel { get; set; }


        /// <summary>
        /// Stays null when the parameter is empty, malformed or yields no rows or columns, and the
        /// card body then shows the warning notice instead of a table.
        /// </summary>
        private TableData? _tableData;
        /// <summary>
        /// These three snapshots start as Guid.Empty, false and false, while _isCollapsible starts
        /// true, so the first ShouldRender check always finds a difference and returns true.
        /// </summary>
        private System.Guid _previousCardId;
        private bool _previousVisibility;
        private bool _previousIsCollapsible;
        /// <summary>
        /// True shows the body and the ExpandLess icon, and false hides the body through
        /// display:none.
        /// </summary>
        private bool _isCollapsible = true;

        /// <summary>
        /// With no cascading service the card counts as hidden and renders nothing but the style
        /// block.
        /// </summary>
        private bool is_visible => FormSetService?.TryGetCardStatus(Card.id) ?? false;

        /// <summary>
        /// Render the card header, the question table and the card styles
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The style block below is emitted even when the card is hidden, so the header and
            // body padding overrides stay on the page.
            if (is_visible)
            {
                builder.OpenComponent<MudItem>(0);
                builder.AddComponentParameter(1, "xs", 12);
                builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(itemBuilder =>
                {
                    itemBuilder.OpenComponent<MudPaper>(3);
                    itemBuilder.AddComponentParameter(4, "Outlined", true);
                    // The card id in the class gives each card a distinct CSS hook.
                    itemBuilder.AddComponentParameter(5, "Class", $"pa-0 card-{Card.id}");
                    // Example: an offset of 20 gives "margin-top:10px; margin-left:20px;", and
                    // without an offset only the top margin is set.
                    itemBuilder.AddComponentParameter(6, "Style", "margin-top:10px;" + (Card.offset.HasValue ? $" margin-left:{Card.offset}px;" : ""));
                    itemBuilder.AddComponentParameter(7, "Elevation", 0);
                    itemBuilder.AddComponentParameter(8, "ChildContent", (RenderFragment)RenderCardContent);
                    itemBuilder.CloseComponent();
                }));
                builder.CloseComponent();
            }

            builder.AddMarkupContent(95, "<style>\n    .card-header {\n        padding: 0px !important\n    }\n\n    .card-body {\n        padding: 0 10px !important;\n        border-top: none !important\n    }\n</style>");
        }

        /// <summary>
        /// Render the header and the collapsible body of the card
        /// </summary>
        private void RenderCardContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(9, "div");
            // The whole header strip toggles the collapse state, not just the icon button.
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCollapse));
            builder.AddAttribute(11, "class", "my-card-header text-white");
            builder.AddAttribute(12, "style", "background:#526671;");

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "style", "display: flex; align-items: center;");

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "Style", "margin: 0; flex-grow: 1; line-height: 1;font-size:16px");

            builder.OpenElement(20, "span");
            builder.AddContent(22, Card.name);
            // ShowDebugInfo comes from the base class, and when it is set the card id is appended
            // after the name as " - id".
            if (ShowDebugInfo)
            {
                builder.OpenElement(23, "span");
                builder.AddContent(25, " - ");
                builder.AddContent(26, Card.id);
                builder.CloseElement();
            }
            builder.CloseElement();

            // The tip is rendered inside the title block, so it sits under or beside the card name
            // rather than in the body.
            RenderTip(builder);

            builder.CloseElement();

            builder.OpenComponent<MudIconButton>(47);
            builder.AddComponentParameter(48, "Icon", _isCollapsible ? Icons.Material.Filled.ExpandLess : Icons.Material.Filled.ExpandMore);
            builder.AddComponentParameter(49, "Size", Size.Small);
            builder.AddComponentParameter(50, "Style", "padding: 2px; color: white;");
            builder.AddComponentParameter(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCollapse));
            builder.AddComponentParameter(52, "Color", Color.Inherit);
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(54, "div");
            // The body is hidden with CSS rather than left out of the tree, so the question
            // components stay mounted while the card is collapsed.
            builder.AddAttribute(55, "style", "display: " + (_isCollapsible ? "block" : "none") + ";");
            if (_tableData != null)
            {
                RenderTable(builder);
            }
            else
            {
                RenderEmptyNotice(builder);
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Render the tip as a tooltip when it holds images, otherwise inline
        /// </summary>
        private void RenderTip(RenderTreeBuilder builder)
        {
            // The null-conditional also covers a missing _tableData, which is why the later uses
            // of _tableData.Tip need no null check.
            if (string.IsNullOrEmpty(_tableData?.Tip))
                return;

            // Tips that contain images are moved into a hover tooltip behind an info icon, so
            // large images do not stretch the header, while text-only tips render inline.
            if (ContainsImage(_tableData.Tip))
            {
                builder.OpenComponent<MudTooltip>(27);
                builder.AddComponentParameter(28, "Placement", Placement.End);
                builder.AddComponentParameter(29, "Color", Color.Inherit);
                builder.AddComponentParameter(30, "Style", "background:white");
                builder.AddComponentParameter(31, "ChildContent", (RenderFragment)(tipBuilder =>
                {
                    tipBuilder.OpenComponent<MudIconButton>(32);
                    tipBuilder.AddComponentParameter(33, "Icon", Icons.Material.Filled.Info);
                    tipBuilder.AddComponentParameter(34, "Size", Size.Small);
                    tipBuilder.AddComponentParameter(35, "Style", "padding: 2px; color: white;");
                    tipBuilder.AddComponentParameter(36, "Color", Color.Inherit);
                    tipBuilder.CloseComponent();
                }));
                builder.AddComponentParameter(37, "TooltipContent", (RenderFragment)(tipBuilder =>
                {
                    tipBuilder.OpenElement(38, "div");
                    tipBuilder.OpenComponent<MudHtmlViewer>(40);
                    tipBuilder.AddComponentParameter(41, "Html", _tableData.Tip);
                    tipBuilder.CloseComponent();
                    tipBuilder.CloseElement();
                }));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(42, "div");
                builder.OpenComponent<MudHtmlViewer>(44);
                builder.AddComponentParameter(45, "Html", _tableData.Tip);
                builder.CloseComponent();
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Render the question table, filling the cells row by row with the ordered questions
        /// </summary>
        private void RenderTable(RenderTreeBuilder builder)
        {
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "table-container");

            builder.OpenElement(60, "table");
            builder.AddAttribute(61, "class", "dorrinor-form-table");

            builder.OpenElement(63, "thead");
            builder.OpenElement(65, "tr");
            builder.AddMarkupContent(67, "<th></th>");
            // The first header cell is left blank to sit above the column of row titles.
            foreach (var xTitle in _tableData.XTitles)
            {
                builder.OpenElement(68, "th");
                builder.AddContent(70, xTitle);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(72, "tbody");
            // Ordering is recomputed on every render from the card's current question collection.
            var orderedQuestions = GetOrderedItems();
            var questionIndex = 0;
            // Cells are filled row-major. Example: with 2 columns, 3 rows and 4 questions, the
            // first row holds questions 1 and 2, the second holds 3 and 4, and the third shows two
            // dashes. With 8 questions, the last 2 are never rendered.
            foreach (var yTitle in _tableData.YTitles)
            {
                builder.OpenElement(74, "tr");

                builder.OpenElement(76, "td");
                builder.AddContent(78, yTitle);
                builder.CloseElement();

                // The column title itself is not needed here; the loop only fixes one cell per
                // column.
                foreach (var _ in _tableData.XTitles)
                {
                    builder.OpenElement(79, "td");

                    form_question? question = null;
                    if (questionIndex < orderedQuestions.Count)
                    {
                        question = orderedQuestions[questionIndex];
                        questionIndex++;
                    }

                    if (question != null)
                    {
                        builder.OpenComponent<DorrinorFormQuestion>(81);
                        builder.AddComponentParameter(82, "Question", question);
                        builder.AddComponentParameter(83, "AdaptiveDeviceType", AdaptiveDeviceType);
                        builder.AddComponentParameter(84, "IsInTable", true);
                        // Keying by question id lets the renderer keep each question component
                        // bound to its question when the ordering changes, since all cells share
                        // the same sequence numbers inside the loop.
                        builder.SetKey(question.id);
                        builder.CloseComponent();
                    }
                    else
                    {
                        // A grey dash fills cells left over once the questions run out.
                        builder.AddMarkupContent(85, "<span style=\"color: #999;padding: 10px 8px;display: inline-block;\">-</span>");
                    }

                    builder.CloseElement();
                }

                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Render the notice shown when the table configuration is missing or invalid
        /// </summary>
        private void RenderEmptyNotice(RenderTreeBuilder builder)
        {
            builder.OpenElement(86, "div");
            builder.AddAttribute(87, "style", "padding: 10px; color: #666;");
            builder.OpenComponent<MudAlert>(89);
            builder.AddComponentParameter(90, "Severity", Severity.Warning);
            builder.AddComponentParameter(91, "Elevation", 2);
            builder.AddComponentParameter(92, "Class", "my-2");
            builder.AddComponentParameter(93, "ChildContent", (RenderFragment)(alertBuilder =>
            {
                // This fixed message is the only content when _tableData is null.
                alertBuilder.AddContent(94, "表格配置错误或为空，请检查卡片参数配置");
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// Initialize page content
        /// </summary>
        protected override async Task OnPageInitializedAsync()
        {
            // The base initialization runs first, before the subscription and the parameter
            // parsing.
            await base.OnPageInitializedAsync();
            
            // Add instance-specific event subscriptions
            if (FormSetService != null)
            {
                // This handler must be removed in OnPageDisposedAsync, otherwise the service keeps
                // a reference to this instance after it is gone.
                FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
            }
            
            // Parse table parameters
            ParseTableParameter();
        }

        /// <summary>
        /// Raised by the service whenever a question value changes in the form.
        /// </summary>
        private void HandleFormValueChanged()
        {
            // When form values change, update this instance
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Check if front-end rendering is needed
        /// </summary>
        protected override bool ShouldRender()
        {
            // Only these three values are compared, so changes elsewhere, such as question values
            // or _tableData, do not by themselves approve a render.
            var currentCardId = Card.id;
            var currentVisibility = is_visible;
            var currentIsCollapsible = _isCollapsible;
            
            // Only rendering required when state changes
            if (currentCardId != _previousCardId || 
                currentVisibility != _previousVisibility || 
                currentIsCollapsible != _previousIsCollapsible)
            {
                // The snapshots are updated only on the path that returns true, so the next call
                // compares against the last approved render.
                _previousCardId = currentCardId;
                _previousVisibility = currentVisibility;
                _previousIsCollapsible = currentIsCollapsible;
                return true;
            }
            
            return false; // Rendering not required
        }

        /// <summary>
        /// Parse table parameter to retrieve row and column headers
        /// </summary>
        private void ParseTableParameter()
        {
            try
            {
                // An empty parameter is logged as a warning and leaves the notice in place of the
                // table.
                if (string.IsNullOrEmpty(Card.parameter))
                {
                    _logger.LogWarning("表格参数为空，请检查卡片配置");
                    _tableData = null;
                    return;
                }

                _logger.LogInformation("解析表格参数: {Parameter}", Card.parameter);

                // Matching is case-insensitive, so "x", "X" and "Tip" all bind, and trailing
                // commas and comments in the JSON are accepted instead of failing the parse.
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    AllowTrailingCommas = true,
                    ReadCommentHandling = JsonCommentHandling.Skip,
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                };

                // A JSON literal null gives a null result and takes the else branch below.
                // Malformed JSON throws and is caught at the end of the method.
                var parameter = JsonSerializer.Deserialize<TableParameter>(Card.parameter, options);
                
                if (parameter != null)
                {
                    _logger.LogInformation("解析成功 - X: {X}, Y: {Y}, Tip: {Tip}", 
                        parameter.X, parameter.Y, parameter.Tip);
                    
                    // Manually get the tip value to ensure it's not null
                    string tipValue = parameter.Tip;
                    if (string.IsNullOrEmpty(tipValue))
                    {
                        // Falls back to reading the raw "tip" property when deserialization leaves
                        // Tip empty.
                        tipValue = ExtractTipFromJson(Card.parameter);
                        _logger.LogInformation("手动提取 Tip: {Tip}", tipValue);
                    }
                    
                    // Example: X "A,B" and Y "1,2,3" give a table of 2 columns and 3 rows.
                    _tableData = new TableData
                    {
                        XTitles = ParseCommaSeparatedString(parameter.X),
                        YTitles = ParseCommaSeparatedString(parameter.Y),
                        Tip = tipValue ?? string.Empty
                    };
                    
                    // A table needs at least one column and one row, so either list being empty
                    // discards the whole result.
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
                _logger.LogError(ex, "解析表格参数失败: {Parameter}", Card.parameter);
                _tableData = null;
            }
        }

        /// <summary>
        /// Returns an empty string rather than null in every failure case, so callers can use the
        /// result directly.
        /// </summary>
        private string ExtractTipFromJson(string jsonString)
        {
            try
            {
                _logger.LogInformation("尝试手动提取 Tip，JSON: {Json}", jsonString);
                
                using var json = JsonDocument.Parse(jsonString);
                // TryGetProperty matches the name exactly, so only lowercase "tip" is found here,
                // and a root that is not an object throws and ends in the catch.
                if (json.RootElement.TryGetProperty("tip", out var tipElement))
                {
                    // A tip value that is not a JSON string or null makes GetString throw, and the
                    // catch below turns that into an empty string.
                    var tipValue = tipElement.GetString();
                    _logger.LogInformation("成功提取 Tip: {Tip}", tipValue);
                    return tipValue ?? string.Empty;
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
        /// Convert afferent string to list
        /// </summary>
        private List<string> ParseCommaSeparatedString(string input)
        {
            // Null and empty input both give an empty list, which ParseTableParameter then treats
            // as an invalid table.
            if (string.IsNullOrEmpty(input))
                return new List<string>();
            
            // Example: " A, ,B," splits into " A", " " and "B", trimming gives "A", "" and "B",
            // and the filter leaves A and B.
            return input.Split(',', StringSplitOptions.RemoveEmptyEntries)
                       .Select(s => s.Trim())
                       .Where(s => !string.IsNullOrEmpty(s))
                       .ToList();
        }

        /// <summary>
        /// Convert the question into an ordered list based on the linked list relationship
        /// </summary>
        private List<form_question> GetOrderedItems()
        {
            // The card's question collection is copied into a list that the sort can index and
            // return.
            var questions = Card.form_question.ToList();
            return SortQuestionsByLinkedList(questions);
        }

        /// <summary>
        /// Sorts the question list based on the linked list relationship
        /// </summary>
        private List<form_question> SortQuestionsByLinkedList(List<form_question> questions)
        {
            var orderedQuestions = new List<form_question>();
            
            if (!questions.Any())
                return orderedQuestions;

            // Find the head of the list (the question where pre_uid is null)
            var head = questions.FirstOrDefault(q => q.pre_uid == null);
            
            if (head == null)
            {
                // If no head can be found, the original order is returned.
                return questions;
            }

            orderedQuestions.Add(head);
            var current = head;

            // Trace the linked list relationship and add questions in order
            var visited = new HashSet<System.Guid> { current.id };

            // Example: A (next B), B (next C), C (no next) and an unlinked D give A, B, C, D. If C
            // pointed back to A, the walk would stop after C.
            while (current.next_uid.HasValue)
            {
                var nextQuestion = questions.FirstOrDefault(q => q.id == current.next_uid.Value);
                // A next_uid that matches no question on this card also ends the chain.
                if (nextQuestion == null || visited.Contains(nextQuestion.id))
                    break;

                orderedQuestions.Add(nextQuestion);
                visited.Add(nextQuestion.id);
                current = nextQuestion;
            }

            // Add questions that are not in the linked list to the end
            foreach (var question in questions)
            {
                if (!visited.Contains(question.id))
                {
                    orderedQuestions.Add(question);
                }
            }

            return orderedQuestions;
        }

        /// <summary>
        /// Toggle Folding Status
        /// </summary>
        private void ToggleCollapse()
        {
            // Flipping the flag makes ShouldRender see a changed value, so the StateHasChanged
            // call below is approved.
            _isCollapsible = !_isCollapsible;
            StateHasChanged();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            await base.OnAfterRenderAsync(firstRender);
        }

        protected override async Task OnPageDisposedAsync()
        {
            // Calls the base disposal first, then removes the handler added during initialization.
            await base.OnPageDisposedAsync();
            
            // Clean up event subscriptions to prevent memory leaks
            if (FormSetService != null)
            {
                FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
            }
        }

        /// <summary>
        /// Check if the text contains image tags
        /// </summary>
        private bool ContainsImage(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;
            
            // The check is a case-insensitive substring test for image tags or data URIs, so the
            // text "<img" anywhere in the tip, even inside plain text, counts.
            return text.Contains("<img", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("<picture", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("<image", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("data:image", StringComparison.OrdinalIgnoreCase);
        }

        // Table data class
        private class TableData
        {
            /// <summary>
            /// X and Y are stored already split and trimmed, and a TableData instance is only kept
            /// when both lists hold at least one title.
            /// </summary>
            public List<string> XTitles { get; set; } = new List<string>();
            public List<string> YTitles { get; set; } = new List<string>();
            public string Tip { get; set; } = string.Empty;
        }

        // Table parameter class
        private class TableParameter
        {
            /// <summary>
            /// X and Y hold comma-separated titles, and Tip holds HTML that is rendered as given.
            /// </summary>
            public string? X { get; set; }
            public string? Y { get; set; }
            public string? Tip { get; set; }
        }

        // injection service
        [Inject] private ILogger<DorrinorFormCardTable> _logger { get; set; }
        [Inject] private ILoggerFactory inj_loggerFactory { get; set; }
        [Inject] private IJSRuntime inj_jsRuntime { get; set; }
        [Inject] private ISnackbar inj_snackbar { get; set; }
        [Inject] private IDialogService inj_dialogService { get; set; }
        [Inject] private IStaticDataService inj_staticDataService { get; set; }
        [Inject] private IConfiguration inj_configuration { get; set; }
        [Inject] private IDbContextFactory<CubeDbContext> ContextFactory { get; set; }
    }
}
