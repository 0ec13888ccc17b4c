/*
 * Tests an advanced-search UI under bUnit and MudBlazor. The UI covers a query builder that
 * assembles a tree of conditions and groups, JSON export and re-import of that tree, a condition
 * editor whose operators and value input depend on the field's data type, a searchable
 * field-picking dialog, and a level-by-level cascader. Every test works against one four-level
 * tree (form set, form, card, questions) and a question dictionary keyed by the same ids. JS
 * interop calls are stubbed or recorded by the test context, then inspected to check downloads,
 * scrolling and click-outside registration.
 */
using System.Text;
using Dorrinor.FormSetLib.Models;
using Dorrinor.FormSetLib.Slot.AdvancedSearch;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using MudBlazor;

namespace Dorrinor.FormSetLib.Tests;

public class AdvancedSearchTests : LibraryTestContext
{
    // 表单集 > 表单 > 卡片 > 题目(每种数据类型)
    private static readonly (string Id, string Name, string Type)[] Questions =
        [("q1", "姓名", "文本"), ("q2", "年龄", "数值"), ("q3", "性别", "选择"), ("q4", "入院日期", "日期"), ("q5", "随访日期", "日期")];

    /// <summary>
    /// Built in the constructor. xUnit creates a new instance per test, so each test gets a fresh
    /// tree.
    /// </summary>
    private readonly List<TreeSelectItem> _items;
    /// <summary>
    /// Only the choice-type question gets the option subset of the two sexes; every other question
    /// leaves it null. The import test relies on those two options coming back as the
    /// multi-select's values.
    /// </summary>
    private readonly Dictionary<string, form_question> _dict = Questions.ToDictionary(q => q.Id,
        q => new form_question { display_name = q.Name, data_type = q.Type, select_sorted_option_subset = q.Type == "选择" ? ["男", "女"] : null });

    public AdvancedSearchTests()
    {
        // MudBlazor selects and date pickers open through popovers, so a provider is rendered
        // before any component that uses them.
        Render<MudPopoverProvider>();
        // Ids c1, f1 and fs are the values the cascader tests click through, as level-prefixed
        // element ids such as 0-fs.
        var card = new TreeSelectItem("c1", "一般情况");
        foreach (var q in Questions) card.AddItem(new TreeSelectItem(q.Id, q.Name));
        var form = new TreeSelectItem("f1", "基线资料");
        form.AddItem(card);
        var formSet = new TreeSelectItem("fs", "随访");
        formSet.AddItem(form);
        _items = [formSet];
    }

    /// <summary>
    /// Supplies the tree and dictionary to every search component; the caller chains any further
    /// parameters onto the same builder.
    /// </summary>
    private IRenderedComponent<AdvancedSearch> RenderSearch(Action<ComponentParameterCollectionBuilder<AdvancedSearch>> parameters) =>
        Render<AdvancedSearch>(p => parameters(p.Add(s => s.TreeSelectItems, _items).Add(s => s.TreeSelectItemDict, _dict)));

    [Fact]
    public async Task Search_hands_the_tree_of_added_condition_and_group_with_the_toggled_operator()
    {
        QueryStructureRoot? searched = null;
        var cut = RenderSearch(p => p.Add(s => s.OnSearch, root => searched = (QueryStructureRoot)root));

        // Root gets a condition, then a group; one more condition is added inside the group. The
        // toggle then flips the root connector between the first two items before searching.
        await cut.Find(".conditions-container > .list-end-buttons .add-condition-btn").ClickAsync(new());
        await cut.Find(".conditions-container > .list-end-buttons .add-group-btn").ClickAsync(new());
        await cut.Find(".group-container .add-condition-btn").ClickAsync(new());
        await cut.Find(".conditions-container > .logical-connector-row .logical-connector").ClickAsync(new());
        await cut.Find(".search-btn").ClickAsync(new());

        Assert.Equal("or", cut.Find(".conditions-container > .logical-connector-row").TextContent.Trim());
        // Order in Filters follows the order items were added at that level.
        var condition = Assert.IsType<Condition>(searched!.Filters[0]);
        var group = Assert.IsType<FilterGroup>(searched.Filters[1]);
        // A new condition starts with the "=" operator. The toggled connector belongs to the item
        // before it, and the last item at a level keeps a null connector.
        Assert.Equal(("=", LogicalOperator.OR), (condition.Operator, condition.NextLogicalOperator));
        Assert.Null(group.NextLogicalOperator);
        // 组内的连接符不受根层切换影响
        Assert.Equal([LogicalOperator.AND, null], group.Filters.Select(f => f.NextLogicalOperator));
        Assert.All(group.Filters, f => Assert.IsType<Condition>(f));

        // 删除一项后,同级其余的连接符仍为 or
        await cut.Find(".conditions-container > .list-end-buttons .add-condition-btn").ClickAsync(new());
        await cut.Find(".conditions-container > .condition-row .remove-btn").ClickAsync(new());
        await cut.Find(".search-btn").ClickAsync(new());
        Assert.Equal(LogicalOperator.OR, Assert.IsType<FilterGroup>(searched.Filters[0]).NextLogicalOperator);
    }

