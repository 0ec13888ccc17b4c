/*
 * Records which consumables were used for one patient event and question, as a list of records
 * that each map attribute codes to chosen values. On initialization it loads the consumable
 * config, then the saved usages, then preloads option lists for every record. Select-type
 * attributes form a cascade: each level's options are fetched using the Id of the option chosen at
 * the previous select attribute as the parent. Results are cached by config, attribute code and
 * parent. Editing works on a copy in a dialog, and both saving and deleting persist the whole
 * list.
 */
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.Models;
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace Dorrinor.FormSetLib.Components;

public partial class DorrinorFormQuestionConsumable : Base
{
    #region 参数

    [CascadingParameter(Name = "FormSetService")]
    [EditorRequired]
    public IFormsetService FormSetService { get; set; } = default!;

    [CascadingParameter(Name = "SubCardId")]
    [EditorRequired]
    public Guid? SubCardId { get; set; }

    [Parameter]
    [EditorRequired]
    public form_question Question { get; set; } = null!;

    [Parameter]
    public AdaptiveDeviceType AdaptiveDeviceType { get; set; } = AdaptiveDeviceType.PC;

    /// <summary>
    /// 是否在表格中（紧凑布局）
    /// </summary>
    [Parameter]
    public bool IsInTable { get; set; }

    [CascadingParameter(Name = "IsReadOnlyEvent")]
    private bool IsReadOnly { get; set; } = false;

    /// <summary>
    /// Null when the service is missing or its event Id is Guid.Empty; loading and saving both
    /// return early in that case.
    /// </summary>
    private Guid? PatientEventId =>
        FormSetService != null && FormSetService.PatientEventID != Guid.Empty
            ? FormSetService.PatientEventID
            : null;

    /// <summary>
    /// Null when FormSetService is null.
    /// </summary>
    private bool? QuestionDisplayStatus => FormSetService?.TryGetQuestionStatus(Question, SubCardId);

    #endregion

    #region 注入

    [Inject] private IConsumableDataService _consumableDataService { get; set; } = default!;
    [Inject] private ILogger<DorrinorFormQuestionConsumable> _logger { get; set; } = default!;
    [Inject] private ILoggerFactory inj_loggerFactory { get; set; } = default!;
    [Inject] private IJSRuntime inj_jsRuntime { get; set; } = default!;
    [Inject] private ISnackbar inj_snackbar { get; set; } = default!;
    [Inject] private IDialogService inj_dialogService { get; set; } = default!;
    [Inject] private IStaticDataService inj_staticDataService { get; set; } = default!;
    [Inject] private IConfiguration inj_configuration { get; set; } = default!;
    [Inject] private IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = default!;

    #endregion

    #region 状态变量

    /// <summary>
    /// 耗材配置
    /// </summary>
    private ConsumableConfigDto? _config;

    /// <summary>
    /// 使用记录列表（多个记录）
    /// </summary>
    private List<ConsumableRecordModel> _records = new();

    /// <summary>
    /// 当前编辑的记录
    /// null 表示新增模式
    /// </summary>
    private int? _editingRecordIndex;

    /// <summary>
    /// 缓存已加载的属性选项值
    /// </summary>
    private Dictionary<string, List<PropertyOptionDto>> _optionsCache = new();

    /// <summary>
    /// 添加/编辑对话框相关
    /// </summary>
    private bool _showRecordDialog;
    /// <summary>
    /// Working copy bound to the dialog; it is replaced on open and close, so edits do not touch
    /// _records until SaveEditingRecordAsync.
    /// </summary>
    private ConsumableRecordModel _editingRecord = new();
    private readonly DialogOptions _recordDialogOptions = new()
    {
        MaxWidth = MaxWidth.Large, FullWidth = true, CloseButton = true, CloseOnEscapeKey = true
    };


    #endregion

    #region 生命周期

