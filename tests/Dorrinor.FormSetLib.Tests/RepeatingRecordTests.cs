/*
 * Exercises the repeating-record cards of the form set in bUnit: add, cancel, edit, view, delete,
 * the key-question table with its inline overlay, the coronary hotspot panel and the child summary
 * panel. Each test first calls RenderIndex, which renders the MudBlazor providers and the index
 * focused on one seeded form, and waits until the index hands out its IFormsetService. The helpers
 * read _service, _dialogs and _snackbars, so they only work after that call. Tests drive buttons
 * and dialogs, then check the in-memory service, a freshly loaded service or the database, and the
 * card ids recorded by the save and delete callbacks.
 */
using AngleSharp.Dom;
using Dorrinor.Core.FormSetDC;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.FormSetLib.Slot.FormEngine;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;

namespace Dorrinor.FormSetLib.Tests;

/// <summary>
/// 复选卡片的记录:新增、编辑、查看、删除,关键题模式,冠脉热点面板,子复选汇总面板
/// </summary>
public class RepeatingRecordTests : LibraryTestContext
{
    /// <summary>
    /// Ids built with Sample that the tests expect in the seeded sample data: the patient event,
    /// two forms, and three repeating cards on the surgery form.
    /// </summary>
    private static readonly Guid Event = Sample('7', 1), BaseForm = Sample('3', 1), SurgeryForm = Sample('3', 2);
    private static readonly Guid Surgery = Sample('4', 4), Devices = Sample('4', 41), Lesions = Sample('4', 7);
    /// <summary>
    /// Assigned by the index's OnFormSetServiceChanged callback; it stays null until the index has
    /// loaded, which RenderIndex waits for.
    /// </summary>
    private IFormsetService? _service;
    private IRenderedComponent<MudDialogProvider> _dialogs = null!;
    private IRenderedComponent<MudSnackbarProvider> _snackbars = null!;
    /// <summary>
    /// Each entry is the (card id, sub-card id) pair passed to MultipleRecordSaved; _deleted
    /// collects the pairs passed to MultipleRecordsDeleted, in the order given, so tests can check
    /// both the ids and the order.
    /// </summary>
    private readonly List<(Guid CardId, Guid SubCardId)> _saved = new();
    private readonly List<(Guid CardId, Guid SubCardId)> _deleted = new();

    /// <summary>
    /// seedSample: true makes the base context seed the sample form set that the ids above refer
    /// to.
    /// </summary>
    public RepeatingRecordTests() : base(seedSample: true)
    {
        Services.AddCascadingAuthenticationState();
        // Plans the form-helper JS module import so that components importing it get a result
        // under bUnit's JS interop.
        JSInterop.SetupModule("./_content/Dorrinor.FormSetLib/js/dorrinor-form-helpers.js");
    }

    private IRenderedComponent<DorrinorFormSetIndex> RenderIndex(Guid form)
    {
        // Providers are rendered before the index so the dialogs, popovers and snackbars that the
        // cards open have a host; the dialog and snackbar providers are kept for later queries.
        Render<MudPopoverProvider>();
        _snackbars = Render<MudSnackbarProvider>();
        _dialogs = Render<MudDialogProvider>();
        // Both callbacks only record their arguments and complete at once, so tests can assert
        // which records were raised.
        Func<IFormsetService, form_card, Guid, Task> saved = (_, card, id) => { _saved.Add((card.id, id)); return Task.CompletedTask; };
        Func<IFormsetService, IReadOnlyList<(Guid, Guid)>, Task> deleted = (_, targets) => { _deleted.AddRange(targets); return Task.CompletedTask; };
        // The index is rendered as the child of a cascading HasEntryPermission value of true and
        // then found inside that wrapper.
        var index = Render<CascadingValue<bool>>(p => p
            .Add(c => c.Name, "HasEntryPermission").Add(c => c.Value, true)
            .AddChildContent<DorrinorFormSetIndex>(i => i
                .Add(x => x.Patient_event_id, Event.ToString())
                .Add(x => x.AdaptiveDeviceType, AdaptiveDeviceType.PC)
                .Add(x => x.FocusFormId, form)
                .Add(x => x.OnFormSetServiceChanged, (IFormsetService s) => _service = s)
                .Add(x => x.MultipleRecordSaved, saved)
                .Add(x => x.MultipleRecordsDeleted, deleted)))
            .FindComponent<DorrinorFormSetIndex>();
        // Blocks until the service callback has fired, so every later helper may use _service!
        // without a null check.
        index.WaitForAssertion(() => Assert.NotNull(_service));
        return index;
    }

