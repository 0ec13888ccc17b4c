/*
 * Sorts the supplied items by date, tracks one selected key and delays each item's detail until
 * its placeholder element becomes visible. After a render with lazy loading on, it registers each
 * unloaded placeholder with a script observer and passes it a reference to this component. The
 * script then calls OnItemVisible, which marks that key as loaded and re-renders. A click selects
 * and loads an item, scrolls to its card and raises OnItemSelected. Disposal removes the script
 * observers, then releases the reference.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Microsoft.Extensions.Logging;
using MudBlazor;
using Dorrinor.Core.Services;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Dorrinor.Models;
using Microsoft.Extensions.Configuration;
using Dorrinor.FormSetLib.Services;
using Dorrinor.FormSetLib.Components.Empty;

namespace Dorrinor.FormSetLib.Components.Timeline;

public partial class ZenberioTimeline<TItem> : ComponentBase, IAsyncDisposable
{
    [Parameter] public List<TItem> Items { get; set; } = new();
    [Parameter] public Func<TItem, object>? ItemKey { get; set; }
    [Parameter] public Func<TItem, DateTime>? DateGetter { get; set; }
    [Parameter] public Func<TItem, string>? LabelGetter { get; set; }
    [Parameter] public Func<TItem, string>? SubLabelGetter { get; set; }
    [Parameter] public object? SelectedKey { get; set; }
    [Parameter] public EventCallback<TItem> OnItemSelected { get; set; }
    [Parameter] public RenderFragment<TItem>? DetailTemplate { get; set; }
    [Parameter] public bool LazyLoadDetails { get; set; } = true;
    [Parameter] public RenderFragment? HeaderContent { get; set; }
    [Parameter] public string TimelineWidth { get; set; } = "180px";
    [Parameter] public string EmptyMessage { get; set; } = "暂无数据";
    [Parameter] public bool ShowLoading { get; set; } = false;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    private ElementReference _detailContainer;
    private List<TItem> _sortedItems = new();
    private HashSet<object> _loadedKeys = new();
    private HashSet<object> _observedKeys = new();
    private DotNetObjectReference<ZenberioTimeline<TItem>>? _dotNetRef;
    private bool _observersInitialized;
    private object? _selectedKey;

    protected override void OnParametersSet()
    {
        // DateGetter and ItemKey are used without null checks, so both must be set whenever Items
        // is non-empty.
        _sortedItems = Items?.OrderBy(DateGetter!).ToList() ?? new List<TItem>();
        // The SelectedKey parameter wins. Otherwise the previous selection is kept if an item
        // still has that key. Otherwise the earliest item is chosen, or null when there are no
        // items.
        _selectedKey = SelectedKey
            ?? (_selectedKey != null && _sortedItems.Any(i => Equals(ItemKey!(i), _selectedKey))
                ? _selectedKey
                : (_sortedItems.Any() ? ItemKey!(_sortedItems.First()) : null));
        // Cleared on every parameter change so the next render registers observers for new items.
        // Keys already observed or loaded are skipped by the checks below.
        _observersInitialized = false;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (LazyLoadDetails && !_observersInitialized && _sortedItems.Any())
        {
            await InitializeObservers();
        }
    }

    private async Task InitializeObservers()
    {
        if (_sortedItems == null || !_sortedItems.Any()) return;

        try
        {
            // Created once and reused, so every observer calls back through the same handle.
            _dotNetRef ??= DotNetObjectReference.Create(this);

            foreach (var item in _sortedItems)
            {
                var key = ItemKey!(item);
                if (!_loadedKeys.Contains(key) && !_observedKeys.Contains(key))
                {
                    // OnItemVisible reverses this id by comparing strings, so keys need distinct
                    // ToString values.
                    var elementId = $"dorrinor-tl-ph-{key}";
                    await JS.InvokeVoidAsync("DorrinorUI.observeElement", _dotNetRef, elementId, nameof(OnItemVisible));
                    _observedKeys.Add(key);
                }
            }

            _observersInitialized = true;
        }
        catch
        {
            // If any interop call fails, every item is marked loaded so all details render without
            // observers.
            foreach (var item in _sortedItems)
            {
                _loadedKeys.Add(ItemKey!(item));
            }
            StateHasChanged();
        }
    }

    [JSInvokable]
    public void OnItemVisible(string elementId)
    {
        // For example, "dorrinor-tl-ph-42" becomes "42", which is then compared with each key's
        // string. An unmatched id loads nothing but still triggers a re-render.
        var idStr = elementId.Replace("dorrinor-tl-ph-", "");
        foreach (var item in _sortedItems)
        {
            if (ItemKey!(item)?.ToString() == idStr)
            {
                _loadedKeys.Add(ItemKey!(item));
                break;
            }
        }
        // This method is invoked from script, so the re-render is dispatched through InvokeAsync.
        _ = InvokeAsync(StateHasChanged);
    }

    private async Task HandleTimelineClick(TItem item)
    {
        var key = ItemKey!(item);
        _selectedKey = key;
        // Marks the item loaded so its detail renders before any observer fires.
        _loadedKeys.Add(key);

        // Scroll to the detail card
        try
        {
            await JS.InvokeVoidAsync("DorrinorUI.scrollToElement", $"dorrinor-tl-{key}", true);
        }
        catch { }

        if (OnItemSelected.HasDelegate)
        {
            await OnItemSelected.InvokeAsync(item);
        }
        StateHasChanged();
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            await JS.InvokeVoidAsync("DorrinorUI.cleanupObservers");
        }
        catch { }
        finally
        {
            // Runs even if the cleanup call throws, so the reference is always released.
            _dotNetRef?.Dispose();
            _dotNetRef = null;
        }
    }
}
