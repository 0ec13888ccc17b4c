/*
 * Builds a labelled plain-text digest of a patient event's visible form answers and shows an
 * AI-written summary of that text, with SwitchView toggling between the AI view and the raw one.
 * On initialization it reads the AI settings, creates a form-set service for the event, and walks
 * the form definition. The walk goes through forms, root cards, multi-instance sub-cards, nested
 * cards and questions, building the text and collecting image file names along the way. The text
 * is then hashed with SHA-256, and the component either reuses a summary stored for the same event
 * and hash or asks the configured model for a new one and stores it. The form-set service and the
 * cancellation token source are fields shared by these steps and released when the page is
 * disposed.
 */
using Dorrinor.AI;
using Dorrinor.AI.Models.Chat;
using Dorrinor.AI.Models.Configuration;
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Base;
using Dorrinor.FormSetLib.Slot.Dialog;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using System.Security.Cryptography;
using System.Text;

namespace Dorrinor.FormSetLib.Slot.Display;

public partial class FormDataAIDisplay : Base.Base
{
    #region 参数

    /// <summary>
    /// 患者事件ID
    /// </summary>
    [Parameter] public Guid PatientEventId { get; set; }

    [Parameter]
    public string Source { get; set; } = string.Empty;

    #endregion

    #region 字段

    /// <summary>
    /// Read from FormAI:Enabled, defaulting to false; when false, initialization stops before any
    /// data is loaded.
    /// </summary>
    private bool _isAIEnabled;
    private bool _useAIView = true;
    private bool _isLoading = true;
    private bool _isGenerating;
    private bool _hasError;
    /// <summary>
    /// Set by RetryGenerate and ForceRegenerateSummary so that the next load skips the cache
    /// lookup; cleared only after a generation attempt has run.
    /// </summary>
    private bool _forceRegenerate;
    /// <summary>
    /// True only when the current summary came from the database cache rather than a fresh model
    /// call.
    /// </summary>
    private bool _isFromCache;
    private string _aiSummary = string.Empty;
    private string _rawAnswers = string.Empty;
    /// <summary>
    /// SHA-256 hex of the current raw answers; it is the cache key together with PatientEventId and
    /// is reused when the new summary is saved.
    /// </summary>
    private string _currentDataHash = string.Empty;
    private IFormsetService? _formSetService;
    /// <summary>
    /// Created anew for each generation and cancelled on disposal, so an in-flight model call stops
    /// when the page goes away.
    /// </summary>
    private CancellationTokenSource? _cts;
    private form_form_set? _formSetDefinition;
    /// <summary>
    /// Compared case-insensitively with "Ollama"; any other value, including the default, selects
    /// the Aliyun model.
    /// </summary>
    private string _aiProvider = "Aliyun";
    private string? _ollamaModelName;
    private string? _configError;
    /// <summary>
    /// Required prompt from FormAI:SystemPrompt; when it is missing or blank, _configError is set
    /// and nothing is loaded.
    /// </summary>
    private string? _systemPrompt;

    /// <summary>
    /// 支持的图片扩展名
    /// </summary>
    private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp" };

    /// <summary>
    /// 收集的图片文件列表
    /// </summary>
    private List<CollectedImage> _collectedImages = new();

    /// <summary>
    /// 收集的图片信息
    /// </summary>
    private class CollectedImage
    {
        /// <summary>
        /// 字段名称
        /// </summary>
        public string QuestionName { get; set; } = string.Empty;

        /// <summary>
        /// 文件名
        /// </summary>
        public string FileName { get; set; } = string.Empty;
    }

    #endregion

    #region 注入参数

    /// <summary>
    /// Creates the per-event form-set service that answers visibility, sub-card and value queries
    /// during the text walk.
    /// </summary>
    [Inject]
    private FormSetServiceFactory _formSetServiceFactory { get; set; }

    [Inject]
    private ILogger<FormDataAIDisplay> inj_Logger { get; set; }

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

    /// <summary>
    /// Each database operation creates and disposes its own short-lived context, so no context is
    /// held between awaits or shared across methods.
    /// </summary>
    [Inject]
    private IDbContextFactory<CubeDbContext> ContextFactory { get; set; }