    /// <summary>
    /// Finds a question of the loaded form set by its Sample number; Single throws if it is missing
    /// or duplicated.
    /// </summary>
    private form_question Question(int number) => _service!.FormSet.form_question.Single(q => q.id == Sample('5', number));

    private IRenderedComponent<DorrinorFormCardMulti> Multi(IRenderedComponent<DorrinorFormSetIndex> index, Guid card)
    {
        IRenderedComponent<DorrinorFormCardMulti>? multi = null;
        // Single throws inside WaitForAssertion until exactly one multi card with this card id has
        // rendered, so the wait retries until then.
        index.WaitForAssertion(() => multi = index.FindComponents<DorrinorFormCardMulti>().Single(m => m.Instance.Card.id == card));
        return multi!;
    }

    /// <summary>
    /// Matches by visible text or by aria-label, so icon-only buttons are found too; Last picks the
    /// last match in markup order, e.g. a button of the same name in an open dialog after one on
    /// the page.
    /// </summary>
    private static IElement Button<T>(IRenderedComponent<T> scope, string text) where T : IComponent =>
        scope.FindAll("button").Last(b => b.TextContent.Trim() == text || b.GetAttribute("aria-label") == text);

    /// <summary>
    /// Runs the click on the dialog provider's dispatcher and blocks until it finishes.
    /// </summary>
    private void ClickInDialog(string text) => _dialogs.InvokeAsync(() => Button(_dialogs, text).Click()).GetAwaiter().GetResult();

    private Guid SeedSurgery(string name)
    {
        // Adds the record through the service directly, without any dialog, then writes the name
        // into question 28 of that new sub card.
        var id = _service!.AddSubCard(Surgery).GetAwaiter().GetResult();
        _service.SetQuestionValue(Question(28), name, id).GetAwaiter().GetResult();
        return id;
    }

    private void TypeInDialog(int question, string text)
    {
        // Waits for the question's input inside the open dialog; the test reads the service right
        // after the blur, e.g. the edit test expects the typed value already in the service.
        var input = _dialogs.WaitForElement($"#question-{Sample('5', question)} input");
        input.Input(text);
        input.Blur();
    }

    [Fact]
    public void Add_then_cancel_leaves_no_record()
    {
        var multi = Multi(RenderIndex(SurgeryForm), Surgery);
        // Clicking "添加记录" creates the sub card at once, as the next assertion shows, before
        // anything is saved.
        multi.InvokeAsync(() => Button(multi, "添加记录").Click());
        TypeInDialog(28, "临时");
        Assert.Single(_service!.GetSubCardIdList(Surgery));

        ClickInDialog("取消");
        // Cancel must remove that sub card again, both from the service and from the database,
        // leaving the empty-state text.
        multi.WaitForAssertion(() => Assert.Empty(_service.GetSubCardIdList(Surgery)));
        using var db = CreateDb();
        Assert.Empty(db.form_sub_card);
        Assert.Contains("暂无数据", multi.Markup);
    }

    [Fact]
    public void Linked_card_lists_the_source_records_without_adding_or_deleting()
    {
        var index = RenderIndex(BaseForm);
        SeedSurgery("冠脉支架植入术");
        // Rerenders the index so the linked card shows a record that was added through the service
        // rather than the UI.
        index.Render();

        // Card Sample('4', 8) on the base form lists the surgery records; the test expects its add
        // button disabled and no delete button.
        var linked = Multi(index, Sample('4', 8));
        linked.WaitForAssertion(() => Assert.Contains("冠脉支架植入术", linked.Markup));
        Assert.True(Button(linked, "添加记录").HasAttribute("disabled"));
        Assert.DoesNotContain(linked.FindAll("button"), b => b.GetAttribute("aria-label") == "删除");
    }

