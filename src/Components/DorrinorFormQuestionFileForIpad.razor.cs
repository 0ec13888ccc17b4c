/*
 * Renders one form question that lets the user attach image and video files, saves each upload
 * under wwwroot/uploads with a GUID prefix, and keeps the question's answer as the list of stored
 * file names. On initialization it reads the current answer from the cascaded form service and
 * subscribes to that service's change event, so edits made elsewhere refresh the list; disposal
 * removes the subscription. Upload and removal both change the local list first, write the whole
 * list back through SetQuestionValueSafeAsync, and undo the local change if that write fails. The
 * render tree is built by hand, with one tile per file drawn by BuildFileItem.
 */
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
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
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Dorrinor.FormSetLib.Components
{
    public class DorrinorFormQuestionFileForIpad : Base, IAsyncDisposable
    {
        /// <summary>
        /// Added as an empty attribute to every element this component emits, including the literal
        /// markup span, so that the scoped stylesheet's attribute selectors match them.
        /// </summary>
        private const string CssScope = "b-2bjll75ptf";

        [CascadingParameter(Name = "FormSetService")]
        [EditorRequired]
        public IFormsetService FormSetService { get; set; }

        [CascadingParameter(Name = "SubCardId")]
        [EditorRequired]
        public Guid? SubCardId { get; set; }

        [Parameter][EditorRequired]
        public form_question Question { get; set; }

        [CascadingParameter(Name = "IsReadOnlyEvent")]
        bool IsReadOnly { get; set; } = false;

        [Parameter]
        public AdaptiveDeviceType AdaptiveDeviceType { get; set; } = AdaptiveDeviceType.PC;

        [Parameter]
        public bool IsInTable { get; set; } = false;

        [Inject]
        ILogger<DorrinorFormQuestionFileForIpad> _logger { get; set; }

        [Inject]
        ILoggerFactory inj_loggerFactory { get; set; }

        [Inject]
        IJSRuntime inj_jsRuntime { get; set; }

        [Inject]
        ISnackbar inj_snackbar { get; set; }

        [Inject]
        IDialogService inj_dialogService { get; set; }

        [Inject]
        IStaticDataService inj_staticDataService { get; set; }

        [Inject]
        IConfiguration inj_configuration { get; set; }

        [Inject]
        IDbContextFactory<CubeDbContext> ContextFactory { get; set; }

        string _style => $"width: {Question.text_width ?? 100}%";
        /// <summary>
        /// Null when no form service is cascaded, which still renders the question; only an
        /// explicit false from the service hides it.
        /// </summary>
        bool? QuestionDisplayStatus => this.FormSetService?.TryGetQuestionStatus(Question, SubCardId);
        /// <summary>
        /// Stored names in the form "{guid}_{original name}{extension}", the same strings that are
        /// written as the question's answer.
        /// </summary>
        List<string> _uploadedFiles = new();
        bool _isUploading = false;
        double _progressValue = 0;
        List<string> _previousUploadedFiles;
        /// <summary>
        /// Snapshot of the display status taken at initialization, alongside the question id,
        /// sub-card id and file list below.
        /// </summary>
        bool? _previousVisibility;
        Guid _previousQuestionId;
        Guid? _previousSubCardId;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Returning before any element is opened renders nothing at all, so a hidden question
            // leaves no empty column behind.
            if (QuestionDisplayStatus == false)
                return;

            builder.OpenElement(0, "div");
            // Integer division of the 12-column grid: a ratio of 3 gives "col-4" and a ratio of 2
            // gives "col-6". Inside a table the cell sets the width, so no column class or offset
            // is applied.
            builder.AddAttribute(1, "class", IsInTable ? "" : $"col-{12 / Question.placeholder_width_ratio}");
            builder.AddAttribute(2, "style", !IsInTable && Question.offset.HasValue ? $"margin-left:{Question.offset}px;" : "");
            builder.AddAttribute(3, CssScope);

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "style", "width: 100%; padding: 6px 8px;margin-bottom:1.1rem;");
            builder.AddAttribute(6, CssScope);

            if (!IsInTable)
            {
                // The title row (required marker, display name, and the question id for admins) is
                // shown only outside tables.
                builder.OpenComponent<MudText>(7);
                builder.AddAttribute(8, "ChildContent", (RenderFragment)(titleBuilder =>
                {
                    if (Question.is_required)
                    {
                        titleBuilder.AddMarkupContent(9, "<span style=\"color:red\" b-2bjll75ptf>* </span>");
                    }
                    titleBuilder.AddContent(10, Question.display_name);
                    if (IsCurrentUserAdmin)
                    {
                        titleBuilder.OpenElement(11, "span");
                        titleBuilder.AddAttribute(12, CssScope);
                        titleBuilder.AddContent(13, " - ");
                        titleBuilder.AddContent(14, Question.id);
                        titleBuilder.CloseElement();
                    }
                }));
                builder.CloseComponent();
            }

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "question-content");
            builder.AddAttribute(17, CssScope);

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "style", IsInTable ? "" : _style);
            builder.AddAttribute(20, CssScope);

            if (Question.is_show_label)
            {
                if (Question.is_tip_label)
                {
                    builder.OpenComponent<DorrinorQuestionTipLabel>(21);
                    builder.AddComponentParameter(22, "LabelText", Question.label_text);
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenComponent<MudHtmlViewer>(23);
                    builder.AddComponentParameter(24, "Html", Question.label_text);
                    builder.CloseComponent();
                }
            }

            builder.OpenElement(25, "div");
            builder.AddAttribute(26, CssScope);

            if (!string.IsNullOrEmpty(Question.prefix_text))
            {
                builder.OpenElement(27, "span");
                builder.AddAttribute(28, "class", "mr-2");
                builder.AddAttribute(29, CssScope);
                builder.AddContent(30, Question.prefix_text);
                builder.CloseElement();
            }

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, CssScope);

            // The sequence numbers are fixed literals so Blazor's diff can match nodes between
            // renders; keep each one unique within its builder when adding elements.
            builder.OpenComponent<MudFileUpload<IReadOnlyList<IBrowserFile>>>(33);
            // This only filters the browser's file picker; UploadFile checks the extension again
            // against ImageExtensions and VideoExtensions.
            builder.AddComponentParameter(34, "Accept", ".png,.jpeg,.bmp,.webp,.jpg,.mp4,.avi");
            builder.AddComponentParameter(35, "FilesChanged", EventCallback.Factory.Create<IReadOnlyList<IBrowserFile>>(this, OnInputFileChanged));
            // A null maximum makes the lifted comparison false, so the picker allows multiple
            // selection only when an explicit limit above 1 is set.
            builder.AddComponentParameter(36, "multiple", Question.file_max_file_count > 1);
            builder.AddAttribute(37, "ActivatorContent", (RenderFragment)(activatorBuilder =>
            {
                activatorBuilder.OpenComponent<MudButton>(38);
                activatorBuilder.AddComponentParameter(39, "Variant", Variant.Filled);
                activatorBuilder.AddComponentParameter(40, "Color", Color.Primary);
                activatorBuilder.AddComponentParameter(41, "StartIcon", Icons.Material.Filled.CloudUpload);
                // Disabled once the limit is reached or the form is read-only. The label shows 15
                // as the limit when none is set, although CanUploadMore then never blocks.
                activatorBuilder.AddComponentParameter(42, "Disabled", !CanUploadMore || IsReadOnly);
                activatorBuilder.AddAttribute(43, "ChildContent", (RenderFragment)(buttonBuilder =>
                {
                    buttonBuilder.AddMarkupContent(44, "上传文件 (");
                    buttonBuilder.AddContent(45, _uploadedFiles.Count);
                    buttonBuilder.AddContent(46, "/");
                    buttonBuilder.AddContent(47, Question.file_max_file_count ?? 15);
                    buttonBuilder.AddMarkupContent(48, ")");
                }));
                activatorBuilder.CloseComponent();
            }));
            builder.CloseComponent();

            if (_uploadedFiles.Any())
            {
                builder.OpenComponent<MudGrid>(49);
                builder.AddComponentParameter(50, "Class", "mt-2");
                builder.AddComponentParameter(51, "Spacing", 1);
                builder.AddAttribute(52, "ChildContent", (RenderFragment)(gridBuilder =>
                {
                    foreach (var file in _uploadedFiles)
                    {
                        // Drops the GUID prefix for display: "<guid>_my_photo.png" splits into
                        // three parts, and joining every part after the first gives back
                        // "my_photo.png". GUIDs in the default format contain no underscores, so
                        // underscores in the original name are kept.
                        var displayName = string.Join("_", file.Split('_').Skip(1));
                        gridBuilder.OpenComponent<MudItem>(53);
                        gridBuilder.AddComponentParameter(54, "xs", 6);
                        gridBuilder.AddComponentParameter(55, "sm", 6);
                        gridBuilder.AddComponentParameter(56, "md", 4);
                        gridBuilder.AddComponentParameter(57, "lg", 2);
                        // BuildFileItem writes into this item's own render fragment, so its
                        // sequence numbers 59 to 102 do not collide with the ones used by this
                        // method.
                        gridBuilder.AddAttribute(58, "ChildContent", (RenderFragment)(itemBuilder => BuildFileItem(itemBuilder, file, displayName)));
                        gridBuilder.CloseComponent();
                    }
                }));
                builder.CloseComponent();
            }

            if (_isUploading)
            {
                builder.OpenComponent<MudProgressLinear>(103);
                builder.AddComponentParameter(104, "Color", Color.Primary);
                builder.AddComponentParameter(105, "Value", _progressValue);
                builder.AddComponentParameter(106, "Class", "mt-2");
                builder.CloseComponent();

                builder.OpenComponent<MudText>(108);
                builder.AddAttribute(109, "ChildContent", (RenderFragment)(progressBuilder =>
                {
                    progressBuilder.AddMarkupContent(110, "上传进度: ");
                    progressBuilder.AddContent(111, _progressValue);
                    progressBuilder.AddContent(112, "%");
                }));
                builder.CloseComponent();
            }

            builder.CloseElement();

            if (!string.IsNullOrEmpty(Question.suffix_text))
            {
                builder.OpenElement(113, "span");
                builder.AddAttribute(114, "class", "ml-2");
                builder.AddAttribute(115, CssScope);
                builder.AddContent(116, Question.suffix_text);
                builder.CloseElement();
            }

            // Closes, innermost first, the prefix/suffix wrapper, the width div, the
            // question-content div, the padded div and the outer column div. The picker wrapper
            // was already closed above.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Draws one tile with the shortened name, a delete button and a preview chosen by the
        /// lowercased extension. Images get a clickable thumbnail, videos a player, and any other
        /// name a generic file icon.
        /// </summary>
        void BuildFileItem(RenderTreeBuilder builder, string file, string displayName)
        {
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "file-item");
            builder.AddAttribute(61, CssScope);

            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "file-item-header");
            builder.AddAttribute(64, CssScope);

            builder.OpenComponent<MudText>(65);
            builder.AddComponentParameter(66, "Class", "text-truncate");
            builder.AddComponentParameter(67, "Style", "max-width: 70%;");
            builder.AddAttribute(68, "ChildContent", (RenderFragment)(nameBuilder => nameBuilder.AddContent(69, displayName)));
            builder.CloseComponent();

            builder.OpenComponent<MudIconButton>(71);
            builder.AddComponentParameter(72, "Icon", Icons.Material.Filled.Delete);
            builder.AddComponentParameter(73, "Color", Color.Error);
            builder.AddComponentParameter(74, "Size", Size.Small);
            // The lambda captures this tile's stored name, so the delete button removes exactly
            // that entry from _uploadedFiles.
            builder.AddComponentParameter(75, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveFile(file)));
            builder.AddComponentParameter(76, "Disabled", IsReadOnly);
            builder.CloseComponent();

            builder.CloseElement();

            builder.OpenElement(78, "div");
            builder.AddAttribute(79, "class", "file-item-content");
            builder.AddAttribute(80, CssScope);

            var extension = Path.GetExtension(file).ToLower();
            if (ImageExtensions.Contains(extension))
            {
                builder.OpenElement(81, "img");
                builder.AddAttribute(82, "src", "/uploads/" + file);
                builder.AddAttribute(83, "alt", displayName);
                builder.AddAttribute(84, "class", "file-preview-image");
                builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PreviewImage(file)));
                // Retries loading once after 500 ms by reassigning the same src. Clearing onerror
                // first means a second failure does not start another retry.
                builder.AddAttribute(86, "onerror", "this.onerror=null;setTimeout(()=>{this.src=this.src;},500);");
                builder.AddAttribute(87, CssScope);
                builder.CloseElement();
            }
            else if (VideoExtensions.Contains(extension))
            {
                builder.OpenElement(88, "video");
                builder.AddAttribute(89, "src", "/uploads/" + file);
                builder.AddAttribute(90, "class", "file-preview-image");
                builder.AddAttribute(91, "controls");
                // Loading only metadata lets the browser show duration and size without fetching
                // the whole video for each tile.
                builder.AddAttribute(92, "preload", "metadata");
                builder.AddAttribute(93, "style", "width:100%; height:100%; object-fit:contain;");
                builder.AddAttribute(94, CssScope);
                builder.AddMarkupContent(95, "您的浏览器不支持视频播放。");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(96, "div");
                builder.AddAttribute(97, "class", "file-icon-container");
                builder.AddAttribute(98, CssScope);
                builder.OpenComponent<MudIcon>(99);
                builder.AddComponentParameter(100, "Icon", Icons.Material.Outlined.InsertDriveFile);
                builder.AddComponentParameter(101, "Size", Size.Large);
                builder.AddComponentParameter(102, "Color", Color.Primary);
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Loads the stored answer into _uploadedFiles and copies the snapshot fields. The change
        /// subscription made here is removed in OnPageDisposedAsync.
        /// </summary>
        protected override async Task OnPageInitializedAsync()
        {
            await base.OnPageInitializedAsync();
            _logger.LogInformation($"DorrinorFormQuestionFile - {Question.display_name} - {Question.id} 初始化");

            if (FormSetService!= null)
            {
                FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;

            }

            // A missing service or a null answer both leave an empty list, so later code never has
            // to check _uploadedFiles for null.
            _uploadedFiles = ConvertToStringList(FormSetService?.GetQuestionValue(Question, SubCardId))
                            ?? new List<string>();
            _previousQuestionId = Question.id;
            _previousSubCardId = SubCardId;
            // A separate copy, so later changes to _uploadedFiles do not alter this snapshot.
            _previousUploadedFiles = new List<string>(_uploadedFiles);
            _previousVisibility = QuestionDisplayStatus;
        }

        /// <summary>
        /// Called by the form service whenever an answer in the form changes, which may be on a
        /// thread outside the renderer; the re-render is therefore dispatched through InvokeAsync.
        /// </summary>
        private void HandleFormValueChanged()
        {
            var newUploadedFiles = ConvertToStringList(FormSetService?.GetQuestionValue(Question, SubCardId))
                              ?? new List<string>();

            var currentFilesSet = new HashSet<string>(_uploadedFiles);
            var newFilesSet = new HashSet<string>(newUploadedFiles);
            // Compares as sets, so order and duplicates are ignored: ["a.png","b.png"] and
            // ["b.png","a.png"] count as equal and the local list keeps its order.
            if (!currentFilesSet.SetEquals(newFilesSet))
            {
                _uploadedFiles = new List<string>(newUploadedFiles);
            }

            InvokeAsync(StateHasChanged);
        }


        protected override async Task OnParametersSetAsync()
        {
            await base.OnParametersSetAsync();
        }


        /// <summary>
        /// With file_max_file_count set to 3 and three stored files, this returns false; with no
        /// limit set, it always returns true.
        /// </summary>
        bool CanUploadMore
        {
            get
            {
                if (Question.file_max_file_count.HasValue)
                {
                    return _uploadedFiles.Count < Question.file_max_file_count.Value;
                }
                return true;
            }
        }

        /// <summary>
        /// The limit is checked again before each file because every successful upload adds to
        /// _uploadedFiles. With a limit of 5, four stored files and three picked, only the first is
        /// uploaded if it succeeds; if it fails, the next one is tried.
        /// </summary>
        async Task OnInputFileChanged(IReadOnlyList<IBrowserFile> files)
        {
            if (IsReadOnly) return;

            if (!CanUploadMore)
            {
                return;
            }

            foreach (var file in files)
            {
                if (!CanUploadMore) break;
                await UploadFile(file);
            }
        }

        /// <summary>
        /// Streams one file to disk while updating the progress bar, then saves the new list as the
        /// answer. Any exception, including an oversized stream, is logged and the upload state is
        /// reset in finally.
        /// </summary>
        async Task UploadFile(IBrowserFile file)
        {
            if (file == null) return;
            // Files whose extension is on neither list are only logged and skipped, so no empty
            // file is created for them.
            var uploadExtension = Path.GetExtension(file.Name).ToLowerInvariant();
            if (!ImageExtensions.Contains(uploadExtension) && !VideoExtensions.Contains(uploadExtension))
            {
                _logger.LogWarning("不支持的文件类型: {FileName}", file.Name);
                return;
            }
            try
            {
                _isUploading = true;
                _logger.LogInformation("开始上传文件: {FileName}", file.Name);

                var uploadDir = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "uploads");
                Directory.CreateDirectory(uploadDir);

                var fileNameWithoutExt = Path.GetFileNameWithoutExtension(file.Name);
                var extension = Path.GetExtension(file.Name);
                // The GUID prefix keeps two uploads with the same original name from overwriting
                // each other, and the display code strips it again.
                var fileName = $"{Guid.NewGuid()}_{fileNameWithoutExt}{extension}";
                var filePath = Path.Combine(uploadDir, fileName);

                // OpenReadStream throws if the file is larger than 10 MB, and the catch block
                // below handles that.
                using var stream = file.OpenReadStream(maxAllowedSize: 10 * 1024 * 1024); // 10MB 限制
                using var fileStream = File.Create(filePath);
                var buffer = new byte[4096];
                long totalBytes = 0;
                int bytesRead;
                while ((bytesRead = await stream.ReadAsync(buffer)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead));
                    totalBytes += bytesRead;
                    // Percentage of bytes copied so far: for an 8192-byte file, the first
                    // 4096-byte chunk gives 50 and the second gives 100.
                    _progressValue = (double)totalBytes / file.Size * 100;
                    StateHasChanged();
                }
                await fileStream.FlushAsync();

                _logger.LogInformation("文件上传成功: {FileName}", fileName);

                _uploadedFiles.Add(fileName);
                // The whole list is written as the answer, not just the new name, because the
                // answer holds every file of the question.
                var updatedFiles = new List<string>(_uploadedFiles);
                var setSuccess = await SetQuestionValueSafeAsync(updatedFiles, SubCardId, true);
                if (setSuccess)
                {
                    _uploadedFiles = updatedFiles;
                    _previousUploadedFiles = new List<string>(_uploadedFiles);
                    FormSetService.NotifyQuestionValueChanged();
                }
                else
                {
                    // Takes the name back out of the list when the service refuses the answer, so
                    // the view matches what is stored. The file already written to disk is left in
                    // place.
                    _uploadedFiles.Remove(fileName);
                }
                await InvokeAsync(StateHasChanged);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"文件上传失败");
            }
            finally
            {
                _isUploading = false;
                // Reset in finally so the progress bar disappears after both success and failure.
                _progressValue = 0;
                await InvokeAsync(StateHasChanged);
            }
        }


        /// <summary>
        /// Removes a stored name and writes the shortened list as the answer. Only after that write
        /// succeeds is the file deleted from disk.
        /// </summary>
        async Task RemoveFile(string fileName)
        {
            if (IsReadOnly) return;

            // The index is kept so that a failed write can put the name back at the same position.
            var index = _uploadedFiles.IndexOf(fileName);
            if (index < 0) return;

            _uploadedFiles.RemoveAt(index);
            var updatedFiles = new List<string>(_uploadedFiles);
            var setSuccess = await SetQuestionValueSafeAsync(updatedFiles, SubCardId, true);
            if (setSuccess)
            {
                _uploadedFiles = updatedFiles;
                _previousUploadedFiles = new List<string>(_uploadedFiles);
                FormSetService.NotifyQuestionValueChanged();

                // A failure to delete the file is only logged; the answer has already been
                // changed, so the name does not come back.
                try
                {
                    var filePath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "uploads", fileName);
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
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
                _uploadedFiles.Insert(index, fileName);
            }

            StateHasChanged();
        }


        /// <summary>
        /// Maps a stored name to an image icon when its extension is an image type, and to a
        /// generic file icon otherwise.
        /// </summary>
        string GetFileIcon(string fileName)
        {
            var extension = Path.GetExtension(fileName).ToLower();
            if (ImageExtensions.Contains(extension))
            {
                return Icons.Material.Outlined.Image;
            }
            else
            {
                return Icons.Material.Outlined.InsertDriveFile;
            }
        }

        /// <summary>
        /// Lowercase, dot-prefixed extensions, matched against lowercased Path.GetExtension results
        /// both when uploading and when choosing a tile's preview.
        /// </summary>
        private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp" };
        private static readonly string[] VideoExtensions = { ".mp4", ".avi" };
        /// <summary>
        /// Opens the preview dialog over every image of this question, with the clicked image's
        /// position among the images only, so videos do not shift the index. With [a.png, v.mp4,
        /// b.png], clicking b.png passes index 1.
        /// </summary>
        async Task PreviewImage(string fileName)
        {
            var imageFiles = _uploadedFiles
                .Where(f => ImageExtensions.Contains(Path.GetExtension(f).ToLower()))
                .ToList();
            if (imageFiles.Any())
            {
                var currentIndex = imageFiles.IndexOf(fileName);
                var parameters = new DialogParameters<ImagePreviewDialog>
                {
                    { x => x.Images, imageFiles },
                    { x => x.InitialIndex, currentIndex }
                };

                var options = new DialogOptions
                {
                    MaxWidth = MaxWidth.ExtraLarge,
                    FullScreen = false
                };

                await inj_dialogService.ShowAsync<ImagePreviewDialog>("图片预览", parameters, options);
            }
        }

        /// <summary>
        /// Unsubscribing here keeps the form service from calling HandleFormValueChanged on a
        /// component that is gone.
        /// </summary>
        protected override async Task OnPageDisposedAsync()
        {
            await base.OnPageDisposedAsync();
            _logger.LogInformation($"DorrinorFormQuestionFile - {Question.display_name} - {Question.id} 销毁");

            if (FormSetService != null)
            {
                FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
            }
        }

        /// <summary>
        /// Returns true only when the service accepted the value. A missing service gives false, an
        /// InvalidOperationException gives false and shows an error snackbar, and any other
        /// exception passes to the caller.
        /// </summary>
        private async Task<bool> SetQuestionValueSafeAsync(object? value, Guid? subCardId=null, bool triggerRules = true)
        {
            if (FormSetService == null)
                return false;

            try
            {
                // A null subCardId argument falls back to the component's cascaded SubCardId.
                await FormSetService.SetQuestionValue(Question, value, subCardId??SubCardId, triggerRules);
                return true;
            }
            catch (InvalidOperationException ex)
            {
                _logger.LogError(ex, $"DorrinorFormQuestionFile - {Question.display_name} - {Question.id} 设置题目答案失败：数据记录未找到");
                this.inj_snackbar.Add("数据记录未找到，请刷新页面后重试", Severity.Error);
                return false;
            }
        }
        /// <summary>
        /// Turns a stored answer into a list of names. A List&lt;string&gt; is returned as the same
        /// instance and other string sequences are copied. An empty string or empty ToString gives
        /// an empty list, and null gives null.
        /// </summary>
        private List<string>? ConvertToStringList(object? value)
        {
            if (value == null)
                return null;

            if (value is List<string> list)
                return list;

            // The check against string matters because a string is also an IEnumerable of
            // characters, not of strings.
            if (value is IEnumerable<string> enumerable && value is not string)
                return enumerable.ToList();

            if (value is string str)
            {
                if (string.IsNullOrEmpty(str))
                    return new List<string>();

                // "a.png, b.png" becomes ["a.png", "b.png"]: each part is trimmed and empty parts
                // such as the one in "a.png,," are dropped. A string without commas becomes a
                // single entry.
                if (str.Contains(','))
                    return str.Split(',', StringSplitOptions.RemoveEmptyEntries)
                              .Select(s => s.Trim())
                              .Where(s => !string.IsNullOrEmpty(s))
                              .ToList();
                else
                    return new List<string> { str };
            }

            // Any other value is used as one name through its ToString text.
            var strValue = value.ToString();
            if (string.IsNullOrEmpty(strValue))
                return new List<string>();

            return new List<string> { strValue };
        }
    }

}
