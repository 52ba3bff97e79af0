/*
 * CloudTaskModel against a handler in the test that answers for the provider, so no request
 * leaves the machine.
 */
using System.Net;
using System.Text.Json;
using VelsaRel.Core;

namespace VelsaRel.Core.Tests;

/// <summary>
/// Tests CloudTaskModel by giving it an HttpClient over a handler in the test, which records each
/// request and answers with a fixed chat completion, so each test can check both what was sent and
/// how the reply was read or refused. AskAsync must send the whole thread with the key and read
/// drafts, questions and advice. EditAsync must send only the instruction and reject an edit the
/// instruction does not support. TestAsync must get a draft with a non-blank title, and a failed
/// HTTP status must surface with its code.
/// </summary>
public class CloudTaskModelTests
{
    /// <summary>
    /// A fixed date keeps the prompts repeatable; the first test expects it in the system message
    /// as 2026-12-16.
    /// </summary>
    static readonly DateOnly Today = new(2026, 12, 16);
    /// <summary>
    /// Single throws if no provider, or more than one, has this id, so a changed id fails the whole
    /// class when it is first used.
    /// </summary>
    static readonly ModelProvider DeepSeek = CloudTaskModel.Providers.Single(provider => provider.Id == "deepSeek");

    /// <summary>
    /// Records each request and answers with the given status and, for a success, a chat
    /// completion whose message content is reply.
    /// </summary>
    sealed class Provider(string reply, HttpStatusCode status = HttpStatusCode.OK) : HttpMessageHandler
    {
        /// <summary>
        /// Each body is cloned so the element stays readable after its JsonDocument is gone.
        /// </summary>
        public List<(HttpRequestMessage Request, JsonElement Body)> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Content! means every call the model makes is expected to carry a body.
            Requests.Add((request, JsonDocument.Parse(await request.Content!.ReadAsStringAsync(token)).RootElement.Clone()));
            var body = JsonSerializer.Serialize(new { choices = new[] { new { message = new { role = "assistant", content = reply } } } });
            // A non-OK status gets an empty JSON object, so failure tests depend on the status
            // alone.
            return new HttpResponseMessage(status) { Content = new StringContent(status == HttpStatusCode.OK ? body : "{}") };
        }
    }

    /// <summary>
    /// Message contents in order, with the system prompt at index 0.
    /// </summary>
    static string[] Contents(JsonElement body) =>
        [.. body.GetProperty("messages").EnumerateArray().Select(message => message.GetProperty("content").GetString()!)];

    [Fact]
    public async Task AskSendsTheThreadWithTheKeyAndReadsADraft()
    {
        // This string becomes the assistant message content, which the model then parses as JSON.
        var provider = new Provider("""{"kind":"draft","title":"交季度报告","notes":"发给王经理"}""");
        var turn = await new CloudTaskModel(new HttpClient(provider)).AskAsync(DeepSeek, "deepseek-chat", "sk-test",
            [new("user", "周五交季度报告"), new("assistant", "发给谁？"), new("user", "王经理")], Today, default);

        Assert.Equal(new IntakeTurn("draft", Title: "交季度报告", Notes: "发给王经理"), turn);
        var (request, body) = Assert.Single(provider.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal(new Uri("https://api.deepseek.com/chat/completions"), request.RequestUri);
        Assert.Equal("Bearer sk-test", request.Headers.Authorization!.ToString());
        Assert.Equal("deepseek-chat", body.GetProperty("model").GetString());
        Assert.Equal("json_object", body.GetProperty("response_format").GetProperty("type").GetString());
        var messages = body.GetProperty("messages").EnumerateArray().ToArray();
        // The system prompt comes first, then the thread with its roles in their original order.
        Assert.Equal(["system", "user", "assistant", "user"], messages.Select(message => message.GetProperty("role").GetString()));
        Assert.Contains("2026-12-16", messages[0].GetProperty("content").GetString());
        // [1..] skips the system prompt and leaves exactly the three turns the caller passed.
        Assert.Equal(["周五交季度报告", "发给谁？", "王经理"], Contents(body)[1..]);
    }

    [Fact]
    public async Task AskReadsQuestionsAndAdviceAndRefusesOtherReplies()
    {
        var question = await new CloudTaskModel(new HttpClient(new Provider("""{"kind":"question","text":"哪天交？","choices":["明天","周五"]}""")))
            .AskAsync(DeepSeek, "deepseek-chat", "k", [new("user", "交报告")], Today, default);
        Assert.Equal(["明天", "周五"], question.Choices!);
        var advice = await new CloudTaskModel(new HttpClient(new Provider("""{"kind":"advice","text":"先备齐数据","suggestions":["导出报表"]}""")))
            .AskAsync(DeepSeek, "deepseek-chat", "k", [new("user", "交报告")], Today, default);
        Assert.Equal(("advice", "先备齐数据", "导出报表"), (advice.Kind, advice.Text, advice.Suggestions!.Single()));

        // Valid JSON with an unknown kind is refused as InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => new CloudTaskModel(new HttpClient(new Provider("""{"kind":"chat","text":"你好"}""")))
            .AskAsync(DeepSeek, "deepseek-chat", "k", [new("user", "交报告")], Today, default));
        // Plain text that is not JSON fails while parsing; ThrowsAnyAsync also accepts types
        // derived from JsonException.
        await Assert.ThrowsAnyAsync<JsonException>(() => new CloudTaskModel(new HttpClient(new Provider("好的，已记下")))
            .AskAsync(DeepSeek, "deepseek-chat", "k", [new("user", "交报告")], Today, default));
    }

    [Fact]
    public async Task EditSendsOnlyTheInstructionAndChecksTheProposedEdits()
    {
        var task = new TaskItem { Title = "交报告", Notes = "内部数据，不外传" };
        var provider = new Provider("""{"edits":[{"field":"deadline","operation":"set","value":"2026-12-20"}]}""");
        var changed = await new CloudTaskModel(new HttpClient(provider)).EditAsync(DeepSeek, "deepseek-chat", "k", task, "截止日期改到12月20日", Today, default);

        // The set operation on deadline turns 2026-12-20 into DueOn, and notes are left alone.
        Assert.Equal(new DateOnly(2026, 12, 20), changed.DueOn);
        Assert.Equal(task.Notes, changed.Notes);
        var sent = string.Join("\n", Contents(Assert.Single(provider.Requests).Body));
        Assert.Contains("截止日期改到12月20日", sent);
        // The task's title and notes must not appear anywhere in the request.
        Assert.DoesNotContain("内部数据", sent);
        Assert.DoesNotContain("交报告", sent);

        // The instruction says 20 December, so a proposed 21 December has no basis and is refused.
        var unfounded = new Provider("""{"edits":[{"field":"deadline","operation":"set","value":"2026-12-21"}]}""");
        await Assert.ThrowsAsync<InvalidDataException>(() => new CloudTaskModel(new HttpClient(unfounded))
            .EditAsync(DeepSeek, "deepseek-chat", "k", task, "截止日期改到12月20日", Today, default));
    }

    [Fact]
    public async Task AFailedStatusSurfacesWithIt()
    {
        // A 401 must reach the caller as HttpRequestException with StatusCode still set.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => new CloudTaskModel(new HttpClient(new Provider("", HttpStatusCode.Unauthorized)))
            .TestAsync(DeepSeek, "deepseek-chat", "wrong", default));
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
    }

    [Fact]
    public async Task TestAsyncNeedsAUsableDraft()
    {
        var bigModel = CloudTaskModel.Providers.Single(provider => provider.Id == "bigModel");
        var answering = new Provider("""{"kind":"draft","title":"把季度报告发给王经理"}""");
        await new CloudTaskModel(new HttpClient(answering)).TestAsync(bigModel, "glm-4.5", "k", default);
        Assert.Equal(new Uri("https://open.bigmodel.cn/api/paas/v4/chat/completions"), Assert.Single(answering.Requests).Request.RequestUri);

        // A question is not a usable answer to the test prompt, and neither is a draft whose title
        // is only whitespace.
        await Assert.ThrowsAsync<InvalidDataException>(() => new CloudTaskModel(new HttpClient(new Provider("""{"kind":"question","text":"发给谁？"}""")))
            .TestAsync(bigModel, "glm-4.5", "k", default));
        await Assert.ThrowsAsync<InvalidDataException>(() => new CloudTaskModel(new HttpClient(new Provider("""{"kind":"draft","title":" "}""")))
            .TestAsync(bigModel, "glm-4.5", "k", default));
    }
}