    #endregion

    #region 生命周期

    /// <summary>
    /// Validates configuration in order (enabled flag, system prompt, Ollama model name if needed),
    /// and each failed check turns off the loading state and returns before any data access.
    /// </summary>
    protected override async Task OnPageInitializedAsync()
    {
        await base.OnPageInitializedAsync();

        // 检查 AI 是否启用
        _isAIEnabled = inj_configuration.GetValue<bool>("FormAI:Enabled", false);

        // With AI disabled, no data is loaded and no service is created.
        if (!_isAIEnabled)
        {
            _isLoading = false;
            return;
        }

        // 读取 AI 提供者配置
        _aiProvider = inj_configuration.GetValue<string>("FormAI:Provider") ?? "Aliyun";

        // 读取系统提示词（必须）
        _systemPrompt = inj_configuration.GetValue<string>("FormAI:SystemPrompt");
        if (string.IsNullOrWhiteSpace(_systemPrompt))
        {
            _configError = "未配置 FormAI:SystemPrompt，请在 appsettings.json 中添加系统提示词";
            _isLoading = false;
            return;
        }

        // Ollama 需要额外检查模型名称
        if (_aiProvider.Equals("Ollama", StringComparison.OrdinalIgnoreCase))
        {
            // Only the Ollama provider needs a model name from configuration; the Aliyun path uses
            // a fixed model constant.
            _ollamaModelName = inj_configuration.GetValue<string>("FormAI:Ollama:ModelName");
            if (string.IsNullOrWhiteSpace(_ollamaModelName))
            {
                _configError = "未配置 FormAI:Ollama:ModelName，请在 appsettings.json 中添加模型名称";
                _isLoading = false;
                return;
            }
        }

        // Reached only when every configuration check has passed.
        await LoadDataAndGenerateSummary();
    }

    /// <summary>
    /// 加载数据并生成摘要
    /// </summary>
    private async Task LoadDataAndGenerateSummary()
    {
        // Any failure while creating the service or building the text lands in the catch below and
        // shows the error state; cache and model failures are handled inside their own methods.
        try
        {
            _isLoading = true;
            _hasError = false;
            _isFromCache = false;
            StateHasChanged();

            // 初始化 FormSetService（使用工厂自动管理生命周期）
            _formSetService = await _formSetServiceFactory.CreateAsync(PatientEventId);

            // 获取表单数据
            _rawAnswers = await BuildStructuredAnswersAsync();

            // 先渲染原始数据视图
            _isLoading = false;
            // The raw text is rendered before any cache or model work begins, so the raw view is
            // usable while the summary is still pending.
            StateHasChanged();

            // When the event or form set is not found, or no question has a visible value, the
            // text is empty and neither the cache nor the model is consulted.
            if (!string.IsNullOrWhiteSpace(_rawAnswers))
            {
                // 计算数据哈希
                _currentDataHash = ComputeHash(_rawAnswers);

                // 尝试从缓存加载（只有非强制刷新时才尝试）
                if (!_forceRegenerate)
                {
                    // A hit needs both a matching record and non-empty content; an empty cached
                    // summary falls through to regeneration.
                    var (found, cachedSummary) = await TryLoadCachedSummaryAsync(_currentDataHash);
                    if (found && !string.IsNullOrEmpty(cachedSummary))
                    {
                        _aiSummary = cachedSummary;
                        _isFromCache = true;
                        await InvokeAsync(StateHasChanged);
                        return;
                    }
                }

                // 缓存未命中或强制刷新，生成新摘要
                await GenerateAISummaryAsync();
                // Resetting here means a later plain reload uses the cache again; a cache hit
                // returns earlier and never reaches this line.
                _forceRegenerate = false;
            }
        }
        catch (Exception ex)
        {
            // Turns off loading and sets _hasError so the UI can offer RetryGenerate.
            inj_Logger.LogError(ex, "加载表单数据失败 (PatientEventId: {PatientEventId})", PatientEventId);
            _isLoading = false;
            _hasError = true;
            StateHasChanged();
        }
    }

