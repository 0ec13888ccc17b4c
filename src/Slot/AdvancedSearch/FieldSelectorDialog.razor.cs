/*
 * Shows a MudBlazor dialog where the user picks one field and closes the dialog with that field as
 * the result. The field is either a patient basic-info field or a question nested under a form
 * set, form and card. On initialization the TreeSelectItems tree is parsed into patient fields and
 * a pruned form-set hierarchy, and each field's form_question is looked up in QuestionDict by its
 * value. The render tree is built by hand: a search bar, an optional patient chip section, and a
 * two-pane view of form-set tabs beside the selected set's questions. Searching collects matches,
 * highlights one and switches to its tab, then sets a pending-scroll flag that OnAfterRenderAsync
 * turns into a JS-module call once the new chips exist in the DOM.
 */
using System.Collections.Concurrent;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.FormSetLib.Models;
using Dorrinor.Core.Services;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.JSInterop;

namespace Dorrinor.FormSetLib.Slot.AdvancedSearch
{
    /// <summary>
    /// Builds its markup in BuildRenderTree rather than in Razor, so every element and parameter
    /// below carries a hand-chosen sequence number; the blocks use separate ranges (10s, 100s, 200s
    /// and so on) so they do not collide.
    /// </summary>
    public class FieldSelectorDialog : Base.Base
    {
        #region Parameters & Injections

        [Inject]
        private ILoggerFactory inj_loggerFactory { get; set; } = default!;

        [Inject]
        private IJSRuntime inj_jsRuntime { get; set; } = default!;

        [Inject]
        private ISnackbar inj_snackbar { get; set; } = default!;

        [Inject]
        private IDialogService inj_dialogService { get; set; } = default!;

        [Inject]
        private IStaticDataService inj_staticDataService { get; set; } = default!;

        [Inject]
        private IConfiguration inj_configuration { get; set; } = default!;

        [Inject]
        private IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = default!;

        /// <summary>
        /// The raw tree that OnInitialized parses; only its shape decides what becomes a patient
        /// field and what becomes a form set (see ShouldParseAsPatientFields).
        /// </summary>
        [Parameter]
        public List<TreeSelectItem> TreeSelectItems { get; set; } = new List<TreeSelectItem>();

        /// <summary>
        /// Maps a tree item's Value to its question; items with no entry still appear, with a null
        /// question.
        /// </summary>
        [Parameter]
        public Dictionary<string, form_question> QuestionDict { get; set; } = new();

        #endregion

        [CascadingParameter]
        private IMudDialogInstance? MudDialog { get; set; }

        /// <summary>
        /// 需要定位的字段ID
        /// </summary>
        [Parameter]
        public string? InitialFieldId { get; set; }

        #region Fields

        /// <summary>
        /// Flat list of patient fields; the patient section is rendered only when this is
        /// non-empty.
        /// </summary>
        private List<PatientFieldItem> _patientFields = new();
        /// <summary>
        /// Form sets that survived pruning in AddFormSet, in tree order; this order is also the tab
        /// order and the search order.
        /// </summary>
        private List<FormSetDisplayModel> _formSets = new();
        /// <summary>
        /// Kept in step with _selectedFormSetId: both are set together everywhere, and the object
        /// drives the right pane while the id drives tab styling.
        /// </summary>
        private FormSetDisplayModel? _selectedFormSet;
        private string? _selectedFormSetId;
        private string _searchText = "";
        /// <summary>
        /// Matches from the last search, patient fields first and then form-set questions in tree
        /// order; the navigation buttons step through this order.
        /// </summary>
        private List<MatchedItemInfo> _matchedItems = new();
        /// <summary>
        /// Zero-based position in _matchedItems; the counter shows it plus one.
        /// </summary>
        private int _currentMatchIndex;
        /// <summary>
        /// The one field drawn as the current target; set by search navigation or by
        /// InitialFieldId, and cleared at the start of each search.
        /// </summary>
        private string? _highlightedFieldId;
        /// <summary>
        /// Imported on first scroll and reused afterwards; released in OnPageDisposedAsync.
        /// </summary>
        private IJSObjectReference? _scrollModule;
        /// <summary>
        /// Set when a scroll must wait for the next render, because a chip in a newly selected form
        /// set is not in the DOM until then.
        /// </summary>
        private bool _pendingScroll;

