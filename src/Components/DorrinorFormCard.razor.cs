/*
 * Renders one form card from a cascaded form-set service. Visibility comes from that service, an
 * optional tip comes from the card's JSON parameter, and child cards and questions are ordered by
 * following their pre/next links. The handler is subscribed to the service's value-changed event
 * at page init and removed at page dispose. Each event asks for a render, but ShouldRender lets it
 * through only when the card id, visibility or collapse flag differs from the last rendered
 * snapshot.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using Dorrinor.Core.FormSetDC;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.HtmlEditor;
using Dorrinor.Models;

using BootstrapBlazor.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

using MudBlazor;

namespace Dorrinor.FormSetLib.Components;

public partial class DorrinorFormCard : Base, IAsyncDisposable
{
    /// <summary>
    /// Starts true and is flipped only by ToggleCollapse; it is one of the three values
    /// ShouldRender compares.
    /// </summary>
    private bool _isCollapsible = true;

    private string _tipData = string.Empty;

    /// <summary>
    /// Snapshot of the last rendered state. It starts at defaults, and because _isCollapsible
    /// begins true, the first ShouldRender call always sees a difference.
    /// </summary>
    private Guid _previousCardId;
    
    private bool _previousVisibility;

    private bool _previousIsCollapsible;

    #region 参数化属性

    [CascadingParameter(Name = "FormSetService"), EditorRequired]
    public IFormsetService FormSetService { get; set; } = default!;

    [Parameter, EditorRequired]
    public form_card Card { get; set; } = default!;

    [Parameter]
    public AdaptiveDeviceType AdaptiveDeviceType { get; set; }

    [Parameter]
    public EventCallback OnParentRefresh { get; set; }

    [Parameter]
    public bool IsLastChild { get; set; } = false;

    [Parameter]
    public int HierarchyLevel { get; set; } = 0;

    #endregion

    /// <summary>
    /// Queried on every evaluation; yields false when no service is cascaded.
    /// </summary>
    private bool is_visible => FormSetService?.TryGetCardStatus(Card.id) ?? false;

    protected override async Task OnPageInitializedAsync()
    {
        await base.OnPageInitializedAsync();

        if (FormSetService != null)
        {
            // Must be paired with the unsubscribe in OnPageDisposedAsync so the service does not
            // keep this component alive.
            FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
        }

        ParseTipParameter();
        
    }

    private void HandleFormValueChanged()
    {
        // InvokeAsync moves the render request onto the renderer's context. A value change that
        // leaves visibility unchanged still produces no render, because ShouldRender returns
        // false.
        InvokeAsync(StateHasChanged);
    }

    protected override bool ShouldRender()
    {
        // 检查关键状态是否发生变化
        var currentVisibility = is_visible;
        var currentCollapsible = _isCollapsible;
        var currentCardId = Card.id;
        
        // 只有当关键状态发生变化时才重新渲染
        if (currentCardId != _previousCardId ||
            currentVisibility != _previousVisibility ||
            currentCollapsible != _previousIsCollapsible)
        {
            // The snapshot is updated only when rendering is allowed, so the next call compares
            // against what was actually rendered.
            _previousCardId = currentCardId;
            _previousVisibility = currentVisibility;
            _previousIsCollapsible = currentCollapsible;
            return true;
        }
        
        return false;
    }

    private void ParseTipParameter()
    {
        try
        {
            // A missing or empty parameter leaves the tip empty without attempting any parsing.
            if (string.IsNullOrEmpty(Card.parameter))
            {
                _logger.LogInformation($"卡片[{Card.id}]-[{Card.name}]参数为空，无法解析tip信息");
                _tipData = string.Empty;
                return;
            }
            
            _logger.LogWarning($"解析卡片[{Card.id}]-[{Card.name}]tip参数: {Card.parameter}");
            
            // 使用更宽松的 JSON 解析选项
            var options = new System.Text.Json.JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                AllowTrailingCommas = true,
                ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };
            
            // Case-insensitive matching lets a "tip" key fill Tip. A JSON literal null
            // deserializes to null and takes the fallback below.
            var parameter = System.Text.Json.JsonSerializer.Deserialize<TipParameter>(Card.parameter, options);
            
            if (parameter != null)
            {
                _logger.LogInformation("解析成功 - Tip: {Tip}", parameter.Tip);
                _tipData = parameter.Tip ?? string.Empty;
            }
            else
            {
                // 如果反序列化结果为空，手动提取tip字段
                _tipData = ExtractTipFromJson(Card.parameter);
                _logger.LogInformation("手动提取 Tip: {Tip}", _tipData);
            }
        }
        catch (Exception ex)
        {
            // Malformed JSON or any other parse error ends with an empty tip, so the card still
            // renders.
            _logger.LogError(ex, "解析tip参数失败: {Parameter}", Card.parameter);
            _tipData = string.Empty;
        }
    }
    
    private string ExtractTipFromJson(string jsonString)
    {
        try
        {
            _logger.LogInformation("尝试手动提取 Tip，JSON: {Json}", jsonString);
            
            // 使用 System.Text.Json 的 JsonDocument 手动解析
            using var document = System.Text.Json.JsonDocument.Parse(jsonString);
            // This lookup is case-sensitive. If the root is not an object or the value is not a
            // string, an exception is thrown and caught below, giving an empty string.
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
    
    // 图片检测方法
    private bool ContainsImage(string text)
    {
        // This is a plain substring test, not HTML parsing; for example "<IMG src=x>" matches
        // case-insensitively, as would the same text inside an attribute.
        if (string.IsNullOrEmpty(text))
            return false;
            
        // 图片标签检测
        return text.Contains("<img", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("<picture", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("<image", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("data:image", StringComparison.OrdinalIgnoreCase);
    }

    private IEnumerable<object> GetOrderedItems()
    {
        // Concatenation order does not matter, because the final order comes only from the links.
        var allItems = Card.Inverseparent.Cast<object>()
                             .Concat(Card.form_question.Cast<object>());

        return SortLinkedNodes(allItems);
    }

    private List<object> SortLinkedNodes(IEnumerable<object> nodes)
    {
        // Keys are the node ids, so a duplicate id makes ToDictionary throw.
        var nodeDict = nodes.ToDictionary(n => (n as form_card)?.id ?? (n as form_question)?.id ?? Guid.Empty);
        var result = new List<object>();

        // 找头节点（pre_uid=null）
        var current = FindFirstNode(nodeDict.Values);
        
        // The walk stops when next_uid is null or points outside this card. For example, A(next
        // B), B(next C), C(next null) gives A, B, C, and any node not reachable from the head is
        // omitted.
        while (current != null)
        {
            result.Add(current);
            current = GetNextNode(current, nodeDict);
        }

        return result;
    }

    private object FindFirstNode(IEnumerable<object> nodes)
    {
        // Takes the first node with no pre_uid in enumeration order; when there is none, the
        // result is null and the ordered list is empty.
        var firstNode = nodes.FirstOrDefault(n =>
            (n is form_card card && card.pre_uid == null) ||
            (n is form_question question && question.pre_uid == null)
        );
        
        return firstNode;
    }

    private object GetNextNode(object current, Dictionary<Guid, object> nodeDict)
    {
        var nextId = current switch
        {
            form_card card => card.next_uid,
            form_question question => question.next_uid,
            _ => null
        };

        // A null or unknown next id returns null, which ends the walk.
        return nextId.HasValue && nodeDict.TryGetValue(nextId.Value, out var next) 
            ? next 
            : null;
    }


    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        return Task.CompletedTask;
    }

    private void ToggleCollapse()
    {
        // Flipping the flag is what lets the following StateHasChanged pass ShouldRender.
        _isCollapsible = !_isCollapsible;
        StateHasChanged(); // 强制立即重新渲染
    }

    protected override async Task OnPageDisposedAsync()
    {
        await base.OnPageDisposedAsync();
        
        // 清理事件订阅，防止内存泄漏
        if (FormSetService != null)
        {
            FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
        }
    }

    /// <summary>
    /// Deserialization target for the card parameter; only Tip is read.
    /// </summary>
    private class TipParameter
    {
        public string Tip { get; set; } = string.Empty;
    }
}
