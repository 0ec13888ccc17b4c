/*
 * Base Blazor component that first works out whether the signed-in user holds an administrator
 * role claim, then hands control to a subclass hook. It also offers a confirmation dialog for
 * question switches that would clear answers, and a JavaScript helper module that is imported on
 * first use. State flows one way: OnInitializedAsync sets IsCurrentUserAdmin before
 * OnPageInitializedAsync runs, so subclass initialization can rely on it. Disposal goes from
 * DisposeAsync to OnPageDisposedAsync, which releases the cached module reference.
 */
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using MudBlazor;
using System;
using System.Data;
using System.Security.Claims;
using System.Linq;
using System.Threading.Tasks;

namespace Dorrinor.FormSetLib.Base
{
    /// <summary>
    /// Dorrinor Blazor组件的基础类，提供统一的初始化和资源管理
    /// <para>继承此类将获得：</para>
    /// <para>1. 当前用户是否为系统管理员的判断</para>
    /// <para>2. 标准化的生命周期管理，通过重写OnPageInitializedAsync方法进行资源初始化</para>
    /// <para>3. 自动化的资源清理，无需手动实现IDisposable接口</para>
    /// </summary>
    /// <remarks>
    /// 使用模式：
    /// 1. 继承 Base
    /// 2. 重写 OnPageInitializedAsync 方法初始化资源
    /// 3. 重写 OnPageDisposedAsync 方法清理资源
    /// </remarks>
    public class Base : ComponentBase, IAsyncDisposable
    {
        [Inject] private ILoggerFactory inj_loggerFactory { get; set; } = default!;
        [Inject] private IJSRuntime inj_jsRuntime { get; set; } = default!;
        [Inject] private ISnackbar inj_snackbar { get; set; } = default!;
        [Inject] private IDialogService inj_dialogService { get; set; } = default!;
        [Inject] private IStaticDataService inj_staticDataService { get; set; } = default!;
        [Inject] private IConfiguration inj_configuration { get; set; } = default!;
        [Inject] IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = default!;

        /// <summary>
        /// Cached JS module reference, filled on the first call to
        /// GetDorrinorFormHelpersModuleAsync and released in OnPageDisposedAsync.
        /// </summary>
        private IJSObjectReference? _dorrinorFormHelpersModule;

        public Base()
        {
        }

        /// <summary>
        /// The render tree is empty, so this class outputs no markup of its own; derived components
        /// supply theirs by overriding it.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
        }

        /// <summary>
        /// A new logger is created from the factory on every access, categorized by the runtime
        /// subclass type rather than Base.
        /// </summary>
        protected Microsoft.Extensions.Logging.ILogger Logger => inj_loggerFactory.CreateLogger(GetType());

        // 添加权限相关属性
        [CascadingParameter]
        private Task<AuthenticationState>? authenticationStateTask { get; set; }

        /// <summary>
        /// 表示当前登录用户是否为超级管理员（系统管理员角色）
        /// 这个属性用于控制是否显示调试信息
        /// </summary>
        protected bool IsCurrentUserAdmin { get; private set; }

        /// <summary>
        /// 级联参数：是否为预览模式
        /// </summary>
        [CascadingParameter(Name = "IsPreviewMode")]
        protected bool IsPreviewMode { get; set; }

        /// <summary>
        /// True only for an administrator outside preview mode, so preview mode hides debug output
        /// even from administrators.
        /// </summary>
        protected bool ShowDebugInfo => IsCurrentUserAdmin && !IsPreviewMode;

        protected override async Task OnInitializedAsync()
        {
            // 检查当前用户是否为系统管理员
            if (authenticationStateTask != null)
            {
                // Cascading parameters are assigned before OnInitializedAsync, so the task can be
                // awaited here; with no authentication cascade the else branch runs and the user
                // counts as non-admin.
                var authState = await authenticationStateTask;
                var user = authState.User;
                
                // 检查是否已认证且拥有系统管理员角色
                if (user?.Identity?.IsAuthenticated == true)
                {
                    // The match needs both the claim type "roleName" and the exact role value; any
                    // other claim leaves the flag false.
                    IsCurrentUserAdmin = user.HasClaim(c => c.Type == "roleName" && c.Value == "系统管理员");
                }
                else
                {
                    IsCurrentUserAdmin = false;
                }
            }
            else
            {
                IsCurrentUserAdmin = false;
            }
            
            // Runs after the admin flag is settled, so subclass initialization can read
            // IsCurrentUserAdmin and ShowDebugInfo.
            await OnPageInitializedAsync();

            await base.OnInitializedAsync();
        }

        /// <summary>
        /// 页面初始化时的异步回调方法
        /// 子类可以重写此方法来执行页面加载时的初始化操作
        /// </summary>
        protected virtual Task OnPageInitializedAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// 当问题切换可能导致答案被清空时，向用户展示提示名称并请求确认。
        /// </summary>
        protected async Task<bool> ConfirmAnswerClearAsync(IFormsetService? formSetService, form_question question, object? value, Guid? subCardId)
        {
            // Without a service the switch cannot be checked, so it is refused rather than
            // allowed.
            if (formSetService == null)
                return false;

            // Blank names are dropped so they neither trigger the dialog nor appear as empty
            // segments in the message.
            var displayNames = formSetService.GetAnswerClearChangeDisplayNames(question, value, subCardId)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToList();

            // Nothing would be cleared, so the switch proceeds without asking.
            if (displayNames.Count == 0)
                return true;

            // For example, the names "A" and "B" become "A、B" in the message.
            var displayNameText = string.Join("、", displayNames);
            var confirmed = await inj_dialogService.ShowMessageBox(
                "确认切换",
                $"切换{question.display_name}会删除所有已设置的{displayNameText}，确定切换！",
                "确定",
                null,
                "取消");

            // The dialog yields null when dismissed without a button, so only an explicit confirm
            // returns true; cancel and dismissal both give false.
            return confirmed == true;
        }

        protected async Task<IJSObjectReference> GetDorrinorFormHelpersModuleAsync()
        {
            // The module is imported once and reused by later calls for the component's lifetime.
            _dorrinorFormHelpersModule ??= await inj_jsRuntime
                .InvokeAsync<IJSObjectReference>(
                    "import",
                    "./_content/Dorrinor.FormSetLib/js/dorrinor-form-helpers.js");

            return _dorrinorFormHelpersModule;
        }

        /// <summary>
        /// Overrides must call this base method, or the cached module is never disposed.
        /// </summary>
        protected virtual async Task OnPageDisposedAsync()
        {
            try
            {
                // Skipped when the module was never requested.
                if (_dorrinorFormHelpersModule is not null)
                {
                    await _dorrinorFormHelpersModule.DisposeAsync();
                }
            }
            catch (JSDisconnectedException)
            {
                // Circuit 已断开时忽略。
            }
            catch (ObjectDisposedException)
            {
                // JS 对象已释放时忽略。
            }
        }

        /// <summary>
        /// 组件销毁时调用，确保资源被正确清理
        /// 调用 OnPageDisposedAsync 方法清理所有需要释放的资源
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            // Not virtual, so subclasses hook their cleanup in through OnPageDisposedAsync
            // instead.
            await OnPageDisposedAsync();
        }
    }
}
