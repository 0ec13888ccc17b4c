/*
 * Shows a form's completion percentage as text (number plus "%") and as a bar whose fill width is
 * that same percentage. The value comes from the cascaded form-set service: it is read once when
 * the component initializes, and again each time the service raises its change event. The
 * component re-renders only when the re-read value differs. Dispose removes the same handler that
 * OnInitialized attached, so the subscription lasts exactly as long as the component.
 */
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using System;
namespace Dorrinor.FormSetLib.Components.Display
{
    public class CompletionPercentageDisplay : ComponentBase, IDisposable
    {
        /// <summary>
        /// Last value read from the service. It stays 0 when no service is cascaded, so the text
        /// reads "0%" and the bar is empty.
        /// </summary>
        private decimal _completionPercentage;

        [Inject]
        private ILogger<CompletionPercentageDisplay> _logger { get; set; } = default!;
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

        /// <summary>
        /// Filled from an ancestor's cascading value named "FormSetService". If none exists it
        /// stays null, and the component never subscribes and never updates.
        /// </summary>
        [CascadingParameter(Name = "FormSetService")]
        [EditorRequired]
        public IFormsetService? FormSetService { get; set; }
        [Parameter]
        [EditorRequired]
        public Guid FormId { get; set; }

        /// <summary>
        /// 渲染完成度文本及进度条
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed per source position so Blazor's diff can match elements
            // across renders. The "b-y24abkns47" attribute is the scoped CSS marker that lets the
            // component's isolated styles reach these elements.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "progress-container");
            builder.AddAttribute(2, "b-y24abkns47");
            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", "completion-rate");
            builder.AddAttribute(5, "b-y24abkns47");
            builder.AddContent(6, _completionPercentage);
            builder.AddContent(7, "%");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(8, "\n");
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "progress-bar");
            builder.AddAttribute(11, "b-y24abkns47");
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "progress-bar-fill");
            // The fill width is the raw percentage; for example, 42.5 gives "width: 42.5%". Values
            // outside 0–100 are passed through unchanged.
            builder.AddAttribute(14, "style", "width: " + _completionPercentage.ToString() + "%");
            builder.AddAttribute(15, "b-y24abkns47");
            builder.CloseElement();
            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            if (FormSetService != null)
            {
                // Subscribing before the first read means a change raised right after
                // initialization still triggers a re-read.
                FormSetService.OnCompletionPercentageChanged += HandleCompletionPercentageChanged;
                // 初始化时获取一次数据
                _completionPercentage = FormSetService.GetFormCompletedPercent(FormId);
            }
        }
        /// <summary>
        /// 处理完成度百分比变化的事件
        /// </summary>
        private void HandleCompletionPercentageChanged()
        {
            // The event carries no value, so the handler asks the service again for this FormId; a
            // missing service yields 0.
            decimal newPercentage = FormSetService?.GetFormCompletedPercent(FormId) ?? 0;
            // An equal value skips the re-render, so repeated events with no real change cost
            // nothing.
            if (_completionPercentage != newPercentage)
            {
                _completionPercentage = newPercentage;
                // The event may be raised outside the renderer's synchronization context, so
                // InvokeAsync dispatches StateHasChanged there.
                InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// 释放页面资源
        /// </summary>
        public void Dispose()
        {
            // 取消订阅事件
            if (FormSetService != null)
            {
                // Without this, the service would keep a reference to the disposed component and
                // keep calling its handler.
                FormSetService.OnCompletionPercentageChanged -= HandleCompletionPercentageChanged;
            }
        }
    }
}
