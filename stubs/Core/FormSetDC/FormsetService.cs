// 替身(stand-in):代替厂商的表单集服务,只含本库调用的成员。
// Stand-in for the maker's form set service (IFormsetService): structure, answers, sub cards (records), events.
// 可见性规则与完整度见 FormsetService.Rules.cs。
using System.Diagnostics;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using Dorrinor.Models;
using Microsoft.EntityFrameworkCore;

namespace Dorrinor.Core.FormSetDC;

/// <summary>
/// 一个患者事件的填表服务(替身)。
/// <list type="bullet">
/// <item>结构:表单集的表单、卡片(parent_id / Inverseparent 组成的树)、题目,从 CubeDbContext 读入;
/// 所有查找都按 id 进行,调用方传入其它图(如 IStaticDataService.FormSetList)中的实体也可以。</item>
/// <item>答案:内存中按 (题目 id, 记录 id) 保存,并写入替身自有表 form_answer(value_json 为带类型标记的 JSON,
/// 见 <see cref="AnswerJson"/>);记录(子卡片)写入 form_sub_card。每次修改立即写库(写穿)。</item>
/// <item>不写库的情形:<see cref="FormsetServiceOptions.IsPreview"/> 为 true,或没有患者事件(PatientEventID 为空)。</item>
/// <item>记录作用域:题目的答案属于其最近的 multiple 祖先卡片(含自身所在卡片)的那条记录;调用方传入更深一层的记录 id 时
/// 沿 parent_sub_card_id 向上找到该卡片的记录;不在任何 multiple 卡片内的题目按调用方给的 id 原样存取(null 即全局答案)。</item>
/// </list>
/// </summary>
public partial class FormsetService : IFormsetService
{
    private readonly IDbContextFactory<CubeDbContext> _contextFactory;
    private readonly Func<Task<string?>>? _userNameProvider;
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    // 结构索引(按 id)
    private readonly Dictionary<Guid, form_question> _questions = new();
    private readonly Dictionary<Guid, form_card> _cards = new();
    private readonly Dictionary<Guid, Guid?> _enclosingMulti = new();          // 题目/卡片 → 最近的 multiple 祖先卡片
    private readonly Dictionary<Guid, List<(Guid Id, object Node)>> _sortedChildren = new();
    private List<form_question> _questionOrder = new();                        // 表单 sort_index → 卡片链表 → 深度优先

    // 数据
    private readonly Dictionary<(Guid QuestionId, Guid? SubCardId), object?> _answers = new();
    private readonly Dictionary<Guid, form_sub_card> _subCards = new();
    private readonly Dictionary<(Guid QuestionId, Guid? SubCardId), string> _consumables = new(); // 耗材题:有记录的作用域 → 记录签名
    private List<form_linker_rule> _rules = new();

    // 事件与变更跟踪
    private HashSet<Guid> _pendingChanged = new();
    private HashSet<Guid> _lastChanged = new();
    private readonly Dictionary<PerformanceOperationType, FormsetPerformanceMetrics> _lastMetrics = new();
    private Action<FormsetPerformanceMetrics>? _metricsHandlers;
    private Dictionary<string, string?>? _userDisplayNames;
    private string? _userName;
    private bool _userNameLoaded;

    /// <param name="contextFactory">数据库。</param>
    /// <param name="patientEventId">患者事件;Guid.Empty 表示没有事件(只在内存中填写)。</param>
    /// <param name="formSet">已加载的表单集图(可选);LoadStructureAsync 对同一 id 沿用它,保证宿主与服务用同一组实体。</param>
    /// <param name="userNameProvider">当前登录用户名(记录的创建人/修改人),可选。</param>
    public FormsetService(IDbContextFactory<CubeDbContext> contextFactory, Guid patientEventId,
        form_form_set? formSet = null, Func<Task<string?>>? userNameProvider = null)
    {
        _contextFactory = contextFactory;
        PatientEventID = patientEventId;
        FormSet = formSet ?? new form_form_set();
        _userNameProvider = userNameProvider;
    }

