/*
 * Renders a collapsible card that lists a repeating group of sub-records as a table, with one
 * column per question and one row per sub-card id from the form set service, plus view, edit and
 * delete actions and an add button. The column order comes from RefreshQuestionList and the rows
 * from RefreshSubCardList. Both lists load at page initialization, and the rows reload when the
 * service raises its value-changed event. Adding creates the sub-card in the service before the
 * edit dialog opens, so the add flow deletes it again on cancel, and disposal deletes one still
 * pending. ShouldRender passes only on changes to a few tracked values, which is why the dialog
 * flows empty and then refill the row list.
 */
using Dorrinor.HtmlEditor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using Dorrinor.Core.FormSetDC;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.FormSetLib.Services;
using Dorrinor.Core.Services;
using Dorrinor.Models;


namespace Dorrinor.FormSetLib.Components
{
    public class DorrinorFormCardMulti : Base, IAsyncDisposable
    {
        /// <summary>
        /// Outcome of a required-field check. IsValid is true only when ErrorMessages is empty.
        /// FirstInvalidQuestion is the earliest failing question in column order. The callers in
        /// this class read only IsValid.
        /// </summary>
        private class ValidationResult
        {
            public bool IsValid { get; set; }
            public List<string> ErrorMessages { get; set; } = new List<string>();
            public form_question FirstInvalidQuestion { get; set; }
        }
        /// <summary>
        /// Target for deserializing the card's parameter JSON. Only the tip text is read from it.
        /// </summary>
        private class TipParameter
        {
            public string Tip { get; set; }
        }

        /// <summary>
        /// Attribute name added to each generated element. The same name is the attribute on the
        /// style tag in CardStyles, so the scoped CSS selectors can match these elements.
        /// </summary>
        private const string CssScope = "b-uh8ibpbmw7";

        /// <summary>
        /// Emitted after the card on every render, even when the card is hidden. It removes the
        /// header padding and background and narrows the body padding.
        /// </summary>
        private const string CardStyles =
            "<style b-uh8ibpbmw7>\n" +
            "    .card-header {\n" +
            "        padding: 0px !important;\n" +
            "        background:transparent !important;\n" +
            "    }\n" +
            "    .card-body {\n" +
            "        padding: 0 10px !important;\n" +
            "        border-top: none !important\n" +
            "    }\n" +
            "</style>";

        [CascadingParameter(Name = "FormSetService")]
        [EditorRequired]
        public IFormsetService FormSetService { get; set; }

        [Parameter]
        public AdaptiveDeviceType AdaptiveDeviceType { get; set; } = AdaptiveDeviceType.Desktop;

        [Parameter, EditorRequired]
        public form_card Card { get; set; }

        [Parameter]
        public EventCallback OnParentRefresh { get; set; }

        [Parameter]
        public bool IsLastChild { get; set; } = false;

        [Parameter]
        public int HierarchyLevel { get; set; } = 0;

        /// <summary>
        /// Asks the service on every access rather than caching. With no service the card counts as
        /// hidden, and BuildRenderTree emits only the styles.
        /// </summary>
        private bool is_visible => this.FormSetService?.TryGetCardStatus(this.Card.id) ?? false;

        [CascadingParameter(Name = "IsReadOnly")]
        private bool? IsReadOnlyOverride { get; set; }

        /// <summary>
        /// A cascaded IsReadOnly value always wins, even false. Without one, the card is read-only
        /// when the patient event's status equals either of the two fixed status strings. A missing
        /// service or event gives false.
        /// </summary>
        private bool IsReadOnly => IsReadOnlyOverride ?? (FormSetService?.PatientEvent?.event_status == "已审核" || FormSetService?.PatientEvent?.event_status == "已归档");
        /// <summary>
        /// Resolved again on each access from the card and the form set's questions.
        /// RefreshQuestionList uses it to decide where the columns come from.
        /// </summary>
        private MultipleSourceMode CurrentMultipleSourceMode => MultipleSourceModeResolver.Resolve(Card, FormSetService?.FormSet?.form_question);

        /// <summary>
        /// True means expanded. BuildCardBody shows the body with display:block, and the header
        /// button shows the collapse icon. ToggleCollapse flips it.
        /// </summary>
        private bool _isCollapsible = true;
        /// <summary>
        /// Column order for the header, every row, the dialogs and validation. Only
        /// RefreshQuestionList replaces it.
        /// </summary>
        private List<form_question> _sortedQuestions = new List<form_question>();
        /// <summary>
        /// Sub-card ids shown as table rows, in the order the service returns them. It is never
        /// left null: RefreshSubCardList swaps a null result for an empty list.
        /// </summary>
        private List<Guid> _subCardIds = new List<Guid>();
        /// <summary>
        /// Tip HTML taken from the card parameter by ParseTipParameter. An empty value means the
        /// header shows no tip.
        /// </summary>
        private string _tipData = string.Empty;

        [Inject] private IConsumableDataService _consumableDataService { get; set; }

        [Inject] private ILogger<DorrinorFormCardMulti> _logger { get; set; }
        [Inject] ILoggerFactory inj_loggerFactory { get; set; }
        [Inject] IJSRuntime inj_jsRuntime { get; set; }
        [Inject] ISnackbar inj_snackbar { get; set; }
        [Inject] IDialogService inj_dialogService { get; set; }
        [Inject] IStaticDataService inj_staticDataService { get; set; }
        [Inject] IConfiguration inj_configuration { get; set; }
        [Inject] IDbContextFactory<CubeDbContext> ContextFactory { get; set; }

