/*
 * Lays out a phone view of a form set. The visible form with the lowest sort_index is rendered
 * through DorrinorFormForm, followed by a full-width submit button unless ShowMask is set. A
 * read-only flag is recalculated from the patient event's status at initialization and on every
 * parameter update, and it is cascaded to all descendants under the name "IsReadOnlyEvent". On
 * submit, the component first asks the form-set service for unanswered required questions and
 * raises OnSubmit only when there are none.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Base;
using Dorrinor.FormSetLib.Components.Form;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using Dorrinor.FormSetLib.Enums;

namespace Dorrinor.FormSetLib.Components.FormSet;

public class DorrinorFormSetPhone : Dorrinor.FormSetLib.Base.Base, IAsyncDisposable
{
    [CascadingParameter(Name = "FormSetService")] [EditorRequired]
    public IFormsetService FormSetService { get; set; } = null!;


    [Parameter][EditorRequired]
    public form_form_set FormSet { get; set; } = null!;

    [Parameter]
    public EventCallback OnSubmit { get; set; }
    
    [Parameter]
    public bool ShowMask { get; set; }
    
    [Parameter]
    public bool IsPreview { get; set; }

    [Parameter]
    public bool HasAdvancedReviewPermission { get; set; }

    [Inject] private ILogger<DorrinorFormSetPhone> inj_Logger { get; set; } = null!;
    [Inject] private ILoggerFactory inj_loggerFactory { get; set; } = null!;
    [Inject] private IJSRuntime inj_jsRuntime { get; set; } = null!;
    [Inject] private ISnackbar inj_snackbar { get; set; } = null!;
    [Inject] private IDialogService inj_dialogService { get; set; } = null!;
    [Inject] private IStaticDataService inj_staticDataService { get; set; } = null!;
    [Inject] private IConfiguration inj_configuration { get; set; } = null!;
    [Inject] private IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = null!;

    /// <summary>
    /// True when event_status is "已归档", or when it is "已审核" and HasAdvancedReviewPermission is
    /// false. A null service, event or status leaves it false.
    /// </summary>
    private bool IsReadOnlyEvent { get; set; }
    /// <summary>
    /// Assigned only during OnPageInitializedAsync and cleared on disposal. Parameter updates do
    /// not reselect it.
    /// </summary>
    private form_form? _selectedForm = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<bool>>(0);
        builder.AddComponentParameter(1, "Name", "IsReadOnlyEvent");
        builder.AddComponentParameter(2, "Value", IsReadOnlyEvent);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(4, "div");
            content.AddAttribute(5, "style", "display: flex; flex-direction: column; width: 100%; position: relative; padding: 8px;");
            // When FormSet is null, only the empty outer container is rendered.
            if (FormSet != null)
            {
                content.OpenElement(7, "div");
                content.AddAttribute(8, "class", "form-content-container");
                content.AddAttribute(9, "style", "flex: 1; overflow: auto;");
                if (_selectedForm != null)
                {
                    content.OpenComponent<DorrinorFormForm>(11);
                    content.AddComponentParameter(12, "Form", _selectedForm);
                    content.AddComponentParameter(13, "AdaptiveDeviceType", AdaptiveDeviceType.Phone);
                    // Keying by form id makes the renderer discard the DorrinorFormForm instance
                    // and create a new one when a different form is selected, rather than reusing
                    // the old instance with new parameters.
                    content.SetKey(_selectedForm.id);
                    content.CloseComponent();
                }
                else
                {
                    content.AddMarkupContent(14, "<div class=\"form-content-placeholder\" style=\"display:flex; justify-content:center; align-items:center; height:100%;\">\n                    暂无表单内容\n                </div>");
                }
                content.CloseElement();

                // While ShowMask is true, the submit button is left out entirely.
                if (!ShowMask)
                {
                    content.OpenElement(15, "div");
                    content.AddAttribute(16, "class", "d-flex justify-content-center align-content-center py-2 gap-2");
                    content.OpenComponent<MudButton>(18);
                    content.AddComponentParameter(19, "Variant", Variant.Filled);
                    content.AddComponentParameter(20, "Color", Color.Primary);
                    content.AddComponentParameter(21, "Style", "width: 90%;");
                    content.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRequiredStateAsync));
                    content.AddComponentParameter(23, "ChildContent", (RenderFragment)(buttonContent => buttonContent.AddMarkupContent(24, "提交")));
                    content.CloseComponent();
                    content.CloseElement();
                }
            }
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// 页面初始化完成后执行，加载首个可见表单用于展示
    /// </summary>
    protected override async Task OnPageInitializedAsync()
    {
        await base.OnPageInitializedAsync();
        inj_Logger.LogWarning($"DorrinorFormSetPhone - {FormSet.name} - {FormSet.id} 初始化");
        RecalcReadOnlyState();
        // Moves snackbar messages to the top center, which is where the required-field warning
        // appears.
        this.inj_snackbar.Configuration.PositionClass = "mud-snackbar-location-top-center";
        // 默认选择第一个未隐藏的表单
        if (FormSet.form_form?.Any(f => !f.is_hidden) == true)
        {
            _selectedForm = FormSet.form_form
                .Where(f => !f.is_hidden)
                .OrderBy(f => f.sort_index)
                .First();
        }
    }

    private void RecalcReadOnlyState()
    {
        var eventStatus = FormSetService?.PatientEvent?.event_status;
        IsReadOnlyEvent = eventStatus == "已归档" || (eventStatus == "已审核" && !HasAdvancedReviewPermission);
    }

    /// <summary>
    /// Recalculating here picks up a changed HasAdvancedReviewPermission, or a new event status,
    /// each time the parent supplies parameters again.
    /// </summary>
    protected override Task OnParametersSetAsync()
    {
        RecalcReadOnlyState();
        return base.OnParametersSetAsync();
    }

    private async Task OnRequiredStateAsync()
    {
        // Any required question without an answer blocks submission with an error snackbar, and in
        // that case OnSubmit is not invoked.
        var haveNoAnswer = FormSetService.GetNoAnswerRequiredQuestionList().Count > 0;
        if (haveNoAnswer)
        {
            inj_snackbar.Add("请检查必填项是否填写完整", Severity.Error);
            return;
        }

        await OnSubmit.InvokeAsync();
    }

    /// <summary>
    /// 页面销毁前执行，清理资源并释放本地引用
    /// </summary>
    protected override async Task OnPageDisposedAsync()
    {
        await base.OnPageDisposedAsync();
        inj_Logger.LogWarning($"DorrinorFormSetPhone - {FormSet.name} - {FormSet.id} 销毁");
        // Clears the selected form reference after the base disposal has run.
        _selectedForm = null;
    }
}
