/*
 * Shows the questions of one target card one at a time, with a progress bar and previous, next and
 * submit buttons. Once the page is initialized, it works out the read-only flag, subscribes to the
 * form set service's value-changed event and fills _allQuestions. To fill the list it walks the
 * target card and its visible child cards in their pre_uid/next_uid linked order, keeping only the
 * visible questions. Each value change restarts a 200 ms timer; when it fires, the list is rebuilt
 * and the user's position is restored by question id. Next checks the current required question,
 * Submit checks every visible required question before invoking OnSubmit, and disposal removes the
 * subscription and the timer.
 */
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
#pragma warning disable CS1998, CS8620, CS8602

namespace Dorrinor.FormSetLib.Slot.FormEngine;

/// <summary>
/// 移动端单个题目渲染组件（进度条模式）
/// 支持上下题切换的单题展示模式
/// </summary>
public class DorrinorFormFormForIpadSingle : Base.Base, IAsyncDisposable
{
    #region 参数定义

    /// <summary>
    /// 表单集服务 - 通过级联参数从父组件获取
    /// </summary>
    [CascadingParameter(Name = nameof(FormSetService)), EditorRequired]
    public IFormsetService FormSetService { get; set; }

    /// <summary>
    /// 内部级联参数 - 事件只读状态
    /// </summary>
    private bool IsReadOnlyEvent { get; set; }

    /// <summary>
    /// 自适应设备类型
    /// </summary>
    [Parameter]
    public Enums.AdaptiveDeviceType AdaptiveDeviceType { get; set; }

    /// <summary>
    /// 表单数据 - 单表单模式下使用
    /// </summary>
    [Parameter, EditorRequired]
    public form_form Form { get; set; }

    /// <summary>
    /// 目标卡片ID
    /// </summary>
    [Parameter]
    public Guid? TargetCardId { get; set; }

    /// <summary>
    /// 提交事件回调
    /// </summary>
    [Parameter]
    public EventCallback OnSubmit { get; set; }

    /// <summary>
    /// 是否具有审核权限
    /// </summary>
    [Parameter]
    public bool HasAdvancedReviewPermission { get; set; }

    #endregion

    #region 字段定义

    /// <summary>
    /// BuildRenderTree emits nothing inside the cascading value until OnPageInitializedAsync sets
    /// this flag.
    /// </summary>
    private bool _isInitialized = false;

    /// <summary>
    /// 当前题目索引
    /// </summary>
    private int _currentQuestionIndex = 0;

    /// <summary>
    /// 前置定义更新防抖计时器
    /// </summary>
    private System.Timers.Timer _preconditionUpdateTimer;

    /// <summary>
    /// 卡片中的所有题目列表
    /// </summary>
    private List<form_question> _allQuestions = new();

    /// <summary>
    /// 当前进度百分比
    /// </summary>
    private double _progressPercentage => _allQuestions.Count <= 0
        ? 0d
        : (double)(_currentQuestionIndex + 1) / _allQuestions.Count * 100d;

    // 耗材数据服务
    [Inject] private IConsumableDataService _consumableDataService { get; set; }

    [Inject] private ILogger<DorrinorFormFormForIpadSingle> _logger { get; set; }

    [Inject] private ILoggerFactory inj_loggerFactory { get; set; }

    [Inject] private IJSRuntime inj_jsRuntime { get; set; }

    [Inject] private MudBlazor.ISnackbar inj_snackbar { get; set; }

    [Inject] private MudBlazor.IDialogService inj_dialogService { get; set; }

    [Inject] private IStaticDataService inj_staticDataService { get; set; }

    [Inject] private IConfiguration inj_configuration { get; set; }

    [Inject] private IDbContextFactory<CubeDbContext> ContextFactory { get; set; }

    #endregion

    #region 验证相关类

    /// <summary>
    /// 验证上下文
    /// </summary>
    private class ValidationContext
    {
        /// <summary>
        /// Holds one message per invalid required question, in the order the questions were
        /// visited.
        /// </summary>
        public List<string> ErrorMessages { get; set; } = new();
        /// <summary>
        /// Set only once through ??=, so it keeps the first invalid question reached and not the
        /// last.
        /// </summary>
        public form_question? FirstInvalidQuestion { get; set; }
        /// <summary>
        /// A card is recorded here before its visibility is checked, so each card id is validated
        /// at most once even if parent_id links form a loop.
        /// </summary>
        public HashSet<Guid> ProcessedCards { get; set; } = new();
    }

    /// <summary>
    /// 验证结果
    /// </summary>
    private class ValidationResult
    {
        /// <summary>
        /// Callers set this to true exactly when the error message list is empty.
        /// </summary>
        public bool IsValid { get; set; }
        public List<string> ErrorMessages { get; set; } = new();
        public form_question? FirstInvalidQuestion { get; set; }
    }

    #endregion

    #region 渲染方法

