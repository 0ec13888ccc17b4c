/*
 * Code-behind for a MudBlazor dialog that previews a list of image strings one at a time, starting
 * from a caller-chosen index. OnParametersSet checks the list and clamps the starting index into
 * range. NextImage and PreviousImage then step through the list without wrapping past either end.
 * The close action cancels the cascaded dialog instance.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using MudBlazor;
using Microsoft.Extensions.Logging;
using Dorrinor.Core.Services;
using Dorrinor.Models;
using Dorrinor.FormSetLib.Dialog;

namespace Dorrinor.FormSetLib.Dialog
{
	public partial class ImagePreviewDialog : ComponentBase
	{
		[Inject]
		private ILogger<ImagePreviewDialog> inj_logger { get; set; } = null!;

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

		[CascadingParameter]
		private IMudDialogInstance MudDialog { get; set; } = null!;

		[Parameter]
		public required List<string> Images { get; set; }

		[Parameter]
		public required int InitialIndex { get; set; }

		/// <summary>
		/// Position in Images of the image being shown; it is set in OnParametersSet and changed
		/// only by NextImage and PreviousImage.
		/// </summary>
		private int _currentImageIndex;

		protected override void OnParametersSet()
		{
			// For a null or empty list the method only logs and returns early, so the current
			// index keeps its previous value, which is 0 on first render.
			if (Images == null || !Images.Any())
			{
				inj_logger.LogWarning("No images provided for preview");
				return;
			}

			_currentImageIndex = InitialIndex;
			// An out-of-range start falls back to the first image; with 3 images, an InitialIndex
			// of 5 or -1 becomes 0.
			if (_currentImageIndex < 0 || _currentImageIndex >= Images.Count)
			{
				inj_logger.LogWarning($"Initial index {InitialIndex} is out of range. Setting to 0.");
				_currentImageIndex = 0;
			}
		}

		private void NextImage()
		{
			// Stops at the last image instead of wrapping; with 3 images, the index goes no higher
			// than 2.
			if (_currentImageIndex < Images.Count - 1)
			{
				_currentImageIndex++;
			}
		}

		private void PreviousImage()
		{
			// Stops at the first image instead of wrapping to the end.
			if (_currentImageIndex > 0)
			{
				_currentImageIndex--;
			}
		}

		private void CloseDialog()
		{
			// Cancels rather than closes, so the caller sees a cancelled result; if no dialog
			// instance is cascaded, the call does nothing.
			MudDialog?.Cancel();
		}
	}
}