    [Fact]
    public async Task Export_then_import_gives_the_same_tree()
    {
        // Any JS confirm prompt in the import flow is answered true so the upload is not
        // cancelled.
        JSInterop.Setup<bool>("confirm", _ => true).SetResult(true);
        var root = new QueryStructureRoot
        {
            Filters =
            {
                new Condition { FieldId = "q2", FieldName = "年龄", FieldType = "数值", Operator = ">", Value = 50m, NextLogicalOperator = LogicalOperator.OR },
                new FilterGroup
                {
                    Filters =
                    {
                        new Condition { FieldId = "q4", FieldName = "入院日期", FieldType = "日期", Operator = "<", Value = new DateTime(2025, 1, 1), NextLogicalOperator = LogicalOperator.AND },
                        new Condition { FieldId = "q3", FieldName = "性别", FieldType = "选择", Operator = "包含", Value = new List<string> { "男", "女" }, Options = ["男", "女"] }
                    }
                }
            }
        };
        // Takes the second argument of the most recent download call, decodes it from base64 and
        // reads it as UTF-8 JSON text.
        string LastExport() => Encoding.UTF8.GetString(Convert.FromBase64String((string)JSInterop.Invocations["downloadFileFromBase64"].Last().Arguments[1]!));

        // Exports the hand-built tree and uploads that JSON into a fresh component. The root
        // condition plus the group's two conditions give three condition displays once the upload
        // has been applied.
        await RenderSearch(p => p.Add(s => s.QueryRoot, root)).Find(".export-btn").ClickAsync(new());
        var exported = LastExport();
        var imported = RenderSearch(p => p.Add(s => s.OnSearch, _ => { }));
        imported.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText(exported, "query.json"));
        imported.WaitForAssertion(() => Assert.Equal(3, imported.FindComponents<ConditionDisplay>().Count));
        await imported.Find(".export-btn").ClickAsync(new());

