/*
 * Builds the table from slot name to component type that slots resolve against. The constructor
 * fills it in a fixed order. First, every non-abstract ComponentBase type in this library's
 * assembly goes in under its class name, with any generic arity suffix removed. It is also added
 * under that name minus a "Zenberio" or "Dorrinor" prefix. Entries from the
 * "DorrinorUI:Components" configuration section come next and overwrite those defaults, and
 * Register can replace any entry later.
 */
namespace Dorrinor.FormSetLib.Slot;

using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;

/// <summary>
/// 插槽注册中心实现
/// </summary>
public class DorrinorSlotRegistry : IDorrinorSlotRegistry
{
    private readonly List<Assembly> _assemblies;
    /// <summary>
    /// Case-insensitive keys mean "select" and "Select" resolve to the same entry.
    /// </summary>
    private readonly Dictionary<string, Type> _mappings = new(StringComparer.OrdinalIgnoreCase);

    public DorrinorSlotRegistry(IConfiguration config, IEnumerable<Assembly>? additionalAssemblies = null)
    {
        // 1. 记录你的 Dorrinor 库程序集
        _assemblies = [Assembly.GetExecutingAssembly()];
        if (additionalAssemblies != null)
            _assemblies.AddRange(additionalAssemblies);

        // 2. 自动注册组件内部约定的默认类型
        RegisterDefaults();

        // 3. 读取 appsettings.json 覆盖
        var section = config.GetSection("DorrinorUI:Components");
        if (section.Exists())
        {
            foreach (var child in section.GetChildren())
            {
                // A configured value that names no type in any listed assembly is skipped, which
                // leaves the default mapping for that key in place.
                if (child.Value != null && TryResolveType(child.Value, out var type))
                {
                    _mappings[child.Key] = type;
                }
            }
        }
    }

    public Type? Resolve(string slotName) => _mappings.TryGetValue(slotName, out var type) ? type : null;

    public void Register(string slotName, Type componentType) => _mappings[slotName] = componentType;

    /// <summary>
    /// The returned key collection is a live view of the dictionary, so later Register calls show
    /// up in it.
    /// </summary>
    public IReadOnlyCollection<string> GetRegisteredSlots() => _mappings.Keys;

    private void RegisterDefaults()
    {
        var baseType = typeof(ComponentBase);
        var currentAssembly = Assembly.GetExecutingAssembly();

        // 扫描当前程序集所有继承自 ComponentBase 的非抽象组件
        var types = currentAssembly.GetTypes()
            .Where(t => !t.IsAbstract && baseType.IsAssignableFrom(t));

        foreach (var type in types)
        {
            var componentName = type.Name;
            int backtickIndex = componentName.IndexOf('`');
            // Only a backtick after the first character counts, so "TableBase`1" is registered as
            // "TableBase".
            if (backtickIndex > 0)
            {
                componentName = componentName.Substring(0, backtickIndex);
            }
            
            // 使用组件类名作为默认插槽名（如 DorrinorSelect 可以用 Select 指代，这由注册层定义）
            _mappings.TryAdd(componentName, type);
            
            // 处理带 Zenberio / Dorrinor 前缀的简写
            if (componentName.StartsWith("Zenberio") && componentName.Length > 8)
            {
                // Example: "DorrinorSelect" also registers as "Select". Because TryAdd keeps the
                // first type that claimed a name, later types with the same short or full name are
                // ignored. The Length > 8 check keeps a class named exactly like the prefix from
                // taking an empty key.
                _mappings.TryAdd(componentName.Substring(8), type);
            }
            else if (componentName.StartsWith("Dorrinor") && componentName.Length > 8) 
            {
                _mappings.TryAdd(componentName.Substring(8), type);
            }
        }
    }

    private bool TryResolveType(string typeName, out Type? type)
    {
        type = null;

        // Each assembly is tried in two steps: first an exact lookup by namespace-qualified name,
        // then a scan of all types by simple name. The first hit in assembly order is returned.
        foreach (var assembly in _assemblies)
        {
            // 尝试完整匹配
            type = assembly.GetType(typeName);
            // Assembly.GetType returns null for an unknown name instead of throwing, so the scan
            // below is reached.
            if (type != null) return true;

            // 尝试简写匹配（如提供 "Table" 但程序集里是 "TableBase`1"）
            type = assembly.GetTypes()
                .FirstOrDefault(t => t.Name == typeName || t.Name.StartsWith(typeName + "`"));
            // The scan matches the exact simple name or that name followed by an arity suffix.
            // Example: "Table" matches Table or Table`1, but not TableBase`1.
            if (type != null) return true;
        }

        return false;
    }
}
