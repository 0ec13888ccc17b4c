/*
 * Drives DorrinorFormSetIndex, the component a host places, through the seeded sample event as an
 * administrator. It checks loading on PC and Phone, answer storage, submit and review status
 * changes, read-only states, a linker rule and card layouts. RenderIndex wraps the index in
 * permission cascades and captures the IFormsetService it reports through OnFormSetServiceChanged
 * into _service, which the tests then use to read and set answers. The MudBlazor providers are
 * rendered only on the first RenderIndex call, and _dialogs keeps the dialog provider so later
 * confirmation dialogs can be found in it. EventStatus reads the event row straight from the
 * database to see what submit and approval stored.
 */
using AngleSharp.Dom;
using Dorrinor.Core.FormSetDC;
using Dorrinor.FormSetLib.Components.Display;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.FormSetLib.Slot.FormEngine;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;

namespace Dorrinor.FormSetLib.Tests;

/// <summary>
/// 从宿主放置的 DorrinorFormSetIndex 开始填写示例事件
/// </summary>
public class FormSetTests : LibraryTestContext
{
    /// <summary>
    /// The index takes the event id as a string; Sample('7', 1) gives
    /// 77777777-0000-0000-0000-000000000001.
    /// </summary>
    private static readonly string EventId = Sample('7', 1).ToString();
    /// <summary>
    /// Set by the OnFormSetServiceChanged callback and null until the rendered index has loaded its
    /// form set, which RenderIndex waits for.
    /// </summary>
    private IFormsetService? _service;
    /// <summary>
    /// Kept from the first RenderIndex call so confirm dialogs opened by any later render can be
    /// found in its markup.
    /// </summary>
    private IRenderedComponent<MudDialogProvider>? _dialogs;

    /// <summary>
    /// Seeds the sample data and gives the stub user the system administrator role name, which the
    /// debug chips and form set id checks depend on.
    /// </summary>
    public FormSetTests() : base(new() { ["DorrinorStubs:User:Name"] = "admin", ["DorrinorStubs:User:RoleName"] = "系统管理员" }, seedSample: true)
    {
        // Supplies the cascading authentication state the rendered components consume.
        Services.AddCascadingAuthenticationState();
    }

    /// <summary>
    /// Returns only after the service has been reported and at least one question element exists;
    /// onSubmit is wrapped so a null callback still gives the component a handler.
    /// </summary>
    private IRenderedComponent<DorrinorFormSetIndex> RenderIndex(AdaptiveDeviceType device, string eventId, Action? onSubmit = null)
    {
        // Providers are rendered once, so a second call in the same test does not render another
        // set of them.
        if (_dialogs == null)
        {
            Render<MudPopoverProvider>();
            Render<MudSnackbarProvider>();
            _dialogs = Render<MudDialogProvider>();
        }
        // HasEntryPermission comes from a named bool cascade and HasCheckPermission from a
        // cascading value, both true; FindComponent then returns the inner index rather than the
        // wrapper.
        var index = Render<CascadingValue<bool>>(p => p
            .Add(c => c.Name, "HasEntryPermission").Add(c => c.Value, true)
            .AddChildContent<DorrinorFormSetIndex>(i => i
                .AddCascadingValue("HasCheckPermission", true)
                .Add(x => x.Patient_event_id, eventId)
                .Add(x => x.AdaptiveDeviceType, device)
                .Add(x => x.OnFormSetServiceChanged, (IFormsetService s) => _service = s)
                .Add(x => x.OnSubmit, () => onSubmit?.Invoke())))
            .FindComponent<DorrinorFormSetIndex>();
        // A caller that renders a second time must clear _service first, or this wait would pass
        // on the previous render's service.
        index.WaitForAssertion(() => Assert.NotNull(_service));
        index.WaitForElement("[id^=question-]"); // 表单已渲染出题目
        return index;
    }

    /// <summary>
    /// A new context per call sees what the component has saved rather than a tracked entity.
    /// </summary>
    private string EventStatus()
    {
        using var db = CreateDb();
        return db.patient_event.Single(e => e.id == Sample('7', 1)).event_status!;
    }

