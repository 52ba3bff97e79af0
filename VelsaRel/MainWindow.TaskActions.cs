/*
 * Backs the main window's task actions, list navigation and task editor. Completion toggles,
 * clipboard copies, and backup export, inspection and restore are handed to the update routine or
 * the store, with results or errors reported in the window's info bar. Voice capture keeps its
 * dialog, recognizer and cancellation token together in one object so its handlers can update the
 * dialog as recording changes. Editor handlers replace the draft's record with `with` copies, and
 * the attachment picker checks after every await that the same draft is still the open editor.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Media.SpeechRecognition;
using Windows.Storage.Pickers;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI;
using Windows.System;
using VelsaRel.Core;
using WinRT.Interop;
using System;

namespace VelsaRel;

public sealed partial class MainWindow : Window
{
    private async void Toggle(TaskItem task, bool completed)
    {
        // Nothing changes when MayChangeList refuses, so neither the update nor the focus restore
        // runs.
        if (!MayChangeList()) { return; }
        // `completed` describes the current state: true clears both completion fields to reopen
        // the task, while false stamps the UTC time and `today`; the same flag picks the status
        // message.
        var updated = task with { CompletedAt = completed ? null : DateTimeOffset.UtcNow, CompletedOn = completed ? null : today };
        // Focus goes back to the task's row only when UpdateTask reports success.
        if (await UpdateTask(updated, completed ? "任务已重新打开。" : "任务已完成。")) { RestoreFocus(task.Id); }
    }
    private async void StartOpenTask(TaskItem task) { await OpenTask(task); }

    private void CopyReport(string report, string message)
    {
        try
        {
            var package = new DataPackage();
            package.SetText(report);
            Clipboard.SetContent(package);
            Report(message, InfoBarSeverity.Success, null);
        }
        catch (Exception error) when (error is COMException || error is UnauthorizedAccessException)
        {
            Report("剪贴板暂时不可用。", InfoBarSeverity.Warning, null);
        }
    }

    private void ExportSnapshot(string destination, Snapshot exportSnapshot) { store.Export(destination, exportSnapshot); }

    /// <summary>
    /// Static because inspecting a backup reads only the file and needs no store instance.
    /// </summary>
    private static Snapshot InspectBackupFile(string path) { return TaskStore.InspectBackup(path); }

    private Snapshot RestoreBackupFile(string path, Snapshot result) { return store.RestoreToNewLibrary(path, result); }

    /// <summary>
    /// Shows what a picked backup holds. Restoring is offered while writing is allowed, and the store
    /// refuses it unless this library is new; the restored tasks are then shown.
    /// </summary>
    private async Task ImportSnapshot()
    {
        try
        {
            var file = await OpenPicker(".zip", ".json").PickSingleFileAsync();
            if (file is null) return;
            string path = file.Path;
            Snapshot backup = await Task.Run(() => InspectBackupFile(path));
            var body = Stack(6);
            body.Children.Add(Label($"{backup.Tasks.Length} 项任务，{backup.Tasks.Count(task => task.CompletedAt is null)} 项未完成，{(backup.Tags ?? []).Length} 个标签，{(backup.Attachments ?? []).Length} 个附件。", 14));
            foreach (var task in backup.Tasks.Take(8)) body.Children.Add(Label("• " + task.Title, 13, false, Secondary));
            if (await Dialog("备份内容", body, mayWrite ? "恢复到新库" : "", "关闭").ShowAsync() != ContentDialogResult.Primary || working) return;
            Snapshot restored = await Task.Run(() => RestoreBackupFile(path, backup));
            snapshot = restored;
            expectedSnapshotId = restored.SnapshotId;
            undo = null;
            scheduledReminders = SyncSystemReminders();
            LeaveModelSettings();
            page = "all";
            RenderPage();
            Report("备份已恢复到新库。", InfoBarSeverity.Success, null);
        }
        catch (Exception error) when (error is IOException || error is InvalidDataException || error is UnauthorizedAccessException || error is System.Text.Json.JsonException || error is COMException)
        {
            Report("备份无法检查或恢复：" + error.Message, InfoBarSeverity.Error, null);
        }
    }

    /// <summary>
    /// Keeps the state of one voice-capture dialog together; the shared Cancel token lets closing
    /// the dialog silence later recognizer callbacks.
    /// </summary>
    private sealed class SpeechPrompt
    {
        public MainWindow Owner;
        public CancellationTokenSource Cancel;
        public ProgressRing Activity;
        public FontIcon Listening;
        public TextBlock Description;
        public ContentDialog Dialog;
        public SpeechRecognizer Recognizer;
        public string LanguageTag;

        public void OnDialogClosed(ContentDialog sender, ContentDialogClosedEventArgs args)
        {
            // Any way of closing the dialog cancels the token, which OnStateChanged checks before
            // touching the controls.
            Cancel.Cancel();
        }

        public void OnStateChanged(SpeechRecognizer sender, SpeechRecognizerStateChangedEventArgs change)
        {
            // UI changes are posted to the window's DispatcherQueue because controls may only be
            // changed on the UI thread.
            Owner.DispatcherQueue.TryEnqueue(() =>
            {
                // Only the change into Capturing swaps the spinner for the listening icon and
                // enables the stop button; other states, or any state after cancellation, are
                // ignored.
                if (Cancel.IsCancellationRequested || change.State != SpeechRecognizerState.Capturing) { return; }
                Activity.IsActive = false;
                Activity.Visibility = Visibility.Collapsed;
                Listening.Visibility = Visibility.Visible;
                Description.Text = "正在录音，可以说话";
                Dialog.IsPrimaryButtonEnabled = true;
            });
        }

        public bool Matches(Windows.Globalization.Language item)
        {
            // Ordinal, case-insensitive comparison, so a tag of "zh-CN" matches "zh-cn".
            return item.LanguageTag.Equals(LanguageTag, StringComparison.OrdinalIgnoreCase);
        }

        public async void OnStopClicked(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // Cancelling the click keeps the dialog open while transcription finishes; the button
            // is disabled first so a second stop cannot be requested.
            args.Cancel = true;
            Dialog.IsPrimaryButtonEnabled = false;
            Listening.Visibility = Visibility.Collapsed;
            Activity.Visibility = Visibility.Visible;
            Activity.IsActive = true;
            Description.Text = "正在转写…";
            try
            {
                await Recognizer.StopRecognitionAsync();
            }
            catch (Exception error) when (error is InvalidOperationException || error is COMException)
            {
                Activity.IsActive = false;
                Description.Text = "无法停止录音。可取消后重试。";
            }
        }
    }

    /// <summary>
    /// A tagged entry gets a dot in the tag's colour instead of a glyph. The entry whose key equals
    /// `page` gets a bold label, the selection fill and an automation item status.
    /// </summary>
    private Button NavigationButton(string label, string key, string glyph, Brush ink, bool highContrast, TaskTag tag = null)
    {
        var button = QuietButton(label, async () => await Navigate(key));
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.Padding = new Thickness(10, 8, 8, 8);
        button.MinHeight = 34;
        button.CornerRadius = new CornerRadius(8);
        var content = Stack(9, true);
        FrameworkElement marker;
        if (tag is not null)
        {
            marker = new Border
            {
                Background = TagBrush(tag.Color),
                Width = 8,
                Height = 8,
                CornerRadius = new CornerRadius(4),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 2, 0)
            };
        }
        else
        {
            marker = Glyph(glyph, 14, ink);
        }
        content.Children.Add(marker);
        content.Children.Add(Label(label, 13, page == key, ink));
        button.Content = content;
        button.Background = page == key && !highContrast ? ColorBrush(palette.Selection, 255) : ColorBrush(0u, 0);
        // In high contrast the hover and pressed overrides are skipped so system colours apply.
        if (!highContrast)
        {
            button.Resources["ButtonBackgroundPointerOver"] = ColorBrush(palette.Selection, 255);
            button.Resources["ButtonBackgroundPressed"] = ColorBrush(palette.Selection, 255);
        }
        if (page == key)
        {
            AutomationProperties.SetItemStatus(button, "当前页面");
        }
        return button;
    }

    private static void OnEditorTitleChanged(EditorDraft draft, TextBox title, Button submit)
    {
        draft.Item = draft.Item with { Title = title.Text };
        // Submit is allowed with a blank title only when the draft needs a preview.
        submit.IsEnabled = !string.IsNullOrWhiteSpace(title.Text) || draft.NeedsPreview;
    }

    private static void OnEditorNotesChanged(EditorDraft draft, TextBox notes)
    {
        draft.Item = draft.Item with { Notes = notes.Text };
    }

    private void ShowAttachments(EditorDraft draft, StackPanel attachments)
    {
        attachments.Children.Clear();
        // A null id list counts as empty and hides the panel.
        attachments.Visibility = (draft.Item.AttachmentIds?.Length ?? 0) == 0 ? Visibility.Collapsed : Visibility.Visible;
        foreach (var id in draft.Item.AttachmentIds ?? Array.Empty<Guid>())
        {
            // Saved attachments come from the snapshot and open on click; ones added in this
            // session exist only in draft.Sources and show as plain labels. For a 2048-byte
            // "a.pdf" the text is "a.pdf  ·  2,048 B", with the separator set by the current
            // culture.
            var existing = (snapshot.Attachments ?? Array.Empty<Attachment>()).FirstOrDefault(attachment => attachment.Id == id);
            var source = draft.Sources.FirstOrDefault(item => item.Id == id);
            var name = existing?.OriginalFileName ?? source?.Name ?? "附件";
            long? size = existing is null ? source?.ByteCount : existing.ByteCount;
            var text = size.HasValue ? $"{name}  ·  {size:N0} B" : name;
            UIElement entry = existing is not null ? Button(text, () => PreviewAttachment(existing)) : Label(text, 13, false, null);
            var remove = Button("移除", () => DeleteAttachment(id));
            Name(remove, "移除附件 " + name);
            attachments.Children.Add(Split(entry, remove, false));
        }
    }

    private async void AddAttachments(EditorDraft draft, StackPanel attachments)
    {
        try
        {
            var files = await OpenPicker(new[] { "*" }).PickMultipleFilesAsync();
            // The editor may have moved to another draft while the picker was open, so stale
            // results are dropped; the check repeats after each later await.
            if (!ReferenceEquals(editor, draft)) { return; }
            foreach (var file in files)
            {
                // Files without a file-system path are skipped.
                if (string.IsNullOrWhiteSpace(file.Path)) { continue; }
                var properties = await file.GetBasicPropertiesAsync();
                if (!ReferenceEquals(editor, draft)) { return; }
                var source = new AttachmentSource(Guid.NewGuid(), file.Path, file.Name, file.ContentType, (long)properties.Size);
                draft.Sources.Add(source);
                // The new id is appended to the existing ones, and the source is stored so
                // ShowAttachments can show its name and size.
                draft.Item = draft.Item with { AttachmentIds = [.. draft.Item.AttachmentIds ?? Array.Empty<Guid>(), source.Id] };
            }
            ShowAttachments(draft, attachments);
        }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is COMException)
        {
            Report("无法打开文件选择器。", InfoBarSeverity.Error, null);
        }
    }

    /// <summary>
    /// True for every task except the one this draft edits.
    /// </summary>
    private static bool IsOtherTask(TaskItem item, EditorDraft draft) { return item.Id != draft.Original.Id; }

    private static void FocusTitle(TextBox title) { title.Focus(FocusState.Programmatic); }
}
