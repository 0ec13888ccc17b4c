/*
 * Forwards a menu item list and three display settings to a DorrinorSlot named NavMenu, keyed by
 * their property names, and renders nothing else itself. MenuItems defaults to an empty list
 * rather than null. The active colours default to a CSS variable and a white hex value, and group
 * headers are shown unless turned off.
 */
using Dorrinor.FormSetLib.Slot.CommonUI;
using Dorrinor.Core.Services;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using Dorrinor.Models;
namespace Dorrinor.FormSetLib.Slot.Wrappers
{
    public class NavMenuSlot : ComponentBase
    {
        /// <summary>
        /// 菜单项集合
        /// </summary>
        [Parameter]
        public List<NavMenuItem> MenuItems { get; set; } = new();

        /// <summary>
        /// 选中状态的背景颜色（CSS变量）
        /// </summary>
        [Parameter]
        public string ActiveBgColor { get; set; } = "var(--dorrinor-sidebar-active-bg)";

        /// <summary>
        /// 选中状态的文字颜色
        /// </summary>
        [Parameter]
        public string ActiveTextColor { get; set; } = "#fff";

        /// <summary>
        /// 是否显示分组标题
        /// </summary>
        [Parameter]
        public bool ShowGroupHeaders { get; set; } = true;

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
            [nameof(MenuItems)] = MenuItems, 
            [nameof(ActiveBgColor)] = ActiveBgColor,
            [nameof(ActiveTextColor)] = ActiveTextColor,
            [nameof(ShowGroupHeaders)] = ShowGroupHeaders
        };

        /// <summary>
        /// Each render rebuilds _params from the current property values. The dictionary holds the
        /// same MenuItems list instance, not a copy, so changes made to that list elsewhere appear
        /// on the next render.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DorrinorSlot>(0);
            builder.AddComponentParameter(1, "Name", "NavMenu");
            // The cast from the nullable-valued dictionary to IDictionary<string, object> changes
            // only compile-time annotations; the same object is passed.
            builder.AddComponentParameter(2, "Parameters", (IDictionary<string, object>)_params);
            builder.CloseComponent();
        }
    }
}