    public form_form_set FormSet { get; private set; }
    public patient_event? PatientEvent { get; private set; }
    public Guid PatientEventID { get; }
    public FormsetServiceOptions Options { get; } = new();

    private bool CanWrite => !Options.IsPreview && PatientEventID != Guid.Empty;

    public event Action? OnQuestionValueChangedInForm;
    public event Action? OnCompletionPercentageChanged;

    /// <summary>新订阅者会立即收到各类指标的最近一次值(DorrinorFormSetIndex 在加载之后才订阅)。</summary>
    public event Action<FormsetPerformanceMetrics>? PerformanceMetricsUpdated
    {
        add
        {
            _metricsHandlers += value;
            foreach (var metrics in _lastMetrics.Values.ToList())
                value?.Invoke(metrics);
        }
        remove => _metricsHandlers -= value;
    }

    // ==================== 加载 ====================

    /// <summary>读入一个表单集的完整结构(一个跟踪上下文内分别加载,EF 负责填好双向导航)。</summary>
    internal static async Task<form_form_set?> LoadFormSetAsync(CubeDbContext db, Guid formSetId)
    {
        var formSet = await db.form_form_set.FirstOrDefaultAsync(fs => fs.id == formSetId);
        if (formSet == null)
            return null;
        await db.form_form.Where(f => f.form_set_id == formSetId).LoadAsync();
        await db.form_card.Where(c => c.form_set_id == formSetId).LoadAsync();
        await db.form_question.Where(q => q.form_set_id == formSetId).LoadAsync();
        return formSet;
    }

    public async Task LoadStructureAsync(Guid formSetId)
    {
        var sw = Stopwatch.StartNew();
        await using var db = await _contextFactory.CreateDbContextAsync();
        if (FormSet.id != formSetId || FormSet.form_form.Count == 0)
            FormSet = await LoadFormSetAsync(db, formSetId) ?? throw new InvalidOperationException($"表单集不存在: {formSetId}");
        BuildIndex();

        _rules = await db.form_linker_rule.AsNoTracking().Where(r => r.form_set_id == formSetId).ToListAsync();
        _answers.Clear();
        _subCards.Clear();
        _consumables.Clear();
        if (PatientEventID != Guid.Empty)
        {
            PatientEvent = await db.patient_event.AsNoTracking().FirstOrDefaultAsync(e => e.id == PatientEventID);
            foreach (var row in await db.form_answer.AsNoTracking().Where(a => a.patient_event_id == PatientEventID).ToListAsync())
                _answers[(row.question_id, row.sub_card_id)] = AnswerJson.Read(row.value_json);
            foreach (var row in await db.form_sub_card.AsNoTracking().Where(s => s.patient_event_id == PatientEventID).ToListAsync())
                _subCards[row.id] = row;
            await ReadConsumablesAsync(db);
        }
        IndexRules();
        sw.Stop();
        Report(PerformanceOperationType.Initialization, sw, new()
        {
            ["FormSetName"] = FormSet.name,
            ["FormCount"] = FormSet.form_form.Count,
        });
    }

    private void BuildIndex()
    {
        _questions.Clear();
        _cards.Clear();
        _enclosingMulti.Clear();
        _sortedChildren.Clear();
        foreach (var card in FormSet.form_card.Concat(FormSet.form_form.SelectMany(f => f.form_card)))
            _cards.TryAdd(card.id, card);
        foreach (var question in FormSet.form_question.Concat(_cards.Values.SelectMany(c => c.form_question)))
            _questions.TryAdd(question.id, question);

        foreach (var card in _cards.Values)
            _enclosingMulti[card.id] = NearestMulti(card.parent_id);
        foreach (var question in _questions.Values)
            _enclosingMulti[question.id] = NearestMulti(question.card_id);

        // 题目的整体顺序:表单 sort_index → 根卡片链表 → 子项链表(深度优先)
        var order = new List<form_question>();
        void Walk(form_card card)
        {
            foreach (var (_, node) in GetSortedResultByCard(card))
            {
                if (node is form_question q) order.Add(q);
                else if (node is form_card c) Walk(c);
            }
        }
        foreach (var form in FormSet.form_form.OrderBy(f => f.sort_index))
        {
            var roots = _cards.Values.Where(c => c.form_id == form.id && c.parent_id == null)
                .Select(c => (c.id, c.pre_uid, c.next_uid, (object)c)).ToList();
            foreach (var (_, node) in SortChain(roots))
                Walk((form_card)node);
        }
        _questionOrder = order.Concat(_questions.Values.Except(order).OrderBy(q => q.sort_index)).ToList();
    }

