/*
 * Builds readable answer summaries for a card by walking its sorted questions and child cards, and
 * handles the table's row-click, edit and add actions. Summaries keep only visible, non-excluded
 * questions with non-blank answers and join the parts with a full-width comma. Editing and adding
 * open DorrinorFormCardMultiEditDialog, except when a key question exists: then both switch to
 * inline row editing. Adding always creates the sub card in storage first and deletes it again on
 * cancel or failure. The edit and add flows share _editingCardSubId, _isAddingNewRecord and
 * _subCardIds, which are reset before the sub-card list is refreshed.
 */
using Dorrinor.Core.FormSetDC;
using Dorrinor.FormSetLib.Base;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.FormSetLib.Slot.Dialog;
using Dorrinor.Models;
using MudBlazor;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace Dorrinor.FormSetLib.Slot.FormEngine;

/// <summary>
/// 多卡片组件：表格展示子卡片数据，支持添加记录
/// </summary>
public partial class DorrinorFormCardMulti : Base.Base, IAsyncDisposable
{
	#region 内容摘要

	/// <summary>
	/// 生成卡片内容摘要（按排序后的题目/子卡片依次拼接）
	/// </summary>
	private string BuildCardContentSummary(form_card card, Guid? subCardId, IReadOnlySet<Guid>? excludedQuestionIds)
	{
		// A missing service or card yields an empty string, so callers can append the result
		// without null checks.
		if (FormSetService == null || card == null)
		{
			return string.Empty;
		}

		var parts = new List<string>();
		// For a related form tree the summary comes from the root cards returned by
		// GetSummaryRootCardsByCard, not from this card's own sorted entries; the exclusion set is
		// passed down unchanged.
		if (IsRelatedFormTree(card))
		{
			foreach (var rootCard in GetSummaryRootCardsByCard(card))
			{
				var cardSummary = BuildCardAnswerSummary(rootCard, subCardId, true, excludedQuestionIds);
				if (!string.IsNullOrWhiteSpace(cardSummary))
				{
					parts.Add(cardSummary);
				}
			}
			// Blank parts are skipped, so no doubled separators appear; for example, "A：1" and
			// "B：2" give "A：1，B：2".
			return string.Join("，", parts);
		}

		// Entries come in sort order; each Item2 is handled as a question or a child card, and
		// anything else is ignored.
		foreach (var entry in FormSetService.GetSortedResultByCard(card))
		{
			if (entry.Item2 is form_question question)
			{
				// A null exclusion set means nothing is excluded; a question must also pass the
				// visibility check for this sub card.
				if ((excludedQuestionIds == null || !excludedQuestionIds.Contains(question.id))
					&& IsSummaryQuestionVisible(question, subCardId))
				{
					var questionSummary = BuildQuestionAnswerSummary(question, subCardId);
					if (!string.IsNullOrWhiteSpace(questionSummary))
					{
						parts.Add(questionSummary);
					}
				}
			}
			else if (entry.Item2 is form_card childCard && IsSummaryCardVisible(childCard, subCardId))
			{
				// Child cards are recursed only when effectively visible, and they use the same
				// sub card and exclusion set.
				var childSummary = BuildCardAnswerSummary(childCard, subCardId, true, excludedQuestionIds);
				if (!string.IsNullOrWhiteSpace(childSummary))
				{
					parts.Add(childSummary);
				}
			}
		}
		return string.Join("，", parts);
	}

	private string BuildQuestionAnswerSummary(form_question question, Guid? subCardId)
	{
		// This overload always prefixes the question name.
		return BuildQuestionAnswerSummary(question, subCardId, true);
	}

	/// <summary>
	/// 生成单题答案摘要，可选带题目名称前缀
	/// </summary>
	private string BuildQuestionAnswerSummary(form_question question, Guid? subCardId, bool includeQuestionName)
	{
		if (FormSetService == null || question == null)
		{
			return string.Empty;
		}

		var answerText = GetQuestionAnswerText(question, subCardId);
		// An empty answer drops the whole entry, so a question name never appears without a value.
		if (string.IsNullOrWhiteSpace(answerText))
		{
			return string.Empty;
		}

		if (!includeQuestionName)
		{
			return answerText;
		}

		// For example, display_name "部位" with answer "左前降支" gives "部位：左前降支"; a blank name returns
		// the bare answer.
		if (!string.IsNullOrWhiteSpace(question.display_name))
		{
			return question.display_name + "：" + answerText;
		}
		return answerText;
	}

