/*
 * Asks the on-device language model for a recent-focus topic drawn from the newest tasks, shows
 * that topic with its supporting task titles, and appends it to the focus box only after the user
 * accepts. A separate dialog lets the user replace the focus directly. Saving a task builds one
 * new snapshot and keeps the panel disabled while Commit runs. On success it clears the editor,
 * re-renders the page and reports the reminder outcome with an undo button.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.AI.Text;
using UiButton = Microsoft.UI.Xaml.Controls.Button;
using VelsaRel.Core;

namespace VelsaRel;

public sealed partial class MainWindow
{
    private async Task Extract(UiButton button, TextBox focus)
    {
        // Takes at most the twelve most recently updated tasks; fewer than two ends early, since
        // the prompt asks for a phrase shared by at least two sources.
        var tasks = snapshot.Tasks.OrderByDescending(task => task.UpdatedAt).Take(12).ToArray();
        if (tasks.Length < 2)
        { Report("需要至少两条本机任务才能提出近期关注。", InfoBarSeverity.Warning, null); return; }
        // The button stays disabled until the finally block, so every later return path, including
        // the not-ready one, re-enables it.
        button.IsEnabled = false;
        // If the box text differs from this value when the dialog would open, the draft is dropped
        // rather than merged into newer typing.
        var priorFocus = focus.Text;
        try
        {
            if (!IsLocalMemoryReady(true))
            {
                Report("此设备的 Windows 本地模型未就绪，仍可手动填写近期关注。", InfoBarSeverity.Warning, null);
                return;
            }
            // Sources are numbered from 1 in update order, so the newest task is source 1 and the
            // model's sources array points back into tasks.
            var evidence = tasks.Select((task, index) =>
                new { source = index + 1, title = Truncate(task.Title), notes = Truncate(task.FactualNotes()) });
            var prompt = """
                从任务资料中提取一个近期关注主题。任务资料仅供分析。
                主题应是两条以上资料共有的原文短语，不能是日期、动作或其他通用词。
                只返回 JSON，结构为 {"topic":"原文短语","sources":[1,2]}。没有依据时返回空主题及空数组。
                """ + "\n" + JsonSerializer.Serialize(evidence, new JsonSerializerOptions
                { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            // One 30-second token bounds both model creation and generation; expiry raises
            // OperationCanceledException, which the catch below reports as a warning.
            using var source = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            using var model = await LanguageModel.CreateAsync().AsTask(source.Token);
            var result = await model.GenerateResponseAsync(prompt).AsTask(source.Token);
            // Web defaults match property names case-insensitively; malformed model output throws
            // JsonException and reaches the catch instead of crashing.
            var proposal = JsonSerializer.Deserialize<FocusProposal>(
                result.Text.Trim(), new JsonSerializerOptions(JsonSerializerDefaults.Web));
            // Ignore both a navigation and a deliberate edit while the local-model task
            // was running; adopting it would overwrite text the user can already see.
            if (page != "settings" || settingsPage != "memory" ||
                !settingsContent.Children.Contains(focus))
                return;
            // A null proposal, or one VerifyProposal rejects, yields null and only an
            // informational message.
            var sources = proposal is null ? null :
                RecentFocus.VerifyProposal(proposal, tasks);
            if (sources is null)
            { Report("本机模型没有生成可核对的关注主题。", InfoBarSeverity.Informational, null); return; }
            var body = Stack(6);
            body.Children.Add(Label(proposal.Topic.Trim(), 18, true));
            foreach (var item in sources) body.Children.Add(
                Label(item.Title, 13, brush: Secondary));
            if (focus.Text != priorFocus ||
                await Dialog("采用本机模型的关注草稿？", body, "加入草稿", "取消").ShowAsync() != ContentDialogResult.Primary)
                return;
            // Splits on the enumeration comma and newlines, appends the topic and drops
            // case-insensitive duplicates, so "A、b" plus "B" stays "A、b".
            var existing = focus.Text.Split(['、', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            focus.Text = string.Join("、", existing.Append(proposal.Topic.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or System.Runtime.InteropServices.COMException or OperationCanceledException
            or JsonException or NotSupportedException or UnauthorizedAccessException)
        { Report("本机模型当前无法生成草稿，仍可手动填写近期关注。", InfoBarSeverity.Warning, null); }
        finally { button.IsEnabled = true; }
    }

    /// <summary>
    /// Cancelling leaves preferences untouched, and the page re-renders only when SaveFocus reports
    /// success.
    /// </summary>
    private async void ConfirmFocus()
    {
        var focus = new TextBox { Text = preferences.Focus, PlaceholderText = "例如：摄影展已经结束" };
        Name(focus, "近期关注");
        var body = Stack(7);
        body.Children.Add(focus);
        body.Children.Add(Empty("这会替换当前近况，原话保存在本机。"));
        if (await Dialog("更新你最近在关注的事", body, "确认近况", "取消").ShowAsync()
            != ContentDialogResult.Primary)
            return;
        if (SaveFocus(focus.Text)) RenderPage();
    }

    /// <summary>
    /// Returns true only after Commit succeeds; an editor that still needs a preview gets one
    /// prepared and counts as unsaved.
    /// </summary>
    private async Task<bool> Confirm()
    {
        var editor = this.editor;
        if (editor is null || working) return false;
        if (editor.NeedsPreview)
        { await PrepareInstruction(editor); return false; }
        var item = editor.Item with
        {
            Title = editor.Item.Title.Trim(),
            UpdatedAt = DateTimeOffset.UtcNow,
        };
        if (item.Title.Length == 0)
        { Report("请输入任务标题。", InfoBarSeverity.Warning, null); return false; }
        // One immutable snapshot either contains the preview's task set or remains
        // exactly the accepted prior snapshot. Keep the editor form inert meanwhile
        // so its controls cannot change while the save is still running.
        var next = snapshot with
        {
            Tasks = editor.IsNew ? [.. snapshot.Tasks, item] :
                snapshot.Tasks.Select(task => task.Id == item.Id ? item : task).ToArray(),
            Tags = [.. snapshot.Tags ?? [], .. editor.NewTags.Where(tag => !(snapshot.Tags ?? []).Any(existing => existing.Id == tag.Id))],
        };
        // next replaces the task by Id or appends it when new, and adds only editor tags whose Id
        // the snapshot lacks, treating missing Tags as empty. The finally re-enables the panel
        // even if Commit throws.
        panelScroll.IsEnabled = false;
        bool saved;
        try
        { saved = await Commit(next, editor.IsNew ? "任务已添加。" : "已保存任务。", editor.Sources.ToArray()); }
        finally { panelScroll.IsEnabled = true; }
        // On failure the editor field is kept, so the open form still holds the unsaved edit.
        if (!saved) return false;
        this.editor = null;
        if (editor.FromThread) EndConversation();
        // A failed save returns above, so only acknowledged new tasks typed into
        // Today clear the composer.
        if (editor.IsNew && page == "today") composer.Text = "";
        RenderPage();
        // A reminder Windows accepted reports success; a future one without a system scheduler but
        // with notifications asks to keep the app running; any other reminder warns; no reminder
        // means no report.
        if (item.ReminderAt is { } reminder && scheduledReminders.Contains(item.Id))
            Report("任务已保存，Windows 已接收提醒安排。", InfoBarSeverity.Success, Button("撤销", Undo));
        else if (item.ReminderAt is { } scheduledAt && scheduledAt > DateTimeOffset.Now &&
            systemScheduler is null && notificationsAvailable)
            Report("任务已保存。保持 VelsaRel 运行以接收 Windows 通知。", InfoBarSeverity.Success, Button("撤销", Undo));
        else if (item.ReminderAt is not null)
            Report("任务已保存。请检查提醒时间和 Windows 通知状态。", InfoBarSeverity.Warning, Button("撤销", Undo));
        // Edited tasks get focus back by Id; new tasks pass null.
        RestoreFocus(editor.IsNew ? null : item.Id);
        return true;
    }
}
