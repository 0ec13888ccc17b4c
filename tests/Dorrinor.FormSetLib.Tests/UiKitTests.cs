/*
 * Renders the UI kit components in bUnit and checks what users see and what the callbacks receive:
 * the slot wrappers, empty state, navigation menu, page header, search panel, data list, timeline,
 * chart and edit dialog. The constructor registers the slot registry and a popover provider that
 * the MudBlazor controls use. Components that talk to JavaScript are checked through the recorded
 * JS interop calls, and their JS callbacks are invoked directly on the instance.
 */
using System.Text.Json;
using Dorrinor.FormSetLib.Extensions;
using Dorrinor.FormSetLib.Slot.Chart;
using Dorrinor.FormSetLib.Slot.CommonUI;
using Dorrinor.FormSetLib.Slot.Dialog;
using Dorrinor.FormSetLib.Slot.Wrappers;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;

namespace Dorrinor.FormSetLib.Tests;

public class UiKitTests : LibraryTestContext
{
    /// <summary>
    /// Item types for the data list and timeline tests, keyed by Id.
    /// </summary>
    public record Row(int Id, string Name);
    public record Visit(int Id, DateTime Date);

    public UiKitTests()
    {
        Services.AddDorrinorSlots();
        Render<MudPopoverProvider>();
    }

    [Fact]
    public void Wrappers_render_their_components_through_the_registry()
    {
        var empty = Render<EmptySlot>(p => p.Add(s => s.Text, "无记录"));
        var nav = Render<NavMenuSlot>(p => p.Add(s => s.MenuItems, [new NavMenuItem { Text = "首页", Href = "/" }]));

        // Each wrapper slot resolves through the registry to its Zenberio component, found inside
        // the rendered slot.
        Assert.Equal("无记录", empty.FindComponent<ZenberioEmpty>().Find(".dorrinor-empty-text").TextContent);
        Assert.Equal("首页", nav.FindComponent<ZenberioNavMenu>().Find("a.mud-nav-link").TextContent.Trim());
        // 状态徽章:每种颜色一个类
        foreach (var color in Enum.GetValues<ZenberioStatusColor>())
        {
            // For each enum value the class is the base class, a modifier from the lower-cased
            // value name, then the extra class.
            var badge = Render<StatusBadgeSlot>(p => p.Add(s => s.Text, "状态").Add(s => s.Color, color).Add(s => s.Class, "extra"));
            Assert.Equal($"zenberio-status-badge zenberio-status-badge--{color.ToString().ToLowerInvariant()} extra",
                badge.FindComponent<ZenberioStatusBadge>().Find("span").ClassName);
        }
    }

    [Fact]
    public void Empty_shows_its_text_with_an_icon_or_an_image()
    {
        // Without a Text parameter the empty state shows "暂无数据".
        Assert.Equal("暂无数据", Render<ZenberioEmpty>().Find(".dorrinor-empty-text").TextContent);
        var image = Render<ZenberioEmpty>(p => p.Add(e => e.Image, "/empty.png").Add(e => e.Width, 80));
        // Width 80 becomes the inline style "width: 80px;" on the image.
        Assert.Equal(("/empty.png", "width: 80px;"), (image.Find("img").GetAttribute("src"), image.Find("img").GetAttribute("style")));
    }

    [Fact]
    public async Task Nav_menu_renders_groups_badges_children_and_click_items()
    {
        var clicked = false;
        var cut = Render<ZenberioNavMenu>(p => p.Add(m => m.MenuItems,
        [
            new() { Text = "首页", Href = "/", Group = "主页面", BadgeContent = 3 },
            new() { Text = "检索", Href = "/search", Group = "主页面" },
            new() { Text = "报表", Group = "工具", Children = [new() { Text = "日报", Href = "/daily" }] },
            new() { Text = "退出", OnClick = () => { clicked = true; return Task.CompletedTask; } },
        ]));

        // Groups follow the first-seen order of Group values, and an item with Children becomes a
        // nested group named after itself.
        Assert.Equal(["主页面", "工具", "报表"], cut.FindComponents<MudNavGroup>().Select(g => g.Instance.Title));
        // Only items with an Href render links, in menu order with children included; the badge
        // content 3 comes from the first item.
        Assert.Equal(["/", "/search", "/daily"], cut.FindAll("a.mud-nav-link").Select(a => a.GetAttribute("href")));
        Assert.Equal(3, cut.FindComponent<MudBadge>().Instance.Content);
        // Clicking the item that has only OnClick runs that callback.
        await cut.FindAll(".mud-nav-link").Single(l => l.TextContent.Contains("退出")).ClickAsync(new());
        Assert.True(clicked);
    }

