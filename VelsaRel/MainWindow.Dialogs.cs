/*
 * Four dialog-driven flows of the main window share the `preferences` record and save changes
 * through `SavePreferences` with a copy made by `with`. Consent to send edit instructions is asked
 * once per provider and then remembered in `EditProviders`. Making a provider the default replaces
 * that list. The draft prompt and the speech input guard against re-entry with the `askingToLeave`
 * and `working` flags. Speech input runs the recognizer while its dialog is showing, and closing
 * the dialog cancels the recognizer. Attachments are exported on a background thread before
 * Windows launches them.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Media.SpeechRecognition;
using Windows.Storage;
using Windows.System;
using VelsaRel.Core;

namespace VelsaRel;

public sealed partial class MainWindow : Window
{
    /// <summary>在首次用某服务商整理修改指令前征求同意，同意后记住该服务商。</summary>
    /// <param name="provider">建议使用的服务商。</param>
    /// <returns>若该服务商已获同意，或用户确认且保存成功，返回 <see langword="true"/>；否则返回 <see langword="false"/>。</returns>
    private async Task<bool> PromptForEditModelAsync(ModelProvider provider)
    {
        // 已同意过的服务商不再询问；首次同意后把它追加到允许智能编辑的服务商列表。
        return preferences.EditProviders.Contains(provider.Id) || await Dialog($"允许模型整理修改指令？", Label($"使用智能编辑时，修改指令将发给 {provider.Name}。现有任务和附件留在本机。", 14), "允许", "取消").ShowAsync() == ContentDialogResult.Primary && SavePreferences(preferences with { EditProviders = [.. preferences.EditProviders, provider.Id] });
    }

    /// <summary>在有未保存的新建或编辑草稿时询问处理方式。</summary>
    /// <returns>没有未保存修改、保存成功或放弃修改时返回 <see langword="true"/>；否则返回 <see langword="false"/>。</returns>
    private async Task<bool> ConfirmDiscardEditorAsync()
    {
        // A null editor or a clean one has nothing to lose, so the caller may go on at once; `!=
        // true` treats a null editor like a clean one.
        if (editor?.IsDirty != true) return true;
        // A second leave request that arrives while this prompt is open gets false instead of
        // opening a second dialog; the finally block clears the flag even if showing or saving
        // throws.
        if (askingToLeave) return false;
        askingToLeave = true;
        try
        {
            ContentDialog dialog = Dialog("如何处理当前草稿？", Label("当前修改还没有保存。", 14), "保存", "继续编辑");
            // A third choice is added beside the helper's two buttons, so the dialog can offer
            // discard as well.
            dialog.SecondaryButtonText = "放弃修改";
            ContentDialogResult result = await dialog.ShowAsync();
            // Primary returns the save result, so a failed save keeps the user in the editor;
            // Secondary discards; the close button or any dismissal returns false.
            return result switch
            {
                ContentDialogResult.Primary => await Confirm(),
                ContentDialogResult.Secondary => true,
                _ => false
            };
        }
        finally { askingToLeave = false; }
    }

    /// <summary>询问用户是否把指定服务商设为待办对话的默认处理方式。</summary>
    /// <param name="provider">等待确认的已保存服务商。</param>
    private async Task OfferModelDefaultAsync(ModelProvider provider)
    {
        // 取消后保留已保存的连接，只是不设为默认。
        if (await Dialog($"使用 {provider.Name} 处理待办？", Label("服务商会处理本次待办对话的消息或本次修改指令，以及日期参考。费用计入你的服务商账户。", 14), "设为默认", "取消").ShowAsync() != ContentDialogResult.Primary || modelSettingsView is null || modelSettingsProvider != provider) return;
        // Runs only while the settings view still shows this same provider instance; any
        // connection test still running is stopped before preferences change.
        CancelModelConnectionTest();
        try
        {
            // A blank or missing key leaves preferences unchanged. Otherwise `EditProviders`
            // becomes only this provider, so other providers that were allowed before will be
            // asked again by `PromptForEditModelAsync`.
            if (string.IsNullOrWhiteSpace(LoadKey(provider))) modelSettingsNotice = "找不到已保存的 API Key，请重新保存。";
            else if (SavePreferences(preferences with { Provider = provider.Id, EditProviders = [provider.Id] })) { modelSettingsNotice = null; RenderComposer(); }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { modelSettingsNotice = "无法访问本机密钥，请重试。"; }
        // Redraws on every path, including the caught exception, so the notice is shown.
        DrawModelSettings();
    }

    /// <summary>使用 Windows 语音识别把识别文本追加到指定输入框。</summary>
    /// <param name="target">接收识别文本的输入框。</param>
    private async Task RecognizeSpeechAsync(TextBox target)
    {
        // 由 Windows 语音识别负责录音和识别，应用只取得识别文本。
        if (working) return; working = true;
        TextBlock description = Label("正在准备语音识别…", 15, true); description.TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center;
        ProgressRing activity = new() { IsActive = true, Width = 39, Height = 39, Foreground = accent };
        FontIcon listening = Glyph("\uE720", 34, accent); listening.HorizontalAlignment = HorizontalAlignment.Center; listening.Visibility = Visibility.Collapsed;
        TextBlock language = Empty(string.Empty); language.TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center;
        StackPanel content = Stack(10, false); content.MinWidth = 275; content.Children.Add(activity); content.Children.Add(listening); content.Children.Add(description); content.Children.Add(language);
        // Stop stays disabled until speech is heard.
        ContentDialog dialog = Dialog("语音输入", content, "停止录音", "取消"); dialog.IsPrimaryButtonEnabled = false;
        // ShowAsync is not awaited, so recognition runs while the dialog is visible; any close
        // cancels the token and aborts compiling or recognizing.
        IAsyncOperation<ContentDialogResult> dialogResult = dialog.ShowAsync(); using CancellationTokenSource cancel = new();
        dialog.Closed += (_, _) => cancel.Cancel();
        // Unexpected exceptions are held until the dialog has closed and are then rethrown with
        // their original stack trace.
        Exception? failure = null;
        try
        {
            // Example: "system" with app languages ["en-GB", "zh-Hans-CN"] picks "en", so the tag
            // is en-US; if neither zh nor en appears, the result is zh-CN. Any other setting is
            // used as it is.
            string languageTag = preferences.SpeechLanguage == "system" ? ApplicationLanguages.Languages.Select(item => item.Split('-')[0]).FirstOrDefault(item => item is "zh" or "en") == "en" ? "en-US" : "zh-CN" : preferences.SpeechLanguage;
            // The tag is matched without regard to case; if it has no match, the throw leads to
            // the unavailable message.
            Windows.Globalization.Language? recognitionLanguage = SpeechRecognizer.SupportedTopicLanguages.FirstOrDefault(item => item.LanguageTag.Equals(languageTag, StringComparison.OrdinalIgnoreCase));
            if (recognitionLanguage is null) throw new InvalidOperationException();
            language.Text = recognitionLanguage.DisplayName;
            using SpeechRecognizer recognizer = new(recognitionLanguage);
            recognizer.Constraints.Add(new SpeechRecognitionTopicConstraint(SpeechRecognitionScenario.Dictation, "task"));
            if (await recognizer.CompileConstraintsAsync().AsTask(cancel.Token) is not { Status: SpeechRecognitionResultStatus.Success }) throw new InvalidOperationException();
            // The handler can run off the UI thread, so the control updates are queued on the
            // window's dispatcher.
            recognizer.StateChanged += (_, args) => DispatcherQueue.TryEnqueue(() =>
            {
                bool listeningNow = args.State is SpeechRecognizerState.SpeechDetected or SpeechRecognizerState.Processing;
                activity.IsActive = !listeningNow; activity.Visibility = listeningNow ? Visibility.Collapsed : Visibility.Visible;
                listening.Visibility = listeningNow ? Visibility.Visible : Visibility.Collapsed;
                // SoundEnded shows that recognition is under way; every other state asks the user
                // to speak.
                description.Text = args.State == SpeechRecognizerState.SoundEnded ? "正在识别…" : "请开始说话；说完后系统会自动结束录音。";
                dialog.IsPrimaryButtonEnabled = args.State is SpeechRecognizerState.SpeechDetected or SpeechRecognizerState.Processing;
            });
            // Stopping early makes RecognizeAsync return what it has heard so far.
            dialog.PrimaryButtonClick += async (_, args) => { args.Cancel = true; dialog.IsPrimaryButtonEnabled = false; await recognizer.StopRecognitionAsync(); };
            // Only a successful, non-blank result counts; anything else throws so that the
            // unavailable message is shown.
            if (await recognizer.RecognizeAsync().AsTask(cancel.Token) is { Status: SpeechRecognitionResultStatus.Success } result && !string.IsNullOrWhiteSpace(result.Text))
            {
                // Example: "Buy milk  " plus "tomorrow" becomes "Buy milk tomorrow", and the caret
                // moves to the end.
                target.Text = string.IsNullOrWhiteSpace(target.Text) ? result.Text : $"{target.Text.TrimEnd()} {result.Text}"; target.SelectionStart = target.Text.Length; dialog.Hide(); Report("语音已转写，可修改后再发送。", InfoBarSeverity.Success);
            }
            else throw new InvalidOperationException();
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or COMException)
        {
            // The dialog stays open with the error, and the renamed close button returns the user
            // to typing.
            activity.IsActive = false; activity.Visibility = listening.Visibility = Visibility.Collapsed; description.Text = "Windows 语音识别不可用或没有听到内容。请检查麦克风、语音语言和联机语音设置。"; dialog.IsPrimaryButtonEnabled = false; dialog.CloseButtonText = "返回文字输入";
        }
        catch (Exception ex) { failure = ex; }
        // Waiting for the dialog on every path keeps `working` set until it closes, so a second
        // session can't open over it.
        await dialogResult; working = false; RenderComposer(); target.Focus(FocusState.Programmatic); if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>导出附件并交给 Windows 用默认应用打开；没有可用应用或读取失败时提示用户。</summary>
    /// <param name="attachment">要打开的附件。</param>
    private async Task OpenAttachmentAsync(Attachment attachment)
    {
        // 先在后台导出并校验附件，再交给 Windows 用默认应用打开。
        string path = "";
        try
        {
            // The export runs on the thread pool and returns the path that is then launched.
            path = await Task.Run(() => store.PreparePreview(attachment));
            // A false result means no app is registered for the file. Read, validation and COM
            // errors are reported below, and other exceptions propagate.
            if (!await Launcher.LaunchFileAsync(await StorageFile.GetFileFromPathAsync(path))) Report("Windows 找不到可以打开该附件的应用。", InfoBarSeverity.Warning);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or COMException) { Report("附件无法读取或校验失败。", InfoBarSeverity.Error); }
    }
}
