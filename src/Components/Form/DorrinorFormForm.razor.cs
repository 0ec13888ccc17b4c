/*
 * Renders one form as a stack of its root cards, choosing a card component for each card type,
 * once the page-initialization hook has run. Root cards are ordered by following their
 * pre_uid/next_uid links, and any cards left off that chain are appended afterwards. During
 * initialization the component subscribes to the form-set service's question-value-changed event,
 * and it unsubscribes in the disposal hook. Each notification triggers a re-render that is passed
 * to the renderer through InvokeAsync. A debug tracking component is rendered above the cards and
 * can request the same refresh through its callback.
 */
using Dorrinor.FormSetLib.Base;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.FormSetLib.Components.Card;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Text.Json;
using System.Threading;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Http;
using System.Threading.Channels;
using Dorrinor.FormSetLib.Components.Debug;

namespace Dorrinor.FormSetLib.Components.Form
{
    public class DorrinorFormForm : Dorrinor.FormSetLib.Base.Base, IAsyncDisposable
    {
        [CascadingParameter(Name = "FormSetService")] [EditorRequired]
        public IFormsetService FormSetService { get; set; } = null!;

        [Parameter] public AdaptiveDeviceType AdaptiveDeviceType { get; set; }
        [Parameter][EditorRequired]
        public form_form Form { get; set; } = null!;

        [Inject] private ILogger<DorrinorFormForm> _logger { get; set; } = null!;
        [Inject] private ILoggerFactory inj_loggerFactory { get; set; } = null!;
        [Inject] private IJSRuntime inj_jsRuntime { get; set; } = null!;
        [Inject] private ISnackbar inj_snackbar { get; set; } = null!;
        [Inject] private IDialogService inj_dialogService { get; set; } = null!;
        [Inject] private IStaticDataService inj_staticDataService { get; set; } = null!;
        [Inject] private IConfiguration inj_configuration { get; set; } = null!;
        [Inject] private IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = null!;

        /// <summary>
        /// Set at the end of OnPageInitializedAsync, after the event subscription. Until then
        /// BuildRenderTree emits nothing.
        /// </summary>
        private bool _isInitialized = false;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (!_isInitialized)
                return;

            // Sequence numbers are tied to source positions so the renderer can diff successive
            // renders, so each must stay constant and unique within its builder.
            builder.OpenComponent<Cmp_Debug_FormHiddenQuestionTrack>(0);
            builder.AddComponentParameter(1, "Form", Form);
            builder.AddComponentParameter(2, "OnRefreshClicked", EventCallback.Factory.Create(this, RefreshQuestionCountsAsync));
            builder.CloseComponent();

            // 只展示根节点卡片
            var rootCards = Form.form_card.Where(c => c.parent_id == null).ToList();
            // If no card has a null parent_id, a fixed notice is rendered instead of any grid, and
            // the method stops.
            if (!rootCards.Any())
            {
                builder.AddMarkupContent(3, "<div><h4>没有找到根节点卡片，请联系管理员</h4></div>");
                return;
            }

