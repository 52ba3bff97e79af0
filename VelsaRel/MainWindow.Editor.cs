/*
 * Builds and drives the task editor inside the main window, including the instruction bar, the
 * date, reminder and tag fields, and the check that the on-device language model is ready. A
 * typed instruction flows from InstructionBar into the draft, then Confirm runs
 * PrepareInstruction, which either parses it on the device or sends it to the active cloud
 * provider once PromptForEditModelAsync gets consent. PreviewInstruction records the result, and
 * only a draft previewed for its current instruction is saved. The shared `working` flag keeps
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
    /// Builds the instruction box with a clear button and a preview button; ConfigureEditorControls
    /// writes every keystroke straight into draft.Instruction, so the draft holds the text even
    /// before a preview.
    /// </summary>
    FrameworkElement InstructionBar(EditorDraft draft, Button submit)
    {
        instruction = new TextBox { PlaceholderText = "告诉我你要怎么改", Text = draft.Instruction };
        Name(instruction, "告诉我你要怎么改");
        action = CircleButton("\uE74A", "预览修改", SaveEditor, true);
        clear = new Button();
        PaintAccentButton(clear, "清空指令", null, accent, false);
        var column = Stack(4, true);
        column.Children.Add(clear);
        column.Children.Add(action);
        // Enter moves keyboard focus to the submit button when it is enabled. Otherwise Enter
        // starts a preview and save directly.
        BindReturn(instruction, () =>
        {
            if (submit.IsEnabled) submit.Focus(FocusState.Keyboard);
            else SaveEditor();
        });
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
            if (await PromptForEditModelAsync(provider) && ReferenceEquals(editor, draft))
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
    /// Stores the edited item and the exact instruction it came from. Confirm saves only while the
    /// instruction still matches it.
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
    async void SaveEditor() => await Confirm();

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
        dueDate = DatePicker(null, draft.Item.DueOn);
        dueDate.HorizontalAlignment = HorizontalAlignment.Left;
        Name(dueDate, "截止日期");
        var dueLabel = Label("截止日期", 13, false); dueLabel.VerticalAlignment = VerticalAlignment.Center;
        // The buttons' clicks and the pickers' changes are wired by ConfigureEditorFields.
        remove = new Button(); PaintAccentButton(remove, "", "\uE894", accent, false); Name(remove, "清除截止日期"); ToolTipService.SetToolTip(remove, "清除截止日期");
        var dateRow = Stack(8, true);
        dateRow.Children.Add(dueLabel); dateRow.Children.Add(dueDate); dateRow.Children.Add(remove);
        fields.Children.Add(dateRow);
        addDate = new Button(); PaintAccentButton(addDate, "添加截止日期", "\uE787", accent, false);
        fields.Children.Add(addDate);

        plannedDate = DatePicker(null, draft.Item.PlannedOn);
        plannedDate.HorizontalAlignment = HorizontalAlignment.Left;
        Name(plannedDate, "安排日期");
        var plannedRow = Stack(8, true);
        var plannedLabel = Label("安排日期", 13, false); plannedLabel.VerticalAlignment = VerticalAlignment.Center;
        plannedRow.Children.Add(plannedLabel); plannedRow.Children.Add(plannedDate);
        clearPlan = new Button(); PaintAccentButton(clearPlan, "", "\uE894", accent, false); Name(clearPlan, "清除安排日期"); ToolTipService.SetToolTip(clearPlan, "清除安排日期"); plannedRow.Children.Add(clearPlan);
        fields.Children.Add(plannedRow);
        plan = new Button();
        fields.Children.Add(plan);
        reminder = new Button();
        fields.Children.Add(reminder);
        WriteBack();
        return fields;
    }

    /// <summary>
    /// Runs after a picker changes the draft. The plan button's text reflects whether the item
    /// already has a planned date, not the picker's value.
    /// </summary>
    void WriteBack() => plan.Content = draft.Item.PlannedOn is null ? "安排这一天" : "移动到此日期";

    FrameworkElement TagFields(EditorDraft draft)
    {
        var section = Stack(6);
        section.Children.Add(Label("标签", 12));
        // ConfigureTagControls fills the chips and wires the entry's controls.
        tags = Stack(5);
        section.Children.Add(tags);
        tagEntry = Stack(6); tagEntry.Visibility = Visibility.Collapsed;
        tagName = new TextBox { PlaceholderText = "新标签名称", MaxLength = 16 };
        Name(tagName, "新标签名称");
        // Order must match TaskTag.Colors, which AddNewTag indexes. Index 2 is the default selection.
        tagColor = new ComboBox { ItemsSource = new[] { "橙色", "红色", "蓝色", "绿色", "紫色", "粉色" }, SelectedIndex = 2 };
        Name(tagColor, "颜色");
        tagNotice = Label("", 12, false, Secondary); tagNotice.Visibility = Visibility.Collapsed;
        addTag = new Button(); PaintAccentButton(addTag, "新建标签", "\uE710", accent, false);
        tagCreate = new Button(); PaintAccentButton(tagCreate, "创建标签", null, accent, true); tagCreate.IsEnabled = false;
        tagCancel = new Button(); PaintAccentButton(tagCancel, "取消", null, accent, false);
        var colorActions = Stack(8, true);
        colorActions.Children.Add(tagColor); colorActions.Children.Add(tagCreate);
        colorActions.Children.Add(tagCancel);
        tagEntry.Children.Add(tagName);
        tagEntry.Children.Add(colorActions);
        tagEntry.Children.Add(tagNotice);
        section.Children.Add(addTag);
        section.Children.Add(tagEntry);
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

    /// <summary>
    /// Built-in tags come first, followed by the snapshot's tags. Null snapshot tags count as none.
    /// </summary>
    IEnumerable<TaskTag> Tags => TaskTag.BuiltIn.Concat(snapshot.Tags ?? []);
}
