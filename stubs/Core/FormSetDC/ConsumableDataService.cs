// 替身(stand-in):代替厂商 Dorrinor.Core.FormSetDC 中的耗材数据服务,读写替身自有的耗材表(CubeDbContext)。
// Stand-in for the maker's consumable data service: reads / writes the stand-ins' consumable tables.
using System.Text.Json;
using Dorrinor.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Dorrinor.Core.FormSetDC;

public interface IConsumableDataService
{
    /// <summary>The records of a consumable question (in a sub card when <paramref name="subCardId"/> is set), by SortOrder.</summary>
    Task<List<ConsumableUsageDto>> GetUsageAsync(Guid patientEventId, Guid questionId, Guid? subCardId = null);

    Task<ConsumableConfigDto?> GetConfigAsync(Guid configId);

    /// <summary>Replaces the records of one question with <paramref name="usages"/> (records keep their Id when given).</summary>
    Task SaveUsageAsync(Guid patientEventId, Guid questionId, List<ConsumableUsageDto> usages, Guid? subCardId = null);

    /// <summary>Like <see cref="SaveUsageAsync"/> for several questions (question id → records), in one transaction.</summary>
    Task SaveUsageBatchAsync(Guid patientEventId, Dictionary<Guid, List<ConsumableUsageDto>> usagesByQuestion, Guid? subCardId = null);

    /// <summary>Options of a "选择" attribute; <paramref name="parentId"/> is the selected option of the parent attribute (null for top-level options).</summary>
    Task<List<PropertyOptionDto>> GetPropertyOptionsAsync(Guid configId, string attrCode, Guid? parentId = null);
}

