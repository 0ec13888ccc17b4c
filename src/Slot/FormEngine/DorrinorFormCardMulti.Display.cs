/*
 * Builds what this card shows: the coronary hotspot picker, paging over sub-card rows, the render
 * gate, cell text, a cached summary of consumable answers, and the nested summary columns with
 * their cell values. Hotspot fields are rebuilt as a group from the card parameter and the rows
 * that already exist. Most changes to what is shown bump `_renderVersion`, because `ShouldRender`
 * only compares a fixed set of snapshot fields and would otherwise skip the update. The consumable
 * cache is marked dirty elsewhere and rebuilt later on the dispatcher. Column nodes come from a
 * recursive walk of card items that drops anything hidden in every candidate row.
 */
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Models;
using Dorrinor.FormSetLib.Base;
using Dorrinor.FormSetLib.Models;
using Dorrinor.Models;
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

namespace Dorrinor.FormSetLib.Slot.FormEngine;

public partial class DorrinorFormCardMulti : Base.Base, IAsyncDisposable
{
    /// <summary>
    /// Rebuilds every hotspot field from scratch, so no stale value survives. Each early exit
    /// clears the state. The order matters: the config yields the question, and the question scoped
    /// to `ParentSubCardId` yields the hotspots, image, size and colour. Selected ids are computed
    /// last because they need the hotspot list.
    /// </summary>
    private void RefreshCoronaryHotspotState()
    {
        if (FormSetService == null || Card == null)
        {
            ClearCoronaryHotspotState();
            return;
        }

        // The parameter is parsed again on every refresh. A null or disabled config clears
        // everything, including the config itself.
        _coronaryHotspotConfig = CoronaryHotspotCardConfigHelper.Parse(Card.parameter, _logger);
        if (_coronaryHotspotConfig == null || !_coronaryHotspotConfig.Enabled)
        {
            ClearCoronaryHotspotState();
            return;
        }

        _coronaryHotspotQuestion = CoronaryHotspotCardConfigHelper.FindHotspotQuestion(FormSetService, _coronaryHotspotConfig);
        if (_coronaryHotspotQuestion == null)
        {
            // The config is kept here while every field derived from the question is reset.
            ClearCoronaryHotspotState(keepConfig: true);
            return;
        }

        _coronaryHotspots = CoronaryHotspotCardConfigHelper.GetHotspots(
            FormSetService,
            _coronaryHotspotQuestion,
            ParentSubCardId,
            _logger);

        _coronaryHotspotImageUrl = CoronaryHotspotCardConfigHelper.GetImageUrl(
            FormSetService,
            _coronaryHotspotQuestion,
            ParentSubCardId,
            _logger);

        var imageSize = CoronaryHotspotCardConfigHelper.GetImageSize(
            FormSetService,
            _coronaryHotspotQuestion,
            ParentSubCardId,
            _logger);

        _coronaryHotspotWidth = imageSize.Item1;
        _coronaryHotspotHeight = imageSize.Item2;
        // A colour style read for the question's scope takes precedence. The config's effective
        // style is used only when the helper returns null.
        _coronaryHotspotColorStyle = CoronaryHotspotCardConfigHelper.GetHotspotColorStyle(
                FormSetService,
                _coronaryHotspotQuestion,
                ParentSubCardId,
                _logger)
            ?? _coronaryHotspotConfig.EffectiveHotspotColorStyle;

        // Selected ids are derived from existing data using the key question and the pool of
        // preset questions, not kept from the previous selection.
        _coronarySelectedHotspotIds = CoronaryHotspotCardConfigHelper.GetSelectedHotspotIds(
            FormSetService,
            Card,
            ParentSubCardId,
            _coronaryHotspotConfig,
            GetKeyQuestion(),
            GetCoronaryPresetQuestions(),
            _coronaryHotspots);
    }