    /// <summary>
    /// The config must be loaded first, because LoadUsageRecordsAsync and the preload both return
    /// early when _config is null; a question without a config id therefore shows an empty list.
    /// </summary>
    protected override async Task OnPageInitializedAsync()
    {
        await base.OnPageInitializedAsync();

        // 加载配置
        if (Question.consumable_config_id.HasValue)
        {
            _config = await _consumableDataService.GetConfigAsync(Question.consumable_config_id.Value);
        }

        // 加载已有的使用记录
        await LoadUsageRecordsAsync();
        await PreloadOptionsForAllRecordsAsync();

        _logger.LogInformation(
            "DorrinorFormQuestionConsumable - {QuestionName} - 初始化完成，配置: {ConfigName}, 记录数: {Count}",
            Question.display_name, _config?.Name, _records.Count);
    }

    #endregion

    #region 数据加载

    /// <summary>
    /// 加载已有的使用记录
    /// </summary>
    private async Task LoadUsageRecordsAsync()
    {
        // Reset first so an early return leaves an empty list rather than stale records.
        _records = new();

        if (PatientEventId == null || _config == null)
            return;

        var usages = await _consumableDataService.GetUsageAsync(
            PatientEventId.Value, Question.id);

        // Each usage's values are copied into a new dictionary, so record edits never share the
        // DTO's dictionary.
        _records = usages.Select(u => new ConsumableRecordModel
        {
            Id = u.Id,
            ConsumableConfigId = u.ConsumableConfigId,
            SelectedValues = new(u.SelectedValues)
        }).ToList();
    }


    /// <summary>
    /// Records are preloaded one after another; each fills the shared cache along its own selection
    /// chain, and later records reuse those entries.
    /// </summary>
    private async Task PreloadOptionsForAllRecordsAsync()
    {
        if (_config == null)
            return;

        foreach (var record in _records)
        {
            await PreloadOptionsForRecordAsync(record);
        }
    }



    #endregion

    #region 记录对话框

    /// <summary>
    /// A new record starts with no values, so the preload only fetches the first select level's
    /// options (parent null) and then stops.
    /// </summary>
    private async Task OpenAddRecordDialogAsync()
    {
        if (IsReadOnly || _config == null) return;

        _editingRecordIndex = null;
        _editingRecord = new ConsumableRecordModel
        {
            ConsumableConfigId = _config.Id
        };
        await PreloadOptionsForRecordAsync(_editingRecord);
        _showRecordDialog = true;
    }

    /// <summary>
    /// The record is copied so that closing the dialog without saving leaves _records unchanged.
    /// </summary>
    private async Task OpenEditRecordDialogAsync(int index)
    {
        if (IsReadOnly || _config == null || index < 0 || index >= _records.Count) return;

        var record = _records[index];
        _editingRecordIndex = index;
        _editingRecord = new ConsumableRecordModel
        {
            Id = record.Id,
            ConsumableConfigId = record.ConsumableConfigId,
            SelectedValues = new(record.SelectedValues)
        };
        await PreloadOptionsForRecordAsync(_editingRecord);
        _showRecordDialog = true;
    }

    private void CloseRecordDialog()
    {
        _showRecordDialog = false;
        _editingRecordIndex = null;
        _editingRecord = new();
    }

    /// <summary>
    /// Falls back to "选择" when there is no config, the index is negative, or AttributeInputTypes is
    /// shorter than AttributeCodes. For example, with 3 codes and 2 types, index 2 is treated as a
    /// select.
    /// </summary>
    private string GetAttributeInputType(int attrIndex)
    {
        if (_config == null || attrIndex < 0)
            return "选择";

        if (_config.AttributeInputTypes.Count <= attrIndex)
            return "选择";

        return NormalizeInputType(_config.AttributeInputTypes[attrIndex]);
    }

    /// <summary>
    /// The value is trimmed; anything other than the two exact labels, including null, becomes a
    /// select.
    /// </summary>
    private static string NormalizeInputType(string? inputType)
    {
        return inputType?.Trim() switch
        {
            "文本" => "文本",
            "数值" => "数值",
            _ => "选择"
        };
    }

