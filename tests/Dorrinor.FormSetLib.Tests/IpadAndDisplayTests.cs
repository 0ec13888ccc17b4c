/*
 * Covers the iPad entry components and the read-only displays for the sample event. The
 * constructor renders the MudBlazor providers and builds one IFormsetService from
 * FormSetServiceFactory. RenderIpad passes that service down as the cascading value named
 * FormSetService, together with a form, a target card and a submit callback, for
 * DorrinorFormFormForIpad and DorrinorFormFormForIpadSingle. Answer writes through the same
 * service, and FormDataDisplay and FormDataAIDisplay, which take only the event id, are expected
 * to show those answers. The AI tests switch the summary feature on through Configuration and read
 * form_ai_summary_cache rows from fresh database contexts.
 */
using AngleSharp.Dom;
using Dorrinor.Core.FormSetDC;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.FormSetLib.Slot.Display;
using Dorrinor.FormSetLib.Slot.FormEngine;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;

namespace Dorrinor.FormSetLib.Tests;

/// <summary>
/// iPad 入口(宿主经工厂建服务并以 "FormSetService" 级联)与只读展示,都用示例事件
/// </summary>
public class IpadAndDisplayTests : LibraryTestContext
{
    /// <summary>
    /// Held as a Guid because the factory, the displays and the cache rows all take a Guid.
    /// </summary>
    private static readonly Guid EventId = Sample('7', 1);
    /// <summary>
    /// Built once in the constructor; every helper and answer in a test shares this instance.
    /// </summary>
    private readonly IFormsetService _service;
    private readonly IRenderedComponent<MudSnackbarProvider> _snackbar;
    private readonly IRenderedComponent<MudDialogProvider> _dialogs;

    public IpadAndDisplayTests() : base(seedSample: true)
    {
        Render<MudPopoverProvider>();
        _snackbar = Render<MudSnackbarProvider>();
        _dialogs = Render<MudDialogProvider>();
        // Blocks on CreateAsync because a constructor cannot await; the null-forgiving operator
        // assumes the seeded event is found.
        _service = Services.GetRequiredService<FormSetServiceFactory>().CreateAsync(EventId).GetAwaiter().GetResult()!;
    }

    /// <summary>
    /// Returns the entity from the service's loaded form set, so a change such as is_required =
    /// true affects what the rendered forms check.
    /// </summary>
    private form_question Question(int number) => _service.FormSet.form_question.Single(q => q.id == Sample('5', number));

    /// <summary>
    /// subCardId stays null for ordinary questions; for a record inside a repeating card it is the
    /// id AddSubCard returned.
    /// </summary>
    private Task Answer(int question, object? value, Guid? subCardId = null) => _service.SetQuestionValue(Question(question), value, subCardId);

    /// <summary>像示例的 iPad 页那样:服务以 "FormSetService" 级联,目标卡片取自查询参数</summary>
    private IRenderedComponent<CascadingValue<IFormsetService>> RenderIpad<TForm>(int card, Action onSubmit) where TForm : IComponent
    {
        // The form is the one whose cards include the target card; Single fails if no form or more
        // than one form holds it.
        var cardId = Sample('4', card);
        var form = _service.FormSet.form_form.Single(f => f.form_card.Any(c => c.id == cardId));
        return Render<CascadingValue<IFormsetService>>(p => p
            .Add(c => c.Name, "FormSetService").Add(c => c.Value, _service)
            .AddChildContent(b =>
            {
                // TForm is a type parameter, so the component is built with a RenderTreeBuilder
                // and its parameters are passed by name, with fixed sequence numbers 0 to 4.
                b.OpenComponent<TForm>(0);
                b.AddComponentParameter(1, "Form", form);
                b.AddComponentParameter(2, "TargetCardId", cardId);
                // Both iPad components are rendered with the Phone device type.
                b.AddComponentParameter(3, "AdaptiveDeviceType", AdaptiveDeviceType.Phone);
                // Wraps the plain Action as an EventCallback with this test context as receiver.
                b.AddComponentParameter(4, "OnSubmit", EventCallback.Factory.Create(this, onSubmit));
                b.CloseComponent();
            }));
    }

