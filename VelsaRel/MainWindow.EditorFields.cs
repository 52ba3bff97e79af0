/*
 * Drives the task editor: it deletes the current task through a confirmed commit that offers undo,
 * trims attachments, wires the instruction box, date pickers, reminder flyout and tag chips. Every
 * edit replaces draft.Item with a `with` copy and then re-renders the affected controls, so the
 * draft is the single state these handlers share. The Configure methods add event handlers, so
 * each must run only once per control set, and each ends by rendering the current draft.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Runtime.InteropServices;
using Windows.ApplicationModel;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.AppNotifications;
using VelsaRel.Core;
namespace VelsaRel;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The open editor's draft and controls, set each time RenderEditor builds them.
    /// </summary>
    EditorDraft draft = null!;
    TextBox instruction = null!, tagName = null!;
    Button clear = null!, action = null!, submit = null!, remove = null!, addDate = null!, clearPlan = null!, plan = null!, reminder = null!, addTag = null!, tagCreate = null!, tagCancel = null!;
    CalendarDatePicker dueDate = null!, plannedDate = null!;
    StackPanel tags = null!, tagEntry = null!, attachments = null!;
    ComboBox tagColor = null!;
    TextBlock tagNotice = null!;

    async void DeleteCurrentTask()
    {
        // Does nothing while a commit is running or when the editor shows something other than
        // this draft.
        if (working || editor != draft) return;
        // The same checks repeat after the await because the editor can be closed, replaced or
        // busy while the dialog is open.
        if (await Dialog("删除这项任务？", Label("将删除任务并取消提醒，当前草稿也会丢弃。", 14, false, null), "删除", "取消").ShowAsync() != ContentDialogResult.Primary || working || editor != draft) return;
        var tasks = snapshot.Tasks.Where(t => t.Id != draft.Original.Id).ToArray();
        // Exactly one task must have matched the original id. For example, 5 tasks becoming 4
        // passes, but if the task is already gone, 5 stays 5 and nothing is committed.
        if (tasks.Length + 1 != snapshot.Tasks.Length) return;
        // The editor closes and the undo notice appears only when Commit reports success.
        if (await Commit(snapshot with { Tasks = tasks }, "已删除任务。", null, true))
        {
            CloseEditor();
            Report("已删除任务。", InfoBarSeverity.Success, Button("撤销", Undo));
        }
    }

    void DeleteAttachment(Guid id)
    {
        // A null list counts as empty, and every copy of the id is dropped from both the item and
        // Sources so the two stay in step before re-rendering.
        draft.Item = draft.Item with { AttachmentIds = (draft.Item.AttachmentIds ?? []).Where(current => current != id).ToArray() };
        draft.Sources.RemoveAll(source => source.Id == id);
        RenderAttachments();
    }

    void RenderAttachments() => ShowAttachments(draft, attachments);

    async void PreviewAttachment(Attachment existing)
    {
        await OpenAttachmentAsync(existing);
    }

    void ConfigureEditorControls()
    {
        // Each keystroke copies the text into the draft and recomputes button state and labels.
        instruction.TextChanged += (_, _) => { draft.Instruction = instruction.Text; UpdateInstructionActions(); };
        clear.Click += (_, _) =>
        {
            // Clearing the text raises TextChanged, which empties draft.Instruction and collapses
            // this clear button.
            instruction.Text = "";
            instruction.Focus(FocusState.Programmatic);
        };
        // When the draft carries a previewed instruction, the box takes focus on load with the
        // caret placed after the last character.
        instruction.Loaded += (_, _) => { if (draft.PreviewedInstruction is not null) { instruction.Focus(FocusState.Programmatic); instruction.SelectionStart = instruction.Text.Length; } };
        UpdateInstructionActions();
    }

    void UpdateInstructionActions()
    {
        var hasInstruction = !string.IsNullOrWhiteSpace(draft.Instruction);
        clear.Visibility = hasInstruction ? Visibility.Visible : Visibility.Collapsed;
        // The action stays disabled during a running commit even when an instruction exists.
        action.IsEnabled = hasInstruction && !working;
        var label = draft.NeedsPreview ? "预览修改" : "保存修改";
        Name(action, label);
        ToolTipService.SetToolTip(action, label);
        if (submit.Content is TextBlock text) text.Text = draft.NeedsPreview ? "预览修改" : "保存";
        // Submit is enabled by a non-blank title, or by a pending preview regardless of the title.
        submit.IsEnabled = !string.IsNullOrWhiteSpace(draft.Item.Title) || draft.NeedsPreview;
    }

    void ConfigureEditorFields()
    {
        remove.Click += (_, _) => { dueDate.Date = null; };
        addDate.Click += (_, _) =>
        {
            // Picks today at 12:00 local time; the DateChanged handler below passes it through
            // ToDay into DueOn.
            dueDate.Date = new DateTimeOffset(today.ToDateTime(new TimeOnly(12, 0), DateTimeKind.Local));
            dueDate.Focus(FocusState.Programmatic);
        };
        clearPlan.Click += (_, _) => { plannedDate.Date = null; };
        plan.Click += (_, _) =>
        {
            // Works as a toggle: a task already planned for today is cleared, any other state
            // becomes today.
            plannedDate.Date = draft.Item.PlannedOn == today
                ? null
                : new DateTimeOffset(today.ToDateTime(new TimeOnly(12, 0), DateTimeKind.Local));
        };
        // Both pickers feed the draft and call WriteBack after each change; clearing a picker
        // passes a null date to ToDay.
        plannedDate.DateChanged += (_, _) => { draft.Item = draft.Item with { PlannedOn = ToDay(plannedDate.Date) }; WriteBack(); };
        dueDate.DateChanged += (_, _) => { draft.Item = draft.Item with { DueOn = ToDay(dueDate.Date) }; WriteBack(); };
        ConfigureReminderButton();
        ConfigureTagControls();
    }

    void ConfigureReminderButton()
    {
        reminder.Click += (_, _) => ShowReminderPanel(reminder);
        RefreshReminderButton();
    }

    void RefreshReminderButton()
    {
        // ReminderAt keeps its own offset and is shown converted to local time.
        var local = draft.Item.ReminderAt?.ToLocalTime();
        var text = local is { } value ? value.ToString("M月d日 HH:mm", Chinese) : "添加提醒";
        PaintAccentButton(reminder, text, "\uE916", accent, true);
        Name(reminder, local is null ? "添加提醒" : "编辑提醒：" + text);
    }

    void ShowReminderPanel(Button button)
    {
        // With no reminder set, the pickers start one hour from now.
        var existing = draft.Item.ReminderAt?.ToLocalTime() ?? DateTimeOffset.Now.AddHours(1);
        var date = DatePicker("提醒日期", DateOnly.FromDateTime(existing.DateTime));
        // Only hour and minute are carried over, so seconds are dropped.
        var time = new TimePicker { Header = "时间", ClockIdentifier = "24HourClock", MinuteIncrement = 1, SelectedTime = new TimeSpan(existing.Hour, existing.Minute, 0) };
        var error = Label("", 12, false, Secondary);
        error.Visibility = Visibility.Collapsed;
        var content = Stack(10);
        content.MinWidth = 250;
        content.Children.Add(date);
        content.Children.Add(time);
        content.Children.Add(error);
        var flyout = new Flyout { Content = content };
        var actions = Stack(8, true);
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        // The clear action appears only when a reminder already exists.
        if (draft.Item.ReminderAt is not null) actions.Children.Add(AccentButton("清除提醒", () =>
        {
            draft.Item = draft.Item with { ReminderAt = null };
            RefreshReminderButton();
            flyout.Hide();
        }, null, false));
        actions.Children.Add(Primary("确认提醒", () =>
        {
            // Both a date and a time must be chosen before anything is stored.
            if (ToDay(date.Date) is not { } day || time.SelectedTime is not { } value)
            {
                error.Text = "请选择提醒日期和时间。";
                error.Visibility = Visibility.Visible;
                return;
            }
            var local = day.ToDateTime(TimeOnly.FromTimeSpan(value));
            // Rejects local times that the zone skips, such as those inside a daylight-saving gap.
            if (TimeZoneInfo.Local.IsInvalidTime(local))
            {
                error.Text = "当前时区没有这个时间，请重新选择。";
                error.Visibility = Visibility.Visible;
                return;
            }
            // The offset is looked up for that specific local time, so a reminder on the far side
            // of a daylight-saving change gets the offset that applies then.
            draft.Item = draft.Item with { ReminderAt = new(local, TimeZoneInfo.Local.GetUtcOffset(local)) };
            RefreshReminderButton();
            flyout.Hide();
        }));
        content.Children.Add(actions);
        // The flyout and its pickers are built fresh on every click, so they always start from the
        // current draft.
        flyout.ShowAt(button);
    }

    void ConfigureTagControls()
    {
        addTag.Click += (_, _) => { tagEntry.Visibility = Visibility.Visible; tagName.Focus(FocusState.Programmatic); };
        void finish()
        {
            var value = tagName.Text.Trim();
            if (value.Length == 0) return;
            // Duplicate check is case-insensitive across saved tags and the draft's new tags; on a
            // clash the entry stays open and shows the notice.
            if (Tags.Concat(draft.NewTags).Any(tag => tag.Name.Equals(value, StringComparison.OrdinalIgnoreCase)))
            {
                tagNotice.Text = "此标签名称已使用。";
                tagNotice.Visibility = Visibility.Visible;
                tagName.Focus(FocusState.Programmatic);
            }
            else AddNewTag(value);
        }
        // Typing hides any old notice, and create is enabled only for a non-blank name.
        tagName.TextChanged += (_, _) => { tagCreate.IsEnabled = !string.IsNullOrWhiteSpace(tagName.Text); tagNotice.Visibility = Visibility.Collapsed; };
        tagCreate.Click += (_, _) => finish();
        BindReturn(tagName, finish);
        tagCancel.Click += (_, _) => CancelTagEntry();
        RefreshTags();
    }

    void RefreshTags()
    {
        tags.Children.Clear();
        // Two passes: selected tags first, then unselected ones, each in its own wrap grid, and an
        // empty group adds no grid.
        foreach (var selected in new[] { true, false })
        {
            var rowTags = Tags.Concat(draft.NewTags).Where(tag => draft.Item.HasTag(tag.Id) == selected).ToArray();
            if (rowTags.Length == 0) continue;
            var wrap = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal };
            foreach (var tag in rowTags)
            {
                var color = TagBrush(tag.Color).Color;
                var item = QuietButton((selected ? "移除标签 " : "添加标签 ") + tag.Name, () =>
                {
                    var found = draft.Item.TagIds ?? [];
                    // Removal matches ids case-insensitively. Adding is offered only to unselected
                    // tags, so the appended id is not already present.
                    draft.Item = draft.Item with { TagIds = selected ? found.Where(id => !id.Equals(tag.Id, StringComparison.OrdinalIgnoreCase)).ToArray() : [.. found, tag.Id] };
                    // Rebuilding the whole area moves the toggled chip into its other group.
                    RefreshTags();
                });
                var content = Stack(5, true);
                content.Children.Add(new Border
                {
                    Width = 6,
                    Height = 6,
                    CornerRadius = new CornerRadius(3),
                    Background = new SolidColorBrush(color),
                    VerticalAlignment = VerticalAlignment.Center
                });
                content.Children.Add(Label(tag.Name, 11, false, null));
                if (selected) content.Children.Add(Glyph("\uE711", 8, Secondary));
                item.Content = content;
                // Selected chips use alpha 58 and unselected ones alpha 28 over the same tag
                // colour.
                item.Background = new SolidColorBrush(WithOpacity(color, selected ? (byte)58 : (byte)28));
                item.CornerRadius = new CornerRadius(12);
                item.Padding = new Thickness(7, 4, 7, 4);
                item.Margin = new Thickness(0, 0, 6, 2);
                wrap.Children.Add(item);
            }
            tags.Children.Add(wrap);
        }
    }

    void AddNewTag(string value)
    {
        // The id is an uppercase GUID string, and the colour is taken from TaskTag.Colors at the
        // picker's selected index.
        var tag = new TaskTag(Guid.NewGuid().ToString().ToUpperInvariant(), value, TaskTag.Colors[tagColor.SelectedIndex]);
        draft.NewTags.Add(tag);
        // The new tag is selected on the item at once and kept in draft.NewTags.
        draft.Item = draft.Item with { TagIds = [.. draft.Item.TagIds ?? [], tag.Id] };
        tagName.Text = ""; tagEntry.Visibility = Visibility.Collapsed;
        RefreshTags();
        addTag.Focus(FocusState.Programmatic);
    }

    void CancelTagEntry()
    {
        // Discards the typed name without creating a tag and returns focus to the add button.
        tagEntry.Visibility = Visibility.Collapsed;
        tagName.Text = "";
        addTag.Focus(FocusState.Programmatic);
    }
}