    /// <summary>
    /// Tries the invariant culture first, then the current culture, and returns null for a missing
    /// or unparsable value. NumberStyles.Any also accepts group separators, so "1,234" parses to
    /// 1234 under the invariant culture.
    /// </summary>
    private decimal? GetEditingDecimalValue(string attrCode)
    {
        var value = _editingRecord.SelectedValues.GetValueOrDefault(attrCode);
        if (decimal.TryParse(value, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var parsedDecimal))
        {
            return parsedDecimal;
        }

        if (decimal.TryParse(value, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.CurrentCulture, out parsedDecimal))
        {
            return parsedDecimal;
        }

        return null;
    }

    private async Task OnEditingNumberChangedAsync(string attrCode, decimal? value)
    {
        // Stored as invariant text so the first parse in GetEditingDecimalValue round-trips it; a
        // null value clears the attribute.
        var textValue = value?.ToString(System.Globalization.CultureInfo.InvariantCulture);
        await OnEditingAttributeChangedAsync(attrCode, textValue);
    }

    private async Task OnEditingTextChangedAsync(string attrCode, string? value)
    {
        await OnEditingAttributeChangedAsync(attrCode, value);
    }

    private async Task OnSelectTagClickedAsync(string attrCode, string optionValue)
    {
        await OnEditingAttributeChangedAsync(attrCode, optionValue);
    }

    /// <summary>
    /// 属性值发生变化时，清除后续属性的值并重新加载可选项
    /// </summary>
    private async Task OnEditingAttributeChangedAsync(string attrCode, string? value)
    {
        if (_config == null) return;

        // A blank value removes the key, so the attribute counts as unset for enabling and
        // preloading.
        if (string.IsNullOrWhiteSpace(value))
        {
            _editingRecord.SelectedValues.Remove(attrCode);
        }
        else
        {
            _editingRecord.SelectedValues[attrCode] = value;
        }

        // A code not in the config returns here, without clearing later values or reloading
        // options.
        var changedIndex = _config.AttributeCodes.IndexOf(attrCode);
        if (changedIndex < 0)
            return;

        // Later values depend on earlier ones, so every later attribute of any input type is
        // cleared. With codes [A, B, C], changing A clears B and C.
        for (int i = changedIndex + 1; i < _config.AttributeCodes.Count; i++)
        {
            _editingRecord.SelectedValues.Remove(_config.AttributeCodes[i]);
        }

        // Reloads so the options for the next level under the new parent are cached before
        // rendering.
        await PreloadOptionsForRecordAsync(_editingRecord);
    }

    /// <summary>
    /// 判断当前编辑行的指定属性是否可编辑（必须前一个属性已有选择）
    /// </summary>
    private bool IsEditingAttributeEnabled(int attrIndex)
    {
        // The first attribute is always enabled; any other needs a non-blank value in the previous
        // attribute, whatever its input type.
        if (_config == null || attrIndex == 0)
            return true;

        var prevCode = _config.AttributeCodes[attrIndex - 1];
        return !string.IsNullOrWhiteSpace(_editingRecord.SelectedValues.GetValueOrDefault(prevCode));
    }

    /// <summary>
    /// 获取当前编辑记录指定属性的选项列表（来自选项缓存）
    /// </summary>
    private List<PropertyOptionDto> GetEditingAttributeOptions(string attrCode, int attrIndex)
    {
        if (_config == null) return new();

        var inputType = GetAttributeInputType(attrIndex);
        if (inputType != "选择")
            return new();

        // 选项属性：需要找到前一个属性的 Id 作为父ID筛选
        Guid? parentId = null;
        if (attrIndex > 0)
        {
            var prevInputType = GetAttributeInputType(attrIndex - 1);
            if (prevInputType == "选择")
            {
                parentId = GetParentIdForAttribute(_editingRecord, attrIndex);
                // If the previous value is unset or missing from the cache, nothing is offered
                // until the parent is picked.
                if (parentId == null) return new();
            }
        }

        var cacheKey = GetCacheKey(_config.Id, attrCode, parentId);
        // Reads the cache only; a miss yields an empty list, so the preload must have run for this
        // record first.
        return _optionsCache.TryGetValue(cacheKey, out var options) ? options : new();
    }