            foreach (var card in SortCardsByLinkedList(rootCards))
            {
                builder.OpenComponent<MudGrid>(4);
                builder.AddComponentParameter(5, "Class", "pa-0");
                builder.AddComponentParameter(6, "Spacing", 0);
                // The loop variable is captured per iteration, so each grid's child fragment
                // renders its own card even though the fragment runs later.
                builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(gridContent =>
                {
                    // The types "multiple" and "table" select dedicated components. Any other
                    // value, including null, falls back to DorrinorFormCard. All three receive the
                    // same Card and AdaptiveDeviceType parameters.
                    if (card.type == "multiple")
                    {
                        gridContent.OpenComponent<DorrinorFormCardMulti>(8);
                        gridContent.AddComponentParameter(9, "Card", card);
                        gridContent.AddComponentParameter(10, "AdaptiveDeviceType", AdaptiveDeviceType);
                        gridContent.CloseComponent();
                    }
                    else if (card.type == "table")
                    {
                        gridContent.OpenComponent<DorrinorFormCardTable>(11);
                        gridContent.AddComponentParameter(12, "Card", card);
                        gridContent.AddComponentParameter(13, "AdaptiveDeviceType", AdaptiveDeviceType);
                        gridContent.CloseComponent();
                    }
                    else
                    {
                        gridContent.OpenComponent<DorrinorFormCard>(14);
                        gridContent.AddComponentParameter(15, "Card", card);
                        gridContent.AddComponentParameter(16, "AdaptiveDeviceType", AdaptiveDeviceType);
                        gridContent.CloseComponent();
                    }
                }));
                builder.CloseComponent();
            }
        }

        protected override async Task OnPageInitializedAsync()
        {
            await base.OnPageInitializedAsync();
            _logger.LogWarning($"{Form.name} - {Form.id} 初始化");
            if (FormSetService != null)
            {
                // Through this subscription, answers changed anywhere in the form set re-render
                // this form. OnPageDisposedAsync removes it using the same method reference, which
                // delegate removal needs to match.
                FormSetService.OnQuestionValueChangedInForm += HandleQuestionValueChanged;
            }
            _isInitialized = true;
        }

        private async Task RefreshQuestionCountsAsync()
        {
            // InvokeAsync runs StateHasChanged on the component's dispatcher, so the re-render
            // works even when the service raises its event outside the component's synchronization
            // context.
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Adapts the parameterless, void-returning event to the task-returning refresh method.
        /// </summary>
        private async void HandleQuestionValueChanged()
        {
            await RefreshQuestionCountsAsync();
        }

        /// <summary>
        /// 按链表关系排序卡片列表
        /// </summary>
        private List<form_card> SortCardsByLinkedList(List<form_card> cards)
        {
            // If no card has a null pre_uid, the input list is returned unchanged. Otherwise the
            // method walks next_uid links from that head card. Example: A (next B), B (next C), C
            // (next null) plus an unlinked card D yield A, B, C, D.
            var sortedCards = new List<form_card>();

            if (!cards.Any())
                return sortedCards;

            // 找到head卡片（pre_uid为null的卡片）
            var headCard = cards.FirstOrDefault(c => c.pre_uid == null);
            if (headCard == null)
            {
                // 如果没有找到head卡片，返回原始列表
                return cards;
            }

            // 从head卡片开始构建链表
            sortedCards.Add(headCard);
            var currentCard = headCard;
            var visited = new HashSet<Guid> { currentCard.id };

            // 沿着链表方向遍历
            while (currentCard.next_uid != null)
            {
                // The walk stops at a next_uid that matches no card in the list, or at a card
                // already visited. A cycle such as C pointing back to A therefore ends the chain
                // instead of looping forever.
                var nextCard = cards.FirstOrDefault(c => c.id == currentCard.next_uid);
                if (nextCard == null || visited.Contains(nextCard.id))
                    break;

                sortedCards.Add(nextCard);
                visited.Add(nextCard.id);
                currentCard = nextCard;
            }

            // 添加任何未被链表包含的卡片（防止有孤立的卡片）
            foreach (var card in cards)
            {
                // Cards not reached from the head are appended in their original list order, so
                // none are dropped when links are broken or a second chain exists.
                if (!visited.Contains(card.id))
                {
                    sortedCards.Add(card);
                }
            }

            return sortedCards;
        }



        /// <summary>
        /// 组件渲染完成后执行
        /// </summary>
        /// <param name="firstRender">是否为首次渲染</param>
        /// <returns>异步任务</returns>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            await base.OnAfterRenderAsync(firstRender);
        }

        /// <summary>
        /// 页面销毁前执行，清理资源并调用基类销毁方法
        /// </summary>
        protected override async Task OnPageDisposedAsync()
        {
            await base.OnPageDisposedAsync();
            _logger.LogWarning($"{Form.name} - {Form.id} 销毁");
            // Unsubscribing keeps the service from holding this disposed component and
            // re-rendering it on later value changes.
            if (FormSetService != null)
            {
                FormSetService.OnQuestionValueChangedInForm -= HandleQuestionValueChanged;
            }
        }
    }
}
