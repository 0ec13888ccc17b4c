/*
 * Renders one form question by choosing a concrete child component from the question's data_type
 * text and passing it the question, device type and table flag. Nothing is rendered while Question
 * is null. Any data_type outside the six handled values shows a warning alert with the raw type
 * instead of an input. The lifecycle overrides only delegate to the base class.
 */
#pragma warning disable LOGGING001, LOGGING002, LOGGING003, LOGGING004, LOGGING005, LOGGING006, LOGGING007, LOGGING008, LOGGING009, LOGGING010, LOGGING011
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace Dorrinor.FormSetLib.Components;

/// <summary>
/// 动态问题组件
/// </summary>
public class DorrinorFormQuestionForIpad : Base, IAsyncDisposable
{
    /// <summary>
    /// 填报/显示窗体服务
    /// </summary>
    [CascadingParameter(Name = nameof(FormSetService))]
    [EditorRequired]
    public IFormsetService FormSetService { get; set; } = default!;

    /// <summary>
    /// 问题
    /// </summary>
    [Parameter]
    [EditorRequired]
    public form_question? Question { get; set; }

    /// <summary>
    /// 父组件刷新回调
    /// </summary>
    [Parameter]
    public EventCallback OnParentRefresh { get; set; }

    /// <summary>
    /// 是否为同级最后一个子节点
    /// </summary>
    [Parameter]
    public bool IsLastChild { get; set; }

    /// <summary>
    /// 所属层级
    /// </summary>
    [Parameter]
    public int HierarchyLevel { get; set; }

    /// <summary>
    /// 适配设备类型
    /// </summary>
    [Parameter]
    public AdaptiveDeviceType AdaptiveDeviceType { get; set; }

    /// <summary>
    /// 是否在JFrameColumns的Table中
    /// </summary>
    [Parameter]
    public bool IsInTable { get; set; } = false;

    [Inject]
    private ILogger<DorrinorFormQuestionForIpad> _logger { get; set; } = default!;

    [Inject]
    private ILoggerFactory inj_loggerFactory { get; set; } = default!;

    [Inject]
    private IJSRuntime inj_jsRuntime { get; set; } = default!;

    [Inject]
    private ISnackbar inj_snackbar { get; set; } = default!;

    [Inject]
    private IDialogService inj_dialogService { get; set; } = default!;

    [Inject]
    private IStaticDataService inj_staticDataService { get; set; } = default!;

    [Inject]
    private IConfiguration inj_configuration { get; set; } = default!;

    [Inject]
    private IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Reading Question into a local once lets the null check narrow it, and the ChildContent
        // lambda below captures this same instance rather than reading the property again when the
        // fragment runs.
        var question = Question;
        if (question is null)
            return;

        builder.OpenElement(0, "div");
        // The id is built from the question id, so question id 42 yields "question-42", giving
        // each rendered question a distinct element id.
        builder.AddAttribute(1, "id", $"question-{question.id}");
        builder.AddAttribute(2, "class", "question-container");
        // Matching is exact and case-sensitive against these literal strings; a null or unmatched
        // data_type falls through to the default branch.
        switch (question.data_type)
        {
            case "文本":
                // Start sequences are spaced four apart because RenderQuestionComponent uses
                // sequence through sequence + 3; here 3 to 6, the next case 7 to 10, and the last
                // case 23 to 26, leaving 27 onward for the alert so no two frames share a sequence
                // number.
                RenderQuestionComponent<DorrinorFormQuestionTextForIpad>(builder, 3);
                break;
            case "数值":
                RenderQuestionComponent<DorrinorFormQuestionNumberForIpad>(builder, 7);
                break;
            case "选择":
                RenderQuestionComponent<DorrinorFormQuestionSelectForIpad>(builder, 11);
                break;
            case "日期":
                RenderQuestionComponent<DorrinorFormQuestionDateForIpad>(builder, 15);
                break;
            case "文件":
                RenderQuestionComponent<DorrinorFormQuestionFileForIpad>(builder, 19);
                break;
            case "耗材":
                RenderQuestionComponent<DorrinorFormQuestionConsumableForIpad>(builder, 23);
                break;
            default:
                builder.OpenComponent<MudAlert>(27);
                builder.AddComponentParameter(28, "Severity", Severity.Warning);
                builder.AddComponentParameter(29, "Elevation", 2);
                builder.AddComponentParameter(30, "Class", "my-2");
                // The fragment adds a fixed label followed by the unhandled data_type value as
                // text content.
                builder.AddComponentParameter(31, "ChildContent", (RenderFragment)(content =>
                {
                    content.AddMarkupContent(32, "\n暂不支持的问题类型：");
                    content.AddContent(33, question.data_type);
                }));
                builder.CloseComponent();
                break;
        }
        builder.CloseElement();
    }

    /// <summary>
    /// 渲染具体类型的问题组件
    /// </summary>
    private void RenderQuestionComponent<TComponent>(RenderTreeBuilder builder, int sequence) where TComponent : IComponent
    {
        builder.OpenComponent<TComponent>(sequence);
        // Parameters are named with nameof, so every child component must declare public
        // parameters named Question, AdaptiveDeviceType and IsInTable; Blazor throws at render
        // time if a supplied parameter has no matching property.
        builder.AddComponentParameter(sequence + 1, nameof(Question), Question);
        builder.AddComponentParameter(sequence + 2, nameof(AdaptiveDeviceType), AdaptiveDeviceType);
        builder.AddComponentParameter(sequence + 3, nameof(IsInTable), IsInTable);
        builder.CloseComponent();
    }

    /// <summary>
    /// Adds no logic of its own; page initialization is left entirely to the base implementation.
    /// </summary>
    protected override async Task OnPageInitializedAsync()
    {
        await base.OnPageInitializedAsync();
    }

    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        return base.OnAfterRenderAsync(firstRender);
    }

    /// <summary>
    /// Disposal is left to the base implementation, which this class reaches through
    /// IAsyncDisposable.
    /// </summary>
    protected override async Task OnPageDisposedAsync()
    {
        await base.OnPageDisposedAsync();
    }
}
#pragma warning restore