	/// <summary>
	/// 获取题目答案文本（耗材题使用摘要缓存）
	/// </summary>
	private string GetQuestionAnswerText(form_question question, Guid? subCardId)
	{
		if (FormSetService == null || question == null)
		{
			return string.Empty;
		}

		// Consumable questions (data_type compared case-insensitively) read a cache keyed by
		// (question id, sub card id). The lookup runs before EnsureConsumableSummaryCacheFresh, so
		// this call returns the value cached before any refresh, and a miss returns empty.
		if (string.Equals(question.data_type, "耗材", StringComparison.OrdinalIgnoreCase))
		{
			var found = _consumableSummaryCache.TryGetValue((question.id, subCardId), out var cachedSummary);
			EnsureConsumableSummaryCacheFresh();
			return found ? cachedSummary : string.Empty;
		}

		return GetCellDisplayText(FormSetService.GetQuestionValue(question, subCardId), question);
	}

	private bool IsSummaryQuestionVisible(form_question question, Guid? subCardId = null)
	{
		// A null service counts as not visible.
		return FormSetService?.TryGetQuestionStatus(question, subCardId) ?? false;
	}

	private bool IsSummaryCardVisible(form_card card, Guid? subCardId = null)
	{
		return FormCardVisibilityHelper.IsEffectiveVisible(FormSetService, card.id, subCardId);
	}

	/// <summary>
	/// 为内容加上卡片名称前缀
	/// </summary>
	private string WrapCardName(string cardName, string content, bool includeCardName)
	{
		// Blank content returns empty, so a card name is never emitted alone.
		if (string.IsNullOrWhiteSpace(content))
		{
			return string.Empty;
		}

		if (!includeCardName || string.IsNullOrWhiteSpace(cardName))
		{
			return content;
		}
		return cardName + "：" + content;
	}

	#endregion

	#region 表格按钮事件处理 - 主要事件

	// ==================== 整行点击事件 ====================

	/// <summary>
	/// 行点击事件：调用 HandleView 查看记录
	/// </summary>
	private async Task HandleRowClickEvent(TableRowClickEventArgs<Guid> args)
	{
		// A row click always opens the view, whatever the read-only state.
		await HandleView(args.Item);
	}

	/// <summary>
	/// 关键题记录点击事件：非只读时编辑当前行，只读时查看当前行。
	/// </summary>
	private async Task HandleKeyRecordClick(Guid rowData)
	{
		if (!IsReadOnly)
		{
			await HandleEditDialog(rowData);
			return;
		}

		await HandleView(rowData);
	}

	// ==================== 整行点击事件 - 结束 ====================
	// ==================== 操作按钮事件 ====================

