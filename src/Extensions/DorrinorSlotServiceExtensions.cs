/*
 * Registers the slot registry as a singleton built on first resolution. It is constructed from the
 * app's IConfiguration and the extra assemblies passed in, and each tag-to-type pair collected by
 * the optional configure callback is then added through Register.
 */
using Dorrinor.FormSetLib.Slot;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Reflection;

namespace Dorrinor.FormSetLib.Extensions;

public static class DorrinorSlotServiceExtensions
{
    public static IServiceCollection AddDorrinorSlots(
        this IServiceCollection services,
        Action<DorrinorSlotOptions>? configure = null,
        params Assembly[] additionalAssemblies)
    {
        services.AddSingleton<IDorrinorSlotRegistry>(sp =>
        {
            IConfiguration configuration = sp.GetRequiredService<IConfiguration>();
            DorrinorSlotRegistry registry = new DorrinorSlotRegistry(configuration, additionalAssemblies);

            if (configure != null)
            {
                var options = new DorrinorSlotOptions();
                // The callback runs inside the factory, so it executes when the registry is first
                // resolved, not when AddDorrinorSlots is called.
                configure(options);
                foreach (var (tag, type) in options.Mappings)
                {
                    registry.Register(tag, type);
                }
            }

            return registry;
        });

        return services;
    }
}
