/*
 * Wraps a MudBlazor dialog in a reusable edit frame with a title area, caller-supplied body
 * content and an action row that holds optional cancel, extra and save buttons. The component
 * saves nothing itself: the save button only forwards to OnSave, and the caller decides when to
 * close by calling Close or Cancel on this instance. The caller feeds IsSaving back in to disable
 * both buttons and show a spinner while its work runs. Cancel runs OnCancel, or cancels the dialog
 * directly when no OnCancel is bound.
 */
#nullable disable
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Dorrinor.Core.Services;
using Dorrinor.Models;
using MudBlazor;

namespace Dorrinor.FormSetLib.Slot.Dialog;

public class ZenberioEditDialog : Dorrinor.FormSetLib.Base.Base
{
    /// <summary>
    /// MudBlazor 对话框实例，通过级联参数获取，用于关闭对话框
    /// </summary>
    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; }

    /// <summary>
    /// 对话框标题文本
    /// </summary>
    [Parameter]
    public string Title { get; set; }

    /// <summary>
    /// 标题区域自定义内容模板（优先级高于 Title 和 Icon 参数）
    /// </summary>
    [Parameter]
    public RenderFragment TitleTemplate { get; set; }

    /// <summary>
    /// 标题图标（Material Design 图标名称）
    /// </summary>
    [Parameter]
    public string Icon { get; set; }

    /// <summary>
    /// 对话框主体内容区域
    /// </summary>
    [Parameter]
    public RenderFragment ChildContent { get; set; }

    /// <summary>
    /// 操作按钮区域额外内容（显示在取消和保存按钮之前）
    /// </summary>
    [Parameter]
    public RenderFragment ExtraActions { get; set; }

    /// <summary>
    /// 取消按钮的文本（默认为 "取消"）
    /// </summary>
    [Parameter]
    public string CancelText { get; set; } = "取消";

    /// <summary>
    /// 保存按钮的文本（默认为 "保存"）
    /// </summary>
    [Parameter]
    public string SaveText { get; set; } = "保存";

    /// <summary>
    /// 保存按钮的颜色主题（默认为 Primary）
    /// </summary>
    [Parameter]
    public Color SaveButtonColor { get; set; } = Color.Primary;

    /// <summary>
    /// 是否显示取消按钮（默认显示）
    /// </summary>
    [Parameter]
    public bool ShowCancelButton { get; set; } = true;

    /// <summary>
    /// 是否显示保存按钮（默认显示）
    /// </summary>
    [Parameter]
    public bool ShowSaveButton { get; set; } = true;

    /// <summary>
    /// 是否正在保存（true 时按钮禁用并显示加载指示器）
    /// </summary>
    [Parameter]
    public bool IsSaving { get; set; }

    /// <summary>
    /// 保存按钮的回调函数，由调用方处理保存逻辑
    /// </summary>
    [Parameter]
    public EventCallback OnSave { get; set; }

    /// <summary>
    /// 取消按钮的回调函数（可选，用于在关闭前执行清理操作）
    /// </summary>
    [Parameter]
    public EventCallback OnCancel { get; set; }

    /// <summary>
    /// CSS 类名，会合并到基础类名后面（如 "my-custom-class"）
    /// </summary>
    [Parameter]
    public string Class { get; set; }

    [Inject]
    private ILoggerFactory inj_loggerFactory { get; set; }

    [Inject]
    private IJSRuntime inj_jsRuntime { get; set; }

    [Inject]
    private ISnackbar inj_snackbar { get; set; }

    [Inject]
    private IDialogService inj_dialogService { get; set; }

    [Inject]
    private IStaticDataService inj_staticDataService { get; set; }

    [Inject]
    private IConfiguration inj_configuration { get; set; }

    [Inject]
    private IDbContextFactory<CubeDbContext> ContextFactory { get; set; }

    /// <summary>
    /// 计算最终的 CSS 类名，将自定义类名合并到基础类名 "zenberio-edit-dialog" 后面
    /// </summary>
    private string _cssClass
    {
        // With Class set to "wide" this yields "zenberio-edit-dialog wide"; a whitespace-only
        // Class passes the empty check and is appended as is.
        get
        {
            if (!string.IsNullOrEmpty(Class))
            {
                return $"zenberio-edit-dialog {Class}";
            }

            return "zenberio-edit-dialog";
        }
    }

    /// <summary>
    /// Each conditional block owns its own fixed sequence numbers, so hiding the cancel button does
    /// not shift the save button's numbers and the renderer can diff them separately.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddComponentParameter(1, "Class", _cssClass);
        builder.AddAttribute(2, "TitleContent", (RenderFragment)(titleBuilder =>
        {
            if (TitleTemplate != null)
            {
                titleBuilder.AddContent(3, TitleTemplate);
                return;
            }

            // Icon is only rendered inside this branch, so an Icon without a Title shows nothing,
            // and with neither Title nor TitleTemplate the title area is left empty.
            if (!string.IsNullOrEmpty(Title))
            {
                titleBuilder.OpenElement(4, "div");
                titleBuilder.AddAttribute(5, "class", "zenberio-dialog-title");
                titleBuilder.AddAttribute(6, "b-tsek6hh0p7");
                if (!string.IsNullOrEmpty(Icon))
                {
                    titleBuilder.OpenComponent<MudIcon>(7);
                    titleBuilder.AddComponentParameter(8, "Icon", Icon);
                    titleBuilder.AddComponentParameter(9, "Class", "mr-2");
                    titleBuilder.AddComponentParameter(10, "Size", Size.Small);
                    titleBuilder.CloseComponent();
                }

                titleBuilder.OpenComponent<MudText>(11);
                titleBuilder.AddComponentParameter(12, "Typo", Typo.h6);
                titleBuilder.AddAttribute(13, "ChildContent", (RenderFragment)(textBuilder =>
                {
                    textBuilder.AddContent(14, Title);
                }));
                titleBuilder.CloseComponent();
                titleBuilder.CloseElement();
            }
        }));
        builder.AddAttribute(15, "DialogContent", (RenderFragment)(contentBuilder =>
        {
            contentBuilder.AddContent(16, ChildContent);
        }));
        builder.AddAttribute(17, "DialogActions", (RenderFragment)(actionsBuilder =>
        {
            // The button order is fixed: cancel first, then ExtraActions, then save.
            if (ShowCancelButton)
            {
                actionsBuilder.OpenComponent<MudButton>(18);
                actionsBuilder.AddComponentParameter(19, "Variant", Variant.Text);
                actionsBuilder.AddComponentParameter(20, "Color", Color.Default);
                actionsBuilder.AddComponentParameter(21, "Disabled", IsSaving);
                actionsBuilder.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleCancel));
                actionsBuilder.AddAttribute(23, "ChildContent", (RenderFragment)(cancelBuilder =>
                {
                    cancelBuilder.AddContent(24, CancelText);
                }));
                actionsBuilder.CloseComponent();
            }

            if (ExtraActions != null)
            {
                actionsBuilder.AddContent(25, ExtraActions);
            }

            if (ShowSaveButton)
            {
                actionsBuilder.OpenComponent<MudButton>(26);
                actionsBuilder.AddComponentParameter(27, "Variant", Variant.Filled);
                actionsBuilder.AddComponentParameter(28, "Color", SaveButtonColor);
                // When the caller sets IsSaving during its OnSave work, this disabled state
                // prevents a second click, since HandleSave itself does not check IsSaving.
                actionsBuilder.AddComponentParameter(29, "Disabled", IsSaving);
                actionsBuilder.AddComponentParameter(30, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSave));
                actionsBuilder.AddAttribute(31, "ChildContent", (RenderFragment)(saveBuilder =>
                {
                    // The spinner is placed before the label, so while saving the button shows the
                    // spinner followed by SaveText instead of replacing the text.
                    if (IsSaving)
                    {
                        saveBuilder.OpenComponent<MudProgressCircular>(32);
                        saveBuilder.AddComponentParameter(33, "Size", Size.Small);
                        saveBuilder.AddComponentParameter(34, "Indeterminate", true);
                        saveBuilder.AddComponentParameter(35, "Class", "mr-2");
                        saveBuilder.CloseComponent();
                    }

                    saveBuilder.AddContent(36, SaveText);
                }));
                actionsBuilder.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// 关闭对话框并返回结果。
    /// </summary>
    /// <param name="result">要返回的结果值，可为布尔值、字符串等任意类型。如果为空则返回 true</param>
    public void Close(object result = null)
    {
        // Only null is replaced with true: Close() returns Ok(true), while Close(false) returns
        // Ok(false).
        MudDialog.Close(DialogResult.Ok(result ?? true));
    }

    /// <summary>
    /// 取消并关闭对话框
    /// </summary>
    public void Cancel()
    {
        // Like Close, this requires that the component is hosted in a MudBlazor dialog, so that
        // MudDialog has been cascaded in.
        MudDialog.Cancel();
    }

    /// <summary>
    /// 处理取消按钮点击事件。如果提供了自定义 OnCancel 回调则执行，否则直接调用 MudDialog.Cancel()
    /// </summary>
    private async Task HandleCancel()
    {
        // When OnCancel is bound, the dialog is not cancelled here; the callback must call Cancel
        // or Close itself, or the dialog stays open.
        if (OnCancel.HasDelegate)
        {
            await OnCancel.InvokeAsync();
        }
        else
        {
            MudDialog.Cancel();
        }
    }

    /// <summary>
    /// 处理保存按钮点击事件。调用父组件提供的 OnSave 回调，由父组件负责实际的保存操作。
    /// 保存逻辑执行完毕后，由父组件决定是否调用 Close(result) 方法关闭对话框
    /// </summary>
    private async Task HandleSave()
    {
        // Without an OnSave delegate the click does nothing; with one, the dialog still stays open
        // until the caller calls Close.
        if (OnSave.HasDelegate)
        {
            await OnSave.InvokeAsync();
        }
    }
}