    /// <summary>
    /// Matches the button whose trimmed text equals the label exactly; First throws if there is
    /// none.
    /// </summary>
    private static IElement Button<T>(IRenderedComponent<T> cut, string text) where T : IComponent => cut.FindAll("button").First(b => b.TextContent.Trim() == text);

    /// <summary>
    /// Input followed by Blur, the way a user leaves a text field.
    /// </summary>
    private static void TypeText<T>(IRenderedComponent<T> cut, int question, string text) where T : IComponent
    {
        var input = cut.Find($"#question-{Sample('5', question)} input");
        input.Input(text);
        input.Blur();
    }

    [Fact]
    public async Task Ipad_form_renders_only_the_target_card_and_submits_once_the_required_questions_are_answered()
    {
        // Setting up the module lets the test verify scrollToElement later, which loose mode alone
        // would accept without recording a planned call.
        var helpers = JSInterop.SetupModule("./_content/Dorrinor.FormSetLib/js/dorrinor-form-helpers.js");
        Question(3).is_required = true; // 身高:必填的数值题,0 也是答案
        var submitted = 0;
        var cut = RenderIpad<DorrinorFormFormForIpad>(1, () => submitted++);
        cut.WaitForElement($"#question-{Sample('5', 1)} input");
        Assert.Empty(cut.FindAll($"#question-{Sample('5', 18)}")); // 病史卡片的题目不在
        Assert.Empty(cut.FindAll($"#question-{Sample('5', 27)}")); // 另一表单的题目不在

        // With 姓名 empty, submit is refused: OnSubmit is not called, the snackbar names the
        // question and the page scrolls to it.
        Button(cut, "提交").Click();
        Assert.Equal(0, submitted);
        _snackbar.WaitForAssertion(() => Assert.Contains("请填写必填题：【姓名】", _snackbar.Markup));
        // VerifyInvoke requires the scroll call, and Single requires exactly one argument, the
        // question-<guid> element id.
        Assert.Equal($"question-{Sample('5', 1)}", helpers.VerifyInvoke("scrollToElement").Arguments.Single());

        TypeText(cut, 1, "张三");
        // Chooses 男 for question 6 the way a user does, by mousedown on the option's handler div.
        cut.FindAll($"#question-{Sample('5', 6)} label").First(l => l.TextContent.Contains('男')).Closest("div[blazor\\:onmousedown]")!.MouseDown();
        await cut.InvokeAsync(() => Answer(5, new DateTime(1980, 5, 1)));
        // 0m answers the required height question, and submit then succeeds.
        await cut.InvokeAsync(() => Answer(3, 0m));
        Button(cut, "提交").Click();
        cut.WaitForAssertion(() => Assert.Equal(1, submitted));

        // 答案已存库:PC 页新建的服务读得到
        var reloaded = (await Services.GetRequiredService<FormSetServiceFactory>().CreateAsync(EventId))!;
        Assert.Equal("张三", reloaded.GetQuestionValue(Question(1)));
        // Choice answers are read back as a List<string>, here with one element.
        Assert.Equal(["男"], (List<string>)reloaded.GetQuestionValue(Question(6))!);
    }