        /// <summary>
        /// The numbers passed to the builder are sequence positions that Blazor uses to diff
        /// renders. Each call keeps a fixed literal so unchanged parts are matched between renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (is_visible)
            {
                builder.OpenComponent<MudItem>(0);
                builder.AddAttribute(1, "xs", 12);
                builder.AddAttribute(2, "ChildContent", (RenderFragment)BuildCard);
                builder.CloseComponent();
            }
            // Added outside the visibility check, so the scoped styles are present even while the
            // card is hidden.
            builder.AddMarkupContent(3, CardStyles);
        }

        private void BuildCard(RenderTreeBuilder builder)
        {
            builder.OpenComponent<BootstrapBlazor.Components.Card>(0);
            builder.AddAttribute(1, "Class", $"pa-0 card-{Card.id}");
            // The offset becomes a left margin in pixels. For example, an offset of 20 gives
            // "margin-top:10px; margin-left:20px;", and a null offset gives only the top margin.
            builder.AddAttribute(2, "style", "margin-top:10px;" + (Card.offset.HasValue ? $" margin-left:{Card.offset}px;" : ""));
            builder.AddAttribute(3, "HeaderTemplate", (RenderFragment)BuildCardHeader);
            builder.AddAttribute(4, "BodyTemplate", (RenderFragment)BuildCardBody);
            builder.CloseComponent();
        }

