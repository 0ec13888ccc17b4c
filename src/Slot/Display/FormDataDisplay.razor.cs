/*
 * Renders a read-only view of the answers recorded for one patient event, grouped by form, card
 * and question, and hides anything that has no answer. On initialization, LoadData looks up the
 * patient event, finds its form set definition in the static data list and asks the factory for a
 * form-set service. That service then supplies every answer value, multi-record instance id and
 * visibility status used while rendering. BuildRenderTree walks the visible forms, and RenderCard,
 * RenderCardItems and RenderQuestion recurse through cards and questions, ordering siblings by
 * their pre_uid/next_uid links. The loading flags choose between a spinner, the content and a
 * not-found alert, and the service is disposed and cleared when the page is disposed.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using Dorrinor.Models;
using Dorrinor.Core.FormSetDC;
using Microsoft.JSInterop;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Base;
using System.Security.Claims;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Components.Authorization;
using Dorrinor.FormSetLib.Slot.Dialog;
using System.IO;

namespace Dorrinor.FormSetLib.Slot.Display;

/// <summary>
/// 表单数据展示组件
/// 用于根据PatientEventId渲染表单数据
/// </summary>
public class FormDataDisplay : Base.Base
{
    /// <summary>
    /// 患者事件ID
    /// </summary>
    [Parameter]
    public Guid PatientEventId { get; set; }

    /// <summary>
    /// 页面来源
    /// </summary>
    [Parameter]
    public string Source { get; set; } = string.Empty;

    // 业务数据
    private List<form_form> _sortedForms = [];
    /// <summary>
    /// Form set matched to the patient event by both form_set_id and project_id; it stays null when
    /// the event or the definition is not found.
    /// </summary>
    private form_form_set? _formSetDefinition;
    /// <summary>
    /// Starts true so the first render, before LoadData finishes, shows the spinner; LoadData's
    /// finally block clears it on every path, including failures.
    /// </summary>
    private bool _isLoading = true;
    /// <summary>
    /// Set only after the event, the definition and the service are all found; content is rendered
    /// only when this flag, the definition and the service are all present.
    /// </summary>
    private bool _formsetLoaded;
    /// <summary>
    /// Per-event service that supplies answer values, sub-card ids and card/question status; it is
    /// created in LoadData and disposed and nulled in OnPageDisposedAsync. The render helpers
    /// render nothing while it is null.
    /// </summary>
    private IFormsetService? _formSetService;

    /// <summary>
    /// Compared against Path.GetExtension results lowercased with ToLower, so "PHOTO.JPG" matches
    /// ".jpg".
    /// </summary>
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp"];

    #region 依赖注入

    [Inject] private IDialogService inj_dialogService { get; set; } = null!;
    [Inject] private FormSetServiceFactory _formSetServiceFactory { get; set; } = null!;
    [Inject] private ILogger<FormDataDisplay> inj_Logger { get; set; } = null!;
    [Inject] private ILoggerFactory inj_loggerFactory { get; set; } = null!;
    [Inject] private IJSRuntime inj_jsRuntime { get; set; } = null!;
    [Inject] private ISnackbar inj_snackbar { get; set; } = null!;
    [Inject] private IStaticDataService inj_staticDataService { get; set; } = null!;
    [Inject] private IConfiguration inj_configuration { get; set; } = null!;
    /// <summary>
    /// Creates a short-lived DbContext for the single patient_event lookup in LoadData.
    /// </summary>
    [Inject] private IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = null!;

    #endregion

    #region 页面布局

    /// <summary>
    /// Chooses one of three states: content when LoadData fully succeeded, a spinner while
    /// _isLoading is true, and otherwise a warning alert, which covers a missing event, definition
    /// or service as well as a load exception.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudContainer>(0);
        builder.AddAttribute(1, "MaxWidth", MaxWidth.Large);
        builder.AddAttribute(2, "Class", "pa-2");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(containerBuilder =>
        {
            // All three checks are needed: LoadData can leave a definition set while the service
            // is null, and _formsetLoaded is only set at the end of a successful load.
            if (_formSetDefinition != null && _formSetService != null && _formsetLoaded)
            {
                foreach (var form in _sortedForms)
                {
                    // A form is shown only when at least one root card holds a displayable value.
                    // Forms without one are skipped, except that the follow-up sources show a
                    // no-data alert in their place.
                    if (HasFormValidAnswers(form))
                    {
                        // Root cards are those with no parent_id; their pre_uid/next_uid chain
                        // fixes the display order.
                        var rootCards = SortCardsByLinkedList(form.form_card.Where(c => c.parent_id == null).ToList());

                        // Every source except "FollowupPhone" gets the titled, bordered form card;
                        // "FollowupPhone" gets the compact wrapper below, whose CSS strips the
                        // nested borders and padding.
                        if (Source != "FollowupPhone")
                        {
                            containerBuilder.OpenElement(4, "div");
                            containerBuilder.AddAttribute(5, "class", "custom-card");

                            // 表单标题
                            containerBuilder.OpenElement(7, "div");
                            containerBuilder.AddAttribute(8, "class", "custom-card-header");
                            containerBuilder.OpenElement(10, "h6");
                            containerBuilder.AddAttribute(11, "class", "custom-card-title");
                            containerBuilder.AddContent(13, form.name);
                            containerBuilder.CloseElement(); // h6
                            containerBuilder.CloseElement(); // 标题div

                            // 表单内容
                            containerBuilder.OpenElement(15, "div");
                            containerBuilder.AddAttribute(16, "class", "custom-card-content");
                            foreach (var card in rootCards)
                            {
                                // RenderCard(card, null) starts each root card outside any
                                // multi-record instance; RenderCard re-checks visibility and
                                // answers itself and may render nothing.
                                containerBuilder.AddContent(18, RenderCard(card, null));
                            }
                            containerBuilder.CloseElement(); // 内容div
                            containerBuilder.CloseElement(); // custom-card
                        }
                        else
                        {
                            // 电话随访使用紧凑布局，不显示表单标题
                            containerBuilder.OpenElement(19, "div");
                            containerBuilder.AddAttribute(20, "class", "custom-card-phone");
                            foreach (var card in rootCards)
                            {
                                containerBuilder.AddContent(22, RenderCard(card, null));
                            }
                            containerBuilder.CloseElement(); // custom-card-phone
                        }
                    }
                    else if (Source == "Followup" || Source == "FollowupPhone")
                    {
                        // Reached for a form without answers only when Source is "Followup" or
                        // "FollowupPhone"; other sources omit such forms silently. One alert is
                        // added per empty form.
                        containerBuilder.OpenComponent<MudAlert>(23);
                        containerBuilder.AddAttribute(24, "Severity", Severity.Warning);
                        containerBuilder.AddAttribute(25, "ChildContent", (RenderFragment)(alertBuilder =>
                        {
                            alertBuilder.AddContent(26, "暂无数据");
                        }));
                        containerBuilder.CloseComponent(); // MudAlert
                    }
                }
            }
            else if (_isLoading)
            {
                containerBuilder.OpenComponent<MudProgressCircular>(27);
                containerBuilder.AddAttribute(28, "Color", Color.Primary);
                containerBuilder.AddAttribute(29, "Indeterminate", true);
                containerBuilder.CloseComponent(); // MudProgressCircular

                containerBuilder.OpenComponent<MudText>(31);
                containerBuilder.AddAttribute(32, "Typo", Typo.body1);
                containerBuilder.AddAttribute(33, "ChildContent", (RenderFragment)(textBuilder =>
                {
                    textBuilder.AddContent(34, "正在加载表单数据...");
                }));
                containerBuilder.CloseComponent(); // MudText
            }
            else
            {
                containerBuilder.OpenComponent<MudAlert>(35);
                containerBuilder.AddAttribute(36, "Severity", Severity.Warning);
                containerBuilder.AddAttribute(37, "ChildContent", (RenderFragment)(alertBuilder =>
                {
                    alertBuilder.AddContent(38, "未找到对应的表单集定义或表单数据");
                }));
                containerBuilder.CloseComponent(); // MudAlert
            }
        }));
        builder.CloseComponent(); // MudContainer

        // The stylesheet is emitted after the container on each render, so the custom-card and
        // file-preview classes set by the helpers resolve.
        builder.AddMarkupContent(40, ComponentStyles);
    }

    /// <summary>
    /// The class names here are the ones set by BuildRenderTree, RenderCard and RenderQuestion; the
    /// custom-card-phone rules override the nested card styles only inside the FollowupPhone
    /// layout.
    /// </summary>
    private const string ComponentStyles = @"<style>
    /* 组件单独样式 */
    .custom-card {
        background-color: var(--mud-palette-background-grey);
        border-radius: 4px;
        margin-bottom: 12px;
        border: 1px solid var(--mud-palette-lines-default);
    }

    .mud-container .custom-card:last-child {
        margin-bottom: 0;
    }

    .custom-card-outlined {
        border: 1px solid var(--mud-palette-lines-default);
        box-shadow: none;
    }

    .custom-card-header {
        padding: 4px 6px;
        border-bottom: 1px solid var(--mud-palette-lines-default);
    }

    .custom-card-content {
        padding: 6px 10px 6px 12px;
    }

    .custom-card-title {
        font-size: 1.25rem;
        font-weight: 500;
        line-height: 1.6;
        margin: 0;
    }

    .custom-card-subtitle {
        font-size: 1rem;
        font-weight: 500;
        line-height: 1.6;
        margin: 0;
    }

    .custom-card-instance {
        background-color: var(--mud-palette-background-paper);
        border-radius: 4px;
        padding: 2px 8px;
    }

    .custom-card-instance-title {
        font-size: 0.875rem;
        color: var(--mud-palette-text-secondary);
        margin-bottom: 4px;
    }
    .custom-card-phone{
        border: none;
    }
    .custom-card-phone .custom-card-header{
        border-bottom: none!important;
    }
    .custom-card-phone .custom-card-outlined{
        border: none!important;
    }
    .custom-card-phone .custom-card-content{
        padding: 0!important;
    }
    .custom-card-phone .custom-card-header{
        padding: 0!important;
    }
    .custom-card-phone .custom-card-subtitle{
        margin-bottom: 0.2!important;
    }
    
    /* 文件预览样式 */
    .file-item {
        border: 1px solid #e0e0e0;
        border-radius: 0.5rem;
        padding: 0.5rem 0.25rem;
        margin-bottom: 0.5rem;
        display: flex;
        flex-direction: column;
        align-items: center;
        box-sizing: border-box;
    }
    .file-item-content {
        max-width: 100%;
        aspect-ratio: 5/4;
        display: flex;
        align-items: center;
        justify-content: center;
        margin: 0 auto 0.25rem auto;
    }
    .file-preview-image {
        max-width: 100%;
        max-height: 100%;
        border-radius: 0.3rem;
        border: 1px solid #eee;
        object-fit: cover;
        display: block;
        margin: 0 auto;
    }
    .file-icon-container {
        display: flex;
        align-items: center;
        justify-content: center;
        width: 3rem;
        height: 3rem;
        background: #f5f5f5;
        border-radius: 0.3rem;
    }
    .file-name-preview {
        font-size: 0.95rem;
        color: #666;
        text-align: center;
        word-break: break-all;
        margin-bottom: 0.25rem;
        max-width: 90%;
    }
