/*
 * Renders one form question as an image and video upload field, saving picked files under
 * wwwroot/uploads and storing the list of saved file names as the question's answer through the
 * cascaded form service. On initialization the stored answer is read, normalized into
 * _uploadedFiles, and kept in step afterwards by HandleFormValueChanged, which stays subscribed to
 * the service's change event until OnPageDisposedAsync removes it. Picking files runs
 * OnInputFileChanged, which hands them one at a time to UploadFile. Both uploads and deletions
 * change _uploadedFiles first, then write the whole list through SetQuestionValueSafeAsync and
 * undo the local change if that write reports failure. BuildRenderTree draws the title, tip label,
 * upload button, preview grid and progress bar from that list and from the read-only state.
 */
using Dorrinor.Core.FormSetDC;
using Dorrinor.FormSetLib.Base;
using Dorrinor.FormSetLib.Components.Debug;
using Dorrinor.FormSetLib.Components.Tip;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.FormSetLib.Slot.Dialog;
using Dorrinor.HtmlEditor;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MudBlazor;
using System.Text.Json;

namespace Dorrinor.FormSetLib.Components.Question
{
    /// <summary>
    /// 表单文件上传组件
    /// </summary>
    public class DorrinorFormQuestionFile : Dorrinor.FormSetLib.Base.Base, IAsyncDisposable
    {
        /// <summary>
        /// Every read and write of the answer goes through this cascaded service. Most members
        /// null-check it, so without a service the field starts empty and any save returns false.
        /// </summary>
        [CascadingParameter(Name = "FormSetService"), EditorRequired] public IFormsetService FormSetService { get; set; }
        /// <summary>
        /// Passed together with Question to each value, status and title-action call.
        /// SetQuestionValueSafeAsync falls back to it when no sub-card id is given.
        /// </summary>
        [CascadingParameter(Name = "SubCardId"), EditorRequired] public Guid? SubCardId { get; set; }
        [CascadingParameter(Name = "QuestionTitleActions")]
        public Func<IFormsetService, form_question, Guid?, RenderFragment>? QuestionTitleActions { get; set; }
        [Parameter, EditorRequired] public form_question Question { get; set; }
        [Parameter] public AdaptiveDeviceType AdaptiveDeviceType { get; set; }
        [Parameter] public bool IsInTable { get; set; } = false;   // 是否在表格模式下

        /// <summary>
        /// When text_width is null the block fills the row, so a width of 50 gives "width: 50%" and
        /// null gives "width: 100%". It is only applied outside table mode.
        /// </summary>
        string _style => $"width: {Question.text_width ?? 100}%";
        /// <summary>
        /// This is null when there is no service. BuildRenderTree tests it with != false, so null
        /// and true both render and only an explicit false hides the question.
        /// </summary>
        bool? QuestionDisplayStatus => FormSetService?.TryGetQuestionStatus(Question, SubCardId);

        /// <summary>
        /// Drives the check icon that appears before the title once at least one file is stored.
        /// </summary>
        bool HasValue => _uploadedFiles?.Any() ?? false;
        [CascadingParameter(Name = "IsReadOnly")] private bool? IsReadOnlyOverride { get; set; }
        /// <summary>
        /// A cascaded override wins whenever it is supplied, even when it is false. Otherwise the
        /// field is read-only while the event status is reviewed or archived. It disables the
        /// controls and is checked again in OnInputFileChanged and RemoveFile.
        /// </summary>
        private bool IsReadOnly => IsReadOnlyOverride ?? (FormSetService?.PatientEvent?.event_status == "已审核" || FormSetService?.PatientEvent?.event_status == "已归档");

        [Inject] private ILogger<DorrinorFormQuestionFile> _logger { get; set; }        // 日志记录器
        [Inject] private ILoggerFactory inj_loggerFactory { get; set; }            // 日志记录器工厂
        [Inject] private Microsoft.JSInterop.IJSRuntime inj_jsRuntime { get; set; }        // JS运行时
        [Inject] private ISnackbar inj_snackbar { get; set; }
        [Inject] private IDialogService inj_dialogService { get; set; } = default!;
        [Inject] private Dorrinor.Core.Services.IStaticDataService inj_staticDataService { get; set; }       //静态资源服务
        [Inject] private IConfiguration inj_configuration { get; set; }                                 //程序配置
        [Inject] private IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = default!;      //数据库上下文工厂

