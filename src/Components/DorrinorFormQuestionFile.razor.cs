/*
 * Renders one form question whose answer is a list of uploaded image or video file names, and
 * keeps that list in step with the cascaded FormSetService. On initialization the current answer
 * is read through ConvertToStringList, and the component subscribes to the service's change event
 * so later edits elsewhere in the form reload the list. An upload streams the browser file into
 * wwwroot/uploads under a Guid-prefixed name. It then writes the whole new list back through
 * SetQuestionValueSafeAsync and raises NotifyQuestionValueChanged only when that save succeeds.
 * Removal follows the same save-then-notify order, deletes the physical file only after the save,
 * and reinserts the entry locally if the save fails.
 */
using Dorrinor.Core.FormSetDC;
using Dorrinor.FormSetLib.Components.Cmp_Debug;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.HtmlEditor;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace Dorrinor.FormSetLib.Components;

/// <summary>
/// The service subscription is taken in OnPageInitializedAsync and released in OnPageDisposedAsync,
/// both overrides of Base hooks, so the two must stay paired.
/// </summary>
public class DorrinorFormQuestionFile : Base, IAsyncDisposable
{

    //依赖注入

    [Inject] ILogger<DorrinorFormQuestionFile> _logger { get; set; }
    [Inject] private ILoggerFactory inj_loggerFactory { get; set; }
    [Inject] private IJSRuntime inj_jsRuntime { get; set; }
    /// <summary>
    /// 消息提示服务
    /// </summary>
    [Inject]
    private ISnackbar inj_snackbar { get; set; }
    /// <summary>
    /// 对话框服务
    /// </summary>
    [Inject]
    private IDialogService inj_dialogService { get; set; }

    /// <summary>
    /// 静态数据服务
    /// </summary>
    [Inject]
    private Core.Services.IStaticDataService inj_staticDataService { get; set; }

    /// <summary>
    /// 配置服务
    /// </summary>
    [Inject]
    private IConfiguration inj_configuration { get; set; }
    [Inject]
    private IDbContextFactory<CubeDbContext> ContextFactory { get; set; }
    //普通属性

    /// <summary>
    /// 上传的文件列表
    /// </summary>
    private List<string> _uploadedFiles = new();

    /// <summary>
    /// 是否正在上传
    /// </summary>
    private bool _isUploading;

    /// <summary>
    /// 上传进度
    /// </summary>
    private double _progressValue;

    /// <summary>
    /// Snapshots of the question id, sub-card, file list and visibility are taken at
    /// initialization; the file-list snapshot is refreshed after each successful upload or removal.
    /// </summary>
    private List<string> _previousUploadedFiles;
    private bool? _previousVisibility;
    private Guid _previousQuestionId;
    private Guid? _previousSubCardId;

    //参数属性

    /// <summary>
    /// A级联参数
    /// </summary>
    [CascadingParameter(Name = "FormSetService")]
    [EditorRequired]
    public IFormsetService FormSetService { get; set; }

    /// <summary>
    /// A级联参数
    /// </summary>
    [CascadingParameter(Name = "SubCardId")]
    [EditorRequired]
    public Guid? SubCardId { get; set; }


    [Parameter] [EditorRequired] public form_question Question { get; set; }

    /// <summary>
    ///     适应设备类型 - 由父组件传递
    /// </summary>
    [Parameter]
    public AdaptiveDeviceType AdaptiveDeviceType { get; set; }


    /// <summary>
    /// When true, the title, the grid column class, the left offset and the width style are all
    /// left out, so the control fits inside a table cell.
    /// </summary>
    [Parameter]
    public bool IsInTable { get; set; }


    /// <summary>
    /// text_width is read as a percentage; 80 gives "width: 80%", and null falls back to full
    /// width.
    /// </summary>
    private string _style => $"width: {Question.text_width??100}%";



    /// <summary>
    ///     题目显示状态 - 静态值（基于 FormSetService）
    /// </summary>
    private bool? QuestionDisplayStatus =>
        FormSetService?.TryGetQuestionStatus(Question, SubCardId);


