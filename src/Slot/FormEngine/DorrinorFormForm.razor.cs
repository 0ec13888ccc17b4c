/*
 * Blazor code-behind for one form: page init subscribes to the inline key-edit host's change event
 * and, when the cascaded form-set service exists, to its question-value-changed event, and page
 * dispose removes the same handlers. A host change passes the host's Visible flag to the parent
 * callback and then re-renders. A question value change only triggers a re-render. A helper orders
 * cards by their pre/next links.
 */
using Dorrinor.Core.FormSetDC;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace Dorrinor.FormSetLib.Slot.FormEngine;

public partial class DorrinorFormForm : Base.Base
{
    /// <summary> 是否初始化过&重新连接后 </summary>
    private bool _isInitialized;

    [Inject] private ILogger<DorrinorFormForm> _logger { get; set; }
    [Inject] private ILoggerFactory inj_loggerFactory { get; set; }
    [Inject] private IJSRuntime inj_jsRuntime { get; set; }
    [Inject] private ISnackbar inj_snackbar { get; set; }
    [Inject] private IDialogService inj_dialogService { get; set; }
    [Inject] private Core.Services.IStaticDataService inj_staticDataService { get; set; }
    [Inject] private IConfiguration inj_configuration { get; set; }
    [Inject] private IDbContextFactory<CubeDbContext> ContextFactory { get; set; }

    [CascadingParameter(Name = "FormSetService")]
    [EditorRequired]
    public IFormsetService FormSetService { get; set; }

    [Parameter] public AdaptiveDeviceType AdaptiveDeviceType { get; set; }

    [Parameter, EditorRequired] public form_form Form { get; set; }

    /// <summary> 层1 key 内联编辑是否可见变化时通知父组件（如隐藏「我的填报」） </summary>
    [Parameter] public EventCallback<bool> OnKeyInlineEditVisibleChanged { get; set; }

    /// <summary>
    /// One host per component instance; its OnChanged handler is added at init and removed at
    /// dispose, so the same method group must be used both times.
    /// </summary>
    private readonly KeyInlineEditHost _keyInlineEditHost = new();

    protected override async Task OnPageInitializedAsync()
    {
        await base.OnPageInitializedAsync();
        _logger.LogWarning($"{Form.name} - {Form.id} 初始化");

        _keyInlineEditHost.OnChanged += HandleInlineHostChanged;

        // The cascading service may be absent, so the same null check guards the matching
        // unsubscribe at dispose.
        if (FormSetService is not null)
        {
            FormSetService.OnQuestionValueChangedInForm += HandleQuestionValueChanged;
        }

        _isInitialized = true;
    }


    private async Task RefreshQuestionCountsAsync()
    {
        // Only requests a re-render through the dispatcher; no counts are computed here.
        await InvokeAsync(StateHasChanged);
    }


    private void HandleInlineHostChanged()
    {
        // The parent callback and the re-render run on the component's dispatcher; the returned
        // task is not awaited, so this handler returns before the parent is notified.
        InvokeAsync(async () =>
        {
            await OnKeyInlineEditVisibleChanged.InvokeAsync(_keyInlineEditHost.Visible);
            StateHasChanged();
        });
    }

    /// <summary>
    /// 根据next_uid和pre_uid构建链表顺序的卡片列表
    /// </summary>
    private List<form_card> SortCardsByLinkedList(List<form_card> cards)
    {
        var result = new List<form_card>();

        if (!cards.Any())
        {
            return result;
        }

        // 找到头节点（没有pre_uid的节点）
        var head = cards.FirstOrDefault(c => !c.pre_uid.HasValue);
        // With no card lacking pre_uid, the input list itself is returned unchanged.
        if (head is null)
        {
            return cards; // 如果找不到头节点，返回原始顺序
        }

        // 从头节点开始遍历链表
        result.Add(head);
        var current = head;
        var visited = new HashSet<Guid> { current.id };

        // 按照next_uid链表顺序添加卡片
        while (current.next_uid.HasValue)
        {
            var nextCard = cards.FirstOrDefault(c => c.id == current.next_uid);
            // Walking stops at a missing target or a repeated id, so links A→B→A yield A, B.
            if (nextCard is null || visited.Contains(nextCard.id))
            {
                break; // 防止循环引用
            }

            result.Add(nextCard);
            visited.Add(nextCard.id);
            current = nextCard;
        }

        // 添加任何未被链表遍历到的卡片（防止数据不一致）
        foreach (var card in cards)
        {
            // Cards the walk missed are appended in input order, e.g. A→B→C plus orphan D gives A,
            // B, C, D; a second head card also lands here.
            if (!visited.Contains(card.id))
            {
                result.Add(card);
            }
        }

        return result;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);
    }

    protected override async Task OnPageDisposedAsync()
    {
        await base.OnPageDisposedAsync();

        _logger.LogWarning($"{Form.name} - {Form.id} 销毁");
        _keyInlineEditHost.OnChanged -= HandleInlineHostChanged;

        if (FormSetService is not null)
        {
            FormSetService.OnQuestionValueChangedInForm -= HandleQuestionValueChanged;
        }
    }

    /// <summary>
    /// 根据题目值硬性变化而刷新提示数量
    /// </summary>
    private async void HandleQuestionValueChanged() => await RefreshQuestionCountsAsync();
}
