/*
 * Builds the main window's interface in code: the sidebar navigation, small factories for styled
 * controls, and collapsible disclosure sections. It also holds the handlers for window activation,
 * closing, resizing, theme changes and keyboard commands. Controls are assembled from shared
 * helpers such as Label, Stack and ColorBrush, and take their colours from the current accent
 * brush and palette. Opening a task must pass checks on write access, busy state and unsaved edits
 * before the editor starts from the snapshot's copy. EditorDraft tracks unsaved editor state, and
 * DevicePreferences is an immutable record that is replaced through `with` when saved.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Net.Http.Json;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Security.Cryptography;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI.Text;
using Windows.UI.ViewManagement;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.AI;
using Microsoft.Windows.AI.Text;
using Microsoft.Windows.Foundation;
using VelsaRel.Core;

namespace VelsaRel;

public sealed partial class MainWindow : Window
{
    void BuildNavigation()
    {
        // The three rows (title, scrolling list, footer) are created only on the first build, so
        // later rebuilds reuse them and replace only the children.
        if (sidebar.RowDefinitions.Count is 0)
        {
            sidebar.Padding = new(17, 24, 17, 24);
            sidebar.RowSpacing = 10;
            sidebar.RowDefinitions.Add(new() { Height = GridLength.Auto });
            sidebar.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
            sidebar.RowDefinitions.Add(new() { Height = GridLength.Auto });
        }
        // Clearing first lets this method run again, for example after tags change, without adding
        // the items twice.
        sidebar.Children.Clear();
        var content = Stack(6, false);
        var highContrast = new AccessibilitySettings().HighContrast;
        // In high-contrast mode the system text brush replaces the palette's sidebar colour, so
        // the sidebar follows the system colour scheme.
        var ink = highContrast ? ResourceBrush("TextFillColorPrimaryBrush") : ColorBrush(palette.SidebarInk, 255);
        Button Nav(string label, string key, string glyph, TaskTag? tag = null) => NavigationButton(label, key, glyph, ink!, highContrast, tag);
        var title = Heading("VelsaRel", 23); title.FontWeight = FontWeights.SemiBold; title.Foreground = ink; title.TextWrapping = TextWrapping.NoWrap; title.TextTrimming = TextTrimming.CharacterEllipsis; title.Margin = new(0, 0, 0, 20);
        sidebar.Children.Add(title);
        content.Children.Add(Nav("Today", "today", "\uE706"));
        content.Children.Add(Nav("全部任务", "all", "\uE7C4"));
        // The separator is the ink colour with alpha argument 86; if ink is not a SolidColorBrush
        // the cast gives null and white is used.
        var separator = new SolidColorBrush(WithOpacity((ink as SolidColorBrush)?.Color ?? Colors.White, 86));
        content.Children.Add(new Border { Height = 1, Background = separator, Margin = new(0, 4, 0, 2) });
        var tagLabel = Label("标签", 11, true, ink); tagLabel.Opacity = .76; tagLabel.Margin = new(10, 1, 0, 4);
        content.Children.Add(tagLabel);
        foreach (var tag in Tags)
            content.Children.Add(Nav(tag.Name, $"tag:{tag.Id}", "", tag));
        // Only the middle row scrolls, so the title and the settings footer stay in place.
        var scrollable = new ScrollViewer { Content = content };
        Grid.SetRow(scrollable, 1);
        sidebar.Children.Add(scrollable);
        var footer = Stack(10, false);
        footer.Children.Add(new Border { Height = 1, Background = separator });
        footer.Children.Add(Nav("设置", "settings", "\uE713"));
        Grid.SetRow(footer, 2);
        sidebar.Children.Add(footer);
    }

    static TextBlock Heading(string text, double size)
    {
        var label = Label(text, size);
        label.FontFamily = new("Georgia");
        // Heading level 1 lets screen readers treat the text as a heading.
        AutomationProperties.SetHeadingLevel(label, AutomationHeadingLevel.Level1);
        return label;
    }

    static FontIcon Glyph(string glyph, double size = 14, Brush? brush = null)
    {
        var icon = new FontIcon { Glyph = glyph, FontSize = size, FontFamily = new("Segoe Fluent Icons") };
        if (brush is not null) icon.Foreground = brush;
        return icon;
    }

    static Button QuietButton(string title, Action action)
    {
        var button = Button(title, action);
        button.BorderThickness = new(0); button.Background = ColorBrush(0u, 0); button.HorizontalContentAlignment = HorizontalAlignment.Left; button.Padding = new(6, 3, 6, 3); Name(button, title);
        return button;
    }

    Button CircleButton(string glyph, string label, Action action, bool prominent = false)
    {
        // A prominent button draws its glyph in a fixed theme-dependent colour over a solid accent
        // fill; other buttons draw the glyph in accent over a faint accent tint.
        var ink = prominent ? ColorBrush(shell.ActualTheme is ElementTheme.Dark ? 0x17273Eu : 0xffffffu, 255) : accent;
        var button = QuietButton(label, action);
        // A 31 by 31 size with corner radius 16 makes the button round.
        button.Width = 31; button.Height = 31; button.HorizontalContentAlignment = HorizontalAlignment.Center; button.CornerRadius = new(16); button.Padding = new(0);
        button.Background = prominent ? accent : new SolidColorBrush(WithOpacity(accent.Color, 21));
        button.Content = Glyph(glyph, 14, ink); ToolTipService.SetToolTip(button, label);
        return button;
    }

    static Border Divider() => new() { Height = 1, Background = ResourceBrush("DividerStrokeColorDefaultBrush") };

    Button AccentButton(string text, Action action, string? glyph = null, bool surface = false)
    {
        var button = QuietButton(text, action); PaintAccentButton(button, text, glyph, accent, surface); return button;
    }

    static void PaintAccentButton(Button button, string text, string? glyph, SolidColorBrush ink, bool surface)
    {
        var panel = Stack(8, true);
        if (glyph is not null) panel.Children.Add(Glyph(glyph, 14, ink));
        if (text.Length > 0) panel.Children.Add(Label(text, 13, false, ink));
        button.Content = panel; button.BorderThickness = new(0); button.Padding = surface ? new(12, 4, 12, 4) : new(0, 3, 0, 3); button.MinHeight = surface ? 25 : 23; button.CornerRadius = new(7);
        // Without a surface the tint alpha is 0, so only the text and glyph are visible; with a
        // surface the alpha is 15.
        button.Background = new SolidColorBrush(WithOpacity(ink.Color, surface ? (byte)15 : (byte)0));
    }

    Border TagPill(TaskTag tag)
    {
        // The pill background is the tag's colour with alpha argument 39, and the label keeps its
        // default foreground.
        Windows.UI.Color source = TagBrush(tag.Color).Color;
        var label = Label(tag.Name, 11, true);
        return new() { Child = label, Background = new SolidColorBrush(WithOpacity(source, 39)), CornerRadius = new(10), Padding = new(7, 3, 7, 3) };
    }

    FrameworkElement Disclosure(string label, FrameworkElement content, bool open, Action<bool> changed)
    {
        var host = Stack(3, false);
        host.Margin = new(0, 5, 0, 0);
        var header = new ToggleButton { IsChecked = open, CornerRadius = new(6), BorderThickness = new(0), Padding = new(0, 5, 6, 5), Background = ColorBrush(0u, 0) };
        // Checked-state brushes are replaced so an open header does not look pressed, while hover
        // and press still show an accent tint.
        header.Resources["ToggleButtonBackgroundChecked"] = ColorBrush(0u, 0);
        header.Resources["ToggleButtonBackgroundCheckedPointerOver"] = new SolidColorBrush(WithOpacity(accent.Color, 18));
        header.Resources["ToggleButtonBackgroundCheckedPressed"] = new SolidColorBrush(WithOpacity(accent.Color, 30));
        Name(header, label);
        var title = Stack(5, true);
        var chevron = Glyph(open ? "\uE96E" : "\uE970", 8, Secondary);
        title.Children.Add(chevron);
        title.Children.Add(Label(label, 14, true, ResourceBrush("TextFillColorPrimaryBrush")));
        header.Content = title;
        content.Margin = new(0, 4, 0, 0);
        content.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        header.Click += (_, _) =>
        {
            // IsChecked is a nullable bool, and a null value counts as closed.
            var opened = header.IsChecked is true;
            chevron.Glyph = opened ? "\uE96E" : "\uE970";
            content.Visibility = opened ? Visibility.Visible : Visibility.Collapsed;
            // The callback runs after the glyph and visibility are updated, so the caller sees the
            // new open state.
            changed(opened);
        };
        host.Children.Add(header);
        host.Children.Add(content);
        return host;
    }

    async Task OpenTask(TaskItem task)
    {
        // Returns when writing is not allowed, work is running, or this task is already open.
        // ConfirmDiscardEditorAsync is awaited last, so it is asked only when the other checks pass.
        if (!mayWrite || working || editor?.Item.Id == task.Id || !await ConfirmDiscardEditorAsync()) return;
        showConversation = false;
        // The snapshot's item with the same Id is preferred so the editor starts from current
        // data; the passed item is used only if the snapshot has none.
        BeginEditor(snapshot.Tasks.FirstOrDefault(item => item.Id == task.Id) ?? task, false, false);
    }

    /// <summary>
    /// The work is queued on the dispatcher so it runs after pending UI work. Focus goes to the
    /// task's button if one exists and accepts focus, otherwise to the composer on the today page.
    /// </summary>
    void RestoreFocus(Guid? taskId = null) => DispatcherQueue.TryEnqueue(() =>
    {
        if (taskId is { } id && taskButtons.TryGetValue(id, out var button) && button.Focus(FocusState.Programmatic)) return;
        if (page is "today" && composer.IsEnabled) composer.Focus(FocusState.Programmatic);
    });

    bool SaveFocus(string text)
    {
        string focus = text.Trim();
        // A new dictionary is built so the current preferences' Memory is not changed. The trimmed
        // text is stored under "focus" with a UTC timestamp.
        var memory = new Dictionary<string, RememberedText>(preferences.Memory) { ["focus"] = new(focus, DateTimeOffset.UtcNow) };
        // On a failed save the method returns false without showing a success message.
        if (!SavePreferences(preferences with { Focus = focus, Memory = memory })) return false;
        Report("近期关注已更新。", InfoBarSeverity.Success); return true;
    }

    /// <summary>
    /// Keeps at most the first 200 characters; a 250-character string becomes 200, and shorter
    /// strings are returned unchanged.
    /// </summary>
    internal static string Truncate(string value) => value.Length > 200 ? value[..200] : value;

    void OnActivated(object _, WindowActivatedEventArgs _1) => UpdateDay();

    /// <summary>
    /// Closing stops the timer, cancels any model request, leaves the model settings and stops
    /// notifications.
    /// </summary>
    void OnClosed(object _, WindowEventArgs _1)
    {
        tick.Stop();
        modelRequest?.Cancel();
        LeaveModelSettings();
        StopNotifications();
    }

    void OnComposerSubmitted() => StartIntake(false);
    void OnComposerTextChanged(object _1, TextChangedEventArgs _2) => RenderComposer();
    /// <summary>
    /// A width under 410 counts as compact. The settings page is fully re-rendered only when
    /// compactness flips; every other case just calls Arrange.
    /// </summary>
    void OnShellSizeChanged(object _, SizeChangedEventArgs _1) { var compact = workspace.ActualWidth < 410; if (page is "settings" && compact != compactSettings) RenderPage(); else Arrange(); }
    void NewTask() { if (page != "settings") NewLocalTask(); }
    void TryUndo() { if (editor is null && !working) Undo(); }
    void TrySave() { if (editor is { IsNew: false }) SaveEditor(); }
    /// <summary>
    /// Escape is ignored while work runs. Otherwise it closes the editor if one is open, else the
    /// conversation panel.
    /// </summary>
    void OnEscape() { if (working) return; if (editor is not null) CloseEditor(); else if (showConversation) CloseConversationPanel(); }
    /// <summary>
    /// After a theme change the page is re-rendered, then whichever overlay is open is redrawn on
    /// top.
    /// </summary>
    void OnTheme(FrameworkElement _, object _1) { ApplyTheme(); RenderPage(); if (editor is not null) RenderEditor(false); else if (showConversation) RenderConversation(); }
    void OnDayChanged(object _, object _1) { UpdateDay(); NotifyDue(); }
    /// <summary>
    /// Covers seven days including today; if today is the 10th, keys from the 4th to the 10th
    /// match.
    /// </summary>
    bool InPastWeek(IGrouping<DateOnly, TaskItem> group) => group.Key >= today.AddDays(-6) && group.Key <= today;

    /// <summary>
    /// Original is fixed at construction while Item is replaced as the user edits, so the two can
    /// be compared to detect changes.
    /// </summary>
    sealed class EditorDraft
    {
        public EditorDraft(TaskItem item, bool isNew, bool fromThread)
        {
            Item = item; Original = item; IsNew = isNew; FromThread = fromThread; Instruction = "";
        }
        public TaskItem Item { get; set; }
        public TaskItem Original { get; }
        public bool IsNew { get; }
        public bool FromThread { get; }
        public List<TaskTag> NewTags { get; } = [];
        public List<AttachmentSource> Sources { get; } = [];
        public string Instruction { get; set; }
        public string? PreviewedInstruction { get; set; }
        /// <summary>
        /// True when a non-blank instruction differs from the last previewed one after trimming;
        /// with "shorter" previewed, an instruction of "shorter " gives false.
        /// </summary>
        public bool NeedsPreview => !string.IsNullOrWhiteSpace(Instruction) && PreviewedInstruction != Instruction.Trim();
        /// <summary>
        /// Any changed item, added tag, attached source or unpreviewed instruction counts as an
        /// unsaved change.
        /// </summary>
        public bool IsDirty => Item != Original || NewTags.Count > 0 || Sources.Count > 0 || NeedsPreview;
    }

    /// <summary>
    /// Defaults apply when a value is not set: theme "blue", and "system" for both languages.
    /// </summary>
    sealed record DevicePreferences
    {
        public string Theme { get; init; } = "blue";
        public string Language { get; init; } = "system";
        public string SpeechLanguage { get; init; } = "system";
        public string Focus { get; init; } = "";
        public Dictionary<string, RememberedText> Memory { get; init; } = [];
        public string? Provider { get; init; }
        public string[] EditProviders { get; init; } = [];
        public Dictionary<string, string> Models { get; init; } = [];
    }
}
