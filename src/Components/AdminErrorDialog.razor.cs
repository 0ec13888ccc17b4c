/*
 * Dialog body for MudBlazor dialogs that shows a message passed in by the caller, along with an
 * error flag. Closing goes through the dialog instance that the enclosing dialog cascades down.
 */
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Rendering;
using BootstrapBlazor.Components;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
#nullable disable
namespace Dorrinor.FormSetLib.Components
{
    public partial class AdminErrorDialog : ComponentBase
    {
        #region inj
        [Inject] private ILoggerFactory inj_loggerFactory { get; set; }
        [Inject] private IJSRuntime inj_jsRuntime { get; set; }
        [Inject] private MudBlazor.ISnackbar inj_snackbar { get; set; }
        [Inject] private MudBlazor.IDialogService inj_dialogService { get; set; }
        [Inject] private Dorrinor.Core.Services.IStaticDataService inj_staticDataService { get; set; }
        [Inject] private Microsoft.Extensions.Configuration.IConfiguration inj_configuration { get; set; }
        [Inject] private Microsoft.EntityFrameworkCore.IDbContextFactory<Dorrinor.Models.CubeDbContext> ContextFactory { get; set; }

        #endregion

        /// <summary>
        /// Supplied by the hosting MudBlazor dialog; it is null when the component is rendered
        /// outside a dialog.
        /// </summary>
        [CascadingParameter] private MudBlazor.IMudDialogInstance MudDialog { get; set; }

        [Parameter] public bool IsError { get; set; }

        /// <summary>
        /// Defaults to empty, so a dialog opened without a message shows no text instead of null.
        /// </summary>
        [Parameter] public string Message { get; set; } = string.Empty;

        /// <summary>
        /// Does nothing when no dialog instance is cascaded.
        /// </summary>
        private void Close() => MudDialog?.Close();
    }
}