    [Fact]
    public async Task Wizard_next_refuses_an_empty_required_question_and_moves_on_after_an_answer()
    {
        // The wizard shows one question at a time, and its progress text starts with the current
        // question number.
        var cut = RenderIpad<DorrinorFormFormForIpadSingle>(1, () => { });
        string Progress() => cut.Find(".progress-text").TextContent.Trim();
        // Waited for because the first question appears only after the component has loaded.
        cut.WaitForAssertion(() => Assert.StartsWith("第 1 题", Progress()));

        // Next with an empty required question stays on question 1 and raises the same snackbar as
        // the full iPad form.
        Button(cut, "下一步").Click();
        cut.WaitForAssertion(() => Assert.StartsWith("第 1 题", Progress()));
        _snackbar.WaitForAssertion(() => Assert.Contains("请填写必填题：【姓名】", _snackbar.Markup));

        TypeText(cut, 1, "张三");
        Button(cut, "下一步").Click();
        cut.WaitForAssertion(() => Assert.StartsWith("第 2 题", Progress()));
        // 第 2 题(个人主页)是它自己的组件,不带上一题的值
        Assert.DoesNotContain("张三", cut.Find($"#question-{Sample('5', 2)}").TextContent);

        // Going back shows the earlier input still holding the typed value.
        Button(cut, "返回上一题").Click();
        cut.WaitForAssertion(() => Assert.StartsWith("第 1 题", Progress()));
        Assert.Equal("张三", cut.Find($"#question-{Sample('5', 1)} input").GetAttribute("value"));

        // 必填的数值题(身高)答 0 也算已答
        Question(3).is_required = true;
        // is_required is set on the shared entity after render and still takes effect, so 0m must
        // count as an answer for the steps below to pass.
        await cut.InvokeAsync(() => Answer(3, 0m));
        // Three Next clicks move from question 1 to question 4, each step waited for.
        foreach (var next in new[] { "第 2 题", "第 3 题", "第 4 题" })
        {
            Button(cut, "下一步").Click();
            cut.WaitForAssertion(() => Assert.StartsWith(next, Progress()));
        }
    }

    [Fact]
    public async Task FormDataDisplay_shows_the_answers_per_form_and_no_data_for_an_empty_event()
    {
        // The unanswered event must show two 暂无数据 alerts under the FollowupPhone source.
        var empty = Render<FormDataDisplay>(p => p.Add(x => x.PatientEventId, EventId).Add(x => x.Source, "FollowupPhone"));
        empty.WaitForAssertion(() => Assert.Equal(2, empty.FindAll(".mud-alert").Count(a => a.TextContent.Contains("暂无数据"))));

        // After one stored answer, only the form holding it is listed.
        await Answer(1, "张三");
        var cut = Render<FormDataDisplay>(p => p.Add(x => x.PatientEventId, EventId));
        cut.WaitForAssertion(() => Assert.Contains("张三", cut.Find(".custom-card-content").TextContent));
        // Only that form's title is rendered.
        Assert.Equal(["基本信息"], cut.FindAll(".custom-card-title").Select(t => t.TextContent));

        // The FollowupPhone source shows answers in a phone card without form titles.
        var phone = Render<FormDataDisplay>(p => p.Add(x => x.PatientEventId, EventId).Add(x => x.Source, "FollowupPhone"));
        phone.WaitForAssertion(() => Assert.Contains("张三", phone.Find(".custom-card-phone").TextContent));
        Assert.Empty(phone.FindAll(".custom-card-title"));
    }

    [Fact]
    public async Task FormDataDisplay_lists_each_record_of_a_multiple_card_and_opens_the_preview_from_a_thumbnail()
    {
        // Each pass adds a record to repeating card Sample('4', 22) and answers question 22 inside
        // it, so there are two records.
        foreach (var way in new[] { "电话", "门诊" })
            await Answer(22, new List<string> { way }, await _service.AddSubCard(Sample('4', 22)));
        // Of the three stored names only two end in image extensions, so two thumbnails are
        // expected.
        await Answer(17, new List<string> { "a1_证件.png", "b2_说明.pdf", "c3_背面.jpg" });

        var cut = Render<FormDataDisplay>(p => p.Add(x => x.PatientEventId, EventId));
        cut.WaitForAssertion(() => Assert.Equal(["记录 1", "记录 2"], cut.FindAll(".custom-card-instance-title").Select(t => t.TextContent)));
        Assert.Contains("随访方式：门诊", cut.FindAll(".custom-card-instance")[1].TextContent);
        Assert.Equal(2, cut.FindAll("img.file-preview-image").Count);

        // Clicking the second thumbnail opens the preview at 2 of 2, and its src is the file name
        // under /uploads/.
        cut.FindAll("img.file-preview-image")[1].Click();
        _dialogs.WaitForAssertion(() => Assert.Contains("图片预览 (2/2)", _dialogs.Markup));
        Assert.Equal("/uploads/c3_背面.jpg", _dialogs.Find("img.image-preview-image").GetAttribute("src"));
    }

