/*
 * Renders one form as a stack of top-level cards and picks a card component by each card's type.
 * It re-renders when the cascaded form-set service raises its question-value-changed event, or
 * when the debug panel's refresh callback runs. Cards without a parent are ordered by following
 * their pre_uid/next_uid links, and any unlinked cards are appended after them. Nothing is drawn
 * until page initialization has run. The event subscription made at initialization is removed at
 * disposal.
 */
using Dorrinor.AIv2;
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.JsViewDC;
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Components.Cmp_Debug;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.FormSetLib.Services.AI;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace Dorrinor.FormSetLib.Components;

public class DorrinorFormForm : Base, IAsyncDisposable
{

    /// <summary>
    /// Stays false until OnPageInitializedAsync completes, so BuildRenderTree emits nothing before
    /// the service subscription is in place.
    /// </summary>
    private bool _isInitialized = false;

    [CascadingParameter(Name = "FormSetService"), EditorRequired]
    public IFormsetService FormSetService { get; set; }

    [Parameter]
    public AdaptiveDeviceType AdaptiveDeviceType { get; set; }

    [Parameter, EditorRequired]
    public form_form Form { get; set; }

    [Inject] ILogger<DorrinorFormForm> _logger { get; set; }

    [Inject] ILoggerFactory inj_loggerFactory { get; set; }

    [Inject] IJSRuntime inj_jsRuntime { get; set; }

    [Inject] ISnackbar inj_snackbar { get; set; }

    [Inject] IDialogService inj_dialogService { get; set; }

    [Inject] IStaticDataService inj_staticDataService { get; set; }

    [Inject] IConfiguration inj_configuration { get; set; }

    [Inject] IDbContextFactory<CubeDbContext> ContextFactory { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!_isInitialized)
            return;

        // The debug panel is emitted before the root-card check, so it still appears when the form
        // has no root cards.
        builder.OpenComponent<Cmp_Debug_FormHiddenQuestionTrack>(0);
        builder.AddComponentParameter(1, "Form", Form);
        builder.AddComponentParameter(2, "OnRefreshClicked", EventCallback.Factory.Create(this, RefreshQuestionCountsAsync));
        builder.CloseComponent();

        var rootCards = Form.form_card.Where(c => c.parent_id == null).ToList();
        if (!rootCards.Any())
        {
            // With no root card, a message saying no root card was found and asking the user to
            // contact an administrator replaces the card list.
            builder.AddMarkupContent(3, "<div><h4>没有找到根节点卡片，请联系管理员</h4></div>");
            return;
        }

        var sortedCards = SortCardsByLinkedList(rootCards);
        foreach (var card in sortedCards)
        {
            // Each card gets its own MudGrid with pa-0 and zero spacing; sequence numbers 4 to 16
            // repeat on every iteration because they mark source positions, not instances.
            builder.OpenComponent<MudGrid>(4);
            builder.AddComponentParameter(5, "Class", "pa-0");
            builder.AddComponentParameter(6, "Spacing", 0);
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(gridBuilder =>
            {
                // The match is exact and case-sensitive; any other value, including null, falls
                // through to DorrinorFormCard.
                if (card.type == "multiple")
                {
                    gridBuilder.OpenComponent<DorrinorFormCardMulti>(8);
                    gridBuilder.AddComponentParameter(9, "Card", card);
                    gridBuilder.AddComponentParameter(10, "AdaptiveDeviceType", AdaptiveDeviceType);
                    gridBuilder.CloseComponent();
                }
                else if (card.type == "table")
                {
                    gridBuilder.OpenComponent<DorrinorFormCardTable>(11);
                    gridBuilder.AddComponentParameter(12, "Card", card);
                    gridBuilder.AddComponentParameter(13, "AdaptiveDeviceType", AdaptiveDeviceType);
                    gridBuilder.CloseComponent();
                }
                else
                {
                    gridBuilder.OpenComponent<DorrinorFormCard>(14);
                    gridBuilder.AddComponentParameter(15, "Card", card);
                    gridBuilder.AddComponentParameter(16, "AdaptiveDeviceType", AdaptiveDeviceType);
                    gridBuilder.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }
    }

    protected override async Task OnPageInitializedAsync()
    {
        await base.OnPageInitializedAsync();
        _logger.LogWarning($"{Form.name} - {Form.id} 初始化");

        // The service is a cascading parameter and may be absent, in which case no change
        // notifications reach this component.
        if (FormSetService is not null)
        {
            FormSetService.OnQuestionValueChangedInForm += HandleQuestionValueChanged;
        }

        _isInitialized = true;
    }

    // 添加刷新计数的方法
    private async Task RefreshQuestionCountsAsync()
    {

        // InvokeAsync runs StateHasChanged on the renderer's context, so this works when the
        // service event is raised from another thread.
        await InvokeAsync(StateHasChanged);
    }

    // 添加新方法处理问题值变化事件
    private async void HandleQuestionValueChanged()
    {
        await RefreshQuestionCountsAsync();
    }

    /// <summary>
    /// 按照next_uid链表关系对卡片进行排序
    /// </summary>
    /// <param name="cards">原始卡片列表</param>
    /// <returns>按链表关系排序后的卡片列表</returns>
    private List<form_card> SortCardsByLinkedList(List<form_card> cards)
    {
        var sortedCards = new List<form_card>();

        if (!cards.Any())
            return sortedCards;

        // 找到第一个卡片（pre_uid为空的）
        var firstCard = cards.FirstOrDefault(c => c.pre_uid == null);
        // When no card has a null pre_uid, the input list itself is returned in its original
        // order.
        if (firstCard == null)
        {
            // 如果没有找到起始卡片，返回原始列表
            return cards;
        }

        sortedCards.Add(firstCard);
        var currentCard = firstCard;
        // visited ends the walk on a cycle (A→B→A yields A, B) and later tells the appending pass
        // which cards to skip.
        var visited = new HashSet<Guid> { currentCard.id };

        // 按照next_uid链表顺序添加卡片
        while (currentCard.next_uid != null)
        {
            var nextCard = cards.FirstOrDefault(c => c.id == currentCard.next_uid);
            if (nextCard == null || visited.Contains(nextCard.id))
                break;

            sortedCards.Add(nextCard);
            visited.Add(nextCard.id);
            currentCard = nextCard;
        }

        // 添加任何未包含在链表中的卡片
        foreach (var card in cards)
        {
            // Example: A(pre null, next B), B(next C), C(next null) and an unlinked D give A, B,
            // C, D. If two cards have a null pre_uid, the first in list order heads the chain and
            // the other is appended here.
            if (!visited.Contains(card.id))
            {
                sortedCards.Add(card);
            }
        }

        return sortedCards;
    }

    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        return base.OnAfterRenderAsync(firstRender);
    }


    protected override async Task OnPageDisposedAsync()
    {
        await base.OnPageDisposedAsync();
        _logger.LogWarning($"{Form.name} - {Form.id} 销毁");

        if (FormSetService is not null)
        {
            // Must mirror the subscription made at initialization, or the service's event would
            // keep the disposed component alive and keep re-rendering it.
            FormSetService.OnQuestionValueChangedInForm -= HandleQuestionValueChanged;
        }
    }
}
