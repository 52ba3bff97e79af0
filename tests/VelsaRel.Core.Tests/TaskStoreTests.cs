/*
 * TaskStore: saving and loading with attachments, the stale-writer check, the fallback manifest,
 * backups out and in, and attachment previews, each in a temporary folder.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using VelsaRel.Core;

namespace VelsaRel.Core.Tests;

public sealed class TaskStoreTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own temporary folder,
    /// which `Dispose` removes recursively.
    /// </summary>
    readonly DirectoryInfo root = Directory.CreateTempSubdirectory("velsarel-tests-");
    string Folder(string name) => Path.Combine(root.FullName, name);
    public void Dispose() => root.Delete(true);

    /// <summary>
    /// Saves one task with one attachment copied in from a file holding content.
    /// </summary>
    (TaskStore Store, Snapshot Saved, Guid AttachmentId) SaveWithAttachment(string folder, string name = "报告.txt", string content = "季度报告")
    {
        // The source file sits outside the library folder, so `Save` has to copy it in.
        var source = Path.Combine(root.FullName, Guid.NewGuid().ToString("N"));
        File.WriteAllText(source, content);
        var id = Guid.NewGuid();
        var store = new TaskStore(folder);
        // A null expected id is passed for the first save into an empty folder. The attachment's
        // id links the task's `AttachmentIds` to the copied file.
        var saved = store.Save(new Snapshot { Tasks = [new TaskItem { Title = "交报告", AttachmentIds = [id] }] }, null,
            [new AttachmentSource(id, source, name, "text/plain")]);
        return (store, saved, id);
    }

    [Fact]
    public void SaveCopiesTheAttachmentAndLoadReadsItBack()
    {
        var (store, saved, id) = SaveWithAttachment(Folder("library"));
        var (loaded, usedBackup) = store.Load();
        Assert.False(usedBackup);
        Assert.Equal(saved.SnapshotId, loaded.SnapshotId);
        var attachment = Assert.Single(loaded.Attachments);
        var bytes = File.ReadAllBytes(store.AttachmentPath(id));
        // Size and lowercase hex SHA-256 are computed from the stored copy.
        Assert.Equal(bytes.Length, attachment.ByteCount);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), attachment.Sha256);
        Assert.Equal("交报告", Assert.Single(loaded.Tasks).Title);
    }

    [Fact]
    public void SaveRefusesAStaleExpectedIdAndKeepsTheManifest()
    {
        var (store, saved, _) = SaveWithAttachment(Folder("library"));
        // An expected id that does not match the current snapshot throws `IOException`, and the
        // stored task list stays as it was.
        Assert.Throws<IOException>(() => store.Save(saved with { Tasks = [] }, Guid.NewGuid()));
        Assert.Single(store.Load().Snapshot.Tasks);
        // The matching id succeeds, and each save issues a new `SnapshotId`.
        var next = store.Save(saved with { Tasks = [.. saved.Tasks, new TaskItem { Title = "写周报" }] }, saved.SnapshotId);
        Assert.NotEqual(saved.SnapshotId, next.SnapshotId);
    }

    [Fact]
    public void LoadFallsBackToThePreviousManifestWhenTheMainIsCorrupt()
    {
        var folder = Folder("library");
        var (store, first, _) = SaveWithAttachment(folder);
        // The second save keeps the first manifest as a fallback, which is what `Load` returns
        // once `manifest.json` is broken.
        store.Save(first with { Tasks = [.. first.Tasks, new TaskItem { Title = "写周报" }] }, first.SnapshotId);
        File.WriteAllText(Path.Combine(folder, "manifest.json"), "{ broken");
        var (loaded, usedBackup) = store.Load();
        Assert.True(usedBackup);
        Assert.Equal(first.SnapshotId, loaded.SnapshotId);
        // Saving over the fallback discards the corrupt main and checks against the fallback's id.
        var repaired = store.Save(loaded, loaded.SnapshotId);
        // After the repair, `Load` reads the main manifest again without the fallback.
        Assert.Equal((repaired.SnapshotId, false), (store.Load().Snapshot.SnapshotId, store.Load().UsedBackup));
    }

    [Fact]
    public void ExportWritesAZipWithAttachmentsAndRefusesJsonWithThem()
    {
        var (store, saved, id) = SaveWithAttachment(Folder("library"));
        var zip = Folder("backup.zip");
        store.Export(zip, saved);
        var inspected = TaskStore.InspectBackup(zip);
        // The zip carries the attachment records unchanged.
        Assert.Equal(saved.Attachments, inspected.Attachments);
        // A JSON export cannot hold attachment files, so it is refused and leaves no file behind.
        Assert.Throws<InvalidDataException>(() => store.Export(Folder("backup.json"), saved));
        Assert.False(File.Exists(Folder("backup.json")));

        // With no attachments, exporting to JSON is allowed.
        var plain = saved with { Tasks = [new TaskItem { Title = "写周报" }], Attachments = [] };
        store.Export(Folder("tasks.json"), plain);
        Assert.Equal("写周报", Assert.Single(TaskStore.InspectBackup(Folder("tasks.json")).Tasks).Title);
    }

    [Fact]
    public void InspectBackupRefusesATamperedAttachment()
    {
        var (store, saved, id) = SaveWithAttachment(Folder("library"));
        var zip = Folder("backup.zip");
        store.Export(zip, saved);
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Update))
        {
            // The only entry under `attachments/` is the copied file. It is replaced under the
            // same name.
            var entry = archive.Entries.Single(item => item.FullName.StartsWith("attachments/"));
            var name = entry.FullName;
            entry.Delete();
            // The same length with other bytes passes the size check and fails the hash.
            using var writer = new StreamWriter(archive.CreateEntry(name).Open());
            // 年度报告 and 季度报告 both encode to the same number of UTF-8 bytes.
            writer.Write("年度报告");
        }
        Assert.Throws<InvalidDataException>(() => TaskStore.InspectBackup(zip));
    }

    [Fact]
    public void RestoreToNewLibraryOnlyIntoANewFolder()
    {
        var (store, saved, id) = SaveWithAttachment(Folder("library"));
        var zip = Folder("backup.zip");
        store.Export(zip, saved);
        var preview = TaskStore.InspectBackup(zip);

        var fresh = new TaskStore(Folder("restored"));
        // Restoring brings back the same task ids and identical attachment bytes.
        var restored = fresh.RestoreToNewLibrary(zip, preview);
        Assert.Equal(saved.Tasks.Select(task => task.Id), fresh.Load().Snapshot.Tasks.Select(task => task.Id));
        Assert.Equal(File.ReadAllBytes(store.AttachmentPath(id)), File.ReadAllBytes(fresh.AttachmentPath(id)));
        Assert.Equal(saved.Attachments.Single().Sha256, restored.Attachments.Single().Sha256);

        // Restoring into a folder that already holds a library throws `IOException`.
        Assert.Throws<IOException>(() => store.RestoreToNewLibrary(zip, preview));
        // A preview that differs from the backup's contents is refused.
        Assert.Throws<InvalidDataException>(() => new TaskStore(Folder("other")).RestoreToNewLibrary(zip, preview with { Tasks = [] }));
    }

    [Fact]
    public void PreparePreviewCopiesTheFileAndRefusesNamesWindowsAlters()
    {
        var (store, saved, id) = SaveWithAttachment(Folder("library"));
        // The preview copy is named after the attachment's original file name.
        var path = store.PreparePreview(saved.Attachments.Single());
        Assert.Equal("报告.txt", Path.GetFileName(path));
        Assert.Equal("季度报告", File.ReadAllText(path));

        // Trailing dots, trailing spaces, `..` and path separators are each refused.
        foreach (var name in new[] { "报告.", "报告 ", "..", "a/b.txt" })
            Assert.Throws<InvalidDataException>(() => store.PreparePreview(saved.Attachments.Single() with { OriginalFileName = name }));
    }
}
