/*
 * Turns text typed in the composer into tasks, either by opening the task editor at once or by
 * talking it through with a cloud model provider. StartIntake starts a conversation by adding the
 * first user message. RequestTurn sends the whole thread to the model and stores the reply as a
 * question, advice or a draft, then rebuilds the side panel. OpenThreadDraft builds a TaskItem
 * from the user messages and the latest proposal or advice, and BeginEditor opens it in the same
 * panel. The fields mayWrite, working, editor, thread, modelRequest and pendingReply are shared
 * gates, so every entry point checks them before it acts.
 */
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Media.SpeechRecognition;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using VelsaRel.Core;

namespace VelsaRel;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Messages of the current conversation, in order. An empty list means no conversation is
    /// active, and thread.Count is used throughout to decide whether the composer or the
    /// conversation owns input.
    /// </summary>
    private readonly List<IntakeMessage> thread = [];
    /// <summary>
    /// One client is shared by every model request: replies are cut off after 35 seconds or
    /// 2,000,000 buffered bytes.
    /// </summary>
    private static readonly HttpClient modelHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(35),
        MaxResponseContentBufferSize = 2_000_000,
    };
    private readonly CloudTaskModel model = new(modelHttp);
    private static readonly CultureInfo Chinese = CultureInfo.GetCultureInfo("zh-CN");
    /// <summary>
    /// The task store and the device preferences both load from this folder: VELSAREL_DATA_DIR when
    /// it is set, as App reads it to keep one instance per folder, else one under local application
    /// data.
    /// </summary>
    private static readonly string DataFolder = Environment.GetEnvironmentVariable("VELSAREL_DATA_DIR") is { } dataDirectory && !string.IsNullOrWhiteSpace(dataDirectory)
        ? Path.GetFullPath(dataDirectory)
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelsaRel");
    private readonly TaskStore store = new(DataFolder);
    private readonly TextBox composer;
    private readonly Grid shell, workspace;
    private readonly StackPanel mainContent, panelContent, composerActions;
    private readonly Border composerBar;
    private readonly InfoBar status;
    private readonly Grid sidebar;
    private readonly Border workspaceWash;
    private readonly Dictionary<Guid, Button> taskButtons = [];
    private readonly Button undoButton, resumeButton;
    private readonly StackPanel bottomBar, panelHeader, panelFooter;
    private readonly ScrollViewer panelScroll, mainScroll;
    private readonly Border panelBorder;
    private readonly DispatcherTimer tick = new() { Interval = TimeSpan.FromMinutes(1) };

    private Snapshot snapshot = Snapshot.Empty;
    private Snapshot? undo;
    private Guid? expectedSnapshotId;
    private bool mayWrite, working, allowClose;
    private IntakeTurn? lastTurn;
    /// <summary>
    /// The latest draft turn. lastProposalMessageCount holds the thread length when that draft
    /// arrived, so a direct capture can pick out only the replies written after it.
    /// </summary>
    private IntakeTurn? lastProposal;
    private int lastProposalMessageCount;
    private IntakeTurn? lastAdvice;
    /// <summary>
    /// A draft set aside during the conversation. While thread.Count still equals
    /// parkedMessageCount, reopening the draft reuses it instead of rebuilding it.
    /// </summary>
    private EditorDraft? parkedDraft;
    private int parkedMessageCount;
    /// <summary>
    /// Non-null only while a turn is in flight. RequestTurn compares it by identity to drop replies
    /// from requests that were cancelled or replaced.
    /// </summary>
    private CancellationTokenSource? modelRequest;
    /// <summary>
    /// Fixed when the conversation starts, so every turn of the thread goes to the same provider.
    /// </summary>
    private ModelProvider? threadProvider;
    private string page = "today", settingsPage = "account", replyText = "";
    private bool showCompleted, showRecommendations, pendingReply;
    private DateOnly today;
    private EditorDraft? editor;
    private string? conversationError;
    private bool showConversation;
    private bool askingToLeave;
    private const int WideWorkspaceWidth = 960;
    private const int SidebarWidth = 172, TaskPanelWidth = 350;
    private bool? localMemoryReady;
    private DevicePreferences preferences = new();
    private SolidColorBrush accent = ColorBrush(PaletteFor("blue", false).Accent);
    private ModelProvider modelSettingsProvider = CloudTaskModel.Providers[0];
    private Grid? modelSettingsView;
    private PasswordBox? modelKeyInput;
    private bool modelKeyEditing;
    private string? modelSettingsNotice;
    private CancellationTokenSource? modelConnectionTest;
    private StackPanel settingsContent;
    private bool notificationsAvailable;
    private Windows.UI.Notifications.ToastNotifier? systemScheduler;
    private HashSet<Guid> scheduledReminders = [];
    private readonly Dictionary<Guid, DateTimeOffset> displayedReminders = [];
    private DateTimeOffset lastNotificationTick = DateTimeOffset.Now;
    private const string ReminderGroup = "velsarel";
    private Palette palette;
    private bool compactSettings;

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern uint GetDpiForWindow(nint hwnd);

    /// <summary>
    /// The preferred provider counts only if it has a key. Null means no model can be used, so the
    /// composer offers model setup and StartIntake falls back to direct capture.
    /// </summary>
    private ModelProvider? ActiveProvider => CloudTaskModel.Providers.FirstOrDefault(provider => provider.Id == preferences.Provider && HasKey(provider));

    /// <summary>
    /// Rebuilds the composer's action buttons from scratch on every call.
    /// </summary>
    private void RenderComposer()
    {
        composerActions.Children.Clear();
        // Typing is allowed only when writing is permitted, nothing is running, no editor is open
        // and no conversation exists.
        composer.IsEnabled = mayWrite && !working && editor is null && thread.Count == 0;
        composer.Visibility = thread.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Buttons appear only on the today page with no thread, and not while read-only or
        // editing.
        if (page != "today" || thread.Count > 0) return;
        if (!mayWrite || editor is not null) return;
        // Whether text is present decides between a capture button and an empty new-task button,
        // and whether send is enabled.
        bool output = !string.IsNullOrWhiteSpace(composer.Text);
        var dictate = CircleButton("\uE720", "语音输入", async () => { await RecognizeSpeechAsync(composer); });
        dictate.IsEnabled = !working;
        composerActions.Children.Add(dictate);
        if (output) composerActions.Children.Add(Primary("直接记下来", () => StartIntake(true)));
        else composerActions.Children.Add(Primary("新建任务", NewLocalTask));
        // With no usable provider, a setup button replaces send and the method stops there.
        if (ActiveProvider is null) { composerActions.Children.Add(QuietButton("配置模型", OpenModelSettings)); return; }
        var send = CircleButton("\uE74A", "发送", () => StartIntake(false), true);
        send.IsEnabled = output && !working;
        composerActions.Children.Add(send);
    }

    private void NewLocalTask()
    {
        // Uses the same gates as the composer, so a new task cannot replace an open editor or
        // interrupt a conversation.
        if (!mayWrite || working || editor is not null || thread.Count > 0) return;
        // On the today page, typed text is captured directly so it is not discarded by an empty
        // new task.
        if (page == "today" && !string.IsNullOrWhiteSpace(composer.Text))
        {
            StartIntake(true);
            return;
        }
        // The title starts empty, and the task is scheduled for today only when created from the
        // today page.
        BeginEditor(new() { Title = "", PlannedOn = page == "today" ? today : null }, true);
    }

    private void ResumeConversation()
    {
        // Only shows the existing thread again. Nothing is sent and no state is reset.
        if (working || thread.Count == 0 || editor is not null) return;
        showConversation = true;
        RenderConversation();
        RenderPage();
    }

    private async void StartIntake(bool direct)
    {
        // Async void because it runs from button handlers. The guards keep a second conversation
        // from starting over the first.
        if (editor is not null || !mayWrite || working || thread.Count > 0) return;
        string output = composer.Text.Trim();
        if (output.Length == 0) { composer.Focus(FocusState.Programmatic); return; }
        // A direct capture, or the lack of a usable provider, goes straight to the editor with
        // tags taken from the text. Otherwise the pattern binds the provider for the conversation.
        if (direct || ActiveProvider is not { } activeProvider)
        {
            BeginEditor(TaskIntake.Draft(output, today) with { TagIds = TaskIntake.ExplicitTags([output], Tags) }, true);
            return;
        }
        threadProvider = activeProvider;
        thread.Add(new("user", output));
        showConversation = true;
        // pendingReply must be set before RequestTurn, which returns at once without it.
        pendingReply = true;
        RenderPage();
        await RequestTurn();
    }

    private void OpenModelSettings()
    {
        LeaveModelSettings();
        page = "settings";
        settingsPage = "models";
        // Shows the conversation's provider if one is active, otherwise the preferred provider.
        modelSettingsProvider = threadProvider ?? PreferredModelSettingsProvider();
        RenderPage();
    }

    private async Task RequestTurn()
    {
        // Allows one request at a time, and only when a reply is awaited and a provider is bound.
        if (!pendingReply || modelRequest is not null || threadProvider is not { } provider) return;
        // This local token source is compared against modelRequest afterwards to tell whether this
        // request is still the current one.
        var request = new CancellationTokenSource();
        try
        {
            modelRequest = request;
            conversationError = null;
            RenderConversation();
            try
            {
                string selectedModel = SelectedModel(provider);
                string? apiKey = LoadKey(provider);
                // A missing key leaves pendingReply set, so retrying after setup sends the same
                // turn. The finally block still clears modelRequest.
                if (apiKey is null) { conversationError = $"请重新配置 {provider.Name}，或直接记录当前内容。"; return; }
                // The thread is spread into a new array, so messages appended later do not change
                // this request.
                IntakeTurn turn = await model.AskAsync(provider, selectedModel, apiKey, [.. thread], today, request.Token);
                // Drops the reply if CancelTurnForCapture or EndConversation replaced or cancelled
                // this request in the meantime.
                if (modelRequest != request || request.IsCancellationRequested) return;
                lastTurn = turn;
                pendingReply = false;
                // A draft reply is not added to the thread. It is remembered with the thread
                // length, and it opens the editor by itself only while the conversation is visible
                // on today with no editor open.
                if (turn.Kind == "draft")
                {
                    lastProposal = turn;
                    lastProposalMessageCount = thread.Count;
                    if (showConversation && page == "today" && editor is null)
                        OpenThreadDraft(turn, false);
                }
                else
                {
                    string assistantText = turn.Text ?? "";
                    // Advice adds at most three suggestions as bullet lines. For example, five
                    // suggestions produce the text plus three lines.
                    if (turn.Kind == "advice")
                    {
                        lastAdvice = turn;
                        if (turn.Suggestions is { Length: > 0 })
                            assistantText += "\n" + string.Join("\n", turn.Suggestions.Take(3).Select(text => $"• {text}"));
                    }
                    thread.Add(new("assistant", assistantText));
                }
            }
            catch (OperationCanceledException) when (request.IsCancellationRequested) { }
            catch (Exception error) when (error is HttpRequestException or IOException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException or JsonException or KeyNotFoundException or OperationCanceledException or System.Security.Cryptography.CryptographicException)
            {
                // An HttpClient timeout also lands here, because its cancellation does not set
                // this request's token. The message is shown only if this request is still
                // current.
                if (modelRequest == request && !request.IsCancellationRequested)
                    conversationError = "模型请求失败。可以重试或直接记录当前内容。";
            }
            finally
            {
                // A superseded request leaves the UI and modelRequest alone, since its successor
                // owns them.
                if (modelRequest == request)
                {
                    modelRequest = null;
                    if (showConversation && editor is null) RenderConversation();
                    RenderComposer();
                    Arrange();
                }
            }
        }
        finally { request.Dispose(); }
    }

    private void RenderConversation()
    {
        // The editor uses the same panel, so the conversation is not drawn while a draft is open.
        if (thread.Count == 0 || editor is not null) return;
        panelHeader.Children.Clear();
        panelContent.Children.Clear();
        panelFooter.Children.Clear();
        panelHeader.Children.Add(Split(Label("梳理任务", 21, true), QuietButton("返回 Today", CloseConversationPanel), false));
        panelHeader.Children.Add(Divider());
        foreach (var message in thread)
        {
            var content = Stack(4);
            bool user = message.Role == "user";
            content.Children.Add(Label(user ? "你" : "Dallanix", 12, true, user ? accent : Secondary));
            content.Children.Add(Label(message.Content, 14, false));
            var bubble = Card(content);
            bubble.HorizontalAlignment = user ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            if (user) bubble.Background = new SolidColorBrush(WithOpacity(accent.Color, 19));
            panelContent.Children.Add(bubble);
        }
        // A spinner is shown while a turn is in flight.
        if (modelRequest is not null) panelContent.Children.Add(new ProgressRing { IsActive = true, Width = 22, Height = 22 });
        if (conversationError is not null)
        {
            panelContent.Children.Add(new InfoBar { IsOpen = true, Severity = InfoBarSeverity.Warning, Message = conversationError });
            // If the provider has lost its key, setup is offered instead of a retry that would
            // fail the same way.
            panelContent.Children.Add(threadProvider is { } retryProvider && !HasKey(retryProvider)
                ? Button("配置模型", OpenModelSettings)
                : Button("重试", async () => await RequestTurn()));
        }
        // Quick-reply choices show only for a question turn that is not already being answered: at
        // most three, with blank ones skipped.
        if (lastTurn is { Kind: "question" } && !pendingReply)
            foreach (string? choice in lastTurn.Choices?.Where(choice => !string.IsNullOrWhiteSpace(choice)).Take(3) ?? [])
                panelContent.Children.Add(Button(choice!, () => SendReply(choice!)));
        // The panel is rebuilt on every render, so unsent reply text is kept in replyText to
        // survive.
        var reply = new TextBox { PlaceholderText = "回复智能体", Text = replyText, IsEnabled = !pendingReply };
        reply.TextChanged += (_, _) => replyText = reply.Text;
        BindReturn(reply, () => SendReply(reply.Text));
        panelFooter.Children.Add(Divider());
        panelFooter.Children.Add(Split(reply, CircleButton("\uE74A", "发送", () => SendReply(reply.Text), true), false));
        // The draft button uses lastProposal when one exists, otherwise the last turn, and folds
        // in suggestions only after an advice turn.
        if (parkedDraft is not null || pendingReply || lastTurn?.Kind is "advice" or "draft") panelFooter.Children.Add(Primary("查看待办草稿", () => OpenThreadDraft(lastProposal ?? lastTurn, lastTurn?.Kind == "advice")));
        var footerActions = Stack(5, true);
        // Direct capture does not wait for the model. It stops any pending turn and opens the
        // draft built so far.
        footerActions.Children.Add(QuietButton("直接记下来", () => OpenThreadDraft(lastProposal, false, true)));
        footerActions.Children.Add(QuietButton("结束梳理", () => { EndConversation(); RenderPage(); RestoreFocus(); }));
        panelFooter.Children.Add(footerActions);
        Arrange();
        // Scrolling is queued so the new children are laid out first. The condition is checked
        // again because the panel may have changed by then.
        DispatcherQueue.TryEnqueue(() => { if (showConversation && editor is null) panelScroll.ChangeView(null, panelScroll.ScrollableHeight, null, true); });
    }

    private async void SendReply(string reply)
    {
        // Ignored while a turn is running or awaited, which also stops double sends.
        if (modelRequest is not null || pendingReply || string.IsNullOrWhiteSpace(reply)) return;
        thread.Add(new("user", reply.Trim()));
        replyText = "";
        pendingReply = true;
        await RequestTurn();
    }

    private void OpenThreadDraft(IntakeTurn? turn, bool includeSuggestions, bool direct = false)
    {
        // Without a thread there is nothing to draft from.
        if (thread.Count == 0) return;
        // Reuses the parked draft if no messages arrived since it was parked, or on direct
        // capture. The direct path folds in the user replies written after parking and moves the
        // mark forward.
        if (parkedDraft is not null && (thread.Count == parkedMessageCount || direct))
        {
            if (direct)
            {
                CancelTurnForCapture();
                var replies = thread.Skip(parkedMessageCount).Where(message => message.Role == "user").Select(message => message.Content);
                parkedDraft.Item = TaskIntake.DirectCapture(parkedDraft.Item, parkedDraft.Original, replies, Tags);
                parkedMessageCount = thread.Count;
            }
            editor = parkedDraft;
            RenderPage();
            RenderEditor(true);
            return;
        }
        // Direct capture stops any in-flight turn first, so a late reply cannot reopen the editor.
        if (direct) CancelTurnForCapture();
                // StartIntake always adds the composer text first, so userMessages[0] exists and
                // is the original text.
                string[] userMessages = [.. thread.Where(message => message.Role == "user").Select(message => message.Content)];
                var item = TaskIntake.Draft(userMessages[0], today, turn, userMessages) with { TagIds = TaskIntake.ExplicitTags(userMessages, Tags) };
        // Skips at least the first message, which already seeds the draft. For example,
        // lastProposalMessageCount 0 skips one and 4 skips four.
        if (direct) item = TaskIntake.DirectCapture(item, item, thread.Skip(Math.Max(1, lastProposalMessageCount)).Where(message => message.Role == "user").Select(message => message.Content), Tags);
        else if (turn?.Kind != "draft" && userMessages.Length > 1) item = item with { Notes = string.Join("\n", userMessages.Skip(1)) };
        // Suggestions are added when the caller asks for them, or when the last reply mentions
        // advice together with a keep verb (not on direct capture).
        if (includeSuggestions || !direct && RequestsAdvice(userMessages[^1]))
        {
            IntakeTurn? sourceTurn = lastAdvice ?? turn;
            if (sourceTurn is not null)
            {
                // The advice text comes first, then the suggestions, with blanks dropped. Trim
                // removes the leading newlines when the notes were empty.
                var suggestions = new[] { sourceTurn.Text }.Concat(sourceTurn.Suggestions ?? []).Where(text => !string.IsNullOrWhiteSpace(text));
                item = item with { Notes = (item.Notes + "\n\n建议准备：\n" + string.Join("\n", suggestions)).Trim() };
            }
        }
        BeginEditor(item, true, true);
    }

    private void CancelTurnForCapture()
    {
        // Acts only while a reply is awaited. pendingReply stays set, so the retry button can send
        // the turn again.
        if (modelRequest is not { } active || !pendingReply) return;
        active.Cancel();
        // Clearing the field makes the cancelled RequestTurn discard its result and skip its UI
        // updates.
        modelRequest = null;
        conversationError = "本轮回复已停止。可以重试，或核对当前草稿。";
    }

    /// <summary>
    /// Needs both 建议 and one keep verb. For example, "把建议加上" matches, but "有什么建议" does not.
    /// </summary>
    private static bool RequestsAdvice(string text) =>
        text.Contains("建议") && new[] { "放进去", "写进去", "保留", "加上", "带上" }.Any(text.Contains);

    private void CloseConversationPanel()
    {
        // Only hides the panel. The thread stays, and ResumeConversation can show it again.
        showConversation = false;
        RenderPage();
    }

    private void EndConversation()
    {
        // Cancelling and clearing modelRequest makes any running RequestTurn drop its reply, so no
        // stale turn lands in the next conversation.
        modelRequest?.Cancel();
        modelRequest = null;
        thread.Clear();
        threadProvider = null;
        lastTurn = null;
        lastProposal = null;
        lastProposalMessageCount = 0;
        lastAdvice = null;
        parkedDraft = null;
        pendingReply = false;
        replyText = "";
        conversationError = null;
        showConversation = false;
    }

    private void BeginEditor(TaskItem item, bool isNew = false, bool fromThread = false)
    {
        // Replaces any current draft. It is refused only while read-only or busy.
        if (!mayWrite || working) return;
        editor = new(item, isNew, fromThread);
        RenderPage();
        RenderEditor(true);
    }

    private void RenderEditor(bool focusTitle = false)
    {
        // Rebuilds the whole panel from the draft, so every control reads its value from
        // editor.Item.
        if (editor is not { } draft) return;
        this.draft = draft;
        panelHeader.Children.Clear(); panelContent.Children.Clear(); panelFooter.Children.Clear();
        var item = draft.Item;
        submit = Primary(draft.IsNew ? "确认添加" : "保存", SaveEditor);
        submit.CornerRadius = new(7);
        // A draft that needs preview can be submitted even with a blank title.
        submit.IsEnabled = !string.IsNullOrWhiteSpace(draft.Item.Title) || draft.NeedsPreview;
        var heading = Label(draft.IsNew ? "确认任务" : "编辑任务", 17, true);
        if (draft.FromThread) panelHeader.Children.Add(Split(heading, AccentButton("返回对话", () => ParkDraft(draft), null, false)));
        else panelHeader.Children.Add(heading);
        // Existing tasks get the instruction bar above the fields.
        if (!draft.IsNew) { panelContent.Children.Add(InstructionBar(draft, submit)); ConfigureEditorControls(); }
        var title = new TextBox { PlaceholderText = "任务标题", Text = item.Title, MinHeight = 26 };
        Name(title, "任务标题");
        // Each edit replaces the draft's item with a copy, and the submit button follows whether the
        // title is blank or a preview is pending.
        title.TextChanged += (_, _) => OnEditorTitleChanged(draft, title, submit);
        panelContent.Children.Add(title);
        panelContent.Children.Add(ScheduleFields(draft));
        panelContent.Children.Add(TagFields(draft));
        ConfigureEditorFields();
        var notes = new TextBox { Text = item.Notes, PlaceholderText = "添加备注…", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 108 };
        Name(notes, "备注");
        ScrollViewer.SetVerticalScrollBarVisibility(notes, ScrollBarVisibility.Auto);
        notes.TextChanged += (_, _) => OnEditorNotesChanged(draft, notes);
        var notesGroup = Stack(6);
        notesGroup.Children.Add(Label("备注", 12, false, Secondary));
        notesGroup.Children.Add(notes);
        panelContent.Children.Add(notesGroup);
        var attachmentGroup = Stack(8);
        attachmentGroup.Children.Add(Label("附件", 12, false));
        // The panel must be assigned before RenderAttachments, which draws into it.
        attachments = Stack(5);
        attachmentGroup.Children.Add(attachments);
        RenderAttachments();
        attachmentGroup.Children.Add(AccentButton("添加附件", () => AddAttachments(draft, attachments), "\uE723", true));
        panelContent.Children.Add(attachmentGroup);
        if (!draft.IsNew) panelContent.Children.Add(QuietButton("删除任务", DeleteCurrentTask));
        var footerActions = Stack(8, true);
        footerActions.HorizontalAlignment = HorizontalAlignment.Right;
        footerActions.Children.Add(AccentButton("取消", CloseEditor, null, true));
        footerActions.Children.Add(submit);
        panelFooter.Children.Add(footerActions);
        // Focus is queued until the new title box is loaded. Selecting all lets the first
        // keystroke replace a proposed title.
        if (focusTitle) DispatcherQueue.TryEnqueue(() => { title.Focus(FocusState.Programmatic); title.SelectAll(); });
        Arrange();
    }

}
