/*
 * Builds and drives the task editor inside the main window, including the instruction bar, the
 * date, reminder and tag fields, attachment preview and the check that the on-device language
 * model is ready. A typed instruction flows from InstructionBar into the draft, then
 * SaveEditorAsync runs PrepareInstruction, which either parses it on the device or sends it to the
 * active cloud provider once AuthorizeEdit gets consent. PreviewInstruction records the result,
 * and only a draft previewed for its current instruction is saved. The shared `working` flag keeps
 * a second model request from starting while one is in flight, and `editor` is rechecked after
 * every await so a closed or replaced draft is never touched.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Interop;
using Microsoft.Windows.AI;
using Microsoft.Windows.AI.Text;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Microsoft.Windows.AppLifecycle;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using WinRT.Interop;
namespace VelsaRel;

using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using VelsaRel.Core;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds the instruction box with a clear button and a preview button. Every keystroke is
    /// written straight into draft.Instruction, so the draft holds the text even before a preview.
    /// </summary>
    FrameworkElement InstructionBar(EditorDraft draft, Button submit)
    {
        var instruction = new TextBox { PlaceholderText = "告诉我你要怎么改", Text = draft.Instruction };
        Name(instruction, "告诉我你要怎么改");
        var action = CircleButton("\uE74A", "预览修改", SaveEditor, true);
        var clear = QuietButton("清空指令", () => instruction.Text = "");
        var column = Stack(4, true);
        column.Children.Add(clear);
        column.Children.Add(action);
        void Refresh()
        {
            // Whitespace-only text counts as empty, so it disables the preview button and hides
            // the clear button.
            var enabled = instruction.Text.Trim().Length > 0;
            action.IsEnabled = enabled;
            clear.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        }
        instruction.TextChanged += (_, _) =>
        {
            draft.Instruction = instruction.Text;
            Refresh();
        };
        instruction.Loaded += (_, _) => instruction.Focus(FocusState.Programmatic);
        // Enter moves keyboard focus to the submit button when it is enabled. Otherwise Enter
        // starts a preview and save directly.
        BindReturn(instruction, () =>
        {
            if (submit.IsEnabled) submit.Focus(FocusState.Keyboard);
            else SaveEditor();
        });
        // Called once here so the initial button state matches text already stored in the draft.
        Refresh();
        return Split(instruction, column, false);
    }

    /// <summary>
    /// Picks the edit path for the trimmed instruction. When a cloud provider is active, the
    /// on-device parser is never used, even if the user declines the dialog.
    /// </summary>
    async Task PrepareInstruction(EditorDraft draft)
    {
        var instruction = draft.Instruction.Trim();
        if (ActiveProvider is { } provider)
        {
            // The dialog awaits user input, so the editor is checked again afterwards. A draft
            // that was closed or replaced meanwhile gets no cloud request.
            if (await AuthorizeEdit(provider) && ReferenceEquals(editor, draft))
                await ApplyCloudEdit(draft, instruction, provider);
            return;
        }

        var changed = TaskIntake.Edit(draft.Item, instruction, today);
        // The parser result equals the current item when no field could be recognized. In that
        // case the draft is left unchanged and no preview is recorded.
        if (changed == draft.Item)
            Report("未识别到可应用的字段，请手动修改或清空指令。", InfoBarSeverity.Warning);
        else
            PreviewInstruction(draft, changed, instruction);
    }

    /// <summary>
    /// Asks whether the instruction and draft may go to the provider. The question asked depends on
    /// the saved cloud rule, and the method returns true only when sending is allowed.
    /// </summary>
    async Task<bool> AuthorizeEdit(ModelProvider provider)
    {
        var detail = TargetAddress(provider.Endpoint!);
        // Any rule other than IncludeTaskContent leads to the per-use confirmation. Here the
        // primary button allows this one send, and the close button declines.
        if (snapshot.AI!.CloudRuleMode != CloudDataRuleMode.IncludeTaskContent)
        {
            var rule = snapshot.AI.CloudRuleMode == CloudDataRuleMode.PromptOnEachUse ? "每次询问" : "指令预览模式";
            var dialog = Dialog("使用当前云模型", new StackPanel
            {
                Children =
                {
                    Paragraph("仅在你提交指令时发送本条修改指令、当前草稿和必要年份。不会读取或发送历史任务。"),
                    Paragraph($"服务地址：{detail}"), Paragraph($"模型：{provider.Model}"), Paragraph("需要确认才可发送。"), Paragraph($"当前规则：{rule}。对话生成不受影响。")
                }
            }, primary: "允许发送", close: "仍要发送");
            // The extra button exists only in PromptOnEachUse mode. Choosing it stores the
            // permanent edit permission and refreshes the snapshot before allowing the send.
            if (snapshot.AI.CloudRuleMode == CloudDataRuleMode.PromptOnEachUse)
                dialog.SecondaryButtonText = "始终允许（仅编辑）";
            switch (await dialog.ShowAsync())
            {
                case ContentDialogResult.Primary: return true;
                case ContentDialogResult.Secondary:
                    snapshot = await DallanixCore.AllowCloudEditAsync();
                    return true;
                default: return false;
            }
        }

        if (await Dialog("使用当前云模型", new StackPanel
        {
            Children =
            {
                Paragraph("仅用于本次生成或编辑：对话上下文、本条指令、当前草稿和必要年份才会发送。"),
                Paragraph($"服务地址：{detail}"),
                Paragraph($"模型：{provider.Model}"),
                Paragraph("默认规则会仅为这次操作发送文字，发送前仍会确认。")
            }
        }, "仅用于本次读取").ShowAsync() == ContentDialogResult.Primary)
            return true;
        // Declining the first dialog leads to a second one about local-only handling. Because of
        // the short-circuit, AllowCloudData(false) runs only if that dialog is confirmed, and its
        // result decides the return value.
        return await Dialog("仅使用本机处理", new StackPanel
        {
            Children =
            {
                Paragraph("更改默认发送规则需要你完成一次 Windows 用户验证。"),
                Paragraph("你当前操作只会使用本机解析；如果失败，请手动修改。")
            }
        }, "验证并设为本机").ShowAsync() == ContentDialogResult.Primary
            && await AllowCloudData(false);
    }

    /// <summary>
    /// Stores the edited item and the exact instruction it came from. SaveEditorAsync compares
    /// against that instruction before saving.
    /// </summary>
    void PreviewInstruction(EditorDraft draft, TaskItem changed, string instruction)
    {
        draft.Item = changed;
        draft.PreviewedInstruction = instruction;
        RenderEditor(false);
        Report("草稿已更新，请核对后保存。", InfoBarSeverity.Success);
    }

    async Task ApplyCloudEdit(EditorDraft draft, string instruction, ModelProvider provider)
    {
        // A request already in flight, or a blank instruction, makes this a no-op.
        if (working || string.IsNullOrWhiteSpace(instruction)) return;
        // The item is captured before the await so a later edit to the draft can be detected by
        // comparing against it.
        var basis = draft.Item;
        working = true;
        Report("正在分析编辑指令。", InfoBarSeverity.Informational);
        try
        {
            // A missing key is raised as InvalidOperationException, which the filter below turns
            // into the warning message.
            var key = LoadKey(provider) ?? throw new InvalidOperationException();
            var changed = await model.EditAsync(provider, SelectedModel(provider), key, basis, instruction.Trim(), today, default);
            // The response is discarded if the editor moved to another draft or the draft's item
            // changed during the request. This keeps a stale result from overwriting newer edits.
            if (!ReferenceEquals(editor, draft) || !(draft.Item == basis))
            {
                Report("草稿在请求期间已修改，请重新预览。", InfoBarSeverity.Warning);
                return;
            }

            working = false;
            PreviewInstruction(draft, changed, instruction);
        }
        catch (Exception error) when (error is HttpRequestException or IOException or InvalidDataException or InvalidOperationException or OperationCanceledException or JsonException or KeyNotFoundException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException)
        {
            Report("模型未能预览修改。可以用本机预览或手动编辑。", InfoBarSeverity.Warning);
        }
        finally
        {
            working = false;
        }
    }

    /// <summary>
    /// An event-friendly wrapper, so button and Enter handlers can start the async save.
    /// </summary>
    async void SaveEditor() => await SaveEditorAsync();

    /// <summary>
    /// Previews the instruction, then saves only if that preview matches the current instruction.
    /// For example, typing " tomorrow " stores "tomorrow" as PreviewedInstruction, so the trimmed
    /// comparison passes and the item is saved.
    /// </summary>
    async Task<bool> SaveEditorAsync()
    {
        if (editor is not { } draft || working) return true;
        if (string.IsNullOrWhiteSpace(draft.Instruction))
        {
            Report("请输入修改指令，或点“取消”。", InfoBarSeverity.Warning);
            return false;
        }
        await PrepareInstruction(draft);
        // A declined cloud dialog, an unrecognized instruction, or a closed editor leaves
        // PreviewedInstruction unmatched or the editor changed. In those cases the method stops
        // without saving.
        if (!ReferenceEquals(editor, draft) || draft.Instruction.Trim() != draft.PreviewedInstruction) return false;
        try
        {
            // New drafts are added and existing ones are saved. Either way the returned snapshot
            // replaces the window's state.
            snapshot = await (draft.IsNew
                ? DallanixCore.AddAsync(draft.Item)
                : DallanixCore.SaveAsync(draft.Item));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Report("本机资料暂时无法保存。你的输入仍在当前窗口。", InfoBarSeverity.Warning);
            return false;
        }
        // The editor is cleared only after a successful save. On a storage failure the draft stays
        // open with its input.
        editor = null;
        if (draft.FromThread) EndConversation();
        RenderPage();
        // After saving an existing task, focus returns to its row. A new task passes null.
        RestoreFocus(draft.IsNew ? null : draft.Item.Id);
        return false;
    }

    /// <summary>
    /// Ignored while a model request runs, so the in-flight result still finds its draft.
    /// </summary>
    void CloseEditor()
    {
        if (working) return;
        var draft = editor;
        editor = null;
        if (draft?.FromThread == true) EndConversation();
        RenderPage();
        RestoreFocus(draft is { IsNew: false } ? draft.Item.Id : null);
    }

    /// <summary>
    /// Moves the draft aside and shows the conversation. The current message count is recorded with
    /// the draft.
    /// </summary>
    void ParkDraft(EditorDraft draft)
    {
        if (working) return;
        parkedDraft = draft;
        parkedMessageCount = thread.Count;
        editor = null;
        showConversation = true;
        RenderConversation();
        RenderPage();
    }

    /// <summary>
    /// Returns true when there is no editor or the draft has no meaningful changes. Otherwise the
    /// user must confirm discarding it.
    /// </summary>
    async Task<bool> CanLeaveEditor()
    {
        if (editor is null || !EditorDraft.HasMeaningfulChanges(editor, today)) return true;
        try
        {
            return await Dialog("放弃未保存的草稿？", Paragraph("已输入的信息还未保存到本机任务里。"), "放弃") .ShowAsync() == ContentDialogResult.Primary;
        }
        catch (InvalidOperationException)
        {
            // If the confirmation dialog cannot be shown, the editor stays open.
            return false;
        }
    }
    /// <summary>
    /// Images open inside a dialog. Any other file type is handed to the system's default handler
    /// for its file URI.
    /// </summary>
    async Task Preview(Attachment attachment)
    {
        if (!File.Exists(attachment.Path))
        {
            await ShowMessage("文件不存在", "这份文件可能已经被移动或删除。");
            return;
        }

        var extension = Path.GetExtension(attachment.Path);
        if (AiInputPolicy.IsImageReferenceExtension(extension))
        {
            var stream = new BitmapImage(new Uri(attachment.Path));
            // Decoding fails asynchronously, so the error message is raised from the ImageFailed
            // event rather than a catch block.
            stream.ImageFailed += (_, _) => _ = ShowMessage("图片不能预览", "文件可能已损坏或格式不受支持。");
            // An empty primary text leaves only the close button. The size caps and Uniform
            // stretch fit large images without distortion.
            await Dialog(attachment.Name, new Border { MaxWidth = 680, MaxHeight = 520, Child = new Image { Source = stream, Stretch = Stretch.Uniform } }, "", "关闭").ShowAsync();
            return;
        }

        try
        {
            await Windows.System.Launcher.LaunchUriAsync(new Uri(attachment.Path));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            await ShowMessage("无法预览", "缺少当前文件类型的预览程序，或者本机资料暂时无法打开。");
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            await ShowMessage("无法预览", "缺少当前文件类型的预览程序，或者本机资料暂时无法打开。");
        }
    }

    /// <summary>
    /// Desktop WinUI pickers need the owner window handle before they are shown. Each extension
    /// passed in becomes a file-type filter.
    /// </summary>
    FileOpenPicker OpenPicker(params string[] extensions)
    {
        var picker = new FileOpenPicker();
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        foreach (var extension in extensions) picker.FileTypeFilter.Add(extension);
        return picker;
    }

    /// <summary>
    /// ContentDialog in WinUI 3 needs a XamlRoot to know where to appear, so every dialog is tied
    /// to the shell's root.
    /// </summary>
    ContentDialog Dialog(string title, UIElement content, string primary, string close = "取消") =>
        new() { XamlRoot = shell.XamlRoot, Title = title, Content = content, PrimaryButtonText = primary, CloseButtonText = close };

    /// <summary>
    /// A stored day becomes local noon, so the DateTimeOffset's date part stays on the chosen day.
    /// A null day leaves the picker empty.
    /// </summary>
    static CalendarDatePicker DatePicker(string header, DateOnly? value) => new()
    {
        Header = header,
        Language = "zh-CN",
        PlaceholderText = "选择日期",
        Date = value is { } day ? new DateTimeOffset(day.ToDateTime(new TimeOnly(12, 0), DateTimeKind.Local)) : null,
        HorizontalAlignment = HorizontalAlignment.Stretch
    };

    /// <summary>
    /// Keeps only the calendar date of the picked value and drops the time and offset.
    /// </summary>
    static DateOnly? ToDay(DateTimeOffset? date) => date is { } day ? DateOnly.FromDateTime(day.Date) : null;

    FrameworkElement ScheduleFields(EditorDraft draft)
    {
        var fields = Stack(13);
        var due = DatePicker(null, draft.Item.DueOn);
        due.HorizontalAlignment = HorizontalAlignment.Left;
        Name(due, "截止日期");
        var dueLabel = Label("截止日期", 13, false); dueLabel.VerticalAlignment = VerticalAlignment.Center;
        var clear = AccentButton("", () =>
        {
            draft.Item.ClearDueDate();
            RenderEditor(false);
            RestoreFocus(null);
        }, "\uE894"); Name(clear, "清除截止日期"); ToolTipService.SetToolTip(clear, "清除截止日期");
        var dateRow = Stack(8, true);
        dateRow.Children.Add(dueLabel); dateRow.Children.Add(due); dateRow.Children.Add(clear);
        fields.Children.Add(dateRow);
        // Marks the item as manually dated, then copies the picker's date, or null if nothing is
        // picked, into DueOn.
        var addDate = AccentButton("添加截止日期", () =>
        {
            draft.Item.MarkManual(); draft.Item.DueOn = due.Date is { } date ? DateOnly.FromDateTime(date.Date) : null;
            RenderEditor(false);
            RestoreFocus();
        }, "\uE787");
        fields.Children.Add(addDate);

        var plannedDate = DatePicker(null, draft.Item.PlannedOn);
        plannedDate.HorizontalAlignment = HorizontalAlignment.Left;
        Name(plannedDate, "安排日期");
        var plandrow = Stack(8, true);
        var plannedLabel = Label("安排日期", 13, false); plannedLabel.VerticalAlignment = VerticalAlignment.Center;
        plandrow.Children.Add(plannedLabel); plandrow.Children.Add(plannedDate);
        var clearPlan = AccentButton("", () =>
        {
            draft.Item.ClearPlan();
            RenderEditor(false);
            RestoreFocus();
        }, "\uE894"); Name(clearPlan, "清除安排日期"); ToolTipService.SetToolTip(clearPlan, "清除安排日期"); plandrow.Children.Add(clearPlan);
        fields.Children.Add(plandrow);
        var plan = new Button();
        plan.Click += (_, _) =>
        {
            // With no picked date, the plan falls back to the day after the system's current date.
            // For example, an empty picker on the 10th plans the task for the 11th.
            draft.Item.AddToPlan(ToDay(plannedDate.Date) ?? DateOnly.FromDateTime(DateTime.Now).AddDays(1));
            RenderEditor(false);
            RestoreFocus();
        };
        // Button text reflects whether the item already has a planned date, not the picker's
        // value.
        plannedDate.DateChanged += (_, _) => plan.Content = draft.Item.PlannedOn is null ? "安排这一天" : "移动到此日期";
        void Refresh() => plan.Content = draft.Item.PlannedOn is null ? "安排这一天" : "移动到此日期";
        fields.Children.Add(plan);
        fields.Children.Add(ReminderButton(draft));
        // Every change to the due picker is passed to PlanningRules.ApplyManualDate with from set
        // to true. The DueOn value is copied only by the add button.
        due.DateChanged += (_, _) => PlanningRules.ApplyManualDate(draft.Item, today, from: true);
        Refresh();
        return fields;
    }

    Button ReminderButton(EditorDraft draft)
    {
        var button = new Button();
        void Refresh() => UpdateReminderButton(button, draft);
        button.Click += async (_, _) =>
        {
            var reminder = await ShowReminderPicker(draft.Item);
            // The editor is re-rendered only when the picker reports a change, so cancelling
            // leaves the current view untouched.
            if (reminder == ReminderPicker.Action.Changed)
            {
                RenderEditor(false);
                RestoreFocus();
            }
        };
        Refresh();
        return button;
    }

    FrameworkElement TagFields(EditorDraft draft)
    {
        var section = Stack(6);
        section.Children.Add(Label("标签", 12));
        var tags = Stack(5);
        section.Children.Add(tags);
        // Rebuilds one checkbox per known tag, checked when the draft holds its Id. Toggling a box
        // adds or removes the Id in draft.TagIds directly.
        void Refresh()
        {
            tags.Children.Clear();
            foreach (var tag in Tags)
            {
                var check = new CheckBox { Content = tag.Name, IsChecked = draft.TagIds.Contains(tag.Id) };
                check.Checked += (_, _) => draft.TagIds.Add(tag.Id);
                check.Unchecked += (_, _) => draft.TagIds.Remove(tag.Id);
                tags.Children.Add(check);
            }
        }
        Refresh();
        var entry = Stack(6); entry.Visibility = Visibility.Collapsed;
        var name = new TextBox { PlaceholderText = "新标签名称", MaxLength = 16 };
        Name(name, "新标签名称");
        // Order must match the TaskTagColor array in CreateTag. Index 2 is the default selection.
        var colorChoice = new ComboBox { ItemsSource = new[] { "橙色", "红色", "蓝色", "绿色", "紫色", "粉色" }, SelectedIndex = 2 };
        Name(colorChoice, "颜色");
        var notice = Label("", 12, false, Secondary); notice.Visibility = Visibility.Collapsed;
        var addTag = AccentButton("新建标签", () => ToggleTagEntry(entry, name, notice), "\uE710", false);
        async void CreateTag()
        {
            var choices = new[] { TaskTagColor.Orange, TaskTagColor.Red, TaskTagColor.Blue, TaskTagColor.Green, TaskTagColor.Purple, TaskTagColor.Pink };
            // The clamp maps a missing selection (-1) to index 0, so at least one color is always
            // chosen.
            var color = choices[Math.Clamp(colorChoice.SelectedIndex, 0, choices.Length - 1)];
            try
            {
                snapshot = await DallanixCore.AddTagAsync(name.Text, color);
                // After the tag is saved, the highest-Id tag whose name ordinally equals the
                // trimmed input is taken as the new one and attached to the draft.
                if (Tags.OrderByDescending(t => t.Id).FirstOrDefault(t => string.Equals(t.Name, name.Text.Trim(), StringComparison.Ordinal)) is { } created)
                    draft.TagIds.Add(created.Id);
                notice.Visibility = Visibility.Collapsed;
                entry.Visibility = Visibility.Collapsed;
                addTag.Content = "新建标签";
                RenderEditor(false);
                RestoreFocus();
            }
            catch (Exception error) when (error is ArgumentException or InvalidOperationException)
            {
                // On failure the entry stays open with a notice and the snapshot is not replaced.
                notice.Text = "标签没有保存成功；现有标签未变更。"; notice.Visibility = Visibility.Visible;
            }
        }
        var create = AccentButton("创建标签", CreateTag, isPrimary: true); create.IsEnabled = false;
        // The create button is enabled only while TagTextPolicy accepts the name against every
        // existing tag name, built-in ones included.
        name.TextChanged += (_, _) => create.IsEnabled = TagTextPolicy.CanCreate(name.Text, Tags.Select(t => t.Name));
        BindReturn(name, CreateTag);
        var colorActions = Stack(8, true);
        colorActions.Children.Add(colorChoice); colorActions.Children.Add(create);
        colorActions.Children.Add(AccentButton("取消", () =>
        {
            entry.Visibility = Visibility.Collapsed;
            notice.Visibility = Visibility.Collapsed;
            addTag.Content = "新建标签";
            RestoreFocus();
        }, isPrimary: false));
        entry.Children.Add(name);
        entry.Children.Add(colorActions);
        entry.Children.Add(notice);
        section.Children.Add(addTag);
        section.Children.Add(entry);
        return section;
    }

    /// <summary>
    /// Caches the readiness of the Windows on-device language model in localMemoryReady. Pass
    /// refresh to query it again.
    /// </summary>
    bool IsLocalMemoryReady(bool refresh = false)
    {
        if (localMemoryReady is { } value && !refresh) return value;
        try
        {
            localMemoryReady = LanguageModel.GetReadyState() == AIFeatureReadyState.Ready;
        }
        catch (Exception error) when (error is InvalidOperationException or NotSupportedException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            // Any listed failure counts as not ready and is cached, so later calls without refresh
            // skip the query.
            localMemoryReady = false;
        }
        return localMemoryReady.GetValueOrDefault();
    }

    async Task ProposeLocalFocus(TextBox focus, Button button)
    {
        // Reads the task shown in the detail pane from its serialized Tag. If none can be parsed,
        // or a request is running, nothing happens.
        if (working || !Json.TryParse<TaskItem>(detail?.Tag?.ToString(), out var current) || current is null) return;
        working = true;
        button.IsEnabled = false;
        focus.IsEnabled = false;
        // Snapshots of the task's local profile are taken before the background work. They detect
        // whether the task changed before the proposal came back.
        var beforeNotes = current.LocalAboutYou.Notes;
        var beforeSignals = current.LocalAboutYou.TaskSignals;
        var beforeRevision = current.LocalAboutYou.UpdatedAt;
        try
        {
            // The guidance runs on a thread-pool thread to keep the UI responsive. A null result
            // marks the local model as unavailable.
            var result = await Task.Run(() => LocalMemoryService.PlanningGuidance(current, Tags.ToArray(), today));
            if (result is null)
            {
                working = false;
                localMemoryReady = false;
                ShowSelectedDetail();
                Report("本机敏感任务重要性处理当前不可用；你的个人资料转换已完成。", InfoBarSeverity.Warning);
                return;
            }

            working = false;
            var (status, revisions) = await DallanixCore.ApplyLocalFocusProposalAsync(current.Id, result);
            snapshot = revisions;
            var after = snapshot.Tasks.FirstOrDefault(t => t.Id == current.Id);
            // Reference and revision comparisons show whether the stored task's local profile
            // moved during processing. If it did, the proposal is reported as discarded.
            if (!ReferenceEquals(after?.LocalAboutYou.Notes, beforeNotes) || !ReferenceEquals(after?.LocalAboutYou.TaskSignals, beforeSignals) || after?.LocalAboutYou.UpdatedAt != beforeRevision)
            {
                ShowSelectedDetail();
                Report("任务已经变更，旧的本机参考已丢弃，请重新评估。", InfoBarSeverity.Warning);
            }
            else if (status == LocalFocusProposalStatus.Applied && after is not null)
            {
                ShowSelectedDetail();
                Report("“我”已处理，可编辑或删除保留内容。", InfoBarSeverity.Success);
            }
            else
            {
                ShowSelectedDetail();
                Report("对话、摄取或默认云策略变了，本机内容没有写入。", InfoBarSeverity.Warning);
            }
        }
        catch (Exception error) when (error is HttpRequestException or IOException or InvalidDataException or InvalidOperationException or OperationCanceledException or System.Text.Json.JsonException or KeyNotFoundException or System.Security.Cryptography.CryptographicException)
        {
            working = false;
            ShowSelectedDetail();
            Report("本机处理暂时无法完成。任务仍使用原有资料。", InfoBarSeverity.Warning);
        }
        finally
        {
            working = false;
        }
    }


    /// <summary>
    /// Built-in tags come first, followed by the snapshot's tags. Null snapshot tags count as none.
    /// </summary>
    IEnumerable<TaskTag> Tags => TaskTag.BuiltIn.Concat(snapshot.Tags ?? []);
}
