/*
 * Renders one form question by picking an editor component from the question's data_type. Each
 * editor receives the question, the device layout type and the in-table flag. The output is
 * wrapped in a div whose id is built from the question id. A data_type with no matching case shows
 * a warning alert with the raw type instead of an editor.
 */
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.JsViewDC;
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

public class DorrinorFormQuestion : Base, IAsyncDisposable
{
    [CascadingParameter(Name = "FormSetService"), EditorRequired]
    public IFormsetService FormSetService { get; set; }

    [Parameter, EditorRequired]
    public form_question Question { get; set; }

    #region 问题卡骨架返回事件

    [Parameter]
    public EventCallback OnParentRefresh { get; set; }
    #endregion


    [Parameter]
    public bool IsLastChild { get; set; }

    [Parameter]
    public int HierarchyLevel { get; set; }

    [Parameter]
    public AdaptiveDeviceType AdaptiveDeviceType { get; set; }

    /// <summary>
    /// Forwarded unchanged to whichever editor is chosen, and false when the parent does not set
    /// it.
    /// </summary>
    [Parameter]
    public bool IsInTable { get; set; } = false;

    [Inject] ILogger<DorrinorFormQuestion> _logger { get; set; }

    [Inject] ILoggerFactory inj_loggerFactory { get; set; }

    [Inject] IJSRuntime inj_jsRuntime { get; set; }

    [Inject] ISnackbar inj_snackbar { get; set; }

    [Inject] IDialogService inj_dialogService { get; set; }

    [Inject] IStaticDataService inj_staticDataService { get; set; }

    [Inject] IConfiguration inj_configuration { get; set; }

    [Inject] IDbContextFactory<CubeDbContext> ContextFactory { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A null Question renders nothing, not even the wrapper div.
        if (Question is null)
            return;

        builder.OpenElement(0, "div");
        // The id is "question-" followed by Question.id, so each question's element can be found
        // by its id.
        builder.AddAttribute(1, "id", $"question-{Question.id}");
        // display: contents drops the wrapper's own box, so the editor is laid out as if it were a
        // direct child of the surrounding element.
        builder.AddAttribute(2, "style", "display: contents;");

        // Exact string match: each of the six cases selects one editor, and null or any other
        // value goes to the default branch.
        switch (Question.data_type)
        {
            case "文本":
                // Each branch has its own sequence numbers, so a change of data_type makes the
                // renderer replace the editor rather than reuse the old one.
                builder.OpenComponent<DorrinorFormQuestionText>(3);
                builder.AddComponentParameter(4, "Question", Question);
                builder.AddComponentParameter(5, "AdaptiveDeviceType", AdaptiveDeviceType);
                builder.AddComponentParameter(6, "IsInTable", IsInTable);
                builder.CloseComponent();
                break;
            case "数值":
                builder.OpenComponent<DorrinorFormQuestionNumber>(7);
                builder.AddComponentParameter(8, "Question", Question);
                builder.AddComponentParameter(9, "AdaptiveDeviceType", AdaptiveDeviceType);
                builder.AddComponentParameter(10, "IsInTable", IsInTable);
                builder.CloseComponent();
                break;
            case "选择":
                builder.OpenComponent<DorrinorFormQuestionSelect>(11);
                builder.AddComponentParameter(12, "Question", Question);
                builder.AddComponentParameter(13, "AdaptiveDeviceType", AdaptiveDeviceType);
                builder.AddComponentParameter(14, "IsInTable", IsInTable);
                builder.CloseComponent();
                break;
            case "日期":
                builder.OpenComponent<DorrinorFormQuestionDate>(15);
                builder.AddComponentParameter(16, "Question", Question);
                builder.AddComponentParameter(17, "AdaptiveDeviceType", AdaptiveDeviceType);
                builder.AddComponentParameter(18, "IsInTable", IsInTable);
                builder.CloseComponent();
                break;
            case "文件":
                builder.OpenComponent<DorrinorFormQuestionFile>(19);
                builder.AddComponentParameter(20, "Question", Question);
                builder.AddComponentParameter(21, "AdaptiveDeviceType", AdaptiveDeviceType);
                builder.AddComponentParameter(22, "IsInTable", IsInTable);
                builder.CloseComponent();
                break;
            case "耗材":
                builder.OpenComponent<DorrinorFormQuestionConsumable>(23);
                builder.AddComponentParameter(24, "Question", Question);
                builder.AddComponentParameter(25, "AdaptiveDeviceType", AdaptiveDeviceType);
                builder.AddComponentParameter(26, "IsInTable", IsInTable);
                builder.CloseComponent();
                break;
            default:
                builder.OpenComponent<MudAlert>(27);
                builder.AddComponentParameter(28, "Severity", Severity.Warning);
                builder.AddComponentParameter(29, "Elevation", 2);
                builder.AddComponentParameter(30, "Class", "my-2");
                builder.AddAttribute(31, "ChildContent", (RenderFragment)(alertBuilder =>
                {
                    // The leading newline and spaces collapse as HTML whitespace before the label
                    // text.
                    alertBuilder.AddMarkupContent(32, "\n                        暂不支持的问题类型：");
                    // AddContent writes data_type as encoded text rather than as markup.
                    alertBuilder.AddContent(33, Question.data_type);
                }));
                builder.CloseComponent();
                break;
        }

        // Every branch breaks before reaching this line, so the div opened at the top is always
        // closed.
        builder.CloseElement();
    }
}
