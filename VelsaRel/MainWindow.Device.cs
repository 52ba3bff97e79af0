/*
 * Builds the settings pages for focus topics, long-term memory, backup and about, and keeps the
 * other machine-wide pieces in one place: encrypted model keys, Windows reminders and theme
 * colours. Keys are DPAPI-encrypted per provider under the data folder and only read back on
 * demand. StartNotifications must run first: it fills systemScheduler and notificationsAvailable,
 * and those two decide whether reminders are scheduled ahead by Windows (SyncSystemReminders) or
 * shown while the app runs (NotifyDue). ApplyTheme reads preferences and the shell's actual theme,
 * so it has to be called again after either changes.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using VelsaRel.Core;

namespace VelsaRel;

public sealed partial class MainWindow : Window
{
    private void Memory()
    {
        // The box is the only working copy of the focus list: suggestion buttons edit its text,
        // and nothing is stored until the save button further down is pressed.
        var focus = new TextBox
        {
            Header = "近期关注",
            Text = preferences.Focus,
            MinHeight = 80,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            PlaceholderText = "例如：摄影展、客户端发布"
        };
        settingsContent.Children.Add(focus);
        settingsContent.Children.Add(Empty("用顿号或换行分隔主题，与之相关的待办可进入 Today 推荐。"));
        var local = new Button { Content = "用 Windows 本地模型拟定关注" };
        local.Click += async (_, _) => await Extract(local, focus);
        settingsContent.Children.Add(local);

        // Suggestions are computed once, when the page is built, from the current snapshot and
        // today's date; the heading and cards are skipped entirely when there are none.
        var candidates = RecentFocus.Suggest(snapshot, today).ToArray();
        if (candidates.Length > 0)
        {
            settingsContent.Children.Add(Label("根据近期完成的任务，可补充这些关注主题", 15, true));
            foreach (var candidate in candidates)
            {
                // At most three supporting task titles are shown per suggestion, so the card stays
                // one short line.
                var evidences = string.Join("、", candidate.Evidence.Take(3).Select(task => task.Title));
                var add = Button("添加「" + candidate.Tag.Name + "」", () =>
                {
                    // Splits on both separators and trims, so "A、 B\nC" becomes [A, B, C]; a topic
                    // that is already present in any letter case is not added twice.
                    var lines = focus.Text.Split(["、", "\n"], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    if (!lines.Contains(candidate.Tag.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        // Rejoining uses only "、", so adding "D" to "A、B\nC" rewrites the box as
                        // "A、B、C、D" and any line breaks are lost.
                        focus.Text = string.Join("、", lines.Append(candidate.Tag.Name));
                    }
                });
                settingsContent.Children.Add(Card(Split(Label(evidences, 13, brush: Secondary), add)));
            }
        }

        settingsContent.Children.Add(Primary("保存近期关注", () => SaveFocus(focus.Text)));

        var longTerm = new Expander { Header = "长期记忆", HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        var longTermPanel = Stack(12);
        (string key, string title)[] rules =
        [
            ("profile", "用户概况"),
            ("background", "个人背景与经历"),
            ("values", "世界观与价值观"),
            ("preferences", "喜恶与偏好"),
            ("expectations", "对智能体的要求")
        ];
        // Each memory field gets its own editor and its own save button, so saving one field never
        // touches the text typed into another.
        foreach (var field in rules)
        {
            preferences.Memory.TryGetValue(field.key, out var remembered);
            var editor = Stack(6);
            var entry = new TextBox { Header = field.title, Text = remembered?.Text ?? "", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 55 };
            editor.Children.Add(entry);
            // The timestamp label stays empty until the field has been saved at least once.
            var source = Label(remembered is null ? "" : $"本人填写 · {remembered.UpdatedAt.ToLocalTime():yyyy-MM-dd HH:mm}", 12, brush: Secondary);
            editor.Children.Add(source);
            editor.Children.Add(Button("保存" + field.title, () =>
            {
                // The dictionary is copied from preferences at click time, so fields saved earlier
                // from this page are kept and only this key is replaced. An empty box still stores
                // an empty entry rather than removing the key.
                var update = new Dictionary<string, RememberedText>(preferences.Memory);
                var stored = new RememberedText(entry.Text.Trim(), DateTimeOffset.UtcNow);
                update[field.key] = stored;
                // The label and success message change only when SavePreferences reports success;
                // otherwise the old timestamp stays on screen.
                if (SavePreferences(preferences with { Memory = update }))
                {
                    source.Text = $"本人填写 · {stored.UpdatedAt.ToLocalTime():yyyy-MM-dd HH:mm}";
                    Report(field.title + "已保存。", InfoBarSeverity.Success);
                }
            }));
            longTermPanel.Children.Add(editor);
        }
        longTerm.Content = longTermPanel;
        settingsContent.Children.Add(longTerm);
    }

    /// <summary>
    /// One file per provider, named by provider Id, inside a credentials subfolder of the data
    /// folder.
    /// </summary>
    private static string KeyPath(ModelProvider provider) => Path.Combine(DataFolder, "credentials", provider.Id + ".dpapi");

    /// <summary>
    /// Encrypts the UTF-8 key for the current Windows user and writes it to a uniquely named
    /// temporary file, then moves it over the target. A failed write therefore never leaves a
    /// partial file at the real path. Exceptions from encryption or writing reach the caller.
    /// </summary>
    private static void SaveKey(ModelProvider provider, string key)
    {
        var path = KeyPath(provider);
        var temporary = path + "." + Guid.NewGuid().ToString("N");
        var bytes = Encoding.UTF8.GetBytes(key);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(temporary, ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // The plaintext bytes are wiped whether or not the write succeeded. After a successful
            // move the temporary file no longer exists, and File.Delete does nothing for a missing
            // file.
            CryptographicOperations.ZeroMemory(bytes);
            try { File.Delete(temporary); }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Returns null only when the file or its folder is missing. Decryption failures, such as a
    /// file written by another Windows user, are left to the caller.
    /// </summary>
    private static string? LoadKey(ModelProvider provider)
    {
        byte[] protectedBytes;
        try { protectedBytes = File.ReadAllBytes(KeyPath(provider)); }
        catch (Exception read) when (read is FileNotFoundException or DirectoryNotFoundException) { return null; }
        var bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
        try { return Encoding.UTF8.GetString(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Checks only that the file exists, not that it can still be decrypted.
    /// </summary>
    private static bool HasKey(ModelProvider provider) => File.Exists(KeyPath(provider));
    /// <summary>
    /// A stored choice is used only while the provider still lists it; otherwise the provider's
    /// first model is used, so Models needs at least one entry.
    /// </summary>
    private string SelectedModel(ModelProvider provider) => preferences.Models.TryGetValue(provider.Id, out var selected) && provider.Models.Contains(selected) ? selected : provider.Models[0];

    private void Backup()
    {
        var export = Button("导出本机快照", () => ExportTasks_Click(this, new RoutedEventArgs()));
        // Exporting is disabled when mayWrite is false, while checking or restoring a backup stays
        // available.
        export.IsEnabled = mayWrite;
        settingsContent.Children.Add(export);
        settingsContent.Children.Add(Button("检查备份或恢复到新库", async () => await ImportSnapshot()));
    }

    private void About()
    {
        var icon = new Microsoft.UI.Xaml.Controls.Image
        {
            Source = new BitmapImage(new Uri("ms-appx:///Assets/AboutIcon.png")),
            Width = 64,
            Height = 64
        };
        var details = Stack(4);
        details.Children.Add(Label("VelsaRel", 24, true));
        details.Children.Add(Label("版本 " + AppVersion(), 13, brush: Secondary));
        details.Children.Add(Empty("© 2026 VelsaRel"));
        settingsContent.Children.Add(Split(icon, details, true));

        settingsContent.Children.Add(Divider());
        settingsContent.Children.Add(Label("软件更新", 16, true));
        settingsContent.Children.Add(Empty("通过 Windows 应用安装程序安装后，可按发行渠道的设置自动检查和安装更新。"));
        settingsContent.Children.Add(Button("检查新版本", () => CheckForUpdates_Click(this, new RoutedEventArgs())));
    }

    /// <summary>
    /// A packaged install yields all four parts of the package version. Without package identity,
    /// Package.Current throws and the assembly version is cut to three parts, with a fixed label
    /// when even that is missing.
    /// </summary>
    private static string AppVersion()
    {
        try
        {
            var version = Windows.ApplicationModel.Package.Current.Id.Version;
            return $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
        }
        catch (Exception detect) when (detect is InvalidOperationException or COMException)
        {
            return typeof(App).Assembly.GetName().Version?.ToString(3) ?? "开发版";
        }
    }

    private void StartNotifications()
    {
        try
        {
            // Touching Package.Current throws when the app has no package identity, so only
            // packaged runs get a Windows toast notifier for scheduling.
            _ = Windows.ApplicationModel.Package.Current;
            systemScheduler = Windows.UI.Notifications.ToastNotificationManager.CreateToastNotifier();
        }
        catch (Exception package) when (package is InvalidOperationException or COMException) { }

        try
        {
            var manager = Microsoft.Windows.AppNotifications.AppNotificationManager.Default;
            // When app notifications are unsupported this returns before SyncSystemReminders, so
            // scheduledReminders is not refreshed on that path.
            if (!Microsoft.Windows.AppNotifications.AppNotificationManager.IsSupported())
            {
                return;
            }
            manager.NotificationInvoked += OnNotification;
            manager.Register();
            notificationsAvailable = true;
        }
        catch (Exception package) when (package is InvalidOperationException or COMException) { }
        scheduledReminders = SyncSystemReminders();
    }

    /// <summary>
    /// The activation event can arrive off the UI thread, so bringing the window forward is queued
    /// on the window's dispatcher.
    /// </summary>
    private void OnNotification(Microsoft.Windows.AppNotifications.AppNotificationManager sender, Microsoft.Windows.AppNotifications.AppNotificationActivatedEventArgs args) => DispatcherQueue.TryEnqueue(Activate);
    private void StopNotifications()
    {
        // Unregistering happens only if Register succeeded, because notificationsAvailable is set
        // only after that call.
        if (!notificationsAvailable)
        {
            return;
        }
        var manager = Microsoft.Windows.AppNotifications.AppNotificationManager.Default;
        manager.NotificationInvoked -= OnNotification;
        try { manager.Unregister(); }
        catch (Exception release) when (release is InvalidOperationException or COMException) { }
    }

    /// <summary>
    /// Makes the Windows schedule match the open tasks that have a future reminder, and returns the
    /// Ids of tasks whose reminder is confirmed scheduled. The set is empty when there is no
    /// scheduler, writing is not allowed or the user has turned notifications off.
    /// </summary>
    private HashSet<Guid> SyncSystemReminders()
    {
        var recorded = new HashSet<Guid>();
        if (systemScheduler is not { } notifier || !mayWrite)
        {
            return recorded;
        }
        try
        {
            if (notifier.Setting != Windows.UI.Notifications.NotificationSetting.Enabled)
            {
                return recorded;
            }

            // A null ReminderAt compares as false, so tasks without a reminder drop out here.
            // ToDictionary throws ArgumentException when two tasks share an identifier, and that
            // is caught below.
            var reminders = snapshot.Tasks
                .Where(task => task.CompletedAt is null && task.ReminderAt > DateTimeOffset.Now)
                .ToDictionary(ReminderIdentifier);
            foreach (var scheduled in notifier.GetScheduledToastNotifications().Where(item => item.Group == ReminderGroup))
            {
                // An entry is kept only if its identifier, delivery time and XML all still match
                // the task. Anything else in this group is removed: changed times, renamed tasks,
                // completed or deleted tasks.
                if (reminders.TryGetValue(scheduled.Id, out var task) &&
                    scheduled.DeliveryTime == task.ReminderAt &&
                    scheduled.Content.GetXml() == ReminderContent(task).GetXml())
                {
                    reminders.Remove(scheduled.Id);
                    recorded.Add(task.Id);
                    continue;
                }
                notifier.RemoveFromSchedule(scheduled);
            }

            // What is left in the dictionary had no matching entry, so each item is added as a new
            // schedule.
            foreach (var (identifier, task) in reminders)
            {
                var content = ReminderContent(task);
                var notification = new Windows.UI.Notifications.ScheduledToastNotification(content, task.ReminderAt!.Value)
                {
                    Id = identifier,
                    Tag = identifier,
                    Group = ReminderGroup
                };
                notifier.AddToSchedule(notification);
            }

            // The schedule is read back, so a task counts as recorded only if Windows actually
            // kept the new entry.
            var scheduledIds = notifier.GetScheduledToastNotifications().Where(item => item.Group == ReminderGroup).Select(item => item.Id).ToHashSet();
            foreach (var (identifier, task) in reminders)
            {
                if (scheduledIds.Contains(identifier))
                {
                    recorded.Add(task.Id);
                }
            }
        }
        catch (Exception schedule) when (schedule is InvalidOperationException or ArgumentException or COMException)
        {
            return recorded;
        }
        return recorded;
    }

    /// <summary>
    /// Takes the first 16 of the 32 hex digits of the task Id, and uses it as both the toast Id and
    /// the Tag.
    /// </summary>
    private static string ReminderIdentifier(TaskItem task) => task.Id.ToString("N")[..16];
    /// <summary>
    /// The title goes into the second text node through InnerText, so it is stored as text rather
    /// than parsed as markup. SyncSystemReminders compares this exact XML, so changing the template
    /// makes every existing reminder be replaced on the next sync.
    /// </summary>
    private static Windows.Data.Xml.Dom.XmlDocument ReminderContent(TaskItem task)
    {
        var content = new Windows.Data.Xml.Dom.XmlDocument();
        content.LoadXml("<toast><visual><binding template=\"ToastGeneric\"><text>待办提醒</text><text/></binding></visual></toast>");
        content.GetElementsByTagName("text")[1]!.InnerText = task.Title;
        return content;
    }

    private void NotifyDue()
    {
        // This runs only as the in-app fallback: when Windows already schedules reminders, or app
        // notifications are not registered, nothing is shown here.
        if (systemScheduler is not null || !notificationsAvailable)
        {
            return;
        }
        var now = DateTimeOffset.Now;
        // Only reminders that fell due in the window (lastNotificationTick, now] are considered,
        // so each tick looks at a fresh interval.
        foreach (var task in snapshot.Tasks.Where(task => task.CompletedAt is null && task.ReminderAt > lastNotificationTick && task.ReminderAt <= now))
        {
            var due = task.ReminderAt!.Value;
            // A reminder already shown for this same due time is skipped. If the task is moved to
            // a new time, it is shown again when that time arrives.
            if (displayedReminders.TryGetValue(task.Id, out var shown) && shown == due)
            {
                continue;
            }
            try
            {
                var builder = new Microsoft.Windows.AppNotifications.Builder.AppNotificationBuilder()
                    .AddText("待办提醒").AddText(task.Title);
                var notification = builder.BuildNotification();
                notification.Tag = ReminderIdentifier(task);
                Microsoft.Windows.AppNotifications.AppNotificationManager.Default.Show(notification);
                // The due time is recorded only after Show succeeds. A failure is reported
                // instead, and since the tick still moves forward below, that reminder is not
                // retried.
                displayedReminders[task.Id] = due;
            }
            catch (Exception show) when (show is InvalidOperationException or COMException)
            {
                Report("Windows 通知未送出，请检查通知设置。", InfoBarSeverity.Warning);
            }
        }
        lastNotificationTick = now;
    }

    /// <summary>
    /// Returns the seven colours for a theme name and light or dark mode. Any name other than the
    /// two listed falls back to the last pair.
    /// </summary>
    private static Palette PaletteFor(string theme, bool dark) => theme switch
    {
        "purple" when dark => new(0x2D283E, 0x363049, 0xEEE7F8, 0x493D63, 0x24222D, 0x3C3056, 0xDAC8FF),
        "purple" => new(0xF0EDF9, 0xE9E4F5, 0x382C57, 0xDED5F4, 0xFBFAFF, 0xEAE0FA, 0x544090),
        "green" when dark => new(0x17241F, 0x20332B, 0xE8EEE5, 0x32483C, 0x202420, 0x2E4034, 0xB8DDBC),
        "green" => new(0x1C3029, 0x263E34, 0xF2F3EA, 0x395A4B, 0xFBFAF5, 0xE3EDDF, 0x275740),
        _ when dark => new(0x17273E, 0x253B59, 0xE6EFFF, 0x39577C, 0x192331, 0x273F5E, 0xB7D7FF),
        _ => new(0x19365A, 0x24486F, 0xF4F8FF, 0x3A5C86, 0xF9FBFF, 0xD6E6FD, 0x204B82)
    };

    /// <summary>
    /// Unpacks a 0xRRGGBB value: 0x112233 gives R=0x11, G=0x22 and B=0x33, with opacity as the
    /// alpha.
    /// </summary>
    private static SolidColorBrush ColorBrush(uint rgb, byte opacity = 255) => new(Windows.UI.Color.FromArgb(opacity, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
    private static Windows.UI.Color WithOpacity(Windows.UI.Color color, byte opacity) => Windows.UI.Color.FromArgb(opacity, color.R, color.G, color.B);
    /// <summary>
    /// Always runs from the top-left; without diagonal it ends at the bottom-left, giving a
    /// vertical fade, and with diagonal it ends at the bottom-right.
    /// </summary>
    private static LinearGradientBrush Gradient(Windows.UI.Color start, Windows.UI.Color end, bool diagonal = false) => new()
    {
        StartPoint = new(0, 0),
        EndPoint = new(diagonal ? 1 : 0, 1),
        GradientStops = [new GradientStop { Color = start, Offset = 0 }, new GradientStop { Color = end, Offset = 1 }],
    };

    private void ApplyTheme()
    {
        // In high contrast the system accent and theme resources replace the palette, and the
        // gradients and title-bar colours are skipped.
        var highContrast = new Windows.UI.ViewManagement.AccessibilitySettings().HighContrast;
        palette = PaletteFor(preferences.Theme, shell.ActualTheme == ElementTheme.Dark);
        accent = highContrast && ResourceBrush("AccentFillColorDefaultBrush") is SolidColorBrush systemAccent ? systemAccent : ColorBrush(palette.Accent);
        shell.Background = highContrast ? ResourceBrush("ApplicationPageBackgroundThemeBrush")! : ColorBrush(palette.Paper);
        var paper = ColorBrush(palette.Paper).Color;
        // The wash fades from the palette's wash colour into fully transparent paper.
        workspaceWash.Background = highContrast ? null : Gradient(ColorBrush(palette.Wash).Color, WithOpacity(paper, 0));
        sidebar.Background = highContrast
            ? shell.Background
            : Gradient(ColorBrush(palette.SideStart).Color, ColorBrush(palette.SideEnd).Color, diagonal: true);
        // Alpha 85 out of 255 gives the composer border about a third of the accent's strength.
        composerBar.BorderBrush = new SolidColorBrush(WithOpacity(accent.Color, 85));
        composerBar.Background = highContrast ? shell.Background : ResourceBrush("CardBackgroundFillColorDefaultBrush") ?? ColorBrush(palette.Paper);
        panelBorder.BorderBrush = ResourceBrush("DividerStrokeColorDefaultBrush");
        panelBorder.Background = highContrast ? shell.Background : ColorBrush(palette.Paper);
        PaintAccentButton(resumeButton, "继续梳理", "\uE8F2", accent, true);
        // Title-bar colours are set only where customization is supported, and the foreground
        // follows the shell's actual dark or light theme.
        if (!highContrast && AppWindowTitleBar.IsCustomizationSupported())
        {
            var titleBar = AppWindow.TitleBar;
            var background = paper;
            var foreground = ColorBrush(shell.ActualTheme == ElementTheme.Dark ? 0xECF0F5u : 0x21354Eu).Color;
            titleBar.BackgroundColor = background;
            titleBar.ForegroundColor = foreground;
            titleBar.ButtonBackgroundColor = background;
            titleBar.ButtonForegroundColor = foreground;
            titleBar.InactiveBackgroundColor = background;
            titleBar.ButtonInactiveBackgroundColor = background;
        }
    }
}
