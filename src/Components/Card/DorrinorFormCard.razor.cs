/*
 * Renders one form card as a collapsible outlined panel: the header shows the card name and an
 * optional tip, and the body lists the card's child cards and questions in linked-list order.
 * Visibility comes from the cascaded form set service. The component subscribes to the service's
 * value-changed event at page initialization and unsubscribes at page disposal, so those two hooks
 * must stay paired. The tip is parsed once from the card's JSON parameter at initialization, and
 * ShouldRender decides whether each later change causes a redraw.
 */
using Dorrinor.Core.DataCore;
using Dorrinor.Core.DataCore.Models;
using Dorrinor.Core.FormSetDC;
using Dorrinor.FormSetLib.Base;

using Dorrinor.Models;
using Dorrinor.Models.Extensions;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

using Dorrinor.Core.DataCore.Enums;
using Dorrinor.FormSetLib.Models;
using MudBlazor;
using System.Linq;
using static Dorrinor.FormSetLib.Converters.ModelConverters;
using Dorrinor.FormSetLib.Constants;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.HtmlEditor;

namespace Dorrinor.FormSetLib.Components.Card;

public partial class DorrinorFormCard : FormSetLib.Base.Base, IAsyncDisposable
{
    [Inject] ILogger<DorrinorFormCard> _logger { get; set; }

    #region 性能优化：跟踪已渲染的卡片

    /// <summary>
    /// Snapshot taken by ShouldRender on its last check that returned true; it begins as Guid.Empty
    /// and false.
    /// </summary>
    private Guid _previousCardId;
    private bool _previousVisibility;
    private bool _previousIsCollapsible ;

    #endregion

    [CascadingParameter(Name = "FormSetService"), EditorRequired]
    public IFormsetService FormSetService { get; set; }
    [Parameter, EditorRequired] public form_card Card { get; set; }
    [Parameter] public AdaptiveDeviceType AdaptiveDeviceType { get; set; }
    [Parameter] public EventCallback OnParentRefresh { get; set; }

    [Parameter] public bool IsLastChild { get; set; }

    [Parameter] public int HierarchyLevel { get; set; }

    /// <summary>
    /// True shows the body with display:block, 10px bottom padding and an up chevron. False hides
    /// it with display:none, so child components stay in the render tree while collapsed.
    /// </summary>
    private bool _isCollapsible = true;
    private string _tipData = string.Empty;

    /// <summary>
    /// False when the service is missing or reports the card hidden; the render tree then emits
    /// nothing for this card or its children.
    /// </summary>
    private bool is_visible
    {
        get { return FormSetService?.TryGetCardStatus(Card.id) ?? false; }
    }

    protected override async Task OnPageInitializedAsync()
    {
        await base.OnPageInitializedAsync();

        // 订阅表单值变更事件
        if (FormSetService != null)
        {
            FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
        }

        // 解析 tip 参数
        ParseTipParameter();
    }