    /// <summary>
    /// Lists are reset to empty rather than null so markup can enumerate them. The colour falls
    /// back to "white".
    /// </summary>
    private void ClearCoronaryHotspotState(bool keepConfig = false)
    {
        if (!keepConfig)
            _coronaryHotspotConfig = null;

        _coronaryHotspotQuestion = null;
        _coronaryHotspots = new List<UnifiedHotspot>();
        _coronarySelectedHotspotIds = new List<string>();
        _coronaryHotspotImageUrl = null;
        _coronaryHotspotWidth = null;
        _coronaryHotspotHeight = null;
        _coronaryHotspotColorStyle = "white";
    }

    /// <summary>
    /// Merges the card's sorted questions with all questions of the form set. `GroupBy` keeps the
    /// first entry per id, so an entry from `_sortedQuestions` wins over a form-set entry with the
    /// same id.
    /// </summary>
    private IReadOnlyCollection<form_question> GetCoronaryPresetQuestions()
    {
        var questions = new List<form_question>();
        questions.AddRange(_sortedQuestions);

        if (FormSetService?.FormSet?.form_question != null)
        {
            questions.AddRange(FormSetService.FormSet.form_question);
        }

        return questions
            .GroupBy(question => question.id)
            .Select(group => group.First())
            .ToList();
    }

    /// <summary>
    /// Reacts only to a newly added hotspot. For example, with current {A} and incoming {A,B}, B is
    /// handled. A pure deselection finds no added id and returns. When several ids are added at
    /// once, only the first one is handled.
    /// </summary>
    private async Task OnCoronaryHotspotSelectionChanged(List<string> selectedIds)
    {
        if (!CanManageRows || _coronaryHotspotConfig == null)
        {
            return;
        }

        var currentIds = _coronarySelectedHotspotIds.ToHashSet(StringComparer.Ordinal);
        var addedHotspot = selectedIds.FirstOrDefault(id => !currentIds.Contains(id));
        if (string.IsNullOrWhiteSpace(addedHotspot))
        {
            return;
        }

        // The hotspot must match a mapping's `EffectiveHotspot` exactly (ordinal). A hotspot with
        // no mapping is ignored.
        var mapping = _coronaryHotspotConfig.EffectiveMappings
            .FirstOrDefault(item => string.Equals(item.EffectiveHotspot, addedHotspot, StringComparison.Ordinal));
        if (mapping == null)
        {
            return;
        }

        // Uses the mapping's preset value for the key question's id when one exists, otherwise the
        // mapping's key option.
        var keyAnswer = mapping.GetPresetValue(GetKeyQuestion()?.id) ?? mapping.EffectiveKeyOption;
        await HandleAddDialog(keyAnswer, mapping);
        // Refreshing after the dialog lets the selection reflect the rows that now exist. Bumping
        // the version makes `ShouldRender` return true.
        RefreshCoronaryHotspotState();
        _renderVersion++;
        await InvokeAsync(StateHasChanged);
    }

    private int TotalSubCardCount => _subCardIds?.Count ?? 0;

    /// <summary>
    /// Never below 1, even with no rows, so `Math.Clamp` in `SetCurrentPage` always gets a valid
    /// range. For example, 21 rows at 10 per page gives ceil(2.1) = 3 pages.
    /// </summary>
    private int TotalPages => Math.Max(1, (int)Math.Ceiling(TotalSubCardCount / (double)_pageSize));

    /// <summary>
    /// With 21 rows, page 3 and size 10, start is 21 and end is min(30, 21) = 21, so the text reads
    /// "21-21 共 21 条". With no rows, both numbers are 0.
    /// </summary>
    private int PageStartNumber => TotalSubCardCount == 0 ? 0 : ((_currentPage - 1) * _pageSize) + 1;

    private int PageEndNumber => Math.Min(_currentPage * _pageSize, TotalSubCardCount);

    private string PaginationRangeText => $"{PageStartNumber}-{PageEndNumber} 共 {TotalSubCardCount} 条";

    /// <summary>
    /// Takes the slice for the current page. A null `_subCardIds` is treated as empty.
    /// </summary>
    private List<Guid> GetPagedSubCardIds()
    {
        var ids = _subCardIds ?? new List<Guid>();
        return ids.Skip((_currentPage - 1) * _pageSize).Take(_pageSize).ToList();
    }

