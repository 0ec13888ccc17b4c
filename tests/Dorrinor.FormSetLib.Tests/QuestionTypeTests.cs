/*
 * Renders DorrinorFormSetIndex for the sample event as an administrator and exercises the question
 * types through their UI: text, numbers, selects, dates, files, consumables, image and 3D
 * hotspots, option tips and the admin rule panel. RenderIndex clears _service, renders, and waits
 * until OnFormSetServiceChanged hands over the service, which Question and Value then use to read
 * entities and answers. SaveThenReopenAsync stores answers through a separate factory-made service
 * and then renders a fresh index, so the assertions after it show what was persisted. The
 * providers are rendered once in the constructor and kept so that popover lists, snackbar messages
 * and dialog buttons can be searched directly.
 */
using System.Reflection;
using AngleSharp.Dom;
using Dorrinor.Core.FormSetDC;
using Dorrinor.FormSetLib.Components.Question;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.FormSetLib.Slot.FormEngine;
using Dorrinor.FormSetLib.Slot.Visualization;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;

namespace Dorrinor.FormSetLib.Tests;

/// <summary>
/// 题型:文本、数值、选择、日期、文件、耗材及其选择器与对话框、题目上的管理员辅助信息,
/// 都从宿主放置的 DorrinorFormSetIndex 渲染示例事件的题目。
/// </summary>
public class QuestionTypeTests : LibraryTestContext
{
    private static readonly Guid EventId = Sample('7', 1);
    /// <summary>
    /// Reset on each RenderIndex so the wait there sees the new index's service.
    /// </summary>
    private IFormsetService? _service;
    /// <summary>
    /// These three providers are kept as fields because the popover lists, snackbar messages and
    /// dialogs render inside them, not inside the index.
    /// </summary>
    private readonly IRenderedComponent<MudPopoverProvider> _popovers;
    private readonly IRenderedComponent<MudSnackbarProvider> _snackbars;
    private readonly IRenderedComponent<MudDialogProvider> _dialogs;

    public QuestionTypeTests() : base(new() { ["DorrinorStubs:User:Name"] = "admin", ["DorrinorStubs:User:RoleName"] = "系统管理员" }, seedSample: true)
    {
        Services.AddCascadingAuthenticationState();
        _popovers = Render<MudPopoverProvider>();
        _snackbars = Render<MudSnackbarProvider>();
        _dialogs = Render<MudDialogProvider>();
    }

    /// <summary>
    /// PC by default; the Phone dropdown test passes Phone.
    /// </summary>
    private IRenderedComponent<DorrinorFormSetIndex> RenderIndex(AdaptiveDeviceType device = AdaptiveDeviceType.PC)
    {
        _service = null;
        var index = Render<DorrinorFormSetIndex>(i => i
            .Add(x => x.Patient_event_id, EventId.ToString())
            .Add(x => x.AdaptiveDeviceType, device)
            .Add(x => x.OnFormSetServiceChanged, (IFormsetService s) => _service = s));
        index.WaitForAssertion(() => Assert.NotNull(_service));
        return index;
    }

    /// <summary>
    /// Selector for a question's wrapper, e.g. Q(3) gives
    /// #question-55555555-0000-0000-0000-000000000003.
    /// </summary>
    private static string Q(int number) => $"#question-{Sample('5', number)}";

    private form_question Question(int number) => _service!.FormSet.form_question.Single(q => q.id == Sample('5', number));

    /// <summary>
    /// Reads through the service the index reported, so UI input shows up here.
    /// </summary>
    private object? Value(int number) => _service!.GetQuestionValue(Question(number));

    /// <summary>
    /// Switches the visible form by clicking the clickable div whose .form-itemTop contains the
    /// form name.
    /// </summary>
    private static void ShowForm(IRenderedComponent<DorrinorFormSetIndex> pc, string name) =>
        pc.FindAll("div[blazor\\:onclick]").First(d => d.QuerySelector(".form-itemTop")?.TextContent.Contains(name) == true).Click();