    [Fact]
    public void Index_loads_the_event_for_PC_and_Phone_and_alerts_on_a_bad_event()
    {
        // On PC the three form names must appear, and the page must be built from a single
        // DorrinorFormSetPC.
        var pc = RenderIndex(AdaptiveDeviceType.PC, EventId);
        pc.WaitForAssertion(() =>
        {
            Assert.Contains("基本信息", pc.Markup);
            Assert.Contains("手术信息", pc.Markup);
            Assert.Contains("人口学资料", pc.Markup);
        });
        Assert.Single(pc.FindComponents<DorrinorFormSetPC>());
        // 系统管理员能看到调试信息:表单集 id 与表单中被规则隐藏的题目(吸烟详情卡片的两题与妊娠情况)
        Assert.Contains(Sample('2', 1).ToString(), pc.Markup);
        // Exactly one chip may contain the hidden-question label; the wait lets the rules settle
        // after the first render.
        pc.WaitForAssertion(() => Assert.Contains("隐藏题目: 3", pc.FindAll(".mud-chip").Single(c => c.TextContent.Contains("隐藏题目")).TextContent));

        // Cleared so the wait inside RenderIndex proves the Phone render reported its own service.
        _service = null;
        var phone = RenderIndex(AdaptiveDeviceType.Phone, EventId);
        Assert.Single(phone.FindComponents<DorrinorFormSetPhone>());
        phone.WaitForAssertion(() => Assert.Contains("姓名", phone.Markup));

        // A random Guid matches no event, so the index, rendered here without the permission
        // cascades, must show its load-failure alert.
        var bad = Render<DorrinorFormSetIndex>(p => p.Add(x => x.Patient_event_id, Guid.NewGuid().ToString()).Add(x => x.AdaptiveDeviceType, AdaptiveDeviceType.PC));
        bad.WaitForAssertion(() => Assert.Contains("加载表单集失败", bad.Find(".mud-alert").TextContent));
    }

    [Fact]
    public void Answering_a_question_in_the_form_changes_the_completion_and_survives_a_reload()
    {
        var pc = RenderIndex(AdaptiveDeviceType.PC, EventId);
        // The completion display of form Sample('3', 1) is checked at 0% before any input.
        var completion = pc.FindComponents<CompletionPercentageDisplay>().First(c => c.Instance.FormId == Sample('3', 1));
        Assert.Equal("0%", completion.Find(".completion-rate").TextContent);

        // Input followed by Blur mimics a user finishing the field.
        var input = pc.WaitForElement($"#question-{Sample('5', 1)} input");
        input.Input("张三");
        input.Blur();

        pc.WaitForAssertion(() => Assert.NotEqual("0%", completion.Find(".completion-rate").TextContent));
        // A new service from the factory loads from the database, so the value proves the answer
        // was stored and not only held by the rendered service.
        var reloaded = Services.GetRequiredService<FormSetServiceFactory>().CreateAsync(Sample('7', 1)).GetAwaiter().GetResult()!;
        var name = reloaded.FormSet.form_question.Single(q => q.id == Sample('5', 1));
        Assert.Equal("张三", reloaded.GetQuestionValue(name, null));
    }

    [Fact]
    public async Task Submit_is_blocked_by_an_empty_required_question_then_moves_the_event_to_pending_review_and_approval_locks_it()
    {
        var pc = RenderIndex(AdaptiveDeviceType.PC, EventId);
        // A local function, so each click finds the current button after rerenders.
        IElement SubmitButton() => pc.FindAll("button").First(b => b.TextContent.Trim() == "提交");

        // With required questions still unanswered, submit leaves the event status at 进行中.
        SubmitButton().Click();
        Assert.Equal("进行中", EventStatus());

        // Fills every unanswered required question with a value shaped for its data type: a date
        // for 日期, a one-item list for 选择, text otherwise.
        foreach (var question in _service!.GetNoAnswerRequiredQuestionList())
        {
            object value = question.data_type switch { "日期" => DateTime.Today, "选择" => new List<string> { "男" }, _ => "张三" };
            // Runs on the renderer's dispatcher so the component updates happen on its
            // synchronization context.
            await pc.InvokeAsync(() => _service.SetQuestionValue(question, value));
        }
        Assert.Empty(_service.GetNoAnswerRequiredQuestionList());

        // This submit opens a confirmation dialog instead of changing the status directly;
        // confirming with 确定 moves the event to 待审核.
        await pc.InvokeAsync(() => SubmitButton().Click());
        _dialogs!.WaitForAssertion(() => Assert.Contains("确定要提交此表单吗", _dialogs.Markup));
        await _dialogs!.InvokeAsync(() => _dialogs.FindAll("button").First(b => b.TextContent.Trim() == "确定").Click());
        // EventStatus opens a new context on every poll, so the wait ends once the save is in the
        // database.
        pc.WaitForAssertion(() => Assert.Equal("待审核", EventStatus()));

        // 没有高级审查权限的审核员通过后,事件只读:数值题的输入框也随之禁用
        await pc.InvokeAsync(() => pc.FindAll("button").First(b => b.TextContent.Trim() == "审核通过").Click());
        _dialogs!.WaitForAssertion(() => Assert.Contains("确定要通过此表单的审核吗", _dialogs.Markup));
        await _dialogs.InvokeAsync(() => _dialogs.FindAll("button").First(b => b.TextContent.Trim() == "确定").Click());
        // After approval, the input of number question Sample('5', 3) must carry the disabled
        // attribute.
        pc.WaitForAssertion(() => Assert.True(pc.Find($"#question-{Sample('5', 3)} input").HasAttribute("disabled")));
    }

    [Fact]
    public void An_archived_event_is_read_only()
    {
        // The status is written before rendering so the index loads the event already archived.
        using (var db = CreateDb())
        {
            db.patient_event.Single(e => e.id == Sample('7', 1)).event_status = "已归档";
            db.SaveChanges();
        }
        var pc = RenderIndex(AdaptiveDeviceType.PC, EventId);

        // Archived means disabled inputs and no 提交 button at all.
        Assert.True(pc.WaitForElement($"#question-{Sample('5', 1)} input").HasAttribute("disabled"));
        Assert.DoesNotContain(pc.FindAll("button"), b => b.TextContent.Trim() == "提交");
    }

