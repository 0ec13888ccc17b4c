/*
 * Lets a user attach image and video files to one form question, saves them under wwwroot/uploads
 * on the server, and keeps the question's answer, a list of stored file names, in step with the
 * cascaded form service. Initialization reads the current answer into _uploadedFiles and
 * subscribes to the service's value-changed event, and disposal unsubscribes. Uploads and removals
 * first change the local list, then write it through SetQuestionValueSafeAsync, which may ask for
 * confirmation; when that returns false the local list is rolled back. ConvertToStringList turns
 * whatever the service returns into trimmed names, and GetDisplayName strips the GUID prefix that
 * uploads add.
 */
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Dorrinor.FormSetLib.Slot.Dialog;
using System.Linq.Expressions;
using Dorrinor.Core.Services;
using Dorrinor.Core.FormSetDC;
using Microsoft.EntityFrameworkCore;
using Dorrinor.Models;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.HtmlEditor;
using Dorrinor.FormSetLib.Components.Tip;
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Dorrinor.FormSetLib.Slot.Dialog;
using System.Linq.Expressions;
using Dorrinor.Core.Services;

namespace Dorrinor.FormSetLib.Components.Question
{
    /// <summary>
    /// 专门为iPad优化的文件上传组件
    /// </summary>
    public partial class DorrinorFormQuestionFileForIpad : Base.Base, IAsyncDisposable
    {
        #region 注入服务

        [Inject] private ILogger<DorrinorFormQuestionFileForIpad> _logger { get; set; }

        [Inject] private ILoggerFactory inj_loggerFactory { get; set; }

        [Inject] private IJSRuntime inj_jsRuntime { get; set; }

        [Inject] private ISnackbar inj_snackbar { get; set; }

        [Inject] private IDialogService inj_dialogService { get; set; }

        [Inject] private IStaticDataService inj_staticDataService { get; set; }

        [Inject] private IConfiguration inj_configuration { get; set; }

        [Inject] private IDbContextFactory<CubeDbContext> ContextFactory { get; set; }

        #endregion

        #region 成员变量

        /// <summary>
        /// Working list of stored file names that the component shows; CanUploadMore counts it, and
        /// uploads, removals, confirmation refusals and external value changes all edit or replace
        /// it.
        /// </summary>
        private List<string> _uploadedFiles = [];
        /// <summary>
        /// Both are set only inside UploadFile and reset in its finally block; _progressValue is a
        /// percentage from 0 to 100.
        /// </summary>
        private bool _isUploading = false;
        private double _progressValue = 0;

        // 记录历史值
        private List<string>? _previousUploadedFiles = null;
        private bool? _previousVisibility = null;
        /// <summary>
        /// Snapshots taken at the end of initialization; the file-list snapshot is refreshed after
        /// each successful write or refused confirmation.
        /// </summary>
        private Guid _previousQuestionId = Guid.Empty;
        private Guid? _previousSubCardId = null;

        /// <summary>
        /// Entries include the leading dot and are compared against a lowercased extension, so
        /// "Photo.JPG" gives ".jpg" and matches; only these eight extensions get past UploadFile.
        /// </summary>
        private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp" };
        private static readonly string[] VideoExtensions = { ".mp4", ".avi" };

        #endregion

        #region Blazor生命周期

        protected override async Task OnPageInitializedAsync()
        {
            // Base initialization runs first, then the subscription is added before the initial
            // value is read, so a change raised after the read still reaches
            // HandleFormValueChanged.
            await base.OnPageInitializedAsync();
            _logger.LogInformation($"DorrinorFormQuestionFile - {Question.display_name} - {Question.id} 初始化");

            // 订阅表单值变化事件（必须依赖 FormSetService 层的 OnQuestionValueChangedInForm 事件）
            // 原因：OnRuleAction 提供的 Action 回调在实际流程中无法传递，规则动作值变化只能通过这个事件通知子组件
            if (FormSetService != null)
            {
                // Paired with the removal in OnPageDisposedAsync; without it the service would
                // keep calling this component after disposal.
                FormSetService.OnQuestionValueChangedInForm += HandleFormValueChanged;
            }

            // 初始化文件列表
            _uploadedFiles = ConvertToStringList(FormSetService?.GetQuestionValue(Question, SubCardId)) ?? [];

            // Copies are taken so that later edits to _uploadedFiles do not change the snapshot.
            _previousQuestionId = Question.id;
            _previousSubCardId = SubCardId;
            _previousUploadedFiles = new List<string>(_uploadedFiles);
            _previousVisibility = QuestionDisplayStatus;
        }

