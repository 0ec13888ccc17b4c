// 替身(stand-in):代替厂商 Dorrinor.AI 程序集(大模型调用)。不联网:它从收到的问题文本算出一段 Markdown 摘要并流式返回。
// Stand-in for the maker's Dorrinor.AI assembly. No network: it streams a Markdown summary computed from the question text.
using System.Runtime.CompilerServices;
using System.Text;
using Dorrinor.AI.Models.Chat;
using Dorrinor.AI.Models.Configuration;

namespace Dorrinor.AI.Models.Configuration
{
    /// <summary>An LLM endpoint: model name, URL and provider ("Aliyun", "Ollama", …).</summary>
    public class LLMProviderConfig
    {
        public string Name { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        public string Provider { get; set; } = string.Empty;
    }

    /// <summary>Known models.</summary>
    public static class LLModel
    {
        public static class Aliyun
        {
            public static LLMProviderConfig QWen_Plus_latest => new()
            {
                Name = "qwen-plus-latest",
                Url = "https://dashscope.aliyuncs.com/compatible-mode/v1/chat/completions",
                Provider = "Aliyun",
            };
        }
    }
}

namespace Dorrinor.AI.Models.Chat
{
    /// <summary>One streamed piece of the answer.</summary>
    public class ChatStreamToken
    {
        public string Content { get; set; } = string.Empty;
    }
}

namespace Dorrinor.AI
{
    public static class TextAI
    {
        /// <summary>
        /// Stand-in for a streamed chat completion. Throws <see cref="InvalidOperationException"/> when the model's Url is
        /// empty, or when <paramref name="apiKey"/> is empty for a provider other than "Ollama" (a local Ollama needs no key),
        /// so callers show their error / retry path. Otherwise it streams a Markdown summary of <paramref name="question"/>:
        /// a heading, "【section】" lines as sub-headings and the other non-empty lines as bullets. Every chunk is passed
        /// to <paramref name="onStream"/> and yielded, whatever <paramref name="stream"/> says.
        /// <paramref name="systemPrompt"/>, <paramref name="temperature"/> and <paramref name="topP"/> are accepted and ignored.
        /// </summary>
        public static async IAsyncEnumerable<ChatStreamToken> AskStreamAsync(
            string question,
            LLMProviderConfig model,
            bool stream = true,
            string? systemPrompt = null,
            double temperature = 0.7,
            double topP = 0.9,
            [EnumeratorCancellation] CancellationToken cancellationToken = default,
            Action<ChatStreamToken>? onStream = null,
            string? apiKey = null)
        {
            ArgumentNullException.ThrowIfNull(model);
            if (string.IsNullOrWhiteSpace(model.Url))
                throw new InvalidOperationException($"LLM '{model.Name}' has no URL configured.");
            if (string.IsNullOrWhiteSpace(apiKey) && !string.Equals(model.Provider, "Ollama", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"LLM provider '{model.Provider}' needs an API key (none configured).");

            foreach (var chunk in Chunk(BuildSummary(question)))
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Delay(15, cancellationToken);
                var token = new ChatStreamToken { Content = chunk };
                onStream?.Invoke(token);
                yield return token;
            }
        }

        private static string BuildSummary(string? question)
        {
            var sb = new StringBuilder();
            sb.AppendLine("## 病例摘要");
            var bullets = 0;
            foreach (var raw in (question ?? string.Empty).Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0)
                    continue;
                if (line.StartsWith('【') && line.EndsWith('】'))
                {
                    sb.AppendLine();
                    sb.AppendLine("### " + line.Trim('【', '】'));
                    continue;
                }
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    sb.AppendLine("- **" + line.Trim('[', ']') + "**");
                    continue;
                }
                var colon = line.IndexOf('：');
                sb.AppendLine(colon > 0
                    ? "  - " + line[..colon] + "：**" + line[(colon + 1)..].Trim() + "**"
                    : "  - " + line);
                bullets++;
            }
            sb.AppendLine();
            sb.AppendLine(bullets == 0 ? "_没有可摘要的内容。_" : $"_共 {bullets} 项记录。_");
            return sb.ToString();
        }

        private static IEnumerable<string> Chunk(string text)
        {
            const int size = 24;
            for (var i = 0; i < text.Length; i += size)
                yield return text.Substring(i, Math.Min(size, text.Length - i));
        }
    }
}
