/*
 * Lets one sub-card record be edited in an overlay shown through the cascaded KeyInlineEditHost
 * instead of inline in the list. OpenKeyInlineEdit fills the shared _keyInline* fields and
 * _editingCardSubId, takes a value snapshot for an existing record, and shows the overlay.
 * SaveKeyInlineEdit then validates, saves the consumable draft context, flushes the buffered
 * record-saved notifications and reloads the list. CloseKeyInlineEdit either rolls back the
 * snapshot or deletes a sub card that was opened for adding. The same required-field and
 * option-dedup checks back both flows. CollectEditableQuestions walks the card tree to decide
 * which questions those checks cover.
 */
using AngleSharp.Html.Parser;
using Dorrinor.Core;
using Dorrinor.Core.FormSetDC;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.FormSetLib.Slot.Dialog;
using Dorrinor.Models;
using Markdig;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace Dorrinor.FormSetLib.Slot.FormEngine;

/// <summary>
/// 表单复选组件 - 用于支持一个父卡片下多个子集子卡片的数据录入
/// 每个子卡片可以重复添加和编辑，类似复选数据结构
/// </summary>
public partial class DorrinorFormCardMulti : Base.Base, IAsyncDisposable
{
    /// <summary>
    /// The fragment reads the fields each time it renders, so callers pass a freshly built fragment
    /// to KeyInlineEditHost.Show after changing _savingKeyInline. That way the host picks up the
    /// disabled buttons and the inert body. Sequence numbers are fixed literals, as the Blazor
    /// diffing rules require.
    /// </summary>
    private RenderFragment BuildKeyInlineEditOverlay() => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "key-inline-edit-overlay");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "key-inline-edit-header");
        builder.OpenComponent<MudButton>(4);
        // Both header buttons are disabled while a save runs, so neither Back nor Done can start
        // while SaveKeyInlineEdit is in progress.
        builder.AddComponentParameter(5, nameof(MudButton.Disabled), _savingKeyInline);
        builder.AddComponentParameter(6, nameof(MudButton.StartIcon), "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.41 7.41L14 6l-6 6 6 6 1.41-1.41L10.83 12z\"/>");
        builder.AddComponentParameter(7, nameof(MudButton.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, CloseKeyInlineEdit));
        builder.AddAttribute(8, nameof(MudButton.ChildContent), (RenderFragment)(childBuilder =>
        {
            childBuilder.AddMarkupContent(9, "返回");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(10, "\n                ");
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "key-inline-edit-title");
        builder.AddContent(13, _keyInlineEditTitle);
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n                ");
        builder.OpenComponent<MudButton>(15);
        builder.AddComponentParameter(16, nameof(MudButton.Disabled), _savingKeyInline);
        builder.AddComponentParameter(17, nameof(MudButton.Variant), Variant.Filled);
        builder.AddComponentParameter(18, nameof(MudButton.Color), Color.Primary);
        builder.AddComponentParameter(19, nameof(MudButton.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, SaveKeyInlineEdit));
        builder.AddAttribute(20, nameof(MudButton.ChildContent), (RenderFragment)(childBuilder =>
        {
            childBuilder.AddMarkupContent(21, "完成");
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(22, "\n            ");
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "key-inline-edit-body");
        // Blazor omits an attribute whose value is null and renders an empty string as a bare
        // attribute. Inert is therefore present only while saving, which blocks input in the edit
        // body.
        builder.AddAttribute(25, "inert", _savingKeyInline ? string.Empty : null);
        builder.OpenComponent(26, typeof(CascadingValue<ConsumableEditSaveContext>));
        builder.AddComponentParameter(27, nameof(CascadingValue<ConsumableEditSaveContext>.Name), "ConsumableSaveContext");
        builder.AddComponentParameter(28, nameof(CascadingValue<ConsumableEditSaveContext>.Value), _keyInlineConsumableSaveContext);
        // IsFixed makes descendants read the context once without subscribing to changes.
        // OpenKeyInlineEdit creates a new context per opening, and the overlay is rebuilt
        // alongside it.
        builder.AddComponentParameter(29, "IsFixed", true);
        builder.AddComponentParameter(30, nameof(CascadingValue<ConsumableEditSaveContext>.ChildContent), (RenderFragment)(childBuilder =>
        {
            childBuilder.OpenComponent<DorrinorFormCardMultiEditContent>(31);
            childBuilder.AddComponentParameter(32, nameof(DorrinorFormCardMultiEditContent.FormSetService), FormSetService);
            childBuilder.AddComponentParameter(33, nameof(DorrinorFormCardMultiEditContent.Card), Card);
            childBuilder.AddComponentParameter(34, nameof(DorrinorFormCardMultiEditContent.SubCardId), _keyInlineEditSubId);
            childBuilder.AddComponentParameter(35, nameof(DorrinorFormCardMultiEditContent.HierarchyLevel), HierarchyLevel);
            childBuilder.AddComponentParameter(36, nameof(DorrinorFormCardMultiEditContent.AdaptiveDeviceType), AdaptiveDeviceType);
            childBuilder.AddComponentParameter(37, nameof(DorrinorFormCardMultiEditContent.HiddenQuestionIds), GetHiddenQuestionIdsForKeyMode());
            childBuilder.AddComponentParameter(38, nameof(DorrinorFormCardMultiEditContent.QuestionTitleActions), QuestionTitleActions);
            childBuilder.AddComponentParameter(39, nameof(DorrinorFormCardMultiEditContent.OptionDedupContext), GetOptionDedupContext());
            // The child's record-saved events go into _pendingKeyInlineRecords instead of straight
            // to the cascaded MultipleRecordSaved. They reach listeners only when Done succeeds
            // and are discarded by CloseKeyInlineEditState on cancel.
            childBuilder.AddComponentParameter(40, nameof(DorrinorFormCardMultiEditContent.MultipleRecordSaved), (Func<IFormsetService, form_card, Guid, Task>)BufferKeyInlineMultipleRecordAsync);
            childBuilder.AddComponentParameter(41, nameof(DorrinorFormCardMultiEditContent.MultipleRecordsDeleted), MultipleRecordsDeleted);
            childBuilder.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    };

    /// <summary>
    /// All edit state is set before the host check. Without a KeyInlineEditHost the method only
    /// logs a warning, and the overlay is not shown.
    /// </summary>
    private async Task OpenKeyInlineEdit(Guid subCardId, bool isAdding, string title)
    {
        _keyInlineEditSubId = subCardId;
        _keyInlineEditIsAdding = isAdding;
        _keyInlineEditTitle = title;
        _isKeyInlineEditVisible = true;
        _editingCardSubId = subCardId;
        _keyInlineConsumableSaveContext = new ConsumableEditSaveContext(subCardId);
        _keyInlineEditDirty = false;
        // A snapshot is taken only for an existing record, so cancel can put its values back. An
        // added record needs none, because cancelling an add deletes the sub card.
        _keyInlineQuestionSnapshot = isAdding
            ? null
            : await FormQuestionValueSnapshot.CaptureAsync(
                FormSetService,
                _consumableDataService,
                GetSnapshotQuestions(),
                subCardId);
        _pendingKeyInlineRecords.Clear();
        // Bumping _renderVersion marks the list markup as stale for the next render.
        _renderVersion++;

        if (KeyInlineEditHost is null)
        {
            _logger.LogWarning("KeyInlineEditHost 未提供，无法打开关键题内联编辑：CardID={CardId}", Card.id);
            return;
        }

        KeyInlineEditHost.Show(BuildKeyInlineEditOverlay());
    }

    private async Task SaveKeyInlineEdit()
    {
        // The method needs a target record, and the _savingKeyInline check stops a second click
        // from starting a parallel save.
        if (_keyInlineEditSubId is null || _savingKeyInline)
            return;

        _savingKeyInline = true;
        // The overlay is re-shown before the first await so the disabled and inert state renders
        // while validation and saving run.
        KeyInlineEditHost?.Show(BuildKeyInlineEditOverlay());

        try
        {
            // The consumable draft is validated first. Any early return still runs finally, which
            // clears the saving flag and re-shows the overlay, leaving the user in the editor.
            if (_keyInlineConsumableSaveContext is not null && !await _keyInlineConsumableSaveContext.ValidateAsync())
                return;

            // ValidateCurrentDialogAsync reads _editingCardSubId, so it is pinned to the overlay's
            // record here. The draft consumable question ids are passed in so the required check
            // skips them, since ValidateAsync has already covered them.
            _editingCardSubId = _keyInlineEditSubId;
            if (!await ValidateCurrentDialogAsync(_keyInlineConsumableSaveContext?.QuestionIds))
                return;

            // Both values are copied now because CloseKeyInlineEditState, called further down,
            // resets _keyInlineEditIsAdding and nulls _keyInlineEditSubId.
            var wasAdding = _keyInlineEditIsAdding;
            var subCardId = _keyInlineEditSubId.Value;

            if (_keyInlineConsumableSaveContext is not null)
                await _keyInlineConsumableSaveContext.SaveAsync(_consumableDataService, FormSetService);

            // Buffered child records are announced first, then the edited sub card of this card
            // itself.
            await FlushMultipleRecordSavedAsync(_pendingKeyInlineRecords.Values);
            await NotifyMultipleRecordSavedAsync(subCardId);
            _isAddingNewRecord = false;
            CloseKeyInlineEditState();
            // The list is emptied and rendered once, then reloaded after a short delay, with the
            // consumable summary refreshed as well.
            _subCardIds = new List<Guid>();
            await InvokeAsync(StateHasChanged);
            await Task.Delay(50);
            await RefreshSubCardList(true);
            // A newly added record is normally last in the list, so the view moves to the last
            // page to show it.
            if (wasAdding)
                GoToLastPage();
            FormSetService.NotifyQuestionValueChanged();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "复选记录保存失败");
            inj_snackbar.Add("保存失败，请重试", Severity.Error);
        }
        finally
        {
            _savingKeyInline = false;

            // After a successful save CloseKeyInlineEditState has already hidden the host, so the
            // overlay is re-shown only when the save stopped early or failed.
            if (_isKeyInlineEditVisible)
                KeyInlineEditHost?.Show(BuildKeyInlineEditOverlay());
        }
    }

    private Task NotifyMultipleRecordSavedAsync(Guid subCardId)
        => MultipleRecordSaved != null ? MultipleRecordSaved(FormSetService, Card, subCardId) : Task.CompletedTask;

    /// <summary>
    /// Entries are keyed by (source card id, sub card id). Saving the same record twice leaves one
    /// entry, holding the latest arguments.
    /// </summary>
    private Task BufferKeyInlineMultipleRecordAsync(IFormsetService service, form_card sourceCard, Guid subCardId)
    {
        _pendingKeyInlineRecords[(sourceCard.id, subCardId)] = new PendingMultipleRecord(service, sourceCard, subCardId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// This does the same buffering as BufferKeyInlineMultipleRecordAsync, but into a dictionary
    /// supplied by the caller instead of this instance's field.
    /// </summary>
    private static Func<IFormsetService, form_card, Guid, Task> CreateMultipleRecordBuffer(
        IDictionary<(Guid, Guid), PendingMultipleRecord> pendingRecords)
        => (service, sourceCard, subCardId) =>
        {
            pendingRecords[(sourceCard.id, subCardId)] = new PendingMultipleRecord(service, sourceCard, subCardId);
            return Task.CompletedTask;
        };

    /// <summary>
    /// Nothing is sent when no MultipleRecordSaved listener is cascaded. Otherwise each buffered
    /// record is awaited in turn, in the dictionary's enumeration order.
    /// </summary>
    private async Task FlushMultipleRecordSavedAsync(IEnumerable<PendingMultipleRecord> pendingRecords)
    {
        if (MultipleRecordSaved is null)
            return;

        foreach (var record in pendingRecords)
        {
            await MultipleRecordSaved(record.Service, record.SourceCard, record.SubCardId);
        }
    }

    private async Task CloseKeyInlineEdit()
    {
        // _keyInlineEditDirty is set by HandleFormValueChanged whenever a form value changes while
        // the overlay is visible.
        if (_keyInlineEditDirty)
        {
            var confirmed = await inj_dialogService.ShowMessageBox(
                "提示",
                "当前信息尚未保存，是否离开？",
                "确定",
                "取消"
            );

            // ShowMessageBox yields a nullable bool. Both false (Cancel) and null (dismissed) keep
            // the editor open.
            if (confirmed != true)
                return;
        }

        var wasAdding = _keyInlineEditIsAdding;
        var subId = _keyInlineEditSubId;

        // If restoring the snapshot fails, the method returns before closing anything, so the
        // overlay stays open and the values are left as they are.
        if (!wasAdding && _keyInlineQuestionSnapshot is not null)
        {
            try
            {
                await _keyInlineQuestionSnapshot.RestoreAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "恢复关键题内联编辑数据失败：CardID={CardId}, SubCardID={SubCardId}", Card.id, subId);
                inj_snackbar.Add("取消编辑失败，请重试", Severity.Error);
                return;
            }
        }

        CloseKeyInlineEditState();

        // Cancelling an add removes the sub card that OpenKeyInlineEdit was given, so no empty
        // record remains in the list.
        if (wasAdding && subId.HasValue)
        {
            _logger.LogInformation("取消关键题内联新增，删除子卡片：CardID={CardId}, SubCardID={SubCardId}", Card.id, subId.Value);
            await FormSetService.DeleteSubCard(Card.id, subId.Value);
        }

        _isAddingNewRecord = false;
        _subCardIds = new List<Guid>();
        await InvokeAsync(StateHasChanged);
        await Task.Delay(50);
        // The list is reloaded without refreshing the consumable summary, unlike the save path.
        await RefreshSubCardList(false);
        FormSetService.NotifyQuestionValueChanged();
    }

    /// <summary>
    /// Resets every field that OpenKeyInlineEdit set, drops the buffered record notifications, and
    /// hides the host overlay.
    /// </summary>
    private void CloseKeyInlineEditState()
    {
        _isKeyInlineEditVisible = false;
        _keyInlineEditSubId = null;
        _keyInlineEditIsAdding = false;
        _keyInlineEditTitle = string.Empty;
        _keyInlineEditDirty = false;
        _keyInlineQuestionSnapshot = null;
        _pendingKeyInlineRecords.Clear();
        _editingCardSubId = null;
        _renderVersion++;
        KeyInlineEditHost?.Hide();
    }

    /// <summary>
    /// Only works when CanManageRows is true, so read-only events and linked cards cannot delete.
    /// Errors are logged without a snackbar.
    /// </summary>
    private async Task HandleDelete(Guid rowData)
    {
        try
        {
            if (!CanManageRows)
                return;

            var linkedCardNames = GetLinkedTargetCardNames();
            // For example, with linked cards named X and Y, the prompt names both and warns that
            // their matching records are deleted too.
            var dialogContent = linkedCardNames.Count == 0
                ? "确定要删除这条记录吗？"
                : $"确定要删除这条记录吗？删除后会同步删除关联复选题【{string.Join("、", linkedCardNames)}】中的对应记录。";

            var confirmed = await inj_dialogService.ShowMessageBox(
                "确认删除",
                dialogContent,
                "删除",
                "取消"
            );

            if (confirmed == true)
            {
                // The delete targets are read before DeleteSubCard runs, so they come from the
                // data as it was before the deletion. They are passed to MultipleRecordsDeleted
                // afterwards.
                var deleteTargets = SubCardDeleteTargetHelper.GetDeleteTargets(FormSetService, Card.id, rowData);
                await FormSetService.DeleteSubCard(Card.id, rowData);
                await NotifyMultipleRecordsDeletedAsync(deleteTargets);
                await RefreshSubCardList(false);
                FormSetService.NotifyQuestionValueChanged();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "删除记录失败");
        }
    }

    private Task NotifyMultipleRecordsDeletedAsync(IReadOnlyList<(Guid CardId, Guid SubCardId)> deleteTargets)
        => MultipleRecordsDeleted != null
            ? MultipleRecordsDeleted(FormSetService, deleteTargets)
            : Task.CompletedTask;

    /// <summary>
    /// Collects the names of cards in the form set whose related_card_id points at this card. The
    /// id string stands in when a name is blank, and repeated names appear once.
    /// </summary>
    private List<string> GetLinkedTargetCardNames()
    {
        if (FormSetService?.FormSet?.form_card == null)
            return new List<string>();

        return FormSetService.FormSet.form_card
            .Where(card => card.related_card_id == Card.id)
            .Select(card => !string.IsNullOrWhiteSpace(card.name) ? card.name : card.id.ToString())
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Runs two checks in order: required questions first, then option dedup. Each failure shows
    /// its own snackbar and returns false.
    /// </summary>
    private async Task<bool> ValidateCurrentDialogAsync(IReadOnlyCollection<Guid>? draftConsumableQuestionIds = null)
    {
        var validationResult = await ValidateRequiredQuestionsAsync(draftConsumableQuestionIds);

        if (!validationResult.IsValid)
        {
            var message = validationResult.ErrorMessages.Count > 0
                ? $"请填写必填项：{string.Join("、", validationResult.ErrorMessages)}"
                : "当前记录未通过校验";

            inj_snackbar.Add(message, Severity.Error);
            return false;
        }

        var optionDedupContext = GetOptionDedupContext();
        // Dedup runs only when the card parameter configures a valid dedup question and a record
        // is being edited.
        if (optionDedupContext is null || _editingCardSubId is null)
            return true;

        var question = GetOptionDedupQuestion(optionDedupContext.QuestionId);
        if (question is null)
            return true;

        // The dedup context compares the current record's selection against the card's other
        // records. Every clashing option is listed in the message.
        var duplicateOptions = optionDedupContext.GetDuplicateOptions(question, _editingCardSubId);
        if (duplicateOptions.Count == 0)
            return true;

        inj_snackbar.Add($"【{string.Join("、", duplicateOptions)}】已在本复选目录的其他记录中选择，请调整后保存。", Severity.Error);
        return false;
    }

    private async Task<ValidationResult> ValidateRequiredQuestionsAsync(IReadOnlyCollection<Guid>? draftConsumableQuestionIds = null)
    {
        var result = new ValidationResult();

        // Without a record id nothing can be checked, so the result is invalid with a single
        // message.
        if (_editingCardSubId == null)
        {
            result.IsValid = false;
            result.ErrorMessages.Add("编辑的子卡片ID为空");
            return result;
        }

        var requiredQuestions = GetValidationQuestions();

        foreach (var question in requiredQuestions)
        {
            if (draftConsumableQuestionIds?.Contains(question.id) == true)
                continue;

            // A question is checked only when it is both required and currently shown for this
            // record.
            var isShow = FormSetService.TryGetQuestionStatus(question, _editingCardSubId);//获取登记表问题显示设置状态
            if (!question.is_required || !isShow)
                continue;

            var isValidResult = await ValidateQuestionValueAsync(question, _editingCardSubId.Value);

            if (!isValidResult)
            {
                result.ErrorMessages.Add($"【{question.display_name}】");
                // FirstInvalidQuestion keeps the first failing question in iteration order, while
                // ErrorMessages collects every failing title.
                result.FirstInvalidQuestion ??= question;
            }
        }

        result.IsValid = !result.ErrorMessages.Any();
        return result;
    }

    /// <summary>
    /// The check is chosen by data_type. Unknown types pass, and any exception while reading the
    /// value counts as not filled.
    /// </summary>
    private async Task<bool> ValidateQuestionValueAsync(form_question question, Guid subCardId)
    {
        try
        {
            var valueResult = FormSetService.GetQuestionValue(question, subCardId);

            return question.data_type switch
            {
                "文本" => ValidateTextValue(valueResult),
                "数值" => ValidateNumberValue(valueResult),
                "选择" => ValidateSelectValue(valueResult),
                "日期" => ValidateDateValue(valueResult),
                "文件" => ValidateFileValue(valueResult),
                "耗材" => await ValidateConsumableValueAsync(question, subCardId),
                _ => true
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "验证题目值失败：QuestionID={QuestionId}, SubCardID={SubCardID}",
                question.id, subCardId);
            return false;
        }
    }

    /// <summary>
    /// Returns false when there is no patient event, no consumable config id, or no config found.
    /// Otherwise the record's usage rows are checked against the config's attribute definitions.
    /// </summary>
    private async Task<bool> ValidateConsumableValueAsync(form_question question, Guid? subCardId)
    {
        if (FormSetService is null
            || FormSetService.PatientEventID == Guid.Empty
            || question.consumable_config_id is not { } configId
            || configId == Guid.Empty)
        {
            return false;
        }

        var config = await _consumableDataService.GetConfigAsync(configId);
        if (config is null)
        {
            return false;
        }

        var records = await _consumableDataService.GetUsageAsync(FormSetService.PatientEventID, question.id, subCardId);
        return Dorrinor.Core.FormSetDC.ConsumableRecordValidationHelper.HasValidRecords(
            config.AttributeDefs,
            records);
    }

    /// <summary>
    /// A value passes when its text is non-blank, so "  " fails and "a" passes.
    /// </summary>
    private bool ValidateTextValue(object? value)
    {
        if (value == null)
            return false;

        var stringValue = value.ToString();
        return !string.IsNullOrWhiteSpace(stringValue) && stringValue.Trim().Length > 0;
    }

    /// <summary>
    /// Any boxed decimal, int, double or float passes, including 0. A string passes only if
    /// decimal.TryParse accepts it, so "12.5" passes and "abc" fails; other types such as long
    /// fail.
    /// </summary>
    private bool ValidateNumberValue(object? value)
    {
        if (value == null)
            return false;

        return value switch
        {
            decimal or int or double or float => true,
            string str => decimal.TryParse(str, out _),
            _ => false
        };
    }

    /// <summary>
    /// A string sequence passes when at least one entry is non-blank, so ["", " "] fails. Any other
    /// value is judged by its trimmed text.
    /// </summary>
    private bool ValidateSelectValue(object? value)
    {
        if (value == null)
            return false;

        if (value is IEnumerable<string> ids)
        {
            return ids.Any(s => !string.IsNullOrEmpty(s?.Trim()));
        }
        var stringValue = value.ToString();
        return !string.IsNullOrWhiteSpace(stringValue) && stringValue.Trim().Length > 0;
    }

    /// <summary>
    /// A DateTime equal to default(DateTime) counts as empty. Strings and other types fail.
    /// </summary>
    private bool ValidateDateValue(object? value)
    {
        if (value == null)
            return false;

        if (value is DateTime dateTime)
            return dateTime != default;

        if (value.GetType() == typeof(DateTime?))
        {
            var nullableDateTime = (DateTime?)value;
            return nullableDateTime.HasValue && nullableDateTime.Value != default;
        }

        return false;
    }

    /// <summary>
    /// A string sequence of file ids passes when at least one id is non-blank. Any other value is
    /// judged by its text.
    /// </summary>
    private bool ValidateFileValue(object? value)
    {
        if (value == null)
            return false;

        if (value is IEnumerable<string> fileIds)
        {
            return fileIds.Any(f => !string.IsNullOrEmpty(f?.Trim()));
        }
        var strValue = value.ToString();
        return !string.IsNullOrWhiteSpace(strValue) && strValue.Trim().Length > 0;
    }

    /// <summary>
    /// The key question is left out of validation.
    /// </summary>
    private List<form_question> GetValidationQuestions()
    {
        var keyQuestion = GetKeyQuestion();
        var questions = UseRelatedFormTree
            ? GetRelatedFormEditableQuestions()
            : GetCurrentCardEditableQuestions();

        return keyQuestion is null
            ? questions
            : questions.Where(question => question.id != keyQuestion.id).ToList();
    }

    /// <summary>
    /// The snapshot covers the questions that FormQuestionValueSnapshot picks from this card's
    /// editable node tree.
    /// </summary>
    private List<form_question> GetSnapshotQuestions()
        => FormQuestionValueSnapshot.GetQuestionsForSnapshot(Card, GetEditableDirectNodesByCard);

    /// <summary>
    /// Returns an empty list when the related form is not in the form set. Otherwise the related
    /// form's top-level cards are walked in linked order.
    /// </summary>
    private List<form_question> GetRelatedFormEditableQuestions()
    {
        if (Card.related_form_id is null || FormSetService?.FormSet is null)
            return new List<form_question>();

        var relatedForm = FormSetService.FormSet.form_form.FirstOrDefault(form => form.id == Card.related_form_id.Value);
        if (relatedForm is null)
            return new List<form_question>();

        var result = new List<form_question>();
        var relatedCards = SortLinkedNodes(relatedForm.form_card.Where(c => c.parent_id is null).Cast<object>())
            .OfType<form_card>()
            .ToList();

        foreach (var relatedCard in relatedCards)
        {
            CollectEditableQuestions(relatedCard, result, false, _editingCardSubId, new HashSet<Guid>(), false);
        }

        return result;
    }

    /// <summary>
    /// Questions placed directly on this card are always taken. Child cards go through
    /// CollectEditableQuestions, which applies visibility and the multiple-card rules.
    /// </summary>
    private List<form_question> GetCurrentCardEditableQuestions()
    {
        if (FormSetService == null || Card == null)
            return new List<form_question>();

        var result = new List<form_question>();
        var visibleNodes = FormSetService.GetSortedResultByCard(Card);

        foreach (var (_, node) in visibleNodes)
        {
            switch (node)
            {
                case form_question question:
                    result.Add(question);
                    break;
                case form_card childCard:
                    CollectEditableQuestions(childCard, result, false, _editingCardSubId, new HashSet<Guid>(), false);
                    break;
            }
        }

        return result;
    }

    /// <summary>
    /// ancestry holds the ids on the current path, so a card that appears again below itself is
    /// skipped and cyclic links cannot recurse forever.
    /// </summary>
    private void CollectEditableQuestions(form_card card, ICollection<form_question> result, bool hasMultipleAncestor, Guid? subCardId, HashSet<Guid> ancestry, bool ignoreCardVisibility)
    {
        if (card is null || ancestry.Contains(card.id))
            return;

        // A wrapper card adds no questions of its own; only its child cards are walked. If the
        // wrapper itself is hidden, its descendants are collected with visibility ignored.
        if (ShouldExpandEditableWrapperCard(card, ancestry, subCardId))
        {
            var childIgnoreCardVisibility = ignoreCardVisibility || !IsEditableCardSelfVisible(card, subCardId);
            // Each branch gets its own copy of the ancestry set, so sibling cards never see each
            // other's ids.
            var childAncestry = new HashSet<Guid>(ancestry) { card.id };
            foreach (var child in GetEditableDirectNodesByCard(card))
            {
                if (child is form_card childCard)
                    CollectEditableQuestions(childCard, result, hasMultipleAncestor, subCardId, childAncestry, childIgnoreCardVisibility);
            }

            return;
        }

        if (!CanCollectEditableCard(card, subCardId, ignoreCardVisibility))
            return;

        // Once a card of type "multiple" (case-insensitive) is met, isMultiple stays true for
        // everything below it. For example, in A → B(multiple) → q, q is not collected, though
        // cards under B are still walked.
        var isMultiple = hasMultipleAncestor || string.Equals(card.type, "multiple", StringComparison.OrdinalIgnoreCase);
        var childAncestryForNonWrapper = new HashSet<Guid>(ancestry) { card.id };
        foreach (var child in GetEditableDirectNodesByCard(card))
        {
            if (child is form_question question)
            {
                if (!isMultiple)
                    result.Add(question);
            }
            else if (child is form_card childCard)
            {
                CollectEditableQuestions(childCard, result, isMultiple, subCardId, childAncestryForNonWrapper, ignoreCardVisibility);
            }
        }
    }

}
