/*
 * Forwards badge text, a ZenberioStatusColor value and an extra CSS class to a DorrinorSlot named
 * StatusBadge, keyed by property name, without rendering markup of its own.
 */
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Slot.CommonUI;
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
    public class StatusBadgeSlot : ComponentBase
    {
        /// <summary>
        /// 徽章文字内容
        /// </summary>
        [Parameter, EditorRequired]
        public string Text { get; set; } = "";

        /// <summary>
        /// 预设通用颜色（success, warning, danger等）
        /// </summary>
        [Parameter]
        public ZenberioStatusColor Color { get; set; }

        /// <summary>
        /// 附加自定义CSS类
        /// </summary>
        [Parameter]
        public string Class { get; set; }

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
            [nameof(Color)] = Color,
            [nameof(Class)] = Class
        };

        /// <summary>
        /// EditorRequired on Text only produces a build-time warning when a caller omits it; at run
        /// time an omitted Text arrives as the empty string. Class has no initializer, so it is
        /// passed as null when unset. Color is passed as its type's default value when not given.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DorrinorSlot>(0);
            builder.AddComponentParameter(1, "Name", "StatusBadge");
            // Rebuilding _params on each render sends the current values. The keys come from
            // nameof, so renaming Text, Color or Class changes what is passed alongside the name
            // StatusBadge.
            builder.AddComponentParameter(2, "Parameters", (IDictionary<string, object>)_params);
            builder.CloseComponent();
        }
    }
}
