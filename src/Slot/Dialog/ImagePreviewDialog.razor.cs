/*
 * Shows a list of uploaded image paths one at a time inside a MudBlazor dialog, with previous and
 * next buttons, a position counter in the title and a close button. OnParametersSet picks the
 * starting index from InitialIndex. The navigation handlers move _currentImageIndex within bounds.
 * BuildRenderTree reads that index to produce the counter, the image source and the enabled state
 * of each button. Closing cancels the dialog rather than returning a result.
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

/// <summary>
/// 图片预览对话框 - 支持多图切换查看
/// </summary>
public class ImagePreviewDialog : ComponentBase
{
    /// <summary>
    /// MudDialog 实例，用于控制对话框行为
    /// </summary>
    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; }

    /// <summary>
    /// 图片路径列表
    /// </summary>
    [Parameter]
    public required List<string> Images { get; set; }

    /// <summary>
    /// 初始显示的图片索引（从 0 开始）
    /// </summary>
    [Parameter]
    public required int InitialIndex { get; set; }

    [Inject]
    private ILogger<ImagePreviewDialog> inj_logger { get; set; }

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
    /// 当前显示的图片索引
    /// </summary>
    private int _currentImageIndex;

    /// <summary>
    /// 获取图片总数
    /// </summary>
    private int ImageCount => Images?.Count ?? 0;

    /// <summary>
    /// 是否有图片
    /// </summary>
    private bool HasImages => ImageCount > 0;

    /// <summary>
    /// 是否可以切换到上一张
    /// </summary>
    private bool CanGoPrevious => _currentImageIndex > 0;

    /// <summary>
    /// 是否可以切换到下一张
    /// </summary>
    private bool CanGoNext => HasImages && _currentImageIndex < ImageCount - 1;

    /// <summary>
    /// 获取当前图片的完整 URL
    /// </summary>
    private string CurrentImageSrc => "/uploads/" + Images[_currentImageIndex];

    /// <summary>
    /// Sequence numbers are fixed literals tied to each source position so the renderer can match
    /// frames between renders; any added frame needs its own new number rather than a renumbering
    /// of the existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddComponentParameter(1, "Class", "image-preview-dialog");
        builder.AddAttribute(2, "TitleContent", (RenderFragment)(titleBuilder =>
        {
            titleBuilder.OpenComponent<MudText>(3);
            titleBuilder.AddComponentParameter(4, "Typo", Typo.h6);
            titleBuilder.AddAttribute(5, "ChildContent", (RenderFragment)(textBuilder =>
            {
                textBuilder.AddMarkupContent(6, "图片预览 (");
                // The counter is 1-based: with three images at index 0 the title reads (1/3), and
                // with no images it reads (0/0) without touching the list.
                textBuilder.AddContent(7, HasImages ? _currentImageIndex + 1 : 0);
                textBuilder.AddContent(8, "/");
                textBuilder.AddContent(9, ImageCount);
                textBuilder.AddContent(10, ")");
            }));
            titleBuilder.CloseComponent();
        }));
        builder.AddAttribute(11, "DialogContent", (RenderFragment)(contentBuilder =>
        {
            // CurrentImageSrc indexes Images, so it is only read inside this branch, where at
            // least one image exists; an empty list falls through to the placeholder text below.
            if (HasImages)
            {
                contentBuilder.OpenElement(12, "div");
                contentBuilder.AddAttribute(13, "class", "image-preview-body");
                contentBuilder.AddAttribute(14, "b-divu7d018c");

                contentBuilder.OpenComponent<MudIconButton>(15);
                contentBuilder.AddComponentParameter(16, "Class", "image-preview-nav image-preview-nav-left");
                contentBuilder.AddComponentParameter(17, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.41 7.41L14 6l-6 6 6 6 1.41-1.41L10.83 12z\"/>");
                contentBuilder.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviousImage));
                // Disabled mirrors the guards in PreviousImage and NextImage, so the matching
                // button is greyed out on the first and last image, while the handlers still check
                // again.
                contentBuilder.AddComponentParameter(19, "Disabled", !CanGoPrevious);
                contentBuilder.AddComponentParameter(20, "aria-label", "上一张");
                contentBuilder.CloseComponent();
                contentBuilder.AddMarkupContent(21, "\n\n                ");

                contentBuilder.OpenElement(22, "img");
                // Paths in Images are relative to /uploads/: "a/b.png" becomes "/uploads/a/b.png",
                // with no encoding applied.
                contentBuilder.AddAttribute(23, "src", CurrentImageSrc);
                contentBuilder.AddAttribute(24, "alt", "图片预览");
                contentBuilder.AddAttribute(25, "class", "image-preview-image");
                contentBuilder.AddAttribute(26, "b-divu7d018c");
                contentBuilder.CloseElement();
                contentBuilder.AddMarkupContent(27, "\n\n                ");

                contentBuilder.OpenComponent<MudIconButton>(28);
                contentBuilder.AddComponentParameter(29, "Class", "image-preview-nav image-preview-nav-right");
                contentBuilder.AddComponentParameter(30, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M10 6L8.59 7.41 13.17 12l-4.58 4.59L10 18l6-6z\"/>");
                contentBuilder.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, NextImage));
                contentBuilder.AddComponentParameter(32, "Disabled", !CanGoNext);
                contentBuilder.AddComponentParameter(33, "aria-label", "下一张");
                contentBuilder.CloseComponent();

                contentBuilder.CloseElement();
                return;
            }

            contentBuilder.OpenComponent<MudText>(34);
            contentBuilder.AddComponentParameter(35, "Typo", Typo.body2);
            contentBuilder.AddComponentParameter(36, "Color", Color.Secondary);
            contentBuilder.AddAttribute(37, "ChildContent", (RenderFragment)(emptyBuilder =>
            {
                emptyBuilder.AddMarkupContent(38, "暂无图片");
            }));
            contentBuilder.CloseComponent();
        }));
        builder.AddAttribute(39, "DialogActions", (RenderFragment)(actionsBuilder =>
        {
            actionsBuilder.OpenComponent<MudButton>(40);
            // Closing goes through Cancel, so whoever awaits this dialog gets a canceled result,
            // not data.
            actionsBuilder.AddComponentParameter(41, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDialog));
            actionsBuilder.AddAttribute(42, "ChildContent", (RenderFragment)(closeBuilder =>
            {
                closeBuilder.AddMarkupContent(43, "关闭");
            }));
            actionsBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// 参数设置完成后初始化
    /// </summary>
    protected override void OnParametersSet()
    {
        // This runs on every parameter update, so a parent re-render resets the viewed image back
        // to InitialIndex.
        if (!HasImages)
        {
            inj_logger.LogWarning("No images provided for preview");
            _currentImageIndex = 0;
            return;
        }

        _currentImageIndex = InitialIndex;
        // Out-of-range starts fall back to the first image: with 3 images, an InitialIndex of 3 or
        // -1 gives index 0 and logs a warning.
        if (_currentImageIndex < 0 || _currentImageIndex >= ImageCount)
        {
            inj_logger.LogWarning($"Initial index {InitialIndex} is out of range. Setting to 0.");
            _currentImageIndex = 0;
        }
    }

    /// <summary>
    /// 切换到下一张图片
    /// </summary>
    private void NextImage()
    {
        // Guarded by CanGoNext, so repeated clicks on the last image leave the index at ImageCount
        // - 1.
        if (CanGoNext)
        {
            _currentImageIndex++;
            // Also asks the hosting dialog instance to re-render; the null-conditional call skips
            // this when no dialog was cascaded in.
            MudDialog?.StateHasChanged();
        }
    }

    /// <summary>
    /// 切换到上一张图片
    /// </summary>
    private void PreviousImage()
    {
        if (CanGoPrevious)
        {
            // CanGoPrevious needs no HasImages check, because an empty list keeps the index at 0,
            // where this branch is never taken.
            _currentImageIndex--;
            MudDialog?.StateHasChanged();
        }
    }

    /// <summary>
    /// 关闭对话框
    /// </summary>
    private void CloseDialog()
    {
        MudDialog?.Cancel();
    }
}
