/*
 * Forwards its four parameters, keyed by their property names, to a DorrinorSlot named Empty, and
 * renders nothing of its own. Text and Width have defaults, and Height defaults to a percentage
 * string. Image has no default, so it is passed on as null when not set.
 */
using Dorrinor.Core.Services;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
namespace Dorrinor.FormSetLib.Slot.Wrappers
{
    public class EmptySlot : ComponentBase
    {
        [Parameter]
        public string Text { get; set; } = "暂无数据";

        [Parameter] 
        public string Image { get; set; }

        [Parameter]
        public int Width { get; set; } = 100;

        [Parameter]
        public string Height { get; set; } = "100%";

        [Inject] private ILoggerFactory inj_loggerFactory { get; set; } = default!;
        [Inject] private IJSRuntime inj_jsRuntime { get; set; } = default!;
        [Inject] private ISnackbar inj_snackbar { get; set; } = default!;
        [Inject] private IDialogService inj_dialogService { get; set; } = default!;
        [Inject] private IStaticDataService inj_staticDataService { get; set; } = default!;
        [Inject] private IConfiguration inj_configuration { get; set; } = default!;
        [Inject] private IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = default!;

        /// <summary>
        /// 获取传递给BioSlot的所有参数
        /// </summary>
        private Dictionary<string, object?> _params => new Dictionary<string, object?>() {
            [nameof(Text)] = Text, 
            [nameof(Image)] = Image,
            [nameof(Width)] = Width,
            [nameof(Height)] = Height
        };

        /// <summary>
        /// Every access to _params builds a new dictionary, so each render passes the current
        /// parameter values. The keys come from nameof, so renaming a property also changes the key
        /// passed on.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DorrinorSlot>(0);
            builder.AddComponentParameter(1, "Name", "Empty");
            // The cast changes only the nullable annotation of the value type, so null values such
            // as an unset Image still go through.
            builder.AddComponentParameter(2, "Parameters", (IDictionary<string, object>)_params);
            builder.CloseComponent();
        }
    }
}
