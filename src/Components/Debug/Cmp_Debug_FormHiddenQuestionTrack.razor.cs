using Dorrinor.Core.FormSetDC;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Dorrinor.FormSetLib.Components.Debug
{
    /// <summary>
    /// 调试面板（仅管理员可见）：列出当前表单中处于隐藏状态的题目
    /// （IFormsetService.TryGetQuestionStatus 为 false），多记录卡片内的题目按每条记录分别判断。
    /// </summary>
    public class Cmp_Debug_FormHiddenQuestionTrack : Base.Base
    {
        private const string ExpandIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M7.41 8.59 12 13.17l4.59-4.58L18 10l-6 6-6-6 1.41-1.41z\"/>";
        private const string CollapseIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M7.41 15.41 12 10.83l4.59 4.58L18 14l-6-6-6 6z\"/>";
        private const string RefreshIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";
        private const string TagStyle = "color: white; padding: 2px 6px; border-radius: 12px; font-size: 10px; font-weight: 500;";

        /// <summary>表单集服务（由 DorrinorFormSetPC / Phone 级联）</summary>
        [CascadingParameter(Name = "FormSetService")]
        public IFormsetService? FormSetService { get; set; }

        /// <summary>要检查的表单</summary>
        [Parameter, EditorRequired]
        public form_form Form { get; set; } = null!;

        /// <summary>点击「刷新」时通知父组件重新渲染</summary>
        [Parameter]
        public EventCallback OnRefreshClicked { get; set; }

        /// <summary>
        /// One entry per hidden question per record; SubCardId is null outside multiple cards, and
        /// CardHidden marks a hidden containing card for that record.
        /// </summary>
        private sealed record HiddenQuestionItem(form_question Question, form_card Card, Guid? SubCardId, bool CardHidden);

        private List<HiddenQuestionItem> _hiddenQuestions = new();
        private bool _showDetail;

        /// <summary>
        /// Recomputed on every parameter set, so the list follows each parent re-render; toggling
        /// the detail panel does not recompute.
        /// </summary>
        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            Recalculate();
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // Nothing is rendered unless the base class enables debug info.
            if (!ShowDebugInfo || Form == null) return;

            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "style", "margin: 4px 8px; font-size: 12px;");

            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "style", "display: flex; align-items: center;");

            __builder.OpenComponent<MudChip<string>>(4);
            __builder.AddComponentParameter(5, "Size", Size.Small);
            // Warning color as soon as any question is hidden.
            __builder.AddComponentParameter(6, "Color", _hiddenQuestions.Count > 0 ? Color.Warning : Color.Success);
            __builder.AddComponentParameter(7, "Variant", Variant.Text);
            __builder.AddComponentParameter(8, "Style", "height: 20px;");
            __builder.AddAttribute(9, "ChildContent", (RenderFragment)(chip =>
            {
                chip.AddContent(10, "隐藏题目: ");
                chip.AddContent(11, _hiddenQuestions.Count);
            }));
            __builder.CloseComponent();

            __builder.OpenComponent<MudIconButton>(12);
            __builder.AddComponentParameter(13, "Icon", _showDetail ? CollapseIcon : ExpandIcon);
            __builder.AddComponentParameter(14, "Size", Size.Small);
            __builder.AddComponentParameter(15, "Color", Color.Primary);
            __builder.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showDetail = !_showDetail));
            __builder.AddComponentParameter(17, "Style", "margin-left: 4px;");
            __builder.CloseComponent();

            __builder.OpenComponent<MudButton>(18);
            __builder.AddComponentParameter(19, "Size", Size.Small);
            __builder.AddComponentParameter(20, "Variant", Variant.Text);
            __builder.AddComponentParameter(21, "Color", Color.Secondary);
            __builder.AddComponentParameter(22, "StartIcon", RefreshIcon);
            __builder.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleRefreshClicked));
            __builder.AddComponentParameter(24, "Style", "margin-left: 4px;");
            __builder.AddAttribute(25, "ChildContent", (RenderFragment)(content => content.AddContent(26, "刷新")));
            __builder.CloseComponent();

            __builder.CloseElement();

            if (_showDetail)
            {
                __builder.OpenElement(27, "div");
                __builder.AddAttribute(28, "style", "margin-top: 8px; padding: 8px; background-color: #f5f5f5; border-radius: 4px;");

                // The empty-list message is skipped when the service is missing; the loop below
                // adds nothing then because the list is empty.
                if (FormSetService == null)
                {
                    __builder.AddMarkupContent(29, "<div style=\"color:#999;\">未获取到表单集服务</div>");
                }
                else if (_hiddenQuestions.Count == 0)
                {
                    __builder.AddMarkupContent(30, "<div style=\"color:#999;\">当前表单没有隐藏的题目</div>");
                }

                foreach (var item in _hiddenQuestions)
                {
                    __builder.OpenElement(31, "div");
                    __builder.AddAttribute(32, "style", "display: flex; flex-wrap: wrap; gap: 4px; align-items: center; margin-bottom: 4px; padding: 6px; background-color: white; border-radius: 4px; border-left: 3px solid #e65100;");

                    __builder.OpenElement(33, "span");
                    __builder.AddAttribute(34, "style", "background-color: #1976d2; " + TagStyle);
                    __builder.AddContent(35, "卡片: ");
                    __builder.AddContent(36, item.Card.name);
                    __builder.CloseElement();

                    __builder.OpenElement(37, "span");
                    __builder.AddAttribute(38, "style", "background-color: #ff5722; " + TagStyle);
                    __builder.AddContent(39, item.Question.display_name);
                    __builder.CloseElement();

                    __builder.OpenElement(40, "span");
                    __builder.AddAttribute(41, "style", "background-color: #9c27b0; font-family: monospace; cursor: pointer; " + TagStyle);
                    __builder.AddAttribute(42, "title", "点击复制UUID: " + item.Question.id);
                    __builder.AddAttribute(43, "onclick", "navigator.clipboard.writeText('" + item.Question.id + "')");
                    __builder.AddContent(44, "QID: ");
                    __builder.AddContent(45, item.Question.id);
                    __builder.CloseElement();

                    if (item.SubCardId.HasValue)
                    {
                        __builder.OpenElement(46, "span");
                        __builder.AddAttribute(47, "style", "background-color: #388e3c; font-family: monospace; " + TagStyle);
                        __builder.AddContent(48, "记录: ");
                        __builder.AddContent(49, item.SubCardId.Value);
                        __builder.CloseElement();
                    }

                    if (item.CardHidden)
                    {
                        __builder.AddMarkupContent(50, $"<span style=\"background-color: #757575; {TagStyle}\">所在卡片隐藏</span>");
                    }

                    __builder.CloseElement();
                }

                __builder.CloseElement();
            }

            __builder.CloseElement();
        }

        /// <summary>
        /// 重新统计隐藏题目
        /// </summary>
        private void Recalculate()
        {
            _hiddenQuestions = new List<HiddenQuestionItem>();
            // With no service, no cards or debug info off, the list stays empty and the chip shows
            // 0.
            if (FormSetService == null || Form?.form_card == null || !ShowDebugInfo) return;

            // Cards are deduplicated by id, keeping the first, so ToDictionary cannot throw on a
            // repeated id and each card is checked once.
            var cardById = Form.form_card
                .GroupBy(card => card.id)
                .ToDictionary(group => group.Key, group => group.First());

            foreach (var card in cardById.Values)
            {
                if (card.form_question == null || card.form_question.Count == 0) continue;

                var multipleCard = FindMultipleCard(card, cardById);
                // Outside a multiple card the questions are checked once with a null record id;
                // inside one they are checked per record, and a card with no records yields no
                // entries.
                IEnumerable<Guid?> subCardIds = multipleCard == null
                    ? new Guid?[] { null }
                    : FormSetService.GetSubCardIdList(multipleCard.id).Select(id => (Guid?)id).ToList();

                foreach (var subCardId in subCardIds)
                {
                    // Card status is only shown as a tag; a question in a hidden card is listed
                    // only when its own status is also false.
                    var cardHidden = !FormSetService.TryGetCardStatus(card.id, subCardId);
                    foreach (var question in card.form_question)
                    {
                        if (!FormSetService.TryGetQuestionStatus(question, subCardId))
                        {
                            _hiddenQuestions.Add(new HiddenQuestionItem(question, card, subCardId, cardHidden));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 自身或最近的祖先中类型为 multiple 的卡片（多记录卡片内的题目需按记录判断）
        /// </summary>
        private static form_card? FindMultipleCard(form_card card, Dictionary<Guid, form_card> cardById)
        {
            var current = card;
            var visited = new HashSet<Guid>();
            // visited stops the walk on a parent_id cycle; a parent missing from this form also
            // ends it, returning null.
            while (current != null && visited.Add(current.id))
            {
                // The card itself is tested first, so a multiple card counts as its own container.
                if (current.type == "multiple") return current;
                current = current.parent_id.HasValue && cardById.TryGetValue(current.parent_id.Value, out var parent) ? parent : null;
            }
            return null;
        }

        private async Task HandleRefreshClicked()
        {
            // Recompute first so this panel is current even if the parent does not re-render; a
            // parent re-render runs OnParametersSet and recomputes again.
            Recalculate();
            await OnRefreshClicked.InvokeAsync();
        }
    }
}