        #endregion

        #region Rendering

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The content and actions are passed as RenderFragments pointing at instance methods,
            // so they read the current field values each time the dialog re-renders.
            builder.OpenComponent<MudDialog>(0);
            builder.AddComponentParameter(1, "Class", "field-selector-dialog");
            builder.AddComponentParameter(2, "DialogContent", (RenderFragment)BuildDialogContent);
            builder.AddComponentParameter(3, "DialogActions", (RenderFragment)BuildDialogActions);
            builder.CloseComponent();
        }

        private void BuildDialogContent(RenderTreeBuilder builder)
        {
            // Top-to-bottom order: search bar, then the patient section when patient fields exist,
            // then the form section.
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "d-flex flex-column dialog-body");

            BuildSearchBar(builder);

            if (_patientFields.Any())
            {
                BuildPatientSection(builder);
            }

            BuildFormSection(builder);

            builder.CloseElement();
        }

        private void BuildSearchBar(RenderTreeBuilder builder)
        {
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "search-bar d-flex align-center gap-2 mb-3 flex-shrink-0");

            // ValueChanged keeps _searchText current on every edit, while the search itself only
            // runs after typing has paused for 300 ms.
            builder.OpenComponent<MudTextField<string>>(102);
            builder.AddComponentParameter(103, "Placeholder", "搜索题目...");
            builder.AddComponentParameter(104, "Adornment", Adornment.Start);
            builder.AddComponentParameter(105, "AdornmentIcon", Icons.Material.Filled.Search);
            builder.AddComponentParameter(106, "Clearable", true);
            builder.AddComponentParameter(107, "DebounceInterval", 300d);
            // Typing triggers ExecuteSearch through the debounce callback; Enter is handled
            // separately and only moves to the next match.
            builder.AddComponentParameter(108, "OnDebounceIntervalElapsed", EventCallback.Factory.Create<string>(this, ExecuteSearch));
            builder.AddComponentParameter(109, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleSearchKeyDown));
            builder.AddComponentParameter(110, "Variant", Variant.Outlined);
            builder.AddComponentParameter(111, "Margin", Margin.Dense);
            builder.AddComponentParameter(112, "Class", "search-input");
            builder.AddComponentParameter(113, "Value", _searchText);
            builder.AddComponentParameter(114, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _searchText = value));
            builder.CloseComponent();

            // The counter and arrows appear only when there are matches. A non-blank query with no
            // matches shows a no-results note instead, and a blank query shows neither.
            if (_matchedItems.Any())
            {
                // Shows a one-based position, e.g. index 1 of 5 matches reads "2 / 5".
                AddText(builder, 120, Typo.body2, "mx-2 match-counter", $"{_currentMatchIndex + 1} / {_matchedItems.Count}");

                builder.OpenComponent<MudIconButton>(130);
                builder.AddComponentParameter(131, "Icon", Icons.Material.Filled.KeyboardArrowUp);
                builder.AddComponentParameter(132, "Size", Size.Small);
                builder.AddComponentParameter(133, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToPrevious));
                // With a single match, wrapping would land on the same item, so both arrows are
                // disabled.
                builder.AddComponentParameter(134, "Disabled", _matchedItems.Count <= 1);
                builder.AddComponentParameter(135, "aria-label", "上一个");
                builder.CloseComponent();

                builder.OpenComponent<MudIconButton>(140);
                builder.AddComponentParameter(141, "Icon", Icons.Material.Filled.KeyboardArrowDown);
                builder.AddComponentParameter(142, "Size", Size.Small);
                builder.AddComponentParameter(143, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToNext));
                builder.AddComponentParameter(144, "Disabled", _matchedItems.Count <= 1);
                builder.AddComponentParameter(145, "aria-label", "下一个");
                builder.CloseComponent();
            }
            else if (!string.IsNullOrWhiteSpace(_searchText))
            {
                AddText(builder, 150, Typo.body2, "mx-2 text-muted", "无匹配结果");
            }

            builder.CloseElement();
        }

        private void BuildPatientSection(RenderTreeBuilder builder)
        {
            builder.OpenElement(200, "div");
            builder.AddAttribute(201, "class", "mb-3 flex-shrink-0 patient-section");

            builder.OpenElement(202, "div");
            builder.AddAttribute(203, "class", "pa-3 patient-section-header");
            AddText(builder, 204, Typo.subtitle1, null, "患者基本信息");
            builder.CloseElement();

            builder.OpenElement(210, "div");
            builder.AddAttribute(211, "class", "pa-3 d-flex flex-wrap gap-2");
            // Each patient chip closes the dialog with that field and its looked-up question,
            // which may be null.
            foreach (var patientField in _patientFields)
            {
                BuildFieldChip(builder, patientField.FieldId, patientField.DisplayName, Color.Primary,
                    () => SelectField(patientField.FieldId, patientField.DisplayName, patientField.Question));
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        private void BuildFormSection(RenderTreeBuilder builder)
        {
            builder.OpenElement(300, "div");
            builder.AddAttribute(301, "class", "flex-grow-1 d-flex form-section");

            // 左侧表单集列表
            builder.OpenElement(302, "div");
            builder.AddAttribute(303, "class", "flex-shrink-0 formset-tabs");
            // The same sequence numbers are reused on every loop pass, which Blazor accepts for
            // repeated content; the tab whose id equals _selectedFormSetId gets the selected
            // style.
            foreach (var formSet in _formSets)
            {
                builder.OpenElement(304, "div");
                builder.AddAttribute(305, "class", "pa-3 cursor-pointer " + (_selectedFormSetId == formSet.Id ? "selected-tab" : "hover-tab"));
                // The lambda captures the loop's formSet, so each tab selects its own set.
                builder.AddAttribute(306, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectFormSet(formSet)));
                AddText(builder, 307, Typo.body2, null, formSet.Name);
                builder.CloseElement();
            }
            if (!_formSets.Any())
            {
                builder.OpenElement(312, "div");
                builder.AddAttribute(313, "class", "pa-3 text-center");
                AddText(builder, 314, Typo.body2, "text-muted", "暂无表单集数据");
                builder.CloseElement();
            }
            builder.CloseElement();

            // 右侧表单内容
            builder.OpenElement(320, "div");
            builder.AddAttribute(321, "class", "flex-grow-1 pa-3 form-content");
            // Every form, card and question shown here is non-empty after pruning, so the "no
            // forms" message below can only appear for a set built with no forms.
            if (_selectedFormSet != null)
            {
                foreach (var form in _selectedFormSet.Forms)
                {
                    builder.OpenElement(322, "div");
                    builder.AddAttribute(323, "class", "mb-4");
                    AddText(builder, 324, Typo.subtitle1, "mb-2 form-title", form.Name);

                    foreach (var card in form.Cards)
                    {
                        builder.OpenElement(330, "div");
                        builder.AddAttribute(331, "class", "ml-3 mb-3");
                        AddText(builder, 332, Typo.body2, "mb-2 card-title", card.Name);

                        builder.OpenElement(340, "div");
                        builder.AddAttribute(341, "class", "d-flex flex-wrap gap-2 ml-3");
                        // Each question chip closes the dialog with the question's id, display
                        // name and source question.
                        foreach (var question in card.Questions)
                        {
                            BuildFieldChip(builder, question.Id, question.DisplayName, Color.Default,
                                () => SelectField(question.Id, question.DisplayName, question.SourceQuestion));
                        }
                        builder.CloseElement();

                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }

                if (!_selectedFormSet.Forms.Any())
                {
                    BuildEmptyState(builder, "该表单集暂无表单数据");
                }
            }
            else
            {
                BuildEmptyState(builder, "请先选择左侧的表单集");
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        private void BuildEmptyState(RenderTreeBuilder builder, string text)
        {
            builder.OpenElement(400, "div");
            builder.AddAttribute(401, "class", "d-flex justify-center align-center empty-state");
            AddText(builder, 402, Typo.body2, "text-muted", text);
            builder.CloseElement();
        }

        /// <summary>
        /// Color and variant switch to Warning/Filled only for the current highlight, so exactly
        /// one chip stands out. Search matches that are not current change only their CSS class,
        /// through GetChipClass. The DOM id is "field-" plus the field id.
        /// </summary>
        private void BuildFieldChip(RenderTreeBuilder builder, string fieldId, string displayName, Color normalColor, Action onClick)
        {
            builder.OpenComponent<MudChip<string>>(500);
            builder.AddComponentParameter(501, "id", "field-" + fieldId);
            builder.AddComponentParameter(502, "Color", IsCurrentHighlighted(fieldId) ? Color.Warning : normalColor);
            builder.AddComponentParameter(503, "Variant", IsCurrentHighlighted(fieldId) ? Variant.Filled : Variant.Outlined);
            builder.AddComponentParameter(504, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            builder.AddComponentParameter(505, "Class", GetChipClass(fieldId));
            builder.AddComponentParameter(506, "ChildContent", (RenderFragment)(content => content.AddContent(0, displayName)));
            builder.CloseComponent();
        }

        /// <summary>
        /// The only action is cancel; a field is chosen by clicking its chip, not by a confirm
        /// button.
        /// </summary>
        private void BuildDialogActions(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudButton>(600);
            builder.AddComponentParameter(601, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddComponentParameter(602, "Variant", Variant.Text);
            builder.AddComponentParameter(603, "Color", Color.Default);
            builder.AddComponentParameter(604, "ChildContent", (RenderFragment)(content => content.AddContent(0, "取消")));
            builder.CloseComponent();
        }

        /// <summary>
        /// Uses sequence, sequence+1, sequence+2 and sequence+3, so callers space their numbers by
        /// at least four. When cssClass is null the +2 slot is skipped, so no Class parameter is
        /// passed.
        /// </summary>
        private static void AddText(RenderTreeBuilder builder, int sequence, Typo typo, string? cssClass, string text)
        {
            builder.OpenComponent<MudText>(sequence);
            builder.AddComponentParameter(sequence + 1, "Typo", typo);
            if (cssClass != null)
            {
                builder.AddComponentParameter(sequence + 2, "Class", cssClass);
            }
            builder.AddComponentParameter(sequence + 3, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
            builder.CloseComponent();
        }

        #endregion

        #region Lifecycle Methods

        /// <summary>
        /// Parsing must come first, because locating a field and choosing a default tab both read
        /// _patientFields and _formSets.
        /// </summary>
        protected override void OnInitialized()
        {
            ParseTreeSelectItems();

            // With an initial field, LocateToField picks the tab and sets the highlight; otherwise
            // the first form set is opened, and with no form sets the right pane shows the
            // select-first message.
            if (!string.IsNullOrEmpty(InitialFieldId))
            {
                LocateToField(InitialFieldId);
            }
            else if (_formSets.Any())
            {
                SelectFormSet(_formSets.First());
            }
        }

        /// <summary>
        /// 渲染完成后的回调。滚动必须在首次渲染之后才有效，
        /// 因此首次渲染时若已有高亮字段，先标记一次延迟滚动。
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // A highlight set during OnInitialized cannot be scrolled to before the chips exist,
            // so the first render turns it into a pending scroll.
            if (firstRender && !string.IsNullOrEmpty(_highlightedFieldId))
            {
                _pendingScroll = true;
            }

            // Covers both that first-render case and later navigation. The flag is cleared before
            // awaiting, so a render triggered during the scroll does not repeat it.
            if (_pendingScroll && !string.IsNullOrEmpty(_highlightedFieldId))
            {
                _pendingScroll = false;
                await ScrollToFieldAsync(_highlightedFieldId);
            }
        }

        /// <summary>
        /// 释放滚动脚本模块引用，避免内存/引用泄漏
        /// </summary>
        protected override async Task OnPageDisposedAsync()
        {
            // Only a module that was actually imported is released. A lost JS connection or an
            // already disposed runtime is ignored during teardown, and the field is nulled in
            // either case.
            if (_scrollModule != null)
            {
                try
                {
                    await _scrollModule.DisposeAsync();
                }
                catch (JSDisconnectedException) { }
                catch (ObjectDisposedException) { }
                finally
                {
                    _scrollModule = null;
                }
            }
            await base.OnPageDisposedAsync();
        }

        #endregion

        #region Data Parsing Methods

        /// <summary>
        /// Clears both lists first, so repeated parsing rebuilds them rather than appending
        /// duplicates.
        /// </summary>
        private void ParseTreeSelectItems()
        {
            _patientFields.Clear();
            _formSets.Clear();

            foreach (var topItem in TreeSelectItems)
            {
                // Each top-level item goes to exactly one branch: patient fields or form parsing.
                if (ShouldParseAsPatientFields(topItem))
                {
                    ParsePatientBasicInfo(topItem);
                }
                else
                {
                    ParseFormInfo(topItem);
                }
            }
        }

        /// <summary>
        /// 判断是否应该将该节点解析为患者字段
        /// </summary>
        private static bool ShouldParseAsPatientFields(TreeSelectItem topItem)
        {
            // A node is treated as patient fields when its value is "patient_basic_info", or when
            // it has children and none of those children has children. For example, a node with
            // two leaf children becomes patient fields, while a node whose children hold nested
            // items is parsed as forms.
            if (topItem.Value == "patient_basic_info")
            {
                return true;
            }
            else if (topItem.Items.Any())
            {
                return topItem.Items.All(item => item.Items.Count == 0);
            }
            return false;
        }

        private void ParsePatientBasicInfo(TreeSelectItem parentItem)
        {
            // Each direct child becomes one patient field, keyed by its Value and labelled with
            // its Text.
            if (parentItem.Items == null) return;

            foreach (var item in parentItem.Items)
            {
                var question = QuestionDict.GetValueOrDefault(item.Value);
                _patientFields.Add(new PatientFieldItem
                {
                    FieldId = item.Value,
                    DisplayName = item.Text,
                    Question = question,
                });
            }
        }

        private void ParseFormInfo(TreeSelectItem parentItem)
        {
            if (parentItem.Items == null) return;

            // A "form_info" node is a container whose children are form sets; any other node is
            // itself taken as a single form set.
            if (parentItem.Value == "form_info")
            {
                foreach (var formSetItem in parentItem.Items)
                {
                    AddFormSet(formSetItem);
                }
            }
            else
            {
                AddFormSet(parentItem);
            }
        }

        /// <summary>
        /// Walks form set → form → card → question and prunes bottom-up. A card with no questions
        /// is dropped, a form with no cards is dropped, and a set with no forms is never added, so
        /// empty branches never reach the tabs or the search.
        /// </summary>
        private void AddFormSet(TreeSelectItem formSetItem)
        {
            var formSet = new FormSetDisplayModel
            {
                Id = formSetItem.Value,
                Name = formSetItem.Text,
            };

            if (formSetItem.Items != null)
            {
                foreach (var formItem in formSetItem.Items)
                {
                    var form = new FormDisplayModel
                    {
                        Id = formItem.Value,
                        Name = formItem.Text,
                    };

                    if (formItem.Items != null)
                    {
                        foreach (var cardItem in formItem.Items)
                        {
                            var card = new CardDisplayModel
                            {
                                Id = cardItem.Value,
                                Name = cardItem.Text,
                            };

                            if (cardItem.Items != null)
                            {
                                foreach (var questionItem in cardItem.Items)
                                {
                                    // A question missing from QuestionDict is still listed, with
                                    // an empty DataType and a null SourceQuestion.
                                    var question = QuestionDict.GetValueOrDefault(questionItem.Value);
                                    card.Questions.Add(new QuestionDisplayModel
                                    {
                                        Id = questionItem.Value,
                                        DisplayName = questionItem.Text,
                                        DataType = question?.data_type ?? "",
                                        SourceQuestion = question,
                                    });
                                }
                            }

                            if (card.Questions.Any())
                            {
                                form.Cards.Add(card);
                            }
                        }
                    }

                    if (form.Cards.Any())
                    {
                        formSet.Forms.Add(form);
                    }
                }
            }

            if (formSet.Forms.Any())
            {
                _formSets.Add(formSet);
            }
        }

        #endregion

        #region Event Handlers

        private void Cancel()
        {
            // Closes the dialog as cancelled, so no result is returned.
            MudDialog?.Cancel();
        }

        private void SelectFormSet(FormSetDisplayModel formSet)
        {
            _selectedFormSet = formSet;
            _selectedFormSetId = formSet.Id;
            // Re-render is requested so the right pane and tab styles follow the new selection.
            StateHasChanged();
        }

        private void SelectField(string fieldId, string displayName, form_question? question)
        {
            var result = new FieldSelectionResult
            {
                FieldId = fieldId,
                DisplayName = displayName,
                Question = question,
            };

            // Closes the dialog with an Ok result carrying the field, ending the selection.
            MudDialog?.Close(DialogResult.Ok(result));
        }
        #endregion

        #region Search & Navigation Handlers

        /// <summary>
        /// 搜索框按下回车键：定位到下一个匹配项
        /// </summary>
        private async Task HandleSearchKeyDown(KeyboardEventArgs e)
        {
            // Enter only steps through the existing matches; it never re-runs the search, so a
            // changed query waits for the debounce.
            if (e.Key == "Enter" && _matchedItems.Any())
            {
                await NavigateToNext();
            }
        }

        /// <summary>
        /// 调用 JS 模块滚动到指定字段项目
        /// </summary>
        private async Task ScrollToFieldAsync(string fieldId)
        {
            // Blank ids are ignored. A JS failure is shown as an error snackbar rather than
            // thrown, while other exceptions propagate to the caller.
            if (string.IsNullOrWhiteSpace(fieldId)) return;
            try
            {
                var module = await GetScrollModuleAsync();
                await module.InvokeVoidAsync("scrollToField", fieldId);
            }
            catch (JSException)
            {
                inj_snackbar.Add("滚动定位失败，请重试", Severity.Error);
            }
        }

        /// <summary>
        /// 懒加载滚动脚本模块
        /// </summary>
        private async Task<IJSObjectReference> GetScrollModuleAsync()
        {
            // The ??= caches the imported module, so only the first call performs the import.
            return _scrollModule ??= await inj_jsRuntime.InvokeAsync<IJSObjectReference>(
                "import", "./_content/Dorrinor.FormSetLib/js/field-selector-dialog.js");
        }

        /// <summary>
        /// 执行搜索：全量匹配并定位到第一个匹配项
        /// </summary>
        private async Task ExecuteSearch()
        {
            // Resets matches, index and highlight before matching, so a cleared or blank query
            // leaves no stale highlight.
            _matchedItems.Clear();
            _currentMatchIndex = 0;
            _highlightedFieldId = null;

            if (string.IsNullOrWhiteSpace(_searchText))
            {
                StateHasChanged();
                return;
            }

            // Matching is a case-insensitive substring test on display names only; field ids are
            // not searched.
            var keyword = _searchText;

            foreach (var pf in _patientFields)
            {
                if (pf.DisplayName.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                {
                    // Patient fields carry a fixed FormSetId marker and IsPatientField, so
                    // navigation knows not to switch tabs for them.
                    _matchedItems.Add(new MatchedItemInfo
                    {
                        FieldId = pf.FieldId,
                        FormSetId = "patient_basic_info",
                        IsPatientField = true,
                    });
                }
            }

            // Form-set questions are added after patient fields and in tree order, which fixes the
            // order that next and previous step through.
            foreach (var formSet in _formSets)
            {
                foreach (var form in formSet.Forms)
                {
                    foreach (var card in form.Cards)
                    {
                        foreach (var q in card.Questions)
                        {
                            if (q.DisplayName.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                            {
                                _matchedItems.Add(new MatchedItemInfo
                                {
                                    FieldId = q.Id,
                                    FormSetId = formSet.Id,
                                    IsPatientField = false,
                                });
                            }
                        }
                    }
                }
            }

            // With any match, the first one becomes current, its tab is selected and a scroll is
            // scheduled.
            if (_matchedItems.Any())
            {
                await NavigateToMatch(0);
            }

            StateHasChanged();
        }

        private async Task NavigateToPrevious()
        {
            if (_matchedItems.Count == 0) return;
            // Adds Count before the modulo so stepping back from the first match wraps to the
            // last: with 3 matches, index 0 becomes (0 - 1 + 3) % 3 = 2.
            _currentMatchIndex = (_currentMatchIndex - 1 + _matchedItems.Count) % _matchedItems.Count;
            await NavigateToMatch(_currentMatchIndex);
        }

        private async Task NavigateToNext()
        {
            if (_matchedItems.Count == 0) return;
            // Wraps past the end: with 3 matches, index 2 becomes (2 + 1) % 3 = 0.
            _currentMatchIndex = (_currentMatchIndex + 1) % _matchedItems.Count;
            await NavigateToMatch(_currentMatchIndex);
        }

        private Task NavigateToMatch(int index)
        {
            // Out-of-range indexes, including any index when the list is empty, change nothing.
            if (index < 0 || index >= _matchedItems.Count) return Task.CompletedTask;

            var match = _matchedItems[index];
            _currentMatchIndex = index;
            _highlightedFieldId = match.FieldId;

            // Patient chips are always visible above the tabs, so only question matches switch the
            // selected form set.
            if (!match.IsPatientField)
            {
                var formSet = _formSets.FirstOrDefault(f => f.Id == match.FormSetId);
                if (formSet != null && _selectedFormSetId != formSet.Id)
                {
                    _selectedFormSet = formSet;
                    _selectedFormSetId = formSet.Id;
                }
            }

            // The scroll is deferred to OnAfterRenderAsync, because a chip in a newly selected set
            // only exists after this re-render.
            _pendingScroll = true;
            StateHasChanged();
            return Task.CompletedTask;
        }

        #endregion

        #region Locating Methods

        /// <summary>
        /// 定位到指定字段
        /// </summary>
        private void LocateToField(string fieldId)
        {
            // 先检查是否是患者信息字段
            var patientField = _patientFields.FirstOrDefault(f => f.FieldId == fieldId);
            // A patient field needs no tab change, but the first form set is still opened so the
            // right pane is not empty.
            if (patientField != null)
            {
                // 患者信息类型字段，高亮并默认选择第一个表单集
                _highlightedFieldId = fieldId;
                if (_formSets.Any())
                {
                    SelectFormSet(_formSets.First());
                }
                return;
            }

            // 遍历所有表单集查找该字段
            foreach (var formSet in _formSets)
            {
                foreach (var form in formSet.Forms)
                {
                    foreach (var card in form.Cards)
                    {
                        // The first form set, in tree order, that contains the id wins. Its tab is
                        // selected and the field highlighted, with no re-render requested here,
                        // since this runs during initialization.
                        var question = card.Questions.FirstOrDefault(q => q.Id == fieldId);
                        if (question != null)
                        {
                            _selectedFormSet = formSet;
                            _selectedFormSetId = formSet.Id;
                            _highlightedFieldId = fieldId;
                            return;
                        }
                    }
                }
            }

            // 如果都没找到，默认选择第一个表单集
            if (_formSets.Any())
            {
                // An id found nowhere falls back to the first form set with nothing highlighted;
                // with no form sets, nothing is selected.
                SelectFormSet(_formSets.First());
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// 检查字段是否为当前高亮（导航目标）
        /// </summary>
        private bool IsCurrentHighlighted(string fieldId)
        {
            return _highlightedFieldId == fieldId;
        }

        /// <summary>
        /// 检查字段是否在搜索匹配列表中
        /// </summary>
        private bool IsSearchMatched(string fieldId)
        {
            return _matchedItems.Any() && _matchedItems.Any(m => m.FieldId == fieldId);
        }

        /// <summary>
        /// 根据字段状态返回 MudChip Class 字符串
        /// </summary>
        private string GetChipClass(string fieldId)
        {
            // The current highlight takes precedence over a plain search match, so a chip gets
            // only one of the two extra classes.
            if (IsCurrentHighlighted(fieldId)) return "chip-clickable highlight-chip";
            if (IsSearchMatched(fieldId)) return "chip-clickable search-match-chip";
            return "chip-clickable";
        }

        #endregion

        #region View Models

        /// <summary>
        /// 搜索匹配项内部信息（不做持久化，仅运行时使用）
        /// </summary>
        private class MatchedItemInfo
        {
            /// <summary>字段ID</summary>
            public string FieldId { get; set; } = "";
            /// <summary>所属表单集ID（患者信息类型字段固定为 patient_basic_info）</summary>
            public string FormSetId { get; set; } = "";
            /// <summary>是否是患者信息类型字段（用于切换 tab 判断）</summary>
            public bool IsPatientField { get; set; }
        }

        /// <summary>
        /// One chip in the patient section; Question stays null when the field's value is not in
        /// QuestionDict.
        /// </summary>
        private class PatientFieldItem
        {
            public string FieldId { get; set; } = "";
            public string DisplayName { get; set; } = "";
            public form_question? Question { get; set; }
        }

        /// <summary>
        /// A tab in the left pane; after pruning it holds at least one form.
        /// </summary>
        private class FormSetDisplayModel
        {
            public string Id { get; set; } = "";
            public string Name { get; set; } = "";
            public List<FormDisplayModel> Forms { get; set; } = new();
        }

        /// <summary>
        /// A titled group inside a form set; after pruning it holds at least one card.
        /// </summary>
        private class FormDisplayModel
        {
            public string Id { get; set; } = "";
            public string Name { get; set; } = "";
            public List<CardDisplayModel> Cards { get; set; } = new();
        }

        /// <summary>
        /// A sub-group of questions under a form; kept only when it has at least one question.
        /// </summary>
        private class CardDisplayModel
        {
            public string Id { get; set; } = "";
            public string Name { get; set; } = "";
            public List<QuestionDisplayModel> Questions { get; set; } = new();
        }

        /// <summary>
        /// A selectable question chip; DataType is copied from the source question, or is empty
        /// when there is none.
        /// </summary>
        private class QuestionDisplayModel
        {
            public string Id { get; set; } = "";
            public string DisplayName { get; set; } = "";
            public string DataType { get; set; } = "";
            public form_question? SourceQuestion { get; set; }
        }

        #endregion
    }
}