        private void BuildCardHeader(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            // A click anywhere on the header toggles collapse, not only a click on the icon
            // button.
            builder.AddAttribute(1, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCollapse));
            builder.AddAttribute(2, "class", "my-card-header");
            builder.AddAttribute(3, CssScope);

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "style", "display: flex; align-items: center;");
            builder.AddAttribute(6, CssScope);

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "Style", "margin: 0; flex-grow: 1; line-height: 1;font-size:16px");
            builder.AddAttribute(9, CssScope);

            builder.OpenElement(10, "span");
            builder.AddAttribute(11, CssScope);
            builder.AddContent(12, Card.name);
            // Admins also see the card id after the name, separated by " - ".
            if (IsCurrentUserAdmin)
            {
                builder.OpenElement(13, "span");
                builder.AddAttribute(14, CssScope);
                builder.AddContent(15, " - ");
                builder.AddContent(16, Card.id);
                builder.CloseElement();
            }
            builder.CloseElement();

            if (!string.IsNullOrEmpty(_tipData))
            {
                // A tip that holds image markup or a data:image URI goes into a tooltip behind an
                // info icon. Plain tip text is rendered inline in the header.
                if (ContainsImage(_tipData))
                {
                    builder.OpenComponent<MudTooltip>(17);
                    builder.AddAttribute(18, "Placement", Placement.End);
                    builder.AddAttribute(19, "Color", Color.Inherit);
                    builder.AddAttribute(20, "Style", "background:white");
                    builder.AddAttribute(21, "ChildContent", (RenderFragment)(iconBuilder =>
                    {
                        iconBuilder.OpenComponent<MudIconButton>(0);
                        iconBuilder.AddAttribute(1, "Icon", Icons.Material.Filled.Info);
                        iconBuilder.AddAttribute(2, "Size", Size.Small);
                        iconBuilder.AddAttribute(3, "Style", "padding: 2px;");
                        iconBuilder.AddAttribute(4, "Color", Color.Inherit);
                        iconBuilder.CloseComponent();
                    }));
                    builder.AddAttribute(22, "TooltipContent", (RenderFragment)BuildTipViewer);
                    builder.CloseComponent();
                }
                else
                {
                    BuildTipViewer(builder);
                }
            }
            builder.CloseElement();

            builder.OpenComponent<MudIconButton>(23);
            builder.AddAttribute(24, "Icon", _isCollapsible ? Icons.Material.Filled.ExpandLess : Icons.Material.Filled.ExpandMore);
            builder.AddAttribute(25, "Size", Size.Small);
            builder.AddAttribute(26, "Style", "padding: 2px;");
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCollapse));
            builder.AddAttribute(28, "Color", Color.Inherit);
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Wraps the tip HTML in a scoped div and hands it to MudHtmlViewer. It serves both the
        /// tooltip content and the inline case.
        /// </summary>
        private void BuildTipViewer(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, CssScope);
            builder.OpenComponent<MudHtmlViewer>(2);
            builder.AddAttribute(3, "Html", _tipData);
            builder.CloseComponent();
            builder.CloseElement();
        }

        private void BuildCardBody(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            // Collapsing hides the body with CSS rather than removing it, so the table stays in
            // the render tree.
            builder.AddAttribute(1, "style", "display: " + (_isCollapsible ? "block" : "none") + ";");
            builder.AddAttribute(2, CssScope);

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "multiple-card");
            builder.AddAttribute(5, CssScope);

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "table-container");
            builder.AddAttribute(8, CssScope);

            builder.OpenComponent<MudTable<Guid>>(9);
            // The table items are the sub-card ids themselves. Each cell looks up its value by id
            // and question through BuildTableCell.
            builder.AddAttribute(10, "Items", (IEnumerable<Guid>)_subCardIds);
            builder.AddAttribute(11, "Dense", true);
            builder.AddAttribute(12, "Hover", true);
            builder.AddAttribute(13, "Bordered", true);
            builder.AddAttribute(14, "Striped", true);
            // Clicking a row opens the view dialog. The action cell stops this click from
            // bubbling, so its buttons do not also open it.
            builder.AddAttribute(15, "OnRowClick", EventCallback.Factory.Create<TableRowClickEventArgs<Guid>>(this, HandleRowClickEvent));
            builder.AddAttribute(16, "RowClass", "clickable-row");
            builder.AddAttribute(17, "HeaderContent", (RenderFragment)BuildTableHeader);
            builder.AddAttribute(18, "RowTemplate", (RenderFragment<Guid>)(rowData => rowBuilder => BuildTableRow(rowBuilder, rowData)));
            builder.AddAttribute(19, "NoRecordsContent", (RenderFragment)(emptyBuilder =>
            {
                emptyBuilder.OpenComponent<MudText>(0);
                emptyBuilder.AddAttribute(1, "Align", Align.Center);
                emptyBuilder.AddAttribute(2, "Style", "font-size:14px;");
                emptyBuilder.AddAttribute(3, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(0, "暂无数据")));
                emptyBuilder.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "mt-2");
            builder.AddAttribute(22, CssScope);
            builder.OpenComponent<MudButton>(23);
            builder.AddAttribute(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleAddDialog));
            builder.AddAttribute(25, "Variant", Variant.Filled);
            builder.AddAttribute(26, "Color", Color.Primary);
            builder.AddAttribute(27, "StartIcon", Icons.Material.Filled.Add);
            // In read-only mode the add button is disabled. HandleAddDialog also checks IsReadOnly
            // itself.
            builder.AddAttribute(28, "Disabled", IsReadOnly);
            builder.AddAttribute(29, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(0, "添加记录")));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Emits one header cell per question in _sortedQuestions, so the column order matches
        /// BuildTableRow. A fixed-width action column comes last.
        /// </summary>
        private void BuildTableHeader(RenderTreeBuilder builder)
        {
            foreach (var question in _sortedQuestions)
            {
                builder.OpenComponent<MudTh>(0);
                builder.AddAttribute(1, "ChildContent", (RenderFragment)(thBuilder => thBuilder.AddContent(0, question.display_name)));
                builder.CloseComponent();
            }

            builder.OpenComponent<MudTh>(2);
            builder.AddAttribute(3, "Class", "action-column");
            builder.AddAttribute(4, "Style", "width: 140px");
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(thBuilder => thBuilder.AddContent(0, "操作")));
            builder.CloseComponent();
        }

        private void BuildTableRow(RenderTreeBuilder builder, Guid rowData)
        {
            foreach (var question in _sortedQuestions)
            {
                builder.OpenComponent<MudTd>(0);
                builder.AddAttribute(1, "DataLabel", question.display_name);
                builder.AddAttribute(2, "ChildContent", (RenderFragment)(cellBuilder => BuildTableCell(cellBuilder, question, rowData)));
                builder.CloseComponent();
            }

            builder.OpenComponent<MudTd>(3);
            builder.AddAttribute(4, "Class", "action-column");
            // Stops the click from reaching the row. Without this, pressing edit or delete would
            // also fire OnRowClick and open the view dialog.
            builder.AddEventStopPropagationAttribute(5, "onclick", true);
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(actionBuilder => BuildRowActions(actionBuilder, rowData)));
            builder.CloseComponent();
        }

        private void BuildTableCell(RenderTreeBuilder builder, form_question question, Guid rowData)
        {
            // The value is fetched from the service for this row and question on each render, then
            // formatted by GetCellDisplayText.
            var displayText = GetCellDisplayText(FormSetService.GetQuestionValue(question, rowData), question);

            // Text over 20 characters is cut to its first 20 plus "..." and the full text goes
            // into a tooltip. For example, a 25-character value shows 20 characters and the
            // ellipsis.
            if (displayText.Length > 20)
            {
                builder.OpenComponent<MudTooltip>(0);
                builder.AddAttribute(1, "Text", displayText);
                builder.AddAttribute(2, "Placement", Placement.Start);
                builder.AddAttribute(3, "ChildContent", (RenderFragment)(spanBuilder =>
                {
                    spanBuilder.OpenElement(0, "span");
                    spanBuilder.AddAttribute(1, "class", "cell-text-truncate");
                    spanBuilder.AddAttribute(2, CssScope);
                    spanBuilder.AddContent(3, displayText.Substring(0, 20));
                    spanBuilder.AddContent(4, "...");
                    spanBuilder.CloseElement();
                }));
                builder.CloseComponent();
                return;
            }

            builder.OpenElement(4, "span");
            builder.AddAttribute(5, CssScope);
            builder.AddContent(6, displayText);
            builder.CloseElement();
        }

        /// <summary>
        /// View is always offered. Edit and delete are added only when the card is not read-only,
        /// and their handlers check IsReadOnly again.
        /// </summary>
        private void BuildRowActions(RenderTreeBuilder builder, Guid rowData)
        {
            builder.OpenComponent<MudStack>(0);
            builder.AddAttribute(1, "Row", true);
            builder.AddAttribute(2, "Spacing", 0);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(stackBuilder =>
            {
                stackBuilder.OpenComponent<MudIconButton>(0);
                stackBuilder.AddAttribute(1, "Icon", Icons.Material.Filled.Visibility);
                stackBuilder.AddAttribute(2, "Size", Size.Small);
                stackBuilder.AddAttribute(3, "Color", Color.Info);
                stackBuilder.AddAttribute(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleView(rowData)));
                stackBuilder.AddAttribute(5, "aria-label", "查看");
                stackBuilder.CloseComponent();

                if (!IsReadOnly)
                {
                    stackBuilder.OpenComponent<MudIconButton>(6);
                    stackBuilder.AddAttribute(7, "Icon", Icons.Material.Filled.Edit);
                    stackBuilder.AddAttribute(8, "Size", Size.Small);
                    stackBuilder.AddAttribute(9, "Color", Color.Primary);
                    stackBuilder.AddAttribute(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleEditDialog(rowData)));
                    stackBuilder.AddAttribute(11, "aria-label", "编辑");
                    stackBuilder.CloseComponent();

                    stackBuilder.OpenComponent<MudIconButton>(12);
                    stackBuilder.AddAttribute(13, "Icon", Icons.Material.Filled.Delete);
                    stackBuilder.AddAttribute(14, "Size", Size.Small);
                    stackBuilder.AddAttribute(15, "Color", Color.Error);
                    stackBuilder.AddAttribute(16, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleDelete(rowData)));
                    stackBuilder.AddAttribute(17, "aria-label", "删除");
                    stackBuilder.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Subscribes to value changes before the lists load, so a change raised during loading
        /// still triggers a refresh. A failure while loading is only logged, leaving the table with
        /// whatever lists were set.
        /// </summary>
        protected override async Task OnPageInitializedAsync()
        {
            await base.OnPageInitializedAsync();

            if (this.FormSetService != null)
            {
                // Unsubscribed in OnPageDisposedAsync. Without that, the service would keep
                // calling into a disposed component.
                this.FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
            }

            // Runs before the lists load and reads only Card.parameter, so the header tip does not
            // depend on the service.
            ParseTipParameter();

            try
            {
                await RefreshQuestionList();
                await RefreshSubCardList();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "初始化复选卡片失败");
            }
        }
        /// <summary>
        /// Tracked in ShouldRender and restored by HandleFormValueChanged.
        /// </summary>
        private bool _isFormVisible = false;
        /// <summary>
        /// Row currently in an edit or add dialog. ValidateRequiredQuestionsAsync validates this
        /// row, and disposal deletes it if an add is still pending.
        /// </summary>
        private Guid? _editingCardSubId = null;
        /// <summary>
        /// True from the moment an add creates its sub-card until that add is saved or deleted.
        /// While set, value-change events do not reload the rows.
        /// </summary>
        private bool _isAddingNewRecord = false;
        /// <summary>
        /// The event may be raised off the renderer's context, so the work is marshalled through
        /// InvokeAsync. The returned task is discarded, so the raiser does not wait for it.
        /// </summary>
        private void HandleFormValueChanged()
        {
            _ = InvokeAsync(async () =>
            {
                // These are snapshotted before the awaited refresh so the edit-tracking state can
                // be put back afterwards, if the reload changed it while an edit was open.
                var wasFormVisible = _isFormVisible;
                var editingCardSubId = _editingCardSubId;
                try
                {
                    // While an add dialog is open, the row list is left as it is.
                    if (!_isAddingNewRecord)
                    {
                        await RefreshSubCardList();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "处理表单值变更时刷新子卡片列表失败");
                }
                // Restores the snapshot only when an existing row was being edited with the form
                // visible, not during an add.
                if (editingCardSubId.HasValue && wasFormVisible && !_isAddingNewRecord)
                {
                    _isFormVisible = true;
                    _editingCardSubId = editingCardSubId;
                }
                StateHasChanged();
            });
        }
        /// <summary>
        /// Reads the tip from the card's parameter JSON. On any error, or an empty parameter,
        /// _tipData ends up as an empty string.
        /// </summary>
        private void ParseTipParameter()
        {
            try
            {
                if (string.IsNullOrEmpty(Card.parameter))
                {
                    _logger.LogInformation($"卡片[{Card.id}]-[{Card.name}]参数为空，无法解析tip信息");
                    _tipData = string.Empty;
                    return;
                }

                // 记录原始参数
                _logger.LogWarning($"解析卡片[{Card.id}]-[{Card.name}]tip参数: {Card.parameter}");

                // Case-insensitive names let both "tip" and "Tip" bind to TipParameter.Tip.
                // Trailing commas and comments are tolerated, and the relaxed encoder is set on
                // the options.
                var jsonOptions = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    AllowTrailingCommas = true,
                    ReadCommentHandling = JsonCommentHandling.Skip,
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                 };

                // Malformed JSON throws here and is caught below, clearing the tip.
                var paramsObj = JsonSerializer.Deserialize<TipParameter>(Card.parameter, jsonOptions);

                // The text "null" deserializes to null. That case falls back to manual extraction.
                if (paramsObj != null)
                {
                    _logger.LogInformation("解析成功 - Tip: {Tip}", paramsObj.Tip);
                    _tipData = paramsObj.Tip ?? string.Empty;
                }
                else
                {
                    // 手动解析 tip
                    _tipData = ExtractTipFromJson(Card.parameter);
                    _logger.LogInformation("手动提取 Tip: {Tip}", _tipData);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "解析tip参数失败: {Parameter}", Card.parameter);
                _tipData = string.Empty;
            }
        }

        /// <summary>
        /// Looks only for a lowercase "tip" property on the root object. A root that is not an
        /// object makes TryGetProperty throw, which is caught here and returns an empty string.
        /// </summary>
        private string ExtractTipFromJson(string jsonString)
        {
            try
            {
                _logger.LogInformation("尝试手动提取 Tip，JSON: {Json}", jsonString);

                using var document = JsonDocument.Parse(jsonString);
                if (document.RootElement.TryGetProperty("tip", out var tipElement))
                {
                    var tip = tipElement.GetString();
                    _logger.LogInformation("成功提取 Tip: {Tip}", tip);
                    return tip ?? string.Empty;
                }

                _logger.LogWarning("JSON 中未找到 tip 属性");
                return string.Empty;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "手动提取 Tip 失败");
                return string.Empty;
            }
        }

        /// <summary>
        /// A case-insensitive substring test for image tags or a data:image URI. It decides whether
        /// the tip goes into a tooltip or inline.
        /// </summary>
        private bool ContainsImage(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            // 检查图片标签或base64编码
            return text.Contains("<img", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("<picture", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("<image", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("data:image", StringComparison.OrdinalIgnoreCase);

        }
        /// <summary>
        /// Sets the column order. In form-reference mode with a related form id, the columns are
        /// that form's questions from the whole form set. Otherwise the card's own questions are
        /// ordered by their linked list. The method completes synchronously and returns a finished
        /// task.
        /// </summary>
        private Task RefreshQuestionList()
        {
            if (CurrentMultipleSourceMode == MultipleSourceMode.FormReference && Card.related_form_id.HasValue)
            {
                // Questions of the referenced form, ordered by sort_index and then by creation
                // time for ties.
                _sortedQuestions = FormSetService.FormSet.form_question
                    .Where(q => q.form_id == Card.related_form_id.Value)
                    .OrderBy(q => q.sort_index)
                    .ThenBy(q => q.created_at)
                    .ToList();
                return Task.CompletedTask;
            }

            var allQuestions = Card.form_question ?? new List<form_question>();
            // Maps each id to its question for following next_uid links. Duplicate ids make
            // ToDictionary throw, which OnPageInitializedAsync catches and logs.
            var questionDict = allQuestions.ToDictionary(q => q.id);
            _sortedQuestions = new List<form_question>();

            // The head of the chain is the first question without a pre_uid. For example, with
            // A→B→C, where A has no pre_uid, the walk adds A, B and then C.
            var currentQuestion = allQuestions.FirstOrDefault(q => !q.pre_uid.HasValue);
            while (currentQuestion != null)
            {
                _sortedQuestions.Add(currentQuestion);

                // The walk stops when next_uid is missing or points to an id not in this card.
                // Questions after that point are left out of the columns.
                if (currentQuestion.next_uid.HasValue &&
                    questionDict.TryGetValue(currentQuestion.next_uid.Value, out var nextQuestion))
                {
                    currentQuestion = nextQuestion;
                }
                else
                {
                    currentQuestion = null;
                }
            }

            // If no question lacks a pre_uid, the chain is empty. The columns then fall back to
            // sort_index and creation-time order so that they are not lost.
            if (_sortedQuestions.Count == 0 && allQuestions.Count > 0)
            {
                _sortedQuestions = allQuestions
                    .OrderBy(q => q.sort_index)
                    .ThenBy(q => q.created_at)
                    .ToList();
            }

            return Task.CompletedTask;
        }
        /// <summary>
        /// Reloads the row ids for this card from the service, replacing null with an empty list,
        /// and requests a render. ShouldRender lets it through only if the row count or another
        /// tracked value changed.
        /// </summary>
        private async Task RefreshSubCardList()
        {
            _subCardIds = FormSetService.GetSubCardIdList(Card.id);
            if (_subCardIds == null)
            {
                _subCardIds = new List<Guid>();
            }

            _logger.LogInformation("FormCardMulti: 刷新子卡片列表完成，CardID: {CardId}, SubCardIDs数量: {SubCardIds}", Card.id, _subCardIds.Count);
            await InvokeAsync(StateHasChanged);
        }
        /// <summary>
        /// Snapshot of the values ShouldRender compared on its last call.
        /// </summary>
        private Guid _previousCardId;
        private bool _previousVisibility;
        private int _previousSubCardCount;
        private bool _previousIsFormVisible;
        private Guid? _previousEditingCardSubId;
        private bool _previousIsCollapsible;
        /// <summary>
        /// Skips renders unless a tracked value changed since the last call. On the first call the
        /// stored card id is Guid.Empty, so a real card renders. Changes to a cell's value that
        /// leave the row count the same do not render here. The dialog flows therefore set an empty
        /// list first, so the count changes twice.
        /// </summary>
        protected override bool ShouldRender()
        {
            var currentCardId = this.Card.id;
            var currentVisibility = this.is_visible;
            var currentSubCardCount = _subCardIds?.Count ?? 0;
            var currentIsFormVisible = _isFormVisible;
            var currentEditingCardSubId = _editingCardSubId;
            var currentIsCollapsible = _isCollapsible;

            var shouldRender = false;

            // A new card or a visibility flip always renders, and it resets the rest of the
            // snapshot in one go.
            if (currentCardId != _previousCardId || currentVisibility != _previousVisibility)
            {
                _previousCardId = currentCardId;
                _previousVisibility = currentVisibility;
                shouldRender = true;
                _previousSubCardCount = currentSubCardCount;
                _previousIsFormVisible = currentIsFormVisible;
                _previousEditingCardSubId = currentEditingCardSubId;
                _previousIsCollapsible = currentIsCollapsible;
                return true;
            }

            if (currentSubCardCount != _previousSubCardCount ||
                currentIsFormVisible != _previousIsFormVisible ||
                currentEditingCardSubId != _previousEditingCardSubId ||
                currentIsCollapsible != _previousIsCollapsible)
            {
                shouldRender = true;
            }
            // The snapshot is refreshed even when nothing changed, so each call compares against
            // the immediately preceding call.
            _previousSubCardCount = currentSubCardCount;
            _previousIsFormVisible = currentIsFormVisible;
            _previousEditingCardSubId = currentEditingCardSubId;
            _previousIsCollapsible = currentIsCollapsible;
            return shouldRender;
        }
        private void ToggleCollapse()
        {
            _isCollapsible = !_isCollapsible;
            StateHasChanged();
        }

        /// <summary>
        /// Formats a cell value. A null value gives an empty string. A string list is joined with
        /// commas. A DateTime under the date data type uses the question's format or yyyy-MM-dd.
        /// Other values use ToString.
        /// </summary>
        private string GetCellDisplayText(object result, form_question question)
        {
            if (result == null)
                return "";

            if (result is IEnumerable<string> stringList)
            {
                return string.Join(",", stringList);
            }

            if (question.data_type == "日期" && result is DateTime dateTime)
            {
                return dateTime.ToString(question.date_format ?? "yyyy-MM-dd");
            }

            var text = result.ToString() ?? "";
            // Any text that contains a dot loses its trailing zeros and then a trailing dot. For
            // example, "1.500" becomes "1.5" and "2.000" becomes "2".
            if (text.Contains('.'))
            {
                return text.TrimEnd('0').TrimEnd('.');
            }

            return text;
        }

        private async Task HandleRowClickEvent(TableRowClickEventArgs<Guid> args)
        {
            await HandleView(args.Item);
        }
        /// <summary>
        /// Shows the row read-only. The dialog can be closed with Escape. If it returns the boolean
        /// true, the edit dialog opens for the same row.
        /// </summary>
        private async Task HandleView(Guid rowData)
        {
            try
            {
                var parameters = new DialogParameters<DorrinorFormCardMultiViewDialog>
                {
                [nameof(DorrinorFormCardMultiViewDialog.FormSetService)] = this.FormSetService,
                [nameof(DorrinorFormCardMultiViewDialog.SubCardId)] = rowData,
                [nameof(DorrinorFormCardMultiViewDialog.SortedQuestions)] = _sortedQuestions,
                [nameof(DorrinorFormCardMultiViewDialog.IsReadOnly)] = IsReadOnly
                };

                var options = new DialogOptions
                {
                    MaxWidth = MaxWidth.ExtraExtraLarge,
                    CloseOnEscapeKey = true
                };

                var dialog = await inj_dialogService.ShowAsync<DorrinorFormCardMultiViewDialog>("查看记录", parameters, options);
                var result = await dialog.Result;

                if (result != null && !result.Canceled &&
                    result.Data is bool shouldEdit && shouldEdit)
                {
                    await HandleEditDialog(rowData);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "打开查看弹窗失败");
            }
        }

        /// <summary>
        /// Reopens the edit dialog until the required fields pass or the user cancels. The dialog
        /// cannot be closed with Escape. Errors are only logged.
        /// </summary>
        private async Task HandleEditDialog(Guid rowData)
        {
            if (IsReadOnly)
                return;

            try
            {
                var parameters = new DialogParameters<DorrinorFormCardMultiEditDialog>
                {
                    [nameof(DorrinorFormCardMultiEditDialog.FormSetService)] = this.FormSetService,
                    [nameof(DorrinorFormCardMultiEditDialog.CardId)] = this.Card.id,
                    [nameof(DorrinorFormCardMultiEditDialog.SubCardId)] = rowData,
                    [nameof(DorrinorFormCardMultiEditDialog.SortedQuestions)] = _sortedQuestions,
                    [nameof(DorrinorFormCardMultiEditDialog.HierarchyLevel)] = this.HierarchyLevel,
                    [nameof(DorrinorFormCardMultiEditDialog.AdaptiveDeviceType)] = this.AdaptiveDeviceType,
                    [nameof(DorrinorFormCardMultiEditDialog.IsAdding)] = false
                };

                var options = new DialogOptions
                {
                    MaxWidth = MaxWidth.ExtraExtraLarge,
                    CloseOnEscapeKey = false
                };

                bool shouldContinue = true;
                while (shouldContinue)
                {
                    var dialog = await inj_dialogService.ShowAsync<DorrinorFormCardMultiEditDialog>("编辑记录", parameters, options);
                    var result = await dialog.Result;

                    if (result != null && !result.Canceled)
                    {
                        // Set before validating, because ValidateRequiredQuestionsAsync reads the
                        // row to check from this field.
                        _editingCardSubId = rowData;

                        var validationResult = await ValidateRequiredQuestionsAsync();
                        if (!validationResult.IsValid)
                        {
                            // The dialog reopens on the next pass of the loop with the same
                            // parameters, so the user fixes the row in place.
                            inj_snackbar.Add("请检查必填项是否填写完整", Severity.Error);
                        }
                        else
                        {
                            shouldContinue = false;
                            // Emptying the rows first changes the count, so ShouldRender lets an
                            // empty table render. A short pause follows, and then the real list is
                            // loaded and rendered again, even when the row count is unchanged.
                            _subCardIds = new List<Guid>();
                            await InvokeAsync(StateHasChanged);
                            await Task.Delay(50);
                            await RefreshSubCardList();
                            // Tells other listeners that values changed. This component's own
                            // handler then reloads the rows again, because no add is in progress.
                            this.FormSetService.NotifyQuestionValueChanged();
                            _editingCardSubId = null;
                        }
                    }
                    else
                    {
                        shouldContinue = false;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "打开编辑弹窗失败");
            }
        }
        /// <summary>
        /// Creates the sub-card in the service before the dialog opens, so the dialog edits a real
        /// row. A cancel deletes it. Failed validation hands over to HandleAddDialogContinue. An
        /// exception deletes it on a best-effort basis.
        /// </summary>
        private async Task HandleAddDialog()
        {
            if (IsReadOnly)
                return;

            Guid? newSubCardId = null;

            try
            {
                var newSubCard = await FormSetService.AddSubCard(this.Card.id);
                var subCardId = newSubCard;
                newSubCardId = subCardId;

                // Set before the dialog opens, so value-change events raised while the user types
                // do not reload the rows, and disposal can still find and delete the pending row.
                _isAddingNewRecord = true;
                _editingCardSubId = subCardId;

                var parameters = new DialogParameters<DorrinorFormCardMultiEditDialog>
                {
                    [nameof(DorrinorFormCardMultiEditDialog.FormSetService)] = this.FormSetService,
                    [nameof(DorrinorFormCardMultiEditDialog.CardId)] = this.Card.id,
                    [nameof(DorrinorFormCardMultiEditDialog.SubCardId)] = subCardId,
                    [nameof(DorrinorFormCardMultiEditDialog.SortedQuestions)] = _sortedQuestions,
                    [nameof(DorrinorFormCardMultiEditDialog.HierarchyLevel)] = this.HierarchyLevel,
                    [nameof(DorrinorFormCardMultiEditDialog.AdaptiveDeviceType)] = this.AdaptiveDeviceType,
                    [nameof(DorrinorFormCardMultiEditDialog.IsAdding)] = true
                };

                var options = new DialogOptions
                {
                    MaxWidth = MaxWidth.ExtraExtraLarge,
                    CloseOnEscapeKey = false
                };

                var dialog = await inj_dialogService.ShowAsync<DorrinorFormCardMultiEditDialog>("新增记录", parameters, options);
                var result = await dialog.Result;

                if (result != null && !result.Canceled)
                {
                    var validationResult = await ValidateRequiredQuestionsAsync();
                    if (!validationResult.IsValid)
                    {
                        inj_snackbar.Add("请检查必填项是否填写完整", Severity.Error);
                        // The continuation loops until the row is valid or cancelled and does its
                        // own list refresh. This method returns so that the refresh below does not
                        // run twice.
                        await HandleAddDialogContinue(newSubCardId.Value);
                        return;
                    }
                    _isAddingNewRecord = false;
                    _editingCardSubId = null;
                }
                else
                {
                    if (newSubCardId.HasValue)
                    {
                        _logger.LogInformation("取消添加记录，删除子卡片：CardID={CardId}, SubCardID={SubCardId}",
                            Card.id, newSubCardId.Value);
                        // On cancel, the row created at the start is removed, so abandoned adds
                        // leave nothing behind.
                        await FormSetService.DeleteSubCard(Card.id, newSubCardId.Value);
                    }
                    _isAddingNewRecord = false;
                    _editingCardSubId = null;
                }
                // Same empty-then-refill sequence as in HandleAddDialogContinue, so ShouldRender
                // sees the row count change.
                _subCardIds = new List<Guid>();
                await InvokeAsync(StateHasChanged);
                await Task.Delay(50);
                await RefreshSubCardList();
                this.FormSetService.NotifyQuestionValueChanged();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "打开新增弹窗失败");
                if (newSubCardId.HasValue)
                {
                    // Cleanup errors are swallowed, so the logged error above is the one reported.
                    // The flags below are reset either way.
                    try
                    {
                        await FormSetService.DeleteSubCard(Card.id, newSubCardId.Value);
                    }
                    catch
                    {
                    }
                }
                _isAddingNewRecord = false;
                _editingCardSubId = null;
            }
        }
        /// <summary>
        /// Reopens the add dialog for an already created sub-card after failed validation. It loops
        /// until the row is valid, or deletes the row if the user cancels, then refreshes the rows
        /// and notifies listeners.
        /// </summary>
        private async Task HandleAddDialogContinue(Guid subCardId)
        {
            try
            {
                var parameters = new DialogParameters<DorrinorFormCardMultiEditDialog>
                {
                    [nameof(DorrinorFormCardMultiEditDialog.FormSetService)] = this.FormSetService,
                    [nameof(DorrinorFormCardMultiEditDialog.CardId)] = this.Card.id,
                    [nameof(DorrinorFormCardMultiEditDialog.SubCardId)] = subCardId,
                    [nameof(DorrinorFormCardMultiEditDialog.SortedQuestions)] = _sortedQuestions,
                    [nameof(DorrinorFormCardMultiEditDialog.HierarchyLevel)] = this.HierarchyLevel,
                    [nameof(DorrinorFormCardMultiEditDialog.AdaptiveDeviceType)] = this.AdaptiveDeviceType,
                    [nameof(DorrinorFormCardMultiEditDialog.IsAdding)] = true
                };

                var options = new DialogOptions
                {
                    MaxWidth = MaxWidth.ExtraExtraLarge,
                    CloseOnEscapeKey = false
                };

                bool shouldContinue = true;
                while (shouldContinue)
                {
                    var dialog = await inj_dialogService.ShowAsync<DorrinorFormCardMultiEditDialog>("新增记录", parameters, options);
                    var result = await dialog.Result;

                    if (result != null && !result.Canceled)
                    {
                        var validationResult = await ValidateRequiredQuestionsAsync();
                        if (!validationResult.IsValid)
                        {
                            inj_snackbar.Add("请检查必填项是否填写完整", Severity.Error);
                        }
                        else
                        {
                            // The add is finished. Clearing both flags stops disposal from
                            // deleting the now saved row.
                            shouldContinue = false;
                            _isAddingNewRecord = false;
                            _editingCardSubId = null;
                        }
                    }
                    else
                    {
                        shouldContinue = false;
                        _logger.LogInformation("取消添加记录，删除子卡片：CardID={CardId}, SubCardID={SubCardId}",
                            Card.id, subCardId);
                        await FormSetService.DeleteSubCard(Card.id, subCardId);
                        _isAddingNewRecord = false;
                        _editingCardSubId = null;
                    }
                }

                _subCardIds = new List<Guid>();
                await InvokeAsync(StateHasChanged);
                await Task.Delay(50);
                await RefreshSubCardList();

                this.FormSetService.NotifyQuestionValueChanged();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "继续编辑新增记录失败");
                _isAddingNewRecord = false;
                _editingCardSubId = null;
            }
        }

        /// <summary>
        /// Asks for confirmation first. ShowMessageBox yields a nullable bool, so only an explicit
        /// true deletes. Dismissing the box leaves the row.
        /// </summary>
        private async Task HandleDelete(Guid rowData)
        {
            try
            {
                if (IsReadOnly)
                    return;
                var confirm = await inj_dialogService.ShowMessageBox(
                    "确认删除",
                    "确定要删除这条记录吗？",
                    yesText: "删除", noText: "取消");

                if (confirm == true)
                {
                    await FormSetService.DeleteSubCard(Card.id, rowData);
                    await RefreshSubCardList();
                    this.FormSetService.NotifyQuestionValueChanged();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "删除记录失败");
            }
        }
        /// <summary>
        /// Checks the row in _editingCardSubId. Without an id it reports invalid at once. Otherwise
        /// it tests each question that is both required and visible for that row, in column order,
        /// and collects the display names of those that fail.
        /// </summary>
        private async Task<ValidationResult> ValidateRequiredQuestionsAsync()
        {
            var result = new ValidationResult();
            if (!_editingCardSubId.HasValue)
            {
                result.IsValid = false;
                result.ErrorMessages.Add("编辑的子卡片ID为空");
                return result;
            }

            foreach (var question in _sortedQuestions)
            {
                // Visibility is evaluated per row, so a required question hidden for this row is
                // not enforced.
                var isQuestionVisible = FormSetService.TryGetQuestionStatus(question, _editingCardSubId);

                if (question.is_required && isQuestionVisible)
                {
                    var isValid = await ValidateQuestionValueAsync(question, _editingCardSubId.Value);
                    if (!isValid)
                    {
                        result.ErrorMessages.Add($"【{question.display_name}】");
                        if (result.FirstInvalidQuestion == null)
                        {
                            result.FirstInvalidQuestion = question;
                        }
                    }
                }
            }

            result.IsValid = !result.ErrorMessages.Any();
            return result;
        }

        /// <summary>
        /// Dispatches on data_type to the matching validator. Unknown types count as filled, and
        /// any exception counts as not filled.
        /// </summary>
        private async Task<bool> ValidateQuestionValueAsync(form_question question, Guid subCardId)
        {
            try
            {
                var value = FormSetService.GetQuestionValue(question, subCardId);

                return question.data_type switch
                {
                    "文本" => ValidateTextValue(value),
                    "数值" => ValidateNumberValue(value),
                    "选择" => ValidateSelectValue(value),
                    "日期" => ValidateDateValue(value),
                    "文件" => ValidateFileValue(value),
                    "耗材" => await ValidateConsumableValueAsync(question),
                    _ => true
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "验证题目值失败：QuestionID={QuestionId}, SubCardID={SubCardID}",
                    question.id, subCardId);
                return false;
            }
        }
        /// <summary>
        /// Reads consumable usage by patient event and question only, not by sub-card. It passes
        /// when any usage has at least one non-blank selected value. Without a service or event id
        /// it fails.
        /// </summary>
        private async Task<bool> ValidateConsumableValueAsync(form_question question)
        {
            if (FormSetService == null || FormSetService.PatientEventID == Guid.Empty)
                return false;

            var usageList = await _consumableDataService.GetUsageAsync(
                FormSetService.PatientEventID,
                question.id);

            return usageList.Any(u => u.SelectedValues.Any(v => !string.IsNullOrWhiteSpace(v.Value)));
        }

        /// <summary>
        /// Fails for null or whitespace-only text. Any other text passes.
        /// </summary>
        private bool ValidateTextValue(object value)
        {
            if (value == null)
                return false;

            var stringValue = value.ToString();
            if (string.IsNullOrWhiteSpace(stringValue))
                return false;

            return stringValue.Trim().Length > 0;
        }

        /// <summary>
        /// Boxed decimal, int, double and float values pass whatever their value, including zero.
        /// Strings must parse as decimal under the current culture. Other types, such as long,
        /// fail.
        /// </summary>
        private bool ValidateNumberValue(object value)
        {
            if (value == null)
                return false;

            if (value is decimal)
                return true;

            if (value is int)
                return true;

            if (value is double)
                return true;

            if (value is float)
                return true;

            if (value is string strValue)
            {
                return decimal.TryParse(strValue, out _);
            }

            return false;
        }

        /// <summary>
        /// A list passes when any entry is non-blank after trimming. Other values pass when their
        /// text is non-blank.
        /// </summary>
        private bool ValidateSelectValue(object value)
        {
            if (value == null)
                return false;

            if (value is IEnumerable<string> list)
            {
                return list.Any(s => !string.IsNullOrEmpty(s?.Trim()));
            }

            var stringValue = value.ToString();
            if (string.IsNullOrWhiteSpace(stringValue))
                return false;

            return stringValue.Trim().Length > 0;
        }
        /// <summary>
        /// A DateTime passes unless it equals default(DateTime). Every other type fails.
        /// </summary>
        private bool ValidateDateValue(object value)
        {
            if (value == null)
                return false;
            if (value is DateTime date)
            {
                return date != default(DateTime);
            }
            if (value.GetType() == typeof(DateTime?))
            {
                var nullableDate = (DateTime?)value;
                return nullableDate.HasValue && nullableDate.Value != default(DateTime);
            }

            return false;
        }

        /// <summary>
        /// Same rule as for select values: a list needs one non-blank entry, and other values need
        /// non-blank text.
        /// </summary>
        private bool ValidateFileValue(object value)
        {
            if (value == null)
                return false;

            if (value is IEnumerable<string> list)
            {
                return list.Any(f => !string.IsNullOrEmpty(f?.Trim()));
            }

            var stringValue = value.ToString();
            if (string.IsNullOrWhiteSpace(stringValue))
                return false;

            return stringValue.Trim().Length > 0;
        }
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            await base.OnAfterRenderAsync(firstRender);
        }

        /// <summary>
        /// Runs base disposal first. It then deletes a sub-card whose add never finished, so a
        /// closed page does not leave an empty row. Last, it unsubscribes from the service event.
        /// </summary>
        protected override async Task OnPageDisposedAsync()
        {
            await base.OnPageDisposedAsync();

            try
            {
                // All three conditions must hold. A finished add has already cleared
                // _isAddingNewRecord and _editingCardSubId, so a saved row is kept.
                if (_isAddingNewRecord && _editingCardSubId.HasValue && FormSetService != null)
                {
                    _logger.LogInformation("组件释放时清理未保存的子卡片：CardId={CardId}, SubCardId={SubCardId}",
                        Card.id, _editingCardSubId);
                    await FormSetService.DeleteSubCard(Card.id, _editingCardSubId.Value);
                }
            }
            catch (Exception ex)
            {
                // A failed cleanup is only logged, so the event unsubscription below still runs.
                _logger.LogError(ex, "组件释放时删除未保存子卡片失败");
            }

            if (this.FormSetService != null)
            {
                this.FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
            }
        }
    }
}
