using Dorrinor.FormSetLib.Theme;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Dorrinor.FormSetLib.Extensions;

/// <summary>
/// Dorrinor UI 主题服务注册扩展
/// </summary>
public static class DorrinorThemeServiceExtensions
{
    /// <summary>
    /// 从 appsettings.json 中读取 "DorrinorUI:Theme" 节点,绑定为 <see cref="ZenberioThemeConfig"/> 并注册为 Singleton。
    /// 若节点不存在,则注册默认预设。
    /// </summary>
    public static IServiceCollection AddDorrinorTheme(this IServiceCollection services, IConfiguration configuration)
    {
        var section = configuration.GetSection("DorrinorUI:Theme");
        // If the section exists but binding yields null, the defaults are used instead.
        var preset = section.Exists()
            ? section.Get<ZenberioThemeConfig>() ?? new ZenberioThemeConfig()
            : new ZenberioThemeConfig();

        // The config is bound once, at registration. Later changes to the configuration do not
        // reach this singleton.
        services.AddSingleton(preset);
        return services;
    }

    /// <summary>
    /// 直接用预设实例注册主题配置(若不使用 appsettings.json 配置)
    /// </summary>
    public static IServiceCollection AddDorrinorTheme(this IServiceCollection services, ZenberioThemeConfig preset)
    {
        // If both overloads are called, both are registered. A single resolve returns the last
        // one.
        services.AddSingleton(preset);
        return services;
    }
}
