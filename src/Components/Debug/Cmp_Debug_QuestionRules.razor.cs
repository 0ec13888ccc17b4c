/*
 * Renders a debug strip for one form question. The strip has a chip counting the linker rules
 * published by that question, a toggle that opens a panel listing each rule and its subscribed
 * objects, and two buttons that drop cached data. OnParametersSetAsync first waits for the static
 * data service to report it is preloaded. It then reads or builds a per-FormSet index from
 * publishing question id to rules, plus a per-FormSet pair of question and card name maps. The
 * caches and the preload wait task are static, so all instances share them; the clear buttons
 * remove entries and rerun OnParametersSetAsync to rebuild them.
 */
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Base;
using Dorrinor.Models;
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dorrinor.FormSetLib.Components.Debug
{
    /// <summary>
    /// Markup is built by hand in BuildRenderTree; data flows from the Question parameter through
    /// OnParametersSetAsync into Rules and the two name maps, which the render reads.
    /// </summary>
    public class Cmp_Debug_QuestionRules : Base.Base, IAsyncDisposable
    {
        /// <summary>
        /// Its id picks the matching rules from the index, and its form_set_id picks which shared
        /// cache entries and which FormSet are used. A null value is logged and yields an empty
        /// rule list.
        /// </summary>
        [Parameter]
        public form_question Question { get; set; } = null!;

        /// <summary>
        /// Used for the null-Question warning and for logging the outcome of the clear buttons.
        /// </summary>
        [Inject]
        private ILogger<Cmp_Debug_QuestionRules> _logger { get; set; } = null!;

        [Inject]
        private ILoggerFactory inj_loggerFactory { get; set; } = null!;

        [Inject]
        private IJSRuntime inj_jsRuntime { get; set; } = null!;

        /// <summary>
        /// Shows progress, success and error messages for the two clear buttons.
        /// </summary>
        [Inject]
        private ISnackbar inj_snackbar { get; set; } = null!;

        [Inject]
        private IDialogService inj_dialogService { get; set; } = null!;

        /// <summary>
        /// Supplies LinkerRules keyed by FormSet id, FormSetList and the IsPreloaded flag, which is
        /// waited on before the first two are read.
        /// </summary>
        [Inject]
        private IStaticDataService inj_staticDataService { get; set; } = null!;

        [Inject]
        private IConfiguration inj_configuration { get; set; } = null!;

        [Inject]
        private IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = null!;

        /// <summary>
        /// Rules published by Question, as rendered. It may reference a list held inside the shared
        /// static index or the shared _EMPTY_RULES, so it must be treated as read-only: adding to
        /// it would change what other instances showing the same FormSet display.
        /// </summary>
        private List<form_linker_rule> Rules { get; set; } = new List<form_linker_rule>();
        /// <summary>
        /// Local expand state for the detail panel, flipped by ToggleDebugInfo. It starts collapsed
        /// and is separate from ShowDebugInfo, which gates the whole strip.
        /// </summary>
        private bool _showDebugInfo = false;
        /// <summary>
        /// Question id to display name for the current FormSet, used to label subscribed objects of
        /// class form_question. OnParametersSetAsync points it at a shared per-FormSet dictionary
        /// or at the static empty map.
        /// </summary>
        private Dictionary<Guid, string> _questionNameById = new();
        /// <summary>
        /// Card id to name for the current FormSet, used the same way for subscribed objects of
        /// class form_card.
        /// </summary>
        private Dictionary<Guid, string> _cardNameById = new();
        
        // 组件级索引与名称字典缓存（跨组件共享），按 FormSetId
        private static readonly object _preloadLock = new();
        /// <summary>
        /// FormSet id to an index from publishing question id to the rules that question publishes.
        /// Entries are built lazily on first use per FormSet and stay until a clear button removes
        /// them.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, Dictionary<Guid, List<form_linker_rule>>> _rulesIndexByFormSet = new();
        /// <summary>
        /// FormSet id to the pair of question and card name dictionaries, built once per FormSet
        /// and then reused by every instance.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, (Dictionary<Guid, string> qNames, Dictionary<Guid, string> cNames)> _nameDictByFormSet = new();
        
        // 静态空集合缓存，避免每次创建新的空列表实例（对象池化）
        private static readonly List<form_linker_rule> _EMPTY_RULES = new List<form_linker_rule>();
        /// <summary>
        /// Both empty instances are shared by all components, so nothing may add to them; Rules and
        /// both name fields may reference them.
        /// </summary>
        private static readonly Dictionary<Guid, string> _EMPTY_NAME_MAP = new Dictionary<Guid, string>();
        
        // 共享的预加载任务，避免每个实例重复创建 Task.Run（静态字段，跨组件实例共享）
        private static Task? _preloadWaitTask = null;

        /// <summary>
        /// Emits nothing unless Rules is non-null and ShowDebugInfo is true. Sequence numbers are
        /// fixed literals, which Blazor's diffing relies on; numbers inside the rule and subscriber
        /// loops repeat on each iteration. New markup needs its own literal that increases in
        /// source order.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            if (Rules != null && ShowDebugInfo)
            {
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "style", "display: flex;align-items: center;");
                
                // Count chip shows Rules.Count, which is 0 when the question publishes no rules.
                __builder.OpenComponent<MudChip<string>>(2);
                __builder.AddComponentParameter(3, "Size", new Size?(Size.Small));
                __builder.AddComponentParameter(4, "Color", new Color?(Color.Error));
                __builder.AddComponentParameter(5, "Variant", new Variant?(Variant.Text));
                __builder.AddComponentParameter(6, "Style", "margin-left: 8px; height: 20px;");
                __builder.AddAttribute(7, "ChildContent", (RenderFragment)((ChipContent) =>{
                    ChipContent.AddContent(8, Rules?.Count ?? 0);
                }));
                __builder.CloseComponent();
                __builder.AddMarkupContent(9, "\n        ");
                
                // 调试信息按钮
                __builder.OpenComponent<MudIconButton>(10);
                // The icon path switches on _showDebugInfo, so the button reflects whether the
                // panel is open.
                __builder.AddComponentParameter(11, "Icon", _showDebugInfo ? "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M7.41 15.41 12 10.83l4.59 4.58L18 14l-6-6-6 6z\"/>" : "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M7.41 8.59 12 13.17l4.59-4.58L18 10l-6 6-6-6 1.41-1.41z\"/>");
                __builder.AddComponentParameter(12, "Size", Size.Small);
                __builder.AddComponentParameter(13, "Color", Color.Primary);
                // Clicking only flips the panel state; it does not reload any rules.
                __builder.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDebugInfo));
                __builder.AddComponentParameter(15, "Style", "margin-left: 4px;");
                __builder.CloseComponent();
                __builder.AddMarkupContent(16, "\n        ");
                
                // 清除缓存按钮
                __builder.OpenComponent<MudIconButton>(17);
                __builder.AddComponentParameter(18, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>");
                __builder.AddComponentParameter(19, "Size", Size.Small);
                __builder.AddComponentParameter(20, "Color", Color.Secondary);
                // Drops this FormSet's cached index and name maps, then reloads them.
                __builder.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearCacheAndRefresh));
                __builder.AddComponentParameter(22, "Style", "margin-left: 4px;");
                __builder.AddComponentParameter(23, "aria-label", "清除当前FormSet缓存并刷新数据");
                __builder.CloseComponent();
                __builder.AddMarkupContent(24, "\n        ");
                
                // 清除所有缓存按钮
                __builder.OpenComponent<MudIconButton>(25);
                __builder.AddComponentParameter(26, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M5 13h14v-2H5v2zm-2 4h14v-2H3v2zM7 7v2h14V7H7z\"/>");
                __builder.AddComponentParameter(27, "Size", Size.Small);
                __builder.AddComponentParameter(28, "Color", Color.Warning);
                // Drops cached data for every FormSet, not just the one this question belongs to.
                __builder.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearAllCacheAndRefresh));
                __builder.AddComponentParameter(30, "Style", "margin-left: 4px;");
                __builder.AddComponentParameter(31, "aria-label", "清除所有缓存并刷新数据");
                __builder.CloseComponent();
                
                // Detail panel, rendered only after the user has expanded it.
                if (_showDebugInfo)
                {
                    __builder.OpenElement(32, "div");
                    __builder.AddAttribute(33, "style", "margin-top: 8px; padding: 8px; background-color: #f5f5f5; border-radius: 4px; font-size: 12px;");
                    
                    // 显示题目ID
                    __builder.OpenElement(34, "div");
                    __builder.AddAttribute(35, "style", "margin-bottom: 4px;");
                    
                    __builder.OpenComponent<MudChip<string>>(36);
                    __builder.AddComponentParameter(37, "Size", new Size?(Size.Small));
                    __builder.AddComponentParameter(38, "Color", new Color?(Color.Info));
                    __builder.AddComponentParameter(39, "Variant", new Variant?(Variant.Text));
                    __builder.AddComponentParameter(40, "Style", "height: 18px; font-size: 11px;");
                    __builder.AddAttribute(41, "ChildContent", (RenderFragment)((chipContent) => {
                        chipContent.AddMarkupContent(42, "\n                        QID: ");
                        // Shows [null] when Question is null; in that case Rules was set to empty,
                        // so no rule entries follow.
                        chipContent.AddContent(43, 
                            Question?.id.ToString() ?? "[null]");
                    }));
                    __builder.CloseComponent();
                    __builder.CloseElement();
                    
                    // 显示规则信息
                    if (Rules.Any())
                    {
                        __builder.OpenElement(44, "div");
                        __builder.AddAttribute(45, "style", "margin-top: 6px;");
                        
                        // One card per rule: a row of badges, then one line per subscribed object.
                        foreach (var rule in Rules)
                        {
                            __builder.OpenElement(46, "div");
                            __builder.AddAttribute(47, "style", "margin-bottom: 4px; padding: 6px; background-color: white; border-radius: 4px; border-left: 3px solid #1976d2;");
                            
                            // 规则基本信息
                            __builder.OpenElement(48, "div");
                            __builder.AddAttribute(49, "style", "display: flex; flex-wrap: wrap; gap: 4px; align-items: center; margin-bottom: 6px;");
                            
                            __builder.OpenElement(50, "span");
                            __builder.AddAttribute(51, "style", "background-color: #e65100; color: white; padding: 2px 6px; border-radius: 12px; font-size: 10px; font-weight: 500;");
                            __builder.AddContent(52, rule.id);
                            __builder.CloseElement();
                            __builder.AddMarkupContent(53, "\n                                    ");
                            
                            __builder.OpenElement(54, "span");
                            __builder.AddAttribute(55, "style", "background-color: #1976d2; color: white; padding: 2px 6px; border-radius: 12px; font-size: 10px; font-weight: 500;");
                            __builder.AddContent(56, rule.action_function);
                            __builder.CloseElement();
                            __builder.AddMarkupContent(57, "\n                                    ");
                            
                            __builder.OpenElement(58, "span");
                            __builder.AddAttribute(59, "style", "background-color: #388e3c; color: white; padding: 2px 6px; border-radius: 12px; font-size: 10px; font-weight: 500;");
                            __builder.AddMarkupContent(60, "发布者: ");
                            // Both class strings are shown as stored. The subscriber class also
                            // decides below which name map labels each subscribed object.
                            __builder.AddContent(61, rule.publish_obj_calss);
                            __builder.CloseElement();
                            __builder.AddMarkupContent(62, "\n                                    ");
                            
                            __builder.OpenElement(63, "span");
                            __builder.AddAttribute(64, "style", "background-color: #ff9800; color: white; padding: 2px 6px; border-radius: 12px; font-size: 10px; font-weight: 500;");
                            __builder.AddMarkupContent(65, "订阅者: ");
                            __builder.AddContent(66, rule.subscribe_obj_calss);
                            __builder.CloseElement();
                            
                            __builder.CloseElement();
                            
                            // 显示订阅对象和对应参数
                            string[] paramList = rule.parameters?.Split(',') ?? Array.Empty<string>();
                            // parameters is a comma-separated list matched to subscribe_obj_id by
                            // position. For example, parameters "a,b" with three subscribed ids
                            // renders (a), (b) and then (参数缺失) for the third. A null string gives
                            // an empty array, so every id shows the missing marker. Split keeps
                            // empty entries, so "a,,b" yields three items.
                            if (rule.subscribe_obj_id != null)
                            {
                                // Loops by index so that i can pair each id with its parameter.
                                for (int i = 0; i < rule.subscribe_obj_id.Count; i++)
                                {
                                    var objId = rule.subscribe_obj_id[i];
                                    __builder.OpenElement(67, "div");
                                    __builder.AddAttribute(68, "style", "display: flex; flex-wrap: wrap; gap: 4px; align-items: center; margin-bottom: 2px; padding-left: 12px;");
                                    __builder.AddMarkupContent(69, "<span style=\"color: #666; margin-right: 4px;\">→</span>\n                                            ");
                                    
                                    __builder.OpenElement(70, "span");
                                    __builder.AddAttribute(71, "style", "background-color: #f57c00; color: white; padding: 2px 6px; border-radius: 12px; font-size: 10px; font-weight: 500;");
                                    __builder.AddContent(72, "(");
                                    __builder.AddContent(73, i < paramList.Length ? paramList[i] : "参数缺失");
                                    __builder.AddContent(74, ")");
                                    __builder.CloseElement();
                                    __builder.AddMarkupContent(75, "\n                                            ");
                                    
                                    __builder.OpenElement(76, "span");
                                    __builder.AddAttribute(77, "style", "background-color: #9c27b0; color: white; padding: 2px 6px; border-radius: 12px; font-size: 10px; font-family: monospace; cursor: pointer;");
                                    __builder.AddAttribute(78, "title", "点击复制UUID: " + objId.ToString());
                                    // A plain JavaScript attribute run by the browser, not a
                                    // Blazor event callback, so the copy happens client-side
                                    // without a server round trip.
                                    __builder.AddAttribute(79, "onclick", "navigator.clipboard.writeText('" + objId.ToString() + "')");
                                    __builder.AddContent(80, "[");
                                    __builder.AddContent(81, objId);
                                    __builder.AddContent(82, "]");
                                    __builder.CloseElement();
                                    
                                    // 如果是question类型，查找并显示名称（使用缓存变量）
                                    if (rule.subscribe_obj_calss == "form_question")
                                    {
                                        // An id missing from the map shows the not-found badge
                                        // instead. This happens when no form in the FormSet has
                                        // that question, or when the map is the empty one.
                                        if (_questionNameById != null && _questionNameById.TryGetValue(objId, out var questionName))
                                        {
                                            __builder.OpenElement(83, "span");
                                            __builder.AddAttribute(84, "style", "background-color: #ff5722; color: white; padding: 2px 6px; border-radius: 12px; font-size: 10px; font-weight: 500;");
                                            __builder.AddContent(85, "[");
                                            __builder.AddContent(86, questionName);
                                            __builder.AddContent(87, "]");
                                            __builder.CloseElement();
                                        }
                                        else
                                        {
                                            __builder.AddMarkupContent(88, "<span style=\"background-color: #ff5722; color: white; padding: 2px 6px; border-radius: 12px; font-size: 10px; font-weight: 500;\">[未找到题目]</span>");
                                        }
                                    }
                                    else if (rule.subscribe_obj_calss == "form_card")
                                    {
                                        // Same lookup as for questions, using the card map.
                                        if (_cardNameById != null && _cardNameById.TryGetValue(objId, out var cardName))
                                        {
                                            __builder.OpenElement(89, "span");
                                            __builder.AddAttribute(90, "style", "background-color: #ff5722; color: white; padding: 2px 6px; border-radius: 12px; font-size: 10px; font-weight: 500;");
                                            __builder.AddContent(91, "[");
                                            __builder.AddContent(92, cardName);
                                            __builder.AddContent(93, "]");
                                            __builder.CloseElement();
                                        }
                                        else
                                        {
                                            __builder.AddMarkupContent(94, "<span style=\"background-color: #ff5722; color: white; padding: 2px 6px; border-radius: 12px; font-size: 10px; font-weight: 500;\">[未找到卡片]</span>");
                                        }
                                    }
                                    
                                    __builder.CloseElement();
                                }
                            }
                            
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                    }
                    
                    __builder.CloseElement();
                }
                
                // Closes the outer flex div opened at the top of the strip.
                __builder.CloseElement();
            }
        }

        /// <summary>
        /// 处理参数变化，重新匹配规则
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            base.OnParametersSet();
            
            // With ShowDebugInfo off, nothing is rendered, so the caches are left alone and the
            // fields point at the shared empty instances.
            if (!ShowDebugInfo)
            {
                // 使用静态空集合，避免创建新的空列表实例
                Rules = _EMPTY_RULES;
                _questionNameById = _EMPTY_NAME_MAP;
                _cardNameById = _EMPTY_NAME_MAP;
                return;
            }

            // Only Rules is cleared here and the name maps keep their previous values. That is
            // enough, because the render reads the maps only while looping over Rules.
            if (Question == null)
            {
                _logger.LogWarning("在 Cmp_Debug_QuestionRules 组件中接收到空的 Question 参数。");
                // 使用静态空集合，避免创建新的空列表实例
                Rules = _EMPTY_RULES;
                return;
            }

            // 如果服务尚未完成预加载，等待它完成（必须等待，否则索引可能为空）
            await EnsureStaticDataPreloadedAsync();

            // 确保索引已构建（每个 FormSet 一份，跨组件共享）
            if (!_rulesIndexByFormSet.TryGetValue(Question.form_set_id, out var rulesIndex) || rulesIndex == null)
            {
                // Only rules whose publisher class is form_question and whose publish_obj_id is
                // non-null are indexed. A rule is added under each publishing id, so rule R with
                // publish_obj_id [A, B] appears under both A and B. If A is listed twice, R
                // appears twice under A.
                if (inj_staticDataService.LinkerRules.TryGetValue(Question.form_set_id, out var allRules))
                {
                    rulesIndex = new Dictionary<Guid, List<form_linker_rule>>();
                    foreach (var r in allRules)
                    {
                        if (r.publish_obj_calss != "form_question" || r.publish_obj_id == null)
                            continue;
                        foreach (var objId in r.publish_obj_id)
                        {
                            if (!rulesIndex.TryGetValue(objId, out var list))
                            {
                                list = new List<form_linker_rule>();
                                rulesIndex[objId] = list;
                            }
                            list.Add(r);
                        }
                    }
                    // Two instances may build the same FormSet at once. The later write replaces
                    // the earlier one, and both builds read the same LinkerRules entry.
                    _rulesIndexByFormSet[Question.form_set_id] = rulesIndex;
                }
                else
                {
                    // A FormSet absent from LinkerRules still gets an empty index cached, so later
                    // instances skip the lookup. The index stays empty until a clear button
                    // removes it, even if the service gains rules for it.
                    rulesIndex = new Dictionary<Guid, List<form_linker_rule>>();
                    _rulesIndexByFormSet[Question.form_set_id] = rulesIndex;
                }
            }

            // Covers a null value found in the cache; this local empty index is not written back.
            if (rulesIndex == null)
            {
                rulesIndex = new Dictionary<Guid, List<form_linker_rule>>();
            }

            // Rules references the cached list directly, and that list is shared with every
            // instance showing the same question.
            if (rulesIndex.TryGetValue(Question.id, out var matchedRules) && matchedRules != null)
            {
                Rules = matchedRules;
            }
            else
            {
                // 使用静态空集合，避免创建新的空列表实例
                Rules = _EMPTY_RULES;
            }

            // 获取当前问题所属的FormSet对象
            // 读取或构建名称字典（每个 FormSet 一份）
            if (!_nameDictByFormSet.TryGetValue(Question.form_set_id, out var nameDicts))
            {
                // The maps cover every form of the FormSet found in FormSetList. If the FormSet is
                // not found, empty maps are still cached for it, so every subscribed object shows
                // the not-found badge until the caches are cleared.
                var qNames = new Dictionary<Guid, string>();
                var cNames = new Dictionary<Guid, string>();
                var formSet = inj_staticDataService.FormSetList
                    .FirstOrDefault(fs => fs.id == Question.form_set_id);
                if (formSet != null)
                {
                    foreach (var form in formSet.form_form ?? Enumerable.Empty<form_form>())
                    {
                        foreach (var q in form.form_question ?? Enumerable.Empty<form_question>())
                        {
                            // 如果有重复的ID，使用第一个出现的显示名称
                            if (!qNames.ContainsKey(q.id))
                            {
                                // A null name becomes an empty string, so the badge renders as []
                                // rather than as the not-found text.
                                qNames[q.id] = q.display_name ?? string.Empty;
                            }
                        }
                        foreach (var card in form.form_card ?? Enumerable.Empty<form_card>())
                        {
                            if (!cNames.ContainsKey(card.id))
                            {
                                // Same first-wins rule for card ids that appear in more than one
                                // form.
                                cNames[card.id] = card.name ?? string.Empty;
                            }
                        }
                    }
                }
                nameDicts = (qNames, cNames);
                _nameDictByFormSet[Question.form_set_id] = nameDicts;
            }

            // Both fields now reference the shared dictionaries and must not be modified through
            // them.
            _questionNameById = nameDicts.qNames;
            _cardNameById = nameDicts.cNames;
        }

        /// <summary>
        /// 等待静态数据服务完成预加载（共享同一个等待任务）
        /// </summary>
        private async Task EnsureStaticDataPreloadedAsync()
        {
            // Once the service reports it is preloaded, this returns with no locking and no task.
            if (inj_staticDataService.IsPreloaded)
            {
                return;
            }

            // Reads the shared task outside the lock. If another instance already started the
            // wait, this one awaits that same task.
            var preloadTask = _preloadWaitTask;
            if (preloadTask != null)
            {
                await preloadTask;
                return;
            }

            // Checks again under the lock, so only one polling task is created even when several
            // instances arrive together.
            lock (_preloadLock)
            {
                if (_preloadWaitTask == null)
                {
                    // The lambda captures the service through this local rather than through the
                    // component instance.
                    var sds = inj_staticDataService;
                    // Polls IsPreloaded every 50 ms on the thread pool. The task completes on the
                    // first check that sees the flag true, and keeps polling for as long as the
                    // flag stays false.
                    _preloadWaitTask = Task.Run(async () =>
                    {
                        while (!sds.IsPreloaded)
                        {
                            await Task.Delay(50);
                        }
                    });
                }
                preloadTask = _preloadWaitTask;
            }
            await preloadTask;
        }

        /// <summary>
        /// 切换调试信息显示状态
        /// </summary>
        private void ToggleDebugInfo()
        {
            // Affects only this instance's panel; the rule data and caches stay as they are.
            _showDebugInfo = !_showDebugInfo;
            
            // 触发UI更新
            StateHasChanged();
        }
        
        /// <summary>
        /// 清除当前FormSet的缓存并重新加载数据
        /// </summary>
        private async Task ClearCacheAndRefresh()
        {
            // Question is dereferenced inside the try, so a null Question throws and ends in the
            // catch below.
            try
            {
                // 清除当前FormSet的缓存
                _rulesIndexByFormSet.TryRemove(Question.form_set_id, out _);
                // Removing both entries makes the following OnParametersSetAsync rebuild the index
                // and name maps from the service's current data.
                _nameDictByFormSet.TryRemove(Question.form_set_id, out _);
                
                // 重置静态预加载任务，确保下次能重新等待
                lock (_preloadLock)
                {
                    // With the task cleared, the next wait starts a new polling task if the
                    // service is not preloaded; if it is preloaded, the fast path returns first.
                    _preloadWaitTask = null;
                }
                
                // 显示清除中的提示
                inj_snackbar.Add("缓存已清除，正在刷新数据...", Severity.Info);
                
                // 重新加载数据
                await OnParametersSetAsync();
                
                // 显示成功提示
                inj_snackbar.Add("数据刷新完成", Severity.Success);
                // Reached only when the reload returned without an exception, so the success
                // message and this log entry never follow a failure.
                _logger.LogInformation($"已清除FormSet {Question.form_set_id} 的缓存并重新加载数据");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "清除缓存时发生错误");
                // The error is logged and shown with its message and not rethrown, so the
                // component keeps whatever state the failed reload left.
                inj_snackbar.Add($"清除缓存失败: {ex.Message}", Severity.Error);
            }
        }
        
        /// <summary>
        /// 清除所有缓存并重新加载数据
        /// </summary>
        private async Task ClearAllCacheAndRefresh()
        {
            // Same steps as ClearCacheAndRefresh, but for all FormSets. Other instances keep their
            // current Rules and name maps, which still reference the old objects, until their own
            // parameters are set again. The EventCallback that runs this handler re-renders this
            // component when the task completes.
            try
            {
                // 清除所有缓存
                _rulesIndexByFormSet.Clear();
                // After both Clear calls, every instance rebuilds its FormSet's entries on its
                // next parameter set.
                _nameDictByFormSet.Clear();
                
                // 重置静态预加载任务，确保下次能重新等待
                lock (_preloadLock)
                {
                    // Reset for the same reason as in ClearCacheAndRefresh.
                    _preloadWaitTask = null;
                }
                
                // 显示清除中的提示
                inj_snackbar.Add("所有缓存已清除，正在刷新数据...", Severity.Info);
                
                // 重新加载数据
                await OnParametersSetAsync();
                
                // 显示成功提示
                inj_snackbar.Add("所有数据刷新完成", Severity.Success);
                // Logged only after the reload for this instance's question has finished.
                _logger.LogInformation("已清除所有FormSet的缓存并重新加载数据");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "清除所有缓存时发生错误");
                // Reported and swallowed like the single-FormSet case; the caches stay cleared
                // even though the reload failed.
                inj_snackbar.Add($"清除所有缓存失败: {ex.Message}", Severity.Error);
            }
        }
    }
}