    /// <summary>
    /// 渲染页面内容
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The read-only flag cascades under the name "IsReadOnlyEvent", so descendant question
        // components can read it by that name.
        __builder.OpenComponent<CascadingValue<bool>>(0);
        __builder.AddComponentParameter(1, "Name", "IsReadOnlyEvent");
        __builder.AddComponentParameter(2, "Value", (
            IsReadOnlyEvent
            ));
        __builder.AddComponentParameter(3, "ChildContent", (RenderFragment)((__builder2) =>
            {

                // Before initialization, or when TargetCardId is null, only the empty cascading
                // wrapper is rendered.
                if (_isInitialized)
                {
                    if (TargetCardId.HasValue)
                    {
                        // The target card is looked up again on every render. When it is not in
                        // Form.form_card, the message at the bottom is shown instead of questions.
                        var mainCard = Form.form_card.FirstOrDefault(c => c.id == TargetCardId.Value);

                        if (mainCard != null)
                        {

                            // The list is empty when the target card is hidden or none of its
                            // questions are visible. In that case the no-questions message is
                            // shown.
                            if (_allQuestions.Count > 0)
                            {
                                __builder2.OpenElement(4, "div");
                                __builder2.AddAttribute(5, "class", "form-container");
                                __builder2.AddAttribute(6, "b-peler6lius");
                                __builder2.OpenElement(7, "div");
                                __builder2.AddAttribute(8, "class", "progress-indicator");
                                __builder2.AddAttribute(9, "b-peler6lius");
                                __builder2.OpenComponent<MudBlazor.MudProgressLinear>(10);
                                // The bar value is (index + 1) / count * 100. For example, index 2
                                // of 5 questions gives 3 / 5 * 100 = 60, and the last question
                                // always gives 100.
                                __builder2.AddComponentParameter(11, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(
            _progressPercentage
            ));
                                __builder2.AddComponentParameter(12, "Color", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(
            MudBlazor.Color.Primary
            ));
                                __builder2.AddComponentParameter(13, "Class", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(
            "mb-3"
            ));
                                __builder2.CloseComponent();
                                __builder2.AddMarkupContent(14, "\n                        ");
                                __builder2.OpenElement(15, "div");
                                __builder2.AddAttribute(16, "class", "progress-text");
                                __builder2.AddAttribute(17, "b-peler6lius");
                                __builder2.AddMarkupContent(18, "\n                            第 ");
                                // The index is shown 1-based, so index 0 reads as question 1.
                                __builder2.AddContent(19, 
            _currentQuestionIndex + 1
            );
                                __builder2.AddMarkupContent(20, " 题，共 ");
                                __builder2.AddContent(21, 
            _allQuestions.Count
            );
                                __builder2.AddMarkupContent(22, " 题\n                        ");
                                __builder2.CloseElement();
                                __builder2.CloseElement();

                                // This bounds check keeps the indexer from throwing if a reload
                                // has shrunk the list below the current index.
                                if (_currentQuestionIndex >= 0 && _currentQuestionIndex < _allQuestions.Count)
                                {
                                    var currentQuestion = _allQuestions[_currentQuestionIndex];



                                    __builder2.OpenElement(23, "div");
                                    __builder2.AddAttribute(24, "class", "question-display");
                                    __builder2.AddAttribute(25, "b-peler6lius");
                                    __builder2.OpenElement(26, "div");
                                    __builder2.AddAttribute(27, "class", "question-content");
                                    __builder2.AddAttribute(28, "b-peler6lius");
                                    __builder2.OpenComponent<Components.Question.DorrinorFormQuestionForIpad>(29);
                                    // Keying by question id makes Blazor create a fresh question
                                    // component when the index moves, instead of reusing one
                                    // instance with a different Question.
                                    __builder2.SetKey(currentQuestion.id);
                                    __builder2.AddComponentParameter(30, "Question", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(
            currentQuestion
            ));
                                    __builder2.AddComponentParameter(31, "AdaptiveDeviceType", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(
            AdaptiveDeviceType
            ));
                                    __builder2.AddComponentParameter(32, "IsInTable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(
            false
            ));
                                    __builder2.CloseComponent();
                                    __builder2.CloseElement();
                                    __builder2.CloseElement();
                                }

                                __builder2.OpenElement(33, "div");
                                __builder2.AddAttribute(34, "class", "navigation-buttons");
                                __builder2.AddAttribute(35, "b-peler6lius");

                                // The back button appears only after the first question. Otherwise
                                // an empty div of the same 45% width holds its place, so the
                                // right-hand button keeps its position.
                                if (_currentQuestionIndex > 0)
                                {
                                    __builder2.OpenComponent<MudBlazor.MudButton>(36);
                                    __builder2.AddComponentParameter(37, "Variant", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(
                        MudBlazor.Variant.Outlined
                        ));
                                    __builder2.AddComponentParameter(38, "Color", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(
                        MudBlazor.Color.Secondary
                        ));
                                    __builder2.AddComponentParameter(39, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(
                        Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, PreviousQuestion)
                        ));
                                    __builder2.AddComponentParameter(40, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(
                        MudBlazor.Size.Large
                        ));
                                    __builder2.AddComponentParameter(41, "Style", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(
                        "width: 45%;"
                        ));
                                    __builder2.AddComponentParameter(42, "ChildContent", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<RenderFragment>((__builder3) =>
                                        {
                                            __builder3.AddMarkupContent(43, "\n                                返回上一题\n                            ");
                                        }
                                        ));
                                    __builder2.CloseComponent();
                                }
                                else
                                {
                                    __builder2.AddMarkupContent(44, "<div style=\"width: 45%;\" b-peler6lius></div>");
                                }

                                // Every question except the last gets the Next button, and the
                                // last gets Submit. With a single question, only the placeholder
                                // and Submit appear.
                                if (_currentQuestionIndex < _allQuestions.Count - 1)
                                {
                                    __builder2.OpenComponent<MudBlazor.MudButton>(45);
                                    __builder2.AddComponentParameter(46, "Variant", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(
                        MudBlazor.Variant.Filled
                        ));
                                    __builder2.AddComponentParameter(47, "Color", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(
                        MudBlazor.Color.Primary
                        ));
                                    __builder2.AddComponentParameter(48, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(
                        Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, NextQuestion)
                        ));
                                    __builder2.AddComponentParameter(49, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(
                        MudBlazor.Size.Large
                        ));
                                    __builder2.AddComponentParameter(50, "Style", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(
                        "width: 45%;"
                        ));
                                    __builder2.AddComponentParameter(51, "ChildContent", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<RenderFragment>((__builder3) =>
                                        {
                                            __builder3.AddMarkupContent(52, "\n                                下一步\n                            ");
                                        }
                                        ));
                                    __builder2.CloseComponent();
                                }
                                else
                                {
                                    // The Submit button runs SubmitForm, which checks the whole
                                    // list rather than only the current question.
                                    __builder2.OpenComponent<MudBlazor.MudButton>(53);
                                    __builder2.AddComponentParameter(54, "Variant", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(
                        MudBlazor.Variant.Filled
                        ));
                                    __builder2.AddComponentParameter(55, "Color", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(
                        MudBlazor.Color.Success
                        ));
                                    __builder2.AddComponentParameter(56, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(
                        Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SubmitForm)
                        ));
                                    __builder2.AddComponentParameter(57, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(
                        MudBlazor.Size.Large
                        ));
                                    __builder2.AddComponentParameter(58, "Style", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(
                        "width: 45%;"
                        ));
                                    __builder2.AddComponentParameter(59, "ChildContent", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<RenderFragment>((__builder3) =>
                                        {
                                            __builder3.AddMarkupContent(60, "\n                                提交\n                            ");
                                        }
                                        ));
                                    __builder2.CloseComponent();
                                }

                                __builder2.CloseElement();
                                __builder2.CloseElement();
                            }
                            else
                            {
                                // Shown when the target card exists but yielded no visible
                                // questions.
                                __builder2.AddMarkupContent(61, "<div class=\"no-questions\" b-peler6lius><h4 b-peler6lius>该卡片下没有需要填写的题目</h4></div>");
                            }
                        }
                        else
                        {
                            // Shown when TargetCardId has a value that matches no card in the
                            // form.
                            __builder2.AddMarkupContent(62, "<div b-peler6lius><h4 b-peler6lius>未找到指定的卡片，请联系管理员</h4></div>");
                        }
                    }

                }
            }
            ));
        __builder.CloseComponent();
    }

    #endregion

    #region 生命周期方法

    /// <summary>
    /// 页面初始化
    /// </summary>
    protected override async Task OnPageInitializedAsync()
    {
        // The base page initialization runs first, before the read-only flag and the subscription
        // are set up.
        await base.OnPageInitializedAsync();
        _logger.LogWarning($"{Form.name} - {Form.id} 初始化");

        // 确定是否为只读模式（含层级角色审核权限检查）
        RecalcReadOnlyState();

        if (FormSetService != null)
        {
            // This handler is removed again in OnPageDisposedAsync. Every value change in the form
            // restarts the reload timer.
            FormSetService.OnQuestionValueChangedInForm += HandleQuestionValueChanged;
        }

        // The flag is set ahead of LoadAllQuestionsAsync, so any render in between sees an empty
        // list and shows the no-questions message.
        _isInitialized = true;

        await LoadAllQuestionsAsync();
    }

    /// <summary>
    /// 根据当前事件状态重新计算只读状态（保存后也应调用）
    /// </summary>
    private void RecalcReadOnlyState()
    {
        // With a null service or event the status is null. That matches neither status below, so
        // the form stays editable.
        var eventStatus = FormSetService?.PatientEvent?.event_status;
        // Archived is always read-only. Reviewed is read-only unless HasAdvancedReviewPermission
        // is true, so a reviewed event with the permission stays editable.
        IsReadOnlyEvent = eventStatus == "已归档" ||
                         (eventStatus == "已审核" && !HasAdvancedReviewPermission);
    }

    /// <summary>
    /// 加载所有题目到列表中
    /// </summary>
    private async Task LoadAllQuestionsAsync()
    {
        // Without a target card, the method returns before clearing, so the existing list and
        // index are left as they were.
        if (!TargetCardId.HasValue) return;

        // 找到的目标卡片
        var card = Form.form_card.FirstOrDefault(c => c.id == TargetCardId.Value);
        // A missing card also returns before the clear, keeping the previous list.
        if (card == null) return;

        // 清空题目列表并递归收集题目
        _allQuestions.Clear();
        // The list is cleared in place and refilled, so every reader of _allQuestions sees the new
        // contents.
        await CollectVisibleQuestionsAsync(card, _allQuestions);

        // Each load resets the index to 0. HandleQuestionValueChanged and
        // RefreshPreconditionsAsync restore the previous position by id afterwards.
        _currentQuestionIndex = 0;

        _logger.LogInformation($"加载完成，共找到 {_allQuestions.Count} 个可见题目");
    }

    /// <summary>
    /// 递归收集可见题目
    /// </summary>
    private async Task CollectVisibleQuestionsAsync(form_card card, List<form_question> questions)
    {
        // A hidden card ends the walk for its whole subtree. If the target card itself is hidden,
        // the list stays empty.
        if (card == null) return;

        // 状态不满足，则跳过这张卡片
        var cardVisible = FormSetService?.TryGetCardStatus(card.id) ?? false;
        // The service result decides visibility. A null service counts as hidden.
        if (!cardVisible)
        {
            _logger.LogDebug($"卡片 {card.name} ({card.id}) 不可见，跳过");
            return;
        }

        // 卡片可见，收集卡片中的所有节点
        var nodes = new List<object>();

        // 添加当前卡片的题目
        if (card.form_question != null && card.form_question.Any())
        {
            // Questions and child cards go into one list because they share a single sibling chain
            // through pre_uid and next_uid.
            nodes.AddRange(card.form_question);
        }

        // 添加子卡片
        var childCards = Form.form_card.Where(c => c.parent_id == card.id).ToList();
        // Child cards are found by parent_id across the whole form, not through the card itself.
        nodes.AddRange(childCards);

        // 按链表顺序排序
        var sortedNodes = SortLinkedNodes(nodes);

        // 遍历排序后的节点
        foreach (var node in sortedNodes)
        {
            // Visible questions are appended in chain order. For a child card, its own visible
            // questions are inserted at that point in the chain, depth first.
            if (node is form_question question)
            {
                var questionVisible = FormSetService?.TryGetQuestionStatus(question) ?? false;
                // Each question is checked through the service on its own, even inside a visible
                // card.
                if (questionVisible)
                {
                    questions.Add(question);
                    _logger.LogDebug($"添加可见题目：{question.display_name} ({question.id})");
                }
                else
                {
                    _logger.LogDebug($"题目 {question.display_name} ({question.id}) 不可见，跳过");
                }
            }
            else if (node is form_card childCard)
            {
                // 卡片可见，递归收集子卡片的题目
                await CollectVisibleQuestionsAsync(childCard, questions);
            }
        }
    }

    /// <summary>
    /// 按链表顺序排序节点（卡片或题目）
    /// </summary>
    private List<object> SortLinkedNodes(IEnumerable<object> nodes)
    {
        // Nodes are keyed by id. ToDictionary throws on a duplicate key, so a card and a question
        // sharing an id would fail here.
        var nodeDict = nodes.ToDictionary(n => n is form_card c ? c.id : (n is form_question q ? q.id : Guid.Empty));
        var sortedNodes = new List<object>();

        // The head is the first node without pre_uid. When there is none, the loop below adds
        // nothing and every node falls through to the leftover step.
        var currentNode = FindFirstNode(nodeDict.Values);
        // The Contains check ends a cycle. For the chain A → B → A, the result is A, B and then
        // the loop stops.
        while (currentNode != null && !sortedNodes.Contains(currentNode))
        {
            sortedNodes.Add(currentNode);
            // Following next_uid ends when the link is missing or points outside this card's
            // nodes.
            currentNode = GetNextNode(currentNode, nodeDict);
        }

        // 添加任何未排序的节点
        sortedNodes.AddRange(nodeDict.Values.Where(n => !sortedNodes.Contains(n)).ToList());

        // Nodes the chain never reached, such as those behind a broken link or a second head, are
        // appended after the chain in dictionary order.
        return sortedNodes;
    }

    /// <summary>
    /// 查找链表中的第一个节点
    /// </summary>
    private object? FindFirstNode(IEnumerable<object> nodes)
    {
        // When several nodes lack pre_uid, the first in enumeration order wins. The questions were
        // added before the child cards, so a question wins.
        return nodes.FirstOrDefault(n => 
            (n is form_card c && !c.pre_uid.HasValue) || 
            (n is form_question q && !q.pre_uid.HasValue));
    }

    /// <summary>
    /// 获取下一个节点
    /// </summary>
    private object? GetNextNode(object current, Dictionary<Guid, object> nodeDict)
    {
        // Anything that is neither a card nor a question has no next link and ends the chain.
        if (current == null) return null;
        
        // 获取当前节点的下一个节点ID
        Guid? nextId = current switch
        {
            form_card c => c.next_uid,
            form_question q => q.next_uid,
            _ => null
        };
        
        // A next_uid that names a node of another card ends the chain here.
        if (!nextId.HasValue || !nodeDict.TryGetValue(nextId.Value, out var next))
            return null;
            
        return next;
    }

    /// <summary>
    /// 按链表顺序排序题目
    /// </summary>
    private List<form_question> SortQuestionsByLinkedList(List<form_question> questions)
    {
        var sortedQuestions = new List<form_question>();
        // An empty input returns a new empty list.
        if (!questions.Any()) return sortedQuestions;

        // 找到第一个题目（没有前置题目）
        var firstQuestion = questions.FirstOrDefault(q => !q.pre_uid.HasValue);
        // With no head question, the input list itself is returned unchanged.
        if (firstQuestion == null) return questions;

        sortedQuestions.Add(firstQuestion);
        var currentQuestion = firstQuestion;
        // Ids are tracked so a next_uid loop stops the walk instead of running forever.
        var processed = new HashSet<Guid> { currentQuestion.id };

        // 按链表顺序添加题目
        while (currentQuestion.next_uid.HasValue)
        {
            // The next question is found by a linear search each step, so sorting costs O(n²) in
            // the number of questions.
            var nextQuestion = questions.FirstOrDefault(q => q.id == currentQuestion.next_uid);
            // A missing or already-seen next question ends the chain early, and the remaining
            // questions go through the leftover loop.
            if (nextQuestion == null || processed.Contains(nextQuestion.id)) break;

            sortedQuestions.Add(nextQuestion);
            processed.Add(nextQuestion.id);
            currentQuestion = nextQuestion;
        }

        // 添加任何未排序的题目
        foreach (var question in questions)
        {
            // Questions the chain did not reach are appended in their input order.
            if (!processed.Contains(question.id))
            {
                sortedQuestions.Add(question);
            }
        }

        return sortedQuestions;
    }

    /// <summary>
    /// 导航到下一题
    /// </summary>
    private async Task NextQuestion()
    {
        // On the last question this does nothing.
        if (_currentQuestionIndex >= _allQuestions.Count - 1) return;

        // 验证当前题目是否为必填且已填写
        var currentQuestion = _allQuestions[_currentQuestionIndex];

        // Only required questions stop navigation. Visibility is not checked again here because
        // the list holds only questions that were visible when it was last loaded.
        if (currentQuestion.is_required)
        {
            var isValid = await ValidateQuestionValueAsync(currentQuestion);
            if (!isValid)
            {
                // On failure a warning names the question and the index stays where it is.
                inj_snackbar?.Add($"请填写必填题：【{currentQuestion.display_name}】", MudBlazor.Severity.Warning);
                return;
            }
        }

        // The index only moves forward one step after the current question passes or is optional.
        _currentQuestionIndex++;
        StateHasChanged();
    }

    /// <summary>
    /// 返回上一题
    /// </summary>
    private Task PreviousQuestion()
    {
        // On the first question this does nothing.
        if (_currentQuestionIndex <= 0) return Task.CompletedTask;

        _currentQuestionIndex--;
        StateHasChanged();

        return Task.CompletedTask;
    }

    /// <summary>
    /// 提交表单 - 单题浏览模式需要验证所有题目的必填项
    /// </summary>
    private async Task SubmitForm()
    {
        // With no questions there is nothing to check or submit.
        if (_allQuestions.Count == 0) return;

        // 单题浏览模式：验证所有题目的必填项
        var validationResult = await ValidateAllRequiredQuestionsAsync();

        if (!validationResult.IsValid)
        {
            // Only the first message is shown to the user, even when several questions fail.
            await ShowValidationErrorAsync(validationResult.ErrorMessages, validationResult.FirstInvalidQuestion);

            // 如果有第一个无效题目，跳转到该题目
            if (validationResult.FirstInvalidQuestion != null)
            {
                // The first invalid question comes from _allQuestions, so the user is moved
                // straight to it. The >= 0 guard covers a -1 from FindIndex.
                var invalidIndex = _allQuestions.FindIndex(q => q.id == validationResult.FirstInvalidQuestion.id);
                if (invalidIndex >= 0)
                {
                    _currentQuestionIndex = invalidIndex;
                    StateHasChanged();
                }
            }

            return;
        }

        // OnSubmit is reached only after every visible required question passes.
        await ExecuteSubmitAsync();
    }

    /// <summary>
    /// 验证所有必填题目（单题浏览模式专用）
    /// </summary>
    private async Task<ValidationResult> ValidateAllRequiredQuestionsAsync()
    {
        // Results are gathered in list order, which is the same order the user steps through.
        var errorMessages = new List<string>();
        form_question? firstInvalidQuestion = null;

        // Visibility is checked again at submit time, so a question hidden by a later answer but
        // still in the list is skipped.
        foreach (var question in _allQuestions)
        {
            // 检查题目是否可见
            var questionVisible = FormSetService?.TryGetQuestionStatus(question) ?? false;

            // An optional question is never checked, and neither is a required one that is now
            // hidden.
            if (question.is_required && questionVisible)
            {
                var isValid = await ValidateQuestionValueAsync(question);
                if (!isValid)
                {
                    errorMessages.Add($"请填写必填题：【{question.display_name}】");
                    // Keeps the earliest failing question in list order, which is where SubmitForm
                    // jumps.
                    firstInvalidQuestion ??= question;
                }
            }
        }

        return new ValidationResult
        {
            IsValid = !errorMessages.Any(),
            ErrorMessages = errorMessages,
            FirstInvalidQuestion = firstInvalidQuestion
        };
    }

    /// <summary>
    /// 验证可见卡片中的必填题目
    /// </summary>
    private async Task<ValidationResult> ValidateRequiredQuestionsAsync(form_card card)
    {
        // Each call gets a fresh context, so the processed-card set and the messages never carry
        // over between calls.
        var context = new ValidationContext();
        await ValidateCardAndChildrenAsync(card, context);

        return new ValidationResult
        {
            IsValid = !context.ErrorMessages.Any(),
            ErrorMessages = context.ErrorMessages,
            FirstInvalidQuestion = context.FirstInvalidQuestion
        };
    }

    /// <summary>
    /// 验证卡片及其子卡片的必填题目
    /// </summary>
    private async Task ValidateCardAndChildrenAsync(form_card card, ValidationContext context)
    {
        // Seeing a card twice returns at once, which protects the recursion against a parent_id
        // loop.
        if (context.ProcessedCards.Contains(card.id))
            return;

        // The id is recorded before the visibility check, so a hidden card is also counted as
        // handled.
        context.ProcessedCards.Add(card.id);

        // 检查卡片可见性
        var cardVisible = FormSetService?.TryGetCardStatus(card.id) ?? false;
        // A hidden card skips its own questions and every descendant card.
        if (!cardVisible)
        {
            _logger.LogDebug($"验证时跳过不可见卡片：{card.name} ({card.id})");
            return;
        }

        // 验证卡片中的题目
        await ValidateCardQuestionsAsync(card, context);

        // 递归验证子卡片
        if (card.type == "multiple")
        {
            // Cards whose type is "multiple" go through ValidateMultipleCardChildrenAsync, which
            // recurses into each direct child card just as the other branch does.
            await ValidateMultipleCardChildrenAsync(card, context);
        }
        else
        {
            // Child cards are taken in the order they appear in Form.form_card, not in linked
            // order.
            var childCards = Form.form_card.Where(c => c.parent_id == card.id).ToList();
            foreach (var childCard in childCards)
            {
                await ValidateCardAndChildrenAsync(childCard, context);
            }
        }
    }

    /// <summary>
    /// 验证多实例卡片的子卡片
    /// </summary>
    private async Task ValidateMultipleCardChildrenAsync(form_card card, ValidationContext context)
    {
        // Direct children are matched by parent_id and each one is validated by recursion.
        var childCards = Form.form_card.Where(c => c.parent_id == card.id).ToList();
        foreach (var childCard in childCards)
        {
            await ValidateCardAndChildrenAsync(childCard, context);
        }
    }

    /// <summary>
    /// 验证卡片中的题目
    /// </summary>
    private async Task ValidateCardQuestionsAsync(form_card card, ValidationContext context)
    {
        // A card with a null or empty question collection adds no errors.
        if (card.form_question == null || !card.form_question.Any())
            return;

        // Questions are sorted into linked order first, so messages and the first invalid question
        // follow the order on screen.
        var sortedQuestions = SortQuestionsByLinkedList(card.form_question.ToList());

        foreach (var question in sortedQuestions)
        {
            // 检查题目可见性
            var questionVisible = FormSetService?.TryGetQuestionStatus(question) ?? false;
            if (!questionVisible)
            {
                _logger.LogDebug($"验证时跳过不可见题目：{question.display_name} ({question.id})");
                continue;
            }

            if (question.is_required)
            {
                // The card is passed along, but the outcome depends only on the question's
                // data_type and its value.
                var isValid = await ValidateQuestionValueAsync(question, card);
                if (!isValid)
                {
                    context.ErrorMessages.Add($"请填写必填题：【{question.display_name}】");
                    // Only the first failure across all cards visited in this context is kept.
                    context.FirstInvalidQuestion ??= question;
                }
            }
        }
    }

    /// <summary>
    /// 验证题目值是否有效
    /// </summary>
    private async Task<bool> ValidateQuestionValueAsync(form_question question, form_card? card = null)
    {
        try
        {
            // An exception thrown by the service here, or by any check below, is caught and
            // counted as invalid.
            var questionValue = FormSetService.GetQuestionValue(question);

            // Each data type has its own emptiness test. A type not listed here always passes.
            switch (question.data_type)
            {
                case "文本":
                    return ValidateTextValue(questionValue);
                case "数值":
                    return ValidateNumberValue(questionValue);
                case "选择":
                    return ValidateSelectValue(questionValue);
                case "日期":
                    return ValidateDateValue(questionValue);
                case "文件":
                    return ValidateFileValue(questionValue);
                case "耗材":
                    // Consumable questions are the only case that awaits I/O. Their records are
                    // fetched rather than read from the question value.
                    return await ValidateConsumableValueAsync(question);
                default:
                    // Unknown data types pass, so a required question of such a type never blocks
                    // navigation or submit.
                    return true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "验证题目值时发生错误：{QuestionName} ({QuestionId})", question.display_name, question.id);
            // A failure makes the question count as unfilled, which blocks Next and Submit for it.
            return false;
        }
    }

    /// <summary>
    /// 验证耗材值是否有效
    /// </summary>
    private async Task<bool> ValidateConsumableValueAsync(form_question question)
    {
        // Without a service, a patient event id, or a non-empty consumable_config_id, the question
        // fails.
        if (FormSetService == null || FormSetService.PatientEventID == Guid.Empty || !question.consumable_config_id.HasValue || question.consumable_config_id.Value == Guid.Empty)
            return false;

        // If the configuration cannot be found, the question fails as well.
        var config = await _consumableDataService.GetConfigAsync(question.consumable_config_id.Value);
        if (config == null)
            return false;
        // Usage records are read per patient event and question id.
        var usages = await _consumableDataService.GetUsageAsync(FormSetService.PatientEventID, question.id);
        // The record check is handed to ConsumableRecordValidationHelper together with the
        // configuration's AttributeDefs.
        return ConsumableRecordValidationHelper.HasValidRecords(config.AttributeDefs, usages);
    }

    /// <summary>
    /// 验证文本值
    /// </summary>
    private bool ValidateTextValue(object? value)
    {
        // A null value counts as unfilled.
        if (value == null) return false;
        // A value whose text is empty or only whitespace fails. For example, "  " fails and "a"
        // passes.
        return !string.IsNullOrWhiteSpace(value.ToString());
    }

    /// <summary>
    /// 验证数值
    /// </summary>
    private bool ValidateNumberValue(object? value)
    {
        if (value == null) return false;

        // A boxed decimal passes at once, without being converted to text.
        if (value is decimal)
        {
            return true;
        }

        // Any other value passes only if its text parses as a decimal. For example, "3.5" passes
        // and "abc" fails.
        return decimal.TryParse(value.ToString(), out _);
    }

    /// <summary>
    /// 验证选择值
    /// </summary>
    private bool ValidateSelectValue(object? value)
    {
        if (value == null) return false;

        // A collection passes if at least one entry is not blank, so ["", "A"] passes and []
        // fails. A plain string is not an IEnumerable<string>, so it takes the text check below.
        if (value is IEnumerable<string> stringCollection)
        {
            return stringCollection.Any(s => !string.IsNullOrWhiteSpace(s));
        }

        // A single value passes when its text is not blank.
        return !string.IsNullOrWhiteSpace(value.ToString());
    }

    /// <summary>
    /// 验证日期值
    /// </summary>
    private bool ValidateDateValue(object? value)
    {
        if (value == null) return false;

        // Only DateTime values are accepted, and DateTime.MinValue counts as empty.
        if (value is DateTime dateValue)
        {
            return dateValue != DateTime.MinValue;
        }

        // A date held in any other type fails, including a date string.
        return false;
    }

    /// <summary>
    /// 验证文件值
    /// </summary>
    private bool ValidateFileValue(object? value)
    {
        if (value == null) return false;

        // File values follow the same rule as select values: a collection needs one non-blank
        // entry.
        if (value is IEnumerable<string> filesCollection)
        {
            return filesCollection.Any(f => !string.IsNullOrWhiteSpace(f));
        }

        return !string.IsNullOrWhiteSpace(value.ToString());
    }

    /// <summary>
    /// 显示验证错误信息
    /// </summary>
    private Task ShowValidationErrorAsync(List<string> errorMessages, form_question? firstInvalidQuestion = null)
    {
        // Only the first message is logged and shown. An empty list gives null and falls back to
        // the generic text.
        var errorText = errorMessages.FirstOrDefault();
        _logger.LogWarning("表单验证失败：{ErrorText}", errorText);
        // The error is reported through the snackbar only. No dialog is opened here.
        inj_snackbar?.Add(errorText ?? "请填写必填题", MudBlazor.Severity.Error);
        return Task.CompletedTask;
    }

    /// <summary>
    /// 滚动到指定题目
    /// </summary>
    private async Task ScrollToQuestionAsync(form_question question)
    {
        try
        {
            // The DOM id is built as "question-" followed by the question id, then passed to the
            // module's scrollToElement function.
            var questionId = $"question-{question.id}";
            var jsModule = await GetDorrinorFormHelpersModuleAsync();
            // InvokeVoidAsync ignores any return value from the JavaScript function.
            await jsModule.InvokeVoidAsync("scrollToElement", questionId);

            _logger.LogInformation("已滚动到题目：{QuestionName} ({QuestionId})", question.display_name, question.id);
        }
        catch (Exception ex)
        {
            // Failures are logged and not rethrown, so a scroll error never interrupts the caller.
            _logger.LogError(ex, "滚动到题目位置时发生错误：{QuestionName} ({QuestionId})",
                question.display_name, question.id);
        }
    }

    /// <summary>
    /// 执行表单提交
    /// </summary>
    private async Task ExecuteSubmitAsync()
    {
        // Exceptions from the parent's OnSubmit handler are caught here, logged, and reported with
        // a retry message.
        try
        {
            if (inj_snackbar != null)
            {
                await OnSubmit.InvokeAsync();
            }

            _logger.LogInformation("表单提交完成：{FormName} ({FormId})", Form.name, Form.id);
        }
        catch (Exception ex)
        {
            // Failures are logged with the form name and id.
            _logger.LogError(ex, "表单提交失败：{FormName} ({FormId})", Form.name, Form.id);

            if (inj_snackbar != null)
            {
                inj_snackbar.Add("表单提交失败，请重试", MudBlazor.Severity.Error);
            }
        }
    }

    /// <summary>
    /// 处理题目值变更事件（前置定义下的联动显示）
    /// 使用防抖策略，延迟处理以确保关联验证先完成更新首条数据
    /// </summary>
    private void HandleQuestionValueChanged()
    {
        // 延迟处理以确保关联验证先完成
        if (_preconditionUpdateTimer == null)
        {
            // The timer is created on the first change and reused after that. With AutoReset off,
            // it fires once per restart, 200 ms after it was last started.
            _preconditionUpdateTimer = new System.Timers.Timer(200) { AutoReset = false };
            // Elapsed runs on a thread-pool thread. InvokeAsync moves the work onto the
            // component's dispatcher, which is needed before touching state or calling
            // StateHasChanged.
            _preconditionUpdateTimer.Elapsed += async (sender, e) =>
            {
                // The try block sits inside the dispatched work, so reload errors are logged
                // rather than lost on the timer thread.
                await InvokeAsync(async () =>
                {
                    try
                    {
                        _logger.LogDebug("前置定义防抖计时器触发，重新加载题目列表");
                        
                        // 保存当前关键状态
                        var currentQuestionId = _currentQuestionIndex >= 0 && _currentQuestionIndex < _allQuestions.Count 
                            ? _allQuestions[_currentQuestionIndex]?.id 
                            : null;
                        // The name is captured only for the log messages below.
                        var currentQuestionName = _currentQuestionIndex >= 0 && _currentQuestionIndex < _allQuestions.Count 
                            ? _allQuestions[_currentQuestionIndex]?.display_name 
                            : "未知";
                        
                        // 获取更新前的题目数量用于日志记录
                        var oldCount = _allQuestions.Count;
                        
                        // 重新加载题目列表
                        await LoadAllQuestionsAsync();
                        
                        // The counts before and after are logged so the effect of the change on
                        // visibility is recorded.
                        var newCount = _allQuestions.Count;
                        _logger.LogInformation($"前置定义更新完成：题目数量从 {oldCount} 变为 {newCount}");
                        
                        // 尝试恢复用户之前的位置
                        if (currentQuestionId.HasValue)
                        {
                            // The position is restored by id because indices shift when questions
                            // appear or disappear. For example, if question X sat at index 3 and
                            // an earlier question became visible, X moves to index 4 and the index
                            // follows it.
                            var currentIndex = _allQuestions.FindIndex(q => q.id == currentQuestionId.Value);
                            if (currentIndex >= 0)
                            {
                                // 之前的题目仍然可见，保持在当前位置
                                _currentQuestionIndex = currentIndex;
                                // The previous question is still visible, so the view stays on it.
                                _logger.LogDebug($"恢复到之前的题目位置：{currentIndex} - {currentQuestionName}");
                            }
                            else
                            {
                                // 之前的题目不再可见，重置到0
                                _currentQuestionIndex = 0;
                                // The previous question is gone, so the index stays at the 0 set
                                // by the load.
                                _logger.LogDebug($"之前的题目不再可见：{currentQuestionName}，重置到第一题");
                            }
                        }
                        
                        // The page redraws after every reload, even when the list did not change.
                        StateHasChanged();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "重新加载题目列表时发生错误");
                    }
                });
            };
        }

        // Stop followed by Start restarts the countdown. For example, three changes 100 ms apart
        // lead to a single reload 200 ms after the last one.
        _preconditionUpdateTimer.Stop();
        _preconditionUpdateTimer.Start();
    }

    /// <summary>
    /// 手动刷新前置定义（用于测试或外部调用）
    /// </summary>
    public async Task RefreshPreconditionsAsync()
    {
        try
        {
            // This runs the same reload and restore as the timer, but right away. It calls
            // StateHasChanged directly, so it expects to run on the component's dispatcher.
            _logger.LogDebug("手动刷新前置定义");

            // 停止防抖计时器
            _preconditionUpdateTimer?.Stop();

            // 保存当前关键状态
            var currentQuestionId = _currentQuestionIndex >= 0 && _currentQuestionIndex < _allQuestions.Count 
                ? _allQuestions[_currentQuestionIndex]?.id 
                : null;
            
            // 重新加载题目
            await LoadAllQuestionsAsync();

            // 恢复位置
            if (currentQuestionId.HasValue)
            {
                // The current question is looked up by id in the rebuilt list.
                var currentIndex = _allQuestions.FindIndex(q => q.id == currentQuestionId.Value);
                if (currentIndex >= 0)
                {
                    _currentQuestionIndex = currentIndex;
                    _logger.LogDebug($"恢复到之前的题目位置：{currentIndex}");
                }
                else
                {
                    // If the previous question is no longer visible, the user returns to the first
                    // question.
                    _currentQuestionIndex = 0;
                    _logger.LogDebug("之前的题目不再可见，重置到第一题");
                }
            }

            // The page redraws even when no position was saved, for example when the list was
            // empty before.
            StateHasChanged();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "手动刷新前置定义时发生错误");
        }
    }

    /// <summary>
    /// 按链表顺序排序卡片
    /// </summary>
    private List<form_card> SortCardsByLinkedList(List<form_card> cards)
    {
        // This works the same way as SortQuestionsByLinkedList, but for cards. An empty input
        // returns a new empty list.
        var sortedCards = new List<form_card>();
        if (!cards.Any()) return sortedCards;

        var firstCard = cards.FirstOrDefault(c => !c.pre_uid.HasValue);
        // With no head card, the input list itself is returned in its original order.
        if (firstCard == null) return cards;

        sortedCards.Add(firstCard);
        var currentCard = firstCard;
        var processed = new HashSet<Guid> { currentCard.id };

        // The next card is found by linear search. A missing or repeated card ends the chain.
        while (currentCard.next_uid.HasValue)
        {
            var nextCard = cards.FirstOrDefault(c => c.id == currentCard.next_uid);
            if (nextCard == null || processed.Contains(nextCard.id)) break;

            sortedCards.Add(nextCard);
            processed.Add(nextCard.id);
            currentCard = nextCard;
        }

        // Cards the chain did not reach are appended in their input order.
        foreach (var card in cards)
        {
            if (!processed.Contains(card.id))
            {
                sortedCards.Add(card);
            }
        }

        return sortedCards;
    }

    /// <summary>
    /// 渲染
    /// </summary>
    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        // Nothing is done after rendering.
        return Task.CompletedTask;
    }

    /// <summary>
    /// 销毁
    /// </summary>
    protected override async Task OnPageDisposedAsync()
    {
        // Base cleanup runs first, then this component's own resources are released.
        await base.OnPageDisposedAsync();

        // 清理防抖计时器
        _preconditionUpdateTimer?.Dispose();
        // Dispose stops the timer, so a pending reload does not fire after disposal.
        _preconditionUpdateTimer = null;

        _logger.LogWarning($"{Form.name} - {Form.id} 销毁");

        if (FormSetService != null)
        {
            // Unsubscribing keeps the service from calling HandleQuestionValueChanged on the
            // disposed component.
            FormSetService.OnQuestionValueChangedInForm -= HandleQuestionValueChanged;
        }
    }

    #endregion
}