    [Fact]
    public void Page_header_renders_title_subtitle_actions_extra_and_divider()
    {
        var cut = Render<ZenberioPageHeader>(p => p.Add(h => h.Title, "患者列表").Add(h => h.Subtitle, "共 3 人")
            .Add(h => h.Actions, "<button id=\"add\">新增</button>").Add(h => h.Extra, "<span id=\"extra\">筛选</span>").Add(h => h.ShowDivider, true));

        Assert.Equal("患者列表", cut.Find(".zenberio-page-header__title").TextContent);
        Assert.Equal("共 3 人", cut.Find(".zenberio-page-header__subtitle").TextContent);
        Assert.NotNull(cut.Find(".zenberio-page-header__actions #add"));
        Assert.NotNull(cut.Find(".zenberio-page-header__extra #extra"));
        Assert.True(cut.HasComponent<MudDivider>());
    }

    [Fact]
    public async Task Search_panel_hands_its_values_and_reset_clears_them()
    {
        Dictionary<string, object>? searched = null;
        var resets = 0;
        var cut = Render<ZenberioSearchPanel>(p => p.Add(s => s.Fields,
        [
            new() { Field = "name", Type = SearchFieldType.Text, Placeholder = "姓名" },
            new() { Field = "age", Type = SearchFieldType.Number },
            new() { Field = "gender", Type = SearchFieldType.Select, Options = [new("女", "女")] },
            new() { Field = "dept", Type = SearchFieldType.Select, MultiSelect = true, Options = [new("心内科", "心内科")] },
            new() { Field = "admission", Type = SearchFieldType.Date },
            new() { Field = "followup", Type = SearchFieldType.DateRange },
        ]).Add(s => s.OnSearch, v => searched = v).Add(s => s.OnReset, () => resets++));
        await Button(cut, "检索").ClickAsync(new());
        // With nothing filled in, OnSearch gets an empty dictionary rather than null: fields
        // without a value are left out.
        Assert.Empty(searched!);

        await cut.Find("input[placeholder=姓名]").ChangeAsync(new() { Value = "张三" });
        await cut.FindComponent<MudNumericField<double?>>().Find("input").ChangeAsync(new() { Value = "42" });
        await Button(cut, "检索").ClickAsync(new());
        // The number field is a MudNumericField<double?>, so "42" arrives as the double 42d.
        Assert.Equal(new Dictionary<string, object> { ["name"] = "张三", ["age"] = 42d }, searched);

        await Button(cut, "重置").ClickAsync(new());
        Assert.Equal(1, resets);
        // Reset calls OnReset once, clears the current values and empties the name input.
        Assert.Empty(cut.Instance.GetCurrentValues());
        Assert.Equal("", cut.Find("input[placeholder=姓名]").GetAttribute("value"));
        // 每种字段都渲染(日期区间占两项)
        Assert.Equal(7, cut.FindComponents<MudItem>().Count);
    }

