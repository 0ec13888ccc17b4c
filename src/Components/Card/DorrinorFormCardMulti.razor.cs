/*
 * Shows a collapsible card whose repeated records (sub cards) appear as rows of a MudBlazor table,
 * one column per question, and lets the user view, add, edit and delete them through dialogs.
 * Record data stays in the cascaded IFormsetService; the component keeps only the ordered question
 * list, the sub card ids and the flags of the dialog in progress. Adding creates the sub card in
 * the service before the dialog opens, so cancelling, a failure or disposal deletes that
 * placeholder again. Edit and add reopen their dialog until required visible questions pass, then
 * reload the ids and call NotifyQuestionValueChanged, whose event reloads them once more.
 */
using System.Text.Json;
using System.Text.Encodings.Web;
using Dorrinor.Core.Utils;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Dorrinor.FormSetLib.Base;
using Dorrinor.FormSetLib.Dialog;
using Dorrinor.Core.FormSetDC;
using Dorrinor.Models;
using Dorrinor.Core.Services;
using Microsoft.JSInterop;
using MudBlazor;
using Dorrinor.HtmlEditor;
using Dorrinor.FormSetLib.Enums;
using System.Text;

namespace Dorrinor.FormSetLib.Components.Card;

/// <summary>
/// DorrinorFormCardMulti 组件代码后置类 - 主部分
/// </summary>
public class DorrinorFormCardMulti : Dorrinor.FormSetLib.Base.Base, IAsyncDisposable
{
    /// <summary>
    /// Used only by ValidateConsumableValueAsync, which reads consumable usage for the current
    /// patient event instead of a per-row value.
    /// </summary>
    [Inject]
    private Dorrinor.Core.FormSetDC.IConsumableDataService _consumableDataService { get; set; } = null!;

    [Inject]
    private ILogger<DorrinorFormCardMulti> _logger { get; set; } = null!;

    [Inject]
    private ILoggerFactory inj_loggerFactory { get; set; } = null!;

    [Inject]
    private IJSRuntime inj_jsRuntime { get; set; } = null!;

    [Inject]
    private ISnackbar inj_snackbar { get; set; } = null!;

    [Inject]
    private IDialogService inj_dialogService { get; set; } = null!;

    [Inject]
    private IStaticDataService inj_staticDataService { get; set; } = null!;

    [Inject]
    private IConfiguration inj_configuration { get; set; } = null!;

    [Inject]
    private IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = null!;

    #region 参数属性

    /// <summary>
    /// FormSet 服务（通过级联参数传入）
    /// </summary>
    [CascadingParameter(Name = "FormSetService")]
    [EditorRequired]
    public IFormsetService FormSetService { get; set; } = null!;

    /// <summary>
    /// 适应设备类型
    /// 来自 form，控制字段布局方式
    /// </summary>
    [Parameter]
    public AdaptiveDeviceType AdaptiveDeviceType { get; set; }

    /// <summary>
    /// 卡片数据对象
    /// </summary>
    [Parameter]
    [EditorRequired]
    public form_card Card { get; set; } = null!;

    /// <summary>
    /// 父组件刷新回调（新增记录完成后通知父组件刷新）
    /// 注意：由于编辑记录在同一页面进行，此回调可选
    /// </summary>
    [Parameter]
    public EventCallback OnParentRefresh { get; set; }

    /// <summary>
    /// 是否是最后一个子节点
    /// </summary>
    [Parameter]
    public bool IsLastChild { get; set; } = false;

    /// <summary>
    /// 卡片层级（从0开始）
    /// </summary>
    [Parameter]
    public int HierarchyLevel { get; set; } = 0;

    #endregion

    #region 内部状态属性

    /// <summary>
    /// 卡片显示状态（从FormsetService获取）
    /// </summary>
    private bool is_visible => FormSetService?.TryGetCardStatus(this.Card.id) ?? false;

    /// <summary>
    /// 是否可折叠内容区域
    /// </summary>
    private bool _isCollapsible = true;

    /// <summary>
    /// 是否只读（从级联参数获取，如果没有则从服务推导）
    /// </summary>
    [CascadingParameter(Name = "IsReadOnly")]
    private bool? IsReadOnlyOverride { get; set; }

    /// <summary>
    /// 是否只读
    /// </summary>
    private bool IsReadOnly
    {
        // The cascaded IsReadOnly value wins whenever a parent supplies one, even false. Without
        // it the card is read-only only when the service's patient event status equals one of the
        // two literals below. A missing service or patient event gives false, so the card stays
        // editable.
        get
        {
            // A cascaded false also wins here, so a parent can force editing on an event whose
            // status would otherwise lock it.
            if (IsReadOnlyOverride.HasValue)
            {
                return IsReadOnlyOverride.Value;
            }
            // 从服务推导：如果病例事件已审核或已归档，则为只读
            return FormSetService?.PatientEvent?.event_status == "已审核" ||
                   FormSetService?.PatientEvent?.event_status == "已归档";
        }
    }

    /// <summary>
    /// 当前复选卡片实际使用的来源模式。
    /// </summary>
    private MultipleSourceMode CurrentMultipleSourceMode =>
        MultipleSourceModeResolver.Resolve(Card, FormSetService?.FormSet?.form_question);

    /// <summary>
    /// 排序后的题目列表（用于表头和行渲染）
    /// </summary>
    private List<form_question> _sortedQuestions = new();

    /// <summary>
    /// 子卡片ID列表（从FormsetService获取）
    /// </summary>
    private List<Guid> _subCardIds = new();

    /// <summary>
    /// 卡片提示信息
    /// </summary>
    private string _tipData = string.Empty;

    /// <summary>
    /// Returned by ValidateRequiredQuestionsAsync; IsValid is derived from ErrorMessages being
    /// empty, and FirstInvalidQuestion records the first failing question in display order.
    /// </summary>
    private class ValidationResult
    {
        public bool IsValid { get; set; }
        public form_question? FirstInvalidQuestion { get; set; }
        public List<string> ErrorMessages { get; set; } = new();
    }

    /// <summary>
    /// Target type for deserializing form_card.parameter; only the tip value is read, and
    /// case-insensitive matching lets a JSON key "tip" fill Tip.
    /// </summary>
    private class TipParameter
    {
        public string? Tip { get; set; }
    }

    /// <summary>
    /// 弹窗是否显示
    /// </summary>
    private bool _isFormVisible;

    /// <summary>
    /// 正在编辑的子卡片ID（用于弹窗状态管理）
    /// </summary>
    private Guid? _editingCardSubId;

    /// <summary>
    /// 标记是否是新增记录模式（用于在取消时删除子卡片）
    /// </summary>
    private bool _isAddingNewRecord = false;

    /// <summary>
    /// 上一次渲染时的状态（用于 ShouldRender 比较）
    /// </summary>
    private Guid _previousCardId;
    /// <summary>
    /// Together with _previousCardId these hold the values from the last render ShouldRender
    /// allowed, and they are compared field by field on every render request.
    /// </summary>
    private bool _previousVisibility;
    private int _previousSubCardCount;
    private bool _previousIsFormVisible;
    private Guid? _previousEditingCardSubId;
    private bool _previousIsCollapsible;

    #endregion

    #region 渲染