public class ConsumableDataService : IConsumableDataService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IDbContextFactory<CubeDbContext> _contextFactory;
    private readonly ILogger<ConsumableDataService>? _logger;

    public ConsumableDataService(IDbContextFactory<CubeDbContext> contextFactory, ILogger<ConsumableDataService>? logger = null)
    {
        _contextFactory = contextFactory;
        _logger = logger;
    }

    public async Task<List<ConsumableUsageDto>> GetUsageAsync(Guid patientEventId, Guid questionId, Guid? subCardId = null)
    {
        await using var db = await _contextFactory.CreateDbContextAsync();
        var rows = await db.consumable_usage.AsNoTracking()
            .Where(u => u.patient_event_id == patientEventId && u.question_id == questionId && u.sub_card_id == subCardId)
            .ToListAsync();
        return rows.OrderBy(u => u.sort_order).Select(ToDto).ToList();
    }

    public async Task<ConsumableConfigDto?> GetConfigAsync(Guid configId)
    {
        await using var db = await _contextFactory.CreateDbContextAsync();
        var row = await db.consumable_config.AsNoTracking().FirstOrDefaultAsync(c => c.id == configId);
        if (row == null)
            return null;

        var defs = ReadDefs(row);
        return new ConsumableConfigDto
        {
            Id = row.id,
            Name = row.name,
            AttributeDefs = defs,
            AttributeCodes = defs.Select(d => d.Code).ToList(),
            AttributeNames = defs.Select(d => string.IsNullOrWhiteSpace(d.Name) ? d.Code : d.Name).ToList(),
            AttributeInputTypes = defs.Select(d => string.IsNullOrWhiteSpace(d.DataType) ? "选择" : d.DataType).ToList(),
        };
    }

    public Task SaveUsageAsync(Guid patientEventId, Guid questionId, List<ConsumableUsageDto> usages, Guid? subCardId = null) =>
        SaveUsageBatchAsync(patientEventId, new Dictionary<Guid, List<ConsumableUsageDto>> { [questionId] = usages ?? new() }, subCardId);

    public async Task SaveUsageBatchAsync(Guid patientEventId, Dictionary<Guid, List<ConsumableUsageDto>> usagesByQuestion, Guid? subCardId = null)
    {
        if (usagesByQuestion == null || usagesByQuestion.Count == 0)
            return;

        await using var db = await _contextFactory.CreateDbContextAsync();
        await using var transaction = await db.Database.BeginTransactionAsync();

        var usedIds = new HashSet<Guid>();
        foreach (var (questionId, usages) in usagesByQuestion)
        {
            var existing = await db.consumable_usage
                .Where(u => u.patient_event_id == patientEventId && u.question_id == questionId && u.sub_card_id == subCardId)
                .ToListAsync();
            var existingById = existing.ToDictionary(u => u.id);

            foreach (var usage in usages ?? new List<ConsumableUsageDto>())
            {
                consumable_usage row;
                if (usage.Id is { } id && existingById.TryGetValue(id, out var found) && !usedIds.Contains(id))
                {
                    row = found;
                }
                else
                {
                    // A record restored after deletion keeps its old id when that id is free.
                    var newId = usage.Id is { } wanted && wanted != Guid.Empty && !usedIds.Contains(wanted)
                                && !await db.consumable_usage.AnyAsync(u => u.id == wanted)
                        ? wanted
                        : Guid.NewGuid();
                    row = new consumable_usage
                    {
                        id = newId,
                        patient_event_id = patientEventId,
                        question_id = questionId,
                        sub_card_id = subCardId,
                    };
                    db.consumable_usage.Add(row);
                }

                usedIds.Add(row.id);
                row.consumable_config_id = usage.ConsumableConfigId;
                row.sort_order = usage.SortOrder;
                row.selected_values_json = JsonSerializer.Serialize(
                    usage.SelectedValues ?? new Dictionary<string, string>(), JsonOptions);
                usage.Id = row.id; // new records learn their id
            }

            db.consumable_usage.RemoveRange(existing.Where(u => !usedIds.Contains(u.id)));
        }

        await db.SaveChangesAsync();
        await transaction.CommitAsync();
        _logger?.LogDebug("耗材记录已保存 (consumables saved): event {PatientEventId}, {Count} question(s)", patientEventId, usagesByQuestion.Count);
    }

    public async Task<List<PropertyOptionDto>> GetPropertyOptionsAsync(Guid configId, string attrCode, Guid? parentId = null)
    {
        await using var db = await _contextFactory.CreateDbContextAsync();
        var rows = await db.consumable_property_option.AsNoTracking()
            .Where(o => o.config_id == configId && o.attr_code == attrCode && o.parent_id == parentId)
            .ToListAsync();
        return rows
            .OrderBy(o => o.sort_order)
            .ThenBy(o => o.value, StringComparer.Ordinal)
            .Select(o => new PropertyOptionDto { Id = o.id, Value = o.value })
            .ToList();
    }

    private static ConsumableUsageDto ToDto(consumable_usage row) => new()
    {
        Id = row.id,
        ConsumableConfigId = row.consumable_config_id,
        SortOrder = row.sort_order,
        CardSubId = row.sub_card_id,
        SelectedValues = ReadValues(row.selected_values_json),
    };

    private static Dictionary<string, string> ReadValues(string? json)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(json))
            return result;
        try
        {
            var values = JsonSerializer.Deserialize<Dictionary<string, string?>>(json, JsonOptions);
            if (values != null)
            {
                foreach (var (key, value) in values)
                    result[key] = value ?? string.Empty;
            }
        }
        catch (JsonException)
        {
        }
        return result;
    }

    private List<ConsumableAttributeDefDto> ReadDefs(consumable_config row)
    {
        if (string.IsNullOrWhiteSpace(row.attribute_defs_json))
            return new List<ConsumableAttributeDefDto>();
        try
        {
            return (JsonSerializer.Deserialize<List<ConsumableAttributeDefDto>>(row.attribute_defs_json, JsonOptions)
                    ?? new List<ConsumableAttributeDefDto>())
                .Where(d => !string.IsNullOrWhiteSpace(d.Code))
                .OrderBy(d => d.SortOrder)
                .ToList();
        }
        catch (JsonException ex)
        {
            _logger?.LogWarning(ex, "耗材配置属性 JSON 无效 (bad attribute_defs_json) for config {ConfigId}", row.id);
            return new List<ConsumableAttributeDefDto>();
        }
    }
}