    /// <summary>
    /// Writes the FormAI settings into the shared in-memory configuration; components rendered
    /// after this call are the ones expected to use them.
    /// </summary>
    private void EnableAI(string provider)
    {
        Configuration["FormAI:Enabled"] = "true";
        Configuration["FormAI:Provider"] = provider;
        Configuration["FormAI:SystemPrompt"] = "概括病例";
        Configuration["FormAI:Ollama:ModelName"] = "qwen2.5:7b";
    }

    /// <summary>
    /// Waits until the markdown area contains the expected text, whether it was generated or came
    /// from the cache.
    /// </summary>
    private IRenderedComponent<FormDataAIDisplay> RenderSummary(string expected)
    {
        var cut = Render<FormDataAIDisplay>(p => p.Add(x => x.PatientEventId, EventId));
        cut.WaitForAssertion(() => Assert.Contains(expected, cut.Find(".markdown-content").TextContent));
        return cut;
    }

    /// <summary>摘要流完之后才存缓存:等到缓存行含有 <paramref name="expected"/></summary>
    private form_ai_summary_cache CacheRow(IRenderedComponent<FormDataAIDisplay> cut, string expected)
    {
        // A new context on every poll sees the row once it has been saved; SingleOrDefault also
        // requires that the event has at most one cache row.
        form_ai_summary_cache? row = null;
        cut.WaitForAssertion(() =>
        {
            using var db = CreateDb();
            row = db.form_ai_summary_cache.SingleOrDefault(c => c.patient_event_id == EventId);
            Assert.Contains(expected, row?.summary_content);
        });
        return row!;
    }

    [Fact]
    public async Task FormDataAIDisplay_caches_the_summary_reuses_it_while_the_answers_are_unchanged_and_renews_it_after_a_change()
    {
        EnableAI("Ollama");
        await Answer(1, "张三");
        // The first render generates the summary and stores a cache row with a raw_data_hash.
        var first = CacheRow(RenderSummary("张三"), "张三");

        using (var db = CreateDb())
        {
            // Overwrites the cached text, so the next render can show it only by reusing the cache
            // instead of generating again.
            db.form_ai_summary_cache.Single().summary_content = "## 缓存中的摘要";
            await db.SaveChangesAsync();
        }
        RenderSummary("缓存中的摘要");

        // After the answer changes, the new summary contains the new value and the stored hash
        // differs from the first one.
        await Answer(1, "李四");
        var renewed = CacheRow(RenderSummary("李四"), "李四");
        Assert.NotEqual(first.raw_data_hash, renewed.raw_data_hash);
    }

    [Fact]
    public async Task FormDataAIDisplay_shows_the_plain_display_when_off_and_a_retry_when_the_provider_has_no_key()
    {
        await Answer(1, "张三");
        // With FormAI not enabled, the component shows the plain FormDataDisplay and never
        // mentions a summary.
        var off = Render<FormDataAIDisplay>(p => p.Add(x => x.PatientEventId, EventId));
        off.WaitForAssertion(() => Assert.Contains("张三", off.FindComponent<FormDataDisplay>().Markup));
        Assert.DoesNotContain("摘要", off.Markup);

        // The Aliyun provider without AliyunConfig:ApiKey ends in the failure message with a 重试
        // button.
        EnableAI("Aliyun");
        var cut = Render<FormDataAIDisplay>(p => p.Add(x => x.PatientEventId, EventId));
        cut.WaitForAssertion(() => Assert.Contains("摘要生成失败", cut.Markup));

        // The key is added to the same configuration before the retry, and the retry then succeeds
        // and caches the model name it used.
        Configuration["AliyunConfig:ApiKey"] = "sk-test";
        Button(cut, "重试").Click();
        cut.WaitForAssertion(() => Assert.Contains("张三", cut.Find(".markdown-content").TextContent));
        Assert.Equal("qwen-plus-latest", CacheRow(cut, "张三").model_name);

        // The 原始数据 toggle switches to the raw view, which is a FormDataDisplay.
        cut.FindAll(".toggle-btn").Single(t => t.TextContent.Contains("原始数据")).Click();
        cut.WaitForAssertion(() => Assert.Contains("张三", cut.FindComponent<FormDataDisplay>().Markup));
    }
}
