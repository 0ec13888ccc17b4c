// 替身(stand-in):代替厂商的表单集服务,只含本库调用的成员。——联动规则(可见性、可选项)与完整度。
// Stand-in for the maker's form set service: linker rules (visibility, visible options) and completion.
//
// 联动规则(form_linker_rule)的语义,本替身自定:
// - 发布者 publish_obj_id:一个或多个"form_question"(publish_obj_calss 须为 form_question,其它发布者忽略)。
// - 订阅者 subscribe_obj_id:题目或卡片;parameters 按逗号拆分后与订阅者一一对应(第 i 个参数属于第 i 个订阅者,
//   与 Cmp_Debug_QuestionRules 的显示一致;缺失的参数永不匹配)。
// - action_function:
//     "show"(或"显示"):参数为触发选项,多个用 | 分隔;任一发布者的答案含任一触发选项时显示订阅者,否则隐藏。
//     "hide"(或"隐藏"):参数同上;匹配时隐藏订阅者。
//     "options"(或"选项"):参数为"触发选项:可选项1|可选项2";匹配时订阅的选择题只显示这些选项(多条匹配取并集)。
// - 同一对象有多条规则:存在 show 规则时至少一条匹配才显示;任一 hide 规则匹配即隐藏;没有规则的对象总是显示。
// - 发布者本身不可见时视为未作答(因此隐藏可以逐级传递);规则成环时按可见处理。
// - 作用域:发布者在 multiple 卡片内时,取订阅者所在记录链上该卡片的那条记录的答案;找不到对应记录时,任一记录的答案匹配即可。
// - 有效可见性:题目 = 自身规则 且 所在卡片及其全部祖先卡片可见;卡片同理(TryGetCardSelfStatus 只看卡片自身规则)。
// - 因修改答案而变为隐藏的题目,其答案被清除(含耗材记录);GetAnswerClearChangeDisplayNames 事先给出将被清除者的名称。
using System.Diagnostics;
using Dorrinor.Models;

namespace Dorrinor.Core.FormSetDC;

public partial class FormsetService
{
    private readonly Dictionary<Guid, List<(string Action, form_linker_rule Rule, string Parameter)>> _ruleTargets = new();
    private readonly Dictionary<(Guid, Guid?), bool> _selfVisible = new();
    private readonly HashSet<(Guid, Guid?)> _evaluating = new();

    private void IndexRules()
    {
        _ruleTargets.Clear();
        foreach (var rule in _rules)
        {
            var action = rule.action_function?.Trim().ToLowerInvariant() switch
            {
                "show" or "显示" => "show",
                "hide" or "隐藏" => "hide",
                "options" or "选项" => "options",
                _ => null,
            };
            if (action == null || rule.publish_obj_calss != "form_question" || rule.publish_obj_id is not { Count: > 0 } || rule.subscribe_obj_id == null)
                continue;
            var parameters = rule.parameters?.Split(',') ?? Array.Empty<string>();
            for (var i = 0; i < rule.subscribe_obj_id.Count; i++)
            {
                if (!_ruleTargets.TryGetValue(rule.subscribe_obj_id[i], out var list))
                    _ruleTargets[rule.subscribe_obj_id[i]] = list = new();
                list.Add((action, rule, i < parameters.Length ? parameters[i].Trim() : string.Empty));
            }
        }
        InvalidateVisibility();
    }

    private void InvalidateVisibility() => _selfVisible.Clear();

    // ==================== 可见性 ====================

    public bool TryGetQuestionStatus(form_question question, Guid? subCardId = null) => IsQuestionVisible(question.id, subCardId);

    public bool TryGetCardStatus(Guid cardId, Guid? subCardId = null) => IsCardVisible(cardId, subCardId);

    public bool TryGetCardSelfStatus(Guid cardId, Guid? subCardId = null) =>
        !_cards.ContainsKey(cardId) || SelfVisible(cardId, CardScope(cardId, subCardId));

    private Guid? CardScope(Guid cardId, Guid? subCardId) => ResolveScope(_enclosingMulti.GetValueOrDefault(cardId), subCardId);

    private bool IsQuestionVisible(Guid questionId, Guid? subCardId)
    {
        if (!_questions.TryGetValue(questionId, out var question))
            return true;
        var scope = QuestionScope(questionId, subCardId);
        return SelfVisible(questionId, scope) && IsCardVisible(question.card_id, scope);
    }