    private async Task SaveEditingRecordAsync()
    {
        if (_config == null)
            return;

        // 验证：至少要有一个属性值
        var hasValue = _editingRecord.SelectedValues.Any(v => !string.IsNullOrWhiteSpace(v.Value));
        if (!hasValue)
        {
            inj_snackbar.Add("请至少选择一个属性值", Severity.Warning);
            return;
        }

        // A fresh copy, so resetting _editingRecord later cannot alias the stored record; the
        // config Id is always the current one.
        var record = new ConsumableRecordModel
        {
            Id = _editingRecord.Id,
            ConsumableConfigId = _config.Id,
            SelectedValues = new(_editingRecord.SelectedValues)
        };

        // Edit mode replaces the record at its index; add mode (null index) or an out-of-range
        // index appends.
        if (_editingRecordIndex != null && _editingRecordIndex >= 0 && _editingRecordIndex < _records.Count)
        {
            _records[_editingRecordIndex.Value] = record;
        }
        else
        {
            _records.Add(record);
        }

        // SaveUsageRecordsAsync catches its own failures, so the dialog still closes and the
        // in-memory list keeps the change even if persisting failed.
        await SaveUsageRecordsAsync();
        CloseRecordDialog();
    }

    #endregion




    #region 删除记录

    private async Task DeleteRecordAsync(int index)
    {
        if (IsReadOnly || index < 0 || index >= _records.Count) return;

        // Removed in memory before persisting; if the save then fails, the record stays gone from
        // the list on screen.
        _records.RemoveAt(index);
        await SaveUsageRecordsAsync();
    }

    #endregion

    #region 数据保存

    /// <summary>
    /// 保存使用记录
    /// </summary>
    private async Task SaveUsageRecordsAsync()
    {
        // Returns after logging; in-memory changes stay unsaved.
        if (PatientEventId == null || _config == null)
        {
            _logger.LogWarning("无法保存耗材记录：PatientEventId 或 Config 为空");
            return;
        }

        try
        {
            // Records without any non-blank value are dropped, and SortOrder is the position after
            // filtering. For example, [valid, empty, valid] are saved with sort orders 0 and 1.
            var recordsToSave = _records
                .Where(r => r.SelectedValues.Any(v => !string.IsNullOrWhiteSpace(v.Value)))
                .Select((r, index) => new ConsumableUsageDto
                {
                    Id = r.Id,
                    ConsumableConfigId = r.ConsumableConfigId,
                    SelectedValues = new(r.SelectedValues),
                    SortOrder = index
                })
                .ToList();

            // The complete filtered list is sent for this event and question.
            await _consumableDataService.SaveUsageAsync(
                PatientEventId.Value, Question.id, recordsToSave);

            // Runs only after SaveUsageAsync returned without throwing.
            FormSetService?.NotifyQuestionValueChanged();
            _logger.LogInformation("耗材记录已保存 - QuestionId: {QuestionId}, 记录数: {Count}",
                Question.id, recordsToSave.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "保存耗材记录失败");
            inj_snackbar.Add("保存耗材记录失败，请重试", Severity.Error);
        }
    }

    #endregion

    #region 辅助方法