    [Fact]
    public void Edit_then_cancel_restores_the_answers()
    {
        var index = RenderIndex(SurgeryForm);
        var id = SeedSurgery("原名称");
        var multi = Multi(index, Surgery);
        multi.WaitForAssertion(() => Assert.Contains("原名称", multi.Markup));

        multi.InvokeAsync(() => Button(multi, "编辑").Click());
        TypeInDialog(28, "新名称");
        // Typing in the edit dialog changes the service value before any save.
        Assert.Equal("新名称", _service!.GetQuestionValue(Question(28), id));

        ClickInDialog("取消");
        multi.WaitForAssertion(() => Assert.Equal("原名称", _service.GetQuestionValue(Question(28), id)));
        // A new service from FormSetServiceFactory reloads the stored state, showing that the
        // cancel left nothing persisted; no save callback was raised either.
        var reloaded = Services.GetRequiredService<FormSetServiceFactory>().CreateAsync(Event).GetAwaiter().GetResult()!;
        Assert.Equal("原名称", reloaded.GetQuestionValue(Question(28), id));
        Assert.Empty(_saved);
    }

    /// <summary>
    /// CSS selector for the container of question 44, the balloon consumable, in the dialog.
    /// </summary>
    private static readonly string Balloon = $"#question-{Sample('5', 44)}";

    /// <summary>在弹窗中新增一条手术记录(名称与日期),主要球囊只选品牌「波科」</summary>
    private async Task<(IRenderedComponent<DorrinorFormCardMulti> Multi, Guid Id)> AddSurgeryWithBalloonBrandAsync(string name)
    {
        var multi = Multi(RenderIndex(SurgeryForm), Surgery);
        await multi.InvokeAsync(() => Button(multi, "添加记录").Click());
        TypeInDialog(28, name);
        // The dialog's new record is the only sub card of the surgery card, so Single yields its
        // id.
        var id = _service!.GetSubCardIdList(Surgery).Single();
        // The date is written through the service on the dialog's dispatcher instead of through
        // the picker.
        await _dialogs.InvokeAsync(() => _service.SetQuestionValue(Question(27), new DateTime(2025, 3, 1), id));
        _dialogs.WaitForElement(Balloon);
        // Choosing the brand makes the spec options appear, which the next wait checks for
        // "2.5x15".
        await _dialogs.InvokeAsync(() => Button(_dialogs, "波科").Click());
        _dialogs.WaitForAssertion(() => Assert.Contains("2.5x15", _dialogs.Find(Balloon).TextContent));
        return (multi, id);
    }

    [Fact]
    public async Task Save_keeps_the_answers_and_the_dialog_consumable_and_raises_MultipleRecordSaved()
    {
        // 单目录耗材在弹窗中只暂存,由弹窗的保存写入
        var (multi, id) = await AddSurgeryWithBalloonBrandAsync("支架植入术");
        // Selects the "2.5x15" spec, which completes the consumable draft.
        await _dialogs.InvokeAsync(() => _dialogs.Find(Balloon).QuerySelectorAll("button").First(b => b.TextContent.Trim() == "2.5x15").Click());

        ClickInDialog("保存并创建记录");
        // Exactly one save callback, carrying the surgery card and the new record's id.
        multi.WaitForAssertion(() => Assert.Equal((Surgery, id), Assert.Single(_saved)));
        var reloaded = (await Services.GetRequiredService<FormSetServiceFactory>().CreateAsync(Event))!;
        Assert.Equal("支架植入术", reloaded.GetQuestionValue(Question(28), id));
        // The consumable usage for this event, question and record is stored after the save, with
        // the chosen spec.
        var usage = Assert.Single(await Services.GetRequiredService<IConsumableDataService>().GetUsageAsync(Event, Sample('5', 44), id));
        Assert.Equal("2.5x15", usage.SelectedValues["spec"]);
        // The card's row summary then shows the chosen brand.
        multi.WaitForAssertion(() => Assert.Contains("品牌：波科", multi.Markup));
    }

    [Fact]
    public async Task Save_refuses_a_partly_filled_optional_consumable_and_passes_an_empty_one()
    {
        var (multi, id) = await AddSurgeryWithBalloonBrandAsync("球囊扩张术");
        ClickInDialog("保存并创建记录");
        // With a brand but no spec the save is refused and a snackbar names the missing spec
        // field; no save callback is raised.
        _snackbars.WaitForAssertion(() => Assert.Contains("【主要球囊】请填写必填项：规格", _snackbars.Markup));
        Assert.Empty(_saved);

        // 取消品牌后草稿为空:非必填的耗材题不阻止保存
        await _dialogs.InvokeAsync(() => Button(_dialogs, "波科").Click());
        // Clicking the brand a second time deselects it, so the spec options disappear.
        _dialogs.WaitForAssertion(() => Assert.DoesNotContain("2.5x15", _dialogs.Find(Balloon).TextContent));
        ClickInDialog("保存并创建记录");
        multi.WaitForAssertion(() => Assert.Equal((Surgery, id), Assert.Single(_saved)));
        // After that save no usage row exists for the record.
        Assert.Empty(await Services.GetRequiredService<IConsumableDataService>().GetUsageAsync(Event, Sample('5', 44), id));
    }

