/*
 * Code-behind for a Blazor component that shows a form set in a phone layout. On page
 * initialization it logs the form set, works out the read-only state, moves snackbar messages to
 * the top centre and preselects the first visible form by `sort_index`. The read-only state is
 * worked out again each time parameters are set. Submission goes through `OnRequiredStateAsync`,
 * which blocks it while required questions are unanswered. On disposal it logs again and clears
 * the selected form.
 */
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Dorrinor.FormSetLib.Slot.FormEngine;

public partial class DorrinorFormSetPhone : Base.Base, IAsyncDisposable
{
    #region 注入依赖
    [Inject] private ILogger<DorrinorFormSetPhone> inj_Logger { get; set; } = default!;

    [Inject] private ILoggerFactory inj_loggerFactory { get; set; } = default!;

    [Inject] private IJSRuntime inj_jsRuntime { get; set; } = default!;

    [Inject] private ISnackbar inj_snackbar { get; set; } = default!;

    [Inject] private IDialogService inj_dialogService { get; set; } = default!;

    [Inject] private IStaticDataService inj_staticDataService { get; set; } = default!;

    [Inject] private IConfiguration inj_configuration { get; set; } = default!;

    [Inject] private IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = default!;
    #endregion

    #region 参数
    /// <summary>
    /// 表单设置服务，从组件树级联获取，包含表单设置相关的状态和方法
    /// </summary>
    [CascadingParameter(Name = "FormSetService")]
    [EditorRequired]
    public IFormsetService FormSetService { get; set; } = default!;

    /// <summary>
    /// 当前展示的表单集模型，包含表单集的基本信息、表单列表等数据
    /// </summary>
    [Parameter, EditorRequired]
    public form_form_set FormSet { get; set; } = default!;

    /// <summary>
    /// 提交事件回调，当用户完成表单填写后触发
    /// </summary>
    [Parameter]
    public EventCallback OnSubmit { get; set; }

    //获取是否显示的状态
    [Parameter]
    public bool ShowMask { get; set; } = false;
    /// <summary>
    /// 表示当前状态是否为预览
    /// </summary>
    [Parameter]
    public bool IsPreview { get; set; }

    /// <summary>
    /// Only matters when the event status is "已审核". An archived event is read-only whether or not
    /// this is set.
    /// </summary>
    [Parameter]
    public bool HasAdvancedReviewPermission { get; set; }
    #endregion


    #region 私有字段和状态
    /// <summary>
    /// 当前选中的表单
    /// </summary>
    private form_form? _selectedForm;
    /// <summary>
    /// 是否为只读事件状态（已审核或已归档且无高级审核权限时为只读）
    /// </summary>
    private bool IsReadOnlyEvent { get; set; } = false;

    #endregion

    #region 生命周期方法
    protected override async Task OnPageInitializedAsync()
    {
        await base.OnPageInitializedAsync();
        // 记录写法
        inj_Logger.LogWarning($"DorrinorFormSetPhone - {FormSet.name} - {FormSet.id} 初始化");

        // 初始化只读状态
        RecalcReadOnlyState();

        // This changes the configuration of the injected snackbar service, so later messages shown
        // through that same instance also appear at the top centre.
        inj_snackbar.Configuration.PositionClass = "mud-snackbar-location-top-center";

        // `== true` covers a null `form_form` list. If no form is visible, `_selectedForm` stays
        // null.
        if (FormSet.form_form?.Any(f => !f.is_hidden) == true)
        {
            // Example: visible forms with `sort_index` 3 and 1 give the one with 1. `OrderBy` is
            // stable, so on equal indexes the earlier form in the list wins.
            _selectedForm = FormSet.form_form.Where(f => !f.is_hidden).OrderBy(f => f.sort_index).First();
        }
    }
    /// <summary>
    /// 重新计算只读状态
    /// 当事件状态为"已归档"，或"已审核"且无高级审核权限时，设置为只读
    /// </summary>
    private void RecalcReadOnlyState()
    {
        // 检查事件是否已经被审核过的，如果是需要设置当前的表单为只读模式
        var eventStatus = FormSetService?.PatientEvent?.event_status;
        // Example: status "已审核" with permission gives false. A null service, event or status gives
        // null, and null matches neither string, so the event is not read-only.
        IsReadOnlyEvent =
            eventStatus == "已归档" ||
            (eventStatus == "已审核" && !HasAdvancedReviewPermission);
    }
    /// <summary>
    /// 参数设置后的异步生命周期方法
    /// 当组件参数更新时，重新计算只读状态
    /// </summary>
    /// <returns>完成指定的异步操作任务</returns>
    protected override Task OnParametersSetAsync()
    {
        // Doing this on every parameter update means a change in permission or event status takes
        // effect without re-initializing the page.
        RecalcReadOnlyState();
        return base.OnParametersSetAsync();
    }
    private async Task OnRequiredStateAsync()
    {
        // Unlike `RecalcReadOnlyState`, this assumes `FormSetService` is not null.
        bool hasUnanswered = FormSetService.GetNoAnswerRequiredQuestionList().Count > 0;
        if (hasUnanswered)
        {
            inj_snackbar.Add("请检查必填项是否填写完整", Severity.Error);
            return;
        }
        // If no handler was bound to `OnSubmit`, this completes without doing anything.
        await OnSubmit.InvokeAsync();
    }

    protected override async Task OnPageDisposedAsync()
    {
        await base.OnPageDisposedAsync();
        inj_Logger.LogWarning($"DorrinorFormSetPhone - {FormSet.name} - {FormSet.id} 销毁");

        _selectedForm = null;
    }
    #endregion
}
