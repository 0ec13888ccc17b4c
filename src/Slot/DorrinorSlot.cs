/*
 * Renders a component chosen at runtime by slot name. On each parameter set it asks the injected
 * registry for a type. When that type is an open generic and `_ItemType` is passed, it closes the
 * type over that entry. It then trims the passed parameters to the ones the type declares as
 * [Parameter] properties. BuildRenderTree hands the type and trimmed dictionary to
 * DynamicComponent, renders Fallback when no type was resolved, and otherwise renders nothing.
 * Each type's parameter-name set is cached in a static dictionary shared by all instances.
 */
namespace Dorrinor.FormSetLib.Slot;

using System.Reflection;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;

public class DorrinorSlot : ComponentBase
{

    /// <summary>
    /// Maps each resolved component type to its [Parameter] property names, compared ignoring case;
    /// it is static and concurrent because every slot instance fills and reads the same cache.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, HashSet<string>> _parameterNamesCache = new();

    // --- 参数定义 ---
    [Parameter, EditorRequired]
    public string Name { get; set; } = ""; // 插槽名称
    [Parameter]
    public IDictionary<string, object>? Parameters { get; set; } // 透传给子组件的所有参数
    [Parameter] public RenderFragment? Fallback { get; set; } // 未命中插槽时的后备 UI

    // --- 注入 SlotRegistry 实例 ---
    [Inject] private IDorrinorSlotRegistry SlotRegistry { get; set; } = null!;

    [Inject] private Microsoft.Extensions.Logging.ILoggerFactory inj_loggerFactory { get; set; } = null!;
    [Inject] private Microsoft.JSInterop.IJSRuntime inj_jsRuntime { get; set; } = null!;
    [Inject] private MudBlazor.ISnackbar inj_snackbar { get; set; } = null!;
    [Inject] private MudBlazor.IDialogService inj_dialogService { get; set; } = null!;
    [Inject] private Dorrinor.Core.Services.IStaticDataService inj_staticDataService { get; set; } = null!;
    [Inject] private Microsoft.Extensions.Configuration.IConfiguration inj_configuration { get; set; } = null!;
    [Inject] private Microsoft.EntityFrameworkCore.IDbContextFactory<Dorrinor.Models.CubeDbContext> ContextFactory { get; set; } = null!;

    private Type? _componentType;
    private IDictionary<string, object>? _resolvedParameters;

    // --- 动态渲染逻辑 ---
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // _componentType and _resolvedParameters are always assigned together in OnParametersSet,
        // so this branch sees a matching pair; with no type and no Fallback the slot renders
        // nothing.
        if (_componentType != null)
        {
            // 使用 DynamicComponent 渲染动态解析出来的组件类型
            __builder.OpenComponent<DynamicComponent>(0);
            __builder.AddComponentParameter(1, "Type", RuntimeHelpers.TypeCheck<Type>(_componentType));
            __builder.AddComponentParameter(2, "Parameters", RuntimeHelpers.TypeCheck<IDictionary<string, object>>(_resolvedParameters));
            __builder.CloseComponent();
        }
        else if (Fallback != null)
        {
            // 命中 Fallback
            __builder.AddContent(3, Fallback);
        }
    }

    protected override void OnParametersSet()
    {
        // A null result clears both fields, so a slot whose Name stops resolving drops its
        // previous component on the next render.
        var componentType = SlotRegistry.Resolve(Name);

        if (componentType == null)
        {
            _componentType = null;
            _resolvedParameters = null;
            return;
        }

        // Only an open generic definition is closed here, and only when Parameters holds
        // "_ItemType" as a Type; otherwise the type goes on unchanged. Example: `_ItemType` =
        // typeof(Order) turns Table`1 into Table<Order>. The definition must take exactly one type
        // parameter for MakeGenericType to accept it.
        if (componentType.IsGenericTypeDefinition && Parameters?.TryGetValue("_ItemType", out var itemTypeObj) == true && itemTypeObj is Type itemType)
        {
            // 如果是泛型定义并且我们知道具体的类型参数，则构建泛型类型
            _componentType = componentType.MakeGenericType(itemType);
            // 移除标识符避免传给组件
            var newParams = new Dictionary<string, object>(Parameters);
            // The removal happens on the copy, so the caller's Parameters dictionary keeps its
            // "_ItemType" entry.
            newParams.Remove("_ItemType");
            
            // 过滤掉当前泛型类型中不存在的参数
            _resolvedParameters = FilterParameters(_componentType, newParams);
        }
        else
        {
            _componentType = componentType;
            _resolvedParameters = FilterParameters(_componentType, Parameters);
        }
    }

    /// <summary>
    /// Null or empty input is returned as the same instance. Otherwise it builds a new
    /// case-insensitive dictionary with only the keys naming a public instance property marked
    /// [Parameter], inherited attributes included. Example: {"Items": x, "Foo": y} for a type
    /// declaring only Items yields {"Items": x}.
    /// </summary>
    private static IDictionary<string, object>? FilterParameters(Type componentType, IDictionary<string, object>? parameters)
    {
        if (parameters == null || parameters.Count == 0) return parameters;

        // GetOrAdd may run the factory more than once when calls race, but every run computes the
        // same set, so whichever one is stored is equivalent.
        var validProperties = _parameterNamesCache.GetOrAdd(componentType, type =>
            type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(property => property.IsDefined(typeof(ParameterAttribute), inherit: true))
                .Select(property => property.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase));

        var filtered = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in parameters)
        {
            if (validProperties.Contains(key))
            {
                filtered[key] = value;
            }
        }

        return filtered;
    }
}
