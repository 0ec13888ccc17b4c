// 替身(stand-in)的注册入口:把代替厂商库的服务注册到 DI 容器。
// Registers the stand-ins for the maker's services.
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Dorrinor.Stubs;

public static class DorrinorStubsServiceCollectionExtensions
{
    /// <summary>
    /// Registers CubeDbContext (SQLite, <paramref name="connectionString"/>) through a context factory, the static data
    /// service, the consumable data service, the form set service factory and the configured-user AuthenticationStateProvider.
    /// The host creates / seeds the database itself (e.g. <c>db.Database.EnsureCreated()</c>).
    /// </summary>
    public static IServiceCollection AddDorrinorStubs(this IServiceCollection services, string connectionString)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);

        services.AddDbContextFactory<CubeDbContext>(o => o.UseSqlite(connectionString));

        services.AddSingleton<StaticDataService>();
        services.AddSingleton<IStaticDataService>(sp => sp.GetRequiredService<StaticDataService>());

        services.AddScoped<IConsumableDataService, ConsumableDataService>();

        // 表单集服务工厂(每个电路/作用域一个);它的构造函数同时把数据库登记给静态的 FormsetHelper
        services.AddScoped<FormSetServiceFactory>();

        services.AddScoped<ConfiguredUserAuthenticationStateProvider>();
        services.AddScoped<AuthenticationStateProvider>(sp => sp.GetRequiredService<ConfiguredUserAuthenticationStateProvider>());

        return services;
    }
}
