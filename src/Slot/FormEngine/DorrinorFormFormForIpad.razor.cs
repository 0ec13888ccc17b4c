/*
 * Renders one chosen card of a form for tablet devices, adds a submit button, and passes a
 * read-only flag to child components through a cascading value. On initialization it derives the
 * read-only state from the patient event status and the advanced review permission. It also
 * subscribes to the form service's question-change event and removes that subscription on
 * disposal. Pressing submit validates the required questions in the target card and its
 * non-multiple descendants, checking each visible required question by its data type; consumable
 * questions are checked through a data service lookup. If any check fails, the first message
 * appears in a snackbar and the page scrolls to the first failing question through a JavaScript
 * module; otherwise the OnSubmit callback runs.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Base;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.Models;
using Microsoft.EntityFrameworkCore;

namespace Dorrinor.FormSetLib.Slot.FormEngine;

/// <summary>
/// 病例表单主组件 - 表单容器
/// 支持iPad等平板设备访问
/// </summary>
public class DorrinorFormFormForIpad : Base.Base, IAsyncDisposable
{
    /// <summary>
    /// Gates rendering: it is set only at the end of initialization, so the render tree stays empty
    /// until the read-only state has been computed and the event subscription is in place.
    /// </summary>
    bool _isInitialized = false;

    #region Injection Services

    /// <summary>
    /// Supplies consumable configuration and usage records, and is used only for questions whose
    /// data type is the consumable type.
    /// </summary>
    [Inject] private IConsumableDataService _consumableDataService { get; set; } = null!;
    
    [Inject] private ILogger<DorrinorFormFormForIpad> _logger { get; set; } = null!;

    [Inject] private ILoggerFactory inj_loggerFactory { get; set; } = null!;

    [Inject] private IJSRuntime inj_jsRuntime { get; set; } = null!;

    [Inject] private ISnackbar inj_snackbar { get; set; } = null!;

    [Inject] private IDialogService inj_dialogService { get; set; } = null!;

    [Inject] private IStaticDataService inj_staticDataService { get; set; } = null!;

    [Inject] private IConfiguration inj_configuration { get; set; } = null!;

    [Inject] private IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = null!;

    #endregion

    #region Parameters



    /// <summary>
    /// Provides the patient event status, question visibility, question values and the change
    /// event. Most calls reach it through null-conditional access, so without it visibility
    /// defaults to true and values default to null.
    /// </summary>
    [CascadingParameter(Name = "FormSetService")]
    [EditorRequired] public IFormsetService FormSetService { get; set; } = null!;

    /// <summary>
    /// 当前设备类型
    /// </summary>
    [Parameter]
    public AdaptiveDeviceType AdaptiveDeviceType { get; set; }

    /// <summary>
    /// 要显示的表单
    /// </summary>
    [Parameter, EditorRequired]
    public form_form Form { get; set; } = null!;
    
    /// <summary>
    /// 要显示的目标卡片（可选）
    /// </summary>
    [Parameter]
    public Guid? TargetCardId { get; set; }

    /// <summary>
    /// 表单提交事件
    /// </summary>
    [Parameter]
    public EventCallback OnSubmit { get; set; }

    /// <summary>
    /// 是否拥有高级审核权限
    /// </summary>
    [Parameter]
    public bool HasAdvancedReviewPermission { get; set; } = false;
   

    #endregion

    #region 字段和属性

    /// <summary>
    /// Cascaded to descendants under the name "IsReadOnlyEvent". It is true for archived events,
    /// and for reviewed events when the user lacks advanced review permission.
    /// </summary>
    bool IsReadOnlyEvent { get; set; } = false;
    #endregion

    #region 生命周期

    protected override async Task OnPageInitializedAsync()
    {
        await base.OnPageInitializedAsync();
        _logger.LogWarning($"{Form.name} - {Form.id} 初始化");

        // 根据事件状态和权限判断是否只读
        RecalcReadOnlyState();
        
        // 订阅表单服务事件以检测题目变化
        if (FormSetService != null)
        {
            // This handler must be removed with the same delegate in OnPageDisposedAsync;
            // otherwise the service keeps a reference to this component after it is gone.
            FormSetService.OnQuestionValueChangedInForm += HandleQuestionValueChanged;
        }
        _isInitialized = true;
    }
    /// <summary>
    /// 仅在「加载或审核权限改变时」重新计算状态 -20251103
    /// </summary>
    void RecalcReadOnlyState()
    {
        // Worked cases: a reviewed status without the permission gives read-only, and a reviewed
        // status with it gives editable. A null status, from a missing service or event, also
        // gives editable.
        var status = FormSetService?.PatientEvent?.event_status;
        IsReadOnlyEvent = status == "已归档" || (status == "已审核" && !HasAdvancedReviewPermission);
    }

    #endregion
    #region 表单操作

    /// <summary>
    /// 表单提交处理
    /// </summary>
    private async Task SubmitForm()
    {
        // If TargetCardId is absent, or matches no card in Form.form_card, clicking submit does
        // nothing: no validation runs and no callback fires.
        if (TargetCardId.HasValue)
        {
            var targetCard = Form.form_card.FirstOrDefault(c => c.id == TargetCardId.Value);
            if (targetCard != null)
            {
                var validationResult = await ValidateRequiredQuestionsAsync(targetCard);
                if (!validationResult.IsValid)
                {
                    await ShowValidationErrorAsync(validationResult.ErrorMessages, validationResult.FirstInvalidQuestion);
                    return;
                }
                
                await ExecuteSubmitAsync();
            }
        }
    }

    /// <summary>
    /// 验证必填题设置
    /// </summary>
    /// <param name="card">要验证的卡片</param>
    /// <returns>验证结果</returns>
    private async Task<ValidationResult> ValidateRequiredQuestionsAsync(form_card card)
    {
        // One context is shared across the whole recursive walk, so messages accumulate in
        // visiting order and each card is validated at most once.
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
    /// 递归验证卡片及其子卡片
    /// </summary>
    /// <param name="card">要验证的卡片</param>
    /// <param name="context">验证上下文</param>
    private async Task ValidateCardAndChildrenAsync(form_card card, ValidationContext context)
    {
        // Skips cards already seen, so parent_id links that form a cycle cannot cause endless
        // recursion.
        if (context.ProcessedCards.Contains(card.id))
            return;
            
        context.ProcessedCards.Add(card.id);
        
        // 检查卡片内是否有必填题没有做
        await ValidateCardQuestionsAsync(card, context);

        // 递归处理子卡片
        if (card.type == "multiple")
        {
            // Children of a multiple-type card are not walked, because that method only logs and
            // returns.
            await ValidateMultipleCardChildrenAsync(card, context);
        }
        else
        {
            // 处理单选卡片的子卡片
            var singleChildCards = Form.form_card
                .Where(c => c.parent_id == card.id && c.type != "multiple")
                .ToList();
                
            // Only direct children that are not of type "multiple" are descended into, and they
            // are taken in Form.form_card's stored order rather than in linked-list order.
            foreach (var childCard in singleChildCards)
            {
                await ValidateCardAndChildrenAsync(childCard, context);
            }
        }
    }

    /// <summary>
    /// 验证复选卡片的子卡片（已禁用）
    /// </summary>
    /// <param name="card">复选卡片</param>
    /// <param name="context">验证上下文</param>
    private Task ValidateMultipleCardChildrenAsync(form_card card, ValidationContext context)
    {
        _logger.LogInformation("跳过复选卡片 {CardName} ({CardId}) 下的子题目验证", card.name, card.id);
        return Task.CompletedTask;
    }

    /// <summary>
    /// 验证卡片内的必填题
    /// </summary>
    /// <param name="card">卡片</param>
    /// <param name="context">验证上下文</param>
    private async Task ValidateCardQuestionsAsync(form_card card, ValidationContext context)
    {
        // A card with a null or empty question collection adds no errors.
        if (card.form_question == null || !card.form_question.Any())
            return;

        // 根据链表关系排序题目
        var questions = SortQuestionsByLinkedList(card.form_question.ToList());
        
        // Questions are walked in linked-list order, so error messages and the first invalid
        // question follow the display sequence.
        foreach (var question in questions)
        {
            // 检查题目状态是否可见且必填
            bool isVisible = FormSetService?.TryGetQuestionStatus(question) ?? true;
            
            // Visibility falls back to true when there is no form service, so every required
            // question is then checked.
            if (question.is_required && isVisible)
            {
                // 检查是否已填写
                var hasValue = await ValidateQuestionValueAsync(question, card);
                if (!hasValue)
                {
                    context.ErrorMessages.Add($"请填写必填题：【{question.display_name}】");
                    
                    // 记录第一个未填写的必填题
                    if (context.FirstInvalidQuestion == null)
                    {
                        // Only the first failure in walk order is kept, and it becomes the scroll
                        // target after validation.
                        context.FirstInvalidQuestion = question;
                    }
                }
            }
        }
    }

    /// <summary>
    /// 验证单个题目是否已填写
    /// </summary>
    /// <param name="question">题目</param>
    /// <param name="card">卡片</param>
    /// <returns>是否已填写</returns>
    private async Task<bool> ValidateQuestionValueAsync(form_question question, form_card card)
    {
        try
        {
            // 获取题目当前值
            var questionValue = FormSetService?.GetQuestionValue(question);
            
            // Dispatches on the data type string. Unrecognized types count as filled, so they
            // never block submission.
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
                    return await ValidateConsumableValueAsync(question);
                default:
                    return true; // 未知类型默认通过
            }
        }
        catch (Exception ex)
        {
            // Any exception while reading or checking a value counts the question as unfilled, so
            // a failing lookup blocks submission instead of letting it pass.
            _logger.LogError(ex, "验证题目值时发生错误：{QuestionName} ({QuestionId})", question.display_name, question.id);
            return false;
        }
    }

    private async Task<bool> ValidateConsumableValueAsync(form_question question)
    {
        // A missing service, an empty patient event id, or a null or empty config id each make the
        // question count as unfilled.
        if (FormSetService is null || FormSetService.PatientEventID == Guid.Empty ||
            question.consumable_config_id is null || question.consumable_config_id == Guid.Empty)
            return false;

        var config = await _consumableDataService.GetConfigAsync(question.consumable_config_id.Value);
        if (config is null)
            return false;

        var usages = await _consumableDataService.GetUsageAsync(
            FormSetService.PatientEventID,
            question.id);

        // The helper decides whether the recorded usages satisfy the configuration's attribute
        // definitions.
        return ConsumableRecordValidationHelper.HasValidRecords(config.AttributeDefs, usages);
    }

    /// <summary>
    /// 验证文本类型题目
    /// </summary>
    private bool ValidateTextValue(object value)
    {
        // Text counts as filled when its string form has a non-whitespace character: "  " fails
        // and "0" passes.
        if (value == null) return false;
        return !string.IsNullOrWhiteSpace(value.ToString());
    }

    /// <summary>
    /// 验证数值类型题目
    /// </summary>
    private bool ValidateNumberValue(object value)
    {
        if (value == null) return false;
        // A boxed decimal passes directly; any other value passes if its string form parses as a
        // decimal. For example, "12.5" or a boxed int 3 passes, while "abc" fails.
        if (value is decimal)
            return true;
        if (decimal.TryParse(value.ToString(), out _))
            return true;
        return false;
    }

    /// <summary>
    /// 验证选择类型题目
    /// </summary>
    private bool ValidateSelectValue(object value)
    {
        if (value == null) return false;
        
        // For a string collection, one non-whitespace entry is enough: ["", "A"] passes and an
        // empty collection fails. Any other value falls back to its string form.
        if (value is IEnumerable<string> stringCollection)
            return stringCollection.Any(s => !string.IsNullOrWhiteSpace(s));
            
        return !string.IsNullOrWhiteSpace(value.ToString());
    }

    /// <summary>
    /// 验证日期类型题目
    /// </summary>
    private bool ValidateDateValue(object value)
    {
        if (value == null) return false;
        
        // Only a DateTime value can pass, and DateTime.MinValue counts as unset; a date supplied
        // as a string fails.
        if (value is DateTime dateValue)
            return dateValue != DateTime.MinValue;
        return false;
    }

    /// <summary>
    /// 验证文件类型题目
    /// </summary>
    private bool ValidateFileValue(object value)
    {
        if (value == null) return false;
        
        // Uses the same rule as selection values: one non-whitespace entry in a string collection,
        // or else a non-whitespace string form.
        if (value is IEnumerable<string> fileCollection)
            return fileCollection.Any(f => !string.IsNullOrWhiteSpace(f));
            
        return !string.IsNullOrWhiteSpace(value.ToString());
    }

    /// <summary>
    /// 根据链表关系排序题目
    /// </summary>
    /// <param name="questions">题目列表</param>
    /// <returns>按链表顺序排列的题目列表</returns>
    private List<form_question> SortQuestionsByLinkedList(List<form_question> questions)
    {
        var sortedQuestions = new List<form_question>();
        if (!questions.Any())
            return sortedQuestions;

        // 找到链表的头节点（没有前指针的节点）
        var head = questions.FirstOrDefault(q => q.pre_uid == null);
        // The head is the first question whose pre_uid is null. If no question has a null pre_uid,
        // the input list is returned unchanged, in its original order.
        if (head == null)
            return questions; // 如果没有头节点，返回原始列表

        sortedQuestions.Add(head);
        var current = head;
        var visited = new HashSet<Guid> { current.id };

        // 沿着链表查找所有节点
        while (current.next_uid != null)
        {
            // Each step searches the whole list linearly, so the walk costs time quadratic in the
            // question count.
            var next = questions.FirstOrDefault(q => q.id == current.next_uid);
            // The walk stops at a next_uid that matches no question or points to an already
            // visited one. For example, a cycle A→B→A ends after B.
            if (next == null || visited.Contains(next.id))
                break; // 防止循环引用

            sortedQuestions.Add(next);
            visited.Add(next.id);
            current = next;
        }

        // 添加未被链表引用的孤立节点
        foreach (var question in questions)
        {
            // Questions not reached from the head are appended in input order. With chain A→B and
            // an unlinked C, the result is A, B, C; a second question with null pre_uid also lands
            // here.
            if (!visited.Contains(question.id))
            {
                sortedQuestions.Add(question);
            }
        }

        return sortedQuestions;
    }

    /// <summary>
    /// 显示验证错误信息
    /// </summary>
    /// <param name="errorMessages">错误消息列表</param>
    /// <param name="firstInvalidQuestion">第一个未填写的必填题</param>
    private async Task ShowValidationErrorAsync(List<string> errorMessages, form_question firstInvalidQuestion = null)
    {
        // Only the first accumulated message is logged and shown, even when several questions
        // failed; the fallback text is used only if the list is empty.
        var errorText = errorMessages.FirstOrDefault();
        _logger.LogWarning("表单验证失败：{ErrorText}", errorText);
        
        // 显示错误提示
        inj_snackbar?.Add(errorText ?? "请填写必填题", Severity.Error);
        
        // 如果有具体的未填写题目，跳转到该题目
        if (firstInvalidQuestion != null)
        {
            // Scrolling happens after the snackbar is queued, so the error message appears even if
            // scrolling fails.
            await ScrollToQuestionAsync(firstInvalidQuestion);
        }
    }

    /// <summary>
    /// 滚动到指定题目位置
    /// </summary>
    /// <param name="question">目标题目</param>
    private async Task ScrollToQuestionAsync(form_question question)
    {
        try
        {
            // 构建题目元素的ID，用于滚动定位
            var questionId = $"question-{question.id}";
            
            // 使用JavaScript滚动到指定元素
            var jsModule = await GetDorrinorFormHelpersModuleAsync();  // 获取命名空间和模块
            // The module call looks up the element by the "question-{id}" string built above, so
            // question components need to render that same id for the scroll to land.
            await jsModule.InvokeVoidAsync("scrollToElement", questionId);
            
            _logger.LogInformation("已滚动到题目：{QuestionName} ({QuestionId})", question.display_name, question.id);
        }
        catch (Exception ex)
        {
            // Scroll failures are only logged, so the validation feedback already shown still
            // stands and nothing propagates to the click handler.
            _logger.LogError(ex, "滚动到题目位置时发生错误：{QuestionName} ({QuestionId})", question.display_name, question.id);
        }
    }

    /// <summary>
    /// 执行表单提交
    /// </summary>
    private async Task ExecuteSubmitAsync()
    {
        try
        {
            // 提交成功
            if (inj_snackbar != null)
            {
                // Exceptions thrown by the parent's OnSubmit handler are caught below, logged, and
                // reported to the user with a retry message.
                await OnSubmit.InvokeAsync();
            }
            
            _logger.LogInformation("表单提交完成：{FormName} ({FormId})", Form.name, Form.id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "表单提交失败：{FormName} ({FormId})", Form.name, Form.id);
            inj_snackbar?.Add("表单提交失败，请重试", Severity.Error);
        }
    }

    /// <summary>
    /// 题目值变化处理方法
    /// </summary>
    private void HandleQuestionValueChanged()
    {
        
    }

    #endregion
    #region 链表关系排序相关方法

    /// <summary>
    /// 根据链表关系排序卡片
    /// </summary>
    /// <param name="cards">卡片列表</param>
    /// <returns>按链表顺序排列的卡片列表</returns>
    private List<form_card> SortCardsByLinkedList(List<form_card> cards)
    {
        var sortedCards = new List<form_card>();
        if (!cards.Any())
            return sortedCards;

        // 找到链表的头节点（没有前指针的节点）
        var head = cards.FirstOrDefault(c => c.pre_uid == null);
        // Uses the same head, walk, cycle-stop and append-unlinked rules as
        // SortQuestionsByLinkedList, applied to cards.
        if (head == null)
            return cards; // 如果没有头节点，返回原始列表

        sortedCards.Add(head);
        var current = head;
        var visited = new HashSet<Guid> { current.id };

        // 沿着链表查找所有节点
        while (current.next_uid != null)
        {
            var next = cards.FirstOrDefault(c => c.id == current.next_uid);
            if (next == null || visited.Contains(next.id))
                break; // 防止循环引用

            sortedCards.Add(next);
            visited.Add(next.id);
            current = next;
        }

        // 添加未被链表引用的孤立节点
        foreach (var card in cards)
        {
            if (!visited.Contains(card.id))
            {
                sortedCards.Add(card);
            }
        }

        return sortedCards;
    }

    #endregion

    #region 渲染相关方法

    /// <summary>
    /// 渲染目标卡片和提交按钮，并向下级传递只读状态
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // All output is wrapped in a cascading bool named "IsReadOnlyEvent", so descendants can
        // read the flag; its value is taken from the property on every render.
        builder.OpenComponent<CascadingValue<bool>>(0);
        builder.AddComponentParameter(1, "Name", "IsReadOnlyEvent");
        builder.AddComponentParameter(2, "Value", IsReadOnlyEvent);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content =>
        {
            // Renders nothing before initialization finishes or when no target card id is given.
            if (!_isInitialized || !TargetCardId.HasValue)
                return;

            var targetCard = Form.form_card.FirstOrDefault(c => c.id == TargetCardId.Value);
            if (targetCard == null)
            {
                // An unknown card id shows a message in place of the card and omits the submit
                // button.
                content.AddMarkupContent(22, "<div b-61bu4pjdu4><h4 b-61bu4pjdu4>未找到指定的卡片，请联系管理员</h4></div>");
                return;
            }

            content.OpenElement(4, "div");
            content.AddAttribute(5, "class", "form-container");
            content.AddAttribute(6, "b-61bu4pjdu4");
            // Cards of type "multiple" or "table" are not rendered here, so the container div
            // stays empty while the submit button still appears.
            if (targetCard.type != "multiple" && targetCard.type != "table")
            {
                content.OpenComponent<DorrinorFormCardForIpad>(7);
                content.AddComponentParameter(8, "Card", targetCard);
                content.AddComponentParameter(9, "AdaptiveDeviceType", AdaptiveDeviceType);
                content.AddComponentParameter(10, "HiddenHeader", true);
                content.CloseComponent();
            }
            content.CloseElement();

            content.OpenElement(11, "div");
            content.AddAttribute(12, "class", "submit-button");
            content.AddAttribute(13, "b-61bu4pjdu4");
            content.OpenComponent<MudButton>(14);
            content.AddComponentParameter(15, "Variant", Variant.Filled);
            content.AddComponentParameter(16, "Color", Color.Primary);
            // Clicking runs SubmitForm; the mouse event arguments are ignored.
            content.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitForm));
            content.AddComponentParameter(18, "Size", Size.Large);
            content.AddComponentParameter(19, "Style", "width: 80%;");
            content.AddAttribute(20, "ChildContent", (RenderFragment)(buttonContent =>
            {
                buttonContent.AddMarkupContent(21, "提交");
            }));
            content.CloseComponent();
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        return Task.CompletedTask;
    }

    #endregion

    #region 释放相关方法

    protected override async Task OnPageDisposedAsync()
    {
        await base.OnPageDisposedAsync();
        this._logger.LogWarning($"{Form.name} - {Form.id} 销毁");
        // 取消订阅表单服务事件
        if (FormSetService != null)
        {
            // Pairs with the subscription made during initialization, using the same handler
            // delegate.
            FormSetService.OnQuestionValueChangedInForm -= HandleQuestionValueChanged;
        }
    }

    #endregion

    #region 内部类型

    /// <summary>
    /// 验证上下文
    /// </summary>
    private class ValidationContext
    {
        /// <summary>
        /// Collects messages in walk order; an empty list at the end means validation passed.
        /// </summary>
        public List<string> ErrorMessages { get; set; } = new();
        /// <summary>
        /// Holds the ids of cards already validated, which guards the recursion against revisits
        /// and cycles.
        /// </summary>
        public HashSet<Guid> ProcessedCards { get; set; } = new();
        public form_question? FirstInvalidQuestion { get; set; }
    }

    /// <summary>
    /// 验证结果
    /// </summary>
    private class ValidationResult
    {
        /// <summary>
        /// Derived from the context as "no error messages", so it always agrees with ErrorMessages.
        /// </summary>
        public bool IsValid { get; set; }
        public List<string> ErrorMessages { get; set; } = new();
        public form_question? FirstInvalidQuestion { get; set; }
    }

    #endregion
}