    /// <summary>
    /// 生成 AI 摘要
    /// </summary>
    private async Task GenerateAISummaryAsync()
    {
        // Streams the model answer into _aiSummary, then saves a non-empty result under
        // _currentDataHash; cancellation ends quietly, while other errors set _hasError.
        try
        {
            _isGenerating = true;
            _aiSummary = string.Empty;
            _cts = new CancellationTokenSource();
            StateHasChanged();

            string? apiKey = null;
            LLMProviderConfig model;

            // 根据配置切换模型
            if (_aiProvider.Equals("Ollama", StringComparison.OrdinalIgnoreCase))
            {
                // 使用 Ollama 本地模型
                string baseUrl = inj_configuration.GetValue<string>("OllamaConfig:BaseUrl") ?? "http://localhost:11434/v1/chat/completions";
                // The base URL falls back to a local Ollama chat-completions endpoint when
                // OllamaConfig:BaseUrl is absent.
                model = new LLMProviderConfig
                {
                    Name = _ollamaModelName!,
                    Url = baseUrl,
                    Provider = "Ollama"
                };
            }
            else
            {
                // 使用阿里云 Qwen 模型（默认）
                apiKey = inj_configuration.GetValue<string>("AliyunConfig:ApiKey");
                // No model name is read from configuration for Aliyun; only the API key comes from
                // AliyunConfig:ApiKey.
                model = Dorrinor.AI.Models.Configuration.LLModel.Aliyun.QWen_Plus_latest;
            }

            // 使用配置的系统提示词
            string systemPrompt = _systemPrompt!;

            // 调用 AI 生成摘要（流式输出）
            await foreach (var result in TextAI.AskStreamAsync(
                question: _rawAnswers,
                model: model,
                stream: false,
                systemPrompt: systemPrompt,
                temperature: 0.3,
                topP: 0.8,
                cancellationToken: _cts.Token,
                onStream: token =>
                {
                    // Each callback appends the token text and schedules a re-render without
                    // awaiting it, so the summary grows on screen as content arrives.
                    _aiSummary += token.Content;
                    _ = InvokeAsync(StateHasChanged);
                },
                apiKey: apiKey))
            {
                // 流式处理
            }

            // The loop has finished here, so _aiSummary holds the full text that is checked and
            // cached below.
            _isGenerating = false;
            await InvokeAsync(StateHasChanged);

            // 保存摘要到缓存
            if (!string.IsNullOrWhiteSpace(_aiSummary))
            {
                // The model name is stored with the summary; the hash is the one computed from the
                // raw text that was sent to the model.
                await SaveSummaryCacheAsync(_currentDataHash, _aiSummary, model.Name);
            }
            else
            {
                // 摘要为空时记录警告
                inj_Logger.LogWarning(
                    "摘要内容为空，未保存缓存 (PatientEventId: {PatientEventId})",
                    PatientEventId);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation clears the generating flag but neither sets _hasError nor re-renders,
            // because it normally happens during disposal.
            inj_Logger.LogInformation("摘要生成被取消");
            _isGenerating = false;
        }
        catch (Exception ex)
        {
            // Any other model failure leaves whatever partial text was streamed in _aiSummary and
            // is not cached.
            inj_Logger.LogError(ex, "摘要生成失败 (PatientEventId: {PatientEventId})", PatientEventId);
            _isGenerating = false;
            _hasError = true;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// 切换视图
    /// </summary>
    private void SwitchView(bool useAI)
    {
        // Only flips the view flag and re-renders; no data is reloaded.
        _useAIView = useAI;
        StateHasChanged();
    }

    /// <summary>
    /// 预览图片
    /// </summary>
    private async Task PreviewImage(int index)
    {
        // The index refers to positions in the collected list, which follows the order in which
        // file questions were met during the walk, so the dialog receives file names in that same
        // order.
        List<string> images = _collectedImages.Select(i => i.FileName).ToList();
        DialogParameters<ImagePreviewDialog> parameters = new();
        parameters.Add(x => x.Images, images);
        parameters.Add(x => x.InitialIndex, index);

        DialogOptions options = new DialogOptions
        {
            MaxWidth = MaxWidth.ExtraLarge,
            FullScreen = false
        };

        // Shown without awaiting the dialog's result; nothing is read back.
        await inj_dialogService.ShowAsync<ImagePreviewDialog>("图片预览", parameters, options);
    }

    /// <summary>
    /// 重试生成摘要
    /// </summary>
    private async Task RetryGenerate()
    {
        // 强制重新生成，绕过缓存
        _forceRegenerate = true;
        // Behaves exactly like ForceRegenerateSummary: it clears state, rebuilds the raw text from
        // the database and bypasses the cache.
        _hasError = false;
        _aiSummary = string.Empty;
        _isFromCache = false;
        await LoadDataAndGenerateSummary();
    }

    /// <summary>
    /// 强制重新生成摘要（忽略缓存）
    /// </summary>
    private async Task ForceRegenerateSummary()
    {
        // The raw text is rebuilt before regeneration, so a new summary reflects any answers
        // changed since the first load.
        _forceRegenerate = true;
        _hasError = false;
        _aiSummary = string.Empty;
        _isFromCache = false;
        await LoadDataAndGenerateSummary();
    }

    #endregion

    #region 缓存方法

    /// <summary>
    /// 计算数据的 SHA256 哈希
    /// </summary>
    /// <param name="data">要计算哈希的数据</param>
    /// <returns>64字符的十六进制哈希值</returns>
    private static string ComputeHash(string data)
    {
        // Hashes the UTF-8 bytes, and Convert.ToHexString yields 64 uppercase hex characters for
        // the 32-byte digest; any change to the raw text changes the key and misses the cache.
        using var sha256 = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(data);
        var hash = sha256.ComputeHash(bytes);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// 尝试加载缓存的摘要
    /// </summary>
    /// <param name="dataHash">当前数据哈希</param>
    /// <returns>(是否命中缓存, 摘要内容)</returns>
    private async Task<(bool Found, string? Summary)> TryLoadCachedSummaryAsync(string dataHash)
    {
        try
        {
            inj_Logger.LogDebug(
                "尝试加载缓存 (PatientEventId: {PatientEventId}, Hash: {Hash})",
                PatientEventId, dataHash);

            // The lookup needs both the event id and the hash to match, so stale summaries for
            // edited data are never returned.
            await using var dbContext = await ContextFactory.CreateDbContextAsync();
            var cache = await dbContext.form_ai_summary_cache
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.patient_event_id == PatientEventId &&
                                         c.raw_data_hash == dataHash);

            // The second query below exists only to log whether a stale record or no record
            // exists; it does not change the result.
            if (cache != null)
            {
                inj_Logger.LogInformation(
                    "缓存命中 (PatientEventId: {PatientEventId})",
                    PatientEventId);
                return (true, cache.summary_content);
            }

            // 检查是否有缓存但哈希不匹配
            var existingCache = await dbContext.form_ai_summary_cache
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.patient_event_id == PatientEventId);

            if (existingCache != null)
            {
                inj_Logger.LogInformation(
                    "缓存存在但哈希不匹配 (PatientEventId: {PatientEventId}, 缓存Hash: {CachedHash}, 当前Hash: {CurrentHash})",
                    PatientEventId, existingCache.raw_data_hash, dataHash);
            }
            else
            {
                inj_Logger.LogInformation(
                    "无缓存记录 (PatientEventId: {PatientEventId})",
                    PatientEventId);
            }

            // Both the stale-record case and the no-record case report a miss.
            return (false, null);
        }
        catch (Exception ex)
        {
            // Read errors are logged as warnings and treated as a miss, so generation proceeds.
            inj_Logger.LogWarning(ex,
                "读取 摘要缓存失败 (PatientEventId: {PatientEventId})",
                PatientEventId);
            // 缓存读取失败不应影响正常流程
            return (false, null);
        }
    }

    /// <summary>
    /// 保存摘要到缓存
    /// </summary>
    /// <param name="dataHash">数据哈希</param>
    /// <param name="summary">摘要内容</param>
    /// <param name="modelName">使用的模型名称</param>
    private async Task SaveSummaryCacheAsync(string dataHash, string summary, string? modelName)
    {
        try
        {
            inj_Logger.LogDebug(
                "准备保存缓存 (PatientEventId: {PatientEventId}, Hash: {Hash}, Model: {Model})",
                PatientEventId, dataHash, modelName ?? "unknown");

            // Keeps at most one record per event in the normal flow: an existing row is
            // overwritten with the new hash and summary instead of adding another.
            await using var dbContext = await ContextFactory.CreateDbContextAsync();

            // 查找是否已有缓存记录
            var existingCache = await dbContext.form_ai_summary_cache
                .FirstOrDefaultAsync(c => c.patient_event_id == PatientEventId);

            if (existingCache != null)
            {
                // 更新现有记录
                existingCache.raw_data_hash = dataHash;
                existingCache.summary_content = summary;
                existingCache.model_name = modelName;
                // Uses local server time for update_time, while new rows get create_time instead.
                existingCache.update_time = DateTime.Now;
                inj_Logger.LogDebug("更新现有缓存记录 (Id: {Id})", existingCache.id);
            }
            else
            {
                // 创建新记录
                var newCache = new form_ai_summary_cache
                {
                    id = Guid.NewGuid(),
                    patient_event_id = PatientEventId,
                    raw_data_hash = dataHash,
                    summary_content = summary,
                    model_name = modelName,
                    create_time = DateTime.Now
                };
                dbContext.form_ai_summary_cache.Add(newCache);
                inj_Logger.LogDebug("创建新缓存记录 (Id: {Id})", newCache.id);
            }

            // Saves either the tracked update or the new row in a single call.
            await dbContext.SaveChangesAsync();
            inj_Logger.LogInformation(
                "摘要已缓存 (PatientEventId: {PatientEventId}, Hash: {Hash})",
                PatientEventId, dataHash);
        }
        catch (Exception ex)
        {
            // Save errors are only logged; the summary already on screen is unaffected.
            inj_Logger.LogError(ex,
                "保存 摘要缓存失败 (PatientEventId: {PatientEventId})",
                PatientEventId);
            // 保存失败不影响摘要显示
        }
    }

    #endregion

    # region 构建结构化的表单数据

    /// <summary>
    /// 构建结构化表单数据
    /// </summary>
    /// <returns>结构化的表单数据字符串</returns>
    private async Task<string> BuildStructuredAnswersAsync()
    {
        // Images are gathered as a side effect of the walk, so the list is cleared first to avoid
        // duplicates on reload.
        _collectedImages.Clear();
        StringBuilder sb = new StringBuilder();

        // Reads the patient event without tracking to get the form-set and project ids.
        await using var dbContext = await ContextFactory.CreateDbContextAsync();

        // 从数据库直接读取，绕过缓存
        patient_event? patientEvent = await dbContext.patient_event
            .AsNoTracking()
            .FirstOrDefaultAsync(pe => pe.id == PatientEventId);

        // An unknown event yields empty text, which later skips summary generation.
        if (patientEvent == null)
        {
            return string.Empty;
        }

        // 获取表单集定义
        _formSetDefinition = inj_staticDataService.FormSetList
            .FirstOrDefault(fs => fs.id == patientEvent.form_set_id &&
                                  fs.project_id == patientEvent.project_id);

        // The form set must match both the event's form-set id and its project id in the static
        // data.
        if (_formSetDefinition == null)
        {
            return string.Empty;
        }

        // Hidden forms are excluded, and the remaining forms are ordered by sort_index.
        List<form_form> formList = _formSetDefinition.form_form
            .Where(f => !f.is_hidden)
            .OrderBy(f => f.sort_index)
            .ToList();

        // 构建每个表单的内容
        foreach (form_form? form in formList)
        {
            // Forms that produce no text get no heading, so empty forms leave no trace in the
            // prompt.
            string formContent = BuildFormContent(form);
            if (!string.IsNullOrWhiteSpace(formContent))
            {
                // Each form section starts with its name in 【】 brackets, followed by its cards.
                sb.AppendLine($"【{form.name}】");
                sb.AppendLine(formContent);
            }
        }

        // Trimming removes the trailing line breaks left by AppendLine.
        return sb.ToString().Trim();
    }

    /// <summary>
    /// 构建表单内容
    /// </summary>
    private string BuildFormContent(form_form form)
    {
        // Renders a form's root cards in linked-list order, each through BuildCardContent.
        StringBuilder sb = new StringBuilder();

        // Root cards have no parent; nested cards are reached through the recursion in
        // BuildCardInstanceContent.
        List<form_card> rootCards = form.form_card
            .Where(c => c.parent_id == null)
            .ToList();

        // 数据库未存储排序字段，运行时通过链表还原用户设计时的顺序
        List<form_card> sortedRootCards = SortCardsByLinkedList(rootCards);

        foreach (form_card? rootCard in sortedRootCards)
        {
            // Root cards start without a sub-card id; one is supplied only inside multi-instance
            // cards.
            string cardContent = BuildCardContent(rootCard, null);
            if (!string.IsNullOrWhiteSpace(cardContent))
            {
                sb.AppendLine(cardContent);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// 构建卡片内容
    /// </summary>
    private string BuildCardContent(form_card card, Guid? subCardId)
    {
        // 检查卡片可见性（卡片级别可见性判定）
        if (!IsCardVisible(card))
        {
            return string.Empty;
        }

        StringBuilder sb = new StringBuilder();

        // A card of type "multiple" repeats its contents once for each sub-card instance returned
        // by the service for this card and the enclosing instance.
        if (card.type == "multiple")
        {
            // 多实例卡片
            List<Guid>? subCardIdList =
                _formSetService?.GetSubCardIdList(card.id, subCardId);

            if (subCardIdList != null && subCardIdList.Any())
            {
                for (int i = 0; i < subCardIdList.Count; i++)
                {
                    // Passing the instance id down means every nested question reads its value
                    // from that instance.
                    string instanceContent = BuildCardInstanceContent(card, subCardIdList[i]);
                    if (!string.IsNullOrWhiteSpace(instanceContent))
                    {
                        // Instances are numbered from 1, e.g. the second instance of a card named
                        // Visit gets the header "[Visit - 记录 2]"; empty instances are skipped but
                        // still use up their number.
                        sb.AppendLine($"[{card.name} - 记录 {i + 1}]");
                        sb.AppendLine(instanceContent);
                    }
                }
            }
        }
        else
        {
            // 单例卡片
            string cardContent = BuildCardInstanceContent(card, subCardId);
            // A single card with no visible content produces no header.
            if (!string.IsNullOrWhiteSpace(cardContent))
            {
                // Unnamed cards add their lines without a bracketed header.
                if (!string.IsNullOrWhiteSpace(card.name))
                {
                    sb.AppendLine($"[{card.name}]");
                }
                sb.AppendLine(cardContent);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// 构建卡片实例内容
    /// </summary>
    private string BuildCardInstanceContent(form_card card, Guid? subCardId)
    {
        // Child cards and questions are merged and then ordered through their shared
        // pre_uid/next_uid chain.
        StringBuilder sb = new StringBuilder();

        IEnumerable<object> childItems = GetCardChildItems(card);
        List<object> sortedItems = SortCardItemsByLinkedList(childItems);

        foreach (object item in sortedItems)
        {
            if (item is form_card childCard)
            {
                // Nested cards inherit the enclosing sub-card id, so a nested multi-instance card
                // looks up its instances under the outer instance.
                string cardContent = BuildCardContent(childCard, subCardId);
                if (!string.IsNullOrWhiteSpace(cardContent))
                {
                    sb.AppendLine(cardContent);
                }
            }
            else if (item is form_question question)
            {
                string questionContent = BuildQuestionContent(question, subCardId);
                if (!string.IsNullOrWhiteSpace(questionContent))
                {
                    sb.AppendLine(questionContent);
                }
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// 构建问题答案内容
    /// </summary>
    private string BuildQuestionContent(form_question question, Guid? subCardId)
    {
        // Without a service, no answers can be read, so every question yields nothing.
        if (_formSetService == null)
            return string.Empty;

        // 使用 TryGetQuestionStatus 获取问题的有效状态（考虑可见性）
        bool visible = _formSetService.TryGetQuestionStatus(question, subCardId);
        // Hidden questions are skipped before their value is even read.
        if (!visible)
            return string.Empty;

        // The value comes from the given sub-card instance, or from the top level when subCardId
        // is null.
        object? value = _formSetService.GetQuestionValue(question, subCardId);

        // 不展示空值
        if (!ShouldDisplayQuestion(value))
        {
            // Null, DBNull and empty string lists are filtered out here.
            return string.Empty;
        }

        // 收集图片文件
        if (question.data_type == "文件")
        {
            // File questions add their image names to _collectedImages and contribute no text.
            CollectImages(question.display_name, value);
            return string.Empty;
        }

        // An answer that formats to blank text is dropped below.
        string formattedValue = FormatQuestionValue(value, question);

        if (string.IsNullOrWhiteSpace(formattedValue))
            return string.Empty;

        // Produces one line such as "体重：65.50", using a full-width colon.
        return question.display_name + "：" + formattedValue;
    }

    /// <summary>
    /// 检查卡片是否可见
    /// </summary>
    private bool IsCardVisible(form_card card)
    {
        // A missing service, a null status or any exception all count as hidden, so the card and
        // everything under it is left out.
        try
        {
            bool? status = _formSetService?.TryGetCardStatus(card.id);
            return status ?? false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 判断问题是否应该显示
    /// </summary>
    private bool ShouldDisplayQuestion(object? value)
    {
        // DBNull counts as no answer, as null does.
        if (value == null || value == DBNull.Value)
        {
            return false;
        }

        // 空列表也不展示
        if (value is List<string> strList && !strList.Any())
        {
            // Only an empty List<string> is rejected; other empty collections and empty strings
            // pass this check.
            return false;
        }

        return true;
    }

    /// <summary>
    /// 格式化问题值
    /// </summary>
    private string FormatQuestionValue(object? value, form_question question)
    {
        // Types that do not match their data type's pattern fall through to the two general arms.
        if (value == null)
            return string.Empty;

        // Examples: decimal 3.14159 with number_decimal_places null becomes "3.14" via "F2"; a
        // date with no date_format becomes e.g. "2024-05-01"; a choice list ["A","B"] becomes "A,
        // B".
        return question.data_type switch
        {
            "文本" => value.ToString() ?? string.Empty,
            "数值" when value is decimal numValue =>
                numValue.ToString($"F{question.number_decimal_places ?? 2}"),
            "日期" when value is DateTime dateValue =>
                dateValue.ToString(string.IsNullOrEmpty(question.date_format) ? "yyyy-MM-dd" : question.date_format),
            "选择" when value is IEnumerable<string> strList =>
                string.Join(", ", strList),
            "文件" => string.Empty, // 文件不在文本中展示
            _ when value is IEnumerable<string> generalList => string.Join(", ", generalList),
            _ => value.ToString() ?? string.Empty
        };
    }

    /// <summary>
    /// 收集图片文件
    /// </summary>
    private void CollectImages(string questionName, object? value)
    {
        // Values that are not a List<string> add no images.
        if (value is not List<string> fileList)
            return;

        foreach (string file in fileList)
        {
            // The extension is lowercased before matching, so "scan.JPG" is kept as ".jpg", while
            // a PDF or a name with no extension is skipped.
            string ext = Path.GetExtension(file).ToLower();
            if (ImageExtensions.Contains(ext))
            {
                _collectedImages.Add(new CollectedImage
                {
                    QuestionName = questionName,
                    FileName = file
                });
            }
        }
    }

    /// <summary>
    /// 获取卡片的子项（卡片和问题混合）
    /// </summary>
    private IEnumerable<object> GetCardChildItems(form_card card)
    {
        // Child cards come first and questions after them; this is only the fallback order when
        // the linked-list sort cannot place an item.
        return card.Inverseparent.Cast<object>()
            .Concat(card.form_question.Cast<object>());
    }

    /// <summary>
    /// 按链表关系排序卡片（pre_uid/next_uid）
    /// </summary>
    private List<form_card> SortCardsByLinkedList(List<form_card> cards)
    {
        // Orders cards by following next_uid from the first card whose pre_uid is null, then
        // appends any cards the chain never reached.
        List<form_card> sortedCards = new List<form_card>();

        if (!cards.Any())
            return sortedCards;

        // 找到头结点（pre_uid 为 null）
        form_card? current = cards.FirstOrDefault(c => c.pre_uid == null);

        // With no head, the input list itself is returned in its original order.
        if (current == null)
        {
            // 没有头结点，返回原始顺序
            return cards;
        }

        sortedCards.Add(current);
        // The visited set stops the walk on a cycle and lets the tail loop append only the cards
        // that were not reached.
        HashSet<Guid> visitedIds = new HashSet<Guid> { current.id };

        // 遍历链表
        while (current.next_uid != null)
        {
            // The walk stops when next_uid points outside this list or back to a card already
            // placed.
            current = cards.FirstOrDefault(c => c.id == current.next_uid);
            if (current == null || visitedIds.Contains(current.id))
                break;

            sortedCards.Add(current);
            visitedIds.Add(current.id);
        }

        // 添加未访问的卡片
        foreach (form_card card in cards)
        {
            // Unreached cards keep their original relative order after the chain, so no card is
            // dropped.
            if (!visitedIds.Contains(card.id))
            {
                sortedCards.Add(card);
            }
        }

        return sortedCards;
    }

    /// <summary>
    /// 按链表关系排序卡片子项
    /// </summary>
    private List<object> SortCardItemsByLinkedList(IEnumerable<object> nodes)
    {
        // Same algorithm as SortCardsByLinkedList, but over a mixed list of cards and questions
        // that share one chain.
        if (nodes == null || !nodes.Any())
            return new List<object>();

        var sortedList = new List<object>();

        // 找到头结点
        object? current = nodes.FirstOrDefault(n =>
            (n is form_card card && card.pre_uid == null) ||
            (n is form_question question && question.pre_uid == null));

        // Returns the items unchanged when no item has a null pre_uid.
        if (current == null && nodes.Any())
        {
            // 没有找到明确的头结点，返回原始顺序
            sortedList.AddRange(nodes);
            return sortedList;
        }

        var visitedIds = new HashSet<Guid>();

        while (current != null)
        {
            // Every item is expected to be a form_card or a form_question; anything else would
            // fail this cast.
            Guid currentId = current is form_card c ? c.id : ((form_question)current).id;
            if (visitedIds.Contains(currentId))
                break;

            sortedList.Add(current);
            visitedIds.Add(currentId);

            // A null next_uid, or one that matches no item, ends the walk.
            Guid? nextId = current is form_card currentCard ? currentCard.next_uid : ((form_question)current).next_uid;
            current = nextId != null
                ? nodes.FirstOrDefault(n =>
                    (n is form_card nextCard && nextCard.id == nextId) ||
                    (n is form_question nextQuestion && nextQuestion.id == nextId))
                : null;
        }

        // 添加未访问的子项
        foreach (object? node in nodes)
        {
            // Items left off the chain are appended in their original order, e.g. chain A→B with C
            // unlinked gives A, B, C.
            Guid nodeId = node is form_card nodeCard ? nodeCard.id : ((form_question)node).id;
            if (!visitedIds.Contains(nodeId))
            {
                sortedList.Add(node);
            }
        }

        return sortedList;
    }

    #endregion

    #region 资源释放

    /// <summary>
    /// Cancels any running generation first, so the streaming callback stops before the service is
    /// released.
    /// </summary>
    protected override async Task OnPageDisposedAsync()
    {
        _cts?.Cancel();
        _cts?.Dispose();

        try
        {
            // The service is disposed through whichever interface it implements, preferring the
            // async one.
            if (_formSetService is IAsyncDisposable asyncDisposable)
            {
                await asyncDisposable.DisposeAsync();
            }
            else if (_formSetService is IDisposable syncDisposable)
            {
                syncDisposable.Dispose();
            }
        }
        catch (Exception ex)
        {
            // Disposal errors are logged as warnings, and teardown continues.
            inj_Logger.LogWarning(ex, "释放 FormSetService 时发生错误");
        }
        finally
        {
            // The field is cleared even when disposal throws.
            _formSetService = null;
        }

        // The base class's teardown runs last.
        await base.OnPageDisposedAsync();
    }

    #endregion
}
