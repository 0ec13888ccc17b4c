/*
 * Renders one form card and keeps its redraws cheap. On page init it subscribes to the form
 * service's value-changed event and reads the card's parameter string into tip, inline-question
 * and separator settings. Each event bumps a render version, and ShouldRender lets a render
 * through only when the card id, visibility, collapse state, sub-card id or that version has
 * changed. Child items come from the service in sorted order. A card with exactly two question
 * children can use the inline layout. On dispose the same handler is unsubscribed.
 */
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Components.Question;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.HtmlEditor;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace Dorrinor.FormSetLib.Slot.FormEngine
{
    public partial class DorrinorFormCard : IAsyncDisposable
    {
        #region Params
        [CascadingParameter(Name = "FormSetService")]
        [EditorRequired]
        public IFormsetService FormSetService { get; set; }
        /// <summary>
        /// Forwarded to the visibility helpers and to question status lookups, so the same card can
        /// show different results for different sub-card ids.
        /// </summary>
        [CascadingParameter(Name = "SubCardId")]
        public Guid? SubCardId { get; set; }
        [CascadingParameter(Name = "CardHeaderActions")]
        public Func<IFormsetService, form_card, Guid?, RenderFragment>? CardHeaderActions { get; set; }
        [Parameter]
        [EditorRequired]
        public form_card Card { get; set; } = null!;
        [Parameter]
        public AdaptiveDeviceType AdaptiveDeviceType { get; set; }
        [Parameter]
        public EventCallback OnParentRefresh { get; set; }
        [Parameter]
        public bool IsLastChild { get; set; }
        [Parameter]
        public int HierarchyLevel { get; set; }
        /// <summary>
        /// 是否忽略 IsVisible 判断（由 DorrinorFormCardMulti 传入 true）
        /// </summary>
        [Parameter]
        public bool IgnoreCardVisibility { get; set; }
        private bool is_visible => FormCardVisibilityHelper.IsEffectiveVisible(FormSetService, Card.id, SubCardId);
        private bool self_visible => FormCardVisibilityHelper.IsSelfVisible(FormSetService, Card.id, SubCardId);

        /// <summary>
        /// 根据 IgnoreCardVisibility 决定是否渲染
        /// </summary>
        private bool ShouldDisplayCard => IgnoreCardVisibility ? self_visible : is_visible;

        /// <summary>
        /// Inline layout needs the parameter flag, no child cards and exactly two questions in the
        /// card's own collections.
        /// </summary>
        private bool IsInlineQuestionCard => _inlineQuestions
                                            && Card.Inverseparent.Count == 0
                                            && Card.form_question.Count == 2;
        /// <summary>
        /// True only in inline mode when at least one of the two questions is required and
        /// currently visible.
        /// </summary>
        private bool HasRequiredInlineQuestion => IsInlineQuestionCard
                                                    && Card.form_question.Any(question => question.is_required
                                                                                        && IsQuestionVisible(question));
        private string InlineQuestionGroupStyle
        {
            get
            {
                // Width comes from the first question, defaults to 100 when there is none or its
                // width is null, and is clamped to 1..100.
                var widthPercent = Math.Clamp(Card.form_question.FirstOrDefault()?.text_width ?? (short)100,
                                              (short)1,
                                              (short)100);
                // Squares the percentage and scales it back, so 100 stays 100, 50 becomes 25 and 1
                // becomes 0.01; the short product is computed as int, so at most 10000, before the
                // decimal cast.
                var effectiveWidth = (decimal)(widthPercent * widthPercent) / 100;
                // Invariant formatting keeps a dot as the decimal separator, and max() keeps the
                // inputs at least 300px wide, e.g. max(25%, 300px).
                return FormattableString.Invariant($"--dorrinor-inline-inputs-width:max({effectiveWidth:0.##}%, 300px);");
            }
        }
        #endregion
        #region Lifecycle

        /// <summary>
        /// Parsing the parameter here means the inline and tip settings are read once; later
        /// changes to Card.parameter are not picked up.
        /// </summary>
        protected override async Task OnPageInitializedAsync()
        {
            await base.OnPageInitializedAsync();
            if (FormSetService is not null)
            {
                FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
            }
            // 解析 Tip 参数
            ParseTipParameter();
        }
        private int _renderVersion = 0;

        /// <summary>
        /// The event may fire outside the renderer's context, hence InvokeAsync. Without the
        /// version bump, ShouldRender would see no changed value and skip the redraw.
        /// </summary>
        private void HandleFormValueChanged()
        {
            _renderVersion++;
            // 触发 rerender
            InvokeAsync(StateHasChanged);
        }
        /// <summary>
        /// Snapshot from the last allowed render; starts at defaults, so the first call renders
        /// unless every current value happens to match them.
        /// </summary>
        private Guid _previousCardId;
        private bool _previousVisibility;
        private bool _previousIsCollapsible;
        private Guid? _previousSubCardId;
        private int _previousRenderVersion;
        /// <summary>
        /// ToggleCollapse's StateHasChanged gets through because _isCollapsible is part of this
        /// comparison; changes to any other state are ignored unless they bump _renderVersion.
        /// </summary>
        protected override bool ShouldRender()
        {
            // 检查关键参数是否变化
            var currentCardId = Card.id;
            var currentVisibility = ShouldDisplayCard;
            var currentIsCollapsible = _isCollapsible;
            var currentSubCardId = SubCardId;
            var currentRenderVersion = _renderVersion;

            // 如果参数没变，跳过渲染
            if (currentCardId == _previousCardId &&
                currentVisibility == _previousVisibility &&
                currentIsCollapsible == _previousIsCollapsible &&
                currentSubCardId == _previousSubCardId &&
                currentRenderVersion == _previousRenderVersion)
            {
                return false; // 跳过渲染
            }

            // 更新缓存
            _previousCardId = currentCardId;
            // The cache is updated only on the render path, so skipped calls leave the snapshot
            // unchanged.
            _previousVisibility = currentVisibility;
            _previousIsCollapsible = currentIsCollapsible;
            _previousSubCardId = currentSubCardId;
            _previousRenderVersion = currentRenderVersion;

            return true; // 需要渲染
        }

        #endregion

        #region Tip Handling

        // 存储 Tip 内容
        private string _tipData = string.Empty;
        private bool _childMultiSummaryEnabled;
        private bool _inlineQuestions;
        private string _questionSeparator = "/";

        /// <summary>
        /// 解析 Tip 参数
        /// </summary>
        private void ParseTipParameter()
        {
            var options = DorrinorFormCardParameterHelper.Parse(Card.parameter);
            _tipData = options.Tip;
            _childMultiSummaryEnabled = options.ChildMultiSummaryEnabled;
            _inlineQuestions = options.InlineQuestions;
            _questionSeparator = options.QuestionSeparator;
        }

        /// <summary>
        /// 检查文本是否包含图片
        /// </summary>
        private bool ContainsImage(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;
            // A plain case-insensitive substring test, not HTML parsing: "<IMG src=x>" or an
            // inline data:image URI anywhere in the text counts.
            return text.Contains("<img", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("<picture", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("<image", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("data:image", StringComparison.OrdinalIgnoreCase);
        }

        #endregion
        /// <summary>
        /// 折叠/展开状态
        /// </summary>
        private bool _isCollapsible = true;
        /// <summary>
        /// 获取当前卡片下排序后的有效项目（卡片或问题）
        /// </summary>
        private IEnumerable<object> GetOrderedItems()
        {
            // The service returns tuples; only the second element is kept, which is either a
            // form_card or a form_question.
            return FormSetService.GetSortedResultByCard(Card) // 调用函数获取可枚举集合 IEnumerable
                                .Select(item => item.Item2); // 提取每元组的第二项
        }

        /// <summary>
        /// Checks direct children only, matching the type "multiple" case-insensitively.
        /// </summary>
        private static bool HasDirectMultipleChildren(IEnumerable<object> orderedItems)
        {
            return orderedItems.Any(item =>
                item is form_card childCard
                && string.Equals(childCard.type, "multiple", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Checks the sorted items again, so the layout is used only if the service also yields
        /// exactly two items and both are questions.
        /// </summary>
        private bool CanUseInlineQuestionLayout(IReadOnlyCollection<object> orderedItems)
        {
            return IsInlineQuestionCard
                   && orderedItems.Count == 2
                   && orderedItems.All(item => item is form_question);
        }

        private List<form_question>? GetInlineQuestions()
        {
            // Materialized once so that counting, type checks and casting all work on the same
            // items.
            var orderedItems = GetOrderedItems().ToList();
            // Null means the normal layout. Hidden questions are filtered out only after the
            // check, so the list can hold one or zero items.
            return CanUseInlineQuestionLayout(orderedItems)
                ? orderedItems.Cast<form_question>().Where(IsQuestionVisible).ToList()
                : null;
        }

        private bool IsQuestionVisible(form_question question)
        {
            // When the service is null, the question counts as visible.
            return FormSetService?.TryGetQuestionStatus(question, SubCardId) ?? true;
        }
        /// <summary>
        /// 切换折叠/展开状态
        /// </summary>
        private void ToggleCollapse()
        {
            _isCollapsible = !_isCollapsible;
            StateHasChanged();
        }

        protected override async Task OnPageDisposedAsync()
        {
            await base.OnPageDisposedAsync();
            if (FormSetService is not null)
            {
                // Mirrors the subscription so that the service's event no longer references this
                // component after disposal.
                FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
            }
        }
    }
}
