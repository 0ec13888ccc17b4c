/*
 * Holds the parameters, derived state and data loading of a card that lists repeated sub-card
 * records. Initialization subscribes to form value changes, parses the card's tip, and loads the
 * question order, sub-card list and consumable summary. After that, only a change of
 * ParentSubCardId triggers a reload. Value-change events refresh the sub-card list and mark the
 * key inline editor dirty. The card's JSON parameter supplies the key question and the dedup
 * question. The key question's visible options are paired with the sub cards whose answer matches
 * them, to build rows and summaries.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using MudBlazor;
using Dorrinor.FormSetLib.Base;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Models;
using Dorrinor.Models;
using System.Text.Json;
using System.Text.Encodings.Web;

namespace Dorrinor.FormSetLib.Slot.FormEngine
{
    public partial class DorrinorFormCardMulti: Dorrinor.FormSetLib.Base.Base, IAsyncDisposable
    {
        [CascadingParameter(Name = "FormSetService")] [EditorRequired] public IFormsetService FormSetService { get; set; } = default!;
        [CascadingParameter(Name = "SubCardId")] public Guid? ParentSubCardId { get; set; }
        [CascadingParameter(Name = "QuestionTitleActions")] public Func<Dorrinor.Core.FormSetDC.IFormsetService, Dorrinor.Models.form_question, Guid?, RenderFragment>? QuestionTitleActions { get; set; }
        [CascadingParameter(Name = "CardHeaderActions")] public Func<Dorrinor.Core.FormSetDC.IFormsetService, Dorrinor.Models.form_card, Guid?, RenderFragment>? CardHeaderActions { get; set; }
        /// <summary>
        /// The key inline editor holds these calls back until Done, and the delete flow passes the
        /// targets collected before deletion to MultipleRecordsDeleted.
        /// </summary>
        [CascadingParameter(Name = "MultipleRecordSaved")] public Func<Dorrinor.Core.FormSetDC.IFormsetService, Dorrinor.Models.form_card, Guid, Task>? MultipleRecordSaved { get; set; }
        [CascadingParameter(Name = "MultipleRecordsDeleted")] public Func<Dorrinor.Core.FormSetDC.IFormsetService, IReadOnlyList<(Guid CardId, Guid SubCardId)>, Task>? MultipleRecordsDeleted { get; set; }

        /// <summary>
        /// 适配模式：Auto=遵从设备、Mobile=竖向布局、PC=PC布局
        /// </summary>
        [Parameter] public AdaptiveDeviceType AdaptiveDeviceType { get; set; } = AdaptiveDeviceType.Auto;

        /// <summary>
        /// 要生成的卡片Model数据
        /// </summary>
        [Parameter, EditorRequired] public form_card Card { get; set; } = default!;
        
        /// <summary>
        /// 父组件刷新回调
        /// </summary>
        [Parameter] public EventCallback OnParentRefresh { get; set; }

        /// <summary>
        /// 是否为最后一个子级卡片
        /// </summary>
        [Parameter] public bool IsLastChild { get; set; } = false;
        
        /// <summary>
        /// 层级深度
        /// </summary>
        [Parameter] public int HierarchyLevel { get; set; } = 0;

        /// <summary>
        /// 自动忽略显示隐藏判断，强制不隐藏
        /// </summary>
        [Parameter] public bool IgnoreCardVisibility { get; set; } = false;

        /// <summary>
        /// 紧凑模式：无间距、无图标/翻译/帮助/关联按钮，行末显示编辑树图标
        /// </summary>
        [CascadingParameter(Name = "IsCompactMode")] public bool IsCompactMode { get; set; } = false;

        // 双向通道：DorrinorFormCardMultiKey 通过 KeyInlineEditHost 级联参数下发，
        // 此组件通过 cascading 值注册/注销自身实例，使 DorrinorFormCardMulti 在关键词编辑模式下调用外部弹窗。
        [CascadingParameter] public KeyInlineEditHost? KeyInlineEditHost { get; set; }
        // 接收 DorrinorFormSetPC 下发的「编辑全部」点击页页内定位目标题目。仅当
        // KeyInlineEditHost 注册了本实例时使用，其余情况保持原弹窗跳转行为不变。
        [CascadingParameter] public DorrinorFormSetPC.QuestionNavigationTarget? QuestionNavigationTarget { get; set; }

        /// <summary>
        /// 统一的卡片可见性判定（包含父级联动，语义对齐 PC/Mobile 导航树）：
        /// card.state == 1、所有 form_map 绑定条件满足，以及会影响该卡片的祖先卡片/子卡片链均可见。
        /// 当断开对应的问题链接后，_sortedQuestions 会被清空；祖先/子级卡片即使自身状态仍为可见，
        /// 也必须因父子联动而保持隐藏（与 PC/Mobile 侧 IsSelfAndCascadeVisible 对齐）。
        /// 集合与计算委托给 FormCardVisibilityHelper，保证跨边界 CascadingValue 可见性来源只有一个。
        /// </summary>
        private bool is_visible => FormCardVisibilityHelper.IsEffectiveVisible(FormSetService, Card.id, ParentSubCardId);

        /// <summary>
        /// 宽松可见性：仅包含自身 + 祖先联动 + 「能到达问题」所需的类型/连通性（不含无问题的 form_map/子卡级联，
        /// 见 <see cref="FormCardVisibilityHelper.IsSelfVisible"/>）。该卡无记录但为父记录预留位置时仍需内联渲染，
        /// 否则 RefreshSubCardList() 会因 _sortedQuestions 为空把父记录起始条件打回 null（与 PC/Mobile 侧对齐）。
        /// </summary>
        private bool self_visible => FormCardVisibilityHelper.IsSelfVisible(FormSetService, Card.id, ParentSubCardId);

        // 断开问题链接时仍需渲染空占位，让「添加空白记录」按钮保持可见即可点击。
        private bool ShouldDisplayCard => IgnoreCardVisibility ? self_visible : is_visible;

        /// <summary>
        /// A cascaded value decides read-only outright, even when it is false. Only when it is
        /// absent is the patient event status used.
        /// </summary>
        [CascadingParameter(Name = "IsReadOnly")]
        private bool? IsReadOnlyOverride { get; set; }

        /// <summary>
        /// Without an override, the card is read-only when the event status is "已审核" or "已归档". A
        /// missing service or event gives false.
        /// </summary>
        private bool IsReadOnly => IsReadOnlyOverride ?? (
            FormSetService?.PatientEvent?.event_status == "已审核" ||
            FormSetService?.PatientEvent?.event_status == "已归档");

        /// <summary>
        /// 判断当前卡片是否为关联卡片类型（只读显示权威记录）
        /// 注意：size_20 等其他卡片存在 related_card_id 用于布局复刻，不是权威来源
        /// </summary>
        private bool IsLinkedCardMode => 
            string.Equals(Card?.type, "multiple", StringComparison.OrdinalIgnoreCase) && 
            Card?.related_card_id != null && 
            Card?.related_card_id != Guid.Empty;

        /// <summary>
        /// Rows can be added, edited or deleted only when the event is editable and the card is not
        /// a linked "multiple" card showing another card's records.
        /// </summary>
        private bool CanManageRows => !IsReadOnly && !IsLinkedCardMode;

        private MultipleSourceMode CurrentMultipleSourceMode => Dorrinor.Models.MultipleSourceModeResolver.Resolve(Card, FormSetService?.FormSet?.form_question);

        /// <summary>
        /// Using the related form tree needs both the resolved source mode and a related form id.
        /// Otherwise questions come from this card's own tree.
        /// </summary>
        private bool UseRelatedFormTree => CurrentMultipleSourceMode == MultipleSourceMode.RelatedForm && Card.related_form_id != null;

        /// <summary>
        /// The column tree is rebuilt on every access, and UseNestedSummaryColumnTree reads it
        /// again each time it is evaluated.
        /// </summary>
        private List<DorrinorFormCardMultiNestedSummaryColumnNode> NestedSummaryColumnNodes => GetNestedSummaryColumnNodes();

        private bool UseNestedSummaryColumnTree => NestedSummaryColumnNodes.Count > 0;

        /// <summary>
        /// The panel renders only when the hotspot config is enabled and a question, an image URL
        /// and at least one hotspot are all present.
        /// </summary>
        private bool ShouldRenderCoronaryHotspotPanel =>
            _coronaryHotspotConfig?.Enabled == true &&
            _coronaryHotspotQuestion != null &&
            !string.IsNullOrWhiteSpace(_coronaryHotspotImageUrl) &&
            _coronaryHotspots.Count > 0;

        private string GetCoronaryHotspotPanelClass()
        {
            // Any style value other than "blue" (case-insensitive) falls back to "white". For
            // example, "Blue" gives "... hotspot-style-blue".
            var styleClass = string.Equals(_coronaryHotspotColorStyle, "blue", StringComparison.OrdinalIgnoreCase)
                ? "blue"
                : "white";

            return $"image-hotspot-panel coronary-hotspot-panel hotspot-style-{styleClass}";
        }

        private string? GetCoronaryHotspotPanelStyle() => null;

        /// <summary>
        /// The value-change handler is attached before loading, so changes during loading also
        /// refresh the list. The three loads run in order, and a failure in any of them is logged
        /// and leaves the remaining ones unrun.
        /// </summary>
        protected override async Task OnPageInitializedAsync()
        {
            await base.OnPageInitializedAsync();

            if (FormSetService != null)
            {
                FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
            }

            // 解析tip参数
            ParseTipParameter();

            try
            {
                await RefreshQuestionList();
                await RefreshSubCardList();
                await RefreshConsumableSummaryCacheAsync();
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "初始化复选卡片失败");
            }
        }

        protected override async Task OnParametersSetAsync()
        {
            await base.OnParametersSetAsync();

            // ParentSubCardId was previously refreshed on every OnParametersSetAsync
            // invocation, which re-arbitrated the parent's default record and reset
            // its edit/current state. Refresh only flows where ParentSubCardId changes.
            if (FormSetService == null || Card == null || ParentSubCardId == _lastLoadedParentSubCardId)
            {
                return;
            }

            // The new parent id is recorded before loading, so a load that throws is not retried
            // for the same parent on later parameter sets.
            _lastLoadedParentSubCardId = ParentSubCardId;

            try
            {
                await RefreshQuestionList();
                await RefreshSubCardList();
                await RefreshConsumableSummaryCacheAsync();
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "参数变更时刷新复选卡片失败");
            }
        }

        /// <summary>
        /// The event may arrive off the renderer's context, so the work is posted through
        /// InvokeAsync and not awaited. The dirty flag is set at once, which is what
        /// CloseKeyInlineEdit checks before asking to discard changes.
        /// </summary>
        private void HandleFormValueChanged()
        {
            if (_isKeyInlineEditVisible)
            {
                _keyInlineEditDirty = true;
            }

            _ = InvokeAsync(async () =>
            {
                // The form visibility and edit target are copied before the refresh so they can be
                // put back if RefreshSubCardList changed them.
                var wasFormVisible = _isFormVisible;
                var editingCardSubId = _editingCardSubId;

                try
                {
                    // 关键字↔问题互写会改变可见选项，即使当前不在内联编辑模式也必须
                    // 刷新子卡，避免继续展示关键字已移除、但记录仍残留的旧状态
                    if (!_isAddingNewRecord)
                    {
                        await RefreshSubCardList();
                    }
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, "处理表单值变更时刷新子卡片列表失败");
                }

                // 编辑中间值/新增模式下保持表单打开与编辑目标不被清理
                // 子卡列表仍刷新（便于其他卡片显示最新关键词），但当值回落到已有记录时
                // 避免表单关闭
                if (editingCardSubId != null && wasFormVisible && !_isAddingNewRecord)
                {
                    _isFormVisible = true;
                    _editingCardSubId = editingCardSubId;
                }

                // The consumable summary is only flagged for rebuild here, and bumping
                // _renderVersion marks the list markup as changed.
                _consumableSummaryCacheDirty = true;
                _renderVersion++;
                StateHasChanged();
            });
        }

        /// <summary>
        /// 解析FormCard Parameter参数信息
        /// </summary>
        private void ParseTipParameter()
        {
            try
            {
                if (string.IsNullOrEmpty(Card.parameter))
                {
                    _logger.LogInformation($"卡片[{Card.id}]-[{Card.name}]参数为空，无法解析tip信息");
                    _tipData = string.Empty;
                    return;
                }

                _logger.LogWarning($"解析卡片[{Card.id}]-[{Card.name}]tip参数: {Card.parameter}");

                // 使用JSON序列化解析Parameter
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    AllowTrailingCommas = true,
                    ReadCommentHandling = JsonCommentHandling.Skip,
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                };

                var parameter = JsonSerializer.Deserialize<TipParameter>(Card.parameter, options);
                
                if (parameter != null)
                {
                    _logger.LogInformation("解析成功 - Tip: {Tip}", parameter.Tip);
                    _tipData = parameter.Tip ?? string.Empty;
                }
                else
                {
                    // 如果序列化失败，尝试手动提取
                    _tipData = ExtractTipFromJson(Card.parameter);
                    _logger.LogInformation("手动提取 Tip: {Tip}", _tipData);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "解析tip参数失败: {Parameter}", Card.parameter);
                _tipData = string.Empty;
            }
        }

        /// <summary>
        /// 手动从JSON字符串中提取tip值
        /// </summary>
        private string ExtractTipFromJson(string jsonString)
        {
            try
            {
                _logger.LogInformation("尝试手动提取 Tip，JSON: {Json}", jsonString);
                
                using var document = JsonDocument.Parse(jsonString);
                if (document.RootElement.TryGetProperty("tip", out var tipProperty))
                {
                    var tip = tipProperty.GetString();
                    _logger.LogInformation("成功提取 Tip: {Tip}", tip);
                    return tip ?? string.Empty;
                }
                
                _logger.LogWarning("JSON 中未找到 tip 属性");
                return string.Empty;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "手动提取 Tip 失败");
                return string.Empty;
            }
        }

        /// <summary>
        /// 检查文本是否包含图片
        /// </summary>
        private bool ContainsImage(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;

            // 检查是否包含 img 标签或 picture 标签
            return text.Contains("<img", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("<picture", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("<image", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("data:image", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the first property named keyQuestionId (any casing) from a JSON object parameter.
        /// A string value is used as is; other kinds use their raw JSON text. An unparsable or
        /// empty Guid gives null, and so does a parameter that is not an object.
        /// </summary>
        private Guid? GetConfiguredKeyQuestionId()
        {
            if (Card == null || string.IsNullOrWhiteSpace(Card.parameter))
            {
                return null;
            }

            try
            {
                using var document = JsonDocument.Parse(Card.parameter);
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return null;
                }

                foreach (var property in document.RootElement.EnumerateObject())
                {
                    if (!string.Equals(property.Name, "keyQuestionId", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var raw = property.Value.ValueKind switch
                    {
                        JsonValueKind.String => property.Value.GetString(),
                        _ => property.Value.ToString()
                    };

                    return Guid.TryParse(raw, out var id) && id != Guid.Empty ? id : null;
                }
            }
            catch
            {
                // When the parameter is not valid JSON, or has no keyQuestionId, the coronary
                // hotspot config's effective key question id is used instead.
                var helperConfig = CoronaryHotspotCardConfigHelper.Parse(Card.parameter, _logger);
                return helperConfig?.EffectiveKeyQuestionId;
            }

            var coronaryConfig = CoronaryHotspotCardConfigHelper.Parse(Card.parameter, _logger);
            return coronaryConfig?.EffectiveKeyQuestionId;
        }

        /// <summary>
        /// A context exists only when the parameter names a non-empty dedup question id that
        /// resolves to an editable select question. A new context is built on each call.
        /// </summary>
        private OptionDedupContext? GetOptionDedupContext()
        {
            if (Card == null)
            {
                return null;
            }

            var optionDedupQuestionId = DorrinorFormCardParameterHelper.Parse(Card.parameter).OptionDedupQuestionId;
            if (optionDedupQuestionId is { } id && id != Guid.Empty && GetOptionDedupQuestion(id) != null)
            {
                return new OptionDedupContext(FormSetService, Card.id, ParentSubCardId, optionDedupQuestionId.Value);
            }

            return null;
        }

        private Dorrinor.Models.form_question? GetOptionDedupQuestion(Guid questionId)
        {
            var editableQuestions = UseRelatedFormTree ? GetRelatedFormEditableQuestions() : GetCurrentCardEditableQuestions();
            return editableQuestions.FirstOrDefault(question => question.id == questionId && string.Equals(question.data_type, "选择", StringComparison.Ordinal));
        }

        /// <summary>
        /// Asks whether an option is already taken with no record excluded, so every existing
        /// record counts. Without a dedup context nothing is disabled.
        /// </summary>
        private bool IsKeyOptionDedupDisabled(Dorrinor.Models.form_question keyQuestion, string option)
            => GetOptionDedupContext()?.IsOptionDisabled(keyQuestion, null, option) ?? false;

        /// <summary>
        /// A string sequence gives its first non-blank entry, trimmed, so ["", " B "] gives "B".
        /// Any other value gives its trimmed text, and blank text gives null.
        /// </summary>
        private static string? GetSingleAnswerText(object? answer)
        {
            if (answer == null)
            {
                return null;
            }

            if (answer is IEnumerable<string> values && answer is not string)
            {
                return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
            }

            var value = answer.ToString()?.Trim();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        /// <summary>
        /// The configured question counts as the key only if it is among the editable questions and
        /// is a single-choice "选择" question; otherwise key mode is off.
        /// </summary>
        private Dorrinor.Models.form_question? GetKeyQuestion()
        {
            var keyQuestionId = GetConfiguredKeyQuestionId();
            if (keyQuestionId == null)
            {
                return null;
            }

            var editableQuestions = UseRelatedFormTree ? GetRelatedFormEditableQuestions() : GetCurrentCardEditableQuestions();
            var keyQuestion = editableQuestions.FirstOrDefault(q => q.id == keyQuestionId.Value);
            if (keyQuestion == null || !string.Equals(keyQuestion.data_type, "选择", StringComparison.Ordinal))
            {
                return null;
            }

            if (keyQuestion.select_is_multiple_choice)
            {
                return null;
            }

            return keyQuestion;
        }

        /// <summary>
        /// Options are sought in order: for the parent record, then with no record, then merged
        /// across all sub cards, then the question's sorted option subset. Results are trimmed,
        /// blanks dropped and duplicates removed in first-seen order, so [" A", "A", ""] gives
        /// ["A"].
        /// </summary>
        private List<string> GetVisibleKeyOptions(Dorrinor.Models.form_question keyQuestion)
        {
            var visibleOptions = FormSetService?.GetQuestionVisibleOptions(keyQuestion, ParentSubCardId);

            if (visibleOptions == null && ParentSubCardId != null)
            {
                visibleOptions = FormSetService?.GetQuestionVisibleOptions(keyQuestion, null);
            }

            if (visibleOptions == null)
            {
                var subCardOptions = _subCardIds
                    .Select(subCardId => FormSetService?.GetQuestionVisibleOptions(keyQuestion, subCardId))
                    .Where(options => options != null)
                    .SelectMany(options => options!)
                    .ToList();

                visibleOptions = subCardOptions.Count > 0
                    ? subCardOptions
                    : keyQuestion.select_sorted_option_subset?.ToList();
            }

            return (visibleOptions ?? new List<string>())
                .Where(option => !string.IsNullOrWhiteSpace(option))
                .Select(option => option.Trim())
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Sub cards are grouped by their key answer, and one row is emitted per option in
        /// keyOptions order. For options [A, B] with s1=A, s2=A, s3=C, this gives A:[s1, s2] and
        /// B:[]. s3 appears in no row, and sub cards with a blank answer are dropped.
        /// </summary>
        private List<KeyOptionRow> GetKeyOptionRows(Dorrinor.Models.form_question keyQuestion, List<string> keyOptions, List<Guid> subCardIds)
        {
            var recordsByOption = subCardIds
                .Select(subCardId => new
                {
                    SubCardId = subCardId,
                    Option = GetKeyAnswer(keyQuestion, subCardId)
                })
                .Where(row => !string.IsNullOrWhiteSpace(row.Option))
                .GroupBy(row => row.Option, StringComparer.Ordinal)
                .ToDictionary(
                    group => group.Key,
                    group => group.Select(row => row.SubCardId).ToList(),
                    StringComparer.Ordinal);

            return keyOptions
                .Select(option => new KeyOptionRow(
                    option,
                    recordsByOption.TryGetValue(option, out var records) ? records : new List<Guid>()))
                .ToList();
        }

        private string? GetKeyAnswer(Dorrinor.Models.form_question keyQuestion, Guid subCardId)
        {
            var keyValue = FormSetService?.GetQuestionValue(keyQuestion, subCardId);
            return GetSingleAnswerText(keyValue);
        }

        /// <summary>
        /// The card content summary is built with the key question hidden. Only when that is blank
        /// does the summary fall back to joining individual answers.
        /// </summary>
        private string GetKeyRecordSummary(Dorrinor.Models.form_question keyQuestion, Guid subCardId)
        {
            var hideQuestionIds = new HashSet<Guid> { keyQuestion.id };
            var summary = BuildCardContentSummary(Card, subCardId, hideQuestionIds);
            if (!string.IsNullOrWhiteSpace(summary))
            {
                return summary;
            }

            return BuildKeyRecordAnswerSummary(keyQuestion, subCardId);
        }

        private string BuildKeyRecordAnswerSummary(Dorrinor.Models.form_question keyQuestion, Guid subCardId)
        {
            // Duplicate question ids keep only their first occurrence, so one answer is never
            // listed twice. The key question is excluded.
            var editableQuestions = (UseRelatedFormTree ? GetRelatedFormEditableQuestions() : GetCurrentCardEditableQuestions())
                .Where(question => question.id != keyQuestion.id)
                .GroupBy(question => question.id)
                .Select(group => group.First())
                .ToList();

            var parts = new List<string>();
            foreach (var question in editableQuestions)
            {
                var summary = BuildQuestionAnswerSummary(question, subCardId);
                if (!string.IsNullOrWhiteSpace(summary))
                {
                    parts.Add(summary);
                }
            }

            return string.Join("，", parts);
        }

        private List<Guid> GetHiddenQuestionIdsForKeyMode()
        {
            var keyQuestion = GetKeyQuestion();
            return keyQuestion == null ? new List<Guid>() : new List<Guid> { keyQuestion.id };
        }

        /// <summary>
        /// Returns the visible key options that at least one loaded sub card already answers, in
        /// option order. Without a key question the list is empty.
        /// </summary>
        private List<string> BuildExistingKeyOptions(Dorrinor.Models.form_question? keyQuestion)
        {
            if (keyQuestion == null)
            {
                return new List<string>();
            }

            var keyOptions = GetVisibleKeyOptions(keyQuestion);
            return GetKeyOptionRows(keyQuestion, keyOptions, _subCardIds)
                .Where(row => row.Records.Count > 0)
                .Select(row => row.Option)
                .ToList();
        }

        /// <summary>
        /// In related-form mode the order comes from the related form tree. Otherwise the list
        /// follows the pre_uid/next_uid chain from the question with no predecessor, stopping at a
        /// missing next id. For example, q1(next q2) and q2(next none) give [q1, q2].
        /// </summary>
        private Task RefreshQuestionList()
        {
            if (UseRelatedFormTree)
            {
                _sortedQuestions = GetRelatedFormEditableQuestions();
                return Task.CompletedTask;
            }

            var questions = Card.form_question ?? new List<Dorrinor.Models.form_question>();
            var table = questions.ToDictionary(q => q.id);
            _sortedQuestions = new List<Dorrinor.Models.form_question>();

            var headQuestion = questions.FirstOrDefault(q => q.pre_uid == null);
            while (headQuestion != null)
            {
                _sortedQuestions.Add(headQuestion);
                headQuestion = headQuestion.next_uid != null && table.TryGetValue(headQuestion.next_uid.Value, out var nextQuestion)
                    ? nextQuestion
                    : null;
            }

            // If no chain could be followed because no question lacks a predecessor, the list
            // falls back to sort_index, then created_at.
            if (_sortedQuestions.Count == 0 && questions.Count > 0)
            {
                _sortedQuestions = questions.OrderBy(q => q.sort_index).ThenBy(q => q.created_at).ToList();
            }

            return Task.CompletedTask;
        }

        private async Task RefreshSubCardList(bool refreshConsumableSummary = false)
        {
            // The list is replaced first, because the hotspot state and pagination are then
            // recomputed from it. A null list from the service becomes empty.
            _subCardIds = FormSetService.GetSubCardIdList(Card.id, ParentSubCardId);
            if (_subCardIds == null)
            {
                _subCardIds = new List<Guid>();
            }

            RefreshCoronaryHotspotState();
            NormalizePagination();

            if (refreshConsumableSummary)
            {
                await RefreshConsumableSummaryCacheAsync();
            }

            _logger.LogInformation(
                "FormCardMulti: 刷新子卡片列表完成，CardID: {CardId}, ParentSubCardID: {ParentSubCardId}, SubCardIDs数量: {SubCardIds}",
                Card.id,
                ParentSubCardId,
                _subCardIds.Count);

            // The re-render is posted through InvokeAsync because the reload can run from the
            // value-change handler as well as from lifecycle methods.
            await InvokeAsync(StateHasChanged);
        }
    }
}
