/*
 * Base test context that gives each test class instance its own named in-memory SQLite database,
 * registers MudBlazor and the Dorrinor stubs against it, and can seed the sample form set. The
 * _keepAlive connection is opened first and kept until disposal, because a shared-cache memory
 * database exists only while a connection to it is open. Sample builds the fixed ids the seed
 * uses, and CreateDb hands out contexts from the registered factory.
 */
using Dorrinor.Models;
using Dorrinor.Stubs;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor.Services;

// 组件测试依赖渲染与数据库往返的时序,按类串行运行,避免在核数少的机器上互相拖慢
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorrinor.FormSetLib.Tests;

/// <summary>
/// 与示例宿主相同的服务注册(AddMudServices + AddDorrinorStubs),数据库为内存 SQLite。
/// </summary>
public abstract class LibraryTestContext : BunitContext
{
    /// <summary>
    /// Held open for the whole test; closing it would drop the in-memory database.
    /// </summary>
    private readonly SqliteConnection _keepAlive;

    // 机器较慢时渲染与数据库往返需要更长的等待
    static LibraryTestContext() => DefaultWaitTimeout = TimeSpan.FromSeconds(10);

    protected LibraryTestContext(Dictionary<string, string?>? settings = null, bool seedSample = false)
    {
        // The random name keeps the databases of different test instances apart, and Cache=Shared
        // lets other connections on the same string reach this one.
        var connectionString = $"Data Source=test-{Guid.NewGuid():N};Mode=Memory;Cache=Shared";
        _keepAlive = new SqliteConnection(connectionString);
        _keepAlive.Open();

        Configuration = new ConfigurationBuilder().AddInMemoryCollection(settings ?? new()).Build();
        Services.AddSingleton(Configuration);
        Services.AddMudServices();
        Services.AddDorrinorStubs(connectionString);
        // Loose mode returns defaults for JS calls that were not set up instead of failing the
        // render.
        JSInterop.Mode = JSRuntimeMode.Loose;

        // Schema creation and seeding use the kept-open connection directly.
        using var db = new CubeDbContext(new DbContextOptionsBuilder<CubeDbContext>().UseSqlite(_keepAlive).Options);
        db.Database.EnsureCreated();
        if (seedSample)
        {
            SampleDataLoader.LoadAsync(db, Path.Combine(AppContext.BaseDirectory, "sample-formset.json")).GetAwaiter().GetResult();
        }
    }

    /// <summary>示例数据的固定 id(见 sample-formset.json 的 _readme)</summary>
    protected static Guid Sample(char prefix, int number) => Guid.Parse($"{new string(prefix, 8)}-0000-0000-0000-{number:D12}");

    protected CubeDbContext CreateDb() => Services.GetRequiredService<IDbContextFactory<CubeDbContext>>().CreateDbContext();

    protected IConfiguration Configuration { get; }

    // MudBlazor 的服务只实现 IAsyncDisposable,xunit 调用 Dispose 时改走异步释放
    private bool _disposed;

    protected override void Dispose(bool disposing)
    {
        // Guard so disposal runs only once.
        if (_disposed) return;
        _disposed = true;
        if (disposing)
        {
            // The connection is closed only after the services have been disposed.
            DisposeAsync().AsTask().GetAwaiter().GetResult();
            _keepAlive.Dispose();
        }
    }
}
