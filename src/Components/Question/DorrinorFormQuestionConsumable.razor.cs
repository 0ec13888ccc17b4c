#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dorrinor.Core.FormSetDC;
using Dorrinor.FormSetLib.Base;
using Dorrinor.FormSetLib.Components.Tip;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.FormSetLib.Slot.FormEngine;
using Dorrinor.HtmlEditor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Dorrinor.Core.Services;
using MudBlazor;
using Dorrinor.Models;

namespace Dorrinor.FormSetLib.Components.Question;

/// <summary>
/// Lifecycle work runs in the OnPageInitializedAsync and OnPageDisposedAsync overrides rather than
/// in ComponentBase hooks; the dispose override undoes both the save-context registration and the
/// form event subscription made at startup.
/// </summary>
public class DorrinorFormQuestionConsumable : Base.Base, IAsyncDisposable
{
    [Inject] private IConsumableDataService _consumableDataService { get; set; } = null!;
    [Inject] private ILogger<DorrinorFormQuestionConsumable> _logger { get; set; } = null!;
    [Inject] private ILoggerFactory inj_loggerFactory { get; set; } = null!;
    [Inject] private IJSRuntime inj_jsRuntime { get; set; } = null!;
    [Inject] private ISnackbar inj_snackbar { get; set; } = null!;
    [Inject] private IDialogService inj_dialogService { get; set; } = null!;
    [Inject] private IStaticDataService inj_staticDataService { get; set; } = null!;
    [Inject] private IConfiguration inj_configuration { get; set; } = null!;
    [Inject] private IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = null!;

    /// <summary>
    /// Supplies the patient event id, the question visibility status, the value-changed event and
    /// the linker-rule refresh; many paths check it for null and then skip those steps.
    /// </summary>
    [CascadingParameter(Name = nameof(FormSetService))][EditorRequired] public IFormsetService FormSetService { get; set; }
    /// <summary>
    /// Passed to every usage load and save, so records are scoped per sub-card; it is also compared
    /// with the save context's SubCardId to decide whether this instance joins that context.
    /// </summary>
    [CascadingParameter(Name = nameof(SubCardId))][EditorRequired] public Guid? SubCardId { get; set; }
    [CascadingParameter(Name = nameof(QuestionTitleActions))] public Func<IFormsetService, Dorrinor.Models.form_question, Guid?, RenderFragment> QuestionTitleActions { get; set; }

    [Parameter, EditorRequired] public form_question Question { get; set; }
    [Parameter] public AdaptiveDeviceType AdaptiveDeviceType { get; set; }
    [Parameter] public bool IsInTable { get; set; } = false;
    /// <summary>
    /// Cascaded under the name "IsReadOnlyEvent"; when true inputs are disabled, the action column
    /// and add button are not rendered, and the mutating handlers return before touching _records.
    /// </summary>
    [CascadingParameter(Name = "IsReadOnlyEvent")] private bool IsReadOnly { get; set; }
    [CascadingParameter(Name = "IsInMultiEdit")] private bool IsInMultiEdit { get; set; }
    /// <summary>
    /// Shared context for a multi-edit save; this component registers with it only when
    /// HasPendingSaveContext holds, and then exposes its draft through the internal methods near
    /// the end of the class.
    /// </summary>
    [CascadingParameter(Name = "ConsumableSaveContext")] private ConsumableEditSaveContext ConsumableSaveContext { get; set; }

    /// <summary>
    /// Guid.Empty is turned into null, so LoadUsageRecordsAsync and SaveUsageRecordsAsync both skip
    /// their service calls until the form carries a real patient event.
    /// </summary>
    private Guid? PatientEventId => FormSetService is not null && FormSetService.PatientEventID != Guid.Empty
    ? FormSetService.PatientEventID
    : null;

    /// <summary>
    /// Null when there is no form service; only an explicit false hides the question body, so null
    /// and true both render.
    /// </summary>
    private bool? QuestionDisplayStatus => FormSetService?.TryGetQuestionStatus(Question, SubCardId);

    /// <summary>
    /// Stays null when the question has no consumable_config_id or the service returns none; most
    /// methods return early on null and the render shows a warning instead of inputs.
    /// </summary>
    private ConsumableConfigDto _config;
    private List<ConsumableAttributeDefDto> _attributeDefs = new();
    /// <summary>
    /// Rebuilt together with _attributeDefs; resolves ParentCode to the parent definition and tells
    /// OnEditingAttributeChangedAsync which codes belong to the template.
    /// </summary>
    private readonly Dictionary<string, ConsumableAttributeDefDto> _attributeDefLookup = new(StringComparer.Ordinal);
    /// <summary>
    /// Position of each code in _attributeDefs; the legacy chain treats position index - 1 as the
    /// parent, so this must match the list order exactly.
    /// </summary>
    private readonly Dictionary<string, int> _attributeIndexLookup = new(StringComparer.Ordinal);
    /// <summary>
    /// Committed records shown in the table, the radio row or the inline editor; loads, saves and
    /// AcceptPendingConsumable replace or mutate it, and SaveUsageRecordsAsync sends it as a whole.
    /// </summary>
    private List<ConsumableRecordModel> _records = new();
    /// <summary>
    /// Holds a key produced by BuildRecordKey, matched ordinally against
    /// ConsumableSingleOption.Key; null means no radio is checked.
    /// </summary>
    private string _selectedSingleOptionKey;
    private string _singleSelectModeMessage;
    private Severity _singleSelectModeMessageSeverity = Severity.Info;
    private List<ConsumableSingleOption> _singleSelectOptions = new();
    /// <summary>
    /// Filled only by GetOrLoadOptionsAsync and not cleared anywhere in the class, so a reload
    /// after a form change reuses option lists fetched earlier; the synchronous readers depend on
    /// entries being present before render.
    /// </summary>
    private readonly Dictionary<string, List<PropertyOptionDto>> _optionsCache = new(StringComparer.Ordinal);

