// 替身(stand-in):代替厂商 Dorrinor.Core.Services 中的静态数据服务(表单集结构与联动规则的缓存),只含本库调用的成员。
// Stand-in for the maker's static data service: a cache of the form sets and linker rules, plus a shared key/value bag.
using System.Collections.Concurrent;
using Dorrinor.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Dorrinor.Core.Services;

public interface IStaticDataService
{
    /// <summary>Shared values between components (e.g. "UnfinishedTaskCount", "UnCheckedTaskCount").</summary>
    ConcurrentDictionary<string, object> SharedData { get; }

    void UpdateData(string key, object value);

    /// <summary>All form sets with their forms, cards and questions (navigations filled).</summary>
    IEnumerable<form_form_set> FormSetList { get; }

    /// <summary>True once <see cref="FormSetList"/> and <see cref="LinkerRules"/> are loaded.</summary>
    bool IsPreloaded { get; }

    /// <summary>Linker rules by form set id.</summary>
    Dictionary<Guid, List<form_linker_rule>> LinkerRules { get; }
}

/// <summary>
/// Register it as a singleton. The load starts on first use (so a host can create and seed the database first);
/// <see cref="FormSetList"/> and <see cref="LinkerRules"/> wait for it, <see cref="IsPreloaded"/> does not.
/// </summary>
public class StaticDataService : IStaticDataService
{
    private readonly IDbContextFactory<CubeDbContext> _contextFactory;
    private readonly ILogger<StaticDataService>? _logger;
    private readonly object _gate = new();
    private Task? _loadTask;
    private volatile bool _isPreloaded;
    private IReadOnlyList<form_form_set> _formSets = Array.Empty<form_form_set>();
    private Dictionary<Guid, List<form_linker_rule>> _linkerRules = new();

    public StaticDataService(IDbContextFactory<CubeDbContext> contextFactory, ILogger<StaticDataService>? logger = null)
    {
        _contextFactory = contextFactory;
        _logger = logger;
    }

    public ConcurrentDictionary<string, object> SharedData { get; } = new();

    public void UpdateData(string key, object value) => SharedData[key] = value;

    public IEnumerable<form_form_set> FormSetList
    {
        get
        {
            // The load runs on the thread pool and never throws, so waiting here cannot deadlock.
            EnsureLoadStarted().GetAwaiter().GetResult();
            return _formSets;
        }
    }

    public bool IsPreloaded
    {
        get
        {
            EnsureLoadStarted();
            return _isPreloaded;
        }
    }

    public Dictionary<Guid, List<form_linker_rule>> LinkerRules
    {
        get
        {
            EnsureLoadStarted().GetAwaiter().GetResult();
            return _linkerRules;
        }
    }

    private Task EnsureLoadStarted()
    {
        lock (_gate)
        {
            return _loadTask ??= Task.Run(LoadAsync);
        }
    }

    private async Task LoadAsync()
    {
        try
        {
            await using var db = await _contextFactory.CreateDbContextAsync();
            // Loading all four tables into one tracking context lets EF fill every navigation
            // (set.form_form / form_card / form_question, form.form_card, card.Inverseparent / parent, question.card, …).
            var formSets = await db.form_form_set.ToListAsync();
            await db.form_form.LoadAsync();
            await db.form_card.LoadAsync();
            await db.form_question.LoadAsync();
            var rules = await db.form_linker_rule.AsNoTracking().ToListAsync();

            _formSets = formSets;
            _linkerRules = rules.GroupBy(r => r.form_set_id).ToDictionary(g => g.Key, g => g.ToList());
            _logger?.LogInformation("静态数据已加载 (static data loaded): {FormSets} form set(s), {Rules} linker rule(s)", formSets.Count, rules.Count);
        }
        catch (Exception ex)
        {
            // A missing database / table leaves the lists empty; callers polling IsPreloaded must not hang.
            _logger?.LogError(ex, "静态数据加载失败 (static data could not be loaded)");
        }
        finally
        {
            _isPreloaded = true;
        }
    }
}