    private Guid? NearestMulti(Guid? cardId)
    {
        for (var id = cardId; id is Guid c && _cards.TryGetValue(c, out var card); id = card.parent_id)
        {
            if (IsMultiple(card))
                return card.id;
        }
        return null;
    }

    private static bool IsMultiple(form_card card) => string.Equals(card.type, "multiple", StringComparison.OrdinalIgnoreCase);

    private async Task ReadConsumablesAsync(CubeDbContext db)
    {
        var rows = await db.consumable_usage.AsNoTracking().Where(u => u.patient_event_id == PatientEventID).ToListAsync();
        _consumables.Clear();
        foreach (var group in rows.GroupBy(u => (u.question_id, u.sub_card_id)))
            _consumables[group.Key] = string.Join("\n", group.OrderBy(u => u.sort_order)
                .Select(u => $"{u.id}|{u.consumable_config_id}|{u.selected_values_json}"));
    }

    // ==================== 结构 ====================

    /// <summary>
    /// 卡片的直接子项(子卡片与题目)按 pre_uid/next_uid 链表排序。子卡片与题目是同一条链上的兄弟
    /// (DorrinorFormCard 把它们混在一个列表里渲染)。链头是 pre_uid 为空或指向同级之外的节点;
    /// 若数据里题目与卡片各成一条链(多个链头),先题目链后卡片链;链外的节点按 sort_index 追加在最后。
    /// 返回全部子项(不按可见性过滤:各组件自己调用 TryGet*Status 决定是否显示)。
    /// </summary>
    public IEnumerable<(Guid Id, object Node)> GetSortedResultByCard(form_card card)
    {
        if (_sortedChildren.TryGetValue(card.id, out var cached))
            return cached;
        var own = _cards.GetValueOrDefault(card.id, card);
        var items = own.form_question.OrderBy(q => q.sort_index).Select(q => (q.id, q.pre_uid, q.next_uid, (object)q))
            .Concat(own.Inverseparent.Select(c => (c.id, c.pre_uid, c.next_uid, (object)c)))
            .ToList();
        return _sortedChildren[card.id] = SortChain(items);
    }