    private bool IsCardVisible(Guid cardId, Guid? subCardId)
    {
        for (var id = (Guid?)cardId; id is Guid c && _cards.TryGetValue(c, out var card); id = card.parent_id)
        {
            if (!SelfVisible(c, CardScope(c, subCardId)))
                return false;
        }
        return true;
    }

    private bool SelfVisible(Guid objectId, Guid? scope)
    {
        if (!_ruleTargets.TryGetValue(objectId, out var rules))
            return true;
        var key = (objectId, scope);
        if (_selfVisible.TryGetValue(key, out var cached))
            return cached;
        if (!_evaluating.Add(key))
            return true; // 规则成环:按可见处理
        try
        {
            bool hasShow = false, shown = false, hidden = false;
            foreach (var (action, rule, parameter) in rules)
            {
                if (action == "show")
                {
                    hasShow = true;
                    shown = shown || Matches(rule, parameter, scope);
                }
                else if (action == "hide")
                {
                    hidden = hidden || Matches(rule, parameter, scope);
                }
            }
            return _selfVisible[key] = !hidden && (!hasShow || shown);
        }
        finally
        {
            _evaluating.Remove(key);
        }
    }

    /// <summary>任一发布者(可见时)的答案含 triggers(以 | 分隔)中任一选项。</summary>
    private bool Matches(form_linker_rule rule, string triggers, Guid? scope)
    {
        var options = triggers.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return options.Length > 0 && rule.publish_obj_id!.Any(p => PublisherTexts(p, scope).Any(options.Contains));
    }

    private IEnumerable<string> PublisherTexts(Guid publisherId, Guid? scope)
    {
        if (_enclosingMulti.GetValueOrDefault(publisherId) is not Guid multi)
        {
            // 全局题目;关联表单树中按记录存的答案优先
            var at = scope != null && _answers.ContainsKey((publisherId, scope)) ? scope : null;
            return IsQuestionVisible(publisherId, at) ? AnswerJson.AsTexts(_answers.GetValueOrDefault((publisherId, at))) : Enumerable.Empty<string>();
        }
        var record = ResolveScope(multi, scope);
        var records = record is Guid r && _subCards.TryGetValue(r, out var row) && row.card_id == multi
            ? new List<Guid> { r }
            : _subCards.Values.Where(s => s.card_id == multi).Select(s => s.id).ToList();
        return records.Where(id => IsQuestionVisible(publisherId, id))
            .SelectMany(id => AnswerJson.AsTexts(_answers.GetValueOrDefault((publisherId, (Guid?)id))))
            .ToList();
    }

    /// <summary>"options" 规则允许的选项;没有匹配的 options 规则时为 null(= 全部选项)。</summary>
    public List<string>? GetQuestionVisibleOptions(form_question question, Guid? subCardId = null)
    {
        if (!_ruleTargets.TryGetValue(question.id, out var rules))
            return null;
        var scope = QuestionScope(question.id, subCardId);
        List<string>? allowed = null;
        foreach (var (action, rule, parameter) in rules.Where(r => r.Action == "options"))
        {
            var separator = parameter.IndexOf(':');
            if (separator <= 0 || !Matches(rule, parameter[..separator], scope))
                continue;
            allowed ??= new List<string>();
            allowed.AddRange(parameter[(separator + 1)..].Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(o => !allowed.Contains(o)));
        }
        var own = _questions.GetValueOrDefault(question.id, question).select_sorted_option_subset;
        return allowed == null || own is not { Count: > 0 } ? allowed : own.Where(allowed.Contains).ToList();
    }

    /// <summary>当前可见且有答案的 (题目, 记录),含耗材题。</summary>
    private List<(Guid QuestionId, Guid? SubCardId)> VisibleAnsweredScopes() =>
        _answers.Where(kv => AnswerJson.HasValue(kv.Value)).Select(kv => kv.Key)
            .Concat(_consumables.Keys)
            .Where(k => IsQuestionVisible(k.QuestionId, k.SubCardId))
            .ToList();

