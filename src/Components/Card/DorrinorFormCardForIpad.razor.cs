/*
 * Renders one form card as a clickable header followed by its child cards and questions, and shows
 * the card only while the cascaded service reports its status as true. The tip is read once during
 * initialization from the card's JSON parameter. Children are put in order by following their
 * pre_uid/next_uid links. Child cards are passed to a multi, table or this same component
 * according to their type, so the rendering recurses. The component subscribes to the service's
 * question-change event at initialization and unsubscribes at disposal, and ShouldRender
 * re-renders only when the card id, visibility or collapse state changes.
 */
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Base;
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
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Dorrinor.FormSetLib.Components.Card
{
    /// <summary>
    /// 卡片模板组件
    /// </summary>
    public class DorrinorFormCardForIpad : FormSetLib.Base.Base, IAsyncDisposable
    {
        /// <summary>
        /// Supplied by a named cascading value. When no value is supplied, is_visible is false, so
        /// only the style block renders, and the value-change subscription is skipped.
        /// </summary>
        [CascadingParameter(Name = "FormSetService")]
        [EditorRequired]
        public IFormsetService FormSetService { get; set; }
        #region 参数

        /// <summary>
        /// 卡片数据实体
        /// </summary>
        [Parameter]
        [EditorRequired]
        public form_card Card { get; set; }

        /// <summary>
        /// 适配设备类型
        /// </summary>
        [Parameter]
        public AdaptiveDeviceType AdaptiveDeviceType { get; set; }

        /// <summary>
        /// 父级组件刷新回调
        /// </summary>
        [Parameter]
        public EventCallback OnParentRefresh { get; set; }

        /// <summary>
        /// 是否为父容器的最后一个子项
        /// </summary>
        [Parameter]
        public bool IsLastChild { get; set; }

        /// <summary>
        /// 当前层级深度（用于递归渲染）
        /// </summary>
        [Parameter]
        public int HierarchyLevel { get; set; }

        /// <summary>
        /// When true, the header is not rendered and the children stay visible whatever the
        /// collapse state is.
        /// </summary>
        [Parameter]
        public bool HiddenHeader { get; set; }

        #endregion

        /// <summary>
        /// Evaluated again on every access, with no caching. A missing service gives false. Card
        /// must be set, because its id is read here even when the service is absent.
        /// </summary>
        private bool is_visible
        {
            get
            {
                return FormSetService?.TryGetCardStatus(Card.id) ?? false;
            }
        }

        #region 渲染

        /// <summary>
        /// Added on every render, including when the card itself is hidden.
        /// </summary>
        private const string CardStyles =
            "<style>\n" +
            "    .card-container {\n" +
            "        margin-bottom: 13px!important;\n" +
            "    }\n\n" +
            "    .card-header {\n" +
            "        cursor: pointer;\n" +
            "        transition: background-color 0.2s ease;\n" +
            "    }\n\n" +
            "    .card-header:hover {\n" +
            "        background-color: #4a5d6a !important;\n" +
            "    }\n" +
            "</style>";

        /// <summary>
        /// Each call site in this class uses a fixed, distinct sequence literal so the diff can
        /// match frames between renders. That holds across the helper methods and across loop
        /// iterations.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (is_visible)
            {
                builder.OpenComponent<MudItem>(0);
                builder.AddComponentParameter(1, "xs", 12);
                builder.AddComponentParameter(2, "ChildContent", (RenderFragment)RenderCardContent);
                builder.CloseComponent();
            }
            // Sequence 69 sits above every number used inside the visible branch (the highest is
            // 68), so the numbers still rise when the branch is skipped.
            builder.AddMarkupContent(69, CardStyles);
        }

        /// <summary>
        /// 渲染卡片容器（头部 + 子项）
        /// </summary>
        private void RenderCardContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "card-container");
            // A null offset gives an empty style, and an offset of 20 gives "margin-left:20px;".
            builder.AddAttribute(5, "style", Card.offset.HasValue ? $"margin-left:{Card.offset}px;" : "");

            if (!HiddenHeader)
            {
                RenderHeader(builder);
            }

            builder.OpenElement(46, "div");
            // Children are always added to the tree, and only the CSS display changes. Collapsing
            // therefore keeps child component instances and their state alive. While
            // _isCollapsible is true the block is shown, and after one toggle it is hidden.
            builder.AddAttribute(47, "style", "display: " + (HiddenHeader || _isCollapsible ? "block" : "none") + ";");
            RenderChildren(builder);
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// 渲染卡片头部（标题、提示、折叠按钮）
        /// </summary>
        private void RenderHeader(RenderTreeBuilder builder)
        {
            builder.OpenElement(7, "div");
            // The whole header bar is the click target for toggling the collapse state.
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCollapse));
            builder.AddAttribute(9, "class", "card-header text-white");
            builder.AddAttribute(10, "style", "background:#526671; padding: 10px; border-radius: 4px; margin-bottom: 5px;");

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "style", "display: flex; align-items: center;width:100%;justify-content:space-between;");

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "style", "margin: 0; flex-grow: 1; line-height: 1.4;font-size:1.4rem");
            builder.OpenElement(18, "span");
            builder.AddContent(20, Card.name);
            builder.CloseElement();
            // An empty tip, whether from missing or unparsable parameters, leaves only the name in
            // the title area.
            if (!string.IsNullOrEmpty(_tipData))
            {
                RenderTip(builder);
            }
            builder.CloseElement();

            builder.OpenComponent<MudIconButton>(40);
            // ExpandLess is shown while the children are visible (_isCollapsible true), and
            // ExpandMore while they are hidden.
            builder.AddComponentParameter(41, "Icon", _isCollapsible ? Icons.Material.Filled.ExpandLess : Icons.Material.Filled.ExpandMore);
            builder.AddComponentParameter(42, "Size", Size.Medium);
            builder.AddComponentParameter(43, "Style", "padding: 2px; color: white;");
            builder.AddComponentParameter(44, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCollapse));
            builder.AddComponentParameter(45, "Color", Color.Inherit);
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// 渲染提示内容：含图片时以悬浮提示显示，否则直接显示
        /// </summary>
        private void RenderTip(RenderTreeBuilder builder)
        {
            // A tip containing image markup is placed in a tooltip behind an info icon. A
            // text-only tip is rendered inline under the card name.
            if (ContainsImage(_tipData))
            {
                builder.OpenComponent<MudTooltip>(21);
                builder.AddComponentParameter(22, "Placement", Placement.End);
                builder.AddComponentParameter(23, "Color", Color.Inherit);
                builder.AddComponentParameter(24, "Style", "background:white");
                builder.AddComponentParameter(25, "ChildContent", (RenderFragment)(iconBuilder =>
                {
                    iconBuilder.OpenComponent<MudIconButton>(26);
                    iconBuilder.AddComponentParameter(27, "Icon", Icons.Material.Filled.Info);
                    iconBuilder.AddComponentParameter(28, "Style", "padding: 2px; color: white;font-size:2rem;");
                    iconBuilder.AddComponentParameter(29, "Color", Color.Inherit);
                    iconBuilder.CloseComponent();
                }));
                builder.AddComponentParameter(30, "TooltipContent", (RenderFragment)(tooltipBuilder =>
                {
                    tooltipBuilder.OpenElement(31, "div");
                    tooltipBuilder.OpenComponent<MudHtmlViewer>(33);
                    tooltipBuilder.AddComponentParameter(34, "Html", _tipData);
                    tooltipBuilder.CloseComponent();
                    tooltipBuilder.CloseElement();
                }));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(35, "div");
                builder.OpenComponent<MudHtmlViewer>(37);
                builder.AddComponentParameter(38, "Html", _tipData);
                builder.CloseComponent();
                builder.CloseElement();
            }
        }

        /// <summary>
        /// 按排序结果渲染子卡片和问题
        /// </summary>
        private void RenderChildren(RenderTreeBuilder builder)
        {
            // Materialized so the count is known and the last item can be flagged.
            var items = GetOrderedItems().ToList();
            for (int i = 0; i < items.Count; i++)
            {
                var isLast = i == items.Count - 1;
                if (items[i] is form_card card)
                {
                    // The comparison is exact and case-sensitive. Any other value, including null,
                    // renders a nested DorrinorFormCardForIpad, which repeats this whole process
                    // one level down.
                    if (card.type == "multiple")
                    {
                        RenderChildCard<DorrinorFormCardMulti>(builder, 49, card, isLast);
                    }
                    else if (card.type == "table")
                    {
                        RenderChildCard<DorrinorFormCardTable>(builder, 54, card, isLast);
                    }
                    else
                    {
                        RenderChildCard<DorrinorFormCardForIpad>(builder, 59, card, isLast);
                    }
                }
                else if (items[i] is form_question question)
                {
                    builder.OpenComponent<DorrinorFormQuestionForIpad>(64);
                    builder.AddComponentParameter(65, "Question", question);
                    builder.AddComponentParameter(66, "IsLastChild", isLast);
                    // Children always receive level 0 rather than this component's level plus one.
                    builder.AddComponentParameter(67, "HierarchyLevel", 0);
                    builder.AddComponentParameter(68, "AdaptiveDeviceType", AdaptiveDeviceType);
                    // Keying by id lets Blazor keep each question's component instance when the
                    // linked order changes between renders.
                    builder.SetKey(question.id);
                    builder.CloseComponent();
                }
            }
        }

        /// <summary>
        /// Uses sequence through sequence + 4. The call sites (49, 54, 59) are therefore spaced by
        /// five, and 59 + 4 = 63 stays below the question's 64.
        /// </summary>
        private void RenderChildCard<TComponent>(RenderTreeBuilder builder, int sequence, form_card card, bool isLastChild)
            where TComponent : IComponent
        {
            builder.OpenComponent<TComponent>(sequence);
            builder.AddComponentParameter(sequence + 1, "Card", card);
            builder.AddComponentParameter(sequence + 2, "IsLastChild", isLastChild);
            builder.AddComponentParameter(sequence + 3, "HierarchyLevel", 0);
            builder.AddComponentParameter(sequence + 4, "AdaptiveDeviceType", AdaptiveDeviceType);
            builder.SetKey(card.id);
            builder.CloseComponent();
        }

        #endregion

        #region 页面生命周期
        /// <summary>
        /// The subscription comes before tip parsing, so value changes raised during the rest of
        /// initialization are still observed.
        /// </summary>
        protected override async Task OnPageInitializedAsync()
        {
            await base.OnPageInitializedAsync();
            if (FormSetService != null)
            {
                // 先订阅问题值变更事件
                FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
            }
            ParseTipParameter();
        }

        private void HandleFormValueChanged()
        {
            // InvokeAsync moves the call onto the renderer's context, because the service event
            // may be raised from another thread. The render still goes through ShouldRender, so a
            // value change produces output only if it also changes this card's visibility.
            InvokeAsync(StateHasChanged);
        }



        /// <summary>
        /// 卡片特定的渲染判断逻辑
        /// </summary>
        /// <returns>是否应该重新渲染组件</returns>
        protected override bool ShouldRender()
        {

            // 检查卡片相关参数的变化
            var currentCardId = Card.id;
            // Queries the service on each check, so a status change made elsewhere is detected
            // here.
            var currentVisibility = is_visible;
            var currentIsCollapsible = _isCollapsible;

            // 如果卡片、可见性或折叠状态发生变化，则需要重新渲染
            if (currentCardId != _previousCardId ||
                currentVisibility != _previousVisibility ||
                currentIsCollapsible != _previousIsCollapsible)
            {
                // Stores the snapshot so the next check compares against the last rendered state.
                // The fields start as an empty Guid, false and false, while _isCollapsible starts
                // true, so the first check always returns true.
                _previousCardId = currentCardId;
                _previousVisibility = currentVisibility;
                _previousIsCollapsible = currentIsCollapsible;
                return true;
            }

            // Changes to other parameters, such as HiddenHeader, IsLastChild, AdaptiveDeviceType
            // or the tip, do not cause a render on their own.
            return false;
        }

        private void ParseTipParameter()
        {
            try
            {
                // An empty tip makes the header skip tip rendering entirely.
                if (string.IsNullOrEmpty(Card.parameter))
                {
                    _logger.LogInformation($"卡片[{Card.id}]-[{Card.name}]参数为空，无法解析tip信息");
                    _tipData = string.Empty;
                    return;
                }

                _logger.LogWarning($"解析卡片[{Card.id}]-[{Card.name}]tip参数: {Card.parameter}");

                // 方法1: 使用强类型反序列化
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    AllowTrailingCommas = true,
                    ReadCommentHandling = JsonCommentHandling.Skip,
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                };

                // Matching is case-insensitive, so "tip" and "Tip" both fill the property.
                // Deserialize returns null only for the JSON literal null. Malformed text throws
                // instead and falls to the catch block.
                var config = JsonSerializer.Deserialize<TipParameter>(Card.parameter, options);

                if (config != null)
                {
                    _logger.LogInformation("解析成功 - Tip: {Tip}", config.Tip);
                    // A JSON null tip becomes an empty string, so callers only ever test for
                    // empty.
                    _tipData = config.Tip ?? string.Empty;
                }
                else
                {
                    // 方法2: 如果失败，尝试手动解析
                    _tipData = ExtractTipFromJson(Card.parameter);
                    // Reached only for a null deserialization result.
                    _logger.LogInformation("手动提取 Tip: {Tip}", _tipData);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "解析tip参数失败: {Parameter}", Card.parameter);
                // Any parse failure leaves an empty tip, so the card still renders without one.
                _tipData = string.Empty;
            }
        }

        // 备用方法：手动提取 tip 值
        private string ExtractTipFromJson(string jsonString)
        {
            try
            {
                _logger.LogInformation("尝试手动提取 Tip，JSON: {Json}", jsonString);

                using var document = JsonDocument.Parse(jsonString);
                // Unlike the options above, this lookup is case-sensitive and finds only lowercase
                // "tip". A root that is not an object throws here and is caught below.
                if (document.RootElement.TryGetProperty("tip", out var tipElement))
                {
                    // GetString throws if tip is not a string, for example a number, and that
                    // lands in the catch block.
                    var result = tipElement.GetString();
                    _logger.LogInformation("成功提取 Tip: {Tip}", result);
                    return result ?? string.Empty;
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
        /// A plain substring check, not HTML parsing. "&lt;IMG src=...&gt;" matches because the
        /// comparison ignores case, and so does any text that merely contains "&lt;image".
        /// </summary>
        private bool ContainsImage(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;

            return
                // 常见 HTML 图片标签
                text.Contains("<img", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("<picture", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("<image", StringComparison.OrdinalIgnoreCase) ||
                // 检查是否包含 base64 编码的图片
                text.Contains("data:image", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 统一获取排序后的子项（Cards + Questions）
        /// 得到有序的子项集合
        /// </summary>
        private IEnumerable<object> GetOrderedItems()
        {
            // 合并卡片和问题
            var allItems = Card.Inverseparent.Cast<object>()
                .Concat(Card.form_question.Cast<object>());

            // 使用通用算法进行排序
            var sortedItems = SortLinkedNodes(allItems);

            // The list is rebuilt on every render, so changes to the link fields show up the next
            // time this card renders.
            return sortedItems;
        }

        #region 通用排序算法（支持 Card 和 Question）

        /// <summary>
        /// 通用链表排序算法
        /// 根据 next_uid 指针关系进行排序，头节点为 pre_uid == null
        /// 返回排序后的节点列表
        /// </summary>
        /// <param name="nodes">要排序的节点列表（混合类型）</param>
        /// <returns>排序后的节点列表</returns>
        private List<object> SortLinkedNodes(IEnumerable<object> nodes)
        {
            // Keyed by id. An object of neither type gets Guid.Empty, and a duplicate key across
            // cards and questions makes ToDictionary throw.
            var nodeDict = nodes.ToDictionary(
                n => (n as form_card)?.id ?? (n as form_question)?.id ?? Guid.Empty,
                n => n
            );

            var sortedNodes = new List<object>();
            // Starts from a node whose pre_uid is null. With no such node the result is empty and
            // no children render.
            var current = FindFirstNode(nodeDict.Values);

            // Follows next_uid until it is null or points outside this card's children. Nodes that
            // cannot be reached from the head are left out. For example, with A(pre null, next B),
            // B(next C) and C absent, the result is [A, B].
            while (current != null)
            {
                sortedNodes.Add(current);
                current = GetNextNode(current, nodeDict);
            }

            return sortedNodes;
        }

        /// <summary>
        /// 获取下一个节点
        /// </summary>
        private object GetNextNode(object current, Dictionary<Guid, object> nodeDict)
        {
            var nextUid = current switch
            {
                form_card card => card.next_uid,
                form_question question => question.next_uid,
                _ => null
            };

            // A next_uid that names an id not among this card's children ends the walk, just as a
            // null one does.
            return nextUid.HasValue && nodeDict.TryGetValue(nextUid.Value, out var nextNode)
                ? nextNode
                : null;
        }

        /// <summary>
        /// 查找头节点
        /// </summary>
        private object FindFirstNode(IEnumerable<object> nodes)
        {
            // When several nodes lack a pre_uid, the first in concatenation order wins, and cards
            // come before questions in that order.
            return nodes.FirstOrDefault(n =>
                (n is form_card card && card.pre_uid == null) ||
                (n is form_question question && question.pre_uid == null));
        }

        #endregion
        /// <summary>
        /// 方法在组件完全加载到DOM树后被调用，适合执行需要DOM操作的代码
        /// </summary>
        /// <param name="firstRender"></param>
        /// <returns></returns>
        protected override Task OnAfterRenderAsync(bool firstRender)
        {
            // Performs no work after rendering.
            return Task.CompletedTask;
        }

        #endregion

        #region 事件处理
        /// <summary>
        /// 切换折叠状态
        /// </summary>
        private void ToggleCollapse()
        {
            // Flipping the field changes the value ShouldRender compares, so the StateHasChanged
            // that follows produces a render.
            _isCollapsible = !_isCollapsible;
            StateHasChanged(); // 强制刷新UI
        }

        /// <summary>
        /// Removal uses the same method group that was added, so the handler matches and this
        /// instance is no longer referenced by the service event.
        /// </summary>
        protected override async Task OnPageDisposedAsync()
        {
            await base.OnPageDisposedAsync();
            if (FormSetService != null)
            {
                // 取消问题值变更事件订阅
                FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
            }
        }

        #endregion
        /// <summary>
        /// True means the children are displayed. This initial value also makes the card start
        /// expanded.
        /// </summary>
        private bool _isCollapsible = true;
        private string _tipData = string.Empty;
        // 添加实例变量来跟踪状态
        private Guid _previousCardId;
        /// <summary>
        /// Together with the other snapshot fields, updated only inside ShouldRender when it
        /// returns true.
        /// </summary>
        private bool _previousVisibility;
        private bool _previousIsCollapsible;

        /// <summary>
        /// Used by tip parsing to record empty, parsed, fallback and failed cases.
        /// </summary>
        [Inject]
        private ILogger<DorrinorFormCardForIpad> _logger { get; set; }

        [Inject]
        private ILoggerFactory inj_loggerFactory { get; set; }

        [Inject]
        private IJSRuntime inj_jsRuntime { get; set; }

        [Inject]
        private ISnackbar inj_snackbar { get; set; }

        [Inject]
        private IDialogService inj_dialogService { get; set; }

        [Inject]
        private IStaticDataService inj_staticDataService { get; set; }

        [Inject]
        private IConfiguration inj_configuration { get; set; }

        [Inject]
        private IDbContextFactory<CubeDbContext> ContextFactory { get; set; }

        /// <summary>
        /// Target of the case-insensitive deserialization. Its default keeps Tip non-null when the
        /// JSON has no tip key.
        /// </summary>
        private class TipParameter
        {
            public string Tip { get; set; } = string.Empty;
        }
    }
}