    /// <summary>存入答案后重新打开事件(刷新页面)</summary>
    private async Task<IRenderedComponent<DorrinorFormSetIndex>> SaveThenReopenAsync(params (int Question, object Value)[] answers)
    {
        // A separate service from the factory writes the answers, so the index rendered afterwards
        // has to load them back from storage.
        var service = (await Services.GetRequiredService<FormSetServiceFactory>().CreateAsync(EventId))!;
        // Called with no answers, it only re-renders, which tests use to reload what the UI saved.
        foreach (var (question, value) in answers)
            await service.SetQuestionValue(service.FormSet.form_question.Single(q => q.id == Sample('5', question)), value);
        return RenderIndex();
    }

    [Fact]
    public async Task Text_shows_a_stored_link_and_its_required_and_max_length_checks()
    {
        var pc = RenderIndex();
        // A stored URL answer renders as a link with that href.
        await pc.InvokeAsync(() => _service!.SetQuestionValue(Question(2), "https://example.com/zhang"));
        pc.WaitForAssertion(() => Assert.Equal("https://example.com/zhang", pc.Find($"{Q(2)} a").GetAttribute("href")));

        // Question 1 shows its required message before any input.
        Assert.Contains("此项为必填项", pc.Find(Q(1)).TextContent);
        var name = pc.Find($"{Q(1)} input");
        // 51 characters is one over the 50-character limit: the message appears and the value
        // stays null.
        name.Input(new string('张', 51));
        name.Blur();
        pc.WaitForAssertion(() => Assert.Contains("输入文本不能超过 50 个字符", pc.Find(Q(1)).TextContent));
        Assert.Null(Value(1));
    }

    [Fact]
    public async Task Number_keeps_its_decimals_takes_hours_and_minutes_and_marks_the_reference_range()
    {
        var pc = RenderIndex();
        var height = pc.Find($"{Q(3)} input");
        // 172.36 is kept with one decimal as 172.4.
        height.Input("172.36");
        height.Blur();
        pc.WaitForAssertion(() => Assert.Equal(172.4m, Value(3)));

        var time = pc.FindAll($"{Q(4)} input");
        // Hours and minutes go in separate inputs; 1 hour and 30 minutes is stored as 90.
        time[0].Input("1");
        time[1].Input("30");
        pc.FindAll($"{Q(4)} input")[1].Blur();
        pc.WaitForAssertion(() => Assert.Equal(90m, Value(4))); // 量纲为分钟

        // 120 is above the upper reference bound, so the ↑ marker is expected.
        var rate = pc.Find($"{Q(51)} input");
        rate.Input("120");
        rate.Blur();
        pc.WaitForAssertion(() => Assert.Contains("↑", pc.Find(Q(51)).TextContent)); // 后缀 60~100

        // No answers are passed; the reopened index reads back what the inputs saved.
        pc = await SaveThenReopenAsync();
        pc.WaitForAssertion(() =>
        {
            Assert.Equal("172.4", pc.Find($"{Q(3)} input").GetAttribute("value"));
            // After the reload the time question shows a third input holding 0.
            Assert.Equal(["1", "30", "0"], pc.FindAll($"{Q(4)} input").Select(i => i.GetAttribute("value")));
        });
    }

    [Fact]
    public async Task Number_past_its_bounds_is_held_at_the_bound_and_a_stored_one_is_flagged()
    {
        var pc = RenderIndex();
        var height = pc.Find($"{Q(3)} input");
        // 300 typed into height is held at the upper bound 250.
        height.Input("300");
        height.Blur();
        pc.WaitForAssertion(() => Assert.Equal(250m, Value(3)));

        // Stored directly through the service, 30 for height falls below 50 and 300 for question
        // 51 is above 250, and both messages show after the reopen.
        pc = await SaveThenReopenAsync((3, 30m), (51, 300m));
        pc.WaitForAssertion(() =>
        {
            Assert.Contains("输入值不能小于 50", pc.Find(Q(3)).TextContent);
            Assert.Contains("输入值不能大于 250", pc.Find(Q(51)).TextContent);
        });
    }