    [Fact]
    public void View_is_read_only_and_its_edit_button_hands_over_to_the_edit_dialog()
    {
        var index = RenderIndex(SurgeryForm);
        SeedSurgery("原名称");
        var multi = Multi(index, Surgery);
        multi.WaitForAssertion(() => Assert.Contains("原名称", multi.Markup));

        // The view dialog renders the answer as text and has no input for question 28, which is
        // how the test sees it as read-only.
        multi.InvokeAsync(() => Button(multi, "查看").Click());
        _dialogs.WaitForAssertion(() => Assert.Contains("查看手术记录记录", _dialogs.Markup));
        Assert.Contains("原名称", _dialogs.Find(".dialog-view-content").TextContent);
        Assert.Empty(_dialogs.FindAll($"#question-{Sample('5', 28)} input"));

        // The view dialog's "编辑" button replaces it with the edit dialog, whose input is prefilled
        // with the stored name.
        ClickInDialog("编辑");
        _dialogs.WaitForAssertion(() => Assert.Contains("编辑手术记录记录", _dialogs.Markup));
        Assert.Equal("原名称", _dialogs.Find($"#question-{Sample('5', 28)} input").GetAttribute("value"));
    }

    [Fact]
    public void Delete_removes_the_record_with_its_nested_records_and_raises_MultipleRecordsDeleted()
    {
        var index = RenderIndex(SurgeryForm);
        var id = SeedSurgery("原名称");
        // A devices sub card nested under the surgery record, created by passing the parent record
        // id.
        var nested = _service!.AddSubCard(Devices, id).GetAwaiter().GetResult();
        var multi = Multi(index, Surgery);
        multi.WaitForAssertion(() => Assert.Contains("原名称", multi.Markup));

        multi.InvokeAsync(() => Button(multi, "删除").Click());
        _dialogs.WaitForAssertion(() => Assert.Contains("确定要删除这条记录吗", _dialogs.Markup));
        ClickInDialog("删除");

        // The delete callback gets the record first and then its nested record, in one call.
        multi.WaitForAssertion(() => Assert.Equal(new[] { (Surgery, id), (Devices, nested) }, _deleted));
        Assert.Empty(_service.GetSubCardIdList(Surgery));
        using var db = CreateDb();
        // The database has no sub cards left, nested ones included.
        Assert.Empty(db.form_sub_card);
    }

    [Fact]
    public void Key_question_mode_lists_one_row_per_option_and_edits_in_the_form_overlay()
    {
        var index = RenderIndex(SurgeryForm);
        var multi = Multi(index, Lesions);
        // In key-question mode the table has one header cell per option of the key question, in
        // option order.
        Assert.Equal(new[] { "左主干", "前降支", "回旋支", "右冠状动脉" }, multi.FindAll(".key-multi-table th").Select(th => th.TextContent));

        // Finds a table row by its header text; QuerySelector("th")! assumes every row has a
        // header cell.
        IElement Row(string option) => multi.FindAll(".key-multi-table tr").Single(tr => tr.QuerySelector("th")!.TextContent == option);
        multi.InvokeAsync(() => Row("前降支").QuerySelector("button[aria-label=添加]")!.Click());
        // Editing happens in an overlay rendered by the index, not in the dialog provider.
        var overlay = index.WaitForElement(".key-inline-edit-overlay");
        Assert.Contains("前降支", overlay.QuerySelector(".key-inline-edit-title")!.TextContent);
        var input = index.Find($".key-inline-edit-overlay #question-{Sample('5', 42)} input");
        input.Input("70");
        input.Blur();
        // 单目录耗材的必填属性(品牌、型号)
        var stent = $".key-inline-edit-overlay #question-{Sample('5', 43)}";
        // Choosing the stent brand shows its models; the test then picks "Xience" and finishes
        // with "完成".
        index.InvokeAsync(() => Button(index, "雅培").Click());
        index.WaitForAssertion(() => Assert.Contains("Xience", index.Find(stent).TextContent));
        index.InvokeAsync(() => index.Find(stent).QuerySelectorAll("button").First(b => b.TextContent.Trim() == "Xience").Click());
        index.InvokeAsync(() => Button(index, "完成").Click());

        // The row for the option now shows the entered stenosis value, the overlay is closed, and
        // one save was raised for the lesions card.
        multi.WaitForAssertion(() => Assert.Contains("狭窄程度：70", Row("前降支").TextContent));
        Assert.Empty(index.FindAll(".key-inline-edit-overlay"));
        Assert.Equal(Lesions, Assert.Single(_saved).CardId);
        // 选项去重:已有记录的选项不能再添加
        Assert.True(Row("前降支").QuerySelector("button[aria-label=添加]")!.HasAttribute("disabled"));
        Assert.False(Row("左主干").QuerySelector("button[aria-label=添加]")!.HasAttribute("disabled"));
    }