        /// <summary>
        /// 处理表单值变化事件
        /// </summary>
        private void HandleFormValueChanged()
        {
            // 获取最新的文件列表（如果无更新则返回空列表）
            var newFiles = ConvertToStringList(FormSetService?.GetQuestionValue(Question, SubCardId)) ?? [];
            
            // 检查是否有实际变化（比较内容而不是引用）
            var currentSet = new HashSet<string>(_uploadedFiles);
            // Comparison ignores order and repeats: ["a","b"] against ["b","a"] counts as equal,
            // and so does ["a","a"] against ["a"], so the list is left unchanged.
            var newSet = new HashSet<string>(newFiles);
            
            // 只有当内容确实发生变化时才更新
            if (!currentSet.SetEquals(newSet))
            {
                // A fresh list is built so that _uploadedFiles never shares an instance with what
                // the service returned.
                _uploadedFiles = new List<string>(newFiles);
            }
            
            // A re-render is requested even when nothing changed; InvokeAsync puts StateHasChanged
            // on the component's dispatcher because the handler is called from the service's
            // event, not from this component.
            InvokeAsync(StateHasChanged);
        }

        protected override async Task OnParametersSetAsync()
        {
            // Only the base runs here, so a parameter change does not reload _uploadedFiles; the
            // list follows the service only through the event and this component's own writes.
            await base.OnParametersSetAsync();
        }

        #endregion

        #region 状态检测属性
        [CascadingParameter(Name = "FormSetService")]
        [EditorRequired]
        public IFormsetService FormSetService { get; set; }

        [CascadingParameter(Name = "SubCardId")]
        [EditorRequired]
        public Guid? SubCardId { get; set; }

        /// <summary>
        /// When true, OnInputFileChanged and RemoveFile return at once without touching the list or
        /// the service.
        /// </summary>
        [CascadingParameter(Name = "IsReadOnlyEvent")]
        private bool IsReadOnly { get; set; }

        private bool CanUploadMore
        {
            get
            {
                // With a limit of 3 and 3 files this is false; with no limit set, uploads are
                // never blocked by count.
                if (Question.file_max_file_count.HasValue)
                {
                    return _uploadedFiles.Count < Question.file_max_file_count.Value;
                }
                return true; // 没有数量限制
            }
        }
        #endregion

        #region 文件上传逻辑

        /// <summary>
        /// 文件上传变化事件
        /// </summary>
        /// <param name="files">上传的文件列表</param>
        private async Task OnInputFileChanged(IReadOnlyList<IBrowserFile> files)
        {
            if (IsReadOnly)
            {
                return;
            }

            // Checked once before the loop and again before each file, so with a limit of 3 and
            // one file already present, choosing 5 files uploads at most 2.
            if (!CanUploadMore)
            {
                return;
            }

            foreach (var uploadFile in files)
            {
                if (!CanUploadMore)
                {
                    break;
                }

                // Files are uploaded one at a time; a rejected type is not added, so it does not
                // use up the count.
                await UploadFile(uploadFile);
            }
        }

