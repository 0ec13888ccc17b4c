/*
 * Shows the saved answers of one form card in a MudBlazor dialog, building the whole render tree
 * in code rather than in markup. The card's children are flattened into an ordered list of
 * questions and cards. A hidden card whose only children are cards is replaced by those children.
 * Questions render as label/value rows, "table" cards render through DorrinorFormCardTable, and
 * other cards render through DorrinorFormCard, except "multiple" cards, which are reduced to a
 * text summary by recursive summary builders. When the card resolves to linked-form mode and has a
 * related_form_id, its children are the root cards of that related form, ordered by following
 * their pre_uid/next_uid links. The dialog subscribes to
 * FormSetService.OnQuestionValueChangedInForm during initialisation, re-renders on each change,
 * and unsubscribes on disposal.
 */
using Dorrinor.Core.FormSetDC;
using Dorrinor.FormSetLib.Base;
using Dorrinor.FormSetLib.Slot.FormEngine;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace Dorrinor.FormSetLib.Slot.Dialog
{
    /// <summary>
    /// Overrides the OnPageInitializedAsync and OnPageDisposedAsync hooks of Base.Base, and each
    /// override calls the base version before doing its own work.
    /// </summary>
    public class DorrinorFormCardMultiViewDialog : Base.Base
    {
        /// <summary>
        /// Supplied by the enclosing MudBlazor dialog; if it is null, EnterEdit and Close do
        /// nothing because both use null-conditional calls.
        /// </summary>
        [CascadingParameter]
        private IMudDialogInstance? MudDialog { get; set; }

        [Inject]
        private ILoggerFactory inj_loggerFactory { get; set; } = default!;

        [Inject]
        private Microsoft.JSInterop.IJSRuntime inj_jsRuntime { get; set; } = default!;

        [Inject]
        private ISnackbar inj_snackbar { get; set; } = default!;

        [Inject]
        private IDialogService inj_dialogService { get; set; } = default!;

        [Inject]
        private Core.Services.IStaticDataService inj_staticDataService { get; set; } = default!;

        [Inject]
        private IConfiguration inj_configuration { get; set; } = default!;

        [Inject]
        private Microsoft.EntityFrameworkCore.IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = default!;

        [Parameter]
        public IFormsetService FormSetService { get; set; } = default!;

        /// <summary>
        /// The card whose contents are shown. When it is null, GetDirectNodesByCard returns no
        /// nodes, so the body shows the "暂无数据" placeholder and the title contains only its fixed
        /// text.
        /// </summary>
        [Parameter]
        public form_card? Card { get; set; }

        /// <summary>
        /// Selects which instance of repeated data values and visibility are read for. It is passed
        /// to every top-level lookup, cascaded to child components, and made part of each rendered
        /// card's key.
        /// </summary>
        [Parameter]
        public Guid? SubCardId { get; set; }

        [Parameter]
        public List<form_question>? SortedQuestions { get; set; } = new();

        /// <summary>
        /// Any question whose id is listed here is dropped in AppendRenderableNode at every nesting
        /// depth. Such a question is never rendered, never summarised and never counted by the
        /// empty check.
        /// </summary>
        [Parameter]
        public IReadOnlyCollection<Guid> HiddenQuestionIds { get; set; } = Array.Empty<Guid>();

        /// <summary>
        /// Children are rendered one level deeper, at HierarchyLevel + 1.
        /// </summary>
        [Parameter]
        public int HierarchyLevel { get; set; }

        [Parameter]
        public Enums.AdaptiveDeviceType AdaptiveDeviceType { get; set; }

        /// <summary>
        /// Only decides whether the edit button appears. The dialog body is always cascaded a
        /// read-only flag of true, whatever this value is.
        /// </summary>
        [Parameter]
        public bool IsReadOnly { get; set; }

        /// <summary>
        /// Applies the same test as ShouldUseRelatedFormTree, but to Card itself. It is read only
        /// to choose the warning shown when the top-level node list is empty.
        /// </summary>
        private bool UseRelatedFormTree
        {
            get
            {
                if (Card == null)
                {
                    return false;
                }

                // The resolver derives the card's source mode from the card and the form set's
                // questions. Linked-form rendering also needs related_form_id to have a value.
                if (MultipleSourceModeResolver.Resolve(Card, FormSetService?.FormSet?.form_question) != MultipleSourceMode.LinkedForm)
                {
                    return false;
                }

                return Card.related_form_id.HasValue;
            }
        }

        /// <summary>
        /// Builds one MudDialog with title, content and action fragments. Each sequence number is a
        /// fixed constant at its call site, which Blazor's diffing depends on, so new calls need
        /// new numbers that stay unique within their builder.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudBlazor.MudDialog>(0);
            builder.AddComponentParameter(1, "Class", "form-view-dialog");
            builder.AddComponentParameter(2, "TitleContent", (RenderFragment)(titleBuilder =>
            {
                titleBuilder.OpenComponent<MudText>(0);
                titleBuilder.AddComponentParameter(1, "Typo", Typo.h6);
                titleBuilder.AddComponentParameter(2, "ChildContent", (RenderFragment)(textBuilder =>
                {
                    // A null Card leaves only the surrounding fixed text in the title.
                    textBuilder.AddContent(0, "查看" + Card?.name + "记录");
                }));
                titleBuilder.CloseComponent();
            }));
            builder.AddComponentParameter(3, "DialogContent", (RenderFragment)BuildDialogContent);
            builder.AddComponentParameter(4, "DialogActions", (RenderFragment)BuildDialogActions);
            builder.CloseComponent();
        }

        /// <summary>
        /// Wraps the node list in three named cascading values (the service, the sub-card id and a
        /// read-only flag) so that nested DorrinorFormCard and DorrinorFormCardTable components can
        /// receive them by name.
        /// </summary>
        private void BuildDialogContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "dialog-view-content");
            builder.OpenComponent<CascadingValue<IFormsetService>>(2);
            builder.AddComponentParameter(3, "Name", "FormSetService");
            builder.AddComponentParameter(4, "Value", FormSetService);
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(serviceBuilder =>
            {
                serviceBuilder.OpenComponent<CascadingValue<Guid?>>(0);
                serviceBuilder.AddComponentParameter(1, "Name", "SubCardId");
                serviceBuilder.AddComponentParameter(2, "Value", SubCardId);
                serviceBuilder.AddComponentParameter(3, "ChildContent", (RenderFragment)(subCardBuilder =>
                {
                    subCardBuilder.OpenComponent<CascadingValue<bool>>(0);
                    subCardBuilder.AddComponentParameter(1, "Name", "IsReadOnly");
                    // This is a constant true, not the IsReadOnly parameter. Editing is reached
                    // only by closing the dialog through EnterEdit.
                    subCardBuilder.AddComponentParameter(2, "Value", true);
                    subCardBuilder.AddComponentParameter(3, "ChildContent", (RenderFragment)BuildNodeList);
                    subCardBuilder.CloseComponent();
                }));
                serviceBuilder.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// Produces one of three outputs. It shows a warning when a linked-form card yields no
        /// nodes, the "暂无数据" placeholder when nothing is visible, and otherwise each visible node
        /// in list order.
        /// </summary>
        private void BuildNodeList(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex flex-wrap");

            // Recomputed on every render, so visibility and values reflect the service state at
            // the time of a re-render triggered by HandleFormValueChanged.
            var renderableNodes = GetRenderableNodes();
            // The warning applies only in linked-form mode. An empty list in the other mode falls
            // through to HasVisibleRenderableContent, which returns false, so the placeholder is
            // shown instead.
            if (renderableNodes.Count == 0 && UseRelatedFormTree)
            {
                builder.OpenComponent<MudAlert>(2);
                builder.AddComponentParameter(3, "Severity", Severity.Warning);
                builder.AddComponentParameter(4, "Variant", Variant.Outlined);
                builder.AddComponentParameter(5, "Class", "w-100");
                builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(alertBuilder =>
                {
                    alertBuilder.AddContent(0, "关联表单未找到可渲染的根卡片");
                }));
                builder.CloseComponent();
            }
            else if (!HasVisibleRenderableContent(renderableNodes))
            {
                builder.OpenComponent<MudText>(7);
                builder.AddComponentParameter(8, "Typo", Typo.body2);
                builder.AddComponentParameter(9, "Color", Color.Secondary);
                builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(textBuilder =>
                {
                    textBuilder.AddContent(0, "暂无数据");
                }));
                builder.CloseComponent();
            }
            else
            {
                foreach (var node in renderableNodes)
                {
                    // The flag is true for cards reached by expanding a hidden wrapper. For those
                    // cards CanRenderCard checks only the card's own visibility (IsSelfVisible)
                    // instead of its effective visibility.
                    if (node.node is form_card card && CanRenderCard(card, node.ignoreCardVisibility))
                    {
                        // Card types are matched exactly and case-sensitively against "multiple"
                        // and "table"; any other type renders through DorrinorFormCard.
                        if (card.type == "multiple")
                        {
                            builder.OpenElement(11, "div");
                            builder.AddAttribute(12, "class", "nested-multi-text-view");
                            // The key pairs the card id with the sub-card id. Blazor requires keys
                            // to be unique among siblings, so each card may appear only once in
                            // the node list.
                            builder.SetKey($"{card.id}_{SubCardId}_view");
                            builder.OpenElement(13, "span");
                            builder.AddAttribute(14, "class", "nested-multi-label");
                            builder.AddContent(15, card.name);
                            builder.AddContent(16, "：");
                            builder.CloseElement();

                            // A multiple card with several items returns summaries joined by
                            // newlines, and the pre-line white-space style keeps those breaks
                            // visible.
                            var summary = GetNestedMultipleSummary(card, node.ignoreCardVisibility);
                            if (string.IsNullOrWhiteSpace(summary))
                            {
                                // An empty summary shows a dash, which matches how GetDisplayValue
                                // shows a missing question value.
                                builder.AddMarkupContent(17, "<span class=\"view-value\">-</span>");
                            }
                            else
                            {
                                builder.OpenElement(18, "span");
                                builder.AddAttribute(19, "class", "view-value");
                                builder.AddAttribute(20, "style", "white-space: pre-line");
                                builder.AddContent(21, summary);
                                builder.CloseElement();
                            }

                            builder.CloseElement();
                        }
                        else if (card.type == "table")
                        {
                            builder.OpenComponent<DorrinorFormCardTable>(22);
                            builder.AddComponentParameter(23, "Card", card);
                            builder.AddComponentParameter(24, "HierarchyLevel", HierarchyLevel + 1);
                            builder.AddComponentParameter(25, "AdaptiveDeviceType", AdaptiveDeviceType);
                            builder.AddComponentParameter(26, "IgnoreCardVisibility", node.ignoreCardVisibility);
                            builder.SetKey($"{card.id}_{SubCardId}_view");
                            builder.CloseComponent();
                        }
                        else
                        {
                            builder.OpenComponent<DorrinorFormCard>(27);
                            builder.AddComponentParameter(28, "Card", card);
                            builder.AddComponentParameter(29, "HierarchyLevel", HierarchyLevel + 1);
                            builder.AddComponentParameter(30, "AdaptiveDeviceType", AdaptiveDeviceType);
                            builder.AddComponentParameter(31, "IgnoreCardVisibility", node.ignoreCardVisibility);
                            builder.SetKey($"{card.id}_{SubCardId}_view");
                            builder.CloseComponent();
                        }
                    }
                    else if (node.node is form_question question && IsQuestionVisible(question))
                    {
                        // The id lets a question's row be found as "question-{id}".
                        builder.OpenElement(32, "div");
                        builder.AddAttribute(33, "id", $"question-{question.id}");
                        builder.AddAttribute(34, "class", "view-item");
                        builder.OpenElement(35, "span");
                        builder.AddAttribute(36, "class", "view-label");
                        builder.AddContent(37, question.display_name);
                        builder.AddContent(38, "：");
                        builder.CloseElement();
                        builder.AddMarkupContent(39, "\n");
                        builder.OpenElement(40, "span");
                        builder.AddAttribute(41, "class", "view-value");
                        // Uses the dialog's SubCardId and returns "-" when the service has no
                        // value for the question.
                        builder.AddContent(42, GetDisplayValue(question));
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }
            }

            builder.CloseElement();
        }

        /// <summary>
        /// The edit button is added only when IsReadOnly is false, while the close button is always
        /// added; each uses its own sequence numbers.
        /// </summary>
        private void BuildDialogActions(RenderTreeBuilder builder)
        {
            if (!IsReadOnly)
            {
                builder.OpenComponent<MudButton>(0);
                // Closing with Ok(true) lets the dialog's caller tell an edit request apart from
                // the Cancel result that Close produces.
                builder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, EnterEdit));
                builder.AddComponentParameter(2, "Variant", Variant.Filled);
                builder.AddComponentParameter(3, "Color", Color.Primary);
                builder.AddComponentParameter(4, "StartIcon", Icons.Material.Filled.Edit);
                builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(buttonBuilder =>
                {
                    buttonBuilder.AddContent(0, "编辑");
                }));
                builder.CloseComponent();
            }

            builder.OpenComponent<MudButton>(6);
            builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddComponentParameter(8, "Variant", Variant.Outlined);
            builder.AddComponentParameter(9, "Color", Color.Default);
            builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(buttonBuilder =>
            {
                buttonBuilder.AddContent(0, "关闭");
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The subscription is removed in OnPageDisposedAsync, which keeps the service from calling
        /// back into a disposed dialog.
        /// </summary>
        protected override async Task OnPageInitializedAsync()
        {
            await base.OnPageInitializedAsync();

            if (FormSetService != null)
            {
                FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
            }
        }

        private void EnterEdit()
        {
            MudDialog?.Close(DialogResult.Ok(true));
        }

        private void Close()
        {
            MudDialog?.Cancel();
        }

        private void HandleFormValueChanged()
        {
            // InvokeAsync dispatches StateHasChanged onto the renderer's synchronization context,
            // so the handler works whichever thread raises the event. The returned task is not
            // awaited.
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Returns false when there is no service. The overload that takes an explicit subCardId
        /// serves the summary code, which walks child instance ids.
        /// </summary>
        private bool IsQuestionVisible(form_question question)
        {
            return FormSetService?.TryGetQuestionStatus(question, SubCardId) ?? false;
        }

        private bool IsQuestionVisible(form_question question, Guid? subCardId)
        {
            return FormSetService?.TryGetQuestionStatus(question, subCardId) ?? false;
        }

        /// <summary>
        /// "Effective" visibility comes from FormCardVisibilityHelper.IsEffectiveVisible, in
        /// contrast to IsCardSelfVisible, which uses IsSelfVisible.
        /// </summary>
        private bool IsCardVisible(form_card card)
        {
            return FormCardVisibilityHelper.IsEffectiveVisible(FormSetService, card.id, SubCardId);
        }

        private bool IsCardVisible(form_card card, Guid? subCardId)
        {
            return FormCardVisibilityHelper.IsEffectiveVisible(FormSetService, card.id, subCardId);
        }

        private bool IsCardSelfVisible(form_card card)
        {
            return IsCardSelfVisible(card, SubCardId);
        }

        private bool IsCardSelfVisible(form_card card, Guid? subCardId)
        {
            return FormCardVisibilityHelper.IsSelfVisible(FormSetService, card.id, subCardId);
        }

        private bool CanRenderCard(form_card card, bool ignoreCardVisibility)
        {
            return CanRenderCard(card, SubCardId, ignoreCardVisibility);
        }

        /// <summary>
        /// Picks self visibility for cards under an expanded hidden wrapper, and effective
        /// visibility for every other card.
        /// </summary>
        private bool CanRenderCard(form_card card, Guid? subCardId, bool ignoreCardVisibility)
        {
            return ignoreCardVisibility ? IsCardSelfVisible(card, subCardId) : IsCardVisible(card, subCardId);
        }

        /// <summary>
        /// This is the entry point used by BuildNodeList for "multiple" cards. The card name is
        /// left out of the summary because the row label already shows it.
        /// </summary>
        private string GetNestedMultipleSummary(form_card card, bool ignoreCardVisibility = false)
        {
            if (FormSetService == null || card == null || !CanRenderCard(card, ignoreCardVisibility))
            {
                return string.Empty;
            }

            return BuildCardAnswerSummary(card, SubCardId, includeCardName: false, ignoreCardVisibility);
        }

        /// <summary>
        /// Works recursively together with BuildCardContentSummary. For a multiple card it builds
        /// one segment per child instance, prefixed "第n条：" only when there is more than one
        /// instance. For example, items "A" and "B" give "第1条：A\n第2条：B". Empty items are skipped
        /// but keep their index, so an empty first item and "B" give "第2条：B".
        /// </summary>
        private string BuildCardAnswerSummary(form_card card, Guid? parentSubCardId, bool includeCardName, bool ignoreCardVisibility = false)
        {
            if (FormSetService == null || card == null || !CanRenderCard(card, parentSubCardId, ignoreCardVisibility))
            {
                return string.Empty;
            }

            if (string.Equals(card.type, "multiple", StringComparison.OrdinalIgnoreCase))
            {
                // Looks up the instance ids of this card under the given parent instance; nested
                // multiple cards therefore resolve beneath the current item.
                var childSubCardIds = FormSetService.GetSubCardIdList(card.id, parentSubCardId);
                if (childSubCardIds.Count == 0)
                {
                    return string.Empty;
                }

                var segments = new List<string>();
                for (int i = 0; i < childSubCardIds.Count; i++)
                {
                    var itemSummary = BuildCardContentSummary(card, childSubCardIds[i], ignoreCardVisibility);
                    if (!string.IsNullOrWhiteSpace(itemSummary))
                    {
                        segments.Add(childSubCardIds.Count == 1 ? itemSummary : $"第{i + 1}条：{itemSummary}");
                    }
                }

                return WrapCardName(card.name, string.Join("\n", segments), includeCardName);
            }

            // A non-multiple card reads its values under the parent's instance id.
            var summary = BuildCardContentSummary(card, parentSubCardId, ignoreCardVisibility);
            return WrapCardName(card.name, summary, includeCardName);
        }

        /// <summary>
        /// Walks the card's renderable nodes for one instance, with wrapper expansion and
        /// HiddenQuestionIds filtering applied. Visible answered questions become "name：value" and
        /// nested cards recurse with their names included, all joined with "，". For example,
        /// questions A=1 and B=2 plus card C holding D=3 give "A：1，B：2，C：D：3".
        /// </summary>
        private string BuildCardContentSummary(form_card card, Guid? subCardId, bool ignoreCardVisibility = false)
        {
            if (FormSetService == null || card == null)
            {
                return string.Empty;
            }

            var segments = new List<string>();
            foreach (var node in GetRenderableNodes(card, subCardId, ignoreCardVisibility))
            {
                if (node.Item1 is form_question question)
                {
                    if (!IsQuestionVisible(question, subCardId))
                    {
                        continue;
                    }

                    var answer = BuildQuestionAnswerSummary(question, subCardId);
                    if (!string.IsNullOrWhiteSpace(answer))
                    {
                        segments.Add(answer);
                    }
                    continue;
                }

                // Item2 is the ignoreCardVisibility flag carried in the node tuple.
                if (node.Item1 is form_card nestedCard && CanRenderCard(nestedCard, subCardId, node.Item2))
                {
                    var nestedSummary = BuildCardAnswerSummary(nestedCard, subCardId, includeCardName: true, node.Item2);
                    if (!string.IsNullOrWhiteSpace(nestedSummary))
                    {
                        segments.Add(nestedSummary);
                    }
                }
            }

            return string.Join("，", segments);
        }

        /// <summary>
        /// An unanswered question returns an empty string, so it is left out of summaries instead
        /// of appearing as "-".
        /// </summary>
        private string BuildQuestionAnswerSummary(form_question question, Guid? subCardId)
        {
            if (question == null)
            {
                return string.Empty;
            }

            var displayValue = GetSummaryDisplayValue(question, subCardId);
            if (string.IsNullOrWhiteSpace(displayValue))
            {
                return string.Empty;
            }

            return string.IsNullOrWhiteSpace(question.display_name)
                ? displayValue
                : $"{question.display_name}：{displayValue}";
        }

        /// <summary>
        /// Matches GetDisplayValue case for case, but returns an empty string wherever that method
        /// returns "-".
        /// </summary>
        private string GetSummaryDisplayValue(form_question question, Guid? subCardId)
        {
            var value = FormSetService?.GetQuestionValue(question, subCardId);
            if (value == null)
            {
                return string.Empty;
            }

            // If the value is not a DateTime, a DateTimeOffset or a parsable string, date
            // formatting returns empty and the value falls through to the switch and ToString
            // below.
            if (question.data_type == "日期")
            {
                var dateValue = FormatDateValue(value, question.date_format);
                if (!string.IsNullOrWhiteSpace(dateValue))
                {
                    return dateValue;
                }
            }

            switch (question.data_type)
            {
                // Choice values that are string sequences are joined with ", ". File values are
                // only counted, so three files give "共 3 个文件".
                case "选择" when value is IEnumerable<string> selectedValues:
                    return string.Join(", ", selectedValues);
                case "文件" when value is IEnumerable<string> files:
                    return $"共 {files.Count()} 个文件";
                case "数值" when value is decimal decimalValue:
                    return FormatNumber(decimalValue);
                // A numeric value that is not a decimal, or any other type, falls back to trimmed
                // ToString.
                case "数值":
                    return value.ToString()?.Trim() ?? string.Empty;
            }

            return value.ToString()?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Empty content suppresses the card name as well, so a card with no answers disappears
        /// from the parent summary.
        /// </summary>
        private string WrapCardName(string cardName, string content, bool includeCardName)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return string.Empty;
            }

            if (!includeCardName || string.IsNullOrWhiteSpace(cardName))
            {
                return content;
            }

            return $"{cardName}：{content}";
        }

        private string GetDisplayValue(form_question question)
        {
            return GetDisplayValue(question, SubCardId);
        }

        private string GetDisplayValue(form_question question, Guid? subCardId)
        {
            var value = FormSetService?.GetQuestionValue(question, subCardId);
            if (value == null)
            {
                return "-";
            }

            if (question.data_type == "日期")
            {
                var dateValue = FormatDateValue(value, question.date_format);
                if (!string.IsNullOrWhiteSpace(dateValue))
                {
                    return dateValue;
                }
            }

            switch (question.data_type)
            {
                case "选择" when value is IEnumerable<string> selectedValues:
                    return string.Join(", ", selectedValues);
                case "文件" when value is IEnumerable<string> files:
                    return $"共 {files.Count()} 个文件";
                case "数值" when value is decimal decimalValue:
                    return FormatNumber(decimalValue);
                case "数值":
                    return value.ToString()?.Trim() ?? "-";
            }

            return value.ToString()?.Trim() ?? "-";
        }

        /// <summary>
        /// Trailing zeros are trimmed only when the text contains '.', so 12.500 gives "12.5", 3.00
        /// gives "3" and 100 stays "100". decimal.ToString uses the current culture, so with a
        /// comma decimal separator no trimming happens.
        /// </summary>
        private string FormatNumber(decimal value)
        {
            var raw = value.ToString();
            if (raw.Contains('.'))
            {
                return raw.TrimEnd('0').TrimEnd('.');
            }

            return raw;
        }

        /// <summary>
        /// With no format given, yyyy-MM-dd is used. Strings are parsed with DateTime.TryParse
        /// under the current culture, and any other value type returns empty.
        /// </summary>
        private string FormatDateValue(object? value, string? dateFormat)
        {
            var format = string.IsNullOrWhiteSpace(dateFormat) ? "yyyy-MM-dd" : dateFormat;

            switch (value)
            {
                case DateTime dateTimeValue:
                    return dateTimeValue.ToString(format);
                case DateTimeOffset dateTimeOffsetValue:
                    return dateTimeOffsetValue.ToString(format);
                case string stringValue when DateTime.TryParse(stringValue, out var parsedDate):
                    return parsedDate.ToString(format);
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Top-level nodes come from Card and the dialog's SubCardId, with the ignore flag starting
        /// as false.
        /// </summary>
        private List<(object node, bool ignoreCardVisibility)> GetRenderableNodes()
        {
            return GetRenderableNodes(Card, SubCardId);
        }

        /// <summary>
        /// Each direct child starts with an empty ancestry set. The result is a flat, ordered list
        /// of nodes, each paired with the flag that decides how its visibility is checked.
        /// </summary>
        private List<(object node, bool ignoreCardVisibility)> GetRenderableNodes(form_card? targetCard, Guid? subCardId, bool ignoreCardVisibility = false)
        {
            var result = new List<(object node, bool ignoreCardVisibility)>();
            var directNodes = GetDirectNodesByCard(targetCard);
            foreach (var node in directNodes)
            {
                AppendRenderableNode(node, result, new HashSet<Guid>(), ignoreCardVisibility, subCardId);
            }

            return result;
        }

        /// <summary>
        /// A question is added unless its id is in HiddenQuestionIds. A card is added as itself,
        /// or, when it is an expandable wrapper, replaced by its children recursively. Nodes that
        /// are neither questions nor cards are dropped.
        /// </summary>
        private void AppendRenderableNode(object node, List<(object node, bool ignoreCardVisibility)> result, HashSet<Guid> ancestry, bool ignoreCardVisibility, Guid? subCardId)
        {
            if (node is form_question question)
            {
                if (HiddenQuestionIds.Contains(question.id))
                {
                    return;
                }

                result.Add((question, ignoreCardVisibility));
                return;
            }

            if (node is not form_card card)
            {
                return;
            }

            if (!ShouldExpandWrapperCard(card, ancestry, subCardId))
            {
                result.Add((card, ignoreCardVisibility));
                return;
            }

            // ShouldExpandWrapperCard returns true only for cards that are not self-visible, so
            // this flag is always true here. It then stays true for every descendant.
            var nextIgnoreCardVisibility = ignoreCardVisibility || !IsCardSelfVisible(card, subCardId);
            // Each branch gets a copy of the ancestry plus this card, so sibling branches do not
            // share entries. Finding a card already on the path stops further expansion, which
            // prevents endless recursion.
            var nextAncestry = new HashSet<Guid>(ancestry) { card.id };
            var directNodes = GetDirectNodesByCard(card);
            foreach (var childNode in directNodes)
            {
                AppendRenderableNode(childNode, result, nextAncestry, nextIgnoreCardVisibility, subCardId);
            }
        }

        /// <summary>
        /// Expands a card only when it is not multiple, not table, not self-visible and not already
        /// on the path, and it has at least one child, all of them cards. A hidden card holding two
        /// child cards is replaced by them. A hidden card holding any question stays as itself and
        /// is later skipped by CanRenderCard.
        /// </summary>
        private bool ShouldExpandWrapperCard(form_card card, HashSet<Guid> ancestry, Guid? subCardId)
        {
            if (card == null
                || ancestry.Contains(card.id)
                || string.Equals(card.type, "multiple", StringComparison.OrdinalIgnoreCase)
                || string.Equals(card.type, "table", StringComparison.OrdinalIgnoreCase)
                || IsCardSelfVisible(card, subCardId))
            {
                return false;
            }

            var directNodes = GetDirectNodesByCard(card);
            return directNodes.Count > 0 && directNodes.All(node => node is form_card);
        }

        /// <summary>
        /// In linked-form mode the children are the related form's ordered root cards. Otherwise
        /// they are the second item of each pair from GetSortedResultByCard, in the order returned.
        /// </summary>
        private List<object> GetDirectNodesByCard(form_card? targetCard)
        {
            if (targetCard == null || FormSetService == null)
            {
                return new List<object>();
            }

            if (ShouldUseRelatedFormTree(targetCard))
            {
                return GetOrderedRootCards(targetCard).Cast<object>().ToList();
            }

            return FormSetService.GetSortedResultByCard(targetCard)
                .Select(item => item.Item2)
                .ToList();
        }

        private bool ShouldUseRelatedFormTree(form_card targetCard)
        {
            if (targetCard == null)
            {
                return false;
            }

            if (MultipleSourceModeResolver.Resolve(targetCard, FormSetService?.FormSet?.form_question) != MultipleSourceMode.LinkedForm)
            {
                return false;
            }

            return targetCard.related_form_id.HasValue;
        }

        /// <summary>
        /// Selects root cards, those with no parent_id, from the form whose id equals
        /// related_form_id. It returns an empty list when that form is missing from
        /// FormSet.form_form.
        /// </summary>
        private List<form_card> GetOrderedRootCards(form_card targetCard)
        {
            if (!ShouldUseRelatedFormTree(targetCard) || FormSetService?.FormSet == null)
            {
                return new List<form_card>();
            }

            var relatedForm = FormSetService.FormSet.form_form.FirstOrDefault(form => form.id == targetCard.related_form_id!.Value);
            if (relatedForm == null)
            {
                return new List<form_card>();
            }

            return SortLinkedCards(relatedForm.form_card.Where(card => !card.parent_id.HasValue));
        }

        /// <summary>
        /// Orders cards by following their next_uid links, so each card appears exactly once even
        /// when chains are broken or cyclic. For example, with B (pre_uid A), A (no pre_uid, next
        /// B) and C (no pre_uid, no next) in that order, the first chain starts at A and gives A,
        /// B, then C, for a result of [A, B, C].
        /// </summary>
        private List<form_card> SortLinkedCards(IEnumerable<form_card> cards)
        {
            var sourceCards = cards.ToList();
            if (sourceCards.Count == 0)
            {
                return new List<form_card>();
            }

            // ToDictionary throws if two cards share an id.
            var cardLookup = sourceCards.ToDictionary(card => card.id);
            var visited = new HashSet<Guid>();
            var result = new List<form_card>();

            while (visited.Count < sourceCards.Count)
            {
                // When every unvisited card has a pre_uid, as happens in a cycle, the chain starts
                // at the first unvisited card in source order. The outer loop condition guarantees
                // such a card exists, so First cannot throw here.
                var current = sourceCards.FirstOrDefault(card => !visited.Contains(card.id) && card.pre_uid == null)
                    ?? sourceCards.First(card => !visited.Contains(card.id));

                while (current != null)
                {
                    if (!visited.Add(current.id))
                    {
                        break;
                    }

                    result.Add(current);

                    form_card? next = null;
                    // A next_uid that points outside the set, or at a card already placed, ends
                    // the current chain.
                    if (current.next_uid.HasValue && cardLookup.TryGetValue(current.next_uid.Value, out var nextCard))
                    {
                        next = visited.Contains(nextCard.id) ? null : nextCard;
                    }

                    current = next;
                }
            }

            return result;
        }

        /// <summary>
        /// Uses the same per-node tests as BuildNodeList's loop, so the placeholder appears exactly
        /// when that loop would render nothing.
        /// </summary>
        private bool HasVisibleRenderableContent(List<(object node, bool ignoreCardVisibility)> renderableNodes)
        {
            foreach (var node in renderableNodes)
            {
                if (node.node is form_card childCard && CanRenderCard(childCard, node.ignoreCardVisibility))
                {
                    return true;
                }

                if (node.node is form_question question && IsQuestionVisible(question))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Removes the handler added in OnPageInitializedAsync after the base disposal has run.
        /// </summary>
        protected override async Task OnPageDisposedAsync()
        {
            await base.OnPageDisposedAsync();

            if (FormSetService != null)
            {
                FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
            }
        }
    }
}
