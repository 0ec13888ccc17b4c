/*
 * Code-behind for a MudBlazor dialog that shows the Message and IsError values passed in by
 * whoever opens it. The dialog closes through the dialog instance that MudBlazor cascades to its
 * content.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using Dorrinor.Core.Services;
using Dorrinor.Models;
using Dorrinor.FormSetLib.Dialog;

namespace Dorrinor.FormSetLib.Dialog
{
	public partial class AdminErrorDialog : ComponentBase
	{
		/// <summary>
		/// Supplied by the MudBlazor dialog host when this component is rendered as dialog content;
		/// Close depends on it to dismiss the dialog.
		/// </summary>
		[CascadingParameter]
		private IMudDialogInstance MudDialog { get; set; } = null!;

		[Parameter]
		public string Message { get; set; } = string.Empty;

		[Parameter]
		public bool IsError { get; set; }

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

		private void Close()
		{
			// The null-conditional call makes Close do nothing, rather than throw, when no dialog
			// instance has been cascaded.
			MudDialog?.Close();
		}
	}
}
