/*
 * Code-behind for a MudBlazor dialog that edits a form card, and optionally a sub-card, using the
 * formset service, questions and layout values that the caller passes in as parameters. The dialog
 * only ends in one of two ways. Cancel reports a cancelled result. Save closes with a successful
 * result whose data is true. The caller awaiting the dialog result can tell the two apart.
 */
using Dorrinor.FormSetLib.Components.Card;
using Dorrinor.FormSetLib.Components.Question;
using Dorrinor.FormSetLib.Enums;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using System;
using System.Collections.Generic;
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
using Dorrinor.Models;
using Dorrinor.FormSetLib.Base;
using Dorrinor.FormSetLib.Dialog;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;

namespace Dorrinor.FormSetLib.Dialog
{
	public partial class DorrinorFormCardMultiEditDialog : Base.Base
	{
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

		/// <summary>
		/// Cascaded by the MudBlazor dialog host; Cancel and Save both call it directly, so this
		/// component must be rendered as dialog content.
		/// </summary>
		[CascadingParameter]
		private MudBlazor.IMudDialogInstance MudDialog { get; set; } = null!;

		[Parameter]
		public IFormsetService FormSetService { get; set; } = null!;

		/// <summary>
		/// Starts as an empty list, so the component still has a non-null question list when the
		/// caller passes none.
		/// </summary>
		[Parameter]
		public List<form_question> SortedQuestions { get; set; } = new();

		[Parameter]
		public Guid CardId { get; set; }

		/// <summary>
		/// Nullable, so a caller can address only the card itself without naming a sub-card.
		/// </summary>
		[Parameter]
		public Guid? SubCardId { get; set; }

		[Parameter]
		public int HierarchyLevel { get; set; }

		[Parameter]
		public AdaptiveDeviceType AdaptiveDeviceType { get; set; }

		[Parameter]
		public bool IsAdding { get; set; }

		private void Cancel()
		{
			// Ends the dialog with a cancelled result, which the caller sees as Canceled being
			// true.
			MudDialog.Cancel();
		}

		private void Save()
		{
			// Closes with Ok(true), so a caller awaiting the dialog's result gets Canceled false
			// and Data true.
			MudDialog.Close(DialogResult.Ok(true));
		}
	}
}
