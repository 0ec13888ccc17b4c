#pragma warning disable 1591
namespace Dorrinor.FormSetLib.Components.Display
{
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.AspNetCore.Components.Authorization;
    using Dorrinor.FormSetLib.Components.Display;

    public partial class MarkdownRenderer : Microsoft.AspNetCore.Components.ComponentBase
    {
        [Inject] private Microsoft.Extensions.Logging.ILoggerFactory inj_loggerFactory { get; set; }
        [Inject] private Microsoft.JSInterop.IJSRuntime inj_jsRuntime { get; set; }
        [Inject] private global::MudBlazor.ISnackbar inj_snackbar { get; set; }
        [Inject] private global::MudBlazor.IDialogService inj_dialogService { get; set; }
        [Inject] private global::Dorrinor.Core.Services.IStaticDataService inj_staticDataService { get; set; }
        [Inject] private Microsoft.Extensions.Configuration.IConfiguration inj_configuration { get; set; }
        [Inject] private Microsoft.EntityFrameworkCore.IDbContextFactory<global::Dorrinor.Models.CubeDbContext> ContextFactory { get; set; }

        #pragma warning disable 1998
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "markdown-content");
            __builder.AddAttribute(2, "b-8jvajw368f");
            __builder.AddContent(3, (MarkupString)_htmlContent);
            __builder.CloseElement();
        }
        #pragma warning restore 1998
    }
}
#pragma warning restore 1591