    /// <summary>
    /// This is true only when the list is non-null and has at least one entry; it decides whether
    /// BuildTitle shows the check icon.
    /// </summary>
    private bool HasValue => _uploadedFiles?.Any() == true;

    /// <summary>
    /// A级联参数：允许父级页面按需覆盖当前子控件只读状态。
    /// </summary>
    [CascadingParameter(Name = "IsReadOnly")]
    private bool? IsReadOnlyOverride { get; set; }

    /// <summary>
    /// 只读状态
    /// </summary>
    private bool IsReadOnly => IsReadOnlyOverride ?? FormSetService?.PatientEvent?.event_status == "已审核" || FormSetService?.PatientEvent?.event_status == "已归档";

    /// <summary>
    /// 渲染界面
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // 隐藏的题目不渲染
        if (QuestionDisplayStatus == false) return;

        // Sequence numbers are fixed constants so the renderer's diff can match frames between
        // renders; each branch uses its own numbers, and they must not be generated at run time.
        builder.OpenElement(0, "div");
        // The ratio divides the 12-column grid, so a ratio of 3 gives "col-4" and a ratio of 1
        // gives "col-12".
        builder.AddAttribute(1, "class", IsInTable ? "" : $"col-{12 / Question.placeholder_width_ratio}");
        builder.AddAttribute(2, "style", !IsInTable && Question.offset.HasValue ? $"margin-left:{Question.offset}px;" : "");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "style", "width: 100%; padding: 6px 8px;");

        if (!IsInTable)
        {
            builder.OpenComponent<MudText>(5);
            builder.AddAttribute(6, "ChildContent", (RenderFragment)BuildTitle);
            builder.CloseComponent();
        }

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "question-content");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "style", IsInTable ? "" : _style);

        // A tip-style label goes through DorrinorQuestionTipLabel; otherwise label_text is
        // rendered as HTML by MudHtmlViewer.
        if (Question.is_show_label)
        {
            if (Question.is_tip_label)
            {
                builder.OpenComponent<DorrinorQuestionTipLabel>(11);
                builder.AddComponentParameter(12, "LabelText", Question.label_text);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<MudHtmlViewer>(13);
                builder.AddComponentParameter(14, "Html", Question.label_text);
                builder.CloseComponent();
            }
        }

        builder.OpenElement(15, "div");

        if (!string.IsNullOrEmpty(Question.prefix_text))
        {
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "mr-2");
            builder.AddContent(18, Question.prefix_text);
            builder.CloseElement();
        }

        builder.OpenElement(19, "div");

        // 上传控件
        builder.OpenComponent<MudFileUpload<IReadOnlyList<IBrowserFile>>>(20);
        // Accept only filters the browser's picker; UploadFile checks the extension again against
        // ImageExtensions and VideoExtensions before writing anything.
        builder.AddComponentParameter(21, "Accept", ".png,.jpeg,.bmp,.webp,.jpg,.mp4,.avi");
        builder.AddComponentParameter(22, "FilesChanged", EventCallback.Factory.Create<IReadOnlyList<IBrowserFile>>(this, OnInputFileChanged));
        // A null file_max_file_count compares as false here, so the picker allows a single file,
        // even though CanUploadMore sets no limit in that case.
        builder.AddComponentParameter(23, "multiple", Question.file_max_file_count > 1);
        builder.AddComponentParameter(24, "Disabled", IsReadOnly);
        builder.AddAttribute(25, "ActivatorContent", (RenderFragment)BuildUploadButton);
        builder.CloseComponent();

        // 已上传文件列表
        if (_uploadedFiles.Any())
        {
            // The grid is built only when at least one file is listed, so an empty answer adds no
            // spacing.
            builder.OpenComponent<MudGrid>(26);
            builder.AddComponentParameter(27, "Class", "mt-2");
            builder.AddComponentParameter(28, "Spacing", 1);
            builder.AddAttribute(29, "ChildContent", (RenderFragment)BuildFileList);
            builder.CloseComponent();
        }

        // 上传进度
        if (_isUploading)
        {
            // The bar and text appear only while UploadFile has _isUploading set; its finally
            // block clears the flag and resets the value to 0.
            builder.OpenComponent<MudProgressLinear>(30);
            builder.AddComponentParameter(31, "Color", Color.Primary);
            builder.AddComponentParameter(32, "Value", _progressValue);
            builder.AddComponentParameter(33, "Class", "mt-2");
            builder.CloseComponent();

            builder.OpenComponent<MudText>(34);
            builder.AddAttribute(35, "ChildContent", (RenderFragment)(progressBuilder =>
            {
                // The value is not rounded, so 4096 bytes of a 10000-byte file shows 40.96%.
                progressBuilder.AddContent(0, $"上传进度: {_progressValue}%");
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();

        if (!string.IsNullOrEmpty(Question.suffix_text))
        {
            builder.OpenElement(36, "span");
            builder.AddAttribute(37, "class", "ml-2");
            builder.AddContent(38, Question.suffix_text);
            builder.CloseElement();
        }

        // These five closes match, in order, the divs opened at sequences 15, 9, 7, 3 and 0; the
        // div at 19 was closed above.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// 渲染题目标题
    /// </summary>
    private void BuildTitle(RenderTreeBuilder builder)
    {
        if (HasValue)
        {
            builder.OpenComponent<MudIcon>(0);
            builder.AddComponentParameter(1, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>");
            builder.AddComponentParameter(2, "Color", Color.Primary);
            builder.AddComponentParameter(3, "Size", Size.Small);
            builder.AddComponentParameter(4, "Style", "vertical-align: middle; margin-right: 5px;");
            builder.CloseComponent();
        }

        if (Question.is_required)
        {
            builder.AddMarkupContent(5, "<span style=\"color:red;display:inline-block;line-height:22px\">* </span>");
        }

        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "style", "display:inline-block;line-height:22px");
        builder.AddContent(8, Question.display_name);
        builder.CloseElement();

        builder.OpenComponent<Cmp_Debug_QuestionRules>(9);
        builder.AddComponentParameter(10, "Question", Question);
        builder.CloseComponent();
    }

    /// <summary>
    /// 渲染上传按钮
    /// </summary>
    private void BuildUploadButton(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Filled);
        builder.AddComponentParameter(2, "Color", Color.Primary);
        builder.AddComponentParameter(3, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19.35 10.04C18.67 6.59 15.64 4 12 4 9.11 4 6.6 5.64 5.35 8.04 2.34 8.36 0 10.91 0 14c0 3.31 2.69 6 6 6h13c2.76 0 5-2.24 5-5 0-2.64-2.05-4.78-4.65-4.96zM14 13v4h-4v-4H7l5-5 5 5h-3z\"/>");
        // The button is disabled once the limit is reached or the form is read-only, so the picker
        // cannot open in either case.
        builder.AddComponentParameter(4, "Disabled", !CanUploadMore || IsReadOnly);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(textBuilder =>
        {
            // With 2 files and a limit of 5 this reads "(2/5)"; a null limit is shown as 15 in the
            // label.
            textBuilder.AddContent(0, $"上传文件 ({_uploadedFiles.Count}/{Question.file_max_file_count ?? 15})");
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// 渲染已上传文件列表
    /// </summary>
    private void BuildFileList(RenderTreeBuilder builder)
    {
        // The display name drops everything up to the first underscore, so "<guid>_scan_1.png"
        // splits into three parts and shows as "scan_1.png".
        foreach (var file in _uploadedFiles)
        {
            // 去掉文件名前的 Guid 前缀
            var displayName = string.Join("_", file.Split('_').Skip(1));

            builder.OpenComponent<MudItem>(0);
            builder.AddComponentParameter(1, "xs", 6);
            builder.AddComponentParameter(2, "sm", 6);
            builder.AddComponentParameter(3, "md", 4);
            builder.AddComponentParameter(4, "lg", 2);
            // Each item gets its own fragment, so the delete and preview callbacks inside it
            // capture that item's file name.
            builder.AddAttribute(5, "ChildContent", BuildFileItem(file, displayName));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// 渲染单个文件
    /// </summary>
    private RenderFragment BuildFileItem(string file, string displayName) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "file-item");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "file-item-header");

        builder.OpenComponent<MudText>(4);
        builder.AddComponentParameter(5, "Class", "text-truncate");
        builder.AddComponentParameter(6, "Style", "max-width: 70%;");
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(nameBuilder => nameBuilder.AddContent(0, displayName)));
        builder.CloseComponent();

        builder.OpenComponent<MudIconButton>(8);
        builder.AddComponentParameter(9, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z\"/>");
        builder.AddComponentParameter(10, "Color", Color.Error);
        builder.AddComponentParameter(11, "Size", Size.Small);
        builder.AddComponentParameter(12, "Disabled", IsReadOnly);
        // Each click calls RemoveFile with the name captured for this item; the button is disabled
        // while the form is read-only.
        builder.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveFile(file)));
        builder.CloseComponent();

        builder.CloseElement();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "file-item-content");

        // The extension is lowercased so that, for example, "PHOTO.JPG" is still treated as an
        // image.
        var extension = Path.GetExtension(file).ToLower();
        if (ImageExtensions.Contains(extension))
        {
            builder.OpenElement(16, "img");
            // The URL is relative to the site root and points at the wwwroot/uploads folder that
            // UploadFile writes into.
            builder.AddAttribute(17, "src", "/uploads/" + file);
            builder.AddAttribute(18, "alt", displayName);
            builder.AddAttribute(19, "class", "file-preview-image");
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PreviewImage(file)));
            // If the image fails to load, the handler first removes itself and then reloads the
            // same source after 500 ms, so at most one retry happens.
            builder.AddAttribute(21, "onerror", "this.onerror=null;setTimeout(()=>{this.src=this.src;},500);");
            builder.CloseElement();
        }
        else if (VideoExtensions.Contains(extension))
        {
            // Videos are shown with native controls, and preload "metadata" fetches only duration
            // and size data until playback starts.
            builder.OpenElement(22, "video");
            builder.AddAttribute(23, "src", "/uploads/" + file);
            builder.AddAttribute(24, "class", "file-preview-image");
            builder.AddAttribute(25, "controls", true);
            builder.AddAttribute(26, "preload", "metadata");
            builder.AddAttribute(27, "style", "width:100%; height:100%; object-fit:contain;");
            builder.AddContent(28, "您的浏览器不支持视频播放。");
            builder.CloseElement();
        }
        else
        {
            // Any other extension, such as a name that came in through a plain string answer, gets
            // a generic document icon and no preview.
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "file-icon-container");
            builder.OpenComponent<MudIcon>(31);
            builder.AddComponentParameter(32, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M14 2H6c-1.1 0-1.99.9-1.99 2L4 20c0 1.1.89 2 1.99 2H18c1.1 0 2-.9 2-2V8l-6-6zM6 20V4h7v5h5v11H6z\"/>");
            builder.AddComponentParameter(33, "Size", Size.Large);
            builder.AddComponentParameter(34, "Color", Color.Primary);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// 页面初始化
    /// </summary>
    protected override async Task OnPageInitializedAsync()
    {
        await base.OnPageInitializedAsync();

        // The question's display name and id are logged, so each instance can be traced in the
        // logs.
        _logger.LogInformation($"DorrinorFormQuestionFile - {Question.display_name} - {Question.id} 初始化");




        // 检查并监听父组件
        if (FormSetService != null)
        {
            // This subscription is removed in OnPageDisposedAsync; without that, the service would
            // keep calling back into a disposed component.
            FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
        }




        //初始化
        _uploadedFiles = ConvertToStringList(FormSetService?.GetQuestionValue(Question, SubCardId))
            ?? new List<string>();
                                     /************************************状态管理************************************/
        _previousQuestionId = Question.id;
        _previousSubCardId = SubCardId;
        _previousUploadedFiles = new List<string>(_uploadedFiles);
        // Visibility is captured from the same TryGetQuestionStatus lookup that BuildRenderTree
        // uses to hide the question.
        _previousVisibility = QuestionDisplayStatus;
    }
    /// <summary>
    /// Reloads the answer from the service whenever the form reports a change, and replaces the
    /// local list only when the set of names differs.
    /// </summary>
    private void HandleFormValueChanged()
    {
        // 重新获取文件列表
        var freshFiles = ConvertToStringList(FormSetService?.GetQuestionValue(Question, SubCardId))
                         ?? new List<string>();

        // 只更新文件列表，不重置这里的值
        var currentSet = new HashSet<string>(_uploadedFiles);
        var newSet = new HashSet<string>(freshFiles);

        // The comparison ignores order and duplicates; local [a,b] against fresh [b,a] counts as
        // equal, so the local order is kept.
        if (!currentSet.SetEquals(newSet))
        {
            _uploadedFiles = new List<string>(freshFiles);
        }

        // InvokeAsync runs the re-render on the component's dispatcher, because the event may be
        // raised outside it; the returned task is not awaited.
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// 页面参数设置
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();
    }

    /// <summary>
    /// A null limit means no limit; with a limit of 3 and 3 files this is false.
    /// </summary>
    private bool CanUploadMore =>
        !Question.file_max_file_count.HasValue ||
        _uploadedFiles.Count < Question.file_max_file_count.Value;
    /// <summary>
    /// Both checks run before any file is touched. Selected files are then uploaded one at a time,
    /// in order.
    /// </summary>
    private async Task OnInputFileChanged(IReadOnlyList<IBrowserFile> files)
    {
        if (IsReadOnly) return;
        // 验证文件数量限制
        if (!CanUploadMore)
        {
            return;
        }

        foreach (var file in files)
        {
            // The limit is checked again before each file; with a limit of 3, 2 files already
            // stored and 4 selected, only the first one is uploaded. A rejected file adds nothing,
            // so the next one is still tried.
            if (!CanUploadMore) break;
            await UploadFile(file);
        }
    }

    private async Task UploadFile(IBrowserFile file)
    {
        // A null entry is skipped without any message.
        if (file == null) return;

        // 仅允许图片和视频类型
        var fileExtension = Path.GetExtension(file.Name).ToLowerInvariant();
        // An unsupported type is reported in a snackbar and the method returns early, before the
        // upload flag is set.
        if (!ImageExtensions.Contains(fileExtension) && !VideoExtensions.Contains(fileExtension))
        {
            _logger.LogWarning("不支持的文件类型: {FileName}", file.Name);
            inj_snackbar.Add("文件上传失败：不支持的文件类型 " + file.Name, Severity.Error);
            return;
        }

        try
        {
            _isUploading = true;

            // 记录开始上传
            _logger.LogInformation("开始上传文件: {FileName}", file.Name);

            // 确保上传目录存在
            var uploadPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "uploads");
            // The folder is created on first use, under the process's current directory rather
            // than the app's content root.
            if (!Directory.Exists(uploadPath))
            {
                Directory.CreateDirectory(uploadPath);
                _logger.LogInformation("创建上传目录: {UploadPath}", uploadPath);
            }

            // 生成唯一文件名
            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(file.Name);
            var extension = Path.GetExtension(file.Name);
            // "report.png" becomes "<guid>_report.png"; the Guid keeps names unique, and
            // BuildFileList removes it again for display.
            var fileName = $"{Guid.NewGuid()}_{fileNameWithoutExt}{extension}";
            var path = Path.Combine(uploadPath, fileName);

            // 使用 OpenReadStream 获取文件流
            using (var stream = file.OpenReadStream(maxAllowedSize: 10 * 1024 * 1024)) // 10MB
            using (var fs = File.Create(path))
            {
                // The file is copied in 4096-byte chunks, so progress can be updated between
                // chunks. A file over 10 MB makes OpenReadStream throw, and the general catch
                // reports it.
                var buffer = new byte[4096];
                long totalBytes = 0;
                int bytesRead;

                while ((bytesRead = await stream.ReadAsync(buffer)) > 0)
                {
                    await fs.WriteAsync(buffer.AsMemory(0, bytesRead));
                    totalBytes += bytesRead;

                    // 更新进度
                    _progressValue = (double)totalBytes / file.Size * 100;
                    // The component re-renders after every chunk; after 8192 of 16384 bytes the
                    // bar stands at 50.
                    StateHasChanged();
                }

                await fs.FlushAsync();
                fs.Close(); // 显式关闭文件流
            }

            // 记录上传成功
            _logger.LogInformation("文件上传成功: {FileName}", fileName);

            // 添加延迟确保文件流完全释放
            await Task.Delay(100);

            
            // The name is added locally and then copied, so the copy passed to the service already
            // includes the new file.
            _uploadedFiles.Add(fileName);
            var updatedFiles = new List<string>(_uploadedFiles);

            // The result is false when there is no service or the record is missing; other
            // exceptions from the save fall through to the general catch below.
            bool success = await SetQuestionValueSafeAsync(updatedFiles, SubCardId);
            if (success)
            {
                // 成功：保存状态
                _uploadedFiles = updatedFiles;
                _previousUploadedFiles = new List<string>(_uploadedFiles);

                // Listeners are notified only after the saved list has been adopted as the local
                // state.
                FormSetService.NotifyQuestionValueChanged();
            }
            else
            {
                // 失败：回滚本地状态
                _uploadedFiles.Remove(fileName);
            }

            // 强制UI刷新

            await InvokeAsync(StateHasChanged);


        }
        catch (UnauthorizedAccessException ex)
        {
            // Permission errors on the uploads folder get their own log entry with the resolved
            // path and a snackbar that does not show the exception text.
            _logger.LogError(ex,
                "文件上传失败：权限被拒绝。路径: {UploadPath}",
                Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "uploads"));

            // 显示错误提示
            inj_snackbar.Add("文件上传失败：权限不足，请联系管理员", Severity.Error);
        }
        catch (Exception ex)
        {
            // 记录上传失败
            _logger.LogError(ex, "文件上传失败");

            // 显示错误提示
            inj_snackbar.Add("文件上传失败：" + ex.Message, Severity.Error);
        }
        finally
        {
            // The flag and progress are reset on every path, including early failures, so the
            // progress bar always disappears afterwards.
            _isUploading = false;
            _progressValue = 0;
            await InvokeAsync(StateHasChanged);
        }
    }
    /// <summary>
    /// Removes one file from the answer, saves the reduced list, and deletes the stored file only
    /// after the save succeeds.
    /// </summary>
    private async Task RemoveFile(string fileName)
    {
        if (IsReadOnly) return;

        // 查找文件索引
        int index = _uploadedFiles.IndexOf(fileName);
        // A name that is not in the list leaves everything unchanged.
        if (index < 0) return;

        _uploadedFiles.RemoveAt(index);
        var updatedFiles = new List<string>(_uploadedFiles);

        bool success;
        try
        {
            // Any exception from the save is logged, reported in a snackbar and turned into a
            // failed result, so the rollback below still runs.
            success = await SetQuestionValueSafeAsync(updatedFiles, SubCardId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "文件移除失败: {FileName}", fileName);
            inj_snackbar.Add("文件移除失败：" + ex.Message, Severity.Error);
            success = false;
        }
        if (success)
        {
            // 成功：保存状态
            _uploadedFiles = updatedFiles;
            _previousUploadedFiles = new List<string>(_uploadedFiles);

            FormSetService.NotifyQuestionValueChanged();
            try
            {
                // The physical file is deleted only after the answer was saved; a failed delete is
                // only logged and leaves the answer unchanged.
                var path = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "uploads", fileName);
                if (File.Exists(path))
                {
                    File.Delete(path);
                    _logger.LogInformation("文件删除成功: {FileName}", fileName);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "文件删除失败: {FileName}", fileName);
            }
        }
        else
        {
            // The entry is put back at its old index, so the displayed order is the same as before
            // the click.
            _uploadedFiles.Insert(index, fileName);
        }

        // StateHasChanged is called directly here, after either branch, to redraw the list.
        StateHasChanged();

    }
    /// <summary>
    /// These lists decide which files UploadFile accepts and how BuildFileItem and PreviewImage
    /// treat each stored name.
    /// </summary>
    private static readonly string[] ImageExtensions = new[] { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp" };
    private static readonly string[] VideoExtensions = new[] { ".mp4", ".avi" };



    /// <summary>
    /// Returns the picture icon path for image extensions and the generic document icon path for
    /// all others.
    /// </summary>
    private string GetFileIcon(string fileName)
    {
        var extension = Path.GetExtension(fileName).ToLower();
        return ImageExtensions.Contains(extension)
            ? "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 5v14H5V5h14m0-2H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm-4.86 8.86l-3 3.87L9 13.14 6 17h12l-3.86-5.14z\"/>"
            : "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M14 2H6c-1.1 0-1.99.9-1.99 2L4 20c0 1.1.89 2 1.99 2H18c1.1 0 2-.9 2-2V8l-6-6zM6 20V4h7v5h5v11H6z\"/>";
    }

    /// <summary>
    /// Opens the preview dialog on the images only; for [a.mp4, b.png, c.jpg], clicking c.jpg
    /// passes [b.png, c.jpg] with index 1.
    /// </summary>
    private async Task PreviewImage(string fileName)
    {
        // 获取所有图片文件
        var imageFiles = _uploadedFiles
            .Where(f => ImageExtensions.Contains(Path.GetExtension(f).ToLower()))
            .ToList();

        if (imageFiles.Any())
        {
            // The index is taken within the filtered image list, not within the full file list.
            int initialIndex = imageFiles.IndexOf(fileName);

            var parameters = new DialogParameters<ImagePreviewDialog>
            {
                { x => x.Images, imageFiles },
                { x => x.InitialIndex, initialIndex }
            };

            var options = new DialogOptions
            {
                MaxWidth = MaxWidth.Small,
                FullScreen = false
            };

            await inj_dialogService.ShowAsync<ImagePreviewDialog>("图片预览",parameters, options);
        }
    }

    /// <summary>
    /// 组件销毁
    /// </summary>
    protected override async Task OnPageDisposedAsync()
    {
        await base.OnPageDisposedAsync();

        _logger.LogInformation($"DorrinorFormQuestionFile - {Question.display_name} - {Question.id} 销毁");

        // 取消订阅
        if (FormSetService != null)
        {
            // This removes the handler added in OnPageInitializedAsync.
            FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
        }



    }
    /// <summary>
    /// 安全添加：带数据存在性检查
    /// </summary>
    private async Task<bool> SetQuestionValueSafeAsync(object value, Guid? subCardId = null, bool triggerRules = true)
    {
        // Writes an answer through the service and reports success as a bool; with no service it
        // returns false without any message.
        if (FormSetService == null) return false;

        try
        {
            // An explicit sub-card id takes precedence, and the cascaded SubCardId is used when it
            // is null.
            await FormSetService.SetQuestionValue(Question, value, subCardId ?? SubCardId, triggerRules);
            return true;
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogError(ex, $"DorrinorFormQuestionFile - {Question.display_name} - {Question.id} 设置题目答案失败：数据记录未找到");

            inj_snackbar.Add("数据记录未找到，请刷新页面后重试", Severity.Error);
            return false;
        }
    }

    /// <summary>
    /// 将任何类型安全转换为 List<string>
    /// </summary>
    private List<string> ConvertToStringList(object? value)
    {
        // A null value gives null, and callers substitute an empty list for it.
        if (value == null)
            return null;

        // A List<string> is returned as the same instance, so later Add or Remove calls act on the
        // object that GetQuestionValue returned.
        if (value is List<string> list)
            return list;

        if (value is IEnumerable<string> enumerable && value is not string)
            return enumerable.ToList(); // 泛型集合

        if (value is string str)
        {
            if (string.IsNullOrEmpty(str))
                return new List<string>();

            // 支持逗号分隔
            if (str.Contains(','))
                return str.Split(',', StringSplitOptions.RemoveEmptyEntries)
                          .Select(s => s.Trim())
                          .Where(s => !string.IsNullOrEmpty(s))
                          .ToList();

            // A string without a comma becomes a single-entry list.
            return new List<string> { str };
        }

        // 其他类型（数字、布尔等）：转为字符串
        var strValue = value.ToString();
        if (string.IsNullOrEmpty(strValue))
            return new List<string>();

        return new List<string> { strValue };
    }
}