    /// <summary>
    /// Jumps back to page 1 so the current page cannot sit past the new last page.
    /// </summary>
    private async Task OnPageSizeChanged(int pageSize)
    {
        if (_pageSize == pageSize)
        {
            return;
        }

        _pageSize = pageSize;
        _currentPage = 1;
        _renderVersion++;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// `StateHasChanged` is called even when the page did not change. `ShouldRender` then declines,
    /// because `_renderVersion` was not bumped.
    /// </summary>
    private async Task ChangePageAsync(int page)
    {
        SetCurrentPage(page);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Clamps into [1, TotalPages]. For example, page 5 with 3 pages becomes 3. The version is
    /// bumped only on a real change, because the page number itself is not in `ShouldRender`'s
    /// snapshot.
    /// </summary>
    private void SetCurrentPage(int page)
    {
        var normalized = Math.Clamp(page, 1, TotalPages);
        if (_currentPage == normalized)
        {
            return;
        }

        _currentPage = normalized;
        _renderVersion++;
    }

    private void GoToLastPage()
    {
        SetCurrentPage(TotalPages);
    }

    /// <summary>
    /// Re-clamps the current page, for example after rows are removed and `TotalPages` shrinks.
    /// </summary>
    private void NormalizePagination()
    {
        SetCurrentPage(_currentPage);
    }


    /// <summary>
    /// Compares the current values with snapshots from the last call. The read-only flag is
    /// recorded before any branch, so its change is tracked on both paths. A new card id or a
    /// visibility change resets every snapshot and renders. Otherwise, any differing field triggers
    /// a render. Snapshots are updated on every call, so each change causes one render. Untracked
    /// state must bump `_renderVersion` to be shown.
    /// </summary>
    protected override bool ShouldRender()
    {
        var currentCardId = Card.id;
        var currentVisibility = ShouldDisplayCard;
        var currentSubCardCount = _subCardIds?.Count ?? 0;
        var currentIsFormVisible = _isFormVisible;
        var currentEditingCardSubId = _editingCardSubId;
        var currentIsCollapsible = _isCollapsible;
        var currentParentSubCardId = ParentSubCardId;
        var currentRenderVersion = _renderVersion;
        var readOnlyChanged = _previousReadOnly != IsReadOnly;
        _previousReadOnly = IsReadOnly;

        if (currentCardId != _previousCardId || currentVisibility != _previousVisibility)
        {
            _previousCardId = currentCardId;
            _previousVisibility = currentVisibility;
            _previousSubCardCount = currentSubCardCount;
            _previousIsFormVisible = currentIsFormVisible;
            _previousEditingCardSubId = currentEditingCardSubId;
            _previousIsCollapsible = currentIsCollapsible;
            _previousRenderedParentSubCardId = currentParentSubCardId;
            _previousRenderVersion = currentRenderVersion;
            return true;
        }

        var shouldRender =
            currentSubCardCount != _previousSubCardCount ||
            currentIsFormVisible != _previousIsFormVisible ||
            currentEditingCardSubId != _previousEditingCardSubId ||
            currentIsCollapsible != _previousIsCollapsible ||
            currentParentSubCardId != _previousRenderedParentSubCardId ||
            currentRenderVersion != _previousRenderVersion ||
            readOnlyChanged;

        _previousSubCardCount = currentSubCardCount;
        _previousIsFormVisible = currentIsFormVisible;
        _previousEditingCardSubId = currentEditingCardSubId;
        _previousIsCollapsible = currentIsCollapsible;
        _previousRenderedParentSubCardId = currentParentSubCardId;
        _previousRenderVersion = currentRenderVersion;

        return shouldRender;
    }

    // 切换表单折叠/展开状态
    private void ToggleCollapse()
    {
        _isCollapsible = !_isCollapsible;
        // `_isCollapsible` is one of the snapshot fields, so this render goes through without a
        // version bump.
        StateHasChanged();
    }


    /// <summary>
    /// Checked in order: null gives "", a string collection is joined with "," and no space, a date
    /// question is formatted, and anything else is shown as `ToString` text. A plain string is not
    /// `IEnumerable&lt;string&gt;` and falls to the last case.
    /// </summary>
    private string GetCellDisplayText(object? result, form_question question)
    {
        if (result == null)
        {
            return "";
        }

        if (result is IEnumerable<string> list)
        {
            return string.Join(",", list);
        }

        // When formatting yields nothing, such as an unparseable string, the code falls through to
        // the generic text.
        if (question.data_type == "日期")
        {
            var formatted = FormatDateValue(result, question.date_format);
            if (!string.IsNullOrWhiteSpace(formatted))
            {
                return formatted;
            }
        }

        string text = result.ToString() ?? "";
        // Trailing zeros after a dot are trimmed: "12.500" becomes "12.5" and "3.00" becomes "3".
        // Any text containing a dot is trimmed this way.
        return text.Contains('.') ? text.TrimEnd('0').TrimEnd('.') : text;
    }

    /// <summary>
    /// Defaults to "yyyy-MM-dd". Strings are parsed with `DateTime.TryParse` under the current
    /// culture. Any other type, or an unparseable string, returns empty so the caller falls back.
    /// </summary>
    private string FormatDateValue(object result, string? dateFormat)
    {
        var format = string.IsNullOrWhiteSpace(dateFormat) ? "yyyy-MM-dd" : dateFormat;

        return result switch
        {
            DateTime dt => dt.ToString(format),
            DateTimeOffset dto => dto.ToString(format),
            string s when DateTime.TryParse(s, out var dateTime) => dateTime.ToString(format),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Clears the cache first, then rebuilds it for each distinct (question id, sub-card id) pair,
    /// awaiting them one at a time. Blank summaries are not stored. The dirty flag is cleared only
    /// after the loop, so an exception leaves it set.
    /// </summary>
    private async Task RefreshConsumableSummaryCacheAsync()
    {
        _consumableSummaryCache.Clear();
        if (FormSetService == null || Card == null)
        {
            _consumableSummaryCacheDirty = false;
            return;
        }

        var targets = CollectConsumableQuestionScopesForSummary(Card, ParentSubCardId)
            .GroupBy(item => (item.Question.id, item.SubCardId))
            .Select(group => group.First())
            .ToList();

        foreach (var target in targets)
        {
            var summary = await BuildConsumableQuestionSummaryAsync(target.Question, target.SubCardId);
            if (!string.IsNullOrWhiteSpace(summary))
            {
                _consumableSummaryCache[(target.Question.id, target.SubCardId)] = summary;
            }
        }

        _consumableSummaryCacheDirty = false;
    }

    /// <summary>
    /// Returns at once and queues the rebuild on the dispatcher without awaiting it. The flag stops
    /// overlapping rebuilds. The version bump makes the next render show the new cache. A failure
    /// is logged, and the flag is still released in `finally`. The cache stays dirty, so a later
    /// call tries again.
    /// </summary>
    private void EnsureConsumableSummaryCacheFresh()
    {
        if (!_consumableSummaryCacheDirty || _isRefreshingConsumableSummaryCache)
        {
            return;
        }

        _isRefreshingConsumableSummaryCache = true;
        _ = InvokeAsync(async () =>
        {
            try
            {
                await RefreshConsumableSummaryCacheAsync();
                _renderVersion++;
                StateHasChanged();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "延迟刷新耗材摘要缓存失败");
            }
            finally
            {
                _isRefreshingConsumableSummaryCache = false;
            }
        });
    }

    /// <summary>
    /// For a linked form, recurses into that form's root cards with the same parent scope. A
    /// "multiple" card yields its questions once per row id. Any other card is read in the parent
    /// scope.
    /// </summary>
    private List<(form_question Question, Guid? SubCardId)> CollectConsumableQuestionScopesForSummary(form_card card, Guid? parentSubCardId)
    {
        if (FormSetService == null || card == null)
        {
            return new List<(form_question Question, Guid? SubCardId)>();
        }

        if (IsRelatedFormTree(card))
        {
            return GetSummaryRootCardsByCard(card)
                .SelectMany(rootCard => CollectConsumableQuestionScopesForSummary(rootCard, parentSubCardId))
                .ToList();
        }

        if (string.Equals(card.type, "multiple", StringComparison.OrdinalIgnoreCase))
        {
            var subCardIds = FormSetService.GetSubCardIdList(card.id, parentSubCardId);
            return subCardIds
                .SelectMany(subCardId => CollectConsumableQuestionScopesFromContent(card, subCardId))
                .ToList();
        }

        return CollectConsumableQuestionScopesFromContent(card, parentSubCardId);
    }

    /// <summary>
    /// Records questions whose data type is "耗材", paired with the current sub-card id. A nested
    /// "multiple" card is expanded once per row, scoped under the current id. Other nested cards
    /// inherit the current scope.
    /// </summary>
    private List<(form_question Question, Guid? SubCardId)> CollectConsumableQuestionScopesFromContent(form_card card, Guid? subCardId)
    {
        var result = new List<(form_question Question, Guid? SubCardId)>();
        foreach (var item in GetSummaryItemsByCard(card))
        {
            if (item is form_question question)
            {
                if (string.Equals(question.data_type, "耗材", StringComparison.OrdinalIgnoreCase))
                {
                    result.Add((question, subCardId));
                }
                continue;
            }

            if (item is not form_card nestedCard)
            {
                continue;
            }

            if (string.Equals(nestedCard.type, "multiple", StringComparison.OrdinalIgnoreCase))
            {
                var nestedSubCardIds = FormSetService.GetSubCardIdList(nestedCard.id, subCardId);
                foreach (var nestedSubCardId in nestedSubCardIds)
                {
                    result.AddRange(CollectConsumableQuestionScopesFromContent(nestedCard, nestedSubCardId));
                }
                continue;
            }

            result.AddRange(CollectConsumableQuestionScopesFromContent(nestedCard, subCardId));
        }

        return result;
    }

    /// <summary>
    /// Returns empty when the service or question is missing. Otherwise the summary comes from
    /// `ConsumableSummaryHelper`.
    /// </summary>
    private async Task<string> BuildConsumableQuestionSummaryAsync(form_question question, Guid? subCardId)
    {
        if (FormSetService == null || question == null)
        {
            return string.Empty;
        }

        return await ConsumableSummaryHelper.BuildQuestionSummaryAsync(
            _consumableDataService,
            FormSetService,
            question,
            subCardId,
            _logger);
    }

    /// <summary>
    /// Without a row id the cell is empty. A question node yields its answer text for that row when
    /// visible. A card node yields the card's answer summary without its name.
    /// </summary>
    private string GetNestedSummaryColumnValue(DorrinorFormCardMultiNestedSummaryColumnNode node, Guid? rowSubCardId)
    {
        if (!rowSubCardId.HasValue)
        {
            return string.Empty;
        }

        var scopedSubCardId = rowSubCardId.Value;
        if (node.Question != null)
        {
            if (!IsSummaryQuestionVisible(node.Question, scopedSubCardId))
            {
                return string.Empty;
            }

            var value = GetQuestionAnswerText(node.Question, scopedSubCardId);
            return value;
        }

        if (node.Card == null)
        {
            return string.Empty;
        }

        if (!IsSummaryCardVisible(node.Card, scopedSubCardId))
        {
            return string.Empty;
        }

        return BuildCardAnswerSummary(node.Card, scopedSubCardId, includeCardName: false);
    }

    /// <summary>
    /// Top-level questions and cards of `Card` become columns. With rows present, an item qualifies
    /// when it is visible in at least one row. With no rows, the unscoped visibility check decides.
    /// </summary>
    private List<DorrinorFormCardMultiNestedSummaryColumnNode> GetNestedSummaryColumnNodes()
    {
        if (Card == null || FormSetService == null)
        {
            return new List<DorrinorFormCardMultiNestedSummaryColumnNode>();
        }

        var result = new List<DorrinorFormCardMultiNestedSummaryColumnNode>();
        var rootFilteredSubCardIds = _subCardIds;
        var hasRootFilteredSubCards = rootFilteredSubCardIds.Count > 0;

        foreach (var item in GetSummaryItemsByCard(Card))
        {
            if (item is form_question question)
            {
                var isVisibleAtRoot = hasRootFilteredSubCards
                    ? rootFilteredSubCardIds.Any(subCardId => IsSummaryQuestionVisible(question, subCardId))
                    : IsSummaryQuestionVisible(question);

                if (!isVisibleAtRoot)
                {
                    continue;
                }

                result.Add(new DorrinorFormCardMultiNestedSummaryColumnNode(
                    question,
                    string.IsNullOrWhiteSpace(question.display_name) ? "题目" : question.display_name));
                continue;
            }

            if (item is form_card childCard)
            {
                // Each top-level card starts with a fresh ancestry set.
                AppendNestedSummaryDisplayNode(childCard, result, new HashSet<Guid>(), rootFilteredSubCardIds);
            }
        }

        return result;
    }

    /// <summary>
    /// `ancestry` holds the cards on the current path, so a card that reappears below itself is
    /// skipped. The candidate rows are narrowed to those where this card is visible. If rows
    /// existed but none remain, the card and everything under it are dropped. A "multiple" card
    /// becomes one column, while other cards are flattened into their questions and sub-cards.
    /// </summary>
    private void AppendNestedSummaryDisplayNode(
        form_card childCard,
        List<DorrinorFormCardMultiNestedSummaryColumnNode> result,
        HashSet<Guid> ancestry,
        IReadOnlyCollection<Guid> candidateSubCardIds)
    {
        if (childCard == null || !ancestry.Add(childCard.id))
        {
            return;
        }

        var hasCandidateSubCards = candidateSubCardIds.Count > 0;
        var filteredSubCardIds = hasCandidateSubCards
            ? candidateSubCardIds.Where(subCardId => IsSummaryCardVisible(childCard, subCardId)).Distinct().ToList()
            : new List<Guid>();

        if (hasCandidateSubCards && filteredSubCardIds.Count == 0)
        {
            return;
        }

        if (!hasCandidateSubCards && !IsSummaryCardVisible(childCard))
        {
            return;
        }

        if (string.Equals(childCard.type, "multiple", StringComparison.OrdinalIgnoreCase))
        {
            result.Add(new DorrinorFormCardMultiNestedSummaryColumnNode(
                childCard,
                string.IsNullOrWhiteSpace(childCard.name) ? "复选内容" : childCard.name));
            return;
        }

        foreach (var item in GetSummaryItemsByCard(childCard))
        {
            if (item is form_question question)
            {
                var isVisibleAtCurrentScope = hasCandidateSubCards
                    ? filteredSubCardIds.Any(subCardId => IsSummaryQuestionVisible(question, subCardId))
                    : IsSummaryQuestionVisible(question);

                if (!isVisibleAtCurrentScope)
                {
                    continue;
                }

                result.Add(new DorrinorFormCardMultiNestedSummaryColumnNode(
                    question,
                    string.IsNullOrWhiteSpace(question.display_name) ? "题目" : question.display_name));
                continue;
            }

            if (item is form_card nestedChildCard)
            {
                // Passes a copy of the ancestry, so sibling branches do not see each other's
                // entries and may each include the same card.
                AppendNestedSummaryDisplayNode(nestedChildCard, result, new HashSet<Guid>(ancestry), filteredSubCardIds);
            }
        }
    }

    /// <summary>
    /// True only when the resolver reports `RelatedForm` mode and a related form id is set.
    /// </summary>
    private bool IsRelatedFormTree(form_card? card)
    {
        return card != null
            && MultipleSourceModeResolver.Resolve(card, FormSetService?.FormSet?.form_question) == MultipleSourceMode.RelatedForm
            && card.related_form_id.HasValue;
    }

    /// <summary>
    /// For a linked form, returns that form's root cards (no parent), sorted, or empty if the form
    /// is absent. Otherwise returns the card's sorted child cards. `OfType` drops non-card nodes
    /// after sorting.
    /// </summary>
    private List<form_card> GetSummaryRootCardsByCard(form_card? card)
    {
        if (card == null || FormSetService?.FormSet == null)
        {
            return new List<form_card>();
        }

        if (IsRelatedFormTree(card))
        {
            var form = FormSetService.FormSet.form_form.FirstOrDefault(f => f.id == card.related_form_id!.Value);
            if (form == null)
            {
                return new List<form_card>();
            }

            return SortLinkedNodes(form.form_card.Where(c => c.parent_id == null).Cast<object>())
                .OfType<form_card>()
                .ToList();
        }

        return SortLinkedNodes(card.Inverseparent.Cast<object>())
            .OfType<form_card>()
            .ToList();
    }

    /// <summary>
    /// Returns a mixed list of questions and cards. For a linked form, this is that form's root
    /// cards. Otherwise it is `Item2` of the service's sorted result for the card.
    /// </summary>
    private List<object> GetSummaryItemsByCard(form_card? card)
    {
        if (card == null || FormSetService == null)
        {
            return new List<object>();
        }

        if (IsRelatedFormTree(card))
        {
            return GetSummaryRootCardsByCard(card).Cast<object>().ToList();
        }

        return FormSetService.GetSortedResultByCard(card).Select(item => (object)item.Item2).ToList();
    }

    private string BuildCardAnswerSummary(form_card card, Guid? parentSubCardId, bool includeCardName)
        => BuildCardAnswerSummary(card, parentSubCardId, includeCardName, excludedQuestionIds: null);

    /// <summary>
    /// For a "multiple" card, each row with non-blank content gives one line. The "第N条：" prefix
    /// appears only when there is more than one row, and N is the row's position in the full list.
    /// For example, rows [a, "", c] give "第1条：a\n第3条：c". With no rows, the result is empty and
    /// carries no card name.
    /// </summary>
    private string BuildCardAnswerSummary(
        form_card card,
        Guid? parentSubCardId,
        bool includeCardName,
        IReadOnlySet<Guid>? excludedQuestionIds)
    {
        if (FormSetService == null || card == null)
        {
            return string.Empty;
        }

        if (string.Equals(card.type, "multiple", StringComparison.OrdinalIgnoreCase))
        {
            var subCardIds = FormSetService.GetSubCardIdList(card.id, parentSubCardId);
            if (subCardIds.Count == 0)
            {
                return string.Empty;
            }

            var lines = new List<string>();
            for (var i = 0; i < subCardIds.Count; i++)
            {
                var content = BuildCardContentSummary(card, subCardIds[i], excludedQuestionIds);
                if (string.IsNullOrWhiteSpace(content))
                {
                    continue;
                }

                lines.Add(subCardIds.Count == 1 ? content : $"第{i + 1}条：{content}");
            }

            return WrapCardName(card.name, string.Join("\n", lines), includeCardName);
        }

        return WrapCardName(card.name, BuildCardContentSummary(card, parentSubCardId, excludedQuestionIds), includeCardName);
    }

    /// <summary>
    /// Splits on the full-width comma '，' and then at each segment's first full-width colon '：'.
    /// For example, "尺寸：3mm，型号：A" gives ("尺寸","3mm") and ("型号","A"). A segment with no colon, or
    /// one starting with it, gets an empty label. Empty segments are kept.
    /// </summary>
    private IReadOnlyList<(string Label, string Value)> SplitTextToParts(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return Array.Empty<(string, string)>();
        }

        var parts = text.Split('，');
        return parts.Select(seg =>
        {
            var idx = seg.IndexOf('：');
            return idx > 0
                ? (seg[..idx], seg[(idx + 1)..])
                : (string.Empty, seg);
        }).ToList();
    }

    /// <summary>
    /// Blank text is shown as the "-" placeholder. `IsCompactPlaceholderText` below tests for that
    /// exact string.
    /// </summary>
    private static string GetCompactDisplayText(string? text) => string.IsNullOrWhiteSpace(text) ? "-" : text!;

    private static bool IsCompactPlaceholderText(string? text) => string.Equals(text, "-", StringComparison.Ordinal);

    /// <summary>
    /// Convenience overload that excludes no questions.
    /// </summary>
    private string BuildCardContentSummary(form_card card, Guid? subCardId)
        => BuildCardContentSummary(card, subCardId, excludedQuestionIds: null);
}