    [Fact]
    public async Task Data_list_sorts_selects_and_loads_more()
    {
        (string, string)? sort = null;
        Row? selected = null;
        HashSet<object>? keys = null;
        var loads = 0;
        var rows = new List<Row> { new(1, "乙"), new(2, "甲"), new(3, "丙") };
        var cut = Render<ZenberioDataList<Row>>(p => p.Add(l => l.Items, rows).Add(l => l.ItemKey, r => r.Id).Add(l => l.ShowCheckboxes, true)
            .Add(l => l.Columns, [new() { Field = "Name", Title = "姓名", ValueGetter = r => r.Name }])
            .Add(l => l.OnSortChanged, s => sort = s).Add(l => l.OnItemSelected, r => selected = r).Add(l => l.OnSelectionChanged, k => keys = k)
            .Add(l => l.OnLoadMore, () => { loads++; return Task.CompletedTask; }));
        // The sortable header cell, skipping the select-all checkbox cell.
        var header = cut.Find(".dorrinor-list-header .dorrinor-list-cell:not(.dorrinor-list-checkbox)");

        // The first click sorts ascending and the second descending; the header then shows a down
        // arrow.
        await header.ClickAsync(new());
        Assert.Equal(("Name", "asc"), sort);
        await header.ClickAsync(new());
        Assert.Equal(("Name", "desc"), sort);
        Assert.Equal("↓", cut.Find(".dorrinor-sort-desc").TextContent);

        // The rows keep their given order after a sort, so row 1 is still rows[1].
        await cut.FindAll(".dorrinor-list-row")[1].ClickAsync(new());
        Assert.Equal(rows[1], selected);
        // The checkbox of row 2 selects key 3; the header checkbox then selects every key, sorted
        // here because a HashSet's order is not fixed.
        await cut.FindAll(".dorrinor-list-row .dorrinor-list-checkbox")[2].ClickAsync(new());
        Assert.Equal([3], keys!);
        await cut.Find(".dorrinor-list-header .dorrinor-list-checkbox").ClickAsync(new());
        Assert.Equal([1, 2, 3], keys!.Order());

        // 哨兵可见时加载更多,加载前停止观察
        Assert.True(SpinWait.SpinUntil(() => JSInterop.Invocations["DorrinorUI.observeLoadMore"].Count > 0, 2000));
        // Simulates the JS callback for a visible sentinel; it loads once and stops observing
        // first.
        await cut.InvokeAsync(cut.Instance.OnSentinelVisible);
        Assert.Equal(1, loads);
        JSInterop.VerifyInvoke("DorrinorUI.unobserve");
    }

    [Fact]
    public async Task Timeline_orders_by_date_loads_visible_details_and_selects()
    {
        Visit? selected = null;
        var cut = Render<ZenberioTimeline<Visit>>(p => p
            .Add(t => t.Items, [new(1, new(2025, 3, 1)), new(2, new(2025, 1, 1)), new(3, new(2025, 2, 1))])
            .Add(t => t.ItemKey, v => v.Id).Add(t => t.DateGetter, v => v.Date).Add(t => t.OnItemSelected, v => selected = v)
            .Add(t => t.DetailTemplate, v => $"<p class=\"detail\">{v.Id}</p>"));

        // Items are ordered by date ascending whatever their input order, shown as yyyy/MM/dd.
        Assert.Equal(["2025/01/01", "2025/02/01", "2025/03/01"], cut.FindAll(".dorrinor-timeline-date").Select(d => d.TextContent));
        // No details render until an item becomes visible, and each of the three items is
        // registered once with observeElement.
        Assert.Empty(cut.FindAll(".detail"));
        JSInterop.VerifyInvoke("DorrinorUI.observeElement", 3);

        // The placeholder id carries the item key, so "dorrinor-tl-ph-3" loads the detail of item
        // 3.
        await cut.InvokeAsync(() => cut.Instance.OnItemVisible("dorrinor-tl-ph-3"));
        cut.WaitForAssertion(() => Assert.Equal(["3"], cut.FindAll(".detail").Select(d => d.TextContent)));

        // After sorting, index 2 is item 1 (2025-03-01); selecting it marks it active, scrolls to
        // "dorrinor-tl-1" and loads its detail, so details 1 and 3 are shown.
        await cut.FindAll(".dorrinor-timeline-item")[2].ClickAsync(new());
        Assert.Equal(1, selected!.Id);
        Assert.Contains("2025/03/01", cut.Find(".dorrinor-timeline-item.active").TextContent);
        Assert.Equal("dorrinor-tl-1", JSInterop.VerifyInvoke("DorrinorUI.scrollToElement").Arguments[0]);
        Assert.Equal(["1", "3"], cut.FindAll(".detail").Select(d => d.TextContent).Order());
    }