	/// <summary>
	/// 编辑记录
	/// </summary>
	private async Task HandleEditDialog(Guid rowData, Guid? focusQuestionId = null)
	{
		// In read-only mode no edit dialog or inline edit opens.
		if (IsReadOnly)
		{
			return;
		}

		var keyQuestion = GetKeyQuestion();
		// Key-question mode edits inline with the row's current key answer (null becomes empty)
		// and re-renders before scrolling to the requested question.
		if (keyQuestion != null)
		{
			await FormSetService.RefreshLinkerRulesAsync();
			await OpenKeyInlineEdit(rowData, false, GetKeyAnswer(keyQuestion, rowData) ?? string.Empty);
			await InvokeAsync(StateHasChanged);
			await FocusQuestionAsync(focusQuestionId);
			return;
		}

		try
		{
			await FormSetService.RefreshLinkerRulesAsync();
			// Marks the row under edit for the dialog's lifetime; the finally block clears it on
			// every path, including exceptions.
			_editingCardSubId = rowData;
			// Records reported by the dialog are buffered here and flushed only after a
			// non-cancelled result, so a cancel discards them.
			var pendingRecords = new Dictionary<(Guid CardId, Guid SubCardId), PendingMultipleRecord>();
			var consumableSaveContext = new ConsumableEditSaveContext(rowData);
			// Editing passes the question snapshot and IsAdding false. Validation is limited to
			// the consumable question ids gathered in the save context, and Escape does not close
			// the dialog.
			var parameters = new DialogParameters<DorrinorFormCardMultiEditDialog>
			{
				{ x => x.FormSetService, FormSetService },
				{ x => x.CardId, Card.id },
				{ x => x.Card, Card },  // 传递卡片模型
				{ x => x.SubCardId, rowData },
				{ x => x.SortedQuestions, GetSnapshotQuestions() }, // 使用快照数据（打开弹窗时的快照）
				{ x => x.HierarchyLevel, HierarchyLevel },  // 传递层级深度
				{ x => x.AdaptiveDeviceType, AdaptiveDeviceType },
				{ x => x.IsAdding, false },  // 编辑记录，不是添加新记录
				{ x => x.HiddenQuestionIds, GetHiddenQuestionIdsForKeyMode() },
				{ x => x.ConsumableSaveContext, consumableSaveContext },
				{ x => x.ValidateBeforeSave, () => ValidateCurrentDialogAsync(consumableSaveContext.QuestionIds) },
				{ x => x.ShowValidationFailureMessage, false },
				{ x => x.QuestionTitleActions, QuestionTitleActions },  // 自定义题目标题操作菜单
				{ x => x.OptionDedupContext, GetOptionDedupContext() },  // 透传选项去重上下文到弹窗内所有选项题
				{
					x => x.MultipleRecordSaved,
					CreateMultipleRecordBuffer(pendingRecords)
				},
				{ x => x.MultipleRecordsDeleted, MultipleRecordsDeleted }
			};

			var dialog = await inj_dialogService.ShowAsync<DorrinorFormCardMultiEditDialog>(
				"编辑记录",
				parameters,
				new DialogOptions { MaxWidth = MaxWidth.False, CloseOnEscapeKey = false });
			// Focus is requested once the dialog is shown, before its result is awaited.
			await FocusQuestionAsync(focusQuestionId);
			var result = await dialog.Result;
			if (result != null && !result.Canceled)
			{
				// After a save, the order is: flush buffered records, notify, clear the id cache,
				// render, wait 50 ms, reload the list, then signal question changes.
				await FlushMultipleRecordSavedAsync(pendingRecords.Values);
				await NotifyMultipleRecordSavedAsync(rowData);
				_subCardIds = new List<Guid>(); // 重置缓存
				await InvokeAsync(StateHasChanged); // 确保先刷新UI
				await Task.Delay(50); // 防止SubCardIds异步更新与state变更发生异常
				await RefreshSubCardList(true);
				FormSetService.NotifyQuestionValueChanged(); // 刷新响应问题缓存

			}
		}
		catch (Exception ex)
		{
			// Errors are logged and swallowed, so the caller sees normal completion.
			_logger.LogError(ex, "打开编辑弹窗失败");
		}
		finally
		{
			_editingCardSubId = null; // 清除编辑状态
		}
	}

	private async Task FocusQuestionAsync(Guid? questionId)
	{
		if (questionId == null)
		{
			return;
		}

		// The element id has the form "question-{guid}", matching the id the scroll helper looks
		// up.
		var dorrinorFormHelpersModule = await GetDorrinorFormHelpersModuleAsync();
		await dorrinorFormHelpersModule.InvokeVoidAsync(
			"scrollToRequiredQuestion",
			$"question-{questionId.Value}",
			true);
	}

	/// <summary>
	/// 添加新记录
	/// </summary>
	private Task HandleAddDialog()
	{
		// Both short overloads chain to the three-argument version, passing null for the missing
		// values.
		return HandleAddDialog(null);
	}

	private Task HandleAddDialog(string? keyOption)
	{
		return HandleAddDialog(keyOption, null);
	}