    [Fact]
    public void Phone_submit_raises_OnSubmit_only_when_required_questions_are_answered()
    {
        // Counts OnSubmit calls made through RenderIndex's onSubmit wrapper.
        var submitted = 0;
        var phone = RenderIndex(AdaptiveDeviceType.Phone, EventId, () => submitted++);
        IElement SubmitButton() => phone.FindAll("button").First(b => b.TextContent.Trim() == "提交");

        // On Phone, unanswered required questions keep submit from calling OnSubmit; later in this
        // test no dialog is clicked before the call is expected.
        SubmitButton().Click();
        Assert.Equal(0, submitted);

        foreach (var question in _service!.GetNoAnswerRequiredQuestionList())
        {
            object value = question.data_type switch { "日期" => DateTime.Today, "选择" => new List<string> { "男" }, _ => "张三" };
            // Blocks on the dispatcher call because this test method is not async.
            phone.InvokeAsync(() => _service.SetQuestionValue(question, value)).GetAwaiter().GetResult();
        }
        SubmitButton().Click();
        phone.WaitForAssertion(() => Assert.Equal(1, submitted));
    }

    [Fact]
    public void Linker_rule_shows_the_smoking_card_only_while_yes_is_chosen()
    {
        // The smoking detail card is hidden until question 7 is answered 是.
        var pc = RenderIndex(AdaptiveDeviceType.PC, EventId);
        Assert.DoesNotContain("吸烟详情", pc.Markup);

        // The option reacts to mousedown on the wrapper div that RadioOf finds.
        RadioOf(pc, 7, "是").MouseDown();
        pc.WaitForAssertion(() => Assert.Contains("吸烟详情", pc.Markup));

        RadioOf(pc, 7, "否").MouseDown();
        pc.WaitForAssertion(() => Assert.DoesNotContain("吸烟详情", pc.Markup));
    }

    /// <summary>
    /// Finds the label containing the option text under one question and climbs to the nearest div
    /// that has a Blazor onmousedown handler; the escaped colon lets the attribute name
    /// blazor:onmousedown pass as a CSS selector.
    /// </summary>
    private static IElement RadioOf(IRenderedComponent<DorrinorFormSetIndex> pc, int question, string option)
        => pc.FindAll($"#question-{Sample('5', question)} label").First(l => l.TextContent.Contains(option)).Closest("div[blazor\\:onmousedown]")!;

    [Fact]
    public void Normal_card_shows_its_tip_collapses_and_lays_two_questions_inline()
    {
        var pc = RenderIndex(AdaptiveDeviceType.PC, EventId);
        // Card Sample('4', 1) is a normal card whose header carries its tip text.
        var card = pc.FindComponents<DorrinorFormCard>().First(c => c.Instance.Card.id == Sample('4', 1));
        Assert.Contains("请如实填写患者基本信息", card.Find(".my-card-header").TextContent);

        // Clicking the header collapses the card, so the div right after the header gets a style
        // beginning with display: none.
        card.Find(".my-card-header").Click();
        Assert.StartsWith("display: none", card.Find(".my-card-header + div").GetAttribute("style"));

        // Card Sample('4', 9) lays two questions on one line with a ~ separator between them.
        var inline = pc.FindComponents<DorrinorFormCard>().First(c => c.Instance.Card.id == Sample('4', 9)).Find(".dorrinor-inline-question-group");
        Assert.Equal(2, inline.QuerySelectorAll("[id^=question-]").Length);
        Assert.Equal("~", inline.QuerySelector(".dorrinor-inline-question-separator")!.TextContent);
    }

    [Fact]
    public void Table_card_renders_a_question_per_cell_and_alerts_on_a_bad_parameter()
    {
        var pc = RenderIndex(AdaptiveDeviceType.PC, EventId);
        // Single requires exactly one table card in the sample form, and it must hold four
        // question cells.
        var table = pc.FindComponents<DorrinorFormCardTable>().Single();
        Assert.Equal(4, table.FindAll("[id^=question-]").Count);
        Assert.Contains("收缩压", table.Markup);
        Assert.Contains("右臂", table.Markup);

        // Breaks the parameter JSON on the live service's card entity; no save is called, so only
        // the in-memory entity changes.
        var card = _service!.FormSet.form_card.Single(c => c.id == Sample('4', 3));
        card.parameter = "{不是 JSON";
        // Rendered alone under the FormSetService cascade, the table card must show its
        // configuration error text.
        var broken = Render<CascadingValue<IFormsetService>>(p => p
            .Add(c => c.Name, "FormSetService").Add(c => c.Value, _service)
            .AddChildContent<DorrinorFormCardTable>(t => t.Add(x => x.Card, card)));
        Assert.Contains("表格配置错误", broken.Markup);
    }
}