        /// <summary>
        /// While this is true the progress bar and percentage text render. UploadFile sets it and
        /// clears it in its finally block.
        /// </summary>
        private bool _isUploading = false;
        private List<string> _uploadedFiles = new();
        /// <summary>
        /// Percentage from 0 to 100 for the file currently being copied. It is reset to 0 after
        /// every upload attempt.
        /// </summary>
        private double _progressValue = 0;
        /// <summary>
        /// Snapshot of the last list known to match the stored answer. It is refreshed at
        /// initialization, after each successful save and when a save is declined.
        /// </summary>
        private List<string>? _previousUploadedFiles = null;
        private bool? _previousVisibility = null;
        private Guid _previousQuestionId;
        private Guid? _previousSubCardId = null;
        /// <summary>
        /// These are compared against lowercased Path.GetExtension results, so entries must be
        /// lowercase and include the leading dot. UploadFile rejects any name whose extension is in
        /// neither list.
        /// </summary>
        private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp" };
        private static readonly string[] VideoExtensions = { ".mp4", ".avi" };

        /// <summary>
        /// Added as an empty attribute to each rendered element so that the component's scoped
        /// stylesheet rules match them.
        /// </summary>
        private const string CssScope = "b-8vglhju5qx";

        #region Razor渲染

        /// <summary>
        /// Sequence numbers are fixed literals, one per source position. Blazor's diffing depends
        /// on each call site keeping the same number across renders, so added elements need fresh
        /// unique numbers rather than a renumbering.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            if (QuestionDisplayStatus != false)         // 为false就是设置了不显示
            {
                __builder.OpenElement(0, "div");
                // Table mode gets no grid class. Otherwise 12 is divided by the width ratio, so a
                // ratio of 3 yields "col-4" and a ratio of 2 yields "col-6".
                __builder.AddAttribute(1, "class", IsInTable ? "" : $"col-{12 / Question.placeholder_width_ratio}");
                // An offset of 20 gives "padding: 6px 8px; padding-left:20px;", and the later
                // declaration overrides the left padding. A null or zero offset, or table mode,
                // keeps the base padding only.
                __builder.AddAttribute(2, "style", "padding: 6px 8px;" + (IsInTable || (Question.offset ?? 0) == 0 ? "" : $" padding-left:{Question.offset}px;"));
                __builder.AddAttribute(3, CssScope);

                __builder.OpenElement(4, "div");
                __builder.AddAttribute(5, "style", "width: 100%;");
                __builder.AddAttribute(6, CssScope);

                // 表格模式下不显示label，否则显示
                if (!IsInTable)
                {
                    __builder.OpenComponent<MudText>(7);
                    __builder.AddAttribute(8, "ChildContent", (RenderFragment)(titleBuilder =>
                    {
                        if (HasValue)
                        {
                            titleBuilder.OpenComponent<MudIcon>(9);
                            titleBuilder.AddComponentParameter(10, "Icon", Icons.Material.Filled.CheckCircle);
                            titleBuilder.AddComponentParameter(11, "Color", Color.Primary);
                            titleBuilder.AddComponentParameter(12, "Size", Size.Small);
                            titleBuilder.AddComponentParameter(13, "Style", "vertical-align: middle; margin-right: 5px;");
                            titleBuilder.CloseComponent();
                        }

                        if (Question.is_required)
                        {
                            titleBuilder.AddMarkupContent(14, $"<span style=\"color:red;display:inline-block;line-height:22px\" {CssScope}>* </span>");
                        }

                        titleBuilder.OpenElement(15, "span");
                        titleBuilder.AddAttribute(16, "style", "display:inline-block;line-height:22px");
                        titleBuilder.AddAttribute(17, CssScope);
                        titleBuilder.AddContent(18, Question.display_name);
                        titleBuilder.CloseElement();
                        titleBuilder.AddMarkupContent(19, "\n");
                        // Custom title actions follow the name. When no delegate is cascaded, the
                        // null fragment adds nothing.
                        titleBuilder.AddContent(20, QuestionTitleActions?.Invoke(FormSetService, Question, SubCardId));

                        if (ShowDebugInfo)
                        {
                            titleBuilder.OpenComponent<Cmp_Debug_QuestionRules>(21);
                            titleBuilder.AddComponentParameter(22, "Question", Question);
                            titleBuilder.CloseComponent();
                        }
                    }));
                    __builder.CloseComponent();
                }
                else
                {
                    // Table mode drops the label text and icons but still shows the title actions.
                    __builder.AddContent(23, QuestionTitleActions?.Invoke(FormSetService, Question, SubCardId));
                }

                __builder.OpenElement(24, "div");
                __builder.AddAttribute(25, "class", "question-content");
                __builder.AddAttribute(26, CssScope);

                __builder.OpenElement(27, "div");
                __builder.AddAttribute(28, "style", IsInTable ? "" : _style);
                __builder.AddAttribute(29, CssScope);

                // 题目提示标签
                if (Question.is_show_label)
                {
                    // The same label_text is shown either by the tip component or as raw HTML,
                    // depending on is_tip_label.
                    if (Question.is_tip_label)
                    {
                        __builder.OpenComponent<DorrinorQuestionTipLabel>(30);
                        __builder.AddComponentParameter(31, "LabelText", Question.label_text);
                        __builder.CloseComponent();
                    }
                    else
                    {
                        __builder.OpenComponent<MudHtmlViewer>(32);
                        __builder.AddComponentParameter(33, "Html", Question.label_text);
                        __builder.CloseComponent();
                    }
                }

                // 题目文件上传
                __builder.OpenElement(34, "div");
                __builder.AddAttribute(35, CssScope);

                if (!string.IsNullOrEmpty(Question.prefix_text))
                {
                    __builder.OpenElement(36, "span");
                    __builder.AddAttribute(37, "class", "mr-2");
                    __builder.AddAttribute(38, CssScope);
                    __builder.AddContent(39, Question.prefix_text);
                    __builder.CloseElement();
                }

                __builder.OpenElement(40, "div");
                __builder.AddAttribute(41, CssScope);

                // 文件上传控件
                __builder.OpenComponent<MudFileUpload<IReadOnlyList<IBrowserFile>>>(42);
                // Accept only filters the browser's picker. UploadFile checks the extension again,
                // because a user can still choose other files.
                __builder.AddComponentParameter(43, "Accept", ".png,.jpeg,.bmp,.webp,.jpg,.mp4,.avi");
                // The whole selection arrives at once. OnInputFileChanged decides how many of its
                // files are actually stored.
                __builder.AddComponentParameter(44, "FilesChanged", EventCallback.Factory.Create<IReadOnlyList<IBrowserFile>>(this, OnInputFileChanged));
                // Multi-select is enabled only when the limit is above 1. A null limit makes the
                // lifted comparison false, so with no limit the picker takes a single file at a
                // time.
                __builder.AddComponentParameter(45, "multiple", Question.file_max_file_count > 1);
                __builder.AddComponentParameter(46, "Disabled", IsReadOnly);
                __builder.AddAttribute(47, "ActivatorContent", (RenderFragment)(activatorBuilder =>
                {
                    activatorBuilder.OpenComponent<MudButton>(48);
                    activatorBuilder.AddComponentParameter(49, "Variant", Variant.Filled);
                    activatorBuilder.AddComponentParameter(50, "Color", Color.Primary);
                    activatorBuilder.AddComponentParameter(51, "StartIcon", Icons.Material.Filled.CloudUpload);
                    // The button greys out once the stored count reaches the limit, or when the
                    // field is read-only.
                    activatorBuilder.AddComponentParameter(52, "Disabled", !CanUploadMore || IsReadOnly);
                    activatorBuilder.AddAttribute(53, "ChildContent", (RenderFragment)(buttonBuilder =>
                    {
                        buttonBuilder.AddMarkupContent(54, "\n上传文件 (");
                        buttonBuilder.AddContent(55, _uploadedFiles.Count);
                        buttonBuilder.AddContent(56, "/");
                        // With no limit the label shows 15 as the maximum, for example "(2/15)".
                        // CanUploadMore applies no limit in that case.
                        buttonBuilder.AddContent(57, Question.file_max_file_count ?? 15);
                        buttonBuilder.AddMarkupContent(58, ")\n");
                    }));
                    activatorBuilder.CloseComponent();
                }));
                __builder.CloseComponent();

                // 文件列表展示
                if (_uploadedFiles.Any())
                {
                    __builder.OpenComponent<MudGrid>(59);
                    __builder.AddComponentParameter(60, "Class", "mt-2");
                    __builder.AddComponentParameter(61, "Spacing", 1);
                    __builder.AddAttribute(62, "ChildContent", (RenderFragment)(gridBuilder =>
                    {
                        // A preview is chosen per file by extension: an image tag, a video tag, or
                        // a generic icon for anything else.
                        foreach (var file in _uploadedFiles)
                        {
                            // Strips the GUID prefix added by UploadFile, so the user sees the
                            // original file name.
                            var displayName = GetDisplayName(file);
                            gridBuilder.OpenComponent<MudItem>(63);
                            gridBuilder.AddComponentParameter(64, "xs", 6);
                            gridBuilder.AddComponentParameter(65, "sm", 6);
                            gridBuilder.AddComponentParameter(66, "md", 4);
                            gridBuilder.AddComponentParameter(67, "lg", 2);
                            gridBuilder.AddAttribute(68, "ChildContent", (RenderFragment)(itemBuilder =>
                            {
                                itemBuilder.OpenElement(69, "div");
                                itemBuilder.AddAttribute(70, "class", "file-item");
                                itemBuilder.AddAttribute(71, CssScope);

                                // 文件头部：名称和删除按钮
                                itemBuilder.OpenElement(72, "div");
                                itemBuilder.AddAttribute(73, "class", "file-item-header");
                                itemBuilder.AddAttribute(74, CssScope);
                                itemBuilder.OpenComponent<MudText>(75);
                                itemBuilder.AddComponentParameter(76, "Class", "text-truncate");
                                itemBuilder.AddComponentParameter(77, "Style", "max-width: 70%;");
                                itemBuilder.AddAttribute(78, "ChildContent", (RenderFragment)(nameBuilder =>
                                {
                                    nameBuilder.AddContent(79, displayName);
                                }));
                                itemBuilder.CloseComponent();
                                itemBuilder.AddMarkupContent(80, "\n");
                                itemBuilder.OpenComponent<MudIconButton>(81);
                                itemBuilder.AddComponentParameter(82, "Icon", Icons.Material.Filled.Delete);
                                itemBuilder.AddComponentParameter(83, "Color", Color.Error);
                                itemBuilder.AddComponentParameter(84, "Size", Size.Small);
                                itemBuilder.AddComponentParameter(85, "Disabled", IsReadOnly);
                                // The foreach variable is a fresh variable on each iteration, so
                                // each delete button's lambda removes its own file.
                                itemBuilder.AddComponentParameter(86, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveFile(file)));
                                itemBuilder.CloseComponent();
                                itemBuilder.CloseElement();
                                itemBuilder.AddMarkupContent(87, "\n");

                                // 文件内容区域
                                itemBuilder.OpenElement(88, "div");
                                itemBuilder.AddAttribute(89, "class", "file-item-content");
                                itemBuilder.AddAttribute(90, CssScope);
                                if (IsImageFile(file))
                                {
                                    // 图片预览
                                    itemBuilder.OpenElement(91, "img");
                                    // Points at the same wwwroot/uploads folder that UploadFile
                                    // writes to and RemoveFile deletes from.
                                    itemBuilder.AddAttribute(92, "src", "/uploads/" + file);
                                    itemBuilder.AddAttribute(93, "alt", displayName);
                                    itemBuilder.AddAttribute(94, "class", "file-preview-image");
                                    itemBuilder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PreviewImage(file)));
                                    // On the first load error the handler is cleared and src is
                                    // reassigned after 500 ms. This retries exactly once, because
                                    // a second failure finds no handler.
                                    itemBuilder.AddAttribute(96, "onerror", "this.onerror=null;setTimeout(()=>{this.src=this.src;},500);");
                                    itemBuilder.AddAttribute(97, CssScope);
                                    itemBuilder.CloseElement();
                                }
                                else if (IsVideoFile(file))
                                {
                                    // 视频预览
                                    itemBuilder.OpenElement(98, "video");
                                    itemBuilder.AddAttribute(99, "src", "/uploads/" + file);
                                    itemBuilder.AddAttribute(100, "class", "file-preview-image");
                                    itemBuilder.AddAttribute(101, "controls");
                                    // With preload set to metadata, the browser loads only the
                                    // video's header until playback starts.
                                    itemBuilder.AddAttribute(102, "preload", "metadata");
                                    itemBuilder.AddAttribute(103, "style", "width:100%; height:100%; object-fit:contain;");
                                    itemBuilder.AddAttribute(104, CssScope);
                                    itemBuilder.AddMarkupContent(105, "\n您的浏览器不支持视频播放。\n");
                                    itemBuilder.CloseElement();
                                }
                                else
                                {
                                    // 其他文件：显示文件图标
                                    itemBuilder.OpenElement(106, "div");
                                    itemBuilder.AddAttribute(107, "class", "file-icon-container");
                                    itemBuilder.AddAttribute(108, CssScope);
                                    itemBuilder.OpenComponent<MudIcon>(109);
                                    itemBuilder.AddComponentParameter(110, "Icon", Icons.Material.Outlined.InsertDriveFile);
                                    itemBuilder.AddComponentParameter(111, "Size", Size.Large);
                                    itemBuilder.AddComponentParameter(112, "Color", Color.Primary);
                                    itemBuilder.CloseComponent();
                                    itemBuilder.CloseElement();
                                }
                                itemBuilder.CloseElement();
                                itemBuilder.CloseElement();
                            }));
                            gridBuilder.CloseComponent();
                        }
                    }));
                    __builder.CloseComponent();
                }

                // 上传进度
                if (_isUploading)
                {
                    __builder.OpenComponent<MudProgressLinear>(113);
                    __builder.AddComponentParameter(114, "Color", Color.Primary);
                    __builder.AddComponentParameter(115, "Value", _progressValue);
                    __builder.AddComponentParameter(116, "Class", "mt-2");
                    __builder.CloseComponent();
                    __builder.AddMarkupContent(117, "\n");
                    __builder.OpenComponent<MudText>(118);
                    __builder.AddAttribute(119, "ChildContent", (RenderFragment)(progressBuilder =>
                    {
                        progressBuilder.AddMarkupContent(120, "上传进度: ");
                        progressBuilder.AddContent(121, _progressValue);
                        progressBuilder.AddContent(122, "%");
                    }));
                    __builder.CloseComponent();
                }

                // Closes the wrapper opened at sequence 40, so the suffix text sits beside the
                // upload block rather than inside it.
                __builder.CloseElement();

                if (!string.IsNullOrEmpty(Question.suffix_text))
                {
                    __builder.OpenElement(123, "span");
                    __builder.AddAttribute(124, "class", "ml-2");
                    __builder.AddAttribute(125, CssScope);
                    __builder.AddContent(126, Question.suffix_text);
                    __builder.CloseElement();
                }

                // These close, innermost first, the elements opened at sequences 34, 27, 24, 4 and
                // 0.
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }

        #endregion Razor渲染

        #region 生命周期管理

        protected override async Task OnPageInitializedAsync()
        {
            await base.OnPageInitializedAsync();

            _logger.LogInformation($"DorrinorFormQuestionFile - {Question.display_name} - {Question.id} 初始化");

            // 注册事件监听
            if (FormSetService != null)
            {
                // This subscription is paired with the removal in OnPageDisposedAsync. Without
                // that removal the service would keep calling a disposed component.
                FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
            }

            // A null or missing answer becomes an empty list, so _uploadedFiles is never null
            // after initialization.
            _uploadedFiles = ConvertToStringList(FormSetService?.GetQuestionValue(Question, SubCardId)) ?? new List<string>();

            _previousQuestionId = Question.id;
            _previousSubCardId = SubCardId;
            _previousUploadedFiles = new List<string>(_uploadedFiles);
            _previousVisibility = QuestionDisplayStatus;
        }

        /// <summary>
        /// Called whenever the service reports a value change in the form, which may concern other
        /// questions. The stored answer is therefore reread and compared each time.
        /// </summary>
        private void HandleFormValueChanged()
        {
            // 只更新 UI 逻辑层的值，不直接调用 Set 以免死循环
            var newVal = ConvertToStringList(FormSetService?.GetQuestionValue(Question, SubCardId)) ?? new List<string>();

            // 只有当值真正改变时才重新赋值（避免无限循环）
            if (!(new HashSet<string>(_uploadedFiles)).SetEquals(new HashSet<string>(newVal)))
                _uploadedFiles = new List<string>(newVal);

            // InvokeAsync runs StateHasChanged on the component's renderer context, because the
            // event may be raised from outside it. The returned task is discarded, and the
            // component re-renders even when the list was left unchanged.
            _ = InvokeAsync(StateHasChanged);
        }

        protected override async Task OnParametersSetAsync()
        {
            await base.OnParametersSetAsync();
        }

        #endregion 生命周期管理

        #region 文件管理逻辑

        /// <summary>
        /// 是否可以继续上传
        /// </summary>
        private bool CanUploadMore =>
            Question.file_max_file_count.HasValue
            ? _uploadedFiles.Count < Question.file_max_file_count.Value
            : true;

        /// <summary>
        /// 文件选择后触发的方法
        /// </summary>
        private async Task OnInputFileChanged(IReadOnlyList<IBrowserFile> files)
        {
            // Repeats the read-only guard, because the disabled state only affects the rendered
            // controls.
            if (IsReadOnly) return;

            // The limit is checked before the loop and again before each file. With a limit of 3,
            // one stored file and four picked, two uploads succeed and the rest are skipped
            // without a message. A failed upload does not raise the count, so the next file is
            // still tried.
            if (!CanUploadMore)
                return;

            // 处理每个文件
            foreach (var file in files)
            {
                if (!CanUploadMore)
                    break;

                // Files are awaited one after another, so _isUploading and _progressValue always
                // describe a single file.
                await UploadFile(file);
            }
        }

        /// <summary>
        /// 文件上传逻辑
        /// </summary>
        private async Task UploadFile(IBrowserFile file)
        {
            if (file is null) return;

            // Only the extension is checked, and the check ignores case. For example "scan.PDF" is
            // rejected with a warning before anything is written.
            if (!IsImageFile(file.Name) && !IsVideoFile(file.Name))
            {
                _logger.LogWarning("不支持的文件类型: {FileName}", file.Name);
                inj_snackbar.Add("不支持的文件类型：" + file.Name, Severity.Warning);
                return;
            }

            try
            {
                _isUploading = true;
                _logger.LogInformation("开始上传文件: {FileName}", file.Name);

                // 确定文件存储路径
                var uploadPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "uploads");
                if (!Directory.Exists(uploadPath))
                {
                    Directory.CreateDirectory(uploadPath);
                    _logger.LogInformation("创建上传目录: {UploadPath}", uploadPath);
                }

                // 生成唯一文件名
                var fileNameWithoutExt = Path.GetFileNameWithoutExtension(file.Name);
                var extension = Path.GetExtension(file.Name);
                // For "photo_1.png" this gives a new GUID, then "_photo_1.png". The GUID text
                // contains hyphens but no underscores, so GetDisplayName's split at the first
                // underscore recovers "photo_1.png".
                var uniqueFileName = $"{Guid.NewGuid()}_{fileNameWithoutExt}{extension}";

                // 最终文件路径
                var filePath = Path.Combine(uploadPath, uniqueFileName);

                // 保存文件
                await using var stream = file.OpenReadStream(maxAllowedSize: 10 * 1024 * 1024); // 10MB 限制
                await using var fs = File.Create(filePath);

                // 创建一个缓冲区来读取文件内容，以便更新进度条
                var buffer = new byte[4096];
                var totalBytes = 0L;
                int bytesRead;

                while ((bytesRead = await stream.ReadAsync(buffer)) > 0)
                {
                    await fs.WriteAsync(buffer.AsMemory(0, bytesRead));
                    totalBytes += bytesRead;
                    // For a 10,000-byte file the value goes 40.96, 81.92, then 100. The division
                    // only runs after bytes were read, so an empty file never reaches it.
                    _progressValue = (double)totalBytes / file.Size * 100;
                    StateHasChanged(); // 刷新UI进度
                }

                // The file is flushed and closed before its name becomes part of the answer. The
                // await using disposal at the end of the block then has nothing left to write.
                await fs.FlushAsync();
                fs.Close();

                _logger.LogInformation("文件上传成功: {FileName}", uniqueFileName);

                // 模拟一下耗时，保证进度条动画可见
                await Task.Delay(100);

                // 保存字段值（存储文件名）
                _uploadedFiles.Add(uniqueFileName);
                // The service receives a separate copy, not the list the component keeps changing.
                var updatedFiles = new List<string>(_uploadedFiles);
                var success = await SetQuestionValueSafeAsync(updatedFiles, SubCardId);
                if (success)
                {
                    _uploadedFiles = updatedFiles;
                    _previousUploadedFiles = new List<string>(_uploadedFiles);
                    // Tells other listeners the answer changed. If this comes back through
                    // HandleFormValueChanged, the set comparison finds nothing new.
                    FormSetService.NotifyQuestionValueChanged();
                }
                else
                {
                    // The name is dropped again when the save fails. If SetQuestionValueSafeAsync
                    // already reloaded the list from the service, the name is absent and this does
                    // nothing.
                    _uploadedFiles.Remove(uniqueFileName);
                }

                // 通知 UI 更新
                await InvokeAsync(StateHasChanged);
            }
            catch (UnauthorizedAccessException UAEx)
            {
                // This handler must come before the general Exception handler, because C# rejects
                // a catch that a previous catch already covers.
                _logger.LogError(UAEx, "文件上传失败：权限被拒绝。路径: {UploadPath}", Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "uploads"));
                inj_snackbar.Add("文件上传失败：权限不足，请联系管理员", Severity.Error);
            }
            catch (Exception Ex)
            {
                _logger.LogError(Ex, "文件上传失败");
                inj_snackbar.Add("文件上传失败：" + Ex.Message, Severity.Error);
            }
            finally
            {
                // This runs after success, failure or an exception, so the progress bar always
                // disappears and restarts at 0 for the next file.
                _isUploading = false;

                _progressValue = 0;
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// 删除已上传的文件
        /// </summary>
        private async Task RemoveFile(string fileName)
        {
            // Same read-only guard as the upload path.
            if (IsReadOnly) return;

            // IndexOf finds the first match. The index is kept so a failed save can put the name
            // back in the same place.
            var index = _uploadedFiles.IndexOf(fileName);
            if (index < 0)
                return;

            // The name is removed before saving, and the shorter list is copied for the service.
            _uploadedFiles.RemoveAt(index);
            var updatedFiles = new List<string>(_uploadedFiles);
            bool success;
            // Exceptions other than InvalidOperationException pass through
            // SetQuestionValueSafeAsync and are reported here as a failed removal.
            try
            {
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
                // The file on disk is deleted only after the answer without it has been saved, so
                // a failed save never loses a file that is still referenced. A failed delete is
                // only logged, and the answer stays without the name.
                _uploadedFiles = updatedFiles;
                _previousUploadedFiles = new List<string>(_uploadedFiles);
                FormSetService.NotifyQuestionValueChanged();
                try
                {
                    var path = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "uploads", fileName);
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                        _logger.LogInformation("文件删除成功: {FileName}", fileName);
                    }
                }
                catch (Exception Ex)
                {
                    _logger.LogError(Ex, "文件删除失败: {FileName}", fileName);
                }
            }
            else
            {
                // Rollback. With [a,b,c], removing c at index 2 and a failed save, c goes back at
                // index 2. Math.Min clamps the index if the list has meanwhile shrunk, and the
                // Contains check skips reinsertion when a reload already restored the name.
                if (!_uploadedFiles.Contains(fileName))
                    _uploadedFiles.Insert(Math.Min(index, _uploadedFiles.Count), fileName);
            }

            StateHasChanged();
        }

        /// <summary>
        /// 获取文件图标
        /// </summary>
        private string GetFileIcon(string fileName)
        {
            // Image extensions map to the image icon and everything else maps to the generic file
            // icon, using the same case-insensitive extension test as IsImageFile.
            var extension = Path.GetExtension(fileName).ToLowerInvariant();
            return ImageExtensions.Contains(extension)
                ? Icons.Material.Outlined.Image
                : Icons.Material.Outlined.InsertDriveFile;
        }

        // 图片预览方法
        private async Task PreviewImage(string fileName)
        {
            // Only images are passed to the dialog, so the start index counts images alone. In
            // [a.mp4, b.png, c.jpg], clicking c.jpg opens at index 1.
            var imageFiles = _uploadedFiles.Where(IsImageFile).ToList();
            if (imageFiles.Any())
            {
                var index = imageFiles.IndexOf(fileName);
                var parameters = new DialogParameters<ImagePreviewDialog>
                                                {
                    { x => x.Images, imageFiles },
                    { x => x.InitialIndex, index }
                };

                var options = new DialogOptions
                {
                    MaxWidth = MaxWidth.ExtraExtraLarge,
                    FullScreen = false
                };

                await inj_dialogService.ShowAsync<ImagePreviewDialog>("图片预览", parameters, options);
            }
        }

        #endregion 文件管理逻辑

        #region 生命周期管理逻辑

        protected override async Task OnPageDisposedAsync()
        {
            await base.OnPageDisposedAsync();

            _logger.LogInformation($"DorrinorFormQuestionFile - {Question.display_name} - {Question.id} 销毁");

            // 注销事件监听
            if (FormSetService != null)
            {
                // Removes the handler added in OnPageInitializedAsync. A null service means
                // nothing was added.
                FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
            }
        }

        /// <summary>
        /// 安全地设置题目值（带异常处理和用户反馈）
        /// </summary>
        /// <param name="value">要设置的值</param>
        /// <returns>是否设置成功</returns>
        private async Task<bool> SetQuestionValueSafeAsync(object value, Guid? subCardId = null, bool triggerRules = true)
        {
            // Without a service no save is attempted, and callers treat false as a failed save and
            // roll back.
            if (FormSetService == null) return false;

            try
            {
                // A null sub-card id falls back to the cascaded one. Both callers pass SubCardId
                // explicitly anyway.
                var targetSubCardId = subCardId ?? SubCardId;
                // When rules are to be triggered, the user is asked before an answer is cleared.
                // On refusal the local list is replaced by the stored answer and the snapshot is
                // updated, a re-render is queued, and false makes the caller undo its change.
                if (triggerRules && !await ConfirmAnswerClearAsync(FormSetService, Question, value, targetSubCardId))
                {
                    _uploadedFiles = ConvertToStringList(FormSetService.GetQuestionValue(Question, targetSubCardId)) ?? new List<string>();
                    _previousUploadedFiles = new List<string>(_uploadedFiles);
                    await InvokeAsync(StateHasChanged);
                    return false;
                }

                // triggerRules is passed on unchanged, so a caller can save without rule
                // confirmation or rule effects by passing false.
                await FormSetService.SetQuestionValue(Question, value, targetSubCardId, triggerRules);
                return true;
            }
            catch (InvalidOperationException ex)
            {
                // Only InvalidOperationException is handled here. Any other exception propagates
                // to the calling upload or removal code, which reports it.
                _logger.LogError(ex, $"DorrinorFormQuestionFile - {Question.display_name} - {Question.id} 设置题目答案失败：数据记录未找到");
                inj_snackbar.Add($"数据记录未找到，请刷新页面后重试", Severity.Error);
                return false;
            }
        }

        private List<string>? ConvertToStringList(object? value)
        {
            // A null value stays null, which is distinct from an empty answer. Callers replace it
            // with an empty list.
            if (value is null)
                return null;

            // Lists and other string sequences are normalized into a new list. Whitespace and
            // wrapping brackets or quotes are trimmed from each entry, and blank entries are
            // dropped.
            if (value is List<string> list)
                return NormalizeFileList(list);

            if (value is IEnumerable<string> enumerable && value is not string)
                return NormalizeFileList(enumerable);

            if (value is string str)
            {
                if (string.IsNullOrEmpty(str))
                    return new List<string>();

                // A comma-separated string is split into entries. For example
                // "[\"a.png\",\"b.jpg\"]" splits into "[\"a.png\"" and "\"b.jpg\"]", which
                // NormalizeStoredFileName trims to a.png and b.jpg.
                if (str.Contains(','))
                    return NormalizeFileList(str.Split(',', StringSplitOptions.RemoveEmptyEntries));

                return NormalizeFileList(new[] { str });
            }

            // Any other value type is treated as a single name taken from its ToString text.
            var fallback = value.ToString();
            if (string.IsNullOrEmpty(fallback))
                return new List<string>();

            return NormalizeFileList(new[] { fallback });
        }

        private static List<string> NormalizeFileList(IEnumerable<string> files)
        {
            // Entries are trimmed first and filtered afterwards, so one that trims down to
            // nothing, such as "[]", is also dropped.
            return files
                .Select(NormalizeStoredFileName)
                .Where(file => !string.IsNullOrWhiteSpace(file))
                .ToList();
        }

        private static string NormalizeStoredFileName(string fileName)
        {
            // Whitespace is trimmed first, then braces, square brackets and double quotes at
            // either end. A null entry stays null, and NormalizeFileList drops it.
            return fileName?.Trim().Trim('{', '}', '[', ']', '"')!;
        }

        /// <summary>
        /// 从原始文件名中提取显示名（去掉GUID前缀）
        /// </summary>
        private static string GetDisplayName(string fileName)
        {
            // A count of 2 splits only at the first underscore. "abc_x_y.png" shows as "x_y.png",
            // and a name with no underscore is shown whole.
            var parts = fileName.Split('_', 2);
            return parts.Length == 2 ? parts[1] : fileName;
        }

        /// <summary>
        /// 判断是否为图片文件
        /// </summary>
        private static bool IsImageFile(string fileName)
        {
            // The extension is lowercased, so "IMG.JPG" counts as an image. A name without an
            // extension yields an empty string and is not an image.
            var ext = Path.GetExtension(fileName).ToLowerInvariant();
            return ImageExtensions.Contains(ext);
        }

        /// <summary>
        /// 判断是否为视频文件
        /// </summary>
        private static bool IsVideoFile(string fileName)
        {
            // Same case-insensitive extension test against the video list. Only .mp4 and .avi
            // qualify.
            var ext = Path.GetExtension(fileName).ToLowerInvariant();
            return VideoExtensions.Contains(ext);
        }

        #endregion 生命周期管理逻辑
    }
}