	/// <summary>
	/// 添加新记录
	/// </summary>
	private async Task HandleAddDialog(string? keyOption, CoronaryHotspotMapping? hotspotMapping)
	{
		// Does nothing unless rows may be managed.
		if (!CanManageRows)
		{
			return;
		}

		var inlineKeyQuestion = GetKeyQuestion();
		// Key-question mode diverts to inline adding, and this method returns without opening the
		// dialog.
		if (inlineKeyQuestion != null)
		{
			await OpenKeyInlineAddAsync(inlineKeyQuestion, keyOption, hotspotMapping);
			return;
		}

		// Declared outside the try block so the catch can tell whether a created row still needs
		// deleting.
		Guid? newSubCardId = null;
		bool saved = false;
		try
		{
			var pendingRecords = new Dictionary<(Guid CardId, Guid SubCardId), PendingMultipleRecord>();

			// 步骤1：立即在数据库中创建新的子卡片
			var subCardId = await FormSetService.AddSubCard(Card.id, ParentSubCardId);
			// The sub card exists in storage before the dialog opens, so the dialog edits a real
			// row; every non-save path must delete it.
			newSubCardId = subCardId;

			_isAddingNewRecord = true;
			_editingCardSubId = newSubCardId;
			var consumableSaveContext = new ConsumableEditSaveContext(newSubCardId.Value);
			var keyQuestion = GetKeyQuestion();
			if (keyQuestion != null && !string.IsNullOrWhiteSpace(keyOption))
			{
				await FormSetService.SetQuestionValue(
					keyQuestion,
					new List<string> { keyOption },
					subCardId: newSubCardId,
					isSubCard: true,
					saveImmediately: true);
			}
			// The coronary preset mapping is applied only when both a mapping and a loaded config
			// are present.
			if (newSubCardId.HasValue && hotspotMapping != null && _coronaryHotspotConfig != null)
			{
				await CoronaryHotspotCardConfigHelper.ApplyMappingAsync(
					FormSetService,
					_coronaryHotspotConfig,
					hotspotMapping,
					keyQuestion,
					GetCoronaryPresetQuestions(),
					newSubCardId.Value);
			}
			// Adding passes the live _sortedQuestions rather than a snapshot, and sets IsAdding
			// true.
			var parameters = new DialogParameters<DorrinorFormCardMultiEditDialog>
			{
				{ x => x.FormSetService, FormSetService },
				{ x => x.CardId, Card.id },
				{ x => x.Card, Card },  // 传递卡片模型
				{ x => x.SubCardId, newSubCardId },
				{ x => x.SortedQuestions, _sortedQuestions },
				{ x => x.HierarchyLevel, HierarchyLevel },  // 传递层级深度
				{ x => x.AdaptiveDeviceType, AdaptiveDeviceType },
				{ x => x.IsAdding, true },  // 明确标识为添加新记录
				{ x => x.HiddenQuestionIds, GetHiddenQuestionIdsForKeyMode() },
				{ x => x.ConsumableSaveContext, consumableSaveContext },
				{ x => x.ValidateBeforeSave, () => ValidateCurrentDialogAsync(consumableSaveContext.QuestionIds) },
				{ x => x.ShowValidationFailureMessage, false },
				{ x => x.QuestionTitleActions, QuestionTitleActions },  // 自定义题目标题操作菜单
				{ x => x.OptionDedupContext, GetOptionDedupContext() },  // 透传选项去重上下文到弹窗内所有选项题
				{
					x => x.MultipleRecordSaved,
					CreateMultipleRecordBuffer(pendingRecords)
				},
				{ x => x.MultipleRecordsDeleted, MultipleRecordsDeleted }
			};

			var dialog = await inj_dialogService.ShowAsync<DorrinorFormCardMultiEditDialog>(
				"新增记录",
				parameters,
				new DialogOptions { MaxWidth = MaxWidth.False, CloseOnEscapeKey = false });
			var result = await dialog.Result;
			// Counts as saved only when the result is non-null and not cancelled.
			saved = result != null && !result.Canceled;

			if (saved)
			{
				// 用户点击"保存"：记录已提交，不做清理
				_isAddingNewRecord = false;
				_editingCardSubId = null;
				await FlushMultipleRecordSavedAsync(pendingRecords.Values);
				await NotifyMultipleRecordSavedAsync(newSubCardId!.Value);
			}
			else
			{
				// 用户点击"取消"：删除刚才添加的子卡片
				if (newSubCardId.HasValue)
				{
					// On cancel, the pre-created row is deleted and the add state is reset.
					_logger.LogInformation("取消添加记录，删除子卡片：CardID={CardId}, SubCardID={SubCardId}", Card.id, newSubCardId.Value);
					await FormSetService.DeleteSubCard(Card.id, newSubCardId.Value);
				}
				_isAddingNewRecord = false;
				_editingCardSubId = null;
			}

			// This refresh runs after both save and cancel; RefreshSubCardList receives the saved
			// flag.
			_subCardIds = new List<Guid>(); // 重置缓存
			await InvokeAsync(StateHasChanged); // 确保先刷新UI
			await Task.Delay(50); // 防止SubCardIds异步更新与state变更发生异常
			await RefreshSubCardList(saved);
			if (saved)
			{
				// Jumps to the last page so the newly saved row is visible.
				GoToLastPage(); // 提交成功后跳到最后一页，让保存的数据可见
			}
			FormSetService.NotifyQuestionValueChanged();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "打开新增弹窗失败");
			// The row is removed only if it was not saved; a failed delete is ignored so the state
			// flags are still reset.
			if (newSubCardId.HasValue && !saved)
			{
				try
				{
					await FormSetService.DeleteSubCard(Card.id, newSubCardId.Value);
				}
				catch
				{
					// 忽略删除失败的异常
				}
			}
			_isAddingNewRecord = false;
			_editingCardSubId = null;
		}
	}

	/// <summary>
	/// Inline add pre-creates the row, pre-fills the key option and any coronary mapping, then
	/// opens inline editing with isAdding true.
	/// </summary>
	private async Task OpenKeyInlineAddAsync(
		form_question keyQuestion,
		string? keyOption,
		CoronaryHotspotMapping? hotspotMapping)
	{
		Guid? newSubCardId = null;
		try
		{
			// 关键题内联：先预建行，再进入行内编辑。
			var subCardId = await FormSetService.AddSubCard(Card.id, ParentSubCardId);
			newSubCardId = subCardId;
			_isAddingNewRecord = true;

			// 预填关键题选项
			if (!string.IsNullOrWhiteSpace(keyOption))
			{
				await FormSetService.SetQuestionValue(
					keyQuestion,
					new List<string> { keyOption },
					subCardId: newSubCardId,
					isSubCard: true,
					saveImmediately: true);
			}

			// 按冠脉病变预设映射预填（若提供）
			if (hotspotMapping != null && _coronaryHotspotConfig != null)
			{
				// newSubCardId.Value is set here, because AddSubCard has already returned.
				await CoronaryHotspotCardConfigHelper.ApplyMappingAsync(
					FormSetService,
					_coronaryHotspotConfig,
					hotspotMapping,
					keyQuestion,
					GetCoronaryPresetQuestions(),
					newSubCardId.Value);
			}

			// 行内编辑：点击"新增记录"后，查看/编辑发生在行内（字段变为表单控件，点击字段即输入）。
			// 弹窗 DorrinorFormCardMultiEditDialog 被内联方式完全替代，本处不再实例化。
			await OpenKeyInlineEdit(newSubCardId.Value, isAdding: true, keyOption ?? string.Empty);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "打开关键题内联新增失败");
			// On failure, the pre-created row is deleted, the adding flag is cleared and the
			// inline edit state is closed.
			if (newSubCardId.HasValue)
			{
				try
				{
					await FormSetService.DeleteSubCard(Card.id, newSubCardId.Value);
				}
				catch
				{
					// 忽略删除失败的异常
				}
			}
			_isAddingNewRecord = false;
			CloseKeyInlineEditState();
		}
	}

	// ==================== 操作按钮事件 - 结束 ====================
	#endregion 表格按钮事件处理 - 按钮点击事件
}