    [Fact]
    public void Select_layouts_store_their_choices_with_exclusive_options_and_visible_option_rules()
    {
        var pc = RenderIndex();
        // Finds the checkbox input inside the option's label.
        IElement Checkbox(int question, string option) => pc.FindAll($"{Q(question)} label").First(l => l.TextContent.Contains(option)).QuerySelector("input")!;

        Checkbox(10, "高血压").Change(true);
        pc.WaitForAssertion(() => Assert.True(Checkbox(10, "无").HasAttribute("disabled"))); // "无"与其它选项互斥
        // Question 13 uses buttons; the chosen one gets the filled style and is stored as a
        // one-item list.
        pc.FindAll($"{Q(13)} button").First(b => b.TextContent.Contains("大学")).Click();
        pc.WaitForAssertion(() => Assert.Equal(["大学"], (List<string>)Value(13)!));
        Assert.Equal(["大学"], pc.FindAll($"{Q(13)} button.mud-button-filled").Select(b => b.TextContent.Trim()));
        Assert.Equal(["高血压"], (List<string>)Value(10)!);

        // The dropdown opens on mousedown of its input control and lists its items in the popover
        // provider.
        pc.Find($"{Q(11)} .mud-input-control").MouseDown();
        _popovers.WaitForAssertion(() => _popovers.FindAll(".mud-list-item").First(i => i.TextContent.Trim() == "AB").Click());
        pc.WaitForAssertion(() => Assert.Equal(["AB"], (List<string>)Value(11)!));

        // 规则 R51/R52:性别决定体检项目的可选项
        Assert.Equal(3, pc.FindAll($"{Q(54)} input").Count);
        pc.FindAll($"{Q(6)} label").First(l => l.TextContent.Contains("男")).Closest("div[blazor\\:onmousedown]")!.MouseDown();
        pc.WaitForAssertion(() => Assert.DoesNotContain("妇科检查", pc.Find(Q(54)).TextContent));
        Assert.Contains("前列腺检查", pc.Find(Q(54)).TextContent);
    }

    [Fact]
    public async Task Changing_an_answer_that_hides_answered_questions_asks_first()
    {
        var pc = RenderIndex();
        IElement Radio(string option) => pc.FindAll($"{Q(7)} label").First(l => l.TextContent.Contains(option)).Closest("div[blazor\\:onmousedown]")!;
        // Answering 是 shows the smoking card, and question 8 inside it is then set to 10.
        Radio("是").MouseDown();
        await pc.InvokeAsync(() => _service!.SetQuestionValue(Question(8), 10m));

        // Switching to 否 would hide an answered question, so a confirmation opens first, and
        // cancelling keeps both answers.
        await pc.InvokeAsync(() => Radio("否").MouseDown());
        _dialogs.WaitForAssertion(() => Assert.Contains("切换吸烟史会删除所有已设置的吸烟详情", _dialogs.Markup));
        await _dialogs.InvokeAsync(() => _dialogs.FindAll("button").First(b => b.TextContent.Trim() == "取消").Click());
        pc.WaitForAssertion(() => Assert.Equal(["是"], (List<string>)Value(7)!));
        Assert.Equal(10m, Value(8));

        // Confirming applies 否, clears question 8 and hides the card.
        await pc.InvokeAsync(() => Radio("否").MouseDown());
        _dialogs.WaitForAssertion(() => _dialogs.FindAll("button").First(b => b.TextContent.Trim() == "确定").Click());
        pc.WaitForAssertion(() => Assert.Equal(["否"], (List<string>)Value(7)!));
        Assert.Null(Value(8));
        Assert.DoesNotContain("吸烟详情", pc.Markup);
    }