    /// <summary>
    /// 预加载记录的属性选项
    /// </summary>
    private async Task PreloadOptionsForRecordAsync(ConsumableRecordModel record)
    {
        if (_config == null) return;

        // Walks the attributes in order, carrying the Id of the option chosen at the last select
        // level as the parent.
        Guid? parentId = null;
        for (int i = 0; i < _config.AttributeCodes.Count; i++)
        {
            if (GetAttributeInputType(i) != "选择")
            {
                // A non-select attribute breaks the chain, so the next select level loads with a
                // null parent.
                parentId = null;
                continue;
            }

            var attrCode = _config.AttributeCodes[i];
            // Loaded before checking for a value, so the list the user picks from next is always
            // cached.
            var options = await GetOrLoadOptionsAsync(_config.Id, attrCode, parentId);

            var selectedValue = record.SelectedValues.GetValueOrDefault(attrCode);
            // Deeper levels cannot be keyed without this value. For example, with select codes [A,
            // B, C] where only A = "x" is set: A loads with a null parent, x's Id becomes the
            // parent for B, B is blank, so C is not loaded.
            if (string.IsNullOrWhiteSpace(selectedValue))
                break;

            var selectedOption = options.FirstOrDefault(o => o.Value == selectedValue);
            // A stored value that is not among the options, such as a stale one, also ends the
            // walk.
            if (selectedOption == null)
                break;

            parentId = selectedOption.Id;
        }
    }

    /// <summary>
    /// 获取或加载属性选项值
    /// </summary>
    private async Task<List<PropertyOptionDto>> GetOrLoadOptionsAsync(
        Guid configId, string attrCode, Guid? parentId)
    {
        var cacheKey = GetCacheKey(configId, attrCode, parentId);

        // A hit skips the service call; entries stay for the component's lifetime and nothing here
        // removes them.
        if (_optionsCache.TryGetValue(cacheKey, out var cached))
            return cached;

        // 加载选项：attrCode 是属性编码，parentId 是前一个选择属性的 Id
        var options = await _consumableDataService.GetPropertyOptionsAsync(
            configId, attrCode, parentId);

        _optionsCache[cacheKey] = options;
        return options;
    }

    /// <summary>
    /// 获取指定属性的父ID（上一个选择属性的 Id）
    /// </summary>
    private Guid? GetParentIdForAttribute(ConsumableRecordModel record, int attrIndex)
    {
        if (_config == null || attrIndex <= 0)
            return null;

        if (GetAttributeInputType(attrIndex - 1) != "选择")
            return null;

        var prevAttrCode = _config.AttributeCodes[attrIndex - 1];
        var prevValue = record.SelectedValues.GetValueOrDefault(prevAttrCode);

        if (string.IsNullOrWhiteSpace(prevValue))
            return null;

        // 从缓存中查找前一个属性的选项以获取其 Id
        var prevCacheKey = GetCacheKey(
            _config.Id, prevAttrCode, attrIndex > 1 ? GetParentIdForAttribute(record, attrIndex - 1) : null);

        if (_optionsCache.TryGetValue(prevCacheKey, out var options))
        {
            // Null when the chosen value is not among the cached options.
            return options.FirstOrDefault(o => o.Value == prevValue)?.Id;
        }

        return null;
    }

    /// <summary>
    /// 获取记录的显示值
    /// </summary>
    private static string GetDisplayValue(ConsumableRecordModel record, string attrCode)
    {
        var value = record.SelectedValues.GetValueOrDefault(attrCode);
        // A dash is shown for unset or blank values.
        return string.IsNullOrWhiteSpace(value) ? "-" : value;
    }

    /// <summary>
    /// 获取缓存键
    /// </summary>
    private string GetCacheKey(Guid configId, string attrCode, Guid? parentId)
    {
        // A null parent is written as the text "null", so top-level keys stay distinct from keys
        // with a parent, as in "{configId}_SPEC_null".
        return $"{configId}_{attrCode}_{parentId?.ToString() ?? "null"}";
    }

    #endregion

    #region 启动 / 销毁

    protected override async Task OnPageDisposedAsync()
    {
        await base.OnPageDisposedAsync();
        _logger.LogInformation("DorrinorFormQuestionConsumable - {QuestionName} - 销毁", Question.display_name);
    }

    #endregion

    #region 消费记录编辑模型

    private class ConsumableRecordModel
    {
        /// <summary>
        /// Null for records added in the dialog and not yet loaded from saved usages.
        /// </summary>
        public Guid? Id { get; set; }
        public Guid ConsumableConfigId { get; set; }
        public Dictionary<string, string> SelectedValues { get; set; } = new();
    }

    #endregion
}
