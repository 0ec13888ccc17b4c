/*
 * Builds by hand the render tree of a MudBlazor dialog that shows a fixed red heading above the
 * Message text, plus one filled, error-coloured button. Clicking the button runs Close, which
 * closes the dialog through the cascaded dialog instance when one is present. Message is the only
 * input the render code places on screen.
 */
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Slot.CommonUI;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
namespace Dorrinor.FormSetLib.Slot.Dialog
{
    public class AdminErrorDialog : ComponentBase
    {
        /// <summary>
        /// MudBlazor supplies this when the component is opened as a dialog; when it is absent,
        /// Close does nothing instead of throwing.
        /// </summary>
        [CascadingParameter]
        IMudDialogInstance? MudDialog { get; set; }  // ❗允许空（防奇怪场景）

        [Parameter]
        public string Message { get; set; } = string.Empty;
        [Parameter]
        public bool IsError { get; set; }

        [Inject] private ILoggerFactory inj_loggerFactory { get; set; } = default!;
        [Inject] private IJSRuntime inj_jsRuntime { get; set; } = default!;
        [Inject] private ISnackbar inj_snackbar { get; set; } = default!;
        [Inject] private IDialogService inj_dialogService { get; set; } = default!;
        [Inject] private IStaticDataService inj_staticDataService { get; set; } = default!;
        [Inject] private IConfiguration inj_configuration { get; set; } = default!;
        [Inject] private IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = default!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Blazor diffs renders by these sequence numbers, so they must stay fixed and increase
            // in source order when you edit; skipping seven is allowed.
            builder.OpenComponent<MudBlazor.MudDialog>(0);

            // 对话框内容：标题与错误信息
            builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudText>(2);
                content.AddComponentParameter(3, "Typo", Typo.h6);
                content.AddComponentParameter(4, "Color", Color.Error);
                content.AddAttribute(5, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(6, "数据错误")));
                content.CloseComponent();

                // AddContent encodes Message as text, so any markup in it shows literally, and
                // pre-wrap keeps its line breaks and spaces. The heading above can use
                // AddMarkupContent because it is a fixed string.
                content.OpenComponent<MudText>(8);
                content.AddComponentParameter(9, "Typo", Typo.body2);
                content.AddComponentParameter(10, "Class", "mt-2");
                content.AddComponentParameter(11, "Style", "white-space:pre-wrap;color:#b71c1c");
                content.AddAttribute(12, "ChildContent", (RenderFragment)(text => text.AddContent(13, Message)));
                content.CloseComponent();
            }));

            // 对话框按钮：关闭
            builder.AddAttribute(14, "DialogActions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudButton>(15);
                actions.AddComponentParameter(16, "Variant", Variant.Filled);
                actions.AddComponentParameter(17, "Color", Color.Error);
                // Creating the callback with this as receiver makes the component re-render after
                // the click is handled.
                actions.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
                actions.AddAttribute(19, "ChildContent", (RenderFragment)(label => label.AddMarkupContent(20, "关闭")));
                actions.CloseComponent();
            }));

            builder.CloseComponent();
        }

        private void Close()
        {
            MudDialog?.Close();
        }
    }

}
