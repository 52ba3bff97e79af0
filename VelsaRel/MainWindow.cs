/*
 * Builds the main window: the constructor creates the sidebar, the workspace with its list, side
 * panel and composer, loads preferences and the task store and wires the window's events.
 * RenderPage draws the Today, all-tasks, tag and settings pages, and Commit saves a new snapshot
 * through the store, keeping the previous one for Undo.
 * Lays out the main window's panes to suit its width and state, and stops list changes and window
 * closing while a draft is open or work is running. It also supplies small builders for labels,
 * buttons, cards and two-column grids that the window's pages are assembled from. The model
 * settings section keeps its state in fields: the selected provider, whether the key editor is
 * open, the key input box, a notice and any running connection test. After each change,
 * DrawModelSettings rebuilds the whole section from those fields. Leaving the section or switching
 * provider first cancels a pending test and clears the typed key, so neither carries over.
 */
using System.IO;
using System.Runtime.InteropServices;
using Windows.Graphics;
using Windows.System;
using Windows.Storage.Pickers;
using Windows.Storage;
using WinRT.Interop;
using VelsaRel.Core;

namespace VelsaRel;

public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        today = LocalToday();
        Title = "VelsaRel";
        composer = new TextBox { PlaceholderText = "写下要做的事，例如：明天下午3点提醒我交报告", AcceptsReturn = false, BorderThickness = new(0), Background = ColorBrush(0u, 0) };
        Name(composer, "新任务");
        composerActions = Stack(6, true);
        composerActions.VerticalAlignment = VerticalAlignment.Center;
        composerBar = new Border { Child = Split(composer, composerActions), Padding = new(12, 8, 8, 8), CornerRadius = new(12), BorderThickness = new(1) };
        resumeButton = QuietButton("继续梳理", ResumeConversation);
        undoButton = Button("撤销", TryUndo);
        status = new InfoBar { IsOpen = false };
        var actions = Stack(8, true);
        actions.Children.Add(resumeButton);
        actions.Children.Add(undoButton);
        bottomBar = Stack(8);
        bottomBar.Padding = new(28, 8, 28, 18);
        bottomBar.Children.Add(status);
        bottomBar.Children.Add(composerBar);
        bottomBar.Children.Add(actions);
        mainContent = Stack(14);
        mainContent.Padding = new(28, 28, 28, 28);
        mainScroll = new ScrollViewer { Content = mainContent };
        workspaceWash = new Border { Height = 220, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false };
        panelHeader = Stack(10);
        panelContent = Stack(12);
        panelFooter = Stack(10);
        panelScroll = new ScrollViewer { Content = panelContent };
        var panel = new Grid { Padding = new(20), RowSpacing = 12 };
        panel.RowDefinitions.Add(new() { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        panel.RowDefinitions.Add(new() { Height = GridLength.Auto });
        Grid.SetRow(panelScroll, 1);
        Grid.SetRow(panelFooter, 2);
        panel.Children.Add(panelHeader);
        panel.Children.Add(panelScroll);
        panel.Children.Add(panelFooter);
        panelBorder = new Border { Child = panel, Width = TaskPanelWidth, BorderThickness = new(1, 0, 0, 0) };
        // The workspace holds the list and bottom bar in column 0 and the side panel, over the whole
        // height, in column 1; Arrange moves the panel over the list when the window is narrow.
        workspace = new Grid();
        workspace.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        workspace.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        workspace.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        workspace.RowDefinitions.Add(new() { Height = GridLength.Auto });
        Grid.SetColumnSpan(workspaceWash, 2);
        Grid.SetRow(bottomBar, 1);
        Grid.SetRowSpan(panelBorder, 2);
        workspace.Children.Add(workspaceWash);
        workspace.Children.Add(mainScroll);
        workspace.Children.Add(bottomBar);
        workspace.Children.Add(panelBorder);
        sidebar = new Grid();
        shell = new Grid();
        shell.ColumnDefinitions.Add(new() { Width = new(SidebarWidth) });
        shell.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        Grid.SetColumn(workspace, 1);
        shell.Children.Add(sidebar);
        shell.Children.Add(workspace);
        Content = shell;
        // The window opens wide enough for the list and the side panel side by side.
        double scale = GetDpiForWindow(WindowNative.GetWindowHandle(this)) / 96d;
        AppWindow.Resize(new SizeInt32((int)((SidebarWidth + TaskPanelWidth + 620) * scale), (int)(760 * scale)));

        LoadPreferences();
        try
        {
            var (loaded, usedBackup) = store.Load();
            snapshot = loaded;
            expectedSnapshotId = loaded.SnapshotId;
            mayWrite = true;
            if (usedBackup) Report("任务清单无法读取，已从上一份清单恢复。", InfoBarSeverity.Warning);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
        {
            // Nothing is written over a library that cannot be read.
            Report("本机任务无法读取，当前为只读模式。", InfoBarSeverity.Error);
        }

        Activated += OnActivated;
        Closed += OnClosed;
        AppWindow.Closing += OnWindowClosing;
        shell.SizeChanged += OnShellSizeChanged;
        shell.ActualThemeChanged += OnTheme;
        tick.Tick += OnDayChanged;
        tick.Start();
        composer.TextChanged += OnComposerTextChanged;
        BindReturn(composer, OnComposerSubmitted);
        Shortcut(VirtualKey.N, VirtualKeyModifiers.Control, NewTask);
        Shortcut(VirtualKey.Z, VirtualKeyModifiers.Control, TryUndo);
        Shortcut(VirtualKey.S, VirtualKeyModifiers.Control, TrySave);
        Shortcut(VirtualKey.Escape, VirtualKeyModifiers.None, OnEscape);
        StartNotifications();
        ApplyTheme();
        RenderPage();
    }

    /// <summary>
    /// Rebuilds the main list for the current page, then the sidebar and composer.
    /// </summary>
    private void RenderPage()
    {
        mainContent.Children.Clear();
        taskButtons.Clear();
        // A tag page whose tag is gone, for example after an undo, falls back to all tasks.
        TaskTag? tag = Tags.FirstOrDefault(item => page == $"tag:{item.Id}");
        if (page.StartsWith("tag:") && tag is null) page = "all";
        if (page == "settings") RenderSettings();
        else if (page == "today") RenderToday();
        else
        {
            mainContent.Children.Add(Heading(tag?.Name ?? "全部任务", 38));
            var open = snapshot.Tasks.Where(task => task.CompletedAt is null && (tag is null || task.HasTag(tag.Id))).ToArray();
            foreach (var task in open) mainContent.Children.Add(TaskRow(task));
            if (open.Length == 0) mainContent.Children.Add(Empty(tag is null ? "没有未完成的任务。" : "这个标签下没有未完成的任务。"));
        }
        BuildNavigation();
        RenderComposer();
        Arrange();
    }

    private void RenderToday()
    {
        mainContent.Children.Add(Heading("Today", 38));
        mainContent.Children.Add(Empty(today.ToString("M月d日 dddd", Chinese)));
        var planned = snapshot.Tasks.Where(task => task.IsToday(today)).OrderByDescending(task => task.Priority).ToArray();
        foreach (var task in planned) mainContent.Children.Add(TaskRow(task));
        if (planned.Length == 0) mainContent.Children.Add(Empty("今天没有安排的任务。"));

        var recommended = Recommendations.For(snapshot.Tasks, today, preferences.Focus).ToArray();
        var suggestions = Stack(8);
        foreach (var recommendation in recommended)
        {
            suggestions.Children.Add(TaskRow(recommendation.Task));
            suggestions.Children.Add(Label(recommendation.Reason, 12, brush: Secondary));
        }
        if (recommended.Length == 0) suggestions.Children.Add(Empty("暂时没有推荐的任务。"));
        suggestions.Children.Add(AccentButton("更新近期关注", ConfirmFocus, "\uE70F"));
        mainContent.Children.Add(Disclosure("推荐", suggestions, showRecommendations, open => showRecommendations = open));

        // Completed tasks of the past seven days, newest day first; the copy holds each day and title.
        var days = snapshot.Tasks.Where(task => task.CompletedAt is not null).GroupBy(task => CompletionDay(task)!.Value)
            .Where(InPastWeek).OrderByDescending(group => group.Key).ToArray();
        var completed = Stack(8);
        foreach (var day in days)
        {
            completed.Children.Add(Label(day.Key.ToString("M月d日 dddd", Chinese), 12, true, Secondary));
            foreach (var task in day) completed.Children.Add(TaskRow(task));
        }
        if (days.Length == 0) completed.Children.Add(Empty("最近七天还没有完成的任务。"));
        else completed.Children.Add(Button("复制完成记录", () => CopyReport(string.Join("\n", days.SelectMany(day => day.Select(task => $"{day.Key:yyyy-MM-dd} {task.Title}"))), "已复制完成日期和标题。")));
        mainContent.Children.Add(Disclosure("已完成", completed, showCompleted, open => showCompleted = open));
    }

    /// <summary>
    /// One task: a check box that completes or reopens it, its title as the button that opens the
    /// editor, its tags and its dates.
    /// </summary>
    private FrameworkElement TaskRow(TaskItem task)
    {
        bool done = task.CompletedAt is not null;
        var check = new CheckBox { IsChecked = done, MinWidth = 32 };
        Name(check, (done ? "重新打开：" : "完成：") + task.Title);
        // The box shows the stored state until the commit redraws the page.
        check.Click += (_, _) =>
        {
            check.IsChecked = done;
            Toggle(task, done);
        };
        var title = QuietButton(task.Title, () => StartOpenTask(task));
        taskButtons[task.Id] = title;
        var details = Stack(6, true);
        foreach (var tag in Tags.Where(tag => task.HasTag(tag.Id))) details.Children.Add(TagPill(tag));
        if (task.DueOn is { } due) details.Children.Add(Label("截止 " + due.ToString("M月d日", Chinese), 12, brush: Secondary));
        if (task.PlannedOn is { } planned && task.PlannedOn != today) details.Children.Add(Label("安排 " + planned.ToString("M月d日", Chinese), 12, brush: Secondary));
        if (task.ReminderAt is { } reminder) details.Children.Add(Label("提醒 " + reminder.ToLocalTime().ToString("M月d日 HH:mm", Chinese), 12, brush: Secondary));
        var text = Stack(2);
        text.Children.Add(title);
        if (details.Children.Count > 0) text.Children.Add(details);
        return Split(check, text, true);
    }

    /// <summary>
    /// Leaving an editor asks first when it holds unsaved changes; the new page is drawn only after
    /// the editor is saved or discarded.
    /// </summary>
    private async Task Navigate(string key)
    {
        if (working || !await ConfirmDiscardEditorAsync()) return;
        editor = null;
        showConversation = false;
        if (key != "settings") LeaveModelSettings();
        page = key;
        RenderPage();
    }

    /// <summary>
    /// Saves next through the store against the snapshot last loaded or saved. On success the
    /// previous snapshot is kept for Undo, reminders follow the new tasks and the page is redrawn;
    /// quiet leaves the report to the caller. A store error is reported and changes nothing.
    /// </summary>
    private async Task<bool> Commit(Snapshot next, string message, IEnumerable<AttachmentSource>? sources = null, bool quiet = false)
    {
        if (!mayWrite || working) return false;
        working = true;
        try
        {
            var saved = await Task.Run(() => store.Save(next, expectedSnapshotId, sources));
            undo = snapshot;
            snapshot = saved;
            expectedSnapshotId = saved.SnapshotId;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
        {
            Report("任务没有保存：" + error.Message, InfoBarSeverity.Error);
            return false;
        }
        finally
        {
            working = false;
        }
        scheduledReminders = SyncSystemReminders();
        RenderPage();
        if (!quiet) Report(message);
        return true;
    }

    private async void Undo()
    {
        if (undo is not { } previous) return;
        if (await Commit(previous, "已撤销上一次修改。")) undo = null;
        Arrange();
    }

    /// <summary>
    /// Stamps the update time, then builds a new task array in which the entry with the same Id is
    /// swapped for the changed copy, and hands the new snapshot to Commit; if no Id matches, the
    /// tasks stay as they were.
    /// </summary>
    private Task<bool> UpdateTask(TaskItem item, string message)
    {
        TaskItem changed = item with { UpdatedAt = DateTimeOffset.UtcNow };
        return Commit(snapshot with
        {
            Tasks = snapshot.Tasks.Select(task => task.Id == changed.Id ? changed : task).ToArray()
        }, message);
    }

    /// <summary>
    /// Refuses list edits while work is running or an editor draft is open; only the draft case
    /// shows a warning, so a busy state refuses silently.
    /// </summary>
    private bool MayChangeList()
    {
        if (working) return false;
        if (editor is null) return true;
        Report("请先保存或取消右侧草稿。", severity: InfoBarSeverity.Warning);
        return false;
    }

    /// <summary>
    /// The details panel shows when an editor is open or a shown conversation has messages. Below
    /// 960 px it takes column 0 and hides the main list. Below 650 px the sidebar shrinks to 132.
    /// An ActualWidth of 0, before the first layout, counts as wide.
    /// </summary>
    private void Arrange()
    {
        bool detailsPage = editor is not null || showConversation && thread.Count > 0;
        bool narrow = shell.ActualWidth is > 0 and < WideWorkspaceWidth;
        shell.ColumnDefinitions[0].Width = new GridLength(shell.ActualWidth is > 0 and < 650 ? 132 : SidebarWidth);
        panelBorder.Visibility = detailsPage ? Visibility.Visible : Visibility.Collapsed;
        mainScroll.Visibility = detailsPage && narrow ? Visibility.Collapsed : Visibility.Visible;
        bool showComposer = page == "today" && !(detailsPage && narrow);
        // The composer shows only on the today page while no thread exists; once a thread has
        // messages, the resume button takes its place.
        composerBar.Visibility = showComposer && thread.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        resumeButton.Visibility = showComposer && thread.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        resumeButton.IsEnabled = !working && editor is null;
        undoButton.Visibility = undo is not null && editor is null && page != "settings" && !(detailsPage && narrow)
            ? Visibility.Visible : Visibility.Collapsed;
        Grid.SetColumn(panelBorder, narrow ? 0 : 1);
        // NaN lets the panel stretch over the single column in narrow mode; otherwise it keeps a
        // fixed 350 px beside the list.
        panelBorder.Width = narrow ? double.NaN : TaskPanelWidth;
    }

    private void UpdateDay()
    {
        DateOnly now = LocalToday();
        // Rerenders only when the local date has actually changed since the last check.
        if (now == today) return;
        today = now;
        RenderPage();
    }

    private async void OnWindowClosing(Microsoft.UI.Windowing.AppWindow sender, Microsoft.UI.Windowing.AppWindowClosingEventArgs args)
    {
        // Closing passes at once when nothing is pending. Otherwise it is cancelled, because the
        // event cannot wait for the async prompt. After the user agrees, Close is called again
        // with allowClose set, so the second pass skips these checks. While work is running,
        // closing is refused without a prompt.
        if (allowClose || (editor is null && !working)) return;
        args.Cancel = true;
        if (working || !await ConfirmDiscardEditorAsync()) return;
        allowClose = true;
        Close();
    }

    private void Report(string message,
        InfoBarSeverity severity = InfoBarSeverity.Success,
        Button? action = null)
    {
        status.Message = message;
        status.Severity = severity;
        status.ActionButton = action;
        status.IsOpen = true;
    }

    private void Shortcut(Windows.System.VirtualKey key, Windows.System.VirtualKeyModifiers modifiers, Action action)
    {
        KeyboardAccelerator accelerator = new() { Key = key, Modifiers = modifiers };
        // Marking the event handled keeps the same key from also reaching other handlers after the
        // action runs.
        accelerator.Invoked += (_, args) =>
        {
            action();
            args.Handled = true;
        };
        // Attached to the shell, so the shortcut fires while focus is anywhere inside it.
        shell.KeyboardAccelerators.Add(accelerator);
    }

    private static void BindReturn(TextBox field, Action submit)
    {
        // Each bound box gets its own flag, so an Enter that confirms an IME composition does not
        // also submit the field.
        bool composing = false;
        field.TextCompositionStarted += (_, _) => composing = true;
        field.TextCompositionEnded += (_, _) => composing = false;
        field.KeyDown += (_, args) =>
        {
            if (args.Key != Windows.System.VirtualKey.Enter || composing) return;
            args.Handled = true;
            submit();
        };
    }

    private Border Card(UIElement child) => new()
    {
        Child = child,
        Padding = new Thickness(14),
        CornerRadius = new CornerRadius(8),
        Background = ResourceBrush("CardBackgroundFillColorDefaultBrush"),
        BorderBrush = ResourceBrush("CardStrokeColorDefaultBrush"),
        BorderThickness = new Thickness(1)
    };

    private TextBlock Empty(string text) => Label(text, 14, brush: Secondary);

    /// <summary>
    /// Assumes the theme supplies this brush, since ResourceBrush returns null for a missing key or
    /// a value that is not a Brush.
    /// </summary>
    private Brush Secondary => ResourceBrush("TextFillColorSecondaryBrush")!;

    private static Brush? ResourceBrush(string key) =>
        Application.Current.Resources.TryGetValue(key, out object? value) ? value as Brush : null;

    private static void Name(UIElement element, string name) => AutomationProperties.SetName(element, name);

    private static DateOnly LocalToday() => DateOnly.FromDateTime(DateTime.Now);

    /// <summary>
    /// An explicit CompletedOn wins; otherwise the local date of the completion time is used, so
    /// 23:30 UTC counts as the next day for a user at UTC+8. Open tasks give null.
    /// </summary>
    private static DateOnly? CompletionDay(TaskItem task) =>
        task.CompletedAt is { } completed
            ? task.CompletedOn ?? DateOnly.FromDateTime(completed.ToLocalTime().DateTime)
            : null;

    private static StackPanel Stack(double spacing, bool horizontal = false) => new()
    {
        Spacing = spacing,
        Orientation = horizontal ? Orientation.Horizontal : Orientation.Vertical
    };

    private static TextBlock Label(string text, double size, bool bold = false, Brush? brush = null)
    {
        TextBlock result = new() { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap };
        if (bold) result.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        if (brush is not null) result.Foreground = brush;
        return result;
    }

    private static Button Button(string text, Action action)
    {
        Button button = new() { Content = Label(text, 14) };
        button.Click += (_, _) => action();
        return button;
    }

    private Button Primary(string text, Action action)
    {
        Button button = Button(text, action);
        button.Background = accent;
        button.Foreground = new SolidColorBrush(Colors.White);
        return button;
    }

    /// <summary>
    /// With endStretches false, the start column fills and the end sizes to its content, such as a
    /// title with a badge at the right; with true, start is auto and end fills, such as an icon
    /// beside text.
    /// </summary>
    private static Grid Split(UIElement start, FrameworkElement end, bool endStretches = false)
    {
        Grid result = new() { ColumnSpacing = 10 };
        GridLength fill = new(1, GridUnitType.Star);
        result.ColumnDefinitions.Add(new() { Width = endStretches ? GridLength.Auto : fill });
        result.ColumnDefinitions.Add(new() { Width = endStretches ? fill : GridLength.Auto });
        result.Children.Add(start);
        Grid.SetColumn(end, 1);
        result.Children.Add(end);
        return result;
    }

    /// <summary>
    /// Any unrecognised color name falls back to DodgerBlue.
    /// </summary>
    private static SolidColorBrush TagBrush(string color) => new(color switch
    {
        "orange" => Colors.DarkOrange,
        "red" => Colors.IndianRed,
        "green" => Colors.SeaGreen,
        "purple" => Colors.MediumPurple,
        "pink" => Colors.DeepPink,
        _ => Colors.DodgerBlue
    });

    private void SelectSettingsSection(string section)
    {
        // Picking the section already shown does nothing, so a typed key or a running test is not
        // discarded.
        if (settingsPage == section) return;
        LeaveModelSettings();
        settingsPage = section;
        // Entering the models section always starts on the preferred provider, not the one last
        // viewed.
        if (section == "models") modelSettingsProvider = PreferredModelSettingsProvider();
        RenderPage();
    }

    /// <summary>
    /// Falls back to the first provider when the stored preference matches none; this needs
    /// Providers to be non-empty.
    /// </summary>
    private ModelProvider PreferredModelSettingsProvider() =>
        CloudTaskModel.Providers.FirstOrDefault(provider => provider.Id == preferences.Provider)
        ?? CloudTaskModel.Providers[0];

    private void LeaveModelSettings()
    {
        CancelModelConnectionTest();
        ClearModelKeyEditor();
        modelSettingsView = null;
        modelSettingsNotice = null;
    }

    private void ClearModelKeyEditor()
    {
        // The box is emptied before the reference is dropped, so the typed key does not stay in a
        // detached control.
        if (modelKeyInput is not null) modelKeyInput.Password = "";
        modelKeyInput = null;
        modelKeyEditing = false;
    }

    private void CancelModelConnectionTest()
    {
        // The field is cleared before Cancel, so a redraw triggered by the cancelled test sees no
        // test running and shows no progress ring; with no test, nothing happens.
        CancellationTokenSource? test = modelConnectionTest;
        modelConnectionTest = null;
        test?.Cancel();
    }

    private void Models()
    {
        Grid layout = new() { RowSpacing = 12, ColumnSpacing = 12 };
        layout.ColumnDefinitions.Add(new());
        layout.ColumnDefinitions.Add(new());
        layout.RowDefinitions.Add(new() { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new() { Height = GridLength.Auto });
        // Stacking is re-evaluated on every resize, not only when the content is redrawn.
        layout.SizeChanged += (_, _) => ArrangeModelSettings(layout);
        modelSettingsView = layout;
        settingsContent.Children.Add(layout);
        DrawModelSettings();
    }

    private void DrawModelSettings()
    {
        Grid? layout = modelSettingsView;
        if (layout is null) return;
        // The typed key survives a redraw only while editing; the old box is emptied because the
        // controls are rebuilt from scratch below.
        string? typedKey = modelKeyEditing ? modelKeyInput?.Password : null;
        if (modelKeyInput is not null) modelKeyInput.Password = "";
        modelKeyInput = null;
        ModelProvider provider = modelSettingsProvider;
        bool configured = HasKey(provider);
        // A provider named in preferences shows as default only if it also has a key.
        bool isDefault = configured && preferences.Provider == provider.Id;

        StackPanel providers = Stack(5);
        foreach (ModelProvider entry in CloudTaskModel.Providers)
        {
            bool current = entry == provider;
            bool entryConfigured = HasKey(entry);
            bool entryDefault = entryConfigured && preferences.Provider == entry.Id;
            string entryStatus = entryConfigured ? "已配置" : "未配置";
            Button option = QuietButton(entry.Name, () =>
            {
                // Clicking the current provider does nothing; otherwise the test, key editor and
                // notice of the previous provider are dropped before switching.
                if (modelSettingsProvider == entry) return;
                CancelModelConnectionTest();
                ClearModelKeyEditor();
                modelSettingsNotice = null;
                modelSettingsProvider = entry;
                DrawModelSettings();
            });
            option.HorizontalAlignment = HorizontalAlignment.Stretch;
            option.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            option.Padding = new Thickness(8);
            // The current provider gets a stronger accent tint, alpha 32 against 10 for the
            // others.
            option.Background = new SolidColorBrush(WithOpacity(accent.Color, current ? (byte)32 : (byte)10));
            StackPanel summary = Stack(3);
            summary.Children.Add(Label(entry.Name, 13, bold: true));
            summary.Children.Add(Label(entryStatus, 11, brush: Secondary));
            Grid entryLabel = Split(Glyph(entry.Id == "deepSeek" ? "\uE945" : "\uECA5", 14, accent), summary, true);
            option.Content = entryDefault ? Split(entryLabel, Glyph("\uE73E", 13, accent)) : entryLabel;
            Name(option, $"{entry.Name}，{entryStatus}{(entryDefault ? "，默认" : "")}");
            if (current) AutomationProperties.SetItemStatus(option, "当前服务商");
            providers.Children.Add(option);
        }

        StackPanel detail = Stack(10);
        TextBlock providerTitle = Label(provider.Name, 17, bold: true);
        detail.Children.Add(isDefault ? Split(providerTitle, Label("当前默认", 12, bold: true, brush: accent)) : providerTitle);
        ComboBox picker = new() { ItemsSource = provider.Models, SelectedItem = SelectedModel(provider) };
        Name(picker, "模型");
        picker.SelectionChanged += (_, _) =>
        {
            // Ignores events from a grid that has since been replaced or a provider no longer
            // selected. It also ignores events that match the saved model, which covers the event
            // raised when a failed save resets SelectedItem, so the reset does not loop.
            if (layout != modelSettingsView || modelSettingsProvider != provider || picker.SelectedItem is not string model || model == SelectedModel(provider)) return;
            CancelModelConnectionTest();
            modelSettingsNotice = null;
            // Copies the model map so the existing preferences object is not mutated; if saving
            // fails, the picker goes back to the stored model.
            if (SavePreferences(preferences with { Models = new Dictionary<string, string>(preferences.Models) { [provider.Id] = model } }))
            {
                DrawModelSettings();
            }
            else
            {
                picker.SelectedItem = SelectedModel(provider);
            }
        };
        detail.Children.Add(Split(Label("模型", 14), picker));
        if (configured)
        {
            StackPanel key = Stack(8, true);
            // Only a fixed mask is shown; the stored key itself is never read back into the view.
            key.Children.Add(Label("••••••••••••", 14));
            key.Children.Add(Glyph("\uE72E", 12, Secondary));
            key.Children.Add(Label("已配置", 12, brush: Secondary));
            Name(key, "密钥已配置");
            detail.Children.Add(key);
        }
        if (modelKeyEditing)
        {
            string keyName = provider.Id == "bigModel" ? "标准 API Key" : "API Key";
            PasswordBox input = new() { PlaceholderText = keyName, PasswordRevealMode = PasswordRevealMode.Hidden, Password = typedKey ?? "" };
            modelKeyInput = input;
            Name(input, keyName);
            Button save = Primary("保存密钥", () => SaveModelSettingsKey(provider, input));
            // Saving stays disabled until the box holds something other than whitespace, and this
            // is re-checked on every keystroke.
            save.IsEnabled = !string.IsNullOrWhiteSpace(input.Password);
            input.PasswordChanged += (_, _) => save.IsEnabled = !string.IsNullOrWhiteSpace(input.Password);
            detail.Children.Add(input);
            detail.Children.Add(ModelSettingsActions(save, QuietButton("取消", () =>
            {
                ClearModelKeyEditor();
                modelSettingsNotice = null;
                DrawModelSettings();
            })));
        }
        else if (configured)
        {
            Button test = Button("测试连接", async () => await TestModelConnection(provider));
            // Only one test runs at a time; the button stays disabled until the current test is
            // cleared.
            test.IsEnabled = modelConnectionTest is null;
            detail.Children.Add(ModelSettingsActions(
                Button("更换密钥", EditModelKey),
                test,
                Button("移除密钥", () => RemoveModelSettingsKey(provider))));
            if (!isDefault) detail.Children.Add(Primary("设为默认", async () => await OfferModelDefaultAsync(provider)));
        }
        else
        {
            detail.Children.Add(Button("添加密钥", EditModelKey));
        }
        if (modelConnectionTest is not null)
        {
            StackPanel progress = Stack(7, true);
            progress.Children.Add(new ProgressRing { Width = 16, Height = 16, IsActive = true });
            progress.Children.Add(Label("正在测试连接", 12, brush: Secondary));
            detail.Children.Add(progress);
        }
        if (modelSettingsNotice is not null)
        {
            TextBlock notice = Label(modelSettingsNotice, 13);
            AutomationProperties.SetLiveSetting(notice, AutomationLiveSetting.Polite);
            detail.Children.Add(notice);
        }
        detail.Children.Add(Divider());
        detail.Children.Add(Empty("API Key 由 Windows 加密并保存在本机。"));
        detail.Children.Add(Empty("设为默认后，服务商会收到本次待办对话的消息和日期参考。修改已有待办时，只发送本次修改指令和日期参考。测试只发送示例文字，费用计入你的服务商账户。"));
        Border detailCard = Card(detail);
        detailCard.HorizontalAlignment = HorizontalAlignment.Stretch;
        detailCard.VerticalAlignment = VerticalAlignment.Top;

        layout.Children.Clear();
        layout.Children.Add(providers);
        layout.Children.Add(detailCard);
        ArrangeModelSettings(layout);
    }

    private static void ArrangeModelSettings(Grid layout)
    {
        // Does nothing until both the provider list and the detail card are in the grid.
        if (layout.Children.Count < 2 || layout.Children[1] is not FrameworkElement detail) return;
        // Below 440 px the detail card moves to row 1 under the provider list and the second
        // column collapses to 0. Otherwise the list keeps 146 px and the card fills the rest. A
        // width of 0 counts as wide.
        bool stacked = layout.ActualWidth is > 0 and < 440;
        layout.ColumnDefinitions[0].Width = stacked ? new GridLength(1, GridUnitType.Star) : new GridLength(146);
        layout.ColumnDefinitions[1].Width = stacked ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        Grid.SetColumn(detail, stacked ? 0 : 1);
        Grid.SetRow(detail, stacked ? 1 : 0);
    }

    private static FrameworkElement ModelSettingsActions(params Button[] buttons)
    {
        // A wrap grid lets the buttons flow onto the next line when the card is too narrow for all
        // of them.
        VariableSizedWrapGrid actions = new() { Orientation = Orientation.Horizontal };
        foreach (Button button in buttons)
        {
            button.Margin = new Thickness(0, 0, 6, 5);
            actions.Children.Add(button);
        }
        return actions;
    }

    private void EditModelKey()
    {
        CancelModelConnectionTest();
        modelSettingsNotice = null;
        modelKeyEditing = true;
        DrawModelSettings();
        // Focus is queued so it runs after the redraw has put the new key box in place; the null
        // check covers a redraw that left no editor.
        DispatcherQueue.TryEnqueue(() => modelKeyInput?.Focus(FocusState.Programmatic));
    }

    private void SaveModelSettingsKey(ModelProvider provider, PasswordBox editor)
    {
        string key = editor.Password.Trim();
        // After trimming, the key is rejected if any character is outside printable ASCII from '!'
        // to '~'. Inner spaces, control characters and non-ASCII all fail, so "sk abc" is
        // rejected.
        if (key.Length == 0 || key.Any(ch => ch is < '!' or > '~'))
        {
            modelSettingsNotice = "请输入有效的 API Key。";
            DrawModelSettings();
            return;
        }

        try
        {
            SaveKey(provider, key);
            ClearModelKeyEditor();
            modelSettingsNotice = "密钥已保存到本机。";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            modelSettingsNotice = "无法访问本机密钥，请重试。";
        }
        DrawModelSettings();
    }
}
