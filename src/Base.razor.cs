/*
 * Base component for pages: during initialization it reads the cascaded authentication state to
 * decide whether the current user holds a fixed admin role claim, then calls an overridable page
 * hook. It also loads a JavaScript helper module on first request and disposes it at teardown.
 * Derived pages override OnPageInitializedAsync and OnPageDisposedAsync instead of the framework
 * methods, and can read IsCurrentUserAdmin from their hook because it is already set by then.
 */
using BootstrapBlazor.Components;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
#nullable disable
namespace Dorrinor.FormSetLib
{
    public class Base : ComponentBase, IAsyncDisposable
    {
        #region inj
        [Inject] private ILoggerFactory inj_loggerFactory { get; set; }
        /// <summary>
        /// A new logger is created on every access, named after the runtime type, so each derived
        /// page logs under its own class name.
        /// </summary>
        protected ILogger Logger => inj_loggerFactory.CreateLogger(this.GetType());

        [Inject] private IJSRuntime inj_jsRuntime { get; set; }

        [Inject] private MudBlazor.ISnackbar inj_snackbar { get; set; }

        [Inject] private MudBlazor.IDialogService inj_dialogService { get; set; }

        [Inject] private Dorrinor.Core.Services.IStaticDataService inj_staticDataService { get; set; }

        [Inject] private Microsoft.Extensions.Configuration.IConfiguration inj_configuration { get; set; }

        [Inject] private Microsoft.EntityFrameworkCore.IDbContextFactory<Dorrinor.Models.CubeDbContext> ContextFactory { get; set; }

        #endregion

        /// <summary>
        /// Left empty, so the base itself renders nothing.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
        }
        [CascadingParameter] private Task<AuthenticationState> authenticationStateTask { get; set; }
        protected bool IsCurrentUserAdmin { get; private set; }
        [CascadingParameter(Name = "IsPreviewMode")] protected bool IsPreviewMode { get; set; }
        /// <summary>
        /// True only for an admin outside preview mode; for example, an admin with IsPreviewMode
        /// true gets false.
        /// </summary>
        protected bool ShowDebugInfo => IsCurrentUserAdmin && !IsPreviewMode;
        protected override async Task OnInitializedAsync()
        {
            // Without a cascaded authentication state, the user is treated as a non-admin.
            if (authenticationStateTask != null)
            {
                var authState = await authenticationStateTask;
                var user = authState.User;
                if (user.Identity != null && user.Identity.IsAuthenticated)
                    IsCurrentUserAdmin = user.HasClaim(c => c.Type == "roleName" && c.Value == "系统管理员");
                else IsCurrentUserAdmin = false;
            }
            else IsCurrentUserAdmin = false;
            // Runs after the admin flag is set, so derived hooks can rely on it.
            await OnPageInitializedAsync();
            await base.OnInitializedAsync();
        }
        protected virtual Task OnPageInitializedAsync()
        {
            return Task.CompletedTask;
        }
        private IJSObjectReference _dorrinorFormHelpersModule;
        /// <summary>
        /// The first call imports the module through JS interop; later calls return the cached
        /// reference.
        /// </summary>
        protected async Task<IJSObjectReference> GetDorrinorFormHelpersModuleAsync()
            => _dorrinorFormHelpersModule ??= await inj_jsRuntime
                .InvokeAsync<IJSObjectReference>("import", "./_content/Dorrinor.FormSetLib/js/dorrinor-form-helpers.js");
        protected virtual async Task OnPageDisposedAsync()
        {
            if (_dorrinorFormHelpersModule != null)
            {
                // At teardown the circuit may already be disconnected or the reference disposed,
                // so those exceptions are ignored.
                try
                {
                    await _dorrinorFormHelpersModule.DisposeAsync();
                }
                catch (JSDisconnectedException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Overrides of OnPageDisposedAsync must call the base method, or the cached module is
            // never disposed.
            await OnPageDisposedAsync();
        }
    }
}