    private static List<(Guid Id, object Node)> SortChain(List<(Guid Id, Guid? Pre, Guid? Next, object Node)> items)
    {
        var byId = items.GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First());
        var result = new List<(Guid Id, object Node)>();
        var seen = new HashSet<Guid>();
        var heads = items.Where(i => i.Pre is not Guid pre || !byId.ContainsKey(pre)).OrderBy(i => i.Node is form_card ? 1 : 0);
        foreach (var head in heads)
        {
            var current = head;
            while (seen.Add(current.Id))
            {
                result.Add((current.Id, current.Node));
                if (current.Next is not Guid next || !byId.TryGetValue(next, out current))
                    break;
            }
        }
        result.AddRange(items.Where(i => seen.Add(i.Id)).Select(i => (i.Id, i.Node)));
        return result;
    }

    /// <summary>
    /// 与本题同步取值的题目:通过 related_card_id 互相关联的卡片(布局复刻卡 / 关联卡)里同名(display_name)的题目。
    /// 没有关联卡片时为空。SetQuestionValue 在 syncRelatedQuestions 为 true 时把值同步给它们。
    /// </summary>
    public IEnumerable<form_question> GetRelatedQuestions(form_question question)
    {
        if (!_questions.TryGetValue(question.id, out var own) || !_cards.TryGetValue(own.card_id, out var card))
            return Enumerable.Empty<form_question>();
        return _cards.Values
            .Where(c => c.id != card.id && (c.related_card_id == card.id || card.related_card_id == c.id))
            .SelectMany(c => c.form_question)
            .Where(q => q.id != own.id && q.display_name == own.display_name)
            .ToList();
    }

    /// <summary>题目自身列(按属性名,不区分大小写)的值,如 "image_hotspot_url"、"image_hotspots";没有或为空时 null。</summary>
    public string? GetQuestionConfigValue(form_question question, string key, Guid? subCardId = null)
    {
        var own = _questions.GetValueOrDefault(question.id, question);
        var property = typeof(form_question).GetProperty(key,
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
        if (property == null || !(property.PropertyType.IsValueType || property.PropertyType == typeof(string)))
            return null;
        var text = Convert.ToString(property.GetValue(own), CultureInfo.InvariantCulture);
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    // ==================== 答案 ====================

    /// <summary>答案所属的记录:从 subCardId 沿上级记录找到 multiId 卡片(或以它为 related_card_id 的权威卡片)的记录。</summary>
    private Guid? ResolveScope(Guid? multiId, Guid? subCardId)
    {
        if (multiId is not Guid multi || subCardId is null)
            return subCardId;
        var linkedTo = _cards.TryGetValue(multi, out var card) ? card.related_card_id : null;
        for (var id = subCardId; id is Guid s && _subCards.TryGetValue(s, out var record); id = record.parent_sub_card_id)
        {
            if (record.card_id == multi || record.card_id == linkedTo)
                return s;
        }
        return subCardId;
    }

    private Guid? QuestionScope(Guid questionId, Guid? subCardId) =>
        ResolveScope(_enclosingMulti.GetValueOrDefault(questionId), subCardId);

    public object? GetQuestionValue(form_question question, Guid? subCardId = null) =>
        Copy(_answers.GetValueOrDefault((question.id, QuestionScope(question.id, subCardId))));

    private static object? Copy(object? value) => value is List<string> list ? new List<string>(list) : value;

    /// <summary>
    /// 写入答案并立即存库。值先按 <see cref="AnswerJson.Normalize"/> 统一类型;null 删除答案。
    /// triggerRules 且非 skipLinkageRefresh 时清除因此变为隐藏的答案;syncRelatedQuestions 时同步给 GetRelatedQuestions;
    /// 除非 skipValueChangedNotification,随后发出变更通知;最后发出完整度变化。isSubCard / saveImmediately 无需处理(总是立即保存)。
    /// 题目在 multiple 卡片内却找不到对应记录时抛 InvalidOperationException(调用方显示"数据记录未找到")。
    /// </summary>
    public async Task SetQuestionValue(form_question question, object? value, Guid? subCardId = null, bool triggerRules = true,
        bool syncRelatedQuestions = true, bool isSubCard = false, bool saveImmediately = false, bool skipLinkageRefresh = false,
        bool skipValueChangedNotification = false)
    {
        var own = _questions.GetValueOrDefault(question.id)
                  ?? throw new InvalidOperationException($"题目不在表单集中: {question.display_name} ({question.id})");
        var scope = QuestionScope(own.id, subCardId);
        if (scope is Guid record ? !_subCards.ContainsKey(record) : _enclosingMulti.GetValueOrDefault(own.id) != null)
            throw new InvalidOperationException($"数据记录未找到: {own.display_name} ({subCardId})");

        var before = triggerRules && !skipLinkageRefresh ? VisibleAnsweredScopes() : null;
        var normalized = AnswerJson.Normalize(own.data_type, value);
        var changed = new List<(Guid QuestionId, Guid? SubCardId)>();
        Put(own.id, scope, normalized, changed);
        if (syncRelatedQuestions)
        {
            foreach (var related in GetRelatedQuestions(own))
            {
                var relatedScope = QuestionScope(related.id, subCardId);
                if (relatedScope is not Guid r || _subCards.ContainsKey(r))
                    Put(related.id, relatedScope, normalized, changed);
            }
        }
        InvalidateVisibility();

        var clearedConsumables = new List<(Guid QuestionId, Guid? SubCardId)>();
        if (before != null)
        {
            // 联动:因本次修改而变为隐藏的题目,其答案被清除(Base.ConfirmAnswerClearAsync 事先已请用户确认)
            var sw = Stopwatch.StartNew();
            foreach (var key in before.Where(k => !IsQuestionVisible(k.QuestionId, k.SubCardId)))
            {
                if (_consumables.Remove(key))
                {
                    clearedConsumables.Add(key);
                    _pendingChanged.Add(key.QuestionId);
                }
                else
                {
                    Put(key.QuestionId, key.SubCardId, null, changed);
                }
            }
            InvalidateVisibility();
            sw.Stop();
            Report(PerformanceOperationType.RuleExecution, sw, new() { ["RuleCount"] = _rules.Count });
        }

        await SaveAnswersAsync(changed, clearedConsumables);
        if (!skipValueChangedNotification)
            NotifyQuestionValueChanged();
        RaiseCompletionChanged();
    }

    private void Put(Guid questionId, Guid? scope, object? value, List<(Guid, Guid?)> changed)
    {
        var key = (questionId, scope);
        var exists = _answers.TryGetValue(key, out var old);
        if (exists && AnswerJson.AreEqual(old, value) || !exists && value == null)
            return;
        if (value == null) _answers.Remove(key);
        else _answers[key] = value;
        changed.Add(key);
        _pendingChanged.Add(questionId);
    }

    private async Task SaveAnswersAsync(List<(Guid QuestionId, Guid? SubCardId)> changed, List<(Guid QuestionId, Guid? SubCardId)> clearedConsumables)
    {
        if (changed.Count == 0 && clearedConsumables.Count == 0)
            return;
        var user = await GetUserNameAsync();
        var now = DateTime.Now;
        foreach (var record in changed.Select(k => k.SubCardId).OfType<Guid>().Distinct())
        {
            if (_subCards.TryGetValue(record, out var row))
                (row.updated_at, row.updated_by) = (now, user);
        }

        await WriteAsync(async db =>
        {
            foreach (var (questionId, subCardId) in changed)
            {
                var row = await db.form_answer.FirstOrDefaultAsync(a =>
                    a.patient_event_id == PatientEventID && a.question_id == questionId && a.sub_card_id == subCardId);
                var json = AnswerJson.Write(_answers.GetValueOrDefault((questionId, subCardId)));
                if (json == null)
                {
                    if (row != null) db.form_answer.Remove(row);
                    continue;
                }
                if (row == null)
                {
                    db.form_answer.Add(new form_answer
                    {
                        id = Guid.NewGuid(),
                        patient_event_id = PatientEventID,
                        question_id = questionId,
                        sub_card_id = subCardId,
                        value_json = json,
                    });
                }
                else
                {
                    row.value_json = json;
                }
            }
            foreach (var (questionId, subCardId) in clearedConsumables)
            {
                db.consumable_usage.RemoveRange(await db.consumable_usage.Where(u =>
                    u.patient_event_id == PatientEventID && u.question_id == questionId && u.sub_card_id == subCardId).ToListAsync());
            }
            var records = changed.Select(k => k.SubCardId).OfType<Guid>().Distinct().ToList();
            foreach (var row in await db.form_sub_card.Where(s => records.Contains(s.id)).ToListAsync())
                (row.updated_at, row.updated_by) = (now, user);
        });
    }

    public void NotifyQuestionValueChanged()
    {
        _lastChanged = _pendingChanged;
        _pendingChanged = new HashSet<Guid>();
        OnQuestionValueChangedInForm?.Invoke();
    }

    /// <summary>本次(最近一次)变更通知所涵盖的修改中是否含该题(SetQuestionValue 或 RefreshLinkerRulesAsync 发现的耗材变化)。</summary>
    public bool WasQuestionChanged(Guid questionId) => _lastChanged.Contains(questionId);

    /// <summary>
    /// 重新读取本表单集的联动规则,并重新读取耗材记录(耗材题由 IConsumableDataService 直接存库,调用方存完后调用本方法);
    /// 记录有变化的耗材题计入下一次变更通知(WasQuestionChanged)。
    /// </summary>
    public async Task RefreshLinkerRulesAsync()
    {
        var sw = Stopwatch.StartNew();
        await using var db = await _contextFactory.CreateDbContextAsync();
        _rules = await db.form_linker_rule.AsNoTracking().Where(r => r.form_set_id == FormSet.id).ToListAsync();
        IndexRules();
        var consumablesChanged = false;
        if (PatientEventID != Guid.Empty)
        {
            var old = new Dictionary<(Guid, Guid?), string>(_consumables);
            await ReadConsumablesAsync(db);
            foreach (var key in old.Keys.Union(_consumables.Keys))
            {
                if (old.GetValueOrDefault(key) != _consumables.GetValueOrDefault(key))
                {
                    _pendingChanged.Add(key.Item1);
                    consumablesChanged = true;
                }
            }
        }
        InvalidateVisibility();
        sw.Stop();
        Report(PerformanceOperationType.RuleExecution, sw, new() { ["RuleCount"] = _rules.Count });
        if (consumablesChanged)
            RaiseCompletionChanged();
    }

    // ==================== 记录(子卡片) ====================

    /// <summary>
    /// 卡片在 parentSubCardId 之下的记录,按 sort_index(再按创建时间)排序。
    /// 关联卡片(multiple 且 related_card_id 有值)显示权威卡片的记录。
    /// </summary>
    public List<Guid> GetSubCardIdList(Guid cardId, Guid? parentSubCardId = null)
    {
        var source = _cards.TryGetValue(cardId, out var card) && IsMultiple(card) && card.related_card_id is Guid linked && linked != Guid.Empty
            ? linked
            : cardId;
        return _subCards.Values
            .Where(s => s.card_id == source && s.parent_sub_card_id == parentSubCardId)
            .OrderBy(s => s.sort_index).ThenBy(s => s.created_at)
            .Select(s => s.id)
            .ToList();
    }

    public async Task<Guid> AddSubCard(Guid cardId, Guid? parentSubCardId = null)
    {
        if (!_cards.ContainsKey(cardId))
            throw new InvalidOperationException($"卡片不在表单集中: {cardId}");
        var sw = Stopwatch.StartNew();
        var siblings = _subCards.Values.Where(s => s.card_id == cardId && s.parent_sub_card_id == parentSubCardId).ToList();
        var row = new form_sub_card
        {
            id = Guid.NewGuid(),
            patient_event_id = PatientEventID,
            card_id = cardId,
            parent_sub_card_id = parentSubCardId,
            sort_index = siblings.Count == 0 ? 1 : siblings.Max(s => s.sort_index) + 1,
            created_at = DateTime.Now,
            created_by = await GetUserNameAsync(),
        };
        _subCards[row.id] = row;
        await WriteAsync(db =>
        {
            db.form_sub_card.Add(row);
            return Task.CompletedTask;
        });
        InvalidateVisibility();
        sw.Stop();
        Report(PerformanceOperationType.DataCreation, sw, new()
        {
            ["NewEntityCount"] = 1,
            ["RecordCount"] = siblings.Count + 1,
        });
        RaiseCompletionChanged();
        return row.id;
    }

    /// <summary>删除一条记录时一并删除的 (卡片, 记录):该记录及其下嵌套的全部记录(SubCardDeleteTargetHelper 经反射调用)。</summary>
    public IEnumerable<(Guid CardId, Guid SubCardId)> GetSubCardDeleteTargets(Guid cardId, Guid subCardId)
    {
        if (!_subCards.ContainsKey(subCardId))
            return new[] { (cardId, subCardId) };
        var result = new List<(Guid CardId, Guid SubCardId)>();
        var queue = new Queue<Guid>(new[] { subCardId });
        while (queue.TryDequeue(out var id))
        {
            result.Add((_subCards[id].card_id, id));
            foreach (var child in _subCards.Values.Where(s => s.parent_sub_card_id == id))
                queue.Enqueue(child.id);
        }
        return result;
    }

    /// <summary>删除记录及其嵌套记录,连同这些记录下的答案与耗材记录。</summary>
    public async Task DeleteSubCard(Guid cardId, Guid subCardId)
    {
        if (!_subCards.ContainsKey(subCardId))
            return;
        var recordIds = GetSubCardDeleteTargets(cardId, subCardId).Select(t => t.SubCardId).ToList();
        var ids = recordIds.Select(id => (Guid?)id).ToList();
        foreach (var key in _answers.Keys.Where(k => ids.Contains(k.SubCardId)).ToList())
        {
            _answers.Remove(key);
            _pendingChanged.Add(key.QuestionId);
        }
        foreach (var key in _consumables.Keys.Where(k => ids.Contains(k.SubCardId)).ToList())
        {
            _consumables.Remove(key);
            _pendingChanged.Add(key.QuestionId);
        }
        foreach (var id in recordIds)
            _subCards.Remove(id);

        await WriteAsync(async db =>
        {
            db.form_answer.RemoveRange(await db.form_answer.Where(a => a.patient_event_id == PatientEventID && ids.Contains(a.sub_card_id)).ToListAsync());
            db.consumable_usage.RemoveRange(await db.consumable_usage.Where(u => u.patient_event_id == PatientEventID && ids.Contains(u.sub_card_id)).ToListAsync());
            db.form_sub_card.RemoveRange(await db.form_sub_card.Where(s => recordIds.Contains(s.id)).ToListAsync());
        });
        InvalidateVisibility();
        RaiseCompletionChanged();
    }

    public async Task<bool> SetSubCardRecordTimeAsync(Guid cardId, Guid subCardId, DateTime? value)
    {
        if (!_subCards.TryGetValue(subCardId, out var row))
            return false;
        row.record_time = value;
        await WriteAsync(async db =>
        {
            var stored = await db.form_sub_card.FirstOrDefaultAsync(s => s.id == subCardId);
            if (stored != null)
                stored.record_time = value;
        });
        return true;
    }

    /// <summary>记录的时间与人:CreatedAt = record_time ?? created_at;人名取 sys_user.display_name(按账号),找不到时用账号本身。</summary>
    public async Task<Dictionary<Guid, SubCardAuditInfo>> GetSubCardAuditInfoMapAsync(Guid cardId, IEnumerable<Guid> subCardIds)
    {
        var rows = subCardIds.Distinct().Select(id => _subCards.GetValueOrDefault(id)).OfType<form_sub_card>().ToList();
        var accounts = rows.SelectMany(r => new[] { r.created_by, r.updated_by }).OfType<string>().Distinct().ToList();
        _userDisplayNames ??= new Dictionary<string, string?>();
        var missing = accounts.Where(a => !_userDisplayNames.ContainsKey(a)).ToList();
        if (missing.Count > 0)
        {
            await using var db = await _contextFactory.CreateDbContextAsync();
            var users = await db.sys_user.AsNoTracking().Where(u => missing.Contains(u.account)).ToListAsync();
            foreach (var account in missing)
                _userDisplayNames[account] = users.FirstOrDefault(u => u.account == account)?.display_name;
        }
        string? Name(string? account) => account == null ? null : _userDisplayNames.GetValueOrDefault(account) ?? account;
        return rows.ToDictionary(r => r.id, r => new SubCardAuditInfo
        {
            CreatedAt = r.record_time ?? r.created_at,
            CreatedByName = Name(r.created_by),
            UpdatedAt = r.updated_at,
            UpdatedByName = Name(r.updated_by),
        });
    }

    // ==================== 公共小工具 ====================

    private async Task WriteAsync(Func<CubeDbContext, Task> work)
    {
        if (!CanWrite)
            return;
        await _writeLock.WaitAsync();
        try
        {
            await using var db = await _contextFactory.CreateDbContextAsync();
            await work(db);
            await db.SaveChangesAsync();
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private async Task<string?> GetUserNameAsync()
    {
        if (!_userNameLoaded && _userNameProvider != null)
        {
            _userName = await _userNameProvider();
            _userNameLoaded = true;
        }
        return _userName;
    }

    private void Report(PerformanceOperationType type, Stopwatch sw, Dictionary<string, object> metadata)
    {
        var metrics = new FormsetPerformanceMetrics
        {
            OperationType = type,
            ElapsedMilliseconds = sw.Elapsed.TotalMilliseconds,
            Metadata = metadata,
        };
        _lastMetrics[type] = metrics;
        _metricsHandlers?.Invoke(metrics);
    }
}

/// <summary>
/// 答案的存储格式(form_answer.value_json):<c>{"type":"string|decimal|datetime|list|bool","value":…}</c>。
/// decimal 存为不变区域性的字符串(保留精度),datetime 存为往返格式 "o",list 为字符串数组。
/// 读回时还原为组件期望的同一 CLR 类型:文本 string,数值 decimal,日期 DateTime,选择/文件 List&lt;string&gt;。
/// </summary>
internal static class AnswerJson
{
    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.Create(UnicodeRanges.All) };

    /// <summary>
    /// 统一写入值的类型:字符串序列 → List&lt;string&gt;(复制一份,避免与组件的列表共用),整数/浮点 → decimal,
    /// DateTimeOffset/DateOnly → DateTime;再按题型把字符串转成该题型的类型(日期、数值可解析时;选择/文件按逗号拆分)。
    /// </summary>
    public static object? Normalize(string? dataType, object? value)
    {
        value = value switch
        {
            null => null,
            string s => s,
            IEnumerable<string> e => e.ToList(),
            int or long or short or byte or double or float => Convert.ToDecimal(value, CultureInfo.InvariantCulture),
            DateTimeOffset dto => dto.DateTime,
            DateOnly d => d.ToDateTime(TimeOnly.MinValue),
            decimal or DateTime or bool => value,
            _ => Convert.ToString(value, CultureInfo.InvariantCulture),
        };
        if (value is not string text)
            return value;
        return dataType switch
        {
            "日期" when DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) => date,
            "数值" when decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var number) => number,
            "选择" or "文件" => text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
            _ => text,
        };
    }

    public static string? Write(object? value)
    {
        (string Type, object? Value) tagged = value switch
        {
            null => ("", null),
            string s => ("string", s),
            decimal d => ("decimal", d.ToString(CultureInfo.InvariantCulture)),
            DateTime dt => ("datetime", dt.ToString("o", CultureInfo.InvariantCulture)),
            List<string> list => ("list", list),
            bool b => ("bool", b),
            _ => ("string", Convert.ToString(value, CultureInfo.InvariantCulture)),
        };
        return value == null ? null : JsonSerializer.Serialize(new { type = tagged.Type, value = tagged.Value }, JsonOptions);
    }

    public static object? Read(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var v = doc.RootElement.GetProperty("value");
            return doc.RootElement.GetProperty("type").GetString() switch
            {
                "decimal" => decimal.Parse(v.GetString()!, CultureInfo.InvariantCulture),
                "datetime" => DateTime.Parse(v.GetString()!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                "list" => v.EnumerateArray().Select(e => e.GetString() ?? string.Empty).ToList(),
                "bool" => v.GetBoolean(),
                _ => v.ValueKind == JsonValueKind.Null ? null : v.GetString(),
            };
        }
        catch (Exception ex) when (ex is JsonException or FormatException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    public static bool AreEqual(object? a, object? b) =>
        a is List<string> la && b is List<string> lb ? la.SequenceEqual(lb) : Equals(a, b);

    /// <summary>有答案:非 null、非空白字符串、至少一个非空白元素的列表。</summary>
    public static bool HasValue(object? value) => value switch
    {
        null => false,
        string s => !string.IsNullOrWhiteSpace(s),
        List<string> list => list.Any(v => !string.IsNullOrWhiteSpace(v)),
        _ => true,
    };

    /// <summary>用于与联动规则参数比较的文本形式。</summary>
    public static IEnumerable<string> AsTexts(object? value) => value switch
    {
        null => Enumerable.Empty<string>(),
        List<string> list => list,
        string s => new[] { s },
        _ => new[] { Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty },
    };
}
