/*
 * Renders one form set as a two-pane Blazor component. The left pane lists the visible forms,
 * grouped into collapsible panels, each with a completion display and an audit-status badge or
 * menu, plus the submit, approve and reject buttons. The right pane renders the selected form
 * through DorrinorFormForm. Initialization subscribes to the form set service's completion and
 * value-change events, computes dynamic visibility, expands all groups, picks the focused or first
 * visible form and loads per-form audit states. Status changes write the patient event through a
 * short-lived DbContext, then update the in-memory event, the read-only flag and the shared task
 * counters. Disposal removes the event subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Components.Display;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace Dorrinor.FormSetLib.Slot.FormEngine
{
    /// <summary>
    /// Keeps all view state for one patient event's form set: the selection, expanded groups,
    /// per-form audit statuses, dynamic visibility and completion percentages. These are rebuilt
    /// from FormSetService and the database rather than received from the parent.
    /// </summary>
    public class DorrinorFormSetPC : Dorrinor.FormSetLib.Base.Base, IAsyncDisposable
    {
        /// <summary>
        /// Supplies PatientEvent, PatientEventID, the completion percentages, the required-question
        /// list and the card and question status lookups used throughout. The null! initializer
        /// means the component assumes the cascade is always present.
        /// </summary>
        [CascadingParameter(Name = "FormSetService"), EditorRequired]
        public Dorrinor.Core.FormSetDC.IFormsetService FormSetService { get; set; } = null!;

        /// <summary>
        /// Read only by the debug panel. Each operation type that has no entry simply gets no line
        /// there.
        /// </summary>
        [CascadingParameter(Name = "PerformanceMetrics")]
        public Dictionary<Dorrinor.Core.FormSetDC.PerformanceOperationType, Dorrinor.Core.FormSetDC.FormsetPerformanceMetrics>? PerformanceMetrics { get; set; }

        /// <summary>
        /// Its form_form collection drives grouping, visibility, selection and audit-state loading.
        /// Its form_question collection feeds HasVisibleQuestion.
        /// </summary>
        [Parameter, EditorRequired]
        public Dorrinor.Models.form_form_set FormSet { get; set; } = null!;

        /// <summary>
        /// Does not hide the submit button; it only disables it. Without it, SubmitFromHostAsync
        /// returns without doing anything.
        /// </summary>
        [Parameter]
        public bool HasEntryPermission { get; set; }

        /// <summary>
        /// Disables the approve button and the inline reject button, and gates ApproveFromHostAsync
        /// in the same silent way.
        /// </summary>
        [Parameter]
        public bool HasCheckPermission { get; set; }

        /// <summary>
        /// Keeps an "已审核" event editable in RecalcReadOnlyState and is one of the conditions of
        /// CanRejectReviewedEvent.
        /// </summary>
        [Parameter]
        public bool HasAdvancedReviewPermission { get; set; }

        /// <summary>
        /// Host-level switch only; the button also needs CanSubmitCurrentEvent to be true.
        /// </summary>
        [Parameter]
        public bool ShowSubmitButton { get; set; } = true;

        /// <summary>
        /// Host-level switch for the approve/reject pair; they also need the event to be in
        /// STATUS_PENDING_REVIEW.
        /// </summary>
        [Parameter]
        public bool ShowReviewButtons { get; set; } = true;

        /// <summary>
        /// Governs both the inline reject button next to approve and the separate return button for
        /// reviewed events.
        /// </summary>
        [Parameter]
        public bool ShowRejectButton { get; set; } = true;

        /// <summary>
        /// Picks the initially selected form when that form is visible; otherwise the first visible
        /// form is used. It must also equal the selected form's id for a question navigation target
        /// to be built.
        /// </summary>
        [Parameter]
        public Guid? FocusFormId { get; set; }

        /// <summary>
        /// Used only when FocusCardSubId is also set, as the starting card for ResolveRepeatCardId.
        /// </summary>
        [Parameter]
        public Guid? FocusCardId { get; set; }

        [Parameter]
        public Guid? FocusCardSubId { get; set; }

        /// <summary>
        /// Without it, BuildQuestionNavigationTarget returns null and no scroll-to-question
        /// happens.
        /// </summary>
        [Parameter]
        public Guid? FocusQuestionId { get; set; }

        /// <summary>
        /// Passed down as a fixed cascade named "CardHeaderActions"; descendants receive it but are
        /// not re-notified if it changes later.
        /// </summary>
        [Parameter]
        public Func<IFormsetService, Dorrinor.Models.form_card, Guid?, RenderFragment>? CardHeaderActions { get; set; }

        /// <summary>
        /// Besides feeding EffectiveIsPreviewMode, it also suppresses the debug panel.
        /// </summary>
        [Parameter]
        public bool IsPreview { get; set; }

        /// <summary>
        /// When non-null, it replaces the computed read-only state entirely, whether that value is
        /// true or false; see RecalcReadOnlyState.
        /// </summary>
        [CascadingParameter(Name = "IsReadOnly")]
        private bool? IsReadOnlyOverride { get; set; }

        // 有效预览模式（沉淀为单一布尔）：预览页为 true；详情模式使用 IsReadOnlyEvent（已审核时的只读场景）
        private bool EffectiveIsPreviewMode => IsPreviewMode || IsPreview || IsReadOnlyEvent;

        /// <summary>
        /// Invoked after the new status is saved (and, on the host path, after commit), but before
        /// the in-memory event and counters are updated.
        /// </summary>
        [Parameter]
        public EventCallback<SubmitOperationLogArgs> OnSubmitted { get; set; }

        /// <summary>发送审核通过回调，用于继续完成流程后续处理（如加入排队）</summary>
        [Parameter]
        public EventCallback<SubmitOperationLogArgs> OnApproved { get; set; }

        /// <summary>发送审核驳回回调，用于继续完成流程后续处理（如加入排队）</summary>
        [Parameter]
        public EventCallback<SubmitOperationLogArgs> OnRejected { get; set; }

        [Inject] private ILogger<DorrinorFormSetPC> _logger { get; set; } = null!;
        [Inject] private ILoggerFactory inj_loggerFactory { get; set; } = null!;
        [Inject] private IJSRuntime inj_jsRuntime { get; set; } = null!;
        [Inject] private ISnackbar inj_snackbar { get; set; } = null!;
        [Inject] private IDialogService inj_dialogService { get; set; } = null!;
        [Inject] private IStaticDataService inj_staticDataService { get; set; } = null!;
        [Inject] private IConfiguration inj_configuration { get; set; } = null!;
        /// <summary>
        /// Every database operation below creates and disposes its own context, so no context
        /// outlives a single handler.
        /// </summary>
        [Inject] private IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = null!;

        /// <summary>
        /// Recomputed on every parameter set and after each status change. It feeds two cascades,
        /// the readonly-mode CSS class and the choice between plain badges and status menus in the
        /// form list.
        /// </summary>
        private bool IsReadOnlyEvent { get; set; }

        /// <summary>
        /// Null renders the placeholder text. The id is also used as the render key of the content
        /// container, so switching forms recreates the right pane.
        /// </summary>
        private Dorrinor.Models.form_form? _selectedForm;
        /// <summary>
        /// Built once during initialization for the initially selected form. OnAfterRenderAsync
        /// flips its Handled flag so the scroll runs at most once.
        /// </summary>
        private QuestionNavigationTarget? _questionNavigationTarget;

        /// <summary>
        /// True only for an "已审核" event that is not read-only, for a user with advanced review
        /// permission. This is the condition for showing the red return button.
        /// </summary>
        private bool CanRejectReviewedEvent => FormSetService?.PatientEvent?.event_status == "已审核"
            && !IsReadOnlyEvent
            && HasAdvancedReviewPermission;

        /// <summary>
        /// Statuses from which a submit is allowed. A null PatientEvent makes the pattern fail, so
        /// the result is false.
        /// </summary>
        private bool CanSubmitCurrentEvent => FormSetService.PatientEvent?.event_status is
            "未完成" or "进行中" or "审核不通过";

        /// <summary>
        /// Uses the same "待审核" constant that also serves as a per-form audit status.
        /// </summary>
        private bool CanApproveCurrentEvent => FormSetService.PatientEvent?.event_status == STATUS_PENDING_REVIEW;

        /// <summary>
        /// Nests four cascading values around BuildLayout. Sequence numbers 0–16 continue across
        /// the nested lambdas because all of them belong to this one method, and Blazor diffs by
        /// these numbers.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // 是否为预览模式（统一沉淀为布尔语义）
            builder.OpenComponent<CascadingValue<bool>>(0);
            // Three bool-typed cascades are stacked here, so each carries a Name; a descendant
            // must request the matching name to get the intended value.
            builder.AddComponentParameter(1, "Name", "IsPreviewMode");
            builder.AddComponentParameter(2, "Value", EffectiveIsPreviewMode);
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(readOnlyEventBuilder =>
            {
                readOnlyEventBuilder.OpenComponent<CascadingValue<bool>>(4);
                readOnlyEventBuilder.AddComponentParameter(5, "Name", "IsReadOnlyEvent");
                readOnlyEventBuilder.AddComponentParameter(6, "Value", IsReadOnlyEvent);
                readOnlyEventBuilder.AddComponentParameter(7, "ChildContent", (RenderFragment)(readOnlyBuilder =>
                {
                    readOnlyBuilder.OpenComponent<CascadingValue<bool?>>(8);
                    readOnlyBuilder.AddComponentParameter(9, "Name", "IsReadOnly");
                    // Carries the same value as IsReadOnlyEvent, but typed bool? and named
                    // "IsReadOnly". Any descendant declaring that cascade, as IsReadOnlyOverride
                    // does, receives it.
                    readOnlyBuilder.AddComponentParameter(10, "Value", IsReadOnlyEvent);
                    readOnlyBuilder.AddComponentParameter(11, "ChildContent", (RenderFragment)(actionsBuilder =>
                    {
                        actionsBuilder.OpenComponent<CascadingValue<Func<IFormsetService, Dorrinor.Models.form_card, Guid?, RenderFragment>>>(12);
                        actionsBuilder.AddComponentParameter(13, "Name", "CardHeaderActions");
                        actionsBuilder.AddComponentParameter(14, "Value", CardHeaderActions);
                        // A fixed cascade is not tracked for changes, so consumers read the
                        // delegate once and are not re-rendered through the cascade.
                        actionsBuilder.AddComponentParameter(15, "IsFixed", true);
                        actionsBuilder.AddComponentParameter(16, "ChildContent", (RenderFragment)BuildLayout);
                        actionsBuilder.CloseComponent();
                    }));
                    readOnlyBuilder.CloseComponent();
                }));
                readOnlyEventBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Lays out a flex row with the form list on the left and the form content on the right.
        /// When FormSet is null, only the empty outer div is emitted.
        /// </summary>
        private void BuildLayout(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "style", "display: flex; width: 100%; height: 100%; position: relative;gap:10px");
            if (FormSet != null)
            {
                // 表单列表
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "form-list-container");

                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "form-list-header");
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "completion-summary-row");
                builder.AddMarkupContent(8, "<span class=\"completion-summary-title\">全量数据完整度</span>");
                builder.OpenElement(9, "span");
                builder.AddAttribute(10, "class", "completion-summary-value");
                // The display strings are kept by RecalcOverallPercent already formatted as
                // "0.00", so the markup just appends "%".
                builder.AddContent(11, _overallPercentDisplay);
                builder.AddContent(12, "%");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "completion-summary-row completion-summary-row-core");
                builder.AddMarkupContent(15, "<span class=\"completion-summary-title\">核心数据完整度</span>");
                builder.OpenElement(16, "span");
                builder.AddAttribute(17, "class", "completion-summary-value");
                builder.AddContent(18, _coreOverallPercentDisplay);
                builder.AddContent(19, "%");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // 开发调试：显示FSID和PEID
                if (ShowDebugInfo && !IsPreview)
                {
                    // BuildDebugInfo restarts its sequence numbers at 0. The region gives it its
                    // own numbering scope so those numbers do not clash with this method's.
                    builder.OpenRegion(20);
                    BuildDebugInfo(builder);
                    builder.CloseRegion();
                }

                if (FormSet.form_form != null)
                {
                    // 自定义分组的面板列表
                    var groupedForms = FormSet.form_form
                        .Where(f => !f.is_hidden && _formDynamicVisibility.GetValueOrDefault(f.id, true))
                        .OrderBy(f => f.sort_index)
                        .GroupBy(f => f.group_name)
                        .Select(g => new
                        {
                            GroupName = g.Key,
                            Forms = g.OrderBy(f => f.sort_index).ToList(),
                            MinSort = g.Min(f => f.sort_index)
                        })
                        .OrderBy(g => g.MinSort)
                        .ThenBy(g => g.GroupName);

                    builder.OpenElement(21, "div");
                    builder.AddAttribute(22, "class", "form-list-content");
                    foreach (var group in groupedForms)
                    {
                        // 没有分组名的，直接显示
                        if (string.IsNullOrEmpty(group.GroupName))
                        {
                            foreach (var form in group.Forms)
                            {
                                builder.OpenRegion(23);
                                // The trailing space lets BuildFormItem append "active" directly
                                // to the class list.
                                BuildFormItem(builder, form, "form-item form-item-alone ");
                                builder.CloseRegion();
                            }
                        }
                        else
                        {
                            var groupName = group.GroupName;
                            builder.OpenElement(24, "div");
                            // A collapsed group keeps its header but gets the hidden class, and
                            // its content block below is not rendered at all.
                            builder.AddAttribute(25, "class", "expansion-panel " + (!_expandedGroups.Contains(groupName) ? "expansion-panel-hidden" : ""));
                            builder.OpenElement(26, "div");
                            builder.AddAttribute(27, "class", "expansion-panel-header");
                            // The header div and the icon button inside it both call ToggleGroup
                            // with the captured group name.
                            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleGroup(groupName)));
                            builder.OpenComponent<MudIconButton>(29);
                            builder.AddComponentParameter(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleGroup(groupName)));
                            builder.AddComponentParameter(31, "Icon", _expandedGroups.Contains(groupName)
                                ? "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M7 10l5 5 5-5z\"/>"
                                : "<path d=\"M10 17l5-5-5-5v10z\"/><path d=\"M0 24V0h24v24H0z\" fill=\"none\"/>");
                            builder.AddComponentParameter(32, "Size", Size.Small);
                            builder.AddComponentParameter(33, "Class", "pa-0");
                            builder.CloseComponent();
                            builder.OpenElement(34, "div");
                            builder.AddAttribute(35, "class", "group-header");
                            builder.OpenElement(36, "span");
                            builder.AddContent(37, groupName);
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.CloseElement();
                            // Content exists only while the group is expanded, so a collapsed
                            // group's CompletionPercentageDisplay components are removed from the
                            // tree.
                            if (_expandedGroups.Contains(groupName))
                            {
                                builder.OpenElement(38, "div");
                                builder.AddAttribute(39, "class", "expansion-panel-content");
                                foreach (var form in group.Forms)
                                {
                                    builder.OpenRegion(40);
                                    BuildFormItem(builder, form, "form-item ");
                                    builder.CloseRegion();
                                }
                                builder.CloseElement();
                            }
                            builder.CloseElement();
                        }
                    }
                    builder.CloseElement();

                    builder.OpenElement(41, "div");
                    builder.AddAttribute(42, "class", "d-flex justify-content-center align-content-center pt-2 gap-2");
                    // Example: an event in "进行中" with ShowSubmitButton true shows the button, and
                    // it stays disabled for a user without entry permission.
                    if (ShowSubmitButton && CanSubmitCurrentEvent)
                    {
                        builder.OpenComponent<MudButton>(43);
                        builder.AddComponentParameter(44, "Variant", Variant.Filled);
                        builder.AddComponentParameter(45, "Color", Color.Primary);
                        builder.AddComponentParameter(46, "Style", "width: 90%;");
                        builder.AddComponentParameter(47, "Disabled", !HasEntryPermission);
                        builder.AddComponentParameter(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSubmitAsync));
                        builder.AddComponentParameter(49, "ChildContent", (RenderFragment)(content => content.AddContent(0, "提交")));
                        builder.CloseComponent();
                    }
                    // Approve appears only while the event is "待审核". The reject button nested
                    // under it shares the same status condition and permission.
                    if (ShowReviewButtons && CanApproveCurrentEvent)
                    {
                        builder.OpenComponent<MudButton>(50);
                        builder.AddComponentParameter(51, "Variant", Variant.Filled);
                        builder.AddComponentParameter(52, "Color", Color.Primary);
                        builder.AddComponentParameter(53, "Style", "width: 106px;");
                        builder.AddComponentParameter(54, "Disabled", !HasCheckPermission);
                        builder.AddComponentParameter(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnApproveAsync));
                        builder.AddComponentParameter(56, "ChildContent", (RenderFragment)(content => content.AddContent(0, "审核通过")));
                        builder.CloseComponent();
                        if (ShowRejectButton)
                        {
                            builder.OpenComponent<MudButton>(57);
                            builder.AddComponentParameter(58, "Variant", Variant.Outlined);
                            builder.AddComponentParameter(59, "Style", "width: 106px;");
                            builder.AddComponentParameter(60, "Disabled", !HasCheckPermission);
                            builder.AddComponentParameter(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRejectAsync));
                            builder.AddComponentParameter(62, "ChildContent", (RenderFragment)(content => content.AddContent(0, "审核不通过")));
                            builder.CloseComponent();
                        }
                    }
                    // Covers the "已审核" case: a user with advanced permission on a non-read-only
                    // event gets a return button. It calls the same OnRejectAsync, which moves the
                    // event to "审核不通过".
                    if (ShowRejectButton && CanRejectReviewedEvent)
                    {
                        builder.OpenComponent<MudButton>(63);
                        builder.AddComponentParameter(64, "Variant", Variant.Filled);
                        builder.AddComponentParameter(65, "Color", Color.Error);
                        builder.AddComponentParameter(66, "Style", "width: 90%;");
                        builder.AddComponentParameter(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRejectAsync));
                        builder.AddComponentParameter(68, "ChildContent", (RenderFragment)(content => content.AddContent(0, "退回")));
                        builder.CloseComponent();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();

                // 表单内容容器
                builder.OpenElement(69, "div");
                // The readonly-mode class follows IsReadOnlyEvent, and inline-edit-active follows
                // the flag reported by the child form.
                builder.AddAttribute(70, "class", "form-content-container " + (IsReadOnlyEvent ? "readonly-mode" : "") + " " + (_isKeyInlineEditActive ? "inline-edit-active" : ""));
                builder.AddAttribute(71, "style", "position: relative;");
                // Keying the container by the selected form id makes Blazor discard and rebuild
                // the right pane on every selection change instead of patching the previous form's
                // tree.
                builder.SetKey(_selectedForm?.id);
                if (_selectedForm != null)
                {
                    // Fixed cascade of a reference-type target. Consumers keep the same instance,
                    // so a later change to Handled on it is seen by them without any re-cascade.
                    builder.OpenComponent<CascadingValue<QuestionNavigationTarget?>>(72);
                    builder.AddComponentParameter(73, "Value", _questionNavigationTarget);
                    builder.AddComponentParameter(74, "IsFixed", true);
                    builder.AddComponentParameter(75, "ChildContent", (RenderFragment)(formBuilder =>
                    {
                        formBuilder.OpenComponent<DorrinorFormForm>(76);
                        formBuilder.AddComponentParameter(77, "Form", _selectedForm);
                        // The child form reports its inline edit visibility here.
                        // HandleKeyInlineEditVisibleChanged stores it and re-renders to toggle the
                        // CSS class.
                        formBuilder.AddComponentParameter(78, "OnKeyInlineEditVisibleChanged", EventCallback.Factory.Create<bool>(this, HandleKeyInlineEditVisibleChanged));
                        formBuilder.SetKey(_selectedForm.id);
                        formBuilder.CloseComponent();
                    }));
                    builder.CloseComponent();
                }
                else
                {
                    builder.AddMarkupContent(79, "<div class=\"form-content-placeholder\">\n                    请从左侧选择需要填写的评估表\n                </div>");
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Shows the two ids, then up to four timing lines in a fixed order. Operation types
        /// missing from PerformanceMetrics are skipped.
        /// </summary>
        private void BuildDebugInfo(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "debug-info-container");

            builder.OpenRegion(2);
            BuildDebugItem(builder, "FSID", FormSet.id.ToString(), null);
            builder.CloseRegion();

            builder.OpenRegion(3);
            BuildDebugItem(builder, "PEID", FormSetService.PatientEventID.ToString(), null);
            builder.CloseRegion();

            // 性能统计显示
            if (PerformanceMetrics != null)
            {
                // Each line sits in its own region because BuildDebugItem numbers its frames from
                // 0 every time it is called.
                if (PerformanceMetrics.TryGetValue(Dorrinor.Core.FormSetDC.PerformanceOperationType.Initialization, out var initMetrics))
                {
                    builder.OpenRegion(4);
                    BuildDebugItem(builder, "初始化", FormatElapsed(initMetrics), GetMetadataDisplay(initMetrics));
                    builder.CloseRegion();
                }
                if (PerformanceMetrics.TryGetValue(Dorrinor.Core.FormSetDC.PerformanceOperationType.DataCreation, out var dataMetrics))
                {
                    builder.OpenRegion(5);
                    BuildDebugItem(builder, "数据创建", FormatElapsed(dataMetrics), GetMetadataDisplay(dataMetrics));
                    builder.CloseRegion();
                }
                if (PerformanceMetrics.TryGetValue(Dorrinor.Core.FormSetDC.PerformanceOperationType.RuleExecution, out var ruleMetrics))
                {
                    builder.OpenRegion(6);
                    BuildDebugItem(builder, "规则执行", FormatElapsed(ruleMetrics), GetMetadataDisplay(ruleMetrics));
                    builder.CloseRegion();
                }
                if (PerformanceMetrics.TryGetValue(Dorrinor.Core.FormSetDC.PerformanceOperationType.CompletionCalculation, out var completionMetrics))
                {
                    builder.OpenRegion(7);
                    BuildDebugItem(builder, "完成度计算", FormatElapsed(completionMetrics), GetMetadataDisplay(completionMetrics));
                    builder.CloseRegion();
                }
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Formats with two decimals in the current culture. For example, 12 becomes "12.00ms" and
        /// 1234 becomes "1234.00ms", since "F2" adds no group separators.
        /// </summary>
        private static string FormatElapsed(Dorrinor.Core.FormSetDC.FormsetPerformanceMetrics metrics)
        {
            return ((double)metrics.ElapsedMilliseconds).ToString("F2") + "ms";
        }

        /// <summary>
        /// Emits a label/value line, and a second metadata line only when metadata is non-empty.
        /// GetMetadataDisplay returns string.Empty when there is nothing to show.
        /// </summary>
        private static void BuildDebugItem(RenderTreeBuilder builder, string label, string value, string? metadata)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "debug-info-item");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "debug-line");
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "debug-label");
            builder.AddContent(6, label);
            builder.CloseElement();
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "debug-value");
            builder.AddContent(9, value);
            builder.CloseElement();
            builder.CloseElement();
            if (!string.IsNullOrEmpty(metadata))
            {
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "debug-metadata");
                builder.AddContent(12, metadata);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Numbers its frames from 0, so callers wrap it in a region. A click anywhere on the row
        /// selects the form. "active" is appended to the caller's class string when this form is
        /// the selected one.
        /// </summary>
        private void BuildFormItem(RenderTreeBuilder builder, Dorrinor.Models.form_form form, string itemClass)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", itemClass + (_selectedForm?.id == form.id ? "active" : ""));
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowForm(form, 0)));
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "form-itemTop");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "form-item-content");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "style", "display: flex; align-items: center; gap: 8px;");
            // 审核状态图标（只读模式直接显示，否则显示菜单触发）
            if (IsReadOnlyEvent)
            {
                // In read-only mode the badge is plain, with no menu, so per-form status cannot be
                // changed.
                builder.OpenRegion(9);
                BuildAuditStatusBadge(builder, form.id);
                builder.CloseRegion();
            }
            else
            {
                builder.OpenComponent<MudMenu>(10);
                // Stops the click from bubbling to the row's onclick, so opening the status menu
                // does not also select the form.
                builder.AddEventStopPropagationAttribute(11, "onclick", true);
                builder.AddComponentParameter(12, "Dense", true);
                builder.AddComponentParameter(13, "Class", "form-status-menu");
                // The activator is the current status badge, so the menu opens from the icon the
                // user already sees.
                builder.AddComponentParameter(14, "ActivatorContent", (RenderFragment)(activator => BuildAuditStatusBadge(activator, form.id)));
                builder.AddComponentParameter(15, "ChildContent", (RenderFragment)(menu =>
                {
                    // Lists the four per-form statuses in a fixed order. Each call is wrapped in a
                    // region because BuildStatusMenuItem restarts numbering at 0.
                    menu.OpenRegion(0);
                    BuildStatusMenuItem(menu, form.id, STATUS_PENDING_ENTRY);
                    menu.CloseRegion();
                    menu.OpenRegion(1);
                    BuildStatusMenuItem(menu, form.id, STATUS_PENDING_REVIEW);
                    menu.CloseRegion();
                    menu.OpenRegion(2);
                    BuildStatusMenuItem(menu, form.id, STATUS_APPROVED);
                    menu.CloseRegion();
                    menu.OpenRegion(3);
                    BuildStatusMenuItem(menu, form.id, STATUS_REJECTED);
                    menu.CloseRegion();
                }));
                builder.CloseComponent();
            }
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "item-name");
            builder.AddAttribute(18, "title", form.name);
            builder.AddContent(19, form.name);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            // 完成度显示 - 垂直居中，确保动态刷新时居中显示和独立性
            builder.OpenComponent<CompletionPercentageDisplay>(20);
            builder.AddComponentParameter(21, "FormId", form.id);
            // Keying by form id keeps each completion display bound to its form when visibility
            // changes reorder or regroup the list.
            builder.SetKey(form.id);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Reads the status from the cached map. An unknown or missing status falls back to the
        /// pending-entry class and icon.
        /// </summary>
        private void BuildAuditStatusBadge(RenderTreeBuilder builder, Guid formId)
        {
            var status = GetFormAuditStatus(formId);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "form-audit-status " + GetStatusClass(status));
            builder.OpenComponent<MudIcon>(2);
            builder.AddComponentParameter(3, "Icon", GetStatusIcon(status));
            builder.AddComponentParameter(4, "Size", Size.Small);
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// Selecting an item writes straight to the database through SetFormAuditStatus, with no
        /// confirmation dialog. The item shows the raw status text next to its icon.
        /// </summary>
        private void BuildStatusMenuItem(RenderTreeBuilder builder, Guid formId, string status)
        {
            builder.OpenComponent<MudMenuItem>(0);
            builder.AddComponentParameter(1, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFormAuditStatus(formId, status)));
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(3, "div");
                content.AddAttribute(4, "style", "display: flex; align-items: center; gap: 8px;");
                content.OpenElement(5, "div");
                content.AddAttribute(6, "class", "status-icon " + GetStatusClass(status));
                content.OpenComponent<MudIcon>(7);
                content.AddComponentParameter(8, "Icon", GetStatusIcon(status));
                content.AddComponentParameter(9, "Size", Size.Small);
                content.CloseComponent();
                content.CloseElement();
                content.OpenElement(10, "span");
                content.AddContent(11, status);
                content.CloseElement();
                content.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Entry point for a host that must write its own audit record atomically with the status
        /// change. The order is: guard, confirm, open context and transaction, save status, call
        /// the writer, commit, then CompleteStatusChangeAsync.
        /// </summary>
        public async Task SubmitFromHostAsync(
            Func<IFormsetService, string?, string?, object?, object?, Task> statusAuditWriter)
        {
            // Permission or status failures return silently, before the null check, so a
            // disallowed call never reports a missing writer.
            if (!HasEntryPermission || !CanSubmitCurrentEvent) return;
            // Sits outside the try, so a null writer throws ArgumentNullException to the host
            // instead of being turned into a snackbar.
            ArgumentNullException.ThrowIfNull(statusAuditWriter);

            try
            {
                // Returns false both when required questions are unanswered (after scrolling to
                // the first one) and when the user cancels.
                if (!await ConfirmSubmitAsync()) return;

                await using var dbContext = await ContextFactory.CreateDbContextAsync();
                await using var transaction = await dbContext.Database.BeginTransactionAsync();
                // SaveChangesAsync runs inside the open transaction, so the new status stays
                // uncommitted until CommitAsync below.
                var result = await SavePatientEventStatusAsync(dbContext, STATUS_PENDING_REVIEW);
                if (result != null)
                {
                    // The connection and transaction are passed as objects so the writer can
                    // enlist its own commands in the same transaction. If the writer throws, the
                    // catch runs and the undisposed-uncommitted EF transaction is rolled back on
                    // disposal, discarding the status change too.
                    await statusAuditWriter(
                        FormSetService,
                        result.OldStatus,
                        result.NewStatus,
                        dbContext.Database.GetDbConnection(),
                        transaction.GetDbTransaction());
                    await transaction.CommitAsync();
                    // Runs only after commit, so callbacks, cached counters and the UI reflect a
                    // status that is already stored.
                    await CompleteStatusChangeAsync(
                        result.PatientId,
                        result.PatientEventId,
                        result.OldStatus,
                        result.NewStatus,
                        OnSubmitted,
                        "表单已提交审核",
                        "提交成功");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "宿主提交表单失败: {PatientEventId}", FormSetService.PatientEventID);
                inj_snackbar.Add($"提交失败：{ex.Message}", Severity.Error);
            }
        }

        /// <summary>
        /// Same sequence as SubmitFromHostAsync, but gated by check permission and a "待审核" event,
        /// with "已审核" as the target status.
        /// </summary>
        public async Task ApproveFromHostAsync(
            Func<IFormsetService, string?, string?, object?, object?, Task> statusAuditWriter)
        {
            if (!HasCheckPermission || !CanApproveCurrentEvent) return;
            ArgumentNullException.ThrowIfNull(statusAuditWriter);

            try
            {
                if (!await ConfirmApproveAsync()) return;

                await using var dbContext = await ContextFactory.CreateDbContextAsync();
                await using var transaction = await dbContext.Database.BeginTransactionAsync();
                var result = await SavePatientEventStatusAsync(dbContext, "已审核");
                if (result != null)
                {
                    await statusAuditWriter(
                        FormSetService,
                        result.OldStatus,
                        result.NewStatus,
                        dbContext.Database.GetDbConnection(),
                        transaction.GetDbTransaction());
                    await transaction.CommitAsync();
                    await CompleteStatusChangeAsync(
                        result.PatientId,
                        result.PatientEventId,
                        result.OldStatus,
                        result.NewStatus,
                        OnApproved,
                        "表单审核通过",
                        "审核通过");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "宿主审核通过失败: {PatientEventId}", FormSetService.PatientEventID);
                inj_snackbar.Add($"操作失败：{ex.Message}", Severity.Error);
            }
        }

        private async Task<bool> ConfirmSubmitAsync()
        {
            // The required-answer check comes first; the confirmation dialog is only shown once
            // every required question has a value.
            var unfilledQuestions = FormSetService.GetNoAnswerRequiredQuestionList();
            if (unfilledQuestions.Count > 0)
            {
                inj_snackbar.Add("请检查必填项是否填写完整", Severity.Error);
                await ScrollToFirstRequiredQuestionAsync(unfilledQuestions);
                return false;
            }

            var result = await inj_dialogService.ShowMessageBox(
                "确认",
                "确定要提交此表单吗？提交后将进入审核流程。",
                yesText: "确定",
                cancelText: "取消");
            // ShowMessageBox yields bool?. Only an explicit true confirms; cancel (false) and
            // closing the dialog (null) both abort.
            return result is true;
        }

        private async Task<bool> ConfirmApproveAsync()
        {
            var result = await inj_dialogService.ShowMessageBox(
                "确认",
                "确定要通过此表单的审核吗？",
                yesText: "确定",
                cancelText: "取消");
            return result is true;
        }

        /// <summary>
        /// Loads the tracked patient_event row by PatientEventID, overwrites event_status, saves,
        /// and returns the old/new pair for logging and callbacks. A missing row shows a snackbar
        /// and returns null, which makes both callers skip the rest.
        /// </summary>
        private async Task<SubmitOperationLogArgs?> SavePatientEventStatusAsync(
            CubeDbContext dbContext,
            string newStatus)
        {
            var patientEvent = await dbContext.patient_event
                .FirstOrDefaultAsync(p => p.id == FormSetService.PatientEventID);
            if (patientEvent == null)
            {
                inj_snackbar.Add("未找到患者事件数据", Severity.Error);
                return null;
            }

            var oldStatus = patientEvent.event_status;
            patientEvent.event_status = newStatus;
            await dbContext.SaveChangesAsync();

            return new SubmitOperationLogArgs
            {
                PatientId = patientEvent.patient_id,
                PatientEventId = patientEvent.id,
                OldStatus = oldStatus,
                NewStatus = newStatus
            };
        }

        /// <summary>
        /// Invokes the host callback first, then updates the in-memory event, read-only state,
        /// shared counters, log, snackbar and render. Example: approving as a user without advanced
        /// permission sets "已审核", and RecalcReadOnlyState then turns IsReadOnlyEvent true, so the
        /// status menus become plain badges on the next render.
        /// </summary>
        private async Task CompleteStatusChangeAsync(
            Guid patientId,
            Guid patientEventId,
            string oldStatus,
            string newStatus,
            EventCallback<SubmitOperationLogArgs> callback,
            string logMessage,
            string successMessage)
        {
            if (callback.HasDelegate)
            {
                await callback.InvokeAsync(new SubmitOperationLogArgs
                {
                    PatientId = patientId,
                    PatientEventId = patientEventId,
                    OldStatus = oldStatus,
                    NewStatus = newStatus
                });
            }

            // Keeps the service's cached event in step with the database. Without this, the Can*
            // properties and RecalcReadOnlyState would still see the old status.
            FormSetService.PatientEvent!.event_status = newStatus;
            RecalcReadOnlyState();
            UpdateShareData(newStatus, oldStatus);
            _logger.LogInformation("{LogMessage}，Patient_Event_Id: {PatientEventId}", logMessage, patientEventId);
            inj_snackbar.Add(successMessage, Severity.Success);
            StateHasChanged();
        }

        // 重新计算只读状态，避免权限或状态更新时仅在页面初始化阶段计算一次
        private void RecalcReadOnlyState()
        {
            var eventStatus = FormSetService?.PatientEvent?.event_status;
            var old = IsReadOnlyEvent;
            // "已归档" is always read-only. "已审核" is read-only unless the user has advanced review
            // permission, and every other status is editable. For example, "已审核" with
            // HasAdvancedReviewPermission=false gives true.
            var derived = eventStatus == "已归档" || (eventStatus == "已审核" && !HasAdvancedReviewPermission);

            // CascadingParameter 非空时覆盖只读状态（用于 FormTest 等页面强制只读）
            IsReadOnlyEvent = IsReadOnlyOverride ?? derived;
            _logger.LogDebug("RecalcReadOnlyState: eventStatus={Status}, HasAdvancedReviewPermission={Permission}, IsReadOnlyOverride={Override}, IsReadOnlyEvent={Old}->{New}",
                eventStatus, HasAdvancedReviewPermission, IsReadOnlyOverride, old, IsReadOnlyEvent);
        }

        // 每次参数进入组件时刷新一次（处理权限/状态变化且未重建组件实例的场景）
        protected override Task OnParametersSetAsync()
        {
            // Runs on every parent re-render, so permission or status changes take effect without
            // recreating the component.
            RecalcReadOnlyState();
            return base.OnParametersSetAsync();
        }

        private decimal _overallPercent;
        private decimal _coreOverallPercent;
        /// <summary>
        /// Preset to "0.00" so the header shows 0.00% until the first RecalcOverallPercent call.
        /// </summary>
        private string _overallPercentDisplay = "0.00";
        private string _coreOverallPercentDisplay = "0.00";

        /// <summary>
        /// Handler for OnCompletionPercentageChanged, also called once at initialization. It reads
        /// both percentages from the service and re-renders only when at least one has changed.
        /// </summary>
        private void RecalcOverallPercent()
        {
            if (FormSetService == null) return;
            var percent = FormSetService.GetFormSetCompletedPercent();
            var corePercent = GetFormSetCompletedPercentNew();
            if (percent != _overallPercent || corePercent != _coreOverallPercent)
            {
                _overallPercent = percent;
                _overallPercentDisplay = _overallPercent.ToString("0.00");
                _coreOverallPercent = corePercent;
                _coreOverallPercentDisplay = _coreOverallPercent.ToString("0.00");
                // InvokeAsync schedules the render on the component's dispatcher, which allows
                // this handler to run from a service event. The returned task is not awaited.
                InvokeAsync(StateHasChanged);
            }
        }

        private decimal GetFormSetCompletedPercentNew()
        {
            return FormSetService!.GetFormSetCompletedPercentNew();
        }

        /// <summary>
        /// Holds the names of expanded groups. A name that is absent means collapsed, and
        /// ToggleGroup flips membership.
        /// </summary>
        private HashSet<string> _expandedGroups = new(); // 展开的分组
        /// <summary>
        /// Filled by LoadFormAuditStatuses and SetFormAuditStatus. GetFormAuditStatus treats a
        /// missing id as pending entry.
        /// </summary>
        private Dictionary<Guid, string> _formAuditStatuses = new(); // 表单审核状态：formId -> status
        /// <summary>
        /// Result of HasVisibleQuestion per non-hidden form. Lookups default to true, so a form not
        /// yet evaluated is shown.
        /// </summary>
        private Dictionary<Guid, bool> _formDynamicVisibility = new();

        // 常量定义
        private const string STATUS_PENDING_ENTRY = "待录入";
        /// <summary>
        /// Serves as both a per-form audit status and the patient event status after submit. The
        /// other event statuses are written as literals.
        /// </summary>
        private const string STATUS_PENDING_REVIEW = "待审核";
        private const string STATUS_APPROVED = "通过";
        private const string STATUS_REJECTED = "不通过";

        /// <summary>
        /// Subscriptions and the first visibility pass run before the grouping and selection below,
        /// so those filters already see the computed visibility.
        /// </summary>
        protected override async Task OnPageInitializedAsync()
        {
            await base.OnPageInitializedAsync();
            _logger.LogWarning($"DorrinorFormSetPC - {FormSet.name} - {FormSet.id} 初始化");

            if (FormSetService != null)
            {
                // Both handlers must be removed again in OnPageDisposedAsync; otherwise the
                // service keeps calling into this disposed component.
                FormSetService.OnCompletionPercentageChanged += RecalcOverallPercent;
                FormSetService.OnQuestionValueChangedInForm += HandleQuestionValueChangedForFormVisibility;
                RecalcOverallPercent();
                RefreshFormDynamicVisibility();
            }

            // 兜底：初始化期间若暂为 null，再跑一次保险
            RecalcReadOnlyState();
            if (FormSet.form_form != null)
            {
                // 初始化所有分组为展开状态
                var allForms = FormSet.form_form
                    .Where(f => !f.is_hidden && _formDynamicVisibility.GetValueOrDefault(f.id, true))
                    .ToList();
                var allGroups = allForms.Select(f => f.group_name).Where(g => !string.IsNullOrEmpty(g)).Distinct();
                _expandedGroups = new HashSet<string>(allGroups);

                var firstForm = FormSet.form_form
                    .Where(f => !f.is_hidden && _formDynamicVisibility.GetValueOrDefault(f.id, true))
                    .OrderBy(f => f.sort_index)
                    .ToList();
                if (firstForm.Any())
                {
                    // Example: FocusFormId matches a visible form, so that form is selected. If it
                    // matches none, the null falls through to the first form by sort_index.
                    _selectedForm = FocusFormId.HasValue
                        ? firstForm.FirstOrDefault(form => form.id == FocusFormId.Value)
                        : null;
                    _selectedForm ??= firstForm.First();
                    // Yields null unless the selected form is the focused form and a question id
                    // was given.
                    _questionNavigationTarget = BuildQuestionNavigationTarget(_selectedForm);
                }
            }

            // 加载表单审核状态
            await LoadFormAuditStatuses();
        }

        // 加载表单审核状态
        private async Task LoadFormAuditStatuses()
        {
            try
            {
                if (FormSet.form_form == null) return;

                // Dynamically invisible forms are included here; only is_hidden forms are
                // excluded.
                var formIds = FormSet.form_form.Where(f => !f.is_hidden).Select(f => f.id).ToList();

                await using var dbContext = await ContextFactory.CreateDbContextAsync();

                var auditStates = await dbContext.patient_event_form_audit_state
                    .Where(pas => pas.patient_event_id == FormSetService.PatientEventID && formIds.Contains(pas.form_id))
                    .ToListAsync();

                // Cleared only after the query has succeeded, so a failed query leaves the
                // previous statuses in place.
                _formAuditStatuses.Clear();

                foreach (var form in FormSet.form_form.Where(f => !f.is_hidden).ToList())
                {
                    // If several rows exist for one form, the first one returned is used.
                    var audit = auditStates.FirstOrDefault(a => a.form_id == form.id);
                    _formAuditStatuses[form.id] = audit?.audit_status ?? STATUS_PENDING_ENTRY;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "加载表单审核状态失败");
            }
        }

        // 获取表单审核状态
        private string GetFormAuditStatus(Guid formId)
        {
            return _formAuditStatuses.TryGetValue(formId, out var status) ? status : STATUS_PENDING_ENTRY;
        }

        // 获取状态样式类
        private string GetStatusClass(string status)
        {
            // Any status outside the four constants gets the pending-entry class.
            return status switch
            {
                STATUS_PENDING_ENTRY => "status-pending-entry",
                STATUS_PENDING_REVIEW => "status-pending-review",
                STATUS_APPROVED => "status-approved",
                STATUS_REJECTED => "status-rejected",
                _ => "status-pending-entry"
            };
        }

        // 获取状态图标
        private string GetStatusIcon(string status)
        {
            // The default arm repeats the pending-entry markup, so unknown statuses look like
            // pending entry.
            return status switch
            {
                STATUS_PENDING_ENTRY => "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M3,10h11v2H3V10z M3,8h11V6H3V8z M3,16h7v-2H3V16z M18.01,12.87l0.71-0.71c0.39-0.39,1.02-0.39,1.41,0l0.71,0.71 c0.39,0.39,0.39,1.02,0,1.41l-0.71,0.71L18.01,12.87z M17.3,13.58l-5.3,5.3V21h2.12l5.3-5.3L17.3,13.58z\"/>",
                STATUS_PENDING_REVIEW => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M11.99 2C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8z\"/><path d=\"M12.5 7H11v6l5.25 3.15.75-1.23-4.5-2.67z\"/>",
                STATUS_APPROVED => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>",
                STATUS_REJECTED => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.47 2 2 6.47 2 12s4.47 10 10 10 10-4.47 10-10S17.53 2 12 2zm5 13.59L15.59 17 12 13.41 8.41 17 7 15.59 10.59 12 7 8.41 8.41 7 12 10.59 15.59 7 17 8.41 13.41 12 17 15.59z\"/>",
                _ => "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M3,10h11v2H3V10z M3,8h11V6H3V8z M3,16h7v-2H3V16z M18.01,12.87l0.71-0.71c0.39-0.39,1.02-0.39,1.41,0l0.71,0.71 c0.39,0.39,0.39,1.02,0,1.41l-0.71,0.71L18.01,12.87z M17.3,13.58l-5.3,5.3V21h2.12l5.3-5.3L17.3,13.58z\"/>"
            };
        }

        // 设置表单审核状态
        private async Task SetFormAuditStatus(Guid formId, string newStatus)
        {
            try
            {
                await using var dbContext = await ContextFactory.CreateDbContextAsync();
                var audit = await dbContext.patient_event_form_audit_state
                    .FirstOrDefaultAsync(pas => pas.patient_event_id == FormSetService.PatientEventID && pas.form_id == formId);

                if (audit != null)
                {
                    audit.audit_status = newStatus;
                    audit.last_updated = DateTime.Now;
                }
                else
                {
                    dbContext.patient_event_form_audit_state.Add(new patient_event_form_audit_state
                    {
                        patient_event_id = FormSetService.PatientEventID,
                        form_id = formId,
                        audit_status = newStatus,
                        last_updated = DateTime.Now
                    });
                }

                await dbContext.SaveChangesAsync();
                _formAuditStatuses[formId] = newStatus;

                // Every arm yields the status text itself, so the snackbar shows newStatus
                // unchanged.
                var displayStatus = newStatus switch
                {
                    STATUS_PENDING_ENTRY => STATUS_PENDING_ENTRY,
                    STATUS_PENDING_REVIEW => STATUS_PENDING_REVIEW,
                    STATUS_APPROVED => STATUS_APPROVED,
                    STATUS_REJECTED => STATUS_REJECTED,
                    _ => newStatus
                };

                _logger.LogInformation($"表单 {formId} 状态已更新为: {newStatus}");
                inj_snackbar.Add($"状态已更新为: {displayStatus}", Severity.Success);

                StateHasChanged();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"更新表单审核状态失败: {formId}");
                inj_snackbar.Add("状态更新失败，请重试", Severity.Error);
            }
        }

        /// <summary>
        /// Only sets the selection and re-renders. The keyed right pane is rebuilt for the new
        /// form, and the navigation target is left as it is.
        /// </summary>
        private void ShowForm(Dorrinor.Models.form_form? form, int index)
        {
            _selectedForm = form;
            StateHasChanged();
        }

        /// <summary>
        /// Passed to the form by reference. QuestionId, CardSubId and RepeatCardId are fixed at
        /// creation, while Handled is the mutable once-only flag.
        /// </summary>
        public sealed class QuestionNavigationTarget
        {
            public Guid QuestionId { get; init; }

            public Guid? CardSubId { get; init; }

            public Guid? RepeatCardId { get; init; }

            public bool Handled { get; set; }
        }

        /// <summary>
        /// RepeatCardId is resolved only when both FocusCardId and FocusCardSubId are present;
        /// otherwise it stays null.
        /// </summary>
        private QuestionNavigationTarget? BuildQuestionNavigationTarget(Dorrinor.Models.form_form selectedForm)
        {
            if (FocusFormId != selectedForm.id || !FocusQuestionId.HasValue)
            {
                return null;
            }

            return new QuestionNavigationTarget
            {
                QuestionId = FocusQuestionId.Value,
                CardSubId = FocusCardSubId,
                RepeatCardId = FocusCardId.HasValue && FocusCardSubId.HasValue
                    ? ResolveRepeatCardId(selectedForm, FocusCardId.Value)
                    : null
            };
        }

        /// <summary>
        /// Walks up the parent chain from cardId until it finds a card whose type is "multiple" (in
        /// any case). Example: card A (type "single") with parent B (type "Multiple") returns B.id.
        /// An unknown cardId or a chain without such a card returns null.
        /// </summary>
        private static Guid? ResolveRepeatCardId(Dorrinor.Models.form_form form, Guid cardId)
        {
            var cards = form.form_card;
            var current = cards.FirstOrDefault(item => item.id == cardId);
            // HashSet.Add returns false for an id already seen, so a parent cycle ends the loop
            // and the method returns null instead of looping forever.
            var visitedIds = new HashSet<Guid>();

            while (current is not null && visitedIds.Add(current.id))
            {
                if (string.Equals(current.type, "multiple", StringComparison.OrdinalIgnoreCase))
                {
                    return current.id;
                }

                current = current.parent_id.HasValue
                    ? cards.FirstOrDefault(item => item.id == current.parent_id.Value)
                    : null;
            }

            return null;
        }

        /// <summary>
        /// Flips membership of the group name and re-renders. The panel class, the icon and whether
        /// its content exists all read this set.
        /// </summary>
        private void ToggleGroup(string groupName)
        {
            if (_expandedGroups.Contains(groupName))
            {
                _expandedGroups.Remove(groupName);
            }
            else
            {
                _expandedGroups.Add(groupName);
            }
            StateHasChanged();
        }

        // 提交操作日志的数据结构
        public class SubmitOperationLogArgs
        {
            public Guid PatientId { get; set; }
            public Guid PatientEventId { get; set; }
            public string OldStatus { get; set; } = string.Empty;
            public string NewStatus { get; set; } = string.Empty;
        }

        // 提交表单（设置为待审核状态）
        private async Task OnSubmitAsync()
        {
            try
            {
                if (!await ConfirmSubmitAsync()) return;

                await using var dbContext = await ContextFactory.CreateDbContextAsync();
                var result = await SavePatientEventStatusAsync(dbContext, STATUS_PENDING_REVIEW);
                if (result != null)
                {
                    await CompleteStatusChangeAsync(
                        result.PatientId,
                        result.PatientEventId,
                        result.OldStatus,
                        result.NewStatus,
                        OnSubmitted,
                        "表单已提交审核",
                        "提交成功");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"提交表单失败: {FormSetService.PatientEventID}");
                inj_snackbar.Add("提交失败，请重试", Severity.Error);
            }
        }

        // 审核通过
        private async Task OnApproveAsync()
        {
            try
            {
                if (!await ConfirmApproveAsync()) return;

                await using var dbContext = await ContextFactory.CreateDbContextAsync();
                var result = await SavePatientEventStatusAsync(dbContext, "已审核");
                if (result != null)
                {
                    await CompleteStatusChangeAsync(
                        result.PatientId,
                        result.PatientEventId,
                        result.OldStatus,
                        result.NewStatus,
                        OnApproved,
                        "表单审核通过",
                        "审核通过");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"审核通过操作失败: {FormSetService.PatientEventID}");
                inj_snackbar.Add("操作失败，请重试", Severity.Error);
            }
        }

        // 审核驳回
        private async Task OnRejectAsync()
        {
            try
            {
                var result = await inj_dialogService.ShowMessageBox(
                    "确认",
                    "确定要驳回此表单吗？",
                    yesText: "确定",
                    cancelText: "取消");

                // Covers both an explicit cancel (false) and a dismissed dialog (null).
                if (result != true) return;

                await using var dbContext = await ContextFactory.CreateDbContextAsync();
                // 获取当前patient_event
                var patientEvent = await dbContext.patient_event
                    .FirstOrDefaultAsync(p => p.id == FormSetService.PatientEventID);

                if (patientEvent == null)
                {
                    inj_snackbar.Add("未找到患者事件数据", Severity.Error);
                    return;
                }

                var oldStatus = patientEvent.event_status;
                patientEvent.event_status = "审核不通过";

                // 保存到数据库
                await dbContext.SaveChangesAsync();

                if (OnRejected.HasDelegate)
                {
                    await OnRejected.InvokeAsync(new SubmitOperationLogArgs
                    {
                        PatientId = patientEvent.patient_id,
                        PatientEventId = patientEvent.id,
                        OldStatus = oldStatus,
                        NewStatus = "审核不通过"
                    });
                }

                // 更新FormSetService中的状态
                FormSetService.PatientEvent!.event_status = "审核不通过";
                RecalcReadOnlyState();

                // 更新公共缓存数据
                UpdateShareData("审核不通过", oldStatus);

                _logger.LogInformation($"表单审核不通过，Patient_Event_Id: {FormSetService.PatientEventID}");
                inj_snackbar.Add("已驳回", Severity.Success);
                StateHasChanged();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"审核驳回操作失败: {FormSetService.PatientEventID}");
                inj_snackbar.Add("操作失败，请重试", Severity.Error);
            }
        }

        // 更新公共缓存数据
        private void UpdateShareData(string status, string? oldStatus)
        {
            // 缓存里只保留计数：unfinished(进行中/待修改) + unchecked(待审核)
            inj_staticDataService.SharedData.TryGetValue("UnfinishedTaskCount", out var ufObj);
            // Missing keys give null, which ToIntOrZero turns into 0.
            inj_staticDataService.SharedData.TryGetValue("UnCheckedTaskCount", out var ucObj);

            int unfinished = ToIntOrZero(ufObj);
            int @unchecked = ToIntOrZero(ucObj);

            // 提交审核：非审核不通过状态提交时进行中数减一，待审核数加一
            if (status == STATUS_PENDING_REVIEW)
            {
                // Example: unfinished=3, unchecked=1, submit from "进行中" gives unfinished=2,
                // unchecked=2. Resubmitting from "审核不通过" only raises unchecked, so unfinished
                // stays 3.
                if (oldStatus != "审核不通过")
                {
                    unfinished = Math.Max(0, unfinished - 1);
                }
                @unchecked++;
            }
            // 审核通过/驳回：待审核数减一
            else if (status == "审核不通过" || status == "已审核")
            {
                // Math.Max stops the count at 0. An approval while unchecked is 1 gives 0, and the
                // key is then removed below.
                @unchecked = Math.Max(0, @unchecked - 1);
            }

            // 为0时移除键；否则写回
            if (unfinished <= 0)
            {
                // Zero or below removes the key. Because readers go through ToIntOrZero, an absent
                // key and 0 mean the same.
                inj_staticDataService.SharedData.TryRemove("UnfinishedTaskCount", out _);
            }
            else
            {
                inj_staticDataService.UpdateData("UnfinishedTaskCount", unfinished);
            }

            if (@unchecked <= 0)
            {
                inj_staticDataService.SharedData.TryRemove("UnCheckedTaskCount", out _);
            }
            else
            {
                inj_staticDataService.UpdateData("UnCheckedTaskCount", @unchecked);
            }
        }

        // 获取性能统计的元数据显示信息
        private string GetMetadataDisplay(Dorrinor.Core.FormSetDC.FormsetPerformanceMetrics metrics)
        {
            // A null or empty Metadata returns string.Empty, so BuildDebugItem renders no metadata
            // line.
            if (metrics.Metadata == null || !metrics.Metadata.Any())
                return string.Empty;

            return metrics.OperationType switch
            {
                Dorrinor.Core.FormSetDC.PerformanceOperationType.Initialization =>
                    metrics.Metadata.TryGetValue("FormSetName", out var formSetName) ? $"表单集: {formSetName}" : string.Empty,

                Dorrinor.Core.FormSetDC.PerformanceOperationType.DataCreation =>
                    string.Join(", ", new[]
                    {
                        metrics.Metadata.TryGetValue("TableCount", out var tableCount) ? $"表: {tableCount}" : null,
                        metrics.Metadata.TryGetValue("RecordCount", out var recordCount) ? $"记录: {recordCount}" : null,
                        metrics.Metadata.TryGetValue("NewEntityCount", out var newEntityCount) ? $"新建: {newEntityCount}" : null
                    }.Where(s => s != null)),

                Dorrinor.Core.FormSetDC.PerformanceOperationType.RuleExecution =>
                    metrics.Metadata.TryGetValue("RuleCount", out var ruleCount) ? $"规则: {ruleCount}" : string.Empty,

                Dorrinor.Core.FormSetDC.PerformanceOperationType.CompletionCalculation =>
                    metrics.Metadata.TryGetValue("FormCount", out var formCount) ? $"表单: {formCount}" : string.Empty,

                _ => string.Empty
            };
        }

        /// <summary>
        /// Accepts only int or a numeric string. For example, 5 gives 5, "7" gives 7, while "x",
        /// null or a long all give 0.
        /// </summary>
        private static int ToIntOrZero(object? value)
        {
            return value switch
            {
                int i => i,
                string s when int.TryParse(s, out var parsed) => parsed,
                _ => 0
            };
        }

        /// <summary>
        /// A form counts as visible if any of its questions passes both the question status and its
        /// card's status check. A form without questions is visible if any of its cards passes.
        /// Missing service, form or question data gives true.
        /// </summary>
        private bool HasVisibleQuestion(Dorrinor.Models.form_form form)
        {
            if (form == null || FormSetService == null || FormSet?.form_question == null) return true;
            var questionsInForm = FormSet.form_question.Where(q => q.form_id == form.id).ToList();
            if (!questionsInForm.Any())
            {
                return form.form_card.Any(card => FormSetService.TryGetCardStatus(card.id));
            }

            return questionsInForm.Any(q =>
                FormSetService.TryGetQuestionStatus(q) && FormSetService.TryGetCardStatus(q.card_id)
            );
        }

        /// <summary>
        /// Recomputes visibility for all non-hidden forms and swaps the map only when something
        /// changed. Newly visible forms get their group expanded, and a selected form that became
        /// invisible is replaced by the first visible form, or by null when none is left.
        /// </summary>
        private void RefreshFormDynamicVisibility()
        {
            if (FormSet?.form_form == null) return;
            var newVisibility = new Dictionary<Guid, bool>();
            foreach (var form in FormSet.form_form.Where(f => !f.is_hidden))
            {
                newVisibility[form.id] = HasVisibleQuestion(form);
            }

            // The count check catches forms that dropped out, and the Any check catches forms that
            // were added or changed value.
            var shouldInvokeStateChanged = _formDynamicVisibility.Count != newVisibility.Count ||
                newVisibility.Any(kv => !_formDynamicVisibility.TryGetValue(kv.Key, out var oldV) || oldV != kv.Value);

            if (shouldInvokeStateChanged)
            {
                var previousVisibility = _formDynamicVisibility;
                _formDynamicVisibility = newVisibility;

                var newlyVisibleForms = FormSet.form_form
                    .Where(f => !f.is_hidden && newVisibility.GetValueOrDefault(f.id, true) && !previousVisibility.GetValueOrDefault(f.id, false))
                    .ToList();
                foreach (var form in newlyVisibleForms)
                {
                    if (!string.IsNullOrWhiteSpace(form.group_name))
                    {
                        _expandedGroups.Add(form.group_name);
                    }
                }

                if (_selectedForm != null && _formDynamicVisibility.TryGetValue(_selectedForm.id, out var selVis) && selVis == false)
                {
                    // May yield null when no form is visible, and the right pane then shows the
                    // placeholder.
                    _selectedForm = FormSet.form_form.Where(f => !f.is_hidden && _formDynamicVisibility.GetValueOrDefault(f.id, true)).OrderBy(f => f.sort_index).FirstOrDefault();
                }

                // Also reached from the service's value-change event, so the render is scheduled
                // through InvokeAsync and not awaited.
                InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Any answer change can alter card and question status, so visibility is fully recomputed
        /// each time.
        /// </summary>
        private void HandleQuestionValueChangedForFormVisibility()
        {
            RefreshFormDynamicVisibility();
        }

        private bool _isKeyInlineEditActive = false;

        /// <summary>
        /// Tracks the child form's inline edit state only for the inline-edit-active CSS class on
        /// the content container.
        /// </summary>
        private void HandleKeyInlineEditVisibleChanged(bool visible)
        {
            _isKeyInlineEditActive = visible;
            StateHasChanged();
        }

        // 滚动到必填项
        private async Task ScrollToFirstRequiredQuestionAsync(List<Dorrinor.Models.form_question> unfilledQuestions)
        {
            // Takes the first question in list order. The element id "question-{id}" must match
            // what the question components render for the helper script to find it.
            if (unfilledQuestions == null || !unfilledQuestions.Any()) return;

            try
            {
                // 获取第一个未填写的必填问题
                var firstQuestion = unfilledQuestions.First();
                var questionId = $"question-{firstQuestion.id}";

                // 调用JavaScript滚动到问题位置
                var module = await GetDorrinorFormHelpersModuleAsync();
                // Any failure in loading the module or in the script call is logged only, so the
                // caller still reports the missing required answers.
                await module.InvokeVoidAsync("scrollToRequiredQuestion", questionId);

                _logger.LogInformation("滚动到必填项：{QuestionName}", firstQuestion.display_name);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "滚动到必填项失败");
            }
        }

        /// <summary>
        /// Runs after every render but scrolls at most once. A missing target, one already handled,
        /// or one with a RepeatCardId is skipped here.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            await base.OnAfterRenderAsync(firstRender);

            var target = _questionNavigationTarget;
            if (target is null || target.Handled || target.RepeatCardId.HasValue)
            {
                return;
            }

            // Set before the await, so a render that finishes while the script call is pending
            // does not start a second scroll.
            target.Handled = true;
            var module = await GetDorrinorFormHelpersModuleAsync();
            // Targets the same "question-{id}" element id as the required-question scroll, with an
            // extra true argument passed to the script.
            await module.InvokeVoidAsync("scrollToRequiredQuestion", $"question-{target.QuestionId}", true);
        }

        /// <summary>
        /// Detaches both service handlers first so no late event re-renders this instance, then
        /// clears the cached collections before calling the base disposal.
        /// </summary>
        protected override async Task OnPageDisposedAsync()
        {
            if (FormSetService != null)
            {
                FormSetService.OnCompletionPercentageChanged -= RecalcOverallPercent;
                FormSetService.OnQuestionValueChangedInForm -= HandleQuestionValueChangedForFormVisibility;
            }

            _selectedForm = null;
            _expandedGroups.Clear();
            _formAuditStatuses.Clear();
            _formDynamicVisibility.Clear();
            await base.OnPageDisposedAsync();
            _logger.LogWarning($"DorrinorFormSetPC - {FormSet.name} - {FormSet.id} 销毁");
        }
    }
}