    /// <summary>
    /// 构建组件渲染树
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When the card's status in the service is hidden, nothing but the trailing style block is
        // emitted, so the table and its buttons disappear completely.
        if (is_visible)
        {
            // The sequence numbers passed to the builder are fixed per source position so the
            // renderer can diff frames; they must stay constant and unique when elements are added
            // or moved.
            builder.OpenComponent<MudItem>(0);
            builder.AddComponentParameter(1, "xs", 12);
            // Everything below is nested RenderFragment lambdas, so the values they read are taken
            // when the fragment runs, not when this method starts.
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(itemBuilder =>
            {
                itemBuilder.OpenComponent<MudPaper>(3);
                itemBuilder.AddComponentParameter(4, "Outlined", true);
                // The card id in the class name gives each card instance a distinct CSS hook.
                itemBuilder.AddComponentParameter(5, "Class", $"pa-0 card-{Card.id}");
                // Card.offset is a pixel indent; for example an offset of 20 adds
                // "margin-left:20px;" after the fixed top margin, and a null offset adds nothing.
                itemBuilder.AddComponentParameter(6, "Style", "margin-top:10px;" + (Card.offset.HasValue ? $" margin-left:{Card.offset}px;" : ""));
                itemBuilder.AddComponentParameter(7, "Elevation", 0);
                itemBuilder.AddAttribute(8, "ChildContent", (RenderFragment)(paperBuilder =>
                {
                    // 卡片头部
                    paperBuilder.OpenElement(9, "div");
                    // The whole header toggles the content area, not just the icon button further
                    // down.
                    paperBuilder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCollapse));
                    paperBuilder.AddAttribute(11, "class", "my-card-header");
                    paperBuilder.OpenElement(13, "div");
                    paperBuilder.AddAttribute(14, "style", "display: flex; align-items: center;");
                    paperBuilder.OpenElement(16, "div");
                    paperBuilder.AddAttribute(17, "Style", "margin: 0; flex-grow: 1; line-height: 1;font-size:16px");
                    paperBuilder.OpenElement(19, "span");
                    paperBuilder.AddContent(21, Card.name);
                    // Admin users also see the card id after the name, wrapped in its own span.
                    if (IsCurrentUserAdmin)
                    {
                        paperBuilder.OpenElement(22, "span");
                        paperBuilder.AddContent(24, " - ");
                        paperBuilder.AddContent(25, Card.id);
                        paperBuilder.CloseElement();
                    }
                    paperBuilder.CloseElement();

                    // _tipData comes from ParseTipParameter and is HTML; an empty value renders no
                    // tip at all.
                    if (!string.IsNullOrEmpty(_tipData))
                    {
                        // Tips with images go behind a small info icon so they don't stretch the
                        // header; text-only tips are shown inline.
                        if (ContainsImage(_tipData))
                        {
                            // 含图片的提示以悬浮框显示
                            paperBuilder.OpenComponent<MudTooltip>(26);
                            // Placement.Start opens the tooltip beside the icon, and the white
                            // background keeps the HTML tip readable.
                            paperBuilder.AddComponentParameter(27, "Placement", Placement.Start);
                            paperBuilder.AddComponentParameter(28, "Color", Color.Inherit);
                            paperBuilder.AddComponentParameter(29, "Style", "background:white");
                            paperBuilder.AddAttribute(30, "ChildContent", (RenderFragment)(tooltipBuilder =>
                            {
                                tooltipBuilder.OpenComponent<MudIconButton>(31);
                                tooltipBuilder.AddComponentParameter(32, "Icon", Icons.Material.Filled.Info);
                                tooltipBuilder.AddComponentParameter(33, "Size", Size.Small);
                                tooltipBuilder.AddComponentParameter(34, "Style", "padding: 2px;");
                                tooltipBuilder.AddComponentParameter(35, "Color", Color.Inherit);
                                tooltipBuilder.CloseComponent();
                            }));
                            paperBuilder.AddAttribute(36, "TooltipContent", (RenderFragment)(tooltipBuilder =>
                            {
                                tooltipBuilder.OpenElement(37, "div");
                                tooltipBuilder.OpenComponent<MudHtmlViewer>(39);
                                // The tip string is handed to MudHtmlViewer as HTML markup rather
                                // than plain text.
                                tooltipBuilder.AddComponentParameter(40, "Html", _tipData);
                                tooltipBuilder.CloseComponent();
                                tooltipBuilder.CloseElement();
                            }));
                            paperBuilder.CloseComponent();
                        }
                        else
                        {
                            // Inline tip path: the same HTML viewer, but placed directly in the
                            // header row.
                            paperBuilder.OpenElement(41, "div");
                            paperBuilder.OpenComponent<MudHtmlViewer>(43);
                            paperBuilder.AddComponentParameter(44, "Html", _tipData);
                            paperBuilder.CloseComponent();
                            paperBuilder.CloseElement();
                        }
                    }
                    paperBuilder.CloseElement();
                    // The literal newline markup only adds whitespace between the header text
                    // block and the collapse button.
                    paperBuilder.AddMarkupContent(45, "\n");

                    // 折叠按钮
                    paperBuilder.OpenComponent<MudIconButton>(46);
                    // _isCollapsible true means the content is expanded, so ExpandLess is shown;
                    // false shows ExpandMore.
                    paperBuilder.AddComponentParameter(47, "Icon", _isCollapsible ? Icons.Material.Filled.ExpandLess : Icons.Material.Filled.ExpandMore);
                    paperBuilder.AddComponentParameter(48, "Size", Size.Small);
                    paperBuilder.AddComponentParameter(49, "Style", "padding: 2px;");
                    // The button also calls ToggleCollapse, the same handler as the header's own
                    // click.
                    paperBuilder.AddComponentParameter(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCollapse));
                    paperBuilder.AddComponentParameter(51, "Color", Color.Inherit);
                    paperBuilder.CloseComponent();
                    paperBuilder.CloseElement();
                    paperBuilder.CloseElement();
                    paperBuilder.AddMarkupContent(52, "\n");

                    // 卡片内容
                    paperBuilder.OpenElement(53, "div");
                    // Collapsing only hides the content with CSS; the table stays in the render
                    // tree and keeps its state.
                    paperBuilder.AddAttribute(54, "style", "display: " + (_isCollapsible ? "block" : "none") + ";");
                    paperBuilder.OpenElement(56, "div");
                    paperBuilder.AddAttribute(57, "class", "multiple-card");
                    paperBuilder.OpenElement(59, "div");
                    paperBuilder.AddAttribute(60, "class", "table-container");

                    // Each table item is a sub card id; the row template looks up every cell's
                    // value through the service using that id.
                    paperBuilder.OpenComponent<MudTable<Guid>>(62);
                    // _subCardIds is reassigned, never mutated in place, by the refresh methods,
                    // so the table receives a new list on each reload.
                    paperBuilder.AddComponentParameter(63, "Items", (IEnumerable<Guid>)_subCardIds);
                    paperBuilder.AddComponentParameter(64, "Dense", true);
                    paperBuilder.AddComponentParameter(65, "Hover", true);
                    paperBuilder.AddComponentParameter(66, "Bordered", true);
                    paperBuilder.AddComponentParameter(67, "Striped", true);
                    // Clicking anywhere on a row opens the view dialog, the same action as the eye
                    // button.
                    paperBuilder.AddComponentParameter(68, "OnRowClick", EventCallback.Factory.Create<TableRowClickEventArgs<Guid>>(this, HandleRowClickEvent));
                    paperBuilder.AddComponentParameter(69, "RowClass", "clickable-row");
                    paperBuilder.AddAttribute(70, "HeaderContent", (RenderFragment)(headerBuilder =>
                    {
                        // Columns follow _sortedQuestions exactly, so header and cells stay
                        // aligned as long as both loops use the same list.
                        foreach (var question in _sortedQuestions)
                        {
                            headerBuilder.OpenComponent<MudTh>(71);
                            headerBuilder.AddAttribute(72, "ChildContent", (RenderFragment)(thBuilder =>
                            {
                                thBuilder.AddContent(73, question.display_name);
                            }));
                            headerBuilder.CloseComponent();
                        }

                        // Fixed-width column for the view, edit and delete buttons, added after
                        // all question columns.
                        headerBuilder.OpenComponent<MudTh>(74);
                        headerBuilder.AddComponentParameter(75, "Class", "action-column");
                        headerBuilder.AddComponentParameter(76, "Style", "width: 140px");
                        headerBuilder.AddAttribute(77, "ChildContent", (RenderFragment)(thBuilder =>
                        {
                            thBuilder.AddMarkupContent(78, "操作");
                        }));
                        headerBuilder.CloseComponent();
                    }));
                    // RowTemplate is invoked once per sub card id, with rowData being that id.
                    paperBuilder.AddAttribute(79, "RowTemplate", (RenderFragment<Guid>)(rowData => rowBuilder =>
                    {
                        foreach (var question in _sortedQuestions)
                        {
                            rowBuilder.OpenComponent<MudTd>(80);
                            rowBuilder.AddComponentParameter(81, "DataLabel", question.display_name);
                            rowBuilder.AddAttribute(82, "ChildContent", (RenderFragment)(tdBuilder =>
                            {
                                // Values are read live from the service for each render, so the
                                // cell shows whatever the service currently holds for this
                                // question and sub card.
                                var displayText = GetCellDisplayText(FormSetService.GetQuestionValue(question, rowData), question);
                                // Texts longer than 20 characters are cut; a 25-character value
                                // shows its first 20 characters plus "..." and the full text in a
                                // tooltip.
                                if (displayText.Length > 20)
                                {
                                    // 超长文本截断显示，悬浮显示全文
                                    tdBuilder.OpenComponent<MudTooltip>(83);
                                    tdBuilder.AddComponentParameter(84, "Text", displayText);
                                    tdBuilder.AddComponentParameter(85, "Placement", Placement.Top);
                                    tdBuilder.AddAttribute(86, "ChildContent", (RenderFragment)(tipBuilder =>
                                    {
                                        tipBuilder.OpenElement(87, "span");
                                        tipBuilder.AddAttribute(88, "class", "cell-text-truncate");
                                        // Substring(0, 20) is safe here because the branch only
                                        // runs when Length exceeds 20.
                                        tipBuilder.AddContent(90, displayText.Substring(0, 20));
                                        tipBuilder.AddContent(91, "...");
                                        tipBuilder.CloseElement();
                                    }));
                                    tdBuilder.CloseComponent();
                                    // Returning ends this cell fragment so the plain span below is
                                    // not rendered as well.
                                    return;
                                }

                                tdBuilder.OpenElement(92, "span");
                                tdBuilder.AddContent(94, displayText);
                                tdBuilder.CloseElement();
                            }));
                            rowBuilder.CloseComponent();
                        }

                        // 操作列
                        rowBuilder.OpenComponent<MudTd>(95);
                        rowBuilder.AddComponentParameter(96, "Class", "action-column");
                        // Stopping propagation keeps clicks on the action buttons from also firing
                        // the row's OnRowClick and opening the view dialog a second time.
                        rowBuilder.AddEventStopPropagationAttribute(97, "onclick", true);
                        rowBuilder.AddAttribute(98, "ChildContent", (RenderFragment)(tdBuilder =>
                        {
                            tdBuilder.OpenComponent<MudStack>(99);
                            tdBuilder.AddComponentParameter(100, "Row", true);
                            tdBuilder.AddComponentParameter(101, "Spacing", 0);
                            tdBuilder.AddAttribute(102, "ChildContent", (RenderFragment)(stackBuilder =>
                            {
                                stackBuilder.OpenComponent<MudIconButton>(103);
                                stackBuilder.AddComponentParameter(104, "Icon", Icons.Material.Filled.Visibility);
                                stackBuilder.AddComponentParameter(105, "Size", Size.Small);
                                stackBuilder.AddComponentParameter(106, "Color", Color.Info);
                                // The lambda captures rowData, so each row's button acts on its
                                // own sub card id.
                                stackBuilder.AddComponentParameter(107, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleView(rowData)));
                                stackBuilder.AddComponentParameter(108, "aria-label", "查看");
                                stackBuilder.CloseComponent();

                                // Read-only cards show only the view button; edit and delete are
                                // not rendered at all rather than disabled.
                                if (!IsReadOnly)
                                {
                                    stackBuilder.OpenComponent<MudIconButton>(109);
                                    stackBuilder.AddComponentParameter(110, "Icon", Icons.Material.Filled.Edit);
                                    stackBuilder.AddComponentParameter(111, "Size", Size.Small);
                                    stackBuilder.AddComponentParameter(112, "Color", Color.Primary);
                                    // HandleEditDialog checks IsReadOnly again, so a stale button
                                    // cannot edit once the card became read-only.
                                    stackBuilder.AddComponentParameter(113, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleEditDialog(rowData)));
                                    stackBuilder.AddComponentParameter(114, "aria-label", "编辑");
                                    stackBuilder.CloseComponent();
                                    stackBuilder.AddMarkupContent(115, "\n");
                                    stackBuilder.OpenComponent<MudIconButton>(116);
                                    stackBuilder.AddComponentParameter(117, "Icon", Icons.Material.Filled.Delete);
                                    stackBuilder.AddComponentParameter(118, "Size", Size.Small);
                                    stackBuilder.AddComponentParameter(119, "Color", Color.Error);
                                    // Deletion asks for confirmation inside HandleDelete before
                                    // calling the service.
                                    stackBuilder.AddComponentParameter(120, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleDelete(rowData)));
                                    stackBuilder.AddComponentParameter(121, "aria-label", "删除");
                                    stackBuilder.CloseComponent();
                                }
                            }));
                            tdBuilder.CloseComponent();
                        }));
                        rowBuilder.CloseComponent();
                    }));
                    // Shown by MudTable when _subCardIds is empty, including the brief moment the
                    // refresh methods clear the list.
                    paperBuilder.AddAttribute(122, "NoRecordsContent", (RenderFragment)(emptyBuilder =>
                    {
                        emptyBuilder.OpenComponent<MudText>(123);
                        emptyBuilder.AddComponentParameter(124, "Align", Align.Center);
                        emptyBuilder.AddComponentParameter(125, "Style", "font-size:14px;");
                        emptyBuilder.AddAttribute(126, "ChildContent", (RenderFragment)(textBuilder =>
                        {
                            textBuilder.AddMarkupContent(127, "暂无数据");
                        }));
                        emptyBuilder.CloseComponent();
                    }));
                    paperBuilder.CloseComponent();
                    paperBuilder.AddMarkupContent(128, "\n");