        /// <summary>
        /// 上传文件
        /// </summary>
        /// <param name="file">要上传的文件</param>
        private async Task UploadFile(IBrowserFile file)
        {
            // Type is judged only by the extension of the browser-supplied name.
            if (file == null) return;

            // 仅接受图片和视频类型的文件
            if (!IsImageFile(file.Name) && !IsVideoFile(file.Name))
            {
                _logger.LogWarning("不支持的文件类型: {FileName}", file.Name);
                inj_snackbar.Add("不支持的文件类型", Severity.Warning);
                return;
            }

            try
            {
                _isUploading = true;
                _logger.LogInformation("开始上传文件: {FileName}", file.Name);

                // 获取当前项目根目录
                string currentDirectory = Directory.GetCurrentDirectory();
                // 获取 wwwroot 目录的绝对路径
                string wwwrootRoot = Path.Combine(currentDirectory, "wwwroot");
                // 构建完整的目标目录为 wwwroot/uploads
                string targetDirectory = Path.Combine(wwwrootRoot, "uploads");
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(targetDirectory);

                // 生成唯一文件名
                string fileNameWithoutExt = Path.GetFileNameWithoutExtension(file.Name);
                string fileExtension = Path.GetExtension(file.Name);
                // The new GUID keeps two uploads named "cat.png" apart; since a GUID string has no
                // underscore, GetDisplayName splitting at the first underscore returns
                // "my_cat.png" intact from "<guid>_my_cat.png".
                string uniqueFileName = $"{Guid.NewGuid()}_{fileNameWithoutExt}{fileExtension}";
                string filePath = Path.Combine(targetDirectory, uniqueFileName);

                // 保存文件
                long maxFileSizeInBytes = 10L * 1024 * 1024; // 10MB
                // A file over 10 MB makes OpenReadStream throw before the target file is created,
                // ending in the catch block below, which only logs.
                using (Stream stream = file.OpenReadStream(maxFileSizeInBytes))
                {
                    using (FileStream fs = File.Create(filePath))
                    {
                        byte[] buffer = new byte[4096];
                        int bytesRead;
                        long totalBytes = 0;

                        // 读取并写入文件
                        while ((bytesRead = await stream.ReadAsync(buffer)) > 0)
                        {
                            await fs.WriteAsync(buffer.AsMemory(0, bytesRead));
                            totalBytes += bytesRead;

                            // 计算并更新进度
                            _progressValue = (double)totalBytes / file.Size * 100;
                            // Re-renders after every 4096-byte chunk so the progress bar moves
                            // during the copy.
                            StateHasChanged();
                        }

                        await fs.FlushAsync();
                        _logger.LogInformation("文件上传成功: {FileName}", uniqueFileName);

                        // 更新文件列表
                        _uploadedFiles.Add(uniqueFileName);

                        // 更新表单值
                        var updatedFiles = new List<string>(_uploadedFiles);
                        
                        // 一键解决：完全委托给 SetQuestionValueSafeAsync 方法处理确认和撤销逻辑
                        // 返回值已经明确区分成功和失败情况
                        bool success = await SetQuestionValueSafeAsync(updatedFiles, SubCardId);
                        
                        // 根据操作结果处理文件列表
                        if (success)
                        {
                            // Success replaces the list with the copy that was written and
                            // refreshes the snapshot before the service is told the value changed.
                            _uploadedFiles = updatedFiles;
                            _previousUploadedFiles = new List<string>(_uploadedFiles);
                            // 通知表单值已更改
                            if (FormSetService != null)
                            {
                                FormSetService.NotifyQuestionValueChanged();
                            }
                        }
                        else
                        {
                            // 操作失败（撤销或异常），手动移除刚添加的文件，避免界面与表单不一致
                            _uploadedFiles.Remove(uniqueFileName);
                        }

                        await InvokeAsync(StateHasChanged);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other exception, including an oversize file, is only logged here; no message
                // is shown to the user.
                _logger.LogError(ex, "文件上传失败");
            }
            finally
            {
                // Runs on every path, including the early-return-free failure paths, so the
                // progress bar never stays visible.
                _isUploading = false;
                _progressValue = 0;
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// 删除已上传的文件
        /// </summary>
        /// <param name="fileName">文件名</param>
        private async Task RemoveFile(string fileName)
        {
            if (IsReadOnly)
            {
                return;
            }

            // The position is kept so that a failed removal puts the name back where it was.
            var index = _uploadedFiles.IndexOf(fileName);
            if (index < 0)
            {
                return;
            }

            // The name is removed before the write, so the list sent to the service holds only the
            // remaining files.
            _uploadedFiles.RemoveAt(index);
            var updatedFiles = new List<string>(_uploadedFiles);

            // 一键解决：完全委托给 SetQuestionValueSafeAsync 方法处理确认和撤销逻辑
            // 返回值已经明确区分成功和失败情况
            bool success;
            try
            {
                success = await SetQuestionValueSafeAsync(updatedFiles, SubCardId);
            }
            catch (Exception ex)
            {
                // Exceptions other than InvalidOperationException come out of
                // SetQuestionValueSafeAsync and are reported here, then handled as a failed
                // removal.
                _logger.LogError(ex, "文件移除失败: {FileName}", fileName);
                inj_snackbar.Add("文件移除失败：" + ex.Message, Severity.Error);
                success = false;
            }
            
            // 根据操作结果处理文件列表
            if (success)
            {
                _uploadedFiles = updatedFiles;
                _previousUploadedFiles = new List<string>(_uploadedFiles);
                // 通知表单值已更改
                if (FormSetService != null)
                {
                    FormSetService.NotifyQuestionValueChanged();
                }

                // 删除物理文件
                try
                {
                    // Built the same way as the upload target path; the file on disk is deleted
                    // only after the service has accepted the shorter list.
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
                // 操作失败（撤销或异常），恢复文件列表，避免界面与表单不一致
                if (!_uploadedFiles.Contains(fileName))
                {
                    // The Contains check matters because a refusal has already reloaded the list
                    // from the service, which usually holds the name again; inserting anyway would
                    // show it twice.
                    _uploadedFiles.Insert(index, fileName);
                }
            }

            StateHasChanged();
        }

        /// <summary>
        /// 获取文件扩展名图标
        /// </summary>
        /// <param name="fileName">文件名</param>
        /// <returns>图标路径</returns>
        private string GetFileIcon(string fileName)
        {
            // Path.GetExtension returns an empty string for a name without an extension, which
            // falls to the generic icon, as do videos, since only image extensions are checked.
            var extension = Path.GetExtension(fileName).ToLowerInvariant();

            // 根据文件类型返回不同的图标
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
        /// 预览图片
        /// </summary>
        /// <param name="fileName">文件名</param>
        private async Task PreviewImage(string fileName)
        {
            // 收集当前题目的所有图片文件
            var imageFiles = _uploadedFiles.Where(IsImageFile).ToList();

            // Only image files go to the dialog; a click on a name not in that list gives an
            // initial index of -1, which is passed on unchanged.
            if (imageFiles.Any())
            {
                // 找到当前点击的图片索引
                var initialIndex = imageFiles.IndexOf(fileName);

                var parameters = new DialogParameters<ImagePreviewDialog>
                {
                    { x => x.Images, imageFiles },
                    { x => x.InitialIndex, initialIndex }
                };

                var options = new DialogOptions
                {
                    MaxWidth = MaxWidth.ExtraExtraLarge,
                    FullScreen = false
                };

                await inj_dialogService.ShowAsync<ImagePreviewDialog>("图片预览", parameters, options);
            }
        }

        #endregion

        #region 生命周期

        protected override async Task OnPageDisposedAsync()
        {
            await base.OnPageDisposedAsync();
            _logger.LogInformation($"DorrinorFormQuestionFile - {Question.display_name} - {Question.id} 销毁");
            
            // 取消表单值变化事件订阅
            if (FormSetService != null)
            {
                // Uses the same handler instance that was added during initialization so that
                // exactly that subscription is removed.
                FormSetService.OnQuestionValueChangedInForm -= HandleFormValueChanged;
            }
        }

        #endregion

        #region 辅助方法
        /// <summary>
        /// 安全的设置题目答案方法（带规则确认）
        /// </summary>
        /// <param name="value">要设置的值</param>
        /// <param name="subCardId">子卡片ID</param>
        /// <param name="triggerRules">是否触发规则</param>
        /// <returns>是否成功</returns>
        private async Task<bool> SetQuestionValueSafeAsync(object? value, Guid? subCardId = null, bool triggerRules = true)
        {
            // ✅ 检查 FormSetService 是否已经准备好
            if (FormSetService == null)
            {
                // With no service the write is reported as failed and the local list is left as
                // the caller changed it.
                return false;
            }
                    
            try
            {
                // Callers here always pass SubCardId, so the fallback only matters for other
                // callers passing null.
                var targetSubCardId = subCardId ?? SubCardId;
                
                // 需要触发规则时，先请求用户确认是否清除受影响的答案
                if (triggerRules)
                {
                    // The base's ConfirmAnswerClearAsync decides whether the write may go ahead;
                    // every caller here uses the default triggerRules of true, so this always
                    // runs.
                    bool isConfirmed = await ConfirmAnswerClearAsync(FormSetService, Question, value, targetSubCardId);
                    
                    // 如果没有被确认，恢复文件列表并返回
                    if (!isConfirmed)
                    {
                        // On refusal the list is reloaded from the service's stored value,
                        // discarding the caller's local edit, and the snapshot is set to match.
                        _uploadedFiles = ConvertToStringList(FormSetService.GetQuestionValue(Question, targetSubCardId)) ?? [];
                        _previousUploadedFiles = new List<string>(_uploadedFiles);
                        await InvokeAsync(StateHasChanged);
                        return false;
                    }
                }
                
                // 用户确认后或无需确认时，直接调用服务层方法
                await FormSetService.SetQuestionValue(Question, value, targetSubCardId, triggerRules);
                return true;
            }
            catch (InvalidOperationException ex)
            {
                // Only InvalidOperationException is caught and turned into false with a message;
                // any other exception reaches the caller.
                _logger.LogError(ex, $"DorrinorFormQuestionFile - {Question.display_name} - {Question.id} 设置题目答案失败：数据记录未找到");
                // 数据库操作失败的特定提示
                inj_snackbar.Add("数据记录未找到，请刷新页面后重试", Severity.Error);
                return false; // 失败
            }
        }

        /// <summary>
        /// 将对象转换为字符串列表
        /// </summary>
        private List<string>? ConvertToStringList(object? value)
        {
            // Null gives null rather than an empty list; every caller here applies ?? [] to it.
            if (value == null)
            {
                return null;
            }

            if (value is List<string> listValue)
            {
                return NormalizeFileList(listValue);
            }

            if (value is IEnumerable<string> enumerableValue && value is not string)
            {
                return NormalizeFileList(enumerableValue);
            }

            if (value is string stringValue)
            {
                if (string.IsNullOrEmpty(stringValue))
                {
                    return [];
                }

                // 尝试分割逗号分隔的字符串
                if (stringValue.Contains(','))
                {
                    // "a.png, b.jpg" splits into "a.png" and " b.jpg", and normalizing trims the
                    // second to "b.jpg".
                    return NormalizeFileList(stringValue.Split(',', StringSplitOptions.RemoveEmptyEntries));
                }
                else
                {
                    return NormalizeFileList([stringValue]);
                }
            }

            // 其他情况，尝试转换为字符串
            var strValue = value.ToString();
            // Any other object uses its ToString text as a single name.
            if (string.IsNullOrEmpty(strValue))
            {
                return [];
            }
            return NormalizeFileList([strValue]);
        }

        private static List<string> NormalizeFileList(IEnumerable<string> files)
        {
            // Each name is trimmed first, then blank results are dropped, so ",," or " " yields an
            // empty list.
            return files
                .Select(NormalizeStoredFileName)
                .Where(file => !string.IsNullOrWhiteSpace(file))
                .ToList();
        }

        private static string NormalizeStoredFileName(string fileName)
        {
            // Only surrounding characters are stripped: the string ["a.png","b.png"] split on
            // commas gives ["a.png" and "b.png"], which become a.png and b.png; a null entry stays
            // null and is removed by the filter.
            return fileName?
                .Trim()
                .Trim('{', '}', '[', ']', '"')!;
        }

        /// <summary>
        /// 获取显示名称（去除唯一标识前缀）
        /// </summary>
        private static string GetDisplayName(string fileName)
        {
            // 移除GUID前缀（格式：guid_filename）
            var parts = fileName.Split('_', 2);
            // A name without an underscore is returned whole.
            return parts.Length == 2 ? parts[1] : fileName;
        }

        /// <summary>
        /// 判断是否为图片文件
        /// </summary>
        private static bool IsImageFile(string fileName)
        {
            // Used on the browser's name during upload and on stored names for preview; both end
            // in the same extension.
            var extension = Path.GetExtension(fileName).ToLowerInvariant();
            return ImageExtensions.Contains(extension);
        }

        /// <summary>
        /// 判断是否为视频文件
        /// </summary>
        private static bool IsVideoFile(string fileName)
        {
            var extension = Path.GetExtension(fileName).ToLowerInvariant();
            return VideoExtensions.Contains(extension);
        }

        #endregion

        #region 参数定义

        [Parameter]
        [EditorRequired]
        public form_question Question { get; set; } = default!;

        [Parameter]
        public AdaptiveDeviceType AdaptiveDeviceType { get; set; }

        [Parameter]
        public bool IsInTable { get; set; }

        #endregion

        #region 属性
        /// <summary>
        /// Defaults to 100 when text_width is null, so a value of 60 gives "width: 60%".
        /// </summary>
        private string _style => $"width: {Question.text_width.GetValueOrDefault(100)}%";

        #endregion

        #region 可见性检测规则
        /// <summary>
        /// Null when the service is missing; otherwise whatever TryGetQuestionStatus reports for
        /// this question and sub-card.
        /// </summary>
        private bool? QuestionDisplayStatus => FormSetService?.TryGetQuestionStatus(Question, SubCardId);
        #endregion
    }
}