    private bool _showRecordDialog = false;
    /// <summary>
    /// Null while the draft is a new record; otherwise the position in _records that a save
    /// overwrites, and it also switches dialog title and button text.
    /// </summary>
    private int? _editingRecordIndex = null;
    /// <summary>
    /// The draft shown by RenderRecordEditor; it is built as a copy of the source record so
    /// cancelling the dialog leaves _records untouched.
    /// </summary>
    private ConsumableRecordModel _editingRecord = new();
    /// <summary>
    /// Filled by ValidateEditingRecord with codes of required visible attributes left blank; any
    /// edit or dialog open/close clears it, so the red markers disappear on the next change.
    /// </summary>
    private readonly HashSet<string> _editingRequiredErrorCodes = new(StringComparer.Ordinal);
    /// <summary>
    /// Set when the configuration has no AttributeDefs and definitions were synthesized from the
    /// parallel code, name and type lists; it switches visibility, enabling, clearing and parent
    /// lookup to the positional rules.
    /// </summary>
    private bool _useLegacyAttributeChain;
    /// <summary>
    /// Prevents overlapping reloads when the form raises value-changed several times while a reload
    /// is still awaiting the service.
    /// </summary>
    private bool _isReloadingUsageRecords;
    /// <summary>
    /// Used with SetKey on the radio group; each click increments it so the renderer recreates the
    /// group and its checked state is taken again from _selectedSingleOptionKey, including after a
    /// click that unchecks the current option.
    /// </summary>
    private int _singleRadioGroupKey;
    private readonly DialogOptions _recordDialogOptions = new()
    {
        FullWidth = true,
        CloseButton = true,
        CloseOnEscapeKey = true
    };
    /// <summary>
    /// Groups are 1 opening bracket, 2 minimum, 3 maximum, 4 closing bracket; "[0-100)" gives min 0
    /// inclusive and max 100 exclusive, and "[-5 - 5]" parses because the sign is part of group 2.
    /// Only plain decimals with an optional fraction are accepted.
    /// </summary>
    private static readonly Regex NumericRangeRegex = new(
        @"^\s*([\[\(])\s*([+-]?\d+(?:\.\d+)?)\s*-\s*([+-]?\d+(?:\.\d+)?)\s*([\]\)])\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Radio-row layout; the check is case-insensitive and any display_component other than this or
    /// single-directory falls through to the table layout.
    /// </summary>
    private bool IsSingleSelectMode =>
        string.Equals(Question.display_component, "radio-row", StringComparison.OrdinalIgnoreCase);

    private bool IsSingleDirectoryMode =>
        string.Equals(Question.display_component, "single-directory", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// When true, the inline save button is hidden and saving is driven through
    /// ValidatePendingConsumableAsync, GetPendingConsumableRecords and AcceptPendingConsumable
    /// instead of SaveEditingRecordAsync.
    /// </summary>
    private bool HasPendingSaveContext =>
        IsSingleDirectoryMode
        && IsInMultiEdit
        && ConsumableSaveContext is not null
        && SubCardId == ConsumableSaveContext.SubCardId;

    /// <summary>
    /// Adds the editable and not-hidden conditions to HasPendingSaveContext, so a read-only or
    /// hidden question contributes no pending draft.
    /// </summary>
    internal bool HasPendingConsumable =>
        HasPendingSaveContext
        && !IsReadOnly
        && QuestionDisplayStatus != false;

    /// <summary>
    /// Drives the check icon in the title; a record counts even if all its values are blank.
    /// </summary>
    private bool HasValue => _records.Any();

    #region 渲染

    /// <summary>
    /// The question body renders only when it is not explicitly hidden, but the record dialog after
    /// it is rendered in every case; sequence numbers are fixed per source position so the diff can
    /// match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (QuestionDisplayStatus != false)
        {
            builder.OpenElement(0, "div");
            // Column width is integer division of 12, so placeholder_width_ratio 3 gives "col-4"
            // and 2 gives "col-6"; inside a table no grid class is emitted.
            builder.AddAttribute(1, "class", IsInTable ? "consumable-question-col" : $"col-{12 / Question.placeholder_width_ratio} consumable-question-col");
            // Offset becomes left padding in pixels only outside a table and only when it is
            // non-zero; null counts as zero through GetValueOrDefault.
            builder.AddAttribute(2, "style", IsInTable || Question.offset.GetValueOrDefault() == 0 ? "" : $"padding-left:{Question.offset}px;");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "consumable-question-wrapper " + (IsInMultiEdit ? "consumable-question-wrapper-in-multi-edit" : null));

            if (!IsInTable)
            {
                builder.OpenComponent<MudText>(7);
                // Title content is a check icon when at least one record exists, a red asterisk
                // when the question is required, then the display name and any cascaded title
                // actions.
                builder.AddAttribute(8, "ChildContent", (RenderFragment)(titleBuilder =>
                {
                    if (HasValue)
                    {
                        titleBuilder.OpenComponent<MudIcon>(9);
                        titleBuilder.AddComponentParameter(10, "Icon", Icons.Material.Filled.CheckCircle);
                        titleBuilder.AddComponentParameter(11, "Color", Color.Primary);
                        titleBuilder.AddComponentParameter(12, "Size", Size.Small);
                        titleBuilder.AddComponentParameter(13, "Style", "vertical-align: middle; margin-right: 5px;");
                        titleBuilder.CloseComponent();
                    }

                    if (Question.is_required)
                        titleBuilder.AddMarkupContent(14, "<span style=\"color:red;display:inline-block;line-height:22px\">* </span>");

                    titleBuilder.OpenElement(15, "span");
                    titleBuilder.AddAttribute(16, "style", "display:inline-block;line-height:22px");
                    titleBuilder.AddContent(18, Question.display_name);
                    titleBuilder.CloseElement();
                    // With no QuestionTitleActions cascaded the null-conditional call yields null,
                    // and AddContent renders nothing for it.
                    titleBuilder.AddContent(20, QuestionTitleActions?.Invoke(FormSetService, Question, SubCardId));
                }));
                builder.CloseComponent();
            }
            else
            {
                // In a table the title text comes from the surrounding table, so only the title
                // actions are rendered here.
                builder.AddContent(21, QuestionTitleActions?.Invoke(FormSetService, Question, SubCardId));
            }

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "question-content");

            if (Question.is_show_label)
            {
                if (Question.is_tip_label)
                {
                    builder.OpenComponent<DorrinorQuestionTipLabel>(25);
                    builder.AddComponentParameter(26, "LabelText", Question.label_text);
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenComponent<MudHtmlViewer>(27);
                    builder.AddComponentParameter(28, "Html", Question.label_text);
                    builder.CloseComponent();
                }
            }

            // The branches are exclusive and checked in order: missing configuration, template
            // with no attributes, radio row, single-directory editor, then the default table with
            // dialog.
            if (_config is null)
            {
                builder.OpenComponent<MudAlert>(29);
                builder.AddComponentParameter(30, "Severity", Severity.Warning);
                builder.AddComponentParameter(31, "Dense", true);
                builder.AddAttribute(32, "ChildContent", (RenderFragment)(alertBuilder =>
                    alertBuilder.AddContent(33, "耗材配置未找到，请联系管理员")));
                builder.CloseComponent();
            }
            else if (!_attributeDefs.Any())
            {
                builder.OpenComponent<MudAlert>(34);
                builder.AddComponentParameter(35, "Severity", Severity.Info);
                builder.AddComponentParameter(36, "Dense", true);
                builder.AddAttribute(37, "ChildContent", (RenderFragment)(alertBuilder =>
                    alertBuilder.AddContent(38, "当前耗材模板未定义属性结构")));
                builder.CloseComponent();
            }
            else if (IsSingleSelectMode)
            {
                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "consumable-single-container");

                // The message comes from BuildSingleSelectOptionsAsync for non-select templates or
                // from SyncSingleSelectionFromRecords when several records exist, and is shown
                // above the options.
                if (!string.IsNullOrWhiteSpace(_singleSelectModeMessage))
                {
                    builder.OpenComponent<MudAlert>(42);
                    builder.AddComponentParameter(43, "Severity", _singleSelectModeMessageSeverity);
                    builder.AddComponentParameter(44, "Dense", true);
                    builder.AddComponentParameter(45, "Class", "mb-2");
                    builder.AddAttribute(46, "ChildContent", (RenderFragment)(alertBuilder =>
                        alertBuilder.AddContent(47, _singleSelectModeMessage)));
                    builder.CloseComponent();
                }

                if (_singleSelectOptions.Count == 0)
                {
                    builder.OpenComponent<MudAlert>(48);
                    builder.AddComponentParameter(49, "Severity", Severity.Info);
                    builder.AddComponentParameter(50, "Dense", true);
                    builder.AddAttribute(51, "ChildContent", (RenderFragment)(alertBuilder =>
                        alertBuilder.AddContent(52, "当前没有可用的单选耗材选项")));
                    builder.CloseComponent();
                }
                else
                {
                    // The group receives Value but no ValueChanged; selection changes arrive
                    // through the wrapper div handlers, which route both mouse and keyboard to
                    // OnSingleOptionClickedAsync so a second click on the checked option can clear
                    // it.
                    builder.OpenComponent<MudRadioGroup<string>>(53);
                    builder.AddComponentParameter(54, "Value", _selectedSingleOptionKey);
                    builder.AddComponentParameter(55, "Class", "d-flex flex-row flex-wrap");
                    builder.AddAttribute(56, "ChildContent", (RenderFragment)(groupBuilder =>
                    {
                        foreach (var option in _singleSelectOptions)
                        {
                            groupBuilder.OpenElement(57, "div");
                            groupBuilder.AddAttribute(58, "class", "consumable-single-radio-click-target");
                            // Each wrapper captures its own option.Key, so clicking anywhere in
                            // the wrapper, including the label, toggles that option.
                            groupBuilder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSingleOptionClickedAsync(option.Key)));
                            groupBuilder.AddAttribute(60, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) => OnSingleOptionKeyDownAsync(option.Key, e)));
                            // Stops the click at the wrapper so containing elements do not also
                            // react to it.
                            groupBuilder.AddEventStopPropagationAttribute(61, "onclick", true);

                            groupBuilder.OpenComponent<MudRadio<string>>(63);
                            groupBuilder.AddComponentParameter(64, "Value", option.Key);
                            groupBuilder.AddComponentParameter(65, "Disabled", IsReadOnly);
                            // Lets the radio's own click bubble to the wrapper div, where the
                            // toggle handler lives.
                            groupBuilder.AddComponentParameter(66, "StopClickPropagation", false);
                            groupBuilder.AddComponentParameter(67, "Color", Color.Primary);
                            groupBuilder.AddAttribute(68, "ChildContent", (RenderFragment)(radioBuilder =>
                            {
                                radioBuilder.OpenElement(69, "span");
                                radioBuilder.AddContent(71, option.Label);
                                radioBuilder.CloseElement();
                            }));
                            groupBuilder.CloseComponent();

                            groupBuilder.CloseElement();
                        }
                    }));
                    // The key has to be set on the component frame before it is closed; a new
                    // value makes the renderer discard and recreate the group.
                    builder.SetKey(_singleRadioGroupKey);
                    builder.CloseComponent();
                }

                builder.CloseElement();
            }
            else if (IsSingleDirectoryMode)
            {
                // This layout edits exactly one record; with several loaded it shows a warning and
                // no editor, and ValidateEditingRecord refuses to save in that state too.
                if (_records.Count > 1)
                {
                    builder.OpenComponent<MudAlert>(72);
                    builder.AddComponentParameter(73, "Severity", Severity.Warning);
                    builder.AddComponentParameter(74, "Dense", true);
                    builder.AddAttribute(75, "ChildContent", (RenderFragment)(alertBuilder =>
                        alertBuilder.AddContent(76, "当前已有多条耗材记录，请先切回复选展示处理后再使用普通目录展示。")));
                    builder.CloseComponent();
                }
                else
                {
                    // Same editor fragment as the dialog, working on _editingRecord prepared by
                    // InitializeSingleDirectoryEditorAsync.
                    builder.AddContent(77, RenderRecordEditor());
                    // When a pending save context owns saving for this sub-card, the local save
                    // button is not offered.
                    if (!IsReadOnly && !HasPendingSaveContext)
                    {
                        builder.OpenComponent<MudButton>(78);
                        builder.AddComponentParameter(79, "Color", Color.Primary);
                        builder.AddComponentParameter(80, "Variant", Variant.Filled);
                        builder.AddComponentParameter(81, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveEditingRecordAsync));
                        builder.AddAttribute(82, "ChildContent", (RenderFragment)(buttonBuilder =>
                            buttonBuilder.AddContent(83, "保存")));
                        builder.CloseComponent();
                    }
                }
            }
            else
            {
                builder.OpenElement(84, "div");
                builder.AddAttribute(85, "class", "consumable-table-container");

                builder.OpenComponent<MudTable<ConsumableRecordModel>>(87);
                builder.AddComponentParameter(88, "Items", _records);
                builder.AddComponentParameter(89, "Hover", true);
                builder.AddComponentParameter(90, "Dense", true);
                builder.AddComponentParameter(91, "Bordered", true);
                builder.AddComponentParameter(92, "Striped", true);
                builder.AddComponentParameter(93, "Class", "consumable-answer-table");
                builder.AddComponentParameter(94, "HeaderContent", (RenderFragment)(headerBuilder =>
                {
                    foreach (var attr in _attributeDefs)
                    {
                        headerBuilder.OpenComponent<MudTh>(95);
                        headerBuilder.AddAttribute(96, "ChildContent", (RenderFragment)(thBuilder =>
                        {
                            if (attr.IsRequired)
                                thBuilder.AddMarkupContent(97, "<span style=\"color:red;display:inline-block;line-height:22px\">* </span>");

                            thBuilder.OpenElement(98, "span");
                            thBuilder.AddContent(100, GetAttributeDisplayName(attr));
                            thBuilder.CloseElement();
                        }));
                        headerBuilder.CloseComponent();
                    }

                    if (!IsReadOnly)
                    {
                        headerBuilder.OpenComponent<MudTh>(101);
                        headerBuilder.AddComponentParameter(102, "Class", "consumable-action-column");
                        headerBuilder.AddAttribute(103, "ChildContent", (RenderFragment)(thBuilder =>
                            thBuilder.AddContent(104, "操作")));
                        headerBuilder.CloseComponent();
                    }
                }));
                // rowIndex is found by reference with IndexOf, since ConsumableRecordModel defines
                // no equality of its own, and is captured for the edit and delete buttons of that
                // row.
                builder.AddComponentParameter(105, "RowTemplate", (RenderFragment<ConsumableRecordModel>)(record => rowBuilder =>
                {
                    // Index is taken at render time; because delete and save re-render the table,
                    // the captured index matches the list as displayed.
                    var rowIndex = _records.IndexOf(record);
                    foreach (var attr in _attributeDefs)
                    {
                        rowBuilder.OpenComponent<MudTd>(106);
                        rowBuilder.AddComponentParameter(107, "DataLabel", GetAttributeDisplayName(attr));
                        rowBuilder.AddAttribute(108, "ChildContent", (RenderFragment)(tdBuilder =>
                            tdBuilder.AddContent(109, GetDisplayValue(record, attr))));
                        rowBuilder.CloseComponent();
                    }

                    if (!IsReadOnly)
                    {
                        rowBuilder.OpenComponent<MudTd>(110);
                        rowBuilder.AddComponentParameter(111, "DataLabel", "操作");
                        rowBuilder.AddComponentParameter(112, "Class", "consumable-action-column");
                        rowBuilder.AddAttribute(113, "ChildContent", (RenderFragment)(tdBuilder =>
                        {
                            tdBuilder.OpenComponent<MudIconButton>(114);
                            tdBuilder.AddComponentParameter(115, "Icon", Icons.Material.Filled.Edit);
                            tdBuilder.AddComponentParameter(116, "Size", Size.Small);
                            tdBuilder.AddComponentParameter(117, "Color", Color.Primary);
                            tdBuilder.AddComponentParameter(118, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditRecordDialogAsync(rowIndex)));
                            tdBuilder.CloseComponent();

                            tdBuilder.OpenComponent<MudIconButton>(120);
                            tdBuilder.AddComponentParameter(121, "Icon", Icons.Material.Filled.Delete);
                            tdBuilder.AddComponentParameter(122, "Size", Size.Small);
                            tdBuilder.AddComponentParameter(123, "Color", Color.Error);
                            tdBuilder.AddComponentParameter(124, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteRecordAsync(rowIndex)));
                            tdBuilder.CloseComponent();
                        }));
                        rowBuilder.CloseComponent();
                    }
                }));
                builder.AddComponentParameter(125, "NoRecordsContent", (RenderFragment)(emptyBuilder =>
                {
                    emptyBuilder.OpenComponent<MudText>(126);
                    emptyBuilder.AddComponentParameter(127, "Align", Align.Center);
                    emptyBuilder.AddComponentParameter(128, "Style", "font-size:14px;");
                    emptyBuilder.AddAttribute(129, "ChildContent", (RenderFragment)(textBuilder =>
                        textBuilder.AddContent(130, "暂无数据")));
                    emptyBuilder.CloseComponent();
                }));
                builder.CloseComponent();

                // Adding is only offered when editable; OpenAddRecordDialogAsync also rechecks
                // read-only and configuration.
                if (!IsReadOnly)
                {
                    builder.OpenElement(131, "div");
                    builder.AddAttribute(132, "class", "consumable-add-record-row");
                    builder.OpenComponent<MudButton>(134);
                    builder.AddComponentParameter(135, "Variant", Variant.Filled);
                    builder.AddComponentParameter(136, "Color", Color.Primary);
                    builder.AddComponentParameter(137, "StartIcon", Icons.Material.Filled.Add);
                    builder.AddComponentParameter(138, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAddRecordDialogAsync));
                    builder.AddAttribute(139, "ChildContent", (RenderFragment)(buttonBuilder =>
                        buttonBuilder.AddContent(140, "添加记录")));
                    builder.CloseComponent();
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // The dialog is rendered whether or not the question body is visible; its visibility
        // follows _showRecordDialog and VisibleChanged writes back when the close button or Escape
        // closes it.
        builder.OpenComponent<MudDialog>(141);
        builder.AddComponentParameter(142, "Options", _recordDialogOptions);
        builder.AddComponentParameter(143, "Class", "consumable-record-dialog");
        builder.AddComponentParameter(144, "Visible", _showRecordDialog);
        // Closing through the dialog's own controls only flips the flag; the draft is reset by
        // CloseRecordDialog or by the next open call.
        builder.AddComponentParameter(145, "VisibleChanged", EventCallback.Factory.Create<bool>(this, (bool visible) => { _showRecordDialog = visible; }));
        builder.AddAttribute(146, "TitleContent", (RenderFragment)(titleBuilder =>
        {
            titleBuilder.OpenComponent<MudText>(147);
            titleBuilder.AddComponentParameter(148, "Typo", Typo.h6);
            titleBuilder.AddAttribute(149, "ChildContent", (RenderFragment)(textBuilder =>
                textBuilder.AddContent(150, _editingRecordIndex.HasValue ? "编辑记录" : "新增记录")));
            titleBuilder.CloseComponent();
        }));
        builder.AddAttribute(151, "DialogContent", (RenderFragment)(contentBuilder =>
            contentBuilder.AddContent(152, RenderRecordEditor())));
        builder.AddAttribute(153, "DialogActions", (RenderFragment)(actionsBuilder =>
        {
            actionsBuilder.OpenComponent<MudButton>(154);
            actionsBuilder.AddComponentParameter(155, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseRecordDialog));
            actionsBuilder.AddComponentParameter(156, "Variant", Variant.Outlined);
            actionsBuilder.AddComponentParameter(157, "Color", Color.Default);
            actionsBuilder.AddAttribute(158, "ChildContent", (RenderFragment)(buttonBuilder =>
                buttonBuilder.AddContent(159, "取消")));
            actionsBuilder.CloseComponent();

            actionsBuilder.OpenComponent<MudButton>(161);
            actionsBuilder.AddComponentParameter(162, "Color", Color.Primary);
            actionsBuilder.AddComponentParameter(163, "Variant", Variant.Filled);
            // The dialog save goes through the same validation and persistence as the inline save
            // button.
            actionsBuilder.AddComponentParameter(164, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveEditingRecordAsync));
            actionsBuilder.AddAttribute(165, "ChildContent", (RenderFragment)(buttonBuilder =>
                buttonBuilder.AddContent(166, _editingRecordIndex.HasValue ? "保存" : "保存并创建记录")));
            actionsBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds one block per visible attribute and chooses a numeric field, a text field or a row of
    /// option buttons from the normalized data type; select options are read from the cache only.
    /// </summary>
    private RenderFragment RenderRecordEditor() => editorBuilder =>
    {
        if (_config is null)
            return;

        // In the legacy chain every attribute is shown and later ones are disabled instead; with
        // linked definitions only attributes whose parent chain is satisfied appear.
        var visibleAttributes = GetVisibleEditingAttributes();
        if (!visibleAttributes.Any())
        {
            editorBuilder.OpenComponent<MudAlert>(167);
            editorBuilder.AddComponentParameter(168, "Severity", Severity.Info);
            editorBuilder.AddComponentParameter(169, "Dense", true);
            editorBuilder.AddAttribute(170, "ChildContent", (RenderFragment)(alertBuilder =>
                alertBuilder.AddContent(171, "当前没有可录入的耗材属性")));
            editorBuilder.CloseComponent();
            return;
        }

        foreach (var attr in visibleAttributes)
        {
            var inputType = NormalizeInputType(attr.DataType);
            // In the legacy chain an attribute is editable once the previous attribute has a
            // value; otherwise editability equals visibility.
            var canEdit = IsEditingAttributeEnabled(attr);

            editorBuilder.OpenElement(172, "div");
            editorBuilder.AddAttribute(173, "class", "consumable-dialog-item");

            editorBuilder.OpenComponent<MudText>(175);
            editorBuilder.AddComponentParameter(176, "Typo", Typo.body2);
            editorBuilder.AddComponentParameter(177, "Class", "consumable-dialog-label");
            editorBuilder.AddAttribute(178, "ChildContent", (RenderFragment)(labelBuilder =>
            {
                if (attr.IsRequired)
                    labelBuilder.AddMarkupContent(179, "<span style=\"color:red;display:inline-block;line-height:22px\">* </span>");

                labelBuilder.OpenElement(180, "span");
                labelBuilder.AddContent(182, GetAttributeDisplayName(attr));
                labelBuilder.CloseElement();
            }));
            editorBuilder.CloseComponent();

            // Numeric branch: the value is held as a string in SelectedValues and converted both
            // ways around the decimal field.
            if (inputType == "数值")
            {
                // Required-missing wins over range errors; the same text feeds helper text, error
                // flag and error text.
                var errorText = GetEditingAttributeErrorText(attr);
                var adornmentText = GetNumericAdornmentText(attr);

                editorBuilder.OpenElement(183, "div");
                editorBuilder.AddAttribute(184, "class", "d-flex align-items-start");

                editorBuilder.OpenElement(186, "div");
                editorBuilder.AddAttribute(187, "style", "width:100%");
                editorBuilder.OpenComponent<MudNumericField<decimal?>>(189);
                editorBuilder.AddComponentParameter(190, "Value", GetEditingDecimalValue(attr.Code));
                // Each change is written back as an invariant-culture string through the shared
                // change handler, which also clears dependent values and reloads options.
                editorBuilder.AddComponentParameter(191, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, (decimal? value) => OnEditingNumberChangedAsync(attr.Code, value)));
                editorBuilder.AddComponentParameter(192, "Variant", Variant.Outlined);
                editorBuilder.AddComponentParameter(193, "Margin", Margin.Dense);
                editorBuilder.AddComponentParameter(194, "Disabled", IsReadOnly || !canEdit);
                editorBuilder.AddComponentParameter(195, "Placeholder", "请输入数值");
                editorBuilder.AddComponentParameter(196, "HelperText", errorText);
                editorBuilder.AddComponentParameter(197, "Error", !string.IsNullOrWhiteSpace(errorText));
                editorBuilder.AddComponentParameter(198, "ErrorText", errorText);
                editorBuilder.AddComponentParameter(199, "Class", "consumable-dialog-input");
                editorBuilder.CloseComponent();
                editorBuilder.CloseElement();

                // The unit is shown as a suffix only for numeric attributes that define one.
                if (!string.IsNullOrWhiteSpace(adornmentText))
                {
                    editorBuilder.OpenElement(200, "span");
                    editorBuilder.AddAttribute(201, "class", "ml-2");
                    // Extra bottom padding keeps the unit level with the input when error text
                    // adds a line beneath the field.
                    editorBuilder.AddAttribute(202, "style", "display:inline-flex;align-items:center;" + (!string.IsNullOrWhiteSpace(errorText) ? "padding-bottom:20px;" : string.Empty));
                    editorBuilder.AddContent(204, adornmentText);
                    editorBuilder.CloseElement();
                }

                editorBuilder.CloseElement();
            }
            else if (inputType == "文本")
            {
                editorBuilder.OpenComponent<MudTextField<string>>(205);
                // Text values are read straight from the draft; a missing key shows an empty
                // field.
                editorBuilder.AddComponentParameter(206, "Value", _editingRecord.SelectedValues.GetValueOrDefault(attr.Code));
                editorBuilder.AddComponentParameter(207, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => OnEditingTextChangedAsync(attr.Code, value)));
                editorBuilder.AddComponentParameter(208, "Variant", Variant.Outlined);
                editorBuilder.AddComponentParameter(209, "Margin", Margin.Dense);
                // Immediate makes every keystroke call the change handler instead of waiting for
                // blur.
                editorBuilder.AddComponentParameter(210, "Immediate", true);
                editorBuilder.AddComponentParameter(211, "Disabled", IsReadOnly || !canEdit);
                editorBuilder.AddComponentParameter(212, "Placeholder", "请输入文本");
                // Only the required marker sets the error state for text fields, since
                // GetEditingAttributeErrorText yields nothing else for non-numeric attributes.
                editorBuilder.AddComponentParameter(213, "Error", _editingRequiredErrorCodes.Contains(attr.Code));
                editorBuilder.AddComponentParameter(214, "ErrorText", GetEditingAttributeErrorText(attr));
                editorBuilder.AddComponentParameter(215, "Class", "consumable-dialog-input");
                editorBuilder.CloseComponent();
            }
            else
            {
                // Options come from the cache synchronously, so they appear only after
                // PreloadOptionsForRecordAsync has loaded them for the current parent selection;
                // an empty result shows a placeholder caption.
                var options = GetEditingAttributeOptions(attr);
                // Besides a missing required value, this reports a required visible select
                // attribute that has no options at all as a configuration error.
                var selectErrorText = GetEditingSelectErrorText(attr);

                if (!options.Any())
                {
                    editorBuilder.OpenComponent<MudText>(216);
                    editorBuilder.AddComponentParameter(217, "Typo", Typo.caption);
                    editorBuilder.AddComponentParameter(218, "Color", Color.Secondary);
                    editorBuilder.AddAttribute(219, "ChildContent", (RenderFragment)(textBuilder =>
                        textBuilder.AddContent(220, "暂无可选项")));
                    editorBuilder.CloseComponent();
                }
                else
                {
                    editorBuilder.OpenComponent<MudButtonGroup>(221);
                    editorBuilder.AddComponentParameter(222, "Color", Color.Primary);
                    editorBuilder.AddComponentParameter(223, "OverrideStyles", false);
                    editorBuilder.AddComponentParameter(224, "Variant", Variant.Outlined);
                    editorBuilder.AddAttribute(225, "ChildContent", (RenderFragment)(groupBuilder =>
                    {
                        foreach (var option in options)
                        {
                            // A button is filled when its value equals the draft's value
                            // ordinally; OnSelectTagClickedAsync clears the value when the
                            // selected button is clicked again.
                            var isSelected = string.Equals(_editingRecord.SelectedValues.GetValueOrDefault(attr.Code), option.Value, StringComparison.Ordinal);
                            groupBuilder.OpenComponent<MudButton>(226);
                            groupBuilder.AddComponentParameter(227, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSelectTagClickedAsync(attr.Code, option.Value)));
                            groupBuilder.AddComponentParameter(228, "Color", Color.Primary);
                            groupBuilder.AddComponentParameter(229, "Variant", isSelected ? Variant.Filled : Variant.Outlined);
                            groupBuilder.AddComponentParameter(230, "Disabled", IsReadOnly || !canEdit);
                            groupBuilder.AddAttribute(231, "ChildContent", (RenderFragment)(buttonBuilder =>
                                buttonBuilder.AddContent(232, option.Value)));
                            groupBuilder.CloseComponent();
                        }
                    }));
                    editorBuilder.CloseComponent();
                }

                if (!string.IsNullOrWhiteSpace(selectErrorText))
                {
                    editorBuilder.OpenComponent<MudText>(233);
                    editorBuilder.AddComponentParameter(234, "Typo", Typo.caption);
                    editorBuilder.AddComponentParameter(235, "Color", Color.Error);
                    editorBuilder.AddComponentParameter(236, "Class", "mt-1");
                    editorBuilder.AddAttribute(237, "ChildContent", (RenderFragment)(textBuilder =>
                        textBuilder.AddContent(238, selectErrorText)));
                    editorBuilder.CloseComponent();
                }
            }

            editorBuilder.CloseElement();
        }
    };

    #endregion

    #region 生命周期

    /// <summary>
    /// Registration happens first so the save context knows this instance before any awaits; then
    /// configuration and definitions are built before records, because loading, normalizing and
    /// option preloading all depend on _config and _attributeDefs.
    /// </summary>
    protected override async Task OnPageInitializedAsync()
    {
        if (HasPendingSaveContext)
            ConsumableSaveContext.Register(this);

        await base.OnPageInitializedAsync();

        // Without a configured id _config stays null, LoadUsageRecordsAsync leaves _records empty
        // and the render shows the missing-configuration warning.
        if (Question.consumable_config_id.HasValue)
        {
            var config = await _consumableDataService.GetConfigAsync(Question.consumable_config_id.Value);
            _config = config;
            InitializeAttributeDefinitions();
        }

        await LoadUsageRecordsAsync();
        // Also normalizes each loaded record, dropping values for attributes that are hidden under
        // its current selections, before the single-directory editor clones a record.
        await PreloadOptionsForAllRecordsAsync();
        await InitializeSingleDirectoryEditorAsync();
        // Runs last because it compares the loaded records with the option combinations it
        // enumerates.
        await BuildSingleSelectOptionsAsync();

        if (FormSetService is not null)
        {
            // Subscribed after the initial load so a value-changed event cannot reload before
            // state exists; the dispose override removes the same handler.
            FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
        }

        _logger.LogInformation(
            "DorrinorFormQuestionConsumable - {QuestionName} - 初始化完成，配置: {ConfigName}, 记录数: {Count}",
            Question.display_name, _config?.Name, _records.Count);
    }

    protected override async Task OnPageDisposedAsync()
    {
        // Null-conditional because the context is optional; unregistering is harmless for
        // instances that never registered.
        ConsumableSaveContext?.Unregister(this);

        await base.OnPageDisposedAsync();

        if (FormSetService is not null)
        {
            FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
        }

        _logger.LogInformation(
            "DorrinorFormQuestionConsumable - {QuestionName} - 销毁",
            Question.display_name);
    }

    /// <summary>
    /// The form service raises this for changes anywhere in the form; only changes reported for
    /// this question trigger a reload, which InvokeAsync runs on the renderer's context without
    /// awaiting.
    /// </summary>
    private void HandleFormValueChanged()
    {
        if (!WasCurrentQuestionChanged())
            return;

        _ = InvokeAsync(ReloadUsageRecordsFromServiceAsync);
    }

    private bool WasCurrentQuestionChanged() =>
        FormSetService?.WasQuestionChanged(Question.id) == true;

    /// <summary>
    /// Repeats the startup sequence except the configuration fetch, then re-renders; failures are
    /// logged rather than thrown because the caller does not observe the task.
    /// </summary>
    private async Task ReloadUsageRecordsFromServiceAsync()
    {
        if (_isReloadingUsageRecords)
            return;

        _isReloadingUsageRecords = true;
        try
        {
            await LoadUsageRecordsAsync();
            await PreloadOptionsForAllRecordsAsync();
            await InitializeSingleDirectoryEditorAsync();
            await BuildSingleSelectOptionsAsync();
            StateHasChanged();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "刷新耗材记录失败，QuestionId: {QuestionId}", Question.id);
        }
        finally
        {
            _isReloadingUsageRecords = false;
        }
    }

    /// <summary>
    /// Rebuilds the attribute list and both lookups from _config; if the configuration has no
    /// AttributeDefs, definitions are synthesized from the parallel code, name and type lists and
    /// the legacy chain flag is set.
    /// </summary>
    private void InitializeAttributeDefinitions()
    {
        _attributeDefs = new List<ConsumableAttributeDefDto>();
        _attributeDefLookup.Clear();
        _attributeIndexLookup.Clear();
        _useLegacyAttributeChain = false;

        if (_config is null)
            return;

        var hasLinkedProperties = _config.AttributeDefs?.Any() == true;
        var rawDefs = _config.AttributeDefs ?? Enumerable.Empty<ConsumableAttributeDefDto>();

        if (!hasLinkedProperties)
        {
            // 历史模板仍按旧顺序链解析，父链不能再被配置树规则契约化。
            _useLegacyAttributeChain = true;
            // Synthesized definitions fall back to the code for missing names and to the select
            // type for missing types; for codes A, B, C with types select, select, numeric, B gets
            // parent A and C gets none.
            rawDefs = _config.AttributeCodes.Select((code, index) => new ConsumableAttributeDefDto
            {
                Code = code,
                Name = _config.AttributeNames.Count > index ? _config.AttributeNames[index] : code,
                DataType = _config.AttributeInputTypes.Count > index ? _config.AttributeInputTypes[index] : "选择",
                ParentCode = GetLegacyFallbackParentCode(index),
                SortOrder = index,
            });
        }

        // Blank codes are dropped, each definition is normalized with its position as fallback
        // sort order, and duplicate codes keep only the first; the list keeps source order and
        // SortOrder is not used to reorder it.
        _attributeDefs = rawDefs
            .Where(attr => !string.IsNullOrWhiteSpace(attr.Code))
            .Select((attr, index) => NormalizeAttributeDef(attr, index))
            .GroupBy(attr => attr.Code, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToList();

        for (var i = 0; i < _attributeDefs.Count; i++)
        {
            var attr = _attributeDefs[i];
            _attributeDefLookup[attr.Code] = attr;
            _attributeIndexLookup[attr.Code] = i;
        }
    }

    /// <summary>
    /// Clears first so a missing patient event or configuration leaves an empty list; dictionaries
    /// are copied into ordinal-comparer instances so later lookups compare codes exactly.
    /// </summary>
    private async Task LoadUsageRecordsAsync()
    {
        _records = new List<ConsumableRecordModel>();

        if (!PatientEventId.HasValue || _config is null)
            return;

        var usages = await _consumableDataService.GetUsageAsync(PatientEventId.Value, Question.id, SubCardId);
        _records = usages.Select(u => new ConsumableRecordModel
        {
            Id = u.Id,
            ConsumableConfigId = u.ConsumableConfigId,
            SelectedValues = new Dictionary<string, string>(u.SelectedValues, StringComparer.Ordinal)
        }).ToList();
    }

    /// <summary>
    /// Resets all radio-row state, then builds options only when every attribute is a select type;
    /// each option is a full combination of values, with its key from BuildRecordKey and label from
    /// BuildSingleSelectOptionLabel.
    /// </summary>
    private async Task BuildSingleSelectOptionsAsync()
    {
        _singleSelectOptions = new List<ConsumableSingleOption>();
        _selectedSingleOptionKey = null;
        _singleSelectModeMessage = null;
        _singleSelectModeMessageSeverity = Severity.Info;

        if (!IsSingleSelectMode || _config is null || !_attributeDefs.Any())
            return;

        // One text or numeric attribute is enough to refuse the radio row, since free input cannot
        // be enumerated into options.
        var invalidAttribute = _attributeDefs.FirstOrDefault(attr =>
            !string.Equals(NormalizeInputType(attr.DataType), "选择", StringComparison.Ordinal));

        if (invalidAttribute is not null)
        {
            _singleSelectModeMessage = $"当前耗材模板包含非选择型属性【{GetAttributeDisplayName(invalidAttribute)}】，不能使用单选展示。";
            _singleSelectModeMessageSeverity = Severity.Warning;
            return;
        }

        var optionRecords = new List<ConsumableRecordModel>();
        var workingRecord = new ConsumableRecordModel { ConsumableConfigId = _config.Id };
        await BuildSingleSelectOptionRecordsAsync(0, workingRecord, optionRecords);

        // Combinations with no value, or with a blank label, are discarded and duplicate keys keep
        // the first; example: Brand with options A and B, Size under A with S and M and nothing
        // under B, yields A-S and A-M only.
        _singleSelectOptions = optionRecords
            .Where(record => record.SelectedValues.Any(pair => !string.IsNullOrWhiteSpace(pair.Value)))
            .Select(record => new ConsumableSingleOption
            {
                Key = BuildRecordKey(record),
                Label = BuildSingleSelectOptionLabel(record),
                Record = CloneRecord(record)
            })
            .Where(option => !string.IsNullOrWhiteSpace(option.Label))
            .GroupBy(option => option.Key, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToList();

        SyncSingleSelectionFromRecords();
    }

    /// <summary>
    /// Depth-first enumeration over _attributeDefs by index; workingRecord is mutated in place and
    /// copied into results at the end of each complete path.
    /// </summary>
    private async Task BuildSingleSelectOptionRecordsAsync(
        int attributeIndex,
        ConsumableRecordModel workingRecord,
        List<ConsumableRecordModel> results)
    {
        if (_config is null)
            return;

        if (attributeIndex >= _attributeDefs.Count)
        {
            results.Add(CloneRecord(workingRecord));
            return;
        }

        var attr = _attributeDefs[attributeIndex];
        // Hidden attributes under the current partial selection are skipped without adding a
        // value.
        if (!ShouldShowAttribute(attr, workingRecord))
        {
            await BuildSingleSelectOptionRecordsAsync(attributeIndex + 1, workingRecord, results);
            return;
        }

        var options = await GetAttributeOptionsForRecordAsync(workingRecord, attr);
        // A visible attribute with no options ends this branch without a result, which is why a
        // parent value with no children produces no option.
        if (options.Count == 0)
            return;

        foreach (var option in options)
        {
            // Setting the value before recursing lets children resolve their parent option id and
            // visibility from the partial record.
            workingRecord.SelectedValues[attr.Code] = option.Value;
            await BuildSingleSelectOptionRecordsAsync(attributeIndex + 1, workingRecord, results);
        }

        // Removing the code restores the record for the caller's next sibling value, since all
        // branches share one working record.
        workingRecord.SelectedValues.Remove(attr.Code);
    }

    /// <summary>
    /// Maps the committed records onto a radio key: several records give a warning and no
    /// selection, one record selects its key only if that combination is still offered, none clears
    /// the selection.
    /// </summary>
    private void SyncSingleSelectionFromRecords()
    {
        if (!IsSingleSelectMode)
        {
            _selectedSingleOptionKey = null;
            return;
        }

        if (_records.Count > 1)
        {
            _singleSelectModeMessage = "当前已存在多条耗材记录；单选展示只会保留 1 条，请重新选择。";
            _singleSelectModeMessageSeverity = Severity.Warning;
            _selectedSingleOptionKey = null;
            return;
        }

        if (_records.Count == 1)
        {
            var currentKey = BuildRecordKey(_records[0]);
            _selectedSingleOptionKey = _singleSelectOptions.Any(option => string.Equals(option.Key, currentKey, StringComparison.Ordinal))
                ? currentKey
                : null;
            return;
        }

        _selectedSingleOptionKey = null;
    }

    /// <summary>
    /// Replaces the record list with a copy of the chosen option's record, or with an empty list
    /// for a null or unknown key, then persists immediately.
    /// </summary>
    private async Task OnSingleOptionChangedAsync(string optionKey)
    {
        if (IsReadOnly)
            return;

        _selectedSingleOptionKey = optionKey;
        var option = _singleSelectOptions.FirstOrDefault(item => string.Equals(item.Key, optionKey, StringComparison.Ordinal));
        _records = option is null
            ? new List<ConsumableRecordModel>()
            : new List<ConsumableRecordModel> { CloneRecord(option.Record) };

        await SaveUsageRecordsAsync();
    }

    /// <summary>
    /// Clicking the checked option sends null and clears the answer; clicking another option
    /// selects it.
    /// </summary>
    private async Task OnSingleOptionClickedAsync(string optionKey)
    {
        if (IsReadOnly)
            return;

        _singleRadioGroupKey++;
        var nextKey = string.Equals(_selectedSingleOptionKey, optionKey, StringComparison.Ordinal)
            ? null
            : optionKey;
        await OnSingleOptionChangedAsync(nextKey);
    }

    private async Task OnSingleOptionKeyDownAsync(string optionKey, KeyboardEventArgs e)
    {
        // Space and Enter toggle like a click; held-key repeats are ignored so one press makes one
        // change.
        if (!e.Repeat && e.Key is " " or "Space" or "Spacebar" or "Enter")
        {
            await OnSingleOptionClickedAsync(optionKey);
        }
    }

    private async Task PreloadOptionsForAllRecordsAsync()
    {
        if (_config is null)
            return;

        foreach (var record in _records)
        {
            NormalizeRecordSelections(record);
            await PreloadOptionsForRecordAsync(record);
        }
    }

    #endregion

    /// <summary>
    /// Starts a new draft bound to the current configuration, clears required markers and preloads
    /// top-level options before opening, so the first render of the dialog already has its buttons.
    /// </summary>
    private async Task OpenAddRecordDialogAsync()
    {
        if (IsReadOnly || _config is null)
            return;

        _editingRecordIndex = null;
        _editingRecord = new ConsumableRecordModel { ConsumableConfigId = _config.Id };
        _editingRequiredErrorCodes.Clear();
        NormalizeRecordSelections(_editingRecord);
        await PreloadOptionsForRecordAsync(_editingRecord);
        _showRecordDialog = true;
    }

    /// <summary>
    /// One record becomes an editable copy at index 0, no record gives a new draft, and with
    /// several records the editor is left unchanged because the layout shows a warning instead.
    /// </summary>
    private async Task InitializeSingleDirectoryEditorAsync()
    {
        if (!IsSingleDirectoryMode || _config is null || _records.Count > 1)
            return;

        _editingRecordIndex = _records.Count == 1 ? 0 : null;
        _editingRecord = _records.Count == 1
            ? CloneRecord(_records[0])
            : new ConsumableRecordModel { ConsumableConfigId = _config.Id };
        _editingRequiredErrorCodes.Clear();
        NormalizeRecordSelections(_editingRecord);
        await PreloadOptionsForRecordAsync(_editingRecord);
    }

    /// <summary>
    /// Out-of-range indices are ignored; the draft keeps the source Id, so SaveUsageRecordsAsync
    /// passes it through with the edited values.
    /// </summary>
    private async Task OpenEditRecordDialogAsync(int index)
    {
        if (IsReadOnly || _config is null || index < 0 || index >= _records.Count)
            return;

        var source = _records[index];
        _editingRecordIndex = index;
        _editingRecord = new ConsumableRecordModel
        {
            Id = source.Id,
            ConsumableConfigId = source.ConsumableConfigId,
            SelectedValues = new Dictionary<string, string>(source.SelectedValues, StringComparer.Ordinal)
        };
        _editingRequiredErrorCodes.Clear();
        NormalizeRecordSelections(_editingRecord);
        await PreloadOptionsForRecordAsync(_editingRecord);
        _showRecordDialog = true;
    }

    /// <summary>
    /// Resets the draft and index so a later add starts empty instead of showing the last edited
    /// values.
    /// </summary>
    private void CloseRecordDialog()
    {
        _showRecordDialog = false;
        _editingRecordIndex = null;
        _editingRecord = new ConsumableRecordModel();
        _editingRequiredErrorCodes.Clear();
    }

    private List<ConsumableAttributeDefDto> GetVisibleEditingAttributes()
    {
        if (_useLegacyAttributeChain)
            return _attributeDefs.ToList();

        return _attributeDefs
            .Where(attr => ShouldShowAttribute(attr, _editingRecord))
            .ToList();
    }

    /// <summary>
    /// Only a select attribute following a select attribute gets the previous code as parent; index
    /// 0, text or numeric neighbours give no parent.
    /// </summary>
    private string GetLegacyFallbackParentCode(int index)
    {
        if (_config is null || index <= 0 || !_config.AttributeCodes.Any())
            return null;

        var currentInputType = GetLegacyConfiguredInputType(index);
        var previousInputType = GetLegacyConfiguredInputType(index - 1);
        if (!string.Equals(currentInputType, "选择", StringComparison.Ordinal)
            || !string.Equals(previousInputType, "选择", StringComparison.Ordinal))
            return null;

        return _config.AttributeCodes[index - 1];
    }

    /// <summary>
    /// Missing configuration, negative index or a type list shorter than the code list all default
    /// to the select type.
    /// </summary>
    private string GetLegacyConfiguredInputType(int index)
    {
        if (_config is null || index < 0)
            return "选择";

        if (_config.AttributeInputTypes.Count <= index)
            return "选择";

        return NormalizeInputType(_config.AttributeInputTypes[index]);
    }

    /// <summary>
    /// Reads the normalized type from the built definitions; used by the legacy parent rules once
    /// _attributeDefs is populated.
    /// </summary>
    private string GetLegacyInputType(int index)
    {
        if (_config is null || index < 0 || index >= _attributeDefs.Count)
            return "选择";

        return NormalizeInputType(_attributeDefs[index].DataType);
    }

    /// <summary>
    /// Returns a new definition: code and name trimmed, name falling back to code, unit and range
    /// kept only for numeric types, VisibleWhenParentValue kept only when a parent is set, and
    /// SortOrder 0 replaced by the position.
    /// </summary>
    private static ConsumableAttributeDefDto NormalizeAttributeDef(ConsumableAttributeDefDto attr, int sortOrder)
    {
        return new ConsumableAttributeDefDto
        {
            Code = (attr.Code ?? string.Empty).Trim(),
            Name = string.IsNullOrWhiteSpace(attr.Name) ? (attr.Code ?? string.Empty).Trim() : attr.Name.Trim(),
            ParentCode = NormalizeParentCode(attr.ParentCode),
            DataType = NormalizeInputType(attr.DataType),
            IsRequired = attr.IsRequired,
            VisibleWhenParentValue = NormalizeVisibleWhenParentValue(attr.VisibleWhenParentValue, attr.ParentCode),
            Unit = NormalizeUnit(attr.Unit, attr.DataType),
            RangeExpression = NormalizeRangeExpression(attr.RangeExpression, attr.DataType),
            SortOrder = attr.SortOrder == 0 ? sortOrder : attr.SortOrder
        };
    }

    private static string NormalizeParentCode(string parentCode) =>
        string.IsNullOrWhiteSpace(parentCode) ? null : parentCode.Trim();

    /// <summary>
    /// Only exact trimmed matches of the text and numeric type names keep their type; null, blank
    /// or any other value becomes the select type.
    /// </summary>
    private static string NormalizeInputType(string inputType) =>
        inputType?.Trim() switch
        {
            "文本" => "文本",
            "数值" => "数值",
            _ => "选择"
        };

    private static string NormalizeVisibleWhenParentValue(string visibleWhenParentValue, string parentCode) =>
        string.IsNullOrWhiteSpace(parentCode) || string.IsNullOrWhiteSpace(visibleWhenParentValue)
            ? null
            : visibleWhenParentValue.Trim();

    private static string NormalizeUnit(string unit, string inputType) =>
        NormalizeInputType(inputType) == "数值" && !string.IsNullOrWhiteSpace(unit)
            ? unit.Trim()
            : null;

    private static string NormalizeRangeExpression(string rangeExpression, string inputType) =>
        NormalizeInputType(inputType) == "数值" && !string.IsNullOrWhiteSpace(rangeExpression)
            ? rangeExpression.Trim()
            : null;

    /// <summary>
    /// Numeric attributes with a unit show it in brackets, so name Length with unit mm becomes
    /// "Length (mm)".
    /// </summary>
    private static string GetAttributeDisplayName(ConsumableAttributeDefDto attr)
    {
        var baseName = string.IsNullOrWhiteSpace(attr.Name) ? attr.Code : attr.Name;
        return NormalizeInputType(attr.DataType) == "数值" && !string.IsNullOrWhiteSpace(attr.Unit)
            ? $"{baseName} ({attr.Unit})"
            : baseName;
    }

    private static string GetNumericAdornmentText(ConsumableAttributeDefDto attr) =>
        NormalizeInputType(attr.DataType) == "数值" && !string.IsNullOrWhiteSpace(attr.Unit)
            ? attr.Unit
            : null;

    /// <summary>
    /// Tries invariant culture first and current culture second; an absent or unparseable value
    /// gives null, which shows an empty field.
    /// </summary>
    private decimal? GetEditingDecimalValue(string attrCode)
    {
        var raw = _editingRecord.SelectedValues.GetValueOrDefault(attrCode);
        if (decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var value))
            return value;

        if (decimal.TryParse(raw, NumberStyles.Any, CultureInfo.CurrentCulture, out value))
            return value;

        return null;
    }

    private async Task OnEditingNumberChangedAsync(string attrCode, decimal? value)
    {
        // Stored in invariant culture so 12.5 is saved as "12.5" whatever the user's culture; null
        // clears the value in the change handler.
        var raw = value?.ToString(CultureInfo.InvariantCulture);
        await OnEditingAttributeChangedAsync(attrCode, raw);
    }

    private string GetEditingAttributeErrorText(ConsumableAttributeDefDto attr)
    {
        if (_editingRequiredErrorCodes.Contains(attr.Code))
            return "此项为必填项";

        if (NormalizeInputType(attr.DataType) != "数值")
            return null;

        return GetNumberValidationMessage(attr, _editingRecord.SelectedValues.GetValueOrDefault(attr.Code));
    }

    /// <summary>
    /// Returns nothing for non-select types; otherwise reports a missing required value first, then
    /// an empty option list for a required visible attribute.
    /// </summary>
    private string GetEditingSelectErrorText(ConsumableAttributeDefDto attr)
    {
        if (NormalizeInputType(attr.DataType) != "选择")
            return null;

        if (_editingRequiredErrorCodes.Contains(attr.Code))
            return "此项为必填项";

        if (!attr.IsRequired || !ShouldShowAttribute(attr, _editingRecord))
            return null;

        return GetEditingAttributeOptions(attr).Count == 0
            ? "配置异常：必填属性没有可选项"
            : null;
    }

    /// <summary>
    /// Range checks apply only to numeric attributes that have a range and a value; an unreadable
    /// range expression skips the check instead of failing.
    /// </summary>
    private static string GetNumberValidationMessage(ConsumableAttributeDefDto attr, string rawValue)
    {
        if (NormalizeInputType(attr.DataType) != "数值"
            || string.IsNullOrWhiteSpace(attr.RangeExpression)
            || string.IsNullOrWhiteSpace(rawValue))
            return null;

        if (!decimal.TryParse(rawValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var value)
            && !decimal.TryParse(rawValue, NumberStyles.Any, CultureInfo.CurrentCulture, out value))
            return "请输入有效数值";

        if (!TryParseNumericRange(attr.RangeExpression, out var rule))
            return null;

        return ValidateNumericValue(value, rule);
    }

    /// <summary>
    /// Example "(0-10]" gives min 0 excluded and max 10 included; input that fails the pattern or
    /// whose bounds do not parse returns false with a null rule.
    /// </summary>
    private static bool TryParseNumericRange(string rangeExpression, out NumericRangeRule rule)
    {
        rule = null;
        if (string.IsNullOrWhiteSpace(rangeExpression))
            return false;

        var match = NumericRangeRegex.Match(rangeExpression);
        if (!match.Success
            || !decimal.TryParse(match.Groups[2].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var minValue)
            || !decimal.TryParse(match.Groups[3].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var maxValue))
            return false;

        rule = new NumericRangeRule
        {
            MinValue = minValue,
            MaxValue = maxValue,
            IncludeMin = string.Equals(match.Groups[1].Value, "[", StringComparison.Ordinal),
            IncludeMax = string.Equals(match.Groups[4].Value, "]", StringComparison.Ordinal),
            Expression = rangeExpression.Trim()
        };
        return true;
    }

    /// <summary>
    /// Example rule "[1-5)": 1 passes, 4.9 passes, 5 fails as the excluded maximum, 0.5 fails below
    /// the minimum; both failures use the same message.
    /// </summary>
    private static string ValidateNumericValue(decimal value, NumericRangeRule rule)
    {
        if (value < rule.MinValue || (value == rule.MinValue && !rule.IncludeMin))
            return $"请输入 {rule.Expression} 范围内的数值";

        if (value > rule.MaxValue || (value == rule.MaxValue && !rule.IncludeMax))
            return $"请输入 {rule.Expression} 范围内的数值";

        return null;
    }

    private async Task OnEditingTextChangedAsync(string attrCode, string value) =>
        await OnEditingAttributeChangedAsync(attrCode, value);

    private async Task OnSelectTagClickedAsync(string attrCode, string optionValue)
    {
        var currentValue = _editingRecord.SelectedValues.GetValueOrDefault(attrCode);
        var nextValue = string.Equals(currentValue, optionValue, StringComparison.Ordinal) ? null : optionValue;
        await OnEditingAttributeChangedAsync(attrCode, nextValue);
    }

    /// <summary>
    /// Single entry point for edits: unknown codes are ignored, the value is trimmed or removed
    /// when blank, dependent values are cleared, the draft is renormalized and options are
    /// preloaded so the next render finds them in the cache.
    /// </summary>
    private async Task OnEditingAttributeChangedAsync(string attrCode, string value)
    {
        if (_config is null)
            return;

        if (!_attributeDefLookup.ContainsKey(attrCode))
            return;

        // Any edit clears all required markers; they return only on the next validation.
        _editingRequiredErrorCodes.Clear();
        if (string.IsNullOrWhiteSpace(value))
            _editingRecord.SelectedValues.Remove(attrCode);
        else
            _editingRecord.SelectedValues[attrCode] = value.Trim();

        // Dependent values are cleared because their options were chosen under the old parent
        // value and may not exist under the new one.
        if (_useLegacyAttributeChain)
            ClearLegacySubsequentSelections(_editingRecord, attrCode);
        else
            ClearDescendantSelections(_editingRecord, attrCode);

        NormalizeRecordSelections(_editingRecord);
        await PreloadOptionsForRecordAsync(_editingRecord);
    }

    /// <summary>
    /// In the legacy chain every later attribute is cleared, including text and numeric ones; with
    /// codes A, B, C changing A removes B and C.
    /// </summary>
    private void ClearLegacySubsequentSelections(ConsumableRecordModel record, string attrCode)
    {
        if (!_attributeIndexLookup.TryGetValue(attrCode, out var index))
            return;

        for (var i = index + 1; i < _attributeDefs.Count; i++)
        {
            record.SelectedValues.Remove(_attributeDefs[i].Code);
        }
    }

    private void ClearDescendantSelections(ConsumableRecordModel record, string parentCode)
    {
        ClearDescendantSelections(record, parentCode, new HashSet<string>(StringComparer.Ordinal));
    }

    /// <summary>
    /// The path set stops cycles such as A to B to A; each child gets its own copy so siblings that
    /// share a descendant both clear it.
    /// </summary>
    private void ClearDescendantSelections(ConsumableRecordModel record, string parentCode, HashSet<string> path)
    {
        if (!path.Add(parentCode))
            return;

        foreach (var child in _attributeDefs.Where(attr => string.Equals(attr.ParentCode, parentCode, StringComparison.Ordinal)))
        {
            record.SelectedValues.Remove(child.Code);
            ClearDescendantSelections(record, child.Code, new HashSet<string>(path, StringComparer.Ordinal));
        }
    }

    /// <summary>
    /// Trims or removes blank values, and with linked definitions removes values of attributes that
    /// are hidden under the record's own selections together with their descendants; example: Size
    /// visible only when Brand is A, a record with Brand B and Size M loses Size.
    /// </summary>
    private bool NormalizeRecordSelections(ConsumableRecordModel record)
    {
        var changed = NormalizeRecordSelectionValues(record);
        if (_useLegacyAttributeChain)
            return changed;

        foreach (var attr in _attributeDefs)
        {
            if (!record.SelectedValues.ContainsKey(attr.Code) || ShouldShowAttribute(attr, record))
                continue;

            changed |= RemoveAttributeAndDescendants(record, attr.Code);
        }

        return changed;
    }

    private static bool NormalizeRecordSelectionValues(ConsumableRecordModel record)
    {
        var changed = false;
        // Keys are snapshotted so the loop can remove and overwrite entries without invalidating
        // the enumeration.
        foreach (var code in record.SelectedValues.Keys.ToList())
        {
            var value = record.SelectedValues[code];
            if (string.IsNullOrWhiteSpace(value))
            {
                changed |= record.SelectedValues.Remove(code);
                continue;
            }

            var trimmed = value.Trim();
            if (!string.Equals(trimmed, value, StringComparison.Ordinal))
            {
                record.SelectedValues[code] = trimmed;
                changed = true;
            }
        }

        return changed;
    }

    private bool RemoveAttributeAndDescendants(ConsumableRecordModel record, string attrCode)
    {
        return RemoveAttributeAndDescendants(record, attrCode, new HashSet<string>(StringComparer.Ordinal));
    }

    /// <summary>
    /// Same cycle guard as ClearDescendantSelections; reports whether anything was removed from
    /// this attribute or below it.
    /// </summary>
    private bool RemoveAttributeAndDescendants(ConsumableRecordModel record, string attrCode, HashSet<string> path)
    {
        if (!path.Add(attrCode))
            return false;

        var changed = record.SelectedValues.Remove(attrCode);
        foreach (var child in _attributeDefs.Where(attr => string.Equals(attr.ParentCode, attrCode, StringComparison.Ordinal)))
        {
            changed |= RemoveAttributeAndDescendants(record, child.Code, new HashSet<string>(path, StringComparer.Ordinal));
        }

        return changed;
    }

    private bool ShouldShowAttribute(ConsumableAttributeDefDto attr, ConsumableRecordModel record)
    {
        return ShouldShowAttribute(attr, record, new HashSet<string>(StringComparer.Ordinal));
    }

    /// <summary>
    /// The legacy chain shows everything; otherwise an attribute is visible when it has no known
    /// parent, or when its parent is visible, has a value and, if VisibleWhenParentValue is set,
    /// that value matches exactly; a cycle counts as hidden.
    /// </summary>
    private bool ShouldShowAttribute(ConsumableAttributeDefDto attr, ConsumableRecordModel record, HashSet<string> path)
    {
        if (_useLegacyAttributeChain)
            return true;

        if (!path.Add(attr.Code))
            return false;

        // A ParentCode naming an attribute outside the template is treated like no parent, so the
        // attribute stays visible.
        if (string.IsNullOrWhiteSpace(attr.ParentCode) || !_attributeDefLookup.TryGetValue(attr.ParentCode, out var parent))
            return true;

        if (!ShouldShowAttribute(parent, record, path))
            return false;

        var parentValue = record.SelectedValues.GetValueOrDefault(parent.Code);
        if (string.IsNullOrWhiteSpace(parentValue))
            return false;

        return string.IsNullOrWhiteSpace(attr.VisibleWhenParentValue)
               || string.Equals(parentValue, attr.VisibleWhenParentValue, StringComparison.Ordinal);
    }

    private bool IsEditingAttributeEnabled(ConsumableAttributeDefDto attr)
    {
        if (_useLegacyAttributeChain)
        {
            if (!_attributeIndexLookup.TryGetValue(attr.Code, out var index) || index <= 0)
                return true;

            var parentCode = _attributeDefs[index - 1].Code;
            return !string.IsNullOrWhiteSpace(_editingRecord.SelectedValues.GetValueOrDefault(parentCode));
        }

        return ShouldShowAttribute(attr, _editingRecord);
    }

    /// <summary>
    /// Cache-only counterpart of GetAttributeOptionsForRecordAsync used during render; a required
    /// parent without a resolved option id yields an empty list rather than the top-level options.
    /// </summary>
    private List<PropertyOptionDto> GetEditingAttributeOptions(ConsumableAttributeDefDto attr)
    {
        if (_config is null || NormalizeInputType(attr.DataType) != "选择")
            return new List<PropertyOptionDto>();

        Guid? parentId = null;

        if (_useLegacyAttributeChain)
        {
            var requiresParent = RequiresLegacyParentSelection(attr);
            parentId = GetLegacyParentIdForAttribute(_editingRecord, attr);
            if (requiresParent && parentId is null)
                return new List<PropertyOptionDto>();
        }
        else
        {
            // A text or numeric parent does not filter options, so the child loads its options
            // with a null parent id.
            var parentAttr = HasSelectableParentAttribute(attr);
            if (parentAttr)
            {
                parentId = GetParentIdForAttribute(_editingRecord, attr);
                if (parentId is null)
                    return new List<PropertyOptionDto>();
            }
        }

        var cacheKey = GetCacheKey(_config.Id, attr.Code, parentId);
        return _optionsCache.TryGetValue(cacheKey, out var options) ? options : new List<PropertyOptionDto>();
    }

    /// <summary>
    /// Same parent resolution as the render-time lookup but loads from the service on a cache miss;
    /// the radio-row enumeration uses it.
    /// </summary>
    private async Task<List<PropertyOptionDto>> GetAttributeOptionsForRecordAsync(ConsumableRecordModel record, ConsumableAttributeDefDto attr)
    {
        if (_config is null || NormalizeInputType(attr.DataType) != "选择")
            return new List<PropertyOptionDto>();

        Guid? parentId = null;

        if (_useLegacyAttributeChain)
        {
            var requiresParent = RequiresLegacyParentSelection(attr);
            parentId = GetLegacyParentIdForAttribute(record, attr);
            if (requiresParent && parentId is null)
                return new List<PropertyOptionDto>();
        }
        else
        {
            var parentAttr = HasSelectableParentAttribute(attr);
            if (parentAttr)
            {
                parentId = GetParentIdForAttribute(record, attr);
                if (parentId is null)
                    return new List<PropertyOptionDto>();
            }
        }

        return await GetOrLoadOptionsAsync(_config.Id, attr.Code, parentId);
    }

    private string BuildSingleSelectOptionLabel(ConsumableRecordModel record)
    {
        // Values are joined in attribute order with "-", so Brand A and Size S give "A-S".
        var displayParts = _attributeDefs
            .Where(attr => record.SelectedValues.TryGetValue(attr.Code, out var value) && !string.IsNullOrWhiteSpace(value))
            .Select(attr => record.SelectedValues[attr.Code].Trim())
            .ToList();

        return string.Join("-", displayParts);
    }

    /// <summary>
    /// Pairs are sorted ordinally by code, so {Size: M, Brand: A} gives "Brand=A|Size=M" whatever
    /// the insertion order, letting saved records match enumerated options.
    /// </summary>
    private static string BuildRecordKey(ConsumableRecordModel record)
    {
        return string.Join("|", record.SelectedValues
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Value))
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => $"{pair.Key}={pair.Value.Trim()}"));
    }

    /// <summary>
    /// A new dictionary is created so edits to the copy do not change the source record.
    /// </summary>
    private static ConsumableRecordModel CloneRecord(ConsumableRecordModel source) => new()
    {
        Id = source.Id,
        ConsumableConfigId = source.ConsumableConfigId,
        SelectedValues = new Dictionary<string, string>(source.SelectedValues, StringComparer.Ordinal)
    };

    /// <summary>
    /// In the legacy chain an attribute needs a parent selection only when the previous attribute
    /// is a select type.
    /// </summary>
    private bool RequiresLegacyParentSelection(ConsumableAttributeDefDto attr)
    {
        if (!_attributeIndexLookup.TryGetValue(attr.Code, out var index) || index <= 0)
            return false;

        return string.Equals(GetLegacyInputType(index - 1), "选择", StringComparison.Ordinal);
    }

    private bool HasParentAttribute(ConsumableAttributeDefDto attr)
    {
        return !string.IsNullOrWhiteSpace(attr.ParentCode) && _attributeDefLookup.ContainsKey(attr.ParentCode);
    }

    private bool HasSelectableParentAttribute(ConsumableAttributeDefDto attr)
    {
        return HasParentAttribute(attr)
            && _attributeDefLookup.TryGetValue(attr.ParentCode, out var parent)
            && string.Equals(NormalizeInputType(parent.DataType), "选择", StringComparison.Ordinal);
    }

    /// <summary>
    /// Checks in order: readiness, empty draft when empty is allowed, required visible attributes,
    /// presence of any value, then numeric ranges; the first failure is reported by snackbar and
    /// stops validation.
    /// </summary>
    private bool ValidateEditingRecord(bool allowEmpty = false)
    {
        if (IsReadOnly
            || _config is null
            || (IsSingleDirectoryMode && _records.Count > 1))
        {
            inj_snackbar.Add($"【{Question.display_name}】耗材配置未就绪或存在多条记录，无法保存", Severity.Warning);
            return false;
        }

        NormalizeRecordSelections(_editingRecord);
        var hasAnyValue = _editingRecord.SelectedValues.Any(v => !string.IsNullOrWhiteSpace(v.Value));
        // With allowEmpty, an empty draft passes for an optional question and fails with a prompt
        // for a required one.
        if (!hasAnyValue && allowEmpty)
        {
            // 空草稿：非必填题直接通过，必填题提示至少填写一个属性值
            if (!Question.is_required)
                return true;
            inj_snackbar.Add($"【{Question.display_name}】请至少填写一个属性值", Severity.Warning);
            return false;
        }

        var visibleAttributes = GetVisibleEditingAttributes();

        _editingRequiredErrorCodes.Clear();
        foreach (var attr in visibleAttributes.Where(a => a.IsRequired))
        {
            // A required select attribute with no cached options stops validation with a
            // configuration message before other fields are checked.
            if (NormalizeInputType(attr.DataType) == "选择"
                && GetEditingAttributeOptions(attr).Count == 0)
            {
                inj_snackbar.Add($"{GetAttributeDisplayName(attr)}：配置异常，必填属性没有可选项，请联系管理员维护耗材模板", Severity.Warning);
                return false;
            }

            if (string.IsNullOrWhiteSpace(_editingRecord.SelectedValues.GetValueOrDefault(attr.Code)))
                _editingRequiredErrorCodes.Add(attr.Code);
        }

        if (_editingRequiredErrorCodes.Count > 0)
        {
            var missingNames = visibleAttributes
                .Where(attr => _editingRequiredErrorCodes.Contains(attr.Code))
                .Select(GetAttributeDisplayName);
            inj_snackbar.Add(
                $"【{Question.display_name}】请填写必填项：{string.Join("、", missingNames)}",
                Severity.Warning);
            return false;
        }

        // Without allowEmpty an empty draft fails here even when no attribute is marked required.
        if (!hasAnyValue && (!allowEmpty || Question.is_required))
        {
            inj_snackbar.Add($"【{Question.display_name}】请至少填写一个属性值", Severity.Warning);
            return false;
        }

        foreach (var attr in visibleAttributes.Where(a => NormalizeInputType(a.DataType) == "数值"))
        {
            var numberError = GetNumberValidationMessage(attr, _editingRecord.SelectedValues.GetValueOrDefault(attr.Code));
            if (!string.IsNullOrWhiteSpace(numberError))
            {
                inj_snackbar.Add($"{GetAttributeDisplayName(attr)}：{numberError}", Severity.Warning);
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Validation for the shared save context accepts an empty draft for optional questions and
    /// re-renders so required markers become visible.
    /// </summary>
    internal async Task<bool> ValidatePendingConsumableAsync()
    {
        var valid = ValidateEditingRecord(allowEmpty: true);
        await InvokeAsync(StateHasChanged);
        return valid;
    }

    /// <summary>
    /// An empty draft contributes nothing; otherwise one usage is returned with sort order 0 and no
    /// Id.
    /// </summary>
    internal List<ConsumableUsageDto> GetPendingConsumableRecords()
    {
        if (!_editingRecord.SelectedValues.Any(value => !string.IsNullOrWhiteSpace(value.Value)))
            return new List<ConsumableUsageDto>();

        return new List<ConsumableUsageDto>
        {
            new()
            {
                ConsumableConfigId = _config.Id,
                SelectedValues = new Dictionary<string, string>(_editingRecord.SelectedValues, StringComparer.Ordinal),
                SortOrder = 0
            }
        };
    }

    /// <summary>
    /// Replaces the committed list with the records the save context reports and points the editor
    /// index at the single record when there is exactly one.
    /// </summary>
    internal void AcceptPendingConsumable(List<ConsumableUsageDto> records)
    {
        _records = records.Select(record => new ConsumableRecordModel
        {
            ConsumableConfigId = record.ConsumableConfigId,
            SelectedValues = new Dictionary<string, string>(record.SelectedValues, StringComparer.Ordinal)
        }).ToList();
        _editingRecordIndex = _records.Count == 1 ? 0 : null;
    }

    /// <summary>
    /// Validates the draft, then places a copy of it: single-directory replaces the whole list, an
    /// in-range index replaces that record, otherwise it is appended; after persisting, the dialog
    /// closes except in single-directory mode where the editor stays inline.
    /// </summary>
    private async Task SaveEditingRecordAsync()
    {
        if (!ValidateEditingRecord())
            return;

        var editedRecord = new ConsumableRecordModel
        {
            Id = _editingRecord.Id,
            ConsumableConfigId = _config.Id,
            SelectedValues = new Dictionary<string, string>(_editingRecord.SelectedValues, StringComparer.Ordinal)
        };

        if (IsSingleDirectoryMode)
        {
            _records = new List<ConsumableRecordModel> { editedRecord };
            _editingRecordIndex = 0;
        }
        else if (_editingRecordIndex.HasValue
                 && _editingRecordIndex.Value >= 0
                 && _editingRecordIndex.Value < _records.Count)
        {
            _records[_editingRecordIndex.Value] = editedRecord;
        }
        else
        {
            _records.Add(editedRecord);
        }

        await SaveUsageRecordsAsync();
        if (!IsSingleDirectoryMode)
            CloseRecordDialog();
    }

    /// <summary>
    /// The record is removed and the list persisted at once.
    /// </summary>
    private async Task DeleteRecordAsync(int index)
    {
        if (IsReadOnly || index < 0 || index >= _records.Count)
            return;

        _records.RemoveAt(index);
        await SaveUsageRecordsAsync();
    }

    /// <summary>
    /// Normalizes every record, drops those without any value and sends the rest as one list with
    /// sort order by position among the kept records, so records X, empty, Y are saved as X with 0
    /// and Y with 1.
    /// </summary>
    private async Task SaveUsageRecordsAsync()
    {
        if (!PatientEventId.HasValue || _config is null)
        {
            _logger.LogWarning("无法保存耗材记录：PatientEventId 或 Config 为空");
            return;
        }

        try
        {
            foreach (var record in _records)
            {
                NormalizeRecordSelections(record);
            }

            var recordsToSave = _records
                .Where(r => r.SelectedValues.Any(v => !string.IsNullOrWhiteSpace(v.Value)))
                .Select((r, index) => new ConsumableUsageDto
                {
                    Id = r.Id, // 传递 ID 以支持更新
                    ConsumableConfigId = r.ConsumableConfigId,
                    SelectedValues = new Dictionary<string, string>(r.SelectedValues, StringComparer.Ordinal),
                    SortOrder = index
                })
                .ToList();

            await _consumableDataService.SaveUsageAsync(
                PatientEventId.Value,
                Question.id,
                recordsToSave,
                SubCardId);

            // Recomputes the checked radio after saving so it matches the saved list.
            if (IsSingleSelectMode)
                SyncSingleSelectionFromRecords();

            if (FormSetService is not null)
            {
                // Linker rules are refreshed before other questions are notified, so their
                // reactions see the updated rules.
                await FormSetService.RefreshLinkerRulesAsync();
                FormSetService.NotifyQuestionValueChanged();
            }

            _logger.LogInformation(
                "耗材记录已保存 - QuestionId: {QuestionId}, 记录数: {Count}",
                Question.id, recordsToSave.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "保存耗材记录失败");
            inj_snackbar.Add("保存耗材记录失败，请重试", Severity.Error);
        }
    }

    #region 异步选项联动

    /// <summary>
    /// Loads options for every visible select attribute in list order; a child's parent option id
    /// comes from the parent's cached options, which this pass fills when the parent comes earlier
    /// in the list.
    /// </summary>
    private async Task PreloadOptionsForRecordAsync(ConsumableRecordModel record)
    {
        if (_config is null)
            return;

        if (_useLegacyAttributeChain)
        {
            await PreloadLegacyOptionsForRecordAsync(record);
            return;
        }

        foreach (var attr in _attributeDefs)
        {
            if (NormalizeInputType(attr.DataType) != "选择"
                || !ShouldShowAttribute(attr, record))
                continue;

            Guid? parentId = null;
            if (HasSelectableParentAttribute(attr))
            {
                parentId = GetParentIdForAttribute(record, attr);
                if (parentId is null)
                    continue;
            }

            await GetOrLoadOptionsAsync(_config.Id, attr.Code, parentId);
        }
    }

    /// <summary>
    /// Walks the positional chain: a non-select attribute resets the parent id so the next select
    /// loads top-level options, and the walk stops at the first blank value or a value missing from
    /// its options; example A = x, B blank loads A, then B under x, then stops.
    /// </summary>
    private async Task PreloadLegacyOptionsForRecordAsync(ConsumableRecordModel record)
    {
        if (_config is null)
            return;

        Guid? parentId = null;
        foreach (var attr in _attributeDefs)
        {
            if (!string.Equals(NormalizeInputType(attr.DataType), "选择", StringComparison.Ordinal))
            {
                parentId = null;
                continue;
            }

            var options = await GetOrLoadOptionsAsync(_config.Id, attr.Code, parentId);
            var selectedValue = record.SelectedValues.GetValueOrDefault(attr.Code);
            if (string.IsNullOrWhiteSpace(selectedValue))
                break;

            parentId = options.FirstOrDefault(option => string.Equals(option.Value, selectedValue, StringComparison.Ordinal))?.Id;
            if (parentId is null)
                break;
        }
    }

    /// <summary>
    /// A cache hit returns the stored list instance; on a miss the service result is stored under
    /// the key before it is returned.
    /// </summary>
    private async Task<List<PropertyOptionDto>> GetOrLoadOptionsAsync(Guid configId, string attrCode, Guid? parentId)
    {
        var cacheKey = GetCacheKey(configId, attrCode, parentId);

        if (_optionsCache.TryGetValue(cacheKey, out var cached))
            return cached;

        var options = await _consumableDataService.GetPropertyOptionsAsync(configId, attrCode, parentId);
        _optionsCache[cacheKey] = options;
        return options;
    }

    private Guid? GetParentIdForAttribute(ConsumableRecordModel record, ConsumableAttributeDefDto attr)
    {
        return GetParentIdForAttribute(record, attr, new HashSet<string>(StringComparer.Ordinal));
    }

    /// <summary>
    /// Finds the option Id of the parent's selected value in the parent's cached options, recursing
    /// upward for the parent's own parent id to build the right cache key; a non-select, hidden,
    /// blank, uncached or unmatched parent gives null.
    /// </summary>
    private Guid? GetParentIdForAttribute(ConsumableRecordModel record, ConsumableAttributeDefDto attr, HashSet<string> path)
    {
        if (_config is null || !HasParentAttribute(attr) || !path.Add(attr.Code) || !_attributeDefLookup.TryGetValue(attr.ParentCode, out var parentAttr))
            return null;

        if (!string.Equals(NormalizeInputType(parentAttr.DataType), "选择", StringComparison.Ordinal)
            || !ShouldShowAttribute(parentAttr, record))
            return null;

        var parentValue = record.SelectedValues.GetValueOrDefault(parentAttr.Code);
        if (string.IsNullOrWhiteSpace(parentValue))
            return null;

        var parentId = GetParentIdForAttribute(record, parentAttr, path);
        var parentCacheKey = GetCacheKey(_config.Id, parentAttr.Code, parentId);
        if (!_optionsCache.TryGetValue(parentCacheKey, out var parentOptions))
            return null;

        return parentOptions.FirstOrDefault(option => string.Equals(option.Value, parentValue, StringComparison.Ordinal))?.Id;
    }

    /// <summary>
    /// 获取记录指定属性的显示值
    /// </summary>
    private static string GetDisplayValue(ConsumableRecordModel record, ConsumableAttributeDefDto attr)
    {
        var value = record.SelectedValues.GetValueOrDefault(attr.Code);
        if (string.IsNullOrWhiteSpace(value))
            return "-";

        return NormalizeInputType(attr.DataType) == "数值" && !string.IsNullOrWhiteSpace(attr.Unit)
            ? $"{value} {attr.Unit}"
            : value;
    }

    /// <summary>
    /// Positional version of the parent id lookup: the previous attribute must be a select with a
    /// value found in its cached options, and the recursion stops where a non-select breaks the
    /// chain.
    /// </summary>
    private Guid? GetLegacyParentIdForAttribute(ConsumableRecordModel record, ConsumableAttributeDefDto attr)
    {
        if (_config is null
            || !_attributeIndexLookup.TryGetValue(attr.Code, out var index)
            || index <= 0)
            return null;

        if (!string.Equals(GetLegacyInputType(index - 1), "选择", StringComparison.Ordinal))
            return null;

        var parentAttr = _attributeDefs[index - 1];
        var parentValue = record.SelectedValues.GetValueOrDefault(parentAttr.Code);
        if (string.IsNullOrWhiteSpace(parentValue))
            return null;

        var parentId = GetLegacyParentIdForAttribute(record, parentAttr);
        var parentCacheKey = GetCacheKey(_config.Id, parentAttr.Code, parentId);
        if (!_optionsCache.TryGetValue(parentCacheKey, out var parentOptions))
            return null;

        return parentOptions.FirstOrDefault(option => string.Equals(option.Value, parentValue, StringComparison.Ordinal))?.Id;
    }

    /// <summary>
    /// 根据 attrCode 获取显示值
    /// </summary>
    private static string GetDisplayValue(ConsumableRecordModel record, string attrCode)
    {
        var value = record.SelectedValues.GetValueOrDefault(attrCode);
        return !string.IsNullOrWhiteSpace(value) ? value : "-";
    }

    /// <summary>
    /// Top-level lists use the text "null" as parent part, so an attribute's root options and each
    /// filtered list under a parent option get separate entries.
    /// </summary>
    private static string GetCacheKey(Guid configId, string attrCode, Guid? parentId)
    {
        return $"{configId}_{attrCode}_{parentId?.ToString() ?? "null"}";
    }

    #endregion

    private class ConsumableRecordModel
    {
        /// <summary>
        /// Null for records created in this component that have not been loaded from the service.
        /// </summary>
        public Guid? Id { get; set; }
        public Guid ConsumableConfigId { get; set; }
        public Dictionary<string, string> SelectedValues { get; set; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// One radio choice: Key identifies the value combination, Label is shown, and Record is copied
    /// into _records when the option is chosen.
    /// </summary>
    private sealed class ConsumableSingleOption
    {
        public string Key { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public ConsumableRecordModel Record { get; set; } = new();
    }

    /// <summary>
    /// Parsed form of a range expression; Expression keeps the trimmed original for the error
    /// message.
    /// </summary>
    private sealed class NumericRangeRule
    {
        public decimal MinValue { get; init; }
        public decimal MaxValue { get; init; }
        public bool IncludeMin { get; init; }
        public bool IncludeMax { get; init; }
        public string Expression { get; init; } = string.Empty;
    }
}