    [Fact]
    public void Coronary_hotspot_prefills_a_new_key_record_that_back_removes_again()
    {
        var index = RenderIndex(SurgeryForm);
        var multi = Multi(index, Lesions);
        // Finds the hotspot item labelled "RCA" in the coronary panel; it starts without the
        // "selected" class.
        IElement Hotspot() => multi.FindAll(".coronary-hotspot-panel .hotspot-item").Single(h => h.TextContent.Trim() == "RCA");
        Assert.DoesNotContain("selected", Hotspot().ClassName);

        multi.InvokeAsync(() => Hotspot().Click());
        index.WaitForAssertion(() => Assert.Contains("右冠状动脉", index.Find(".key-inline-edit-title").TextContent));
        // Clicking the hotspot creates one lesion record and prefills question 41 with the
        // matching option as a one-item list.
        var id = Assert.Single(_service!.GetSubCardIdList(Lesions));
        Assert.Equal(new List<string> { "右冠状动脉" }, _service.GetQuestionValue(Question(41), id));

        multi.WaitForAssertion(() => Assert.Contains("selected", Hotspot().ClassName));

        // "返回" in the overlay removes that unsaved record, and the hotspot loses its selected
        // class.
        index.InvokeAsync(() => Button(index, "返回").Click());
        multi.WaitForAssertion(() => Assert.DoesNotContain("selected", Hotspot().ClassName));
        Assert.Empty(_service.GetSubCardIdList(Lesions));
    }

    [Fact]
    public async Task Summary_panel_shows_the_child_records_with_their_record_time()
    {
        var index = RenderIndex(BaseForm);
        // The summary panel lists child records; with none it shows its empty text.
        var panel = index.FindComponent<DorrinorFormChildMultiSummaryPanel>();
        Assert.Contains("暂无已添加记录", panel.Markup);

        await panel.InvokeAsync(() => Button(panel, "随访记录").Click());
        var picker = _dialogs.WaitForComponent<MudDatePicker>();
        // The date is set by invoking the picker's DateChanged rather than typing into it.
        await picker.InvokeAsync(() => picker.Instance.DateChanged.InvokeAsync(new DateTime(2025, 3, 1)));
        // The option labelled "电话" is selected with a mousedown on the nearest ancestor div that
        // has an onmousedown handler, not with a click.
        await _dialogs.InvokeAsync(() => _dialogs.FindAll($"#question-{Sample('5', 22)} label").First(l => l.TextContent.Contains("电话"))
            .Closest("div[blazor\\:onmousedown]")!.MouseDown());
        ClickInDialog("保存并创建记录");

        panel.WaitForAssertion(() =>
        {
            var cells = panel.FindAll("tbody tr td").Select(td => td.TextContent.Trim()).ToList();
            // The first cell holds the record time: the date, a space, then more text.
            Assert.StartsWith("2025-03-01 ", cells[0]);
            Assert.Equal("随访记录：随访方式：电话", cells[1]);
        });
        using var db = CreateDb();
        // The chosen date is stored as the sub card's record_time; the save callback names card
        // Sample('4', 22).
        Assert.Equal(new DateTime(2025, 3, 1), db.form_sub_card.Single().record_time!.Value.Date);
        Assert.Equal(Sample('4', 22), Assert.Single(_saved).CardId);
    }
}
