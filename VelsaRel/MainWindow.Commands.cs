/*
 * Handles two window commands: checking the App Installer channel for a newer package, and
 * exporting the current task snapshot to a file the user picks. Both report through Report and
 * turn expected exception types into a message. Export reads the snapshot once and refuses
 * locations inside DataFolder. It then does the file work off the UI thread through
 * ExportSnapshot, which writes to a temporary file that is moved into place only when complete.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;
using Windows.Graphics;
using Windows.Storage;
using VelsaRel.Core;
using Windows.ApplicationModel;
using Windows.Storage.Pickers;
using Windows.UI;

namespace VelsaRel;

public sealed partial class MainWindow : Microsoft.UI.Xaml.Window
{
    private async void CheckForUpdates_Click(object sender, RoutedEventArgs args)
    {
        try
        {
            Package package = Package.Current;
            // A null result means the package was not installed from an App Installer file, so
            // there is no update channel to query.
            if (package.GetAppInstallerInfo() is null)
            {
                Report("当前构建未通过 App Installer 安装。", InfoBarSeverity.Warning);
                return;
            }
            PackageUpdateAvailabilityResult result = await package.CheckUpdateAvailabilityAsync();
            // Available and Required share one message; any availability other than NoUpdates
            // reads as unable to check.
            string message = result.Availability is PackageUpdateAvailability.Available or PackageUpdateAvailability.Required ?
                "有新版，请通过 Windows 应用安装程序更新。" :
                result.Availability == PackageUpdateAvailability.NoUpdates ? "已是最新版本。" : "暂时无法检查更新。";
            Report(message, result.Availability is PackageUpdateAvailability.Available or PackageUpdateAvailability.Required or PackageUpdateAvailability.NoUpdates ?
                InfoBarSeverity.Success : InfoBarSeverity.Warning);
        }
        catch (Exception exception) when (exception is InvalidOperationException or COMException)
        {
            // Package.Current throws InvalidOperationException when the app runs without package
            // identity, which lands here.
            Report("当前开发版没有可用的 App Installer 更新通道。", InfoBarSeverity.Warning);
        }
    }

    private async void ExportTasks_Click(object sender, RoutedEventArgs args)
    {
        try
        {
            // Read once so the picker choices and the export use the same snapshot even if the
            // field is reassigned during the awaits.
            Snapshot exportSnapshot = snapshot;
            FileSavePicker picker = new() { SuggestedFileName = "VelsaRel" };
            // WinUI 3 desktop pickers need an owner window handle before they are shown.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            picker.FileTypeChoices.Add("完整备份", [".zip"]);
            // A bare manifest cannot carry attachment files, so .json is offered only without them.
            if (exportSnapshot.Attachments is not { Length: > 0 }) picker.FileTypeChoices.Add("任务清单", [".json"]);
            StorageFile? file = await picker.PickSaveFileAsync();
            if (file is null) return;
            string destination = Path.GetFullPath(file.Path);
            // Trimming and then appending one separator makes the check match only paths inside
            // the folder. With DataFolder C:\App\Data the prefix is C:\App\Data\, so
            // C:\App\Data2\t.zip passes and C:\App\data\t.zip is rejected.
            if (destination.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(DataFolder)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("请选择应用数据目录之外的位置。");
            // The store writes a temporary file and moves it into place only when complete.
            await Task.Run(() => ExportSnapshot(destination, exportSnapshot));
            Report("任务快照已导出。", InfoBarSeverity.Success);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or COMException)
        {
            // Reached only for the listed exception types, including the IOException raised for a
            // location inside DataFolder.
            Report("导出失败。请选择应用数据目录之外的位置，并确认附件仍可读取。", InfoBarSeverity.Error);
        }
    }

    /// <summary>
    /// Text paired with the time it was last updated.
    /// </summary>
    private sealed record RememberedText(string Text, DateTimeOffset UpdatedAt);

    private sealed record Palette(uint SideStart, uint SideEnd, uint SidebarInk, uint Selection, uint Paper, uint Wash, uint Accent);
}