    [Theory]
    [InlineData(DorrinorChartType.Bar, "bar", false)]
    [InlineData(DorrinorChartType.StackedBar, "bar", true)]
    [InlineData(DorrinorChartType.Pie, "pie", false)]
    public void Chart_hands_a_config_of_the_chosen_type_to_its_module(DorrinorChartType type, string chartJsType, bool stacked)
    {
        // Plans the chart module import; its "create" call is inspected below.
        var module = JSInterop.SetupModule("./_content/Dorrinor.FormSetLib/js/dorrinor-chart.js");
        var cut = Render<ZenberioChart>(p => p.Add(c => c.ChartType, type).Add(c => c.Labels, ["1月", "2月"])
            .Add(c => c.Datasets, [new() { Label = "例数", Data = [3, 5] }]));

        cut.WaitForAssertion(() => Assert.Single(module.Invocations["create"]));
        // The second argument of "create" is the chart config serialized as JSON.
        var config = JsonDocument.Parse((string)module.Invocations["create"][0].Arguments[1]!).RootElement;
        Assert.Equal(chartJsType, config.GetProperty("type").GetString());
        Assert.Equal("[3,5]", config.GetProperty("data").GetProperty("datasets")[0].GetProperty("data").GetRawText());
        // Only the stacked bar has scales.y.stacked; the pie case has no scales at all.
        Assert.Equal(stacked, config.GetProperty("options").TryGetProperty("scales", out var scales) && scales.GetProperty("y").TryGetProperty("stacked", out _));
        Assert.Equal(type is DorrinorChartType.Pie or DorrinorChartType.Doughnut, !config.GetProperty("options").TryGetProperty("scales", out _));
    }

    [Fact]
    public async Task Edit_dialog_shows_the_saving_state_saves_through_its_callback_and_cancels()
    {
        var provider = Render<MudDialogProvider>();
        var dialogs = Services.GetRequiredService<IDialogService>();
        IDialogReference dialog = null!;
        // Opens the dialog with the given saving state; OnSave closes it with "已保存" through the
        // dialog variable, which is assigned once ShowAsync returns.
        Task<IDialogReference> Open(bool saving) => provider.InvokeAsync(() => dialogs.ShowAsync<ZenberioEditDialog>("编辑", new DialogParameters<ZenberioEditDialog>
        {
            { x => x.Title, "编辑患者" }, { x => x.IsSaving, saving }, { x => x.ChildContent, b => b.AddContent(0, "正文") },
            { x => x.OnSave, EventCallback.Factory.Create(this, () => ((ZenberioEditDialog)dialog.Dialog!).Close("已保存")) },
        }));

        dialog = await Open(saving: true);
        // While saving, both buttons are disabled and a progress spinner is shown; that dialog is
        // closed before the next one opens.
        Assert.Equal(2, provider.FindAll(".zenberio-edit-dialog button[disabled]").Count);
        Assert.True(provider.HasComponent<MudProgressCircular>());
        await provider.InvokeAsync(() => dialog.Close());

        dialog = await Open(saving: false);
        Assert.Contains("编辑患者", provider.Find(".zenberio-edit-dialog").TextContent);
        await Button(provider, "保存").ClickAsync(new());
        // Clicking "保存" runs OnSave, so the dialog result carries the data it closed with.
        Assert.Equal("已保存", (await dialog.Result)!.Data);

        dialog = await Open(saving: false);
        await Button(provider, "取消").ClickAsync(new());
        // "取消" ends the dialog with a canceled result.
        Assert.True((await dialog.Result)!.Canceled);
    }

    /// <summary>
    /// Single throws when no button or more than one button has this exact text.
    /// </summary>
    private static AngleSharp.Dom.IElement Button(IRenderedComponent<IComponent> cut, string text) =>
        cut.FindAll("button").Single(b => b.TextContent.Trim() == text);
}