                    // 添加记录按钮
                    paperBuilder.OpenElement(129, "div");
                    paperBuilder.AddAttribute(130, "class", "mt-2");
                    paperBuilder.OpenComponent<MudButton>(132);
                    // Adding creates the sub card in the service first; see HandleAddDialog for
                    // how the placeholder is removed on cancel.
                    paperBuilder.AddComponentParameter(133, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleAddDialog));
                    paperBuilder.AddComponentParameter(134, "Variant", Variant.Filled);
                    paperBuilder.AddComponentParameter(135, "Color", Color.Primary);
                    paperBuilder.AddComponentParameter(136, "StartIcon", Icons.Material.Filled.Add);
                    // Unlike the row buttons, the add button stays visible and is only disabled
                    // when read-only.
                    paperBuilder.AddComponentParameter(137, "Disabled", IsReadOnly);
                    paperBuilder.AddAttribute(138, "ChildContent", (RenderFragment)(buttonBuilder =>
                    {
                        buttonBuilder.AddMarkupContent(139, "添加记录");
                    }));
                    paperBuilder.CloseComponent();
                    paperBuilder.CloseElement();
                    paperBuilder.CloseElement();
                    paperBuilder.CloseElement();
                    paperBuilder.CloseElement();
                }));
                itemBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        // This global style block is emitted even when the card is hidden, so the header and body
        // overrides apply regardless of visibility.
        builder.AddMarkupContent(140, "<style>\n    .card-header {\n        padding: 0px !important;\n        background:transparent !important;\n    }\n    .card-body {\n        padding: 0 10px !important;\n        border-top: none !important\n    }\n</style>");
    }

    #endregion

    #region 生命周期方法

    /// <summary>
    /// 页面初始化（在OnParametersSet之前调用）
    /// </summary>
    protected override async Task OnPageInitializedAsync()
    {
        // Runs the base page initialization first, then wires this card to the service. Failures
        // while loading questions or sub cards are logged and leave the empty lists, so the card
        // still renders with no rows.
        await base.OnPageInitializedAsync();

        // 订阅事件数据变更事件，实现自动刷新
        if (FormSetService != null)
        {
            FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
        }

        // 解析 tip 参数
        ParseTipParameter();

        try
        {
            // 刷新题目列表和子卡片列表
            await RefreshQuestionList();
            await RefreshSubCardList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "初始化复选卡片失败");
        }
    }

    /// <summary>
    /// 处理表单值变更事件（由事件总线触发）
    /// </summary>
    private void HandleFormValueChanged()
    {
        // 刷新数据并重新渲染
        InvokeAsync(async () =>
        {
            // 保存当前弹窗状态
            var wasFormVisible = _isFormVisible;
            // The handler may be raised from outside the renderer's context, so the work is
            // marshalled through InvokeAsync. The dialog flags are captured before any await so
            // they can be put back after the refresh.
            var editingCardSubId = _editingCardSubId;

            // 刷新子卡片列表
            try
            {
                // 如果正在添加新记录，不刷新子卡片列表（避免显示未完成的占位子卡片）
                if (!_isAddingNewRecord)
                {
                    // While an add is in progress the placeholder sub card already exists in the
                    // service; skipping the reload keeps that half-filled row out of the table
                    // until the add finishes.
                    await RefreshSubCardList();
                }
            }
            catch (Exception ex)
            {
                // A failed reload is logged and the previous id list stays in place.
                _logger.LogError(ex, "处理表单值变更时刷新子卡片列表失败");
            }

            // 恢复弹窗状态
            if (editingCardSubId.HasValue && wasFormVisible && !_isAddingNewRecord)
            {
                // Restores the edit dialog state only for an edit of an existing record, not for
                // an add.
                _isFormVisible = true;
                _editingCardSubId = editingCardSubId;
            }

            // StateHasChanged still goes through ShouldRender, so the table only redraws if the
            // row count or one of the tracked flags differs from the last render.
            StateHasChanged();
        });
    }

    /// <summary>
    /// 解析卡片参数中的 tip 字段
    /// 使用 System.Text.Json 解析 form_card.parameter 字段
    /// </summary>
    private void ParseTipParameter()
    {
        // Any failure, including invalid JSON, ends in the catch with an empty tip, so a bad
        // parameter never breaks initialization. For example {"tip":"<b>Note</b>"} yields _tipData
        // = "<b>Note</b>".
        try
        {
            if (string.IsNullOrEmpty(Card.parameter))
            {
                _logger.LogInformation("卡片[{CardId}]-[{CardName}]参数为空，无法解析tip信息", Card.id, Card.name);
                _tipData = string.Empty;
                return;
            }

            _logger.LogWarning("解析卡片[{CardId}]-[{CardName}]tip参数: {Parameter}", Card.id, Card.name, Card.parameter);

            var jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                AllowTrailingCommas = true,
                ReadCommentHandling = JsonCommentHandling.Skip,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };

            // With PropertyNameCaseInsensitive, both "tip" and "Tip" keys fill TipParameter.Tip;
            // comments and trailing commas in the parameter text are tolerated.
            var jsonData = JsonSerializer.Deserialize<TipParameter>(Card.parameter, jsonOptions);

            if (jsonData != null)
            {
                _logger.LogInformation("解析成功 - Tip: {Tip}", jsonData.Tip);
                // An object without a tip key deserializes to a non-null TipParameter with a null
                // Tip, which becomes an empty string here.
                _tipData = jsonData.Tip ?? string.Empty;
            }
            else
            {
                // Deserialize returns null for the JSON literal null; the manual extraction is
                // then tried as a second path.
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
    /// 从 JSON 字符串中手动提取 tip 值
    /// </summary>
    private string ExtractTipFromJson(string jsonString)
    {
        // Reads the "tip" property with JsonDocument; the lookup is case-sensitive, unlike the
        // deserializer path. TryGetProperty throws when the root is not an object and GetString
        // throws when tip is not a string; both cases land in the catch and return an empty
        // string.
        try
        {
            _logger.LogInformation("尝试手动提取 Tip，JSON: {Json}", jsonString);

            // The using declaration disposes the pooled JsonDocument memory when the method
            // returns.
            using var doc = JsonDocument.Parse(jsonString);

            if (doc.RootElement.TryGetProperty("tip", out var tipElement))
            {
                var tipValue = tipElement.GetString();
                _logger.LogInformation("成功提取 Tip: {Tip}", tipValue);
                return tipValue ?? string.Empty;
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
    /// 检查文本中是否包含图片标签
    /// </summary>
    private bool ContainsImage(string text)
    {
        // Null or empty text never counts as containing an image.
        if (string.IsNullOrEmpty(text))
            return false;

        // Case-insensitive substring checks, so "<IMG src=...>" or an inline data:image URI both
        // count; the text is not parsed as HTML.
        return text.Contains("<img", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("<picture", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("<image", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("data:image", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 刷新题目列表（按链表顺序，处理 pre_uid/next_uid 链表）
    /// 根据字段来源（新建/引用）应用不同的可见性和顺序规则
    /// </summary>
    private Task RefreshQuestionList()
    {
        // In reference mode the question list comes from the related form; in every other case the
        // card's own questions are ordered by their pre_uid/next_uid chain. Returns a completed
        // task because all work is synchronous.
        if (CurrentMultipleSourceMode == MultipleSourceMode.Reference)
        {
            // Reference mode without a related form id falls through to the linked-list ordering
            // of the card's own questions.
            if (Card.related_form_id != null)
            {
                // Takes every question of the whole form set that belongs to the related form,
                // ordered by sort_index and then by creation time for ties.
                _sortedQuestions = FormSetService!.FormSet!.form_question
                    .Where(q => q.form_id == Card.related_form_id!.Value)
                    .OrderBy(q => q.sort_index)
                    .ThenBy(q => q.created_at)
                    .ToList();
                return Task.CompletedTask;
            }
        }

        // 使用链表结构重建顺序（新建字段）
        var allQuestions = Card.form_question ?? new List<form_question>();
        // ToDictionary throws on duplicate question ids; that exception surfaces in
        // OnPageInitializedAsync, which logs it.
        var questionDict = allQuestions.ToDictionary(q => q.id);

        // 找到表头（pre_uid 为 null 的节点）
        _sortedQuestions = new List<form_question>();
        // The head is the first question whose pre_uid is null; if several have null, only the
        // first found starts the chain.
        var head = allQuestions.FirstOrDefault(q => q.pre_uid == null);

        // 按链表顺序遍历
        while (head != null)
        {
            // Walks next_uid links through the dictionary: with A(next B), B(next C), C(next null)
            // the result is [A, B, C].
            _sortedQuestions.Add(head);
            // A next_uid that is null or not among the card's questions ends the walk, so only the
            // questions reached so far are kept.
            head = head.next_uid != null && questionDict.TryGetValue(head.next_uid.Value, out var next)
                ? next
                : null;
        }

        // 如果链表为空或未找到表头，退化为按 sort_index 排序
        if (_sortedQuestions.Count == 0 && allQuestions.Count > 0)
        {
            // Fallback used only when no question has a null pre_uid; then ordering is sort_index,
            // then created_at.
            _sortedQuestions = allQuestions
                .OrderBy(q => q.sort_index)
                .ThenBy(q => q.created_at)
                .ToList();
        }

        // _sortedQuestions is now the single order used by header, rows, validation and every
        // dialog.
        return Task.CompletedTask;
    }

    /// <summary>
    /// 刷新子卡片列表
    /// </summary>
    private async Task RefreshSubCardList()
    {
        // A null list from the service becomes an empty list, so the table and ShouldRender never
        // see null.
        _subCardIds = FormSetService.GetSubCardIdList(Card.id) ?? new List<Guid>();
        // Logs the card id and the number of sub card ids after each reload.
        _logger.LogInformation("FormCardMulti: 刷新子卡片列表完成，CardID: {CardId}, SubCardIDs数量: {SubCardIds}", Card.id, _subCardIds.Count);
        // 强制刷新UI
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// 判断是否需要重新渲染
    /// </summary>
    protected override bool ShouldRender()
    {
        // 如果卡片ID或显示状态发生了变化（换卡时），强制重新渲染
        // subCardId 变化返回 true，确保标题和数据能及时更新
        var currentCardId = Card.id;
        // Snapshot of the state ShouldRender compares; the framework's first render happens
        // regardless of this method.
        var currentVisibility = is_visible;
        var currentSubCardCount = _subCardIds?.Count ?? 0;
        var isFormVisible = _isFormVisible;
        var editingCardSubId = _editingCardSubId;
        var isCollapsible = _isCollapsible;

        // Returns true when the card id or visibility changed (then the other snapshots are reset
        // too) or when the row count, dialog flag, editing id or collapse state changed; otherwise
        // the render is skipped. Changes in cell values alone, with the same row count, do not
        // pass this check.
        bool shouldRender = false;

        // A card or visibility change records every current value, so the following request
        // compares against this render rather than older ones.
        if (currentCardId != _previousCardId || currentVisibility != _previousVisibility)
        {
            _previousCardId = currentCardId;
            _previousVisibility = currentVisibility;
            shouldRender = true;
            // 重置其他缓存值，下一轮 ShouldRender 再比较
            _previousSubCardCount = currentSubCardCount;
            _previousIsFormVisible = isFormVisible;
            _previousEditingCardSubId = editingCardSubId;
            _previousIsCollapsible = isCollapsible;
            return true;
        }

        // Only the row count is compared, not the ids, which is why the add and edit paths empty
        // the list first: the count drops to 0 and then returns, giving two renders that redraw
        // every cell.
        if (currentSubCardCount != _previousSubCardCount ||
            isFormVisible != _previousIsFormVisible ||
            editingCardSubId != _previousEditingCardSubId ||
            isCollapsible != _previousIsCollapsible)
        {
            _previousSubCardCount = currentSubCardCount;
            _previousIsFormVisible = isFormVisible;
            _previousEditingCardSubId = editingCardSubId;
            _previousIsCollapsible = isCollapsible;
            shouldRender = true;
        }

        // False means Blazor keeps the previous output for this request.
        return shouldRender;
    }

    #endregion

    #region 事件处理方法

    /// <summary>
    /// 切换可折叠状态
    /// </summary>
    private void ToggleCollapse()
    {
        // Flipping the field changes the value ShouldRender compares, so this StateHasChanged
        // always leads to a render.
        _isCollapsible = !_isCollapsible;
        StateHasChanged();
    }

    /// <summary>
    /// 获取单元格显示文本（根据问题类型和值）
    /// </summary>
    private string GetCellDisplayText(object? result,form_question question)
    {
        // A missing value shows as an empty cell.
        if (result == null)
        {
            return "";
        }

        // Multi-value answers are joined with commas, e.g. ["A","B"] shows "A,B"; a plain string
        // is not IEnumerable<string> and skips this branch.
        if(result is IEnumerable<string> list)
        {
            return string.Join(",", list);
        }

        // Dates use the question's own date_format when set, otherwise yyyy-MM-dd, e.g.
        // 2023-05-07.
        if (question.data_type == "日期" && result is DateTime dateTime)
        {
            return dateTime.ToString(question.date_format ?? "yyyy-MM-dd");
        }

        // Everything else uses ToString, which follows the current culture for numbers and dates.
        var str = result.ToString() ?? "";
        // Any text containing a dot loses trailing zeros and a trailing dot: "12.500" shows "12.5"
        // and "3.000" shows "3". This applies to every such string, not only numeric values.
        if (str.Contains('.'))
        {
            return str.TrimEnd('0').TrimEnd('.');
        }

        return str;
    }

    #endregion

    #region 操作方法（增删改查）

    /// <summary>
    /// 处理MudTable行点击事件（TableRowClickEventArgs包含Item属性）
    /// </summary>
    private async Task HandleRowClickEvent(TableRowClickEventArgs<Guid> args)
    {
        // Row clicks share the view path, so the view dialog can also lead on to editing.
        await HandleView(args.Item);
    }

    /// <summary>
    /// 处理查看记录操作（打开BioFormCardMultiViewDialog弹窗，可编辑）
    /// ViewDialog中的"编辑"按钮会关闭ViewDialog并触发编辑操作
    /// </summary>
    private async Task HandleView(Guid rowData)
    {
        // Opens the view dialog with the same question order as the table; the dialog also gets
        // IsReadOnly so it can limit itself. Errors are logged and the dialog simply does not
        // appear.
        try
        {
            // 打开查看弹窗，传入sortedQuestions
            var parameters = new DialogParameters<Dorrinor.FormSetLib.Dialog.DorrinorFormCardMultiViewDialog>
            {
                { x => x.FormSetService, FormSetService },
                { x => x.SubCardId, rowData },
                { x => x.SortedQuestions, _sortedQuestions },
                { x => x.IsReadOnly, IsReadOnly }
            };

            // Escape may close the view dialog, unlike the edit dialogs, which disable it.
            var options = new DialogOptions
            {
                MaxWidth = MaxWidth.ExtraExtraLarge,
                CloseOnEscapeKey = true  // ESC键关闭ViewDialog
            };

            // ShowAsync returns a dialog reference; awaiting Result below waits until the user
            // closes it.
            var dialog = await inj_dialogService.ShowAsync<Dorrinor.FormSetLib.Dialog.DorrinorFormCardMultiViewDialog>(
                "查看记录",
                parameters,
                options);

            // A close with Data true is the dialog's request to switch to editing the same row.
            var result = await dialog.Result;

            // ViewDialog关闭后，如果返回值是true表示需要打开编辑弹窗
            if (result is { Canceled: false, Data: bool shouldEdit } && shouldEdit)
            {
                // Editing starts only after the view dialog is closed, so two dialogs are never
                // open at once; HandleEditDialog still rejects read-only cards.
                await HandleEditDialog(rowData);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "打开查看弹窗失败");
        }
    }

    /// <summary>
    /// 处理编辑记录操作（打开BioFormCardMultiEditDialog弹窗）
    /// 使用循环实现"重新开始"功能，不使用递归
    /// </summary>
    /// <param name="rowData">行数据（子卡片ID）</param>
    private async Task HandleEditDialog(Guid rowData)
    {
        // Read-only cards never open the edit dialog, even when reached from the view dialog.
        if (IsReadOnly)
        {
            return;
        }

        // One parameter set is built once and reused for every pass of the loop, so each reopened
        // dialog edits the same sub card with the same question order.
        try
        {
            // 打开编辑弹窗，传入sortedQuestions
            var parameters = new DialogParameters<Dorrinor.FormSetLib.Dialog.DorrinorFormCardMultiEditDialog>
            {
                { x => x.FormSetService, FormSetService },
                { x => x.CardId, Card.id },
                { x => x.SubCardId, rowData },
                { x => x.SortedQuestions, _sortedQuestions },
                { x => x.HierarchyLevel, HierarchyLevel },
                { x => x.AdaptiveDeviceType, AdaptiveDeviceType },
                { x => x.IsAdding, false }  // 明确告诉子组件这是编辑记录
            };

            // Escape is off so the dialog only closes through its own buttons, which decide
            // between saving and cancelling.
            var options = new DialogOptions
            {
                MaxWidth = MaxWidth.ExtraExtraLarge,
                CloseOnEscapeKey = false
            };

            // The dialog is reopened in a loop rather than recursively until validation passes or
            // the user cancels.
            bool shouldContinue = true;
            // Each pass waits for the dialog to close before validating.
            while (shouldContinue)
            {
                var dialog = await inj_dialogService.ShowAsync<Dorrinor.FormSetLib.Dialog.DorrinorFormCardMultiEditDialog>(
                    "编辑记录",
                    parameters,
                    options);

                // A null result is treated like a cancel.
                var result = await dialog.Result;

                // ValidateRequiredQuestionsAsync reads _editingCardSubId, so it must be set before
                // validating; left null, every validation would fail.
                if (result != null && !result.Canceled)
                {
                    // 设置 _editingCardSubId，确保取消编辑时能正确处理
                    _editingCardSubId = rowData;

                    // 验证必填字段
                    var validationResult = await ValidateRequiredQuestionsAsync();
                    // Failed validation shows a snackbar and the loop opens the dialog again for
                    // the same record.
                    if (!validationResult.IsValid)
                    {
                        // The message is generic; the per-question list in the validation result
                        // is not shown here.
                        inj_snackbar.Add("请检查必填项是否填写完整", Severity.Error);
                    }
                    else
                    {
                        // 验证通过，退出循环
                        shouldContinue = false;

                        // 保存成功后，强制刷新数据并直接更新UI（确保弹窗和表格同时显示最新数据）
                        _subCardIds = new List<Guid>();
                        // Emptying the list before rendering forces ShouldRender to see a count
                        // change, and the refill below changes it again, so rows with new values
                        // are redrawn even when the row count is unchanged.
                        await InvokeAsync(StateHasChanged);
                        // The short pause lets the empty table render before the reload fills it
                        // again.
                        await Task.Delay(50); // 给UI一点时间清除旧数据
                        // Reloads the ids from the service and triggers another render request.
                        await RefreshSubCardList();

                        // Tells the rest of the form that values changed; this also raises this
                        // card's own HandleFormValueChanged.
                        FormSetService.NotifyQuestionValueChanged();

                        // 清理编辑状态并强制刷新UI
                        _editingCardSubId = null;
                    }
                }
                else
                {
                    // 用户取消，退出循环
                    shouldContinue = false;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "打开编辑弹窗失败");
        }
    }

    /// <summary>
    /// 处理新增记录操作（打开BioFormCardMultiEditDialog弹窗，isAdding=true，先插入子卡片）
    /// </summary>
    private async Task HandleAddDialog()
    {
        // Read-only cards cannot add; the button is already disabled in that case.
        if (IsReadOnly)
        {
            return;
        }

        // Kept outside the try so the catch block can delete a placeholder that was created before
        // the failure.
        Guid? newSubCardId = null;

        // The sub card must exist before the dialog opens because the dialog edits it by id; every
        // exit path below either keeps it after validation passed or deletes it.
        try
        {
            // 先调用AddSubCard添加新子卡片
            var subCardId = await FormSetService.AddSubCard(Card.id);
            // From here on any exception leads to deletion of this id in the catch block.
            newSubCardId = subCardId;
            // Set right after creation so HandleFormValueChanged skips reloading and
            // OnPageDisposedAsync knows there is a placeholder to delete.
            _isAddingNewRecord = true;
            // Validation reads _editingCardSubId, so the new id must be stored before the dialog
            // result is checked.
            _editingCardSubId = newSubCardId;

            // 打开新增弹窗，传入sortedQuestions，isAdding=true，带新的subCardId
            var parameters = new DialogParameters<Dorrinor.FormSetLib.Dialog.DorrinorFormCardMultiEditDialog>
            {
                { x => x.FormSetService, FormSetService },
                { x => x.CardId, Card.id },
                { x => x.SubCardId, newSubCardId },
                { x => x.SortedQuestions, _sortedQuestions },
                { x => x.HierarchyLevel, HierarchyLevel },
                { x => x.AdaptiveDeviceType, AdaptiveDeviceType },
                { x => x.IsAdding, true }  // 明确告诉子组件这是新增记录
            };

            // Escape is off so only the dialog's buttons close it.
            var options = new DialogOptions
            {
                MaxWidth = MaxWidth.ExtraExtraLarge,
                CloseOnEscapeKey = false
            };

            // The dialog receives IsAdding true so it treats the sub card as a new record.
            var dialog = await inj_dialogService.ShowAsync<Dorrinor.FormSetLib.Dialog.DorrinorFormCardMultiEditDialog>(
                "新增记录",
                parameters,
                options);

            // Waits for the user to save or cancel.
            var result = await dialog.Result;

            // A null result counts as cancel and deletes the placeholder.
            if (result != null && !result.Canceled)
            {
                // 验证必填字段
                var validationResult = await ValidateRequiredQuestionsAsync();
                // On failure the flags stay set and control passes to the loop in
                // HandleAddDialogContinue.
                if (!validationResult.IsValid)
                {
                    // Same generic snackbar as in the edit path.
                    inj_snackbar.Add("请检查必填项是否填写完整", Severity.Error);
                    // 显示错误消息（由子组件处理）
                    await HandleAddDialogContinue(newSubCardId.Value);
                    return;
                }

                // The record is kept; clearing the flag lets later form changes reload the table
                // again.
                _isAddingNewRecord = false;
                _editingCardSubId = null;
            }
            else
            {
                // 用户取消弹窗，删除刚插入的子卡片
                if (newSubCardId.HasValue)
                {
                    // Cancel removes the sub card so no empty record is left behind.
                    _logger.LogInformation("取消添加记录，删除子卡片：CardID={CardId}, SubCardID={SubCardId}",
                        Card.id, newSubCardId.Value);
                    // The deletion happens in the service before the flags are cleared and the
                    // table is reloaded.
                    await FormSetService.DeleteSubCard(Card.id, newSubCardId.Value);
                }
                // Cleared after deletion so disposal won't try to delete the same sub card again.
                _isAddingNewRecord = false;
                _editingCardSubId = null;
            }

            // 强制刷新数据并直接更新UI（确保弹窗和表格同时显示最新数据）
            _subCardIds = new List<Guid>();
            // Same clear, render, wait, reload order as in the edit path, so rows redraw even with
            // an unchanged row count.
            await InvokeAsync(StateHasChanged);
            // Gives the emptied table a moment to render before the refill.
            await Task.Delay(50); // 给UI一点时间清除旧数据
            // Reloads ids from the service, now including the saved record or without the deleted
            // one.
            await RefreshSubCardList();

            // Notifies the form of the changed data after the table is up to date.
            FormSetService.NotifyQuestionValueChanged();
        }
        catch (Exception ex)
        {
            // Any failure from creation to reload ends here and is logged before cleanup.
            _logger.LogError(ex, "打开新增弹窗失败");
            // 发生异常时，尝试删除刚插入的子卡片
            if (newSubCardId.HasValue)
            {
                // Cleanup is best effort; a second failure while deleting is swallowed so the
                // flags below are still reset.
                try
                {
                    // Removes the placeholder created before the failure, if creation itself
                    // succeeded.
                    await FormSetService.DeleteSubCard(Card.id, newSubCardId.Value);
                }
                catch
                {
                    // 忽略清理异常
                }
            }
            // Resetting both fields ends the add state even when the cleanup failed.
            _isAddingNewRecord = false;
            _editingCardSubId = null;
        }
    }

    /// <summary>
    /// 继续显示新增弹窗（用于验证失败后的重新编辑）
    /// </summary>
    private async Task HandleAddDialogContinue(Guid subCardId)
    {
        // Reopens the add dialog for an existing placeholder after a failed validation and loops
        // until it passes or the user cancels. It ends with the same clear, reload and notify
        // sequence as HandleAddDialog.
        try
        {
            // 打开新增弹窗，传入sortedQuestions，isAdding=true，传入已存在的subCardId
            var parameters = new DialogParameters<Dorrinor.FormSetLib.Dialog.DorrinorFormCardMultiEditDialog>
            {
                { x => x.FormSetService, FormSetService },
                { x => x.CardId, Card.id },
                { x => x.SubCardId, subCardId },
                { x => x.SortedQuestions, _sortedQuestions },
                { x => x.HierarchyLevel, HierarchyLevel },
                { x => x.AdaptiveDeviceType, AdaptiveDeviceType },
                { x => x.IsAdding, true }  // 明确告诉子组件这是新增记录
            };

            // Escape is off, as in the first add dialog.
            var options = new DialogOptions
            {
                MaxWidth = MaxWidth.ExtraExtraLarge,
                CloseOnEscapeKey = false
            };

            // 循环处理验证失败后重新编辑的情况
            bool shouldContinue = true;
            // Each pass shows the dialog for the same subCardId; _editingCardSubId still holds it
            // from HandleAddDialog, which validation needs.
            while (shouldContinue)
            {
                // IsAdding stays true, so the dialog still treats the record as new.
                var dialog = await inj_dialogService.ShowAsync<Dorrinor.FormSetLib.Dialog.DorrinorFormCardMultiEditDialog>(
                    "新增记录",
                    parameters,
                    options);

                // Null or cancelled results end the loop through the else branch.
                var result = await dialog.Result;

                // Validation reads _editingCardSubId, which still equals subCardId from the first
                // add dialog.
                if (result != null && !result.Canceled)
                {
                    // 验证必填字段
                    var validationResult = await ValidateRequiredQuestionsAsync();
                    // Invalid input shows the snackbar and the loop shows the dialog again.
                    if (!validationResult.IsValid)
                    {
                        inj_snackbar.Add("请检查必填项是否填写完整", Severity.Error);
                    }
                    else
                    {
                        // 验证通过，退出循环
                        shouldContinue = false;
                        // The record is kept, so the add state ends here.
                        _isAddingNewRecord = false;
                        _editingCardSubId = null;
                    }
                }
                else
                {
                    // 用户取消弹窗，删除刚插入的子卡片
                    shouldContinue = false;
                    // Cancelling at any later pass still removes the placeholder, so an add never
                    // leaves a record that failed validation.
                    _logger.LogInformation("取消添加记录，删除子卡片：CardID={CardId}, SubCardID={SubCardId}",
                        Card.id, subCardId);
                    // Deletes the placeholder before the flags are cleared.
                    await FormSetService.DeleteSubCard(Card.id, subCardId);
                    _isAddingNewRecord = false;
                    _editingCardSubId = null;
                }
            }

            // 强制刷新数据并直接更新UI（确保弹窗和表格同时显示最新数据）
            _subCardIds = new List<Guid>();
            // Emptying the ids before this render, then reloading, makes the row count change so
            // ShouldRender redraws the table.
            await InvokeAsync(StateHasChanged);
            await Task.Delay(50); // 给UI一点时间清除旧数据
            await RefreshSubCardList();

            // Notifies the form only after the reload, as in the other paths.
            FormSetService.NotifyQuestionValueChanged();
        }
        catch (Exception ex)
        {
            // Unlike HandleAddDialog's catch, this one only resets the flags; the placeholder is
            // not deleted here.
            _logger.LogError(ex, "继续编辑新增记录失败");
            _isAddingNewRecord = false;
            _editingCardSubId = null;
        }
    }

    /// <summary>
    /// 处理删除记录操作
    /// </summary>
    private async Task HandleDelete(Guid rowData)
    {
        // Only a true result from the message box deletes; cancelling or closing the box leaves
        // the record as it is.
        try
        {
            // Guard in case the action is reached while the card is read-only.
            if (IsReadOnly)
            {
                return;
            }

            // MudBlazor's ShowMessageBox returns a nullable bool, true only for the first button.
            var result = await inj_dialogService.ShowMessageBox(
                "确认删除",
                "确定要删除这条记录吗？",
                "删除",
                "取消");

            // Comparing with true treats both false and null as no.
            if (result == true)
            {
                // Deletes the sub card in the service before reloading ids, so the removed row
                // disappears in the reload.
                await FormSetService.DeleteSubCard(Card.id, rowData);
                // The row count drops, so ShouldRender lets the table redraw.
                await RefreshSubCardList();

                // 通知 Form 组件子卡片数据已变更，触发重新获取 f_count
                FormSetService.NotifyQuestionValueChanged();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "删除记录失败");
        }
    }

    #endregion

    #region 私有辅助方法

    /// <summary>
    /// 验证必填题目
    /// </summary>
    private async Task<ValidationResult> ValidateRequiredQuestionsAsync()
    {
        // Checks every question of _sortedQuestions for the sub card in _editingCardSubId;
        // questions that are not required or are hidden for that sub card are skipped.
        var result = new ValidationResult();

        // Without a sub card id nothing can be read, so the result is invalid with a single
        // message.
        if (_editingCardSubId == null)
        {
            result.IsValid = false;
            result.ErrorMessages.Add("编辑的子卡片ID为空");
            return result;
        }

        // Order follows _sortedQuestions, so FirstInvalidQuestion is the first failing one in
        // table order.
        foreach (var question in _sortedQuestions)
        {
            // 先检查题目是否隐藏
            bool isVisible = FormSetService.TryGetQuestionStatus(question, _editingCardSubId);
            // A required question hidden by the service's status for this sub card is not checked.
            if (!question.is_required || !isVisible)
            {
                continue;
            }

            // Each question is validated according to its data type.
            bool isValid = await ValidateQuestionValueAsync(question, _editingCardSubId.Value);
            if (!isValid)
            {
                result.ErrorMessages.Add($"【{question.display_name}】");
                if (result.FirstInvalidQuestion == null)
                {
                    result.FirstInvalidQuestion = question;
                }
            }
        }

        // For example, three questions with one required, visible and empty give one message and
        // IsValid false.
        result.IsValid = !result.ErrorMessages.Any();

        return result;
    }

    /// <summary>
    /// 验证单个题目的值
    /// </summary>
    private async Task<bool> ValidateQuestionValueAsync(form_question question, Guid subCardId)
    {
        // Exceptions while reading or checking a value count as a failed validation, so an
        // unreadable required question blocks saving.
        try
        {
            // Reads the value of this question for the given sub card.
            var value = FormSetService.GetQuestionValue(question, subCardId);

            // Dispatches on the data_type literal; any type not listed passes validation.
            return question.data_type switch
            {
                "文本" => ValidateTextValue(value),
                "数值" => ValidateNumberValue(value),
                "选择" => ValidateSelectValue(value),
                "日期" => ValidateDateValue(value),
                "文件" => ValidateFileValue(value),
                "耗材" => await ValidateConsumableValueAsync(question),
                _ => true
            };
        }
        catch (Exception ex)
        {
            // Logs the question and sub card ids before reporting the question as invalid.
            _logger.LogError(ex, "验证题目值失败：QuestionID={QuestionId}, SubCardID={SubCardID}",
                question.id, subCardId);
            return false;
        }
    }
    /// <summary>
    /// Unlike the other checks, this one looks at consumable usage for the whole patient event and
    /// the question id, not at a value tied to the sub card being edited.
    /// </summary>
    private async Task<bool> ValidateConsumableValueAsync(form_question question)
    {
        // When the service is absent or its PatientEventID is Guid.Empty, the question counts as
        // unfilled.
        if (FormSetService == null || FormSetService.PatientEventID == Guid.Empty)
            return false;

        // Loads the recorded usages for this event and question from the consumable service.
        var usages = await _consumableDataService
            .GetUsageAsync(FormSetService.PatientEventID, question.id);

        // Filled when at least one usage has at least one selected value that is not blank.
        return usages.Any(u => u.SelectedValues.Any(v => !string.IsNullOrWhiteSpace(v.Value)));
    }

    /// <summary>
    /// 验证文本值
    /// </summary>
    private bool ValidateTextValue(object? value)
    {
        // A missing value is never filled.
        if (value == null)
            return false;

        // Any object counts once its ToString is non-blank, e.g. "  " fails and "a" passes.
        var str = value.ToString();
        if (string.IsNullOrWhiteSpace(str))
            return false;

        // Trimmed text that is empty also fails here.
        if (str.Trim().Length == 0)
            return false;

        return true;
    }

    /// <summary>
    /// 验证数值
    /// </summary>
    private bool ValidateNumberValue(object? value)
    {
        // Missing values fail.
        if (value == null)
            return false;

        // Boxed decimal, int, double or float pass whatever their value, so 0 counts as filled;
        // other numeric types such as long fall through to the checks below.
        if (value is decimal || value is int || value is double || value is float)
            return true;

        // Numeric text passes if decimal.TryParse accepts it under the current culture, e.g.
        // "12.5"; "abc" fails.
        if (value is string str && decimal.TryParse(str, out _))
            return true;

        return false;
    }

    /// <summary>
    /// 验证选择值
    /// </summary>
    private bool ValidateSelectValue(object? value)
    {
        // Nothing selected means invalid.
        if (value == null)
            return false;

        // 支持多选情况
        if (value is IEnumerable<string> list)
        {
            // A multi-select passes when any entry is not blank, e.g. ["", "A"] passes and ["", "
            // "] fails.
            return list.Any(s => !string.IsNullOrEmpty(s?.Trim()));
        }

        // A single selection passes when its text is not blank.
        var str = value.ToString();
        if (string.IsNullOrWhiteSpace(str))
            return false;

        if (str.Trim().Length == 0)
            return false;

        return true;
    }

    /// <summary>
    /// 验证日期值
    /// </summary>
    private bool ValidateDateValue(object? value)
    {
        // 可空的 DateTime
        if (value is DateTime dt)
            return dt != default;

        // 如果将来改为 DateTime?，也能兼容
        if (value != null && value.GetType() == typeof(DateTime?))
        {
            var nullableDt = (DateTime?)value;
            return nullableDt.HasValue && nullableDt.Value != default;
        }

        // Anything else, including null, date strings and default(DateTime), counts as unfilled.
        return false;
    }

    /// <summary>
    /// 验证文件（支持可空）
    /// </summary>
    private bool ValidateFileValue(object? value)
    {
        // No file value means invalid.
        if (value == null)
            return false;

        // 支持多文件
        if (value is IEnumerable<string> files)
        {
            // A list of files passes when any entry is non-blank.
            return files.Any(f => !string.IsNullOrEmpty(f?.Trim()));
        }

        // A single file value passes when its text is not blank.
        var str = value.ToString();
        if (string.IsNullOrWhiteSpace(str))
            return false;

        if (str.Trim().Length == 0)
            return false;

        return true;
    }

    /// <summary>
    /// 组件渲染后回调
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Only defers to the base class; this card adds no after-render work.
        await base.OnAfterRenderAsync(firstRender);
    }

    /// <summary>
    /// 页面释放前的清理工作
    /// </summary>
    protected override async Task OnPageDisposedAsync()
    {
        // Deletes a placeholder left by an unfinished add, so closing the page mid-add leaves no
        // empty record, then stops listening to the service.
        await base.OnPageDisposedAsync();

        // A failed deletion is logged and disposal continues to the unsubscribe below.
        try
        {
            // 如果正在添加新记录，删除子卡片
            if (_isAddingNewRecord && _editingCardSubId != null && FormSetService != null)
            {
                // Only an add in progress leaves both _isAddingNewRecord set and _editingCardSubId
                // holding the placeholder id.
                _logger.LogInformation("组件释放时清理未保存的子卡片：CardId={CardId}, SubCardId={SubCardId}",
                    Card.id, _editingCardSubId);
                // Removes the unsaved sub card from the service.
                await FormSetService.DeleteSubCard(Card.id, _editingCardSubId.Value);
            }
        }
        catch (Exception ex)
        {
            // The error is logged, and the event handler is still removed below.
            _logger.LogError(ex, "组件释放时删除未保存子卡片失败");
        }

        // 取消订阅事件数据变更事件
        if (FormSetService != null)
        {
            // Removing the handler keeps the service from invoking this disposed component on
            // later value changes.
            FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
        }
    }

    #endregion
}
