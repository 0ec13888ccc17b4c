/*
 * Supports a Blazor card component that lists repeated sub-records of one card. It decides whether
 * a hidden wrapper card should be expanded, orders linked cards and questions by their pre/next
 * ids, and opens a record's view dialog. After each render it checks for a pending
 * question-navigation target and opens that record's view or edit dialog. When the page is
 * disposed, it deletes a new sub-record that is still being added and unhooks the value-changed
 * handler. The fields hold state that these paths share, such as the sorted questions passed to
 * dialogs and the sub-record ids used for navigation.
 */
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Models;
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Base;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.FormSetLib.Slot.Dialog;
using Dorrinor.Models;
using Markdig;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dorrinor.FormSetLib.Slot.FormEngine
{
    public partial class DorrinorFormCardMulti : Dorrinor.FormSetLib.Base.Base, IAsyncDisposable
    {
        private List<form_question> _sortedQuestions = new();
        /// <summary>
        /// Ids of this card's sub-records; a navigation target is acted on only if its sub-card id
        /// is in this list.
        /// </summary>
        private List<Guid> _subCardIds = new();
        private readonly int[] PageSizeOptions = new[] { 10, 20, 50, 100 };
        private int _pageSize = 10;
        private int _currentPage = 1;
        private string _tipData = string.Empty;
        private List<UnifiedHotspot> _coronaryHotspots = new();
        private List<string> _coronarySelectedHotspotIds = new();
        private string _coronaryHotspotColorStyle = "white";

        [Inject]
        private IConsumableDataService _consumableDataService { get; set; } = default!;
        [Inject]
        private ILogger<DorrinorFormCardMulti> _logger { get; set; } = default!;
        [Inject]
        ILoggerFactory inj_loggerFactory { get; set; } = default!;
        [Inject]
        IJSRuntime inj_jsRuntime { get; set; } = default!;
        [Inject]
        ISnackbar inj_snackbar { get; set; } = default!;
        [Inject]
        IDialogService inj_dialogService { get; set; } = default!;
        [Inject]
        IStaticDataService inj_staticDataService { get; set; } = default!;
        [Inject]
        IConfiguration inj_configuration { get; set; } = default!;
        [Inject]
        IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = default!;
        private bool _isCollapsible = true;

        /// <summary>
        /// Returns true only for a non-null card that is not already in the ancestry set, which
        /// stops cycles. It must also not be of type "multiple" or "table" (case-insensitive) and
        /// must not be self-visible. Finally it needs at least one direct editable node, and every
        /// such node must be a form_card. For example, a hidden card with two child cards gives
        /// true, but adding one question among its children gives false.
        /// </summary>
        private bool ShouldExpandEditableWrapperCard(form_card? card, HashSet<Guid> ancestry, Guid? subCardId)
        {
            if (card == null || ancestry.Contains(card.id) || string.Equals(card.type, "multiple", StringComparison.OrdinalIgnoreCase) || string.Equals(card.type, "table", StringComparison.OrdinalIgnoreCase) || IsEditableCardSelfVisible(card, subCardId))
            {
                return false;
            }
            var editableNodes = GetEditableDirectNodesByCard(card);
            return editableNodes.Count > 0 && editableNodes.All(node => node is form_card);
        }

        /// <summary>
        /// By default the card's effective visibility decides; when visibility is ignored, only the
        /// card's own self-visibility is checked.
        /// </summary>
        private bool CanCollectEditableCard(form_card card, Guid? subCardId, bool ignoreCardVisibility)
        {
            if (!ignoreCardVisibility)
            {
                return FormCardVisibilityHelper.IsEffectiveVisible(FormSetService, card.id, subCardId);
            }
            return IsEditableCardSelfVisible(card, subCardId);
        }

        private bool IsEditableCardSelfVisible(form_card card, Guid? subCardId)
        {
            return FormCardVisibilityHelper.IsSelfVisible(FormSetService, card.id, subCardId);
        }


        /// <summary>
        /// Returns an empty list when the card or service is missing. Related form trees return
        /// their summary root cards. Other cards return the node part (Item2) of each pair the
        /// service sorts for the card.
        /// </summary>
        private List<object> GetEditableDirectNodesByCard(form_card? targetCard)
        {
            if (targetCard == null || FormSetService == null)
            {
                return new List<object>();
            }
            if (IsRelatedFormTree(targetCard))
            {
                return GetSummaryRootCardsByCard(targetCard).Cast<object>().ToList();
            }
            return FormSetService.GetSortedResultByCard(targetCard)
                .Select(item => item.Item2)
                .ToList();
        }

        /// <summary>
        /// Nodes of unknown type get Guid.Empty and are dropped first. ToDictionary throws if two
        /// nodes share an id. Each outer pass picks a start node and follows next_uid until the
        /// chain ends. A pass ends at a missing or visited node, and each pass visits at least one
        /// new node, so the loop ends. Example: A(next B), B(next C), C, and D (pre points outside
        /// the set) give A, B, C, D.
        /// </summary>
        private List<object> SortLinkedNodes(IEnumerable<object> nodes)
        {
            var nodeList = nodes.Where(node => GetNodeId(node) != Guid.Empty).ToList();
            if (nodeList.Count == 0)
            {
                return new List<object>();
            }

            var nodeDict = nodeList.ToDictionary(GetNodeId);
            var visited = new HashSet<Guid>();
            var result = new List<object>();

            while (visited.Count < nodeList.Count)
            {
                var current = FindNextStartNode(nodeList, visited);

                while (current != null)
                {
                    var currentId = GetNodeId(current);
                    // Stops the chain if a node comes up a second time instead of adding it twice.
                    if (!visited.Add(currentId))
                    {
                        break;
                    }

                    result.Add(current);
                    current = GetNextNode(current, nodeDict, visited);
                }
            }

            return result;
        }

        private object? FindNextStartNode(IEnumerable<object> nodes, HashSet<Guid> visited)
        {
            // Prefers a chain head with no predecessor. Otherwise any unvisited node is used, so
            // nodes in a broken chain or a loop are still emitted.
            return nodes.FirstOrDefault(node => !visited.Contains(GetNodeId(node)) && GetPreNodeId(node) == null)
                ?? nodes.FirstOrDefault(node => !visited.Contains(GetNodeId(node)));
        }

        private object? GetNextNode(object current, IReadOnlyDictionary<Guid, object> nodeDict, HashSet<Guid> visited)
        {
            var nextId = GetNextNodeId(current);
            // Gives null when there is no next id, the next node is not in the set, or it was
            // already visited, which ends the current chain.
            return nextId != null && nodeDict.TryGetValue(nextId.Value, out var next) && !visited.Contains(nextId.Value)
                ? next
                : null;
        }

        /// <summary>
        /// Any other node type maps to Guid.Empty, which the sorting code filters out.
        /// </summary>
        private static Guid GetNodeId(object node)
        {
            return node switch
            {
                form_card card => card.id,
                form_question question => question.id,
                _ => Guid.Empty
            };
        }

        private static Guid? GetPreNodeId(object node)
        {
            return node switch
            {
                form_card card => card.pre_uid,
                form_question question => question.pre_uid,
                _ => null
            };
        }

        private static Guid? GetNextNodeId(object node)
        {
            return node switch
            {
                form_card card => card.next_uid,
                form_question question => question.next_uid,
                _ => null
            };
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            await base.OnAfterRenderAsync(firstRender);

            // Acts only on an unhandled target aimed at this card whose sub-record belongs to this
            // component.
            if (QuestionNavigationTarget is { Handled: false } target
                && target.RepeatCardId == Card.id
                && target.CardSubId != null
                && _subCardIds.Contains(target.CardSubId.Value))
            {
                // Set before dispatching so that later renders do not open the same dialog again.
                target.Handled = true;
                // The dialog call is not awaited, so the render callback returns without waiting
                // for the dialog to close.
                _ = InvokeAsync(async () =>
                {
                    if (IsReadOnly)
                        await HandleView(target.CardSubId.Value, target.QuestionId);
                    else
                        await HandleEditDialog(target.CardSubId.Value, target.QuestionId);
                });
            }
        }
        protected override async Task OnPageDisposedAsync()
        {
            await base.OnPageDisposedAsync();

            // 如果组件被销毁时还有未保存的新记录，删除它
            try
            {
                // Cleans up only while a new record is being added and its sub-card id is known.
                if (_isAddingNewRecord && _editingCardSubId.HasValue && FormSetService != null)
                {
                    _logger.LogInformation("组件释放时清理未保存的子卡片：CardId={CardId}, SubCardId={SubCardId}", Card.id, _editingCardSubId);

                    await FormSetService.DeleteSubCard(Card.id, _editingCardSubId.Value);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "组件释放时删除未保存子卡片失败");
            }
            // Unsubscribing runs after the try/catch, so it still happens when the delete fails.
            if (FormSetService != null)
            {
                FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
            }
        }



        #region 验证相关字段和方法
        private class ValidationResult
        {
            public bool IsValid { get; set; }
            public List<string> ErrorMessages { get; set; } = new();
            public form_question? FirstInvalidQuestion { get; set; }

        }


        private class TipParameter
        {
            public string Tip { get; set; }
        }

        #endregion

        private string _keyInlineEditTitle = string.Empty;
        private readonly Dictionary<(Guid SubCardId, Guid QuestionId), PendingMultipleRecord> _pendingKeyInlineRecords = new();
        /// <summary>
        /// Cached text keyed by card id and optional sub-card id.
        /// </summary>
        private readonly Dictionary<(Guid cardId, Guid? cardSubId), string> _consumableSummaryCache = new();
        private sealed record KeyOptionRow(string Option, List<Guid> Records);
        private sealed record PendingMultipleRecord(IFormsetService Service, form_card SourceCard, Guid SubCardId);

        /// <summary>
        /// Opens the read-only view dialog for one sub-record and passes it the sorted questions
        /// and the ids of questions to hide. Errors are logged and not rethrown.
        /// </summary>
        private async Task HandleView(Guid rowData, Guid? focusQuestionId = null)
        {
            try
            {
                var parameters = new DialogParameters<DorrinorFormCardMultiViewDialog>
                {
                    { x => x.FormSetService, FormSetService },
                    { x => x.Card, Card },
                    { x => x.SubCardId, rowData },
                    { x => x.SortedQuestions, _sortedQuestions },
                    { x => x.HierarchyLevel, HierarchyLevel },
                    { x => x.AdaptiveDeviceType, AdaptiveDeviceType },
                    { x => x.IsReadOnly, IsReadOnly },
                    { x => x.HiddenQuestionIds, GetHiddenQuestionIdsForKeyMode() }
                };
                var options = new DialogOptions { MaxWidth = MaxWidth.ExtraExtraLarge, CloseOnEscapeKey = true };
                var dialogRef = await inj_dialogService.ShowAsync<DorrinorFormCardMultiViewDialog>("查看记录", parameters, options);
                // Runs after the dialog has been shown and before waiting for it to close, so the
                // dialog content is available to focus.
                await FocusQuestionAsync(focusQuestionId);
                var result = await dialogRef.Result;
                // Only a dialog result of true leads on to the edit dialog for the same record,
                // opened without a focus question.
                if (result is not null && !result.Canceled && result.Data is bool needsRefresh && needsRefresh)
                {
                    await HandleEditDialog(rowData, null);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "打开查看弹窗失败");
            }
        }
    }
}