    /// <summary>
    /// InvokeAsync moves StateHasChanged onto the renderer's context, and ShouldRender then decides
    /// whether anything is redrawn.
    /// </summary>
    private void HandleFormValueChanged()
    {
        // 当表单值变更时，通知 Blazor 重新渲染
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Redraws only when card id, visibility or collapse flag differ from the snapshot. For
    /// example, a value change that hides the card flips visible from true to false, so the card
    /// redraws; a second change that leaves it hidden returns false. Other state, such as
    /// Card.name, is not compared.
    /// </summary>
    protected override bool ShouldRender()
    {
        var cardId = Card.id;
        var visible = is_visible;
        var collapsible = _isCollapsible;

        if (cardId != _previousCardId || visible != _previousVisibility || collapsible != _previousIsCollapsible)
        {
            _previousCardId = cardId;
            _previousVisibility = visible;
            _previousIsCollapsible = collapsible;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Treats Card.parameter as JSON, matched case-insensitively and tolerating comments and
    /// trailing commas. For example, {"tip":"Note"} gives "Note", and JSON without a tip property
    /// gives the default empty string. Any exception leaves _tipData empty.
    /// </summary>
    private void ParseTipParameter()
    {
        try
        {
            // 检查 parameter 是否为空
            if (string.IsNullOrEmpty(Card.parameter))
            {
                _logger.LogInformation($"卡片[{Card.id}]-[{Card.name}]参数为空，无法解析tip信息");
                _tipData = string.Empty;
                return;
            }
            _logger.LogWarning($"解析卡片[{Card.id}]-[{Card.name}]tip参数: {Card.parameter}");
            var options = new System.Text.Json.JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                AllowTrailingCommas = true,
                ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };

            // 尝试自动反序列化（如果 JSON 结构匹配）
            var parameter = System.Text.Json.JsonSerializer.Deserialize<TipParameter>(Card.parameter, options);
            if (parameter != null)
            {
                _logger.LogInformation("解析成功 - Tip: {Tip}", parameter.Tip);
                _tipData = parameter.Tip ?? string.Empty;
                return;
            }
            _tipData = ExtractTipFromJson(Card.parameter);
            _logger.LogInformation("手动提取 Tip: {Tip}", _tipData);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "解析tip参数失败: {Parameter}", Card.parameter);
            _tipData = string.Empty;
        }
    }

    /// <summary>
    /// Reads the exact lowercase "tip" property through JsonDocument; a missing property or any
    /// parse or type error returns an empty string.
    /// </summary>
    private string ExtractTipFromJson(string jsonString)
    {
        try
        {
            _logger.LogInformation("尝试手动提取 Tip，JSON: {Json}", jsonString);

            using var doc = System.Text.Json.JsonDocument.Parse(jsonString);

            if (doc.RootElement.TryGetProperty("tip", out var tipElement))
            {
                var tipValue = tipElement.GetString();
                _logger.LogInformation("成功提取 Tip: {Tip}", tipValue);
                return tipValue ?? string.Empty;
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
    /// Decides the header layout: a match places the tip in a tooltip behind an info icon,
    /// otherwise the tip HTML is rendered inline.
    /// </summary>
    private bool ContainsImage(string text)
    {
        if (string.IsNullOrEmpty(text))
            return false;

        return text.Contains("<img", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("<picture", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("<image", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("data:image", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both kinds share one pre_uid/next_uid chain, so they are merged before sorting; the render
    /// tree uses each resulting index for IsLastChild and keys each child by id.
    /// </summary>
    private IEnumerable<object> GetOrderedItems()
    {
        // 获取子卡片和问题
        var childCards = Card.Inverseparent.Cast<object>();
        var questions = Card.form_question.Cast<object>();
        var allItems = childCards.Concat(questions);

        return SortLinkedNodes(allItems);
    }

    /// <summary>
    /// Walks the chain from its head. For example, A(pre null, next B), B(next C), C(next null)
    /// yields A, B, C. Nodes not reachable from the head are left out, the walk stops at a next_uid
    /// that is absent from the set, and a repeated id makes ToDictionary throw.
    /// </summary>
    private List<object> SortLinkedNodes(IEnumerable<object> nodes)
    {
        // 创建唯一ID到节点的映射
        var nodeDict = nodes.ToDictionary(
            n => n is form_card c ? c.id : (n is form_question q ? q.id : Guid.Empty),
            n => n
        );

        var sortedList = new List<object>();
        var currentNode = FindFirstNode(nodeDict.Values);

        while (currentNode != null)
        {
            sortedList.Add(currentNode);
            currentNode = GetNextNode(currentNode, nodeDict);
        }

        return sortedList;
    }

    /// <summary>
    /// The head is the first node, in enumeration order, whose pre_uid is null; if there is none,
    /// the result is null and the list is empty.
    /// </summary>
    private object FindFirstNode(IEnumerable<object> nodes)
    {
        return nodes.FirstOrDefault(n =>
            (n is form_card card && (card!.pre_uid == null)) ||
            (n is form_question question && (question!.pre_uid == null)));
    }

    private object GetNextNode(object current, Dictionary<Guid, object> nodeDict)
    {
        var nextId = current is form_card card ? card.next_uid :
                     current is form_question question ? question.next_uid : null;

        return nextId.HasValue && nodeDict.TryGetValue(nextId.Value, out var nextNode) ? nextNode : null;
    }

    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Flipping the flag changes a value ShouldRender compares, so this StateHasChanged call is
    /// allowed to redraw.
    /// </summary>
    private void ToggleCollapse()
    {
        _isCollapsible = !_isCollapsible;
        StateHasChanged();
    }

    /// <summary>
    /// Removes the handler added at initialization so the service stops calling into this disposed
    /// card.
    /// </summary>
    protected override async Task OnPageDisposedAsync()
    {
        await base.OnPageDisposedAsync();

        // 取消订阅表单值变更事件
        if (FormSetService != null)
        {
            FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
        }
    }

    private class TipParameter
    {
        public string Tip { get; set; } = string.Empty;
    }
}