</style>";

    #endregion

    #region 生命周期方法

    protected override async Task OnPageInitializedAsync()
    {
        // Base initialization runs before the data load; LoadData calls StateHasChanged itself
        // when it finishes.
        await base.OnPageInitializedAsync();
        await LoadData();
    }

    #endregion

    #region 数据加载

    /// <summary>
    /// 加载数据
    /// </summary>
    private async Task LoadData()
    {
        // Resolves the patient event, its form set definition and the form-set service, in that
        // order, and returns early with a warning log at the first missing piece. Each early
        // return leaves _formsetLoaded false, so the render shows the not-found alert. Any
        // exception is logged and ends in the same state.
        try
        {
            _isLoading = true;

            // The context serves only the patient_event query and is disposed when the method
            // returns; later answer lookups go through the form-set service.
            await using var dbContext = await ContextFactory.CreateDbContextAsync();

            // 根据PatientEventId获取患者事件信息
            var patientEvent = await dbContext.patient_event
                .FirstOrDefaultAsync(pe => pe.id == PatientEventId);

            // A missing event ends the load before any definition is assigned.
            if (patientEvent == null)
            {
                inj_Logger.LogWarning("未找到ID为 {PatientEventId} 的患者事件", PatientEventId);
                return;
            }


            // 加载表单集定义
            _formSetDefinition = inj_staticDataService.FormSetList
                .FirstOrDefault(fs => fs.id == patientEvent.form_set_id && fs.project_id == patientEvent.project_id);

            if (_formSetDefinition == null)
            {
                inj_Logger.LogWarning("未找到表单集定义 (FormSetId: {FormSetId}, ProjectId: {ProjectId})",
                    patientEvent.form_set_id, patientEvent.project_id);
                return;
            }

            // 使用FormSetServiceFactory创建FormServiceV2

            _formSetService = await _formSetServiceFactory.CreateAsync(
                PatientEventId,
                null); // 不需要性能监控回调

            // The service is created only after the definition is found; a null result leaves
            // _formSetDefinition set but _formsetLoaded false.
            if (_formSetService == null)
            {
                inj_Logger.LogWarning("创建FormSetService失败 (PatientEventId: {PatientEventId})", PatientEventId);
                return;
            }

            // 只保留未隐藏的表单，并按sort_index排序
            _sortedForms = _formSetDefinition.form_form
                .Where(f => !f.is_hidden)
                .OrderBy(f => f.sort_index)
                .ToList();

            // Reached only when every lookup succeeded; forms flagged is_hidden were dropped above
            // and the rest ordered by ascending sort_index.
            _formsetLoaded = true;
        }
        catch (Exception ex)
        {
            inj_Logger.LogError(ex, "加载表单数据失败 (PatientEventId: {PatientEventId})", PatientEventId);
        }
        finally
        {
            // Runs on every path so the spinner never persists; StateHasChanged is needed because
            // the load finishes after the initial render.
            _isLoading = false;
            StateHasChanged();
        }
    }



    /// <summary>
    /// 根据单向链表顺序对卡片进行排序
    /// </summary>
    private List<form_card> SortCardsByLinkedList(List<form_card> cards)
    {
        // Orders sibling cards by following next_uid from the first card whose pre_uid is null.
        // Example: A(pre null, next B), B(next C), C(next null) and an unlinked D give A, B, C, D.
        // The walk yields A, B, C, and the unvisited D is appended in input order. If no card has
        // a null pre_uid, the input list is returned unchanged.
        var sortedCards = new List<form_card>();

        if (!cards.Any())
        {
            return sortedCards;
        }

        // 获取所有卡片的字典，便于快速查找
        var cardDict = cards.ToDictionary(c => c.id);

        // 找到链表的起点（pre_uid为null的卡片，表示第一个元素）
        var currentCard = cards.FirstOrDefault(c => c.pre_uid == null);

        if (currentCard == null)
        {
            // 如果没有找到起点，使用原始顺序
            return cards;
        }

        // 按照链表顺序遍历
        sortedCards.Add(currentCard);
        // visited guards against cycles: a next_uid pointing back to a card already taken stops
        // the walk instead of looping forever.
        var visited = new HashSet<Guid> { currentCard.id };

        while (currentCard.next_uid.HasValue)
        {
            var nextCard = cards.FirstOrDefault(c => c.id == currentCard.next_uid.Value);
            // A next_uid that names a card outside this list, such as a card under another parent,
            // also ends the walk.
            if (nextCard == null || visited.Contains(nextCard.id))
            {
                // 如果找不到下一个卡片或出现循环，则停止
                break;
            }

            sortedCards.Add(nextCard);
            visited.Add(nextCard.id);
            currentCard = nextCard;
        }

        // 如果还有未处理的卡片（可能存在环或断裂的链表），则添加到末尾
        foreach (var card in cards)
        {
            // Cards the chain never reached keep their original relative order at the end, so no
            // card is dropped.
            if (!visited.Contains(card.id))
            {
                sortedCards.Add(card);
            }
        }

        return sortedCards;
    }

    /// <summary>
    /// 根据单向链表对卡片或问题节点列表进行排序
    /// </summary>
    private List<object> SortCardItemsByLinkedList(IEnumerable<object> nodes)
    {
        // Same ordering as SortCardsByLinkedList, but over a mix of form_card and form_question
        // nodes that share one pre_uid/next_uid chain, so a question can sit between two nested
        // cards. A null or empty input yields an empty list.
        if (nodes == null || !nodes.Any())
        {
            return new List<object>();
        }

        // Nodes are keyed by id so each next_uid resolves in one lookup; ToDictionary throws if
        // two nodes share an id.
        var nodeDict = nodes.ToDictionary(
            n => n is form_card c ? c.id : (n is form_question q ? q.id : Guid.Empty),
            n => n);

        var sorted = new List<object>();
        // 1. 寻找链表头部（pre_uid 为空）
        var current = nodes.FirstOrDefault(n =>
            (n is form_card c1 && !c1.pre_uid.HasValue) ||
            (n is form_question q1 && !q1.pre_uid.HasValue));

        // Only the first node without pre_uid, in input order, becomes the head. Because
        // GetCardChildItems lists child cards before questions, a headless card wins over a
        // headless question. When every node has a pre_uid, the input order is returned as is.
        if (current == null && nodes.Any())
        {
            // 如果没找到明确的头部但有节点，可能链表断裂或由于连接丢失，按原始相对顺序返回
            sorted.AddRange(nodes);
            return sorted;
        }

        var visitedIds = new HashSet<Guid>();
        while (current != null)
        {
            var currentId = current is form_card c ? c.id : ((form_question)current).id;
            // Stops on a repeated id so a cyclic chain terminates.
            if (visitedIds.Contains(currentId)) break;

            sorted.Add(current);
            visitedIds.Add(currentId);

            var nextId = current is form_card cc ? cc.next_uid : ((form_question)current).next_uid;
            // A next_uid that is missing, or names a node outside this sibling set, ends the walk.
            if (nextId.HasValue && nodeDict.TryGetValue(nextId.Value, out var next))
            {
                current = next;
            }
            else
            {
                current = null;
            }
        }

        // 2. 将没有被遍历到的剩余节点加入末尾
        foreach (var node in nodes)
        {
            // Example: Q1(pre null, next C1), C1(next Q2), Q2(next null) and Q3(pre pointing
            // elsewhere) sort to Q1, C1, Q2, and then Q3 is appended because the walk never
            // reached it.
            var nodeId = node is form_card c ? c.id : ((form_question)node).id;
            if (!visitedIds.Contains(nodeId))
            {
                sorted.Add(node);
            }
        }

        return sorted;
    }

    /// <summary>
    /// 判断卡片是否具有有效答案
    /// </summary>
    private bool HasValidAnswers(form_card card, Guid? subCardId)
    {
        // 安全检查：确保服务已创建
        if (_formSetService == null)
        {
            // With no service, nothing counts as answered. Otherwise the method returns true at
            // the first displayable value found anywhere beneath the card. Only stored values are
            // checked here; card and question visibility is checked separately by IsCardVisible
            // and RenderQuestion.
            return false;
        }
        
        // 如果是多记录卡片，检查每个实例中是否有有效答案
        if (card.type == "multiple")
        {
            // For a "multiple" card, each instance id returned for this card within the enclosing
            // subCardId is checked in turn. Its questions are read with that instance id, and
            // nested cards are checked with it as their enclosing instance, so answers stay scoped
            // to one record.
            var subCardIds = _formSetService.GetSubCardIdList(card.id, subCardId);
            if (subCardIds != null && subCardIds.Any())
            {
                foreach (var instanceId in subCardIds)
                {
                    // 检查卡片下的问题
                    foreach (var question in card.form_question)
                    {
                        // 使用GetQuestionValue方法获取实际灌注后的值
                        var value = _formSetService.GetQuestionValue(question, instanceId);
                        if (ShouldDisplayQuestion(value))
                        {
                            return true;
                        }
                    }

                    // 递归检查嵌套卡片
                    foreach (var nestedCard in card.Inverseparent.OfType<form_card>())
                    {
                        if (HasValidAnswers(nestedCard, instanceId))
                        {
                            return true;
                        }
                    }
                }
            }

            // A multi-record card with no instances, or whose instances hold no displayable value,
            // counts as unanswered.
            return false;
        }

        // 非多记录卡片，检查卡片下的问题和嵌套卡片
        foreach (var question in card.form_question)
        {
            // 使用GetQuestionValue方法获取实际灌注后的值
            var value = _formSetService.GetQuestionValue(question, subCardId);
            if (ShouldDisplayQuestion(value))
            {
                return true;
            }
        }

        // Nested cards of an ordinary card inherit the same subCardId, so a plain card inside a
        // multi-record instance still reads that instance's answers; at top level it stays null.
        foreach (var nestedCard in card.Inverseparent.OfType<form_card>())
        {
            if (HasValidAnswers(nestedCard, subCardId))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 判断表单是否具有有效答案
    /// </summary>
    private bool HasFormValidAnswers(form_form form)
    {
        // 获取没有parent的根卡片
        var rootCards = form.form_card.Where(c => c.parent_id == null).ToList();
        // Only root cards (parent_id null) are checked, since HasValidAnswers already recurses
        // into their nested cards.
        foreach (var rootCard in rootCards)
        {
            if (HasValidAnswers(rootCard, null))
            {
                return true;
            }
        }
        return false;
    }

    #endregion

    #region 卡片递归渲染逻辑

    /// <summary>
    /// 渲染卡片
    /// </summary>
    private RenderFragment RenderCard(form_card card, Guid? parentSubCardId)
    {
        // Returns a deferred fragment, so the visibility and answer checks run when the fragment
        // renders rather than when RenderCard is called. A card that is hidden, or has no
        // displayable value for parentSubCardId, renders nothing at all, including its title.
        return builder =>
        {
            // 检查卡片是否可见
            if (!IsCardVisible(card))
            {
                inj_Logger.LogWarning("卡片不可见，跳过渲染: {CardName} ({CardId})", card.name, card.id);
                return;
            }

            // 判断卡片是否有有效答案
            if (!HasValidAnswers(card, parentSubCardId))
            {
                return;
            }

            // 使用MudItem包装卡片
            builder.OpenComponent<MudItem>(0);
            builder.AddAttribute(1, "xs", 12);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(cardBuilder =>
            {

                // 卡片容器（带边框）
                cardBuilder.OpenElement(3, "div");
                cardBuilder.AddAttribute(4, "class", "custom-card custom-card-outlined mb-1");

                // 卡片标题
                cardBuilder.OpenElement(5, "div");
                cardBuilder.AddAttribute(6, "class", "custom-card-header");
                cardBuilder.OpenElement(7, "h6");
                cardBuilder.AddAttribute(8, "class", "custom-card-subtitle");
                cardBuilder.AddContent(9, card.name);
                cardBuilder.CloseElement(); // h6
                cardBuilder.CloseElement(); // 标题div


                // 卡片内容
                cardBuilder.OpenElement(10, "div");
                cardBuilder.AddAttribute(11, "class", "custom-card-content");

                // 卡片内容 - 使用MudGrid组织内容
                cardBuilder.OpenComponent<MudGrid>(12);
                cardBuilder.AddAttribute(13, "Spacing", 1);
                cardBuilder.AddAttribute(14, "ChildContent", (RenderFragment)(gridBuilder =>
                {

                    // 如果是多记录卡片，渲染所有实例
                    if (card.type == "multiple")
                    {
                        // Instance ids are looked up within parentSubCardId, so a multi-record
                        // card nested in another instance lists only that instance's records; a
                        // null result is treated as no records.
                        var subCardIds = _formSetService!.GetSubCardIdList(card.id, parentSubCardId) ??
                                         new List<Guid>();

                        if (subCardIds.Any())
                        {
                            // 为每个实例渲染内容
                            for (int i = 0; i < subCardIds.Count; i++)
                            {
                                var subCardId = subCardIds[i];
                                // subCardId and instanceIndex are copied per iteration so each
                                // deferred instance fragment reads its own record. The label is
                                // one-based, so the first instance (i = 0) shows as "记录 1".
                                int instanceIndex = i;

                                // 每个实例用MudItem包装
                                gridBuilder.OpenComponent<MudItem>(22 + i * 10);
                                gridBuilder.AddAttribute(23 + i * 10, "xs", 12);
                                gridBuilder.AddAttribute(24 + i * 10, "ChildContent", (RenderFragment)(instanceBuilder =>
                                {
                                    // 多记录实例使用无边框容器
                                    instanceBuilder.OpenElement(25 + i * 10, "div");
                                    instanceBuilder.AddAttribute(26 + i * 10, "class", "custom-card-instance");

                                    // 记录序号
                                    instanceBuilder.OpenElement(27 + i * 10, "div");
                                    instanceBuilder.AddAttribute(28 + i * 10, "class", "custom-card-instance-title");
                                    instanceBuilder.AddContent(29 + i * 10, $"记录 {instanceIndex + 1}");
                                    instanceBuilder.CloseElement(); // instance title

                                    // Every instance renders the same child cards and questions of
                                    // the card definition; only the subCardId passed down differs,
                                    // and it selects that record's values.
                                    var allItems = GetCardChildItems(card);
                                    var sortedItems = SortCardItemsByLinkedList(allItems);
                                    instanceBuilder.OpenComponent<MudGrid>(31 + i * 10);
                                    instanceBuilder.AddAttribute(32 + i * 10, "Spacing", 0);
                                    instanceBuilder.AddAttribute(33 + i * 10,
                                        "ChildContent", (RenderFragment)(itemsBuilder =>
                                        {
                                            RenderCardItems(itemsBuilder, sortedItems,
                                                subCardId, 40 + i * 100);
                                        }));
                                    instanceBuilder.CloseComponent(); // MudGrid
                                    instanceBuilder.CloseElement(); // instance card
                                }));
                                gridBuilder.CloseComponent(); // MudItem
                            }
                        }
                        else
                        {
                            // 没有记录时显示提示
                            gridBuilder.OpenComponent<MudItem>(1000);
                            gridBuilder.AddAttribute(1001, "xs", 12);
                            gridBuilder.AddAttribute(1002, "ChildContent", (RenderFragment)(noDataBuilder =>
                            {
                                noDataBuilder.OpenComponent<MudText>(1003);
                                noDataBuilder.AddAttribute(1004, "Typo", Typo.body2);
                                noDataBuilder.AddAttribute(1005, "ChildContent", (RenderFragment)(textBuilder =>
                                {
                                    textBuilder.AddContent(1006, "此多重记录卡片下暂无数据。");
                                }));
                                noDataBuilder.CloseComponent(); // MudText
                            }));
                            gridBuilder.CloseComponent(); // MudItem
                        }
                    }
                    else
                    {
                        // 非多记录卡片 - 使用单向链表排序处理卡片、问题和嵌套卡片
                        var allItems = GetCardChildItems(card);
                        // Ordinary cards render their children with the enclosing instance id
                        // unchanged, with sequences starting at 2000.
                        var sortedItems = SortCardItemsByLinkedList(allItems);
                        RenderCardItems(gridBuilder, sortedItems, parentSubCardId, 2000);
                    }
                }));

                cardBuilder.CloseComponent(); // MudGrid
                cardBuilder.CloseElement(); // 内容div
                cardBuilder.CloseElement(); // 卡片最外层div
            }));

            builder.CloseComponent(); // MudItem
        };
    }

    /// <summary>
    /// 渲染卡片项目（问题和嵌套卡片）
    /// </summary>
    private void RenderCardItems(RenderTreeBuilder builder, List<object> items, Guid? subCardId, int sequence)
    {
        // Renders the already sorted children in order, giving item n the sequence block sequence
        // + n * 10. index also advances for skipped cards, so each item's block depends only on
        // its list position.
        int index = 0;
        foreach (var item in items)
        {
            if (item is form_card nestedCard)
            {
                // 跳过不可见或没有有效答案的嵌套卡片
                if (!IsCardVisible(nestedCard) || !HasValidAnswers(nestedCard, subCardId))
                {
                    // A nested card that is hidden or has no displayable value is skipped before
                    // any MudItem wrapper is opened, so no empty grid cell remains.
                    continue;
                }

                // 渲染嵌套卡片
                builder.OpenComponent<MudItem>(sequence + index * 10);
                builder.AddAttribute(sequence + index * 10 + 1, "xs", 12);
                builder.AddAttribute(sequence + index * 10 + 2, "ChildContent", (RenderFragment)(childBuilder =>
                {
                    // Recursion: the nested card goes through RenderCard with the same subCardId,
                    // which repeats the checks and renders that card's own children.
                    childBuilder.AddContent(sequence + index * 10 + 3, RenderCard(nestedCard, subCardId));
                }));
                builder.CloseComponent();
            }
            else if (item is form_question question)
            {
                // 渲染问题
                RenderQuestion(builder, question, subCardId, sequence + index * 10);
            }

            index++;
        }
    }

    #endregion

    #region 问题渲染

    /// <summary>
    /// 渲染问题
    /// 使用FormServiceV2的TryGetQuestionStatus方法检查问题可见性
    /// </summary>
    private void RenderQuestion(RenderTreeBuilder builder, form_question question, Guid? subCardId, int sequence)
    {
        // 安全检查：确保服务已创建
        if (_formSetService == null)
        {
            // A question is rendered only when its value is displayable and TryGetQuestionStatus
            // reports it visible for this subCardId; otherwise nothing is added, not even an empty
            // cell. Without a service nothing is rendered.
            return;
        }
        
        // 使用FormServiceV2的GetQuestionValue方法获取灌注后的值（区分全局答案和实例答案）
        var value = _formSetService.GetQuestionValue(question, subCardId);
        // The value is read per subCardId, so the same question shows different answers in
        // different multi-record instances.
        var shouldDisplayValue = ShouldDisplayQuestion(value);
        
        // 获取问题的可见状态
        bool hasStatus = _formSetService.TryGetQuestionStatus(question, subCardId);


        if (shouldDisplayValue)
        {
            if (hasStatus)
            {
                // 根据placeholder_width_ratio设置Grid显示比例
                int xsSpan = question.placeholder_width_ratio > 0 && question.placeholder_width_ratio <= 12 ? 12 / question.placeholder_width_ratio : 12;
                // On sm and up the width is 12 / placeholder_width_ratio with integer division:
                // ratio 2 gives 6 (two per row), ratio 3 gives 4 and ratio 5 gives 2. A ratio of
                // 0, below 0 or above 12 gives the full 12, and the clamp keeps the result within
                // 1 to 12. On xs the item always spans the full row.
                xsSpan = Math.Max(1, Math.Min(12, xsSpan)); // 确保值在合理范围内

                builder.OpenComponent<MudItem>(sequence);
                builder.AddAttribute(sequence + 1, "xs", 12);
                builder.AddAttribute(sequence + 2, "sm", xsSpan);
                builder.AddAttribute(sequence + 3, "ChildContent", (RenderFragment)(contentBuilder =>
                {
                    contentBuilder.OpenElement(sequence + 4, "div");
                    contentBuilder.OpenComponent<MudText>(sequence + 6);
                    contentBuilder.AddAttribute(sequence + 7, "Typo", Typo.body2);
                    contentBuilder.AddAttribute(sequence + 9, "ChildContent", (RenderFragment)(textBuilder =>
                    {
                        textBuilder.OpenElement(sequence + 10, "strong");
                        // The display name and a full-width colon are printed in bold, followed by
                        // the formatted value for every data type except "文件".
                        textBuilder.AddContent(sequence + 11, $"{question.display_name}：");
                        textBuilder.CloseElement(); // strong

                        // 非文件类型的问题直接显示格式化后的值
                        if (question.data_type != "文件")
                        {
                            textBuilder.AddContent(sequence + 12, FormatQuestionValue(value, question));
                        }
                    }));

                    contentBuilder.CloseComponent(); // MudText

                    // 对于文件类型的问题，特殊处理渲染
                    if (question.data_type == "文件")
                    {
                        // 用MudGrid来显示文件
                        var fileList = value as List<string>;
                        // File answers are laid out only when the value is a List<string>; any
                        // other type, or an empty list, shows just the label.
                        if (fileList != null && fileList.Any())
                        {
                            contentBuilder.OpenComponent<MudGrid>(sequence + 20);
                            contentBuilder.AddAttribute(sequence + 21, "Spacing", 1);
                            contentBuilder.AddAttribute(sequence + 22, "ChildContent", (RenderFragment)(gridBuilder =>
                            {
                                int fileIdx = 0;
                                foreach (var file in fileList)
                                {
                                    var extension = Path.GetExtension(file).ToLower();
                                    // The display name drops everything up to and including the
                                    // first underscore. For example, "abc_report_v1.pdf" splits
                                    // into abc, report and v1.pdf and rejoins as "report_v1.pdf".
                                    // A name without an underscore yields an empty display name.
                                    var displayName = string.Join("_", file.Split('_')[1..]); // 去除GUID部分

                                    gridBuilder.OpenComponent<MudItem>(sequence + 30 + fileIdx * 10);
                                    // Each file takes half a row on xs (6 of 12) and one sixth of
                                    // a row at md and up (2 of 12).
                                    gridBuilder.AddAttribute(sequence + 31 + fileIdx * 10, "xs", 6);
                                    gridBuilder.AddAttribute(sequence + 32 + fileIdx * 10, "md", 2);
                                    gridBuilder.AddAttribute(sequence + 33 + fileIdx * 10, "ChildContent", (RenderFragment)(itemBuilder =>
                                    {
                                        itemBuilder.OpenElement(sequence + 34 + fileIdx * 10, "div");
                                        itemBuilder.AddAttribute(sequence + 35 + fileIdx * 10, "class", "file-item");

                                        // 上方文件名预览
                                        itemBuilder.OpenElement(sequence + 45 + fileIdx * 10, "div");
                                        itemBuilder.AddAttribute(sequence + 46 + fileIdx * 10, "class", "file-name-preview");
                                        itemBuilder.AddContent(sequence + 47 + fileIdx * 10, displayName);
                                        itemBuilder.CloseElement(); // file-name-preview

                                        // 下方文件内容预览
                                        itemBuilder.OpenElement(sequence + 48 + fileIdx * 10, "div");
                                        itemBuilder.AddAttribute(sequence + 49 + fileIdx * 10, "class", "file-item-content");

                                        // Image files get a thumbnail served from /uploads/
                                        // followed by the stored file name; all other files get a
                                        // generic icon.
                                        if (ImageExtensions.Contains(extension))
                                        {
                                            // 图片文件，显示预览图
                                            itemBuilder.OpenElement(sequence + 50 + fileIdx * 10, "img");
                                            itemBuilder.AddAttribute(sequence + 51 + fileIdx * 10, "src", $"/uploads/{file}");
                                            itemBuilder.AddAttribute(sequence + 52 + fileIdx * 10, "alt", displayName);
                                            itemBuilder.AddAttribute(sequence + 53 + fileIdx * 10, "class", "file-preview-image");
                                            // Clicking a thumbnail opens PreviewImage with the
                                            // whole file list, so the dialog can page through
                                            // every image of this question.
                                            itemBuilder.AddAttribute(sequence + 54 + fileIdx * 10, "onclick", EventCallback.Factory.Create(this, () => PreviewImage(fileList, file)));
                                            itemBuilder.CloseElement(); // img
                                        }
                                        else
                                        {
                                            // 非图片文件，显示文件图标
                                            itemBuilder.OpenElement(sequence + 54 + fileIdx * 10, "div");
                                            itemBuilder.AddAttribute(sequence + 55 + fileIdx * 10, "class", "file-icon-container");

                                            // 使用MudIcon显示文件图标
                                            itemBuilder.OpenComponent<MudIcon>(sequence + 56 + fileIdx * 10);
                                            itemBuilder.AddAttribute(sequence + 57 + fileIdx * 10, "Icon", @"<path d=""M0 0h24v24H0V0z"" fill=""none""/><path d=""M14 2H6c-1.1 0-1.99.9-1.99 2L4 20c0 1.1.89 2 1.99 2H18c1.1 0 2-.9 2-2V8l-6-6zM6 20V4h7v5h5v11H6z""/>");
                                            itemBuilder.AddAttribute(sequence + 58 + fileIdx * 10, "Size", Size.Large);
                                            itemBuilder.AddAttribute(sequence + 59 + fileIdx * 10, "Color", Color.Primary);
                                            itemBuilder.CloseComponent();

                                            itemBuilder.CloseElement(); // file-icon-container
                                        }

                                        itemBuilder.CloseElement(); // file-item-content

                                        itemBuilder.CloseElement(); // file-item (外层div)
                                    }));
                                    gridBuilder.CloseComponent();
                                    fileIdx++;
                                }
                            }));
                            contentBuilder.CloseComponent(); // MudGrid
                        }
                    }

                    contentBuilder.CloseElement(); // div
                }));

                builder.CloseComponent(); // MudItem
            }
        }
    }

    /// <summary>
    /// 判断是否应该显示问题
    /// </summary>
    private bool ShouldDisplayQuestion(object? value)
    {
        // 如果值为NULL，不显示
        if (value == null || value == DBNull.Value)
        {
            // Null and DBNull both count as no answer.
            return false;
        }

        // 如果值为空集合，不显示
        if (value is IEnumerable<string> collection && !collection.Any())
        {
            // An empty string collection, such as a selection with nothing chosen or an empty file
            // list, also counts as no answer. Every other value, including 0 or false, is
            // displayable.
            return false;
        }

        // 其他情况都显示
        return true;
    }

    /// <summary>
    /// 格式化问题值
    /// </summary>
    private string FormatQuestionValue(object? value, form_question question)
    {
        // Turns a value into text according to data_type; any case whose value is not the expected
        // type falls through to ToString().
        if (value == null)
        {
            return string.Empty;
        }

        // 根据问题类型格式化值
        switch (question.data_type)
        {
            case "文本":
                break;
            case "数值":
                if (value is decimal decimalValue)
                {
                    // number_decimal_places sets the fixed-point digits and defaults to 2:
                    // 3.14159m with null places gives "3.14", and with 0 places gives "3".
                    var decimalPlaces = question.number_decimal_places ?? 2;
                    var format = $"F{decimalPlaces}";
                    return decimalValue.ToString(format);
                }

                break;
            case "日期":
                if (value is DateTime dateTimeValue)
                {
                    // A null or empty date_format falls back to yyyy-MM-dd; formatting uses the
                    // current culture.
                    var format = string.IsNullOrEmpty(question.date_format) ? "yyyy-MM-dd" : question.date_format;
                    return dateTimeValue.ToString(format);
                }

                break;
            case "选择":
            case "文件":
                // Multi-valued answers are joined with ", ", so ["a", "b"] becomes "a, b".
                if (value is IEnumerable<string> selectedValues)
                {
                    return string.Join(", ", selectedValues);
                }

                break;
            default:
                // Other data types join string collections the same way, so a list never prints
                // its type name through ToString.
                if (value is IEnumerable<string> otherValues)
                {
                    return string.Join(", ", otherValues);
                }

                break;
        }

        return value.ToString() ?? string.Empty;
    }

    /// <summary>
    /// 获取卡片的子项（问题和嵌套卡片）
    /// </summary>
    private List<object> GetCardChildItems(form_card card)
    {
        // Collects child cards first and questions second. The linked-list sort depends on this
        // order only when choosing between several headless nodes and when placing nodes the chain
        // never reached.
        var items = new List<object>();

        // 添加所有子卡片
        items.AddRange(card.Inverseparent.Cast<object>());

        // 添加问题
        items.AddRange(card.form_question.Cast<object>());

        return items; // 排序已在调用处统一进行处理
    }

    #endregion

    #region 辅助方法

    /// <summary>
    /// 检查卡片是否可见
    /// </summary>
    private bool IsCardVisible(form_card card)
    {
        // A null status, whether from a missing service or from no status for the card, is treated
        // as hidden, and so is an exception. Each check writes a warning-level log entry with the
        // card name, id and result.
        try
        {
            // 使用_formSetService中的状态判断卡片可见性
            var status = _formSetService?.TryGetCardStatus(card.id);
            var isVisible = status.GetValueOrDefault();
            inj_Logger.LogWarning($"卡片可见性检查: {card.name} ({card.id}) - TryGetCardStatus: {status}, 结果: {isVisible}");
            return isVisible;
        }
        catch (Exception ex)
        {
            inj_Logger.LogWarning(ex, "检查卡片可见性失败: {CardId}", card.id);
            // 发生异常时，假设卡片不可见
            return false;
        }
    }

    /// <summary>
    /// Builds the image-only subset of the question's files and opens ImagePreviewDialog at the
    /// clicked file's index in that subset. Example: files [a.pdf, b.png, c.jpg] with c.jpg clicked
    /// give images [b.png, c.jpg] and InitialIndex 1. When names repeat, IndexOf picks the first
    /// match.
    /// </summary>
    private async Task PreviewImage(List<string> fileList, string fileName)
    {
        // 提取所有图片文件
        var imageFiles = fileList.Where(f => ImageExtensions.Contains(Path.GetExtension(f).ToLower())).ToList();

        // 找到当前图片的索引
        if (imageFiles.Any())
        {
            var initialIndex = imageFiles.IndexOf(fileName);

            // 创建对话框参数
            var parameters = new DialogParameters<ImagePreviewDialog>
            {
                { x => x.Images, imageFiles },
                { x => x.InitialIndex, initialIndex }
            };

            // 打开支持轮播的图片预览对话框
            var options = new DialogOptions
            {
                MaxWidth = MaxWidth.ExtraLarge,
                FullScreen = false
            };

            await inj_dialogService.ShowAsync<ImagePreviewDialog>("图片预览", parameters, options);
        }
    }

    #endregion

    #region 资源清理

    /// <summary>
    /// Disposes the form-set service, preferring DisposeAsync when it is available, and then runs
    /// base disposal last.
    /// </summary>
    protected override async Task OnPageDisposedAsync()
    {
        try
        {
            if (_formSetService != null)
            {
                if (_formSetService is IAsyncDisposable asyncDisposable)
                {
                    await asyncDisposable.DisposeAsync();
                }
                else if (_formSetService is IDisposable disposable)
                {
                    disposable.Dispose();
                }
            }
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("only implements IAsyncDisposable"))
        {
            // DI 注入的服务不能手动释放
        }
        catch
        {
            // 忽略释放异常
        }
        finally
        {
            // Cleared even when disposal throws; every disposal exception is swallowed, so base
            // disposal still runs and no later call sees a disposed service.
            _formSetService = null;
        }

        await base.OnPageDisposedAsync();
    }

    #endregion
}