    [Fact]
    public void Phone_dropdown_opens_a_panel_that_keeps_several_choices()
    {
        var phone = RenderIndex(AdaptiveDeviceType.Phone);
        // On Phone the select is a trigger that opens a panel; options toggle, and the summary
        // counts them before 完成 closes the panel.
        phone.Find($"{Q(12)} .question-mobile-select-trigger").Click();
        IElement Option(string text) => phone.FindAll($"{Q(12)} .question-mobile-select-option").First(o => o.TextContent.Contains(text));
        Option("头孢").Click();
        Option("海鲜").Click();
        Assert.Contains("当前已选择 2 项", phone.Find($"{Q(12)} .question-mobile-select-panel-summary").TextContent);
        phone.FindAll($"{Q(12)} button").First(b => b.TextContent.Trim() == "完成").Click();

        // The trigger shows the choices joined by 、 in the order they were picked.
        phone.WaitForAssertion(() => Assert.Equal("头孢、海鲜", phone.Find($"{Q(12)} .question-mobile-select-trigger").TextContent.Trim()));
        Assert.Equal(["头孢", "海鲜"], (List<string>)Value(12)!);
        // The panel calls attachTouchScrollGuard through JS interop, which bUnit records in its
        // invocation list.
        Assert.Contains(JSInterop.Invocations, i => i.Identifier == "attachTouchScrollGuard");
    }

    [Fact]
    public async Task Project_user_question_offers_the_users_holding_its_role()
    {
        var pc = RenderIndex();
        ShowForm(pc, "手术信息");
        // WaitForElement because the chosen form's questions render after ShowForm.
        pc.WaitForElement($"{Q(38)} .mud-input-control").MouseDown();
        // The list must contain exactly one user's display name.
        _popovers.WaitForAssertion(() => Assert.Equal(["演示录入员"], _popovers.FindAll(".mud-list-item").Select(i => i.TextContent.Trim())));
        _popovers.FindAll(".mud-list-item").Single().Click();
        // The stored answer is the user's id as a string, Sample('9', 1), not the name.
        pc.WaitForAssertion(() => Assert.Equal([Sample('9', 1).ToString()], (List<string>)Value(38)!));

        pc = await SaveThenReopenAsync();
        ShowForm(pc, "手术信息");
        // After the reload the select maps the stored id back to the display name.
        pc.WaitForAssertion(() => Assert.Equal("演示录入员", pc.Find($"{Q(38)} .mud-select-input[tabindex]").TextContent.Trim()));
    }

    [Fact]
    public async Task Date_picks_a_day_and_shows_each_date_format()
    {
        var pc = RenderIndex();
        // Clicking the input opens the calendar popover, and days with mud-hidden are skipped when
        // looking for 15.
        pc.Find($"{Q(5)} input").Click();
        _popovers.WaitForAssertion(() => _popovers.FindAll(".mud-picker-calendar-day:not(.mud-hidden)").First(d => d.TextContent.Trim() == "15").Click());
        // Only the day of the stored date is asserted.
        pc.WaitForAssertion(() => Assert.Equal(15, ((DateTime)Value(5)!).Day));

        var visit = new DateTime(2024, 5, 6, 14, 30, 0);
        // Three formats: date only, date and time in two inputs, and year-month.
        pc = await SaveThenReopenAsync((5, visit.Date), (52, visit), (53, new DateTime(2024, 3, 1)));
        Assert.Equal("2024-05-06", pc.Find($"{Q(5)} input").GetAttribute("value"));
        Assert.Equal(["2024-05-06", "14:30"], pc.FindAll($"{Q(52)} input").Select(i => i.GetAttribute("value")));
        Assert.Equal("2024-03", pc.Find($"{Q(53)} input").GetAttribute("value"));
    }