    /// <summary>
    /// 把 value 设给该题后会变为隐藏、且现有答案的题目或卡片的名称:若题目所在的某个祖先卡片因此隐藏,
    /// 给出最外层那张卡片的名称,否则给出题目名称。只做模拟,不改变任何答案。
    /// </summary>
    public IEnumerable<string> GetAnswerClearChangeDisplayNames(form_question question, object? value, Guid? subCardId = null)
    {
        if (!_questions.TryGetValue(question.id, out var own))
            return Enumerable.Empty<string>();
        var key = (own.id, QuestionScope(own.id, subCardId));
        var before = VisibleAnsweredScopes();
        var had = _answers.TryGetValue(key, out var old);
        _answers[key] = AnswerJson.Normalize(own.data_type, value);
        InvalidateVisibility();
        try
        {
            return before.Where(k => k != key && !IsQuestionVisible(k.QuestionId, k.SubCardId))
                .Select(k => HiddenName(k.QuestionId, k.SubCardId))
                .Distinct()
                .ToList();
        }
        finally
        {
            if (had) _answers[key] = old;
            else _answers.Remove(key);
            InvalidateVisibility();
        }
    }

    private string HiddenName(Guid questionId, Guid? subCardId)
    {
        var question = _questions[questionId];
        var chain = new List<form_card>();
        for (var id = (Guid?)question.card_id; id is Guid c && _cards.TryGetValue(c, out var card); id = card.parent_id)
            chain.Insert(0, card);
        var hiddenCard = chain.FirstOrDefault(c => !SelfVisible(c.id, CardScope(c.id, subCardId)));
        return hiddenCard?.name ?? question.display_name;
    }

    // ==================== 完整度 ====================

    /// <summary>
    /// 需要作答的位置:multiple 卡片内的题目在该卡片的每条记录各算一处(没有记录则不算),其余题目算一处;
    /// 隐藏表单(is_hidden)与关联卡片(镜像别的卡片的记录)里的题目不计。顺序:表单 → 卡片链表 → 记录 sort_index。
    /// </summary>
    private IEnumerable<(form_question Question, Guid? SubCardId)> Slots(Func<form_question, bool> filter)
    {
        var hiddenForms = FormSet.form_form.Where(f => f.is_hidden).Select(f => f.id).ToHashSet();
        foreach (var question in _questionOrder.Where(q => !hiddenForms.Contains(q.form_id) && filter(q)))
        {
            if (_enclosingMulti.GetValueOrDefault(question.id) is not Guid multi)
            {
                yield return (question, null);
                continue;
            }
            if (_cards[multi].related_card_id is Guid linked && linked != Guid.Empty)
                continue;
            foreach (var record in _subCards.Values.Where(s => s.card_id == multi).OrderBy(s => s.sort_index).ThenBy(s => s.created_at))
                yield return (question, record.id);
        }
    }

    private bool IsAnswered(form_question question, Guid? subCardId) =>
        question.data_type == "耗材"
            ? _consumables.ContainsKey((question.id, subCardId))
            : AnswerJson.HasValue(_answers.GetValueOrDefault((question.id, subCardId)));

    /// <summary>已答的可见位置 / 可见位置 × 100,两位小数;没有可见位置时为 0。</summary>
    private decimal Percent(Func<form_question, bool> filter)
    {
        int visible = 0, answered = 0;
        foreach (var (question, subCardId) in Slots(filter).Where(s => IsQuestionVisible(s.Question.id, s.SubCardId)))
        {
            visible++;
            if (IsAnswered(question, subCardId))
                answered++;
        }
        return visible == 0 ? 0m : Math.Round(answered * 100m / visible, 2);
    }

    public decimal GetFormCompletedPercent(Guid formId) => Percent(q => q.form_id == formId);

    public decimal GetFormSetCompletedPercent() => Percent(_ => true);

    /// <summary>"核心数据完整度":只计必填题(is_required)。</summary>
    public decimal GetFormSetCompletedPercentNew() => Percent(q => q.is_required);

    /// <summary>可见、必填、未作答的题目(multiple 卡片内的题目逐条记录检查),按表单中的顺序,每题一次。</summary>
    public List<form_question> GetNoAnswerRequiredQuestionList() =>
        Slots(q => q.is_required)
            .Where(s => IsQuestionVisible(s.Question.id, s.SubCardId) && !IsAnswered(s.Question, s.SubCardId))
            .Select(s => s.Question)
            .Distinct()
            .ToList();

    private void RaiseCompletionChanged()
    {
        var sw = Stopwatch.StartNew();
        GetFormSetCompletedPercent();
        sw.Stop();
        Report(PerformanceOperationType.CompletionCalculation, sw, new() { ["FormCount"] = FormSet.form_form.Count });
        OnCompletionPercentageChanged?.Invoke();
    }
}
