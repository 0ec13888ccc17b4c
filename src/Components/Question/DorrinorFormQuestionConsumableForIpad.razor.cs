/*
 * Wraps the consumable question component in a div carrying a fixed class and the scoped-CSS
 * attribute, passing its three parameters through unchanged. Its injected services are not used by
 * the render code.
 */
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Base;
using Dorrinor.FormSetLib.Components.Question;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace Dorrinor.FormSetLib.Components.Question;

/// <summary>
/// Adds no behaviour of its own: every render builds the same wrapper and lets the inner component
/// do all reading and writing of the answer.
/// </summary>
public class DorrinorFormQuestionConsumableForIpad : Base.Base, IAsyncDisposable
{
    private const string CssScope = "b-pzaq3epds2";

    /// <summary>
    /// 表单问题数据
    /// </summary>
    [Parameter, EditorRequired]
    public form_question Question { get; set; } = null!;

    /// <summary>
    /// 自适应显示模式（由父组件传入）
    /// </summary>
    [Parameter]
    public AdaptiveDeviceType AdaptiveDeviceType { get; set; }

    /// <summary>
    /// 是否在表格列中使用
    /// </summary>
    [Parameter]
    public bool IsInTable { get; set; }

    [Inject]
    private ILoggerFactory inj_loggerFactory { get; set; } = null!;

    [Inject]
    private IJSRuntime inj_jsRuntime { get; set; } = null!;

    [Inject]
    private ISnackbar inj_snackbar { get; set; } = null!;

    [Inject]
    private IDialogService inj_dialogService { get; set; } = null!;

    [Inject]
    private IStaticDataService inj_staticDataService { get; set; } = null!;

    [Inject]
    private IConfiguration inj_configuration { get; set; } = null!;

    [Inject]
    private IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "consumable-question-ipad");
        // A name-only attribute renders as a bare attribute on the div, which is what Blazor's
        // scoped CSS selectors match. Without it the styles scoped to this component would not
        // apply to the wrapper.
        builder.AddAttribute(2, CssScope);
        // The inner component receives exactly the parameters this one was given. A new parameter
        // has to be declared here and forwarded as well, or the inner component never sees it.
        builder.OpenComponent<DorrinorFormQuestionConsumable>(3);
        builder.AddComponentParameter(4, "Question", Question);
        builder.AddComponentParameter(5, "AdaptiveDeviceType", AdaptiveDeviceType);
        builder.AddComponentParameter(6, "IsInTable", IsInTable);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
