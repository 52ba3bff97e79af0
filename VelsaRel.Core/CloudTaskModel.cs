/*
 * Talks tasks through with a cloud chat model that speaks the OpenAI-style chat completions API,
 * using the key the user holds for the provider. AskAsync sends the conversation with a date
 * reference and reads the reply back as a question, advice or a draft. EditAsync sends only the
 * instruction and a date reference, never the task's content, and the field edits the model
 * proposes go through TaskIntake.ApplyEdits, which keeps only what the instruction itself yields.
 * TestAsync sends sample text and fails unless a usable draft comes back. A failed status surfaces
 * as an HttpRequestException carrying it, and a reply that is not the JSON asked for as an
 * InvalidDataException or JsonException.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace VelsaRel.Core;

/// <summary>
/// A chat completions service; the first of Models is the default.
/// </summary>
public sealed record ModelProvider(string Id, string Name, string[] Models, Uri Endpoint);

public sealed class CloudTaskModel
{
    public static IReadOnlyList<ModelProvider> Providers { get; } =
    [
        new("deepSeek", "DeepSeek", ["deepseek-chat", "deepseek-reasoner"], new("https://api.deepseek.com/chat/completions")),
        new("bigModel", "智谱 BigModel", ["glm-4.5", "glm-4.5-air", "glm-4-flash"], new("https://open.bigmodel.cn/api/paas/v4/chat/completions"))
    ];

    const string IntakePrompt = """
        你是待办助手，帮用户把想法整理成一条待办。只返回一个 JSON 对象，不要其他文字。
        信息不足时返回 {"kind":"question","text":"要问的问题","choices":["可选回答"]}；
        值得提醒准备事项时返回 {"kind":"advice","text":"建议","suggestions":["准备事项"]}；
        信息足够时返回 {"kind":"draft","title":"待办标题","notes":"照抄用户原话中的补充信息，每行一条"}。
        """;
    const string EditPrompt = """
        你根据用户的修改指令给出待办字段的修改。只返回一个 JSON 对象，不要其他文字，结构为
        {"edits":[{"field":"title、notes、deadline 或 reminder","operation":"set 或 clear","value":"新值"}]}。
        deadline 的值写成 yyyy-MM-dd，reminder 的值写成 yyyy-MM-dd HH:mm，clear 时 value 为空字符串，每个字段最多出现一次。
        """;
    const string SampleText = "明天下午3点前把季度报告发给王经理";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient http;

    public CloudTaskModel(HttpClient http) { this.http = http; }

    public async Task<IntakeTurn> AskAsync(ModelProvider provider, string model, string key,
        IReadOnlyList<IntakeMessage> thread, DateOnly today, CancellationToken token)
    {
        var turn = (await CompleteAsync(provider, model, key, IntakePrompt, thread, today, token)).Deserialize<IntakeTurn>(Json);
        // Only the three kinds the conversation knows how to show are accepted.
        if (turn?.Kind is not ("question" or "advice" or "draft")) throw new InvalidDataException("模型回复的类型无法识别。");
        return turn;
    }

    public async Task<TaskItem> EditAsync(ModelProvider provider, string model, string key, TaskItem task,
        string instruction, DateOnly today, CancellationToken token)
    {
        var reply = await CompleteAsync(provider, model, key, EditPrompt, [new("user", instruction)], today, token);
        var edits = reply.TryGetProperty("edits", out var list) ? list.Deserialize<IntakeEdit[]>(Json) : null;
        return TaskIntake.ApplyEdits(task, instruction, today, edits ?? throw new InvalidDataException("模型没有返回修改。"));
    }

    public async Task TestAsync(ModelProvider provider, string model, string key, CancellationToken token)
    {
        var turn = await AskAsync(provider, model, key, [new("user", SampleText)], DateOnly.FromDateTime(DateTime.Now), token);
        if (turn.Kind != "draft" || string.IsNullOrWhiteSpace(turn.Title)) throw new InvalidDataException("模型没有返回可用的示例待办。");
    }

    /// <summary>
    /// Sends the system prompt with today's date, then the messages, and returns the JSON object
    /// held in the first choice's message content.
    /// </summary>
    private async Task<JsonElement> CompleteAsync(ModelProvider provider, string model, string key, string prompt,
        IEnumerable<IntakeMessage> messages, DateOnly today, CancellationToken token)
    {
        var system = new IntakeMessage("system", $"{prompt}\n今天是 {today:yyyy-MM-dd}，星期{"日一二三四五六"[(int)today.DayOfWeek]}。");
        using var request = new HttpRequestMessage(HttpMethod.Post, provider.Endpoint)
        {
            Content = JsonContent.Create(new { model, messages = messages.Prepend(system), response_format = new { type = "json_object" } }, options: Json)
        };
        request.Headers.Authorization = new("Bearer", key);
        using var response = await http.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        if (body.RootElement is not { ValueKind: JsonValueKind.Object } root || !root.TryGetProperty("choices", out var choices)
            || choices is not { ValueKind: JsonValueKind.Array } || choices.GetArrayLength() == 0 || choices[0].ValueKind != JsonValueKind.Object
            || !choices[0].TryGetProperty("message", out var message) || message.ValueKind != JsonValueKind.Object
            || !message.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.String)
            throw new InvalidDataException("模型回复缺少内容。");
        using var reply = JsonDocument.Parse(content.GetString()!);
        return reply.RootElement.ValueKind == JsonValueKind.Object ? reply.RootElement.Clone() : throw new InvalidDataException("模型回复不是 JSON 对象。");
    }
}