        // A byte-for-byte match between the two exports shows import rebuilds operators, values,
        // connectors and nesting without loss.
        Assert.Equal(exported, LastExport());
        // Groups are written with a "$type" discriminator; the exact spacing shows the JSON is
        // indented.
        Assert.Contains("\"$type\": \"group\"", exported);
        // 导入的多选值回到多选下拉中
        Assert.Equal(["男", "女"], imported.FindComponents<MudSelect<string>>().Single().Instance.SelectedValues);
    }

    [Fact]
    public void Operators_and_value_editor_follow_the_data_type()
    {
        // Each case pairs a field id with its expected operators, in display order, and a check
        // for the value editor. The null case stands for no field chosen: only equality and
        // emptiness operators, and no text box.
        var cases = new (string? FieldId, string Operators, Func<IRenderedComponent<ConditionDisplay>, bool> HasEditor)[]
        {
            ("q1", "= != > >= < <= 包含 不包含 开头是 开头不是 结尾是 结尾不是 为空 不为空", c => c.HasComponent<MudTextField<string>>()),
            ("q2", "= != < <= > >= 为空 不为空", c => c.HasComponent<MudNumericField<decimal?>>()),
            ("q3", "= != 包含 不包含 为空 不为空", c => c.HasComponent<MudSelect<string>>()),
            ("q4", "= != < <= > >= 为空 不为空", c => c.HasComponent<MudDatePicker>()),
            (null, "= != 为空 不为空", c => !c.HasComponent<MudTextField<string>>()),
        };
        foreach (var (fieldId, operators, hasEditor) in cases)
        {
            // FieldType is copied from the question dictionary, as the component would receive it
            // from a chosen field.
            var condition = new Condition { FieldId = fieldId, FieldType = fieldId == null ? null : _dict[fieldId].data_type, Operator = "=" };
            var cut = Render<ConditionDisplay>(p => p.Add(c => c.Condition, condition)
                .AddCascadingValue("TreeSelectItems", _items).AddCascadingValue("TreeSelectItemDict", _dict));

            // Joining the option texts with spaces compares both the set of operators and their
            // order.
            Assert.Equal(operators, string.Join(" ", cut.FindAll("select.operatorSelect option").Select(o => o.TextContent)));
            // The field id is the failure message, so a failing case names itself.
            Assert.True(hasEditor(cut), fieldId);
        }
    }

    [Fact]
    public async Task Field_selector_dialog_locates_searches_and_returns_the_chosen_field()
    {
        // Registers the dialog's JS module so its calls, such as scrolling, are recorded.
        var module = JSInterop.SetupModule("./_content/Dorrinor.FormSetLib/js/field-selector-dialog.js");
        var provider = Render<MudDialogProvider>();
        var parameters = new DialogParameters<FieldSelectorDialog> { { x => x.TreeSelectItems, _items }, { x => x.QuestionDict, _dict }, { x => x.InitialFieldId, "q2" } };
        var dialog = await provider.InvokeAsync(() => Services.GetRequiredService<IDialogService>().ShowAsync<FieldSelectorDialog>("选择检索字段", parameters));
        // Highlighted chips carry ids of the form "field-" plus the question id.
        string Highlighted() => provider.Find(".highlight-chip").Id!;

        // 初始字段高亮并滚动到位
        provider.WaitForAssertion(() => Assert.Equal("q2", module.Invocations["scrollToField"].Single().Arguments[0]));
        Assert.Equal("field-q2", Highlighted());
        // 搜索"日期"定位到第一个匹配,回车到下一个
        await provider.Find(".search-input input").InputAsync(new() { Value = "日期" });
        // "日期" matches q4 and q5. The first match in tree order is highlighted, and Enter advances
        // to the next one.
        provider.WaitForAssertion(() => Assert.Equal("field-q4", Highlighted()));
        await provider.Find(".search-input input").KeyDownAsync(new KeyboardEventArgs { Key = "Enter" });
        Assert.Equal("field-q5", Highlighted());

        // Clicking a field closes the dialog with a FieldSelectionResult carrying its id, name and
        // question.
        await provider.Find("#field-q3").ClickAsync(new());
        var field = Assert.IsType<FieldSelectionResult>((await dialog.Result)!.Data);
        Assert.Equal(("q3", "性别", "选择"), (field.FieldId, field.DisplayName, field.Question!.data_type));
    }

    [Fact]
    public async Task Cascader_selects_a_path_level_by_level_and_a_click_outside_restores_it()
    {
        TreeSelectItem[]? selected = null;
        var restored = false;
        var cut = Render<LazyLoadCascader>(p => p.Add(c => c.Items, _items)
            .Add(c => c.OnSelectedItemChanged, path => selected = path).Add(c => c.OnBlurRestore, () => restored = true));
        // The cascader registers its click-outside listener as soon as it renders.
        JSInterop.VerifyInvoke("registerClickOutside");

        await cut.Find(".form-control").ClickAsync(new());
        // Item ids combine the level index and the item value; each click opens the next level
        // until the leaf q3.
        foreach (var id in new[] { "0-fs", "1-f1", "2-c1", "3-q3" })
            await cut.Find($"#cascader-item-{id}").ClickAsync(new());

        Assert.Equal(["fs", "f1", "c1", "q3"], selected!.Select(i => i.Value));
        Assert.Equal("随访 > 基线资料 > 一般情况 > 性别", cut.Find(".cascader-label").TextContent);
        // Choosing a leaf closes every level dropdown.
        Assert.Empty(cut.FindAll(".cascader-level-dropdown"));

        // 重新打开并改选上层后点击外部:恢复原路径并关闭
        await cut.Find(".form-control").ClickAsync(new());
        // Clicking the top level again starts a new path without finishing it. The click outside
        // then discards that partial path, keeps the previous label and closes.
        await cut.Find("#cascader-item-0-fs").ClickAsync(new());
        await cut.InvokeAsync(cut.Instance.OnClickOutside);
        Assert.True(restored);
        Assert.Empty(cut.FindAll(".cascader-level-dropdown"));
        Assert.Equal("随访 > 基线资料 > 一般情况 > 性别", cut.Find(".cascader-label").TextContent);
    }

    [Fact]
    public async Task Cascader_selects_a_parent_when_allowed_and_drops_its_click_outside_listener_when_removed()
    {
        // Matching on the identifier makes the call return a stub object, so the later dispose
        // call on it is recorded.
        var listener = JSInterop.SetupModule(i => i.Identifier == "registerClickOutside");
        TreeSelectItem[]? selected = null;
        // With parents selectable, clicking a non-leaf item selects the path ending there and
        // closes the dropdowns.
        var cut = Render<LazyLoadCascader>(p => p.Add(c => c.Items, _items).Add(c => c.ParentSelectable, true)
            .Add(c => c.OnSelectedItemChanged, path => selected = path));

        await cut.Find(".form-control").ClickAsync(new());
        await cut.Find("#cascader-item-0-fs").ClickAsync(new());
        Assert.Equal(["fs"], selected!.Select(i => i.Value));
        Assert.Empty(cut.FindAll(".cascader-level-dropdown"));

        // 组件移除后不再响应点击外部
        var dotNetRef = Assert.IsType<DotNetObjectReference<LazyLoadCascader>>(JSInterop.Invocations["registerClickOutside"].Single().Arguments[0]);
        await DisposeComponentsAsync();
        listener.VerifyInvoke("dispose");
        // Disposing the component disposes the JS listener and the .NET reference; reading Value
        // on a disposed reference throws.
        Assert.Throws<ObjectDisposedException>(() => dotNetRef.Value);
    }
}