    [Fact]
    public void File_uploads_up_to_its_max_count_previews_the_images_and_deletes()
    {
        var pc = RenderIndex();
        // Four small files typed image/png, one more than the question allows; the last byte
        // differs in each file.
        var photos = Enumerable.Range(1, 4).Select(i => InputFileContent.CreateFromBinary([137, 80, 78, 71, (byte)i], $"照片{i}.png", contentType: "image/png")).ToArray();
        // Single requires that exactly one InputFile has an accept attribute, the one this
        // question uses.
        pc.FindComponents<InputFile>().Single(f => f.Markup.Contains("accept")).UploadFiles(photos);

        pc.WaitForAssertion(() => Assert.Equal(3, ((List<string>)Value(17)!).Count)); // 最多 3 个
        // stored holds the generated names, and the files are written under wwwroot/uploads in the
        // current directory.
        var stored = (List<string>)Value(17)!;
        var uploads = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "uploads");
        // The finally block removes the written files even when an assertion fails, since they are
        // on disk and not in the in-memory database.
        try
        {
            Assert.All(stored, f => Assert.True(File.Exists(Path.Combine(uploads, f))));
            var button = pc.FindAll($"{Q(17)} button").First(b => b.TextContent.Contains("上传文件"));
            // At the limit the upload button shows (3/3) and is disabled.
            Assert.Contains("(3/3)", button.TextContent);
            Assert.True(button.HasAttribute("disabled"));

            // The second thumbnail opens preview 2 of 3, and the next button moves to the third,
            // whose src ends with the third stored name.
            pc.FindAll($"{Q(17)} img")[1].Click();
            _dialogs.WaitForAssertion(() => Assert.Contains("图片预览 (2/3)", _dialogs.Markup));
            _dialogs.Find("button[aria-label=下一张]").Click();
            _dialogs.WaitForAssertion(() => Assert.Contains("图片预览 (3/3)", _dialogs.Markup));
            Assert.EndsWith(stored[2], _dialogs.Find("img.image-preview-image").GetAttribute("src"));
            _dialogs.FindAll("button").First(b => b.TextContent.Trim() == "关闭").Click();

            // Deleting the first file removes it from the answer and from disk.
            pc.FindAll($"{Q(17)} .file-item button")[0].Click();
            pc.WaitForAssertion(() => Assert.Equal(stored.Skip(1), (List<string>)Value(17)!));
            Assert.False(File.Exists(Path.Combine(uploads, stored[0])));
        }
        finally
        {
            // File.Delete does not throw for a missing file, so the first name, already removed
            // above, passes here.
            foreach (var file in stored)
                File.Delete(Path.Combine(uploads, file));
        }
    }

    [Fact]
    public async Task Consumable_records_cascade_their_options_and_are_saved_through_the_consumable_service()
    {
        var pc = RenderIndex();
        ShowForm(pc, "手术信息");
        pc.WaitForElement(Q(31));
        // Adding a record opens a dialog in which the chosen brand decides the model buttons.
        pc.FindAll($"{Q(31)} button").First(b => b.TextContent.Contains("添加记录")).Click();
        IElement DialogButton(string text) => _dialogs.FindAll(".mud-dialog button").First(b => b.TextContent.Trim() == text);

        _dialogs.WaitForAssertion(() => DialogButton("美敦力").Click());
        // After 美敦力 the second dialog item must list exactly these two models.
        _dialogs.WaitForAssertion(() => Assert.Equal(["Resolute", "Onyx"], _dialogs.FindAll(".consumable-dialog-item")[1].QuerySelectorAll("button").Select(b => b.TextContent.Trim())));
        Assert.DoesNotContain("涂层说明", _dialogs.Markup); // 只在品牌为雅培时显示
        DialogButton("Onyx").Click();
        // The length is entered as the text 18.
        _dialogs.Find(".mud-dialog input").Change("18");
        DialogButton("保存并创建记录").Click();

        var consumables = Services.GetRequiredService<IConsumableDataService>();
        // Reads usage records from the consumable service by event and question, blocking because
        // it is called inside waits.
        List<ConsumableUsageDto> Usage(int question) => consumables.GetUsageAsync(EventId, Sample('5', question)).GetAwaiter().GetResult();
        // A single record whose values are brand, model and length, all as strings.
        pc.WaitForAssertion(() => Assert.Equal(new Dictionary<string, string> { ["brand"] = "美敦力", ["model"] = "Onyx", ["length"] = "18" }, Assert.Single(Usage(31)).SelectedValues));

        // Question 32 is single choice; clicking the second radio target stores spec 3.0x20.
        pc.FindAll($"{Q(32)} .consumable-single-radio-click-target")[1].Click();
        pc.WaitForAssertion(() => Assert.Equal("3.0x20", Assert.Single(Usage(32)).SelectedValues["spec"]));

        pc = await SaveThenReopenAsync();
        ShowForm(pc, "手术信息");
        // After the reload the record shows its length with mm, and only the second radio is
        // checked.
        pc.WaitForAssertion(() => Assert.Contains("18 mm", pc.Find(Q(31)).TextContent));
        Assert.Equal([false, true], pc.FindAll($"{Q(32)} input[type=radio]").Select(r => r.HasAttribute("checked")));
    }

    [Fact]
    public async Task Consumable_record_is_not_saved_while_a_required_or_ranged_attribute_is_wrong()
    {
        var pc = RenderIndex();
        ShowForm(pc, "手术信息");
        pc.WaitForElement(Q(31));
        pc.FindAll($"{Q(31)} button").First(b => b.TextContent.Contains("添加记录")).Click();
        IElement DialogButton(string text) => _dialogs.FindAll(".mud-dialog button").First(b => b.TextContent.Trim() == text);

        // Saving with nothing chosen names the missing brand; after 雅培 it names the model; 60 then
        // fails the 8 to 48 length range.
        _dialogs.WaitForAssertion(() => DialogButton("保存并创建记录").Click());
        _snackbars.WaitForAssertion(() => Assert.Contains("【术中耗材】请填写必填项：品牌", _snackbars.Markup));
        DialogButton("雅培").Click();
        _dialogs.WaitForAssertion(() => DialogButton("保存并创建记录").Click());
        _snackbars.WaitForAssertion(() => Assert.Contains("请填写必填项：型号", _snackbars.Markup));
        DialogButton("Xience").Click();
        _dialogs.Find(".mud-dialog input").Change("60");
        DialogButton("保存并创建记录").Click();
        _snackbars.WaitForAssertion(() => Assert.Contains("长度 (mm)：请输入 [8-48] 范围内的数值", _snackbars.Markup));

        // None of the failed saves created a usage record, and the dialog stays open showing the
        // field that appears only for 雅培.
        Assert.Empty(await Services.GetRequiredService<IConsumableDataService>().GetUsageAsync(EventId, Sample('5', 31)));
        Assert.Contains("涂层说明", _dialogs.Markup);
    }

    [Fact]
    public async Task Image_and_3D_hotspots_select_options_by_their_full_names()
    {
        var pc = RenderIndex();
        IElement Hotspot(int question, string text) => pc.FindAll($"{Q(question)} .hotspot-item").First(h => h.TextContent.Trim() == text);
        // Hotspots show short labels but store full option names, e.g. 头 is stored as 头部.
        Hotspot(35, "头").Click();
        Hotspot(35, "腹").Click();
        pc.WaitForAssertion(() => Assert.Equal(["头部", "腹部"], (List<string>)Value(35)!));
        Assert.Equal(["头", "腹"], pc.FindAll($"{Q(35)} .hotspot-item.selected").Select(h => h.TextContent.Trim()));

        Hotspot(15, "头").Click();
        pc.FindAll($"{Q(15)} .mud-chip").First(c => c.TextContent.Contains("胸部")).Click(); // 单选:选项标签换掉热点
        pc.WaitForAssertion(() => Assert.Equal(["胸部"], (List<string>)Value(15)!));

        var model = pc.FindComponent<Model3DHotspotViewer>();
        // The 3D viewer calls initialize exactly once, with the model path in argument 1 and the
        // hotspot list as JSON, containing id lv, in argument 2.
        var init = Assert.Single(JSInterop.Invocations, i => i.Identifier == "initialize");
        Assert.Equal("/models/sample-heart.glb", init.Arguments[1]);
        Assert.Contains("\"id\":\"lv\"", (string)init.Arguments[2]!);
        // Calls the viewer's hotspot handler directly, the way JS would; lv stores 左心室.
        await model.InvokeAsync(() => model.Instance.OnHotspotClicked("lv"));
        pc.WaitForAssertion(() => Assert.Equal(["左心室"], (List<string>)Value(16)!));
        // A load error shows its message in the viewer.
        await model.InvokeAsync(() => model.Instance.OnModelLoadError("404"));
        model.WaitForAssertion(() => Assert.Contains("3D模型加载失败：404", model.Markup));
    }

    [Fact]
    public async Task Option_tip_shows_the_sanitized_html_of_its_option()
    {
        var pc = RenderIndex();
        // Sets a JSON map of option tips on the entity and then notifies the service so the
        // question renders with it.
        Question(13).select_reserved6 = "{\"大学\": \"<b>含大专及以上</b><script>alert(1)</script><img src=x onerror=alert(2)>\"}";
        await pc.InvokeAsync(() => _service!.NotifyQuestionValueChanged());

        // Hovering the option's tooltip root renders the tip in the popover provider.
        pc.WaitForAssertion(() => pc.FindAll($"{Q(13)} .mud-tooltip-root").Single(t => t.TextContent.Contains("大学")).PointerEnter());
        _popovers.WaitForAssertion(() => Assert.Contains("<b>含大专及以上</b>", _popovers.Find(".dorrinor-select-option-tip-content").InnerHtml));
        var tip = _popovers.Find(".dorrinor-select-option-tip-content").InnerHtml;
        // The bold tag is kept, while the rendered HTML contains neither script nor onerror.
        Assert.DoesNotContain("script", tip);
        Assert.DoesNotContain("onerror", tip);
    }

    [Fact]
    public void Admin_sees_the_rules_a_question_publishes_and_a_load_error_of_a_text_question()
    {
        var pc = RenderIndex();
        // The chip on question 6 shows 3 as the count of its rules.
        var rules = pc.Find($"{Q(6)} .mud-chip");
        Assert.Equal("3", rules.TextContent.Trim());
        // The first icon button expands the rule list, naming the target questions and the option
        // with its values.
        pc.FindAll($"{Q(6)} .mud-icon-button")[0].Click();
        pc.WaitForAssertion(() => Assert.Contains("[体检项目]", pc.Find(Q(6)).TextContent));
        Assert.Contains("[妊娠情况]", pc.Find(Q(6)).TextContent);
        Assert.Contains("(男:血常规|前列腺检查)", pc.Find(Q(6)).TextContent);

        // A DispatchProxy implementing IFormsetService in which only GetQuestionValue throws.
        var broken = DispatchProxy.Create<IFormsetService, BrokenFormsetService>();
        Render<CascadingValue<IFormsetService>>(p => p.Add(c => c.Name, "FormSetService").Add(c => c.Value, broken)
            .AddChildContent<DorrinorFormQuestion>(q => q.Add(x => x.Question, Question(1))));
        // Rendered alone under the FormSetService cascade, the question shows a dialog with the
        // field name and the exception message.
        _dialogs.WaitForAssertion(() => Assert.Contains("数据错误", _dialogs.Markup));
        Assert.Contains("字段: 姓名", _dialogs.Markup);
        Assert.Contains("答案数据损坏", _dialogs.Markup);
    }

    /// <summary>读取答案时出错的表单服务(模拟损坏的数据)</summary>
    public class BrokenFormsetService : DispatchProxy
    {
        /// <summary>
        /// GetQuestionValue throws FormatException; any other call returns a default instance for
        /// value return types and null for reference types and void.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.Name == nameof(IFormsetService.GetQuestionValue) ? throw new FormatException("答案数据损坏")
            : method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
    }
}
