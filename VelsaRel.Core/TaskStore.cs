/*
 * Keeps a task manifest and its attachment files in one folder, and moves them in and out of
 * backup files. Save takes a lock file, reloads the current manifest through Load, and rejects the
 * write if another writer has changed it. It then copies new attachments in and swaps the new
 * manifest in, so the replaced manifest becomes manifest.previous.json. Export writes the manifest
 * with verified attachments to a ZIP, or to bare JSON when there are none. InspectBackup checks
 * such a file, and RestoreToNewLibrary re-inspects it, extracts the attachments to a temporary
 * folder and hands them to Save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelsaRel.Core;

public sealed class TaskStore
{
    /// <summary>
    /// Web defaults give camelCase property names, which Decode relies on when it checks for
    /// required properties; every DateTimeOffset goes through PortableTimestamp.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true, Converters = { new PortableTimestamp() } };
    private readonly string folder;
    public TaskStore(string folder) { this.folder = folder; }
    private string Main => Path.Combine(folder, "manifest.json");
    private string Backup => Path.Combine(folder, "manifest.previous.json");
    /// <summary>
    /// The Guid's default format is lowercase with hyphens, so each attachment is one file named by
    /// its id.
    /// </summary>
    public string AttachmentPath(Guid id) => Path.Combine(folder, "attachments", id.ToString());

    /// <summary>
    /// Returns an empty Snapshot with UsedBackup false only when neither manifest exists; errors
    /// other than missing files or folders propagate.
    /// </summary>
    public (Snapshot Snapshot, bool UsedBackup) Load()
    {
        try { return (Read(File.ReadAllBytes(Main)), false); }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
        catch (Exception ex) when (ex is JsonException or InvalidDataException) { return (Read(File.ReadAllBytes(Backup)), true); }
        try { return (Read(File.ReadAllBytes(Backup)), true); }
        catch (FileNotFoundException) { return (new(), false); }
        catch (DirectoryNotFoundException) { return (new(), false); }
    }
    /// <summary>
    /// expectedSnapshotId must be the SnapshotId the caller last loaded; every successful save
    /// returns a snapshot with a fresh id for the next call.
    /// </summary>
    public Snapshot Save(Snapshot snapshot, Guid? expectedSnapshotId, IEnumerable<AttachmentSource>? sources = null)
    {
        Directory.CreateDirectory(folder);
        // FileShare.None makes a second process's open of the lock file fail with IOException
        // until this save finishes, so the load, check and replace below act as one step.
        using var _ = File.Open(Path.Combine(folder, "write.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var current = Load();
        // When no manifest exists yet, the id check is skipped, so a new library accepts any
        // expected id, including null.
        if ((File.Exists(Main) || File.Exists(Backup)) && current.Snapshot.SnapshotId != expectedSnapshotId) throw new IOException("本地任务已在另一窗口更新。");
        var references = snapshot.Tasks.SelectMany(task => task.AttachmentIds ?? []).ToHashSet();
        // Attachment metadata that no task references is dropped here, and its file is no longer
        // listed in the manifest.
        var attachmentList = (snapshot.Attachments ?? []).Where(item => references.Contains(item.Id)).ToList();
        var created = new List<string>();
        var obsolete = new HashSet<Guid>();
        // After the replace, the current main becomes the backup, so attachments listed only in
        // the old backup, and not referenced by the new snapshot, are reachable from neither
        // manifest. This only runs when the main manifest loaded cleanly.
        if (!current.UsedBackup && File.Exists(Main) && File.Exists(Backup)) try
        {
            var rejected = Read(File.ReadAllBytes(Backup));
            obsolete.UnionWith((rejected.Attachments ?? []).Select(file => file.Id));
            obsolete.ExceptWith((current.Snapshot.Attachments ?? []).Select(file => file.Id));
            obsolete.ExceptWith(references);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException) { obsolete.Clear(); }
        try
        {
            foreach (var source in sources ?? [])
            {
                // Sources that no task references are skipped entirely.
                if (!references.Contains(source.Id)) continue;
                string path = AttachmentPath(source.Id);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                using var input = File.OpenRead(source.Path);
                using FileStream output = File.Open(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
                created.Add(path);
                // The size and SHA-256 are taken from the written copy, not the source. Rewinding
                // the stream lets HashData read it from the start.
                input.CopyTo(output); output.Flush(true); output.Position = 0;
                attachmentList.Add(new(source.Id, source.Name, source.ContentType, output.Length, Convert.ToHexString(SHA256.HashData(output)).ToLowerInvariant()));
            }
            snapshot = snapshot with { SnapshotId = Guid.NewGuid(), Attachments = [.. attachmentList] };
            // Validate also rejects a source whose id duplicates an existing attachment entry.
            Validate(snapshot);
            var temp = Main + "." + Guid.NewGuid().ToString("N");
            try
            {
                using (FileStream output = File.Open(temp, FileMode.CreateNew))
                {
                    JsonSerializer.Serialize(output, snapshot, Json);
                    output.Flush(true);
                }
                // File.Replace keeps the old main as the backup. When the main was unreadable and
                // the backup was loaded instead, null discards the corrupt main and leaves the
                // good backup in place.
                if (File.Exists(Main)) File.Replace(temp, Main, current.UsedBackup ? null : Backup);
                else File.Move(temp, Main);
            }
            finally { TryDelete(temp); }
            // Files are removed only after the new manifest is committed.
            foreach (var id in obsolete) TryDelete(AttachmentPath(id));
            return snapshot;
        }
        catch
        {
            // Copied attachment files are rolled back whatever fails, and the original exception
            // is rethrown.
            foreach (var path in created) TryDelete(path);
            throw;
        }
    }
    public void Export(string destination, Snapshot snapshot)
    {
        byte[] manifest = JsonSerializer.SerializeToUtf8Bytes(snapshot, Json);
        string temp = destination + "." + Guid.NewGuid().ToString("N");
        try
        {
            if (Path.GetExtension(destination).Equals(".json", StringComparison.OrdinalIgnoreCase))
            {
                // Bare JSON carries no attachment bytes, so it is refused as soon as any
                // attachment is listed.
                if (snapshot.Attachments is { Length: > 0 }) throw new InvalidDataException("含附件的备份需要使用 ZIP。");
                File.WriteAllBytes(temp, manifest);
            }
            else
            {
                using (var archive = ZipFile.Open(temp, ZipArchiveMode.Create))
                {
                    using (Stream output = archive.CreateEntry("manifest.json").Open()) output.Write(manifest);
                    foreach (var item in snapshot.Attachments ?? [])
                    {
                        using var input = File.OpenRead(AttachmentPath(item.Id));
                        // Each stored file is checked against its recorded size and hash before it
                        // is archived, so a damaged store never yields a backup that looks
                        // complete.
                        Verify(input, item);
                        input.Position = 0;
                        using Stream output = archive.CreateEntry($"attachments/{item.Id.ToString().ToUpperInvariant()}").Open(); input.CopyTo(output);
                    }
                }
            }
            // Building the archive at a temp path and moving it over the destination leaves any
            // earlier file untouched if the export fails.
            File.Move(temp, destination, true);
        }
        finally { TryDelete(temp); }
    }
    public static Snapshot InspectBackup(string path)
    {
        if (Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase))
        {
            // The limit is 32 × 1024 × 1024 = 33,554,432 bytes.
            if (new FileInfo(path).Length > 32 * 1024 * 1024) throw new InvalidDataException("备份清单过大。");
            var loaded = Read(File.ReadAllBytes(path));
            if (loaded.Attachments is { Length: > 0 }) throw new InvalidDataException("缺少附件，请选择 ZIP。");
            return loaded;
        }
        using var archive = ZipFile.OpenRead(path);
        // Entries with an empty Name are folder entries and are ignored. Names are matched
        // case-insensitively, so names that differ only by case count as duplicates in
        // SingleEntry.
        var entries = archive.Entries.Where(entry => entry.Name.Length > 0).ToLookup(entry => entry.FullName, StringComparer.OrdinalIgnoreCase);
        var manifestEntry = SingleEntry(entries["manifest.json"]);
        // This is the entry's uncompressed length, so the limit applies before the manifest is
        // decompressed.
        if (manifestEntry.Length > 32 * 1024 * 1024) throw new InvalidDataException("备份清单过大。");
        using var manifest = manifestEntry.Open();
        var snapshot = Decode(manifest);
        foreach (var item in snapshot.Attachments ?? [])
        {
            var entry = SingleEntry(entries[$"attachments/{item.Id}"]);
            // The declared size is checked before hashing, so a wrong length fails without reading
            // the whole entry.
            if (entry.Length != item.ByteCount) throw new InvalidDataException("附件大小不符。");
            using var stream = entry.Open(); VerifyHash(stream, item);
        }
        return snapshot;
    }
    public Snapshot RestoreToNewLibrary(string path, Snapshot preview)
    {
        // FileShare.Read keeps other processes from writing the backup while it is open, so the
        // bytes inspected and extracted below stay the same.
        using var archiveStream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var snapshot = InspectBackup(path);
        // Both sides are serialized with the same options, so any difference means the backup no
        // longer matches what the caller previewed.
        if (JsonSerializer.Serialize(snapshot, Json) != JsonSerializer.Serialize(preview, Json)) throw new InvalidDataException("备份内容已改变，请重新选择。");
        if (File.Exists(Main) || File.Exists(Backup)) throw new IOException("需要全新的任务库。");
        // This folder is deleted in the finally block whether the restore succeeds or fails.
        var extraction = Directory.CreateTempSubdirectory("DallanixRestore-");
        IReadOnlyList<AttachmentSource> attachments = [];
        try
        {
            if (snapshot.Attachments is { Length: > 0 })
            {
                // leaveOpen is true because archiveStream belongs to the outer using statement.
                using var archive = new ZipArchive(archiveStream, ZipArchiveMode.Read, true);
                var entries = archive.Entries.ToLookup(entry => entry.FullName, StringComparer.OrdinalIgnoreCase);
                attachments = [.. snapshot.Attachments.Select(item =>
                {
                    string file = Path.Combine(extraction.FullName, item.Id.ToString("N"));
                    // ExtractToFile refuses to overwrite, and a missing or duplicated entry throws
                    // in SingleEntry.
                    SingleEntry(entries[$"attachments/{item.Id}"]).ExtractToFile(file);
                    using FileStream stream = File.OpenRead(file);
                    Verify(stream, item);
                    return new AttachmentSource(item.Id, file, item.OriginalFileName, item.ContentType, item.ByteCount);
                })];
            }
            // Attachment metadata is cleared because Save rebuilds it from the extracted sources,
            // and only tasks' references are kept. A null expected id passes because no manifest
            // exists yet.
            return Save(snapshot with { Attachments = [] }, null, attachments);
        }
        finally { try { extraction.Delete(true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
    }
    public string PreparePreview(Attachment attachment)
    {
        string name = attachment.OriginalFileName;
        // Rejects names that Windows would alter or refuse, such as "." and "..", names ending in
        // a space or dot, or names with invalid characters. Since path separators are invalid
        // characters, the name cannot reach outside the preview folder.
        if (name is "." or ".." || name.Length == 0 || !name.Equals(name.TrimEnd(' ', '.'), StringComparison.Ordinal) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new InvalidDataException("附件文件名无法在 Windows 打开。");
        using var input = File.OpenRead(AttachmentPath(attachment.Id)); Verify(input, attachment); input.Position = 0;
        // A new folder for each preview lets two attachments with the same file name be opened
        // side by side.
        string directory = Path.Combine(folder, "previews", Guid.NewGuid().ToString()); Directory.CreateDirectory(directory);
        string file = Path.Combine(directory, name);
        using FileStream output = File.Open(file, FileMode.CreateNew); input.CopyTo(output);
        return file;
    }
    private sealed class PortableTimestamp : JsonConverter<DateTimeOffset>
    {
        /// <summary>
        /// Accepts any timestamp that TryGetDateTimeOffset can parse, and throws a JsonException
        /// instead of returning a default value.
        /// </summary>
        public override DateTimeOffset Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) { if (!reader.TryGetDateTimeOffset(out var value)) throw new JsonException("任务时间戳无效。"); return value; }
        /// <summary>
        /// Writes UTC to whole seconds, so a local time of 10:30:15.25 at +08:00 is written as
        /// 02:30:15Z and the fraction is lost.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options) => writer.WriteStringValue(value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
    }
    private static ZipArchiveEntry SingleEntry(IEnumerable<ZipArchiveEntry> entries)
    {
        // Take(2) is enough to tell missing (0) from duplicated (2) without enumerating further.
        var found = entries.Take(2).ToArray(); if (found.Length != 1) throw new InvalidDataException("备份条目缺失或重复。"); return found[0];
    }
    private static void Verify(Stream stream, Attachment attachment)
    {
        // Checking the length first avoids hashing a file whose size is already wrong.
        if (stream.Length != attachment.ByteCount) throw new InvalidDataException("附件大小不符。");
        VerifyHash(stream, attachment);
    }
    private static void VerifyHash(Stream stream, Attachment attachment)
    {
        // HashData reads from the stream's current position, so callers pass fresh or rewound
        // streams. The comparison ignores case, so lowercase hashes from Save and uppercase hex
        // both match.
        if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(attachment.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("附件校验失败。");
    }
    private static Snapshot Read(byte[] bytes) { using var stream = new MemoryStream(bytes); return Decode(stream); }
    /// <summary>
    /// Required properties are checked in the raw JSON first, because deserialization would quietly
    /// give missing properties default values.
    /// </summary>
    private static Snapshot Decode(Stream stream) { using var document = JsonDocument.Parse(stream); if (document.RootElement.ValueKind is not JsonValueKind.Object || !document.RootElement.TryGetProperty("format", out _) || !document.RootElement.TryGetProperty("schemaVersion", out _) || !document.RootElement.TryGetProperty("datasetId", out _) || !document.RootElement.TryGetProperty("snapshotId", out _) || !document.RootElement.TryGetProperty("tasks", out _)) throw new InvalidDataException("备份清单缺少必要字段。"); var snapshot = JsonSerializer.Deserialize<Snapshot>(document.RootElement, Json) ?? throw new InvalidDataException(); Validate(snapshot); return snapshot; }
    private static void Validate(Snapshot snapshot)
    {
        if (snapshot.Format != "velsarel.tasks" || snapshot.SchemaVersion != 1 || snapshot.DatasetId == Guid.Empty || snapshot.SnapshotId == Guid.Empty || snapshot.Tasks is null) throw new InvalidDataException("任务清单格式无法读取。");
        var attachments = snapshot.Attachments ?? []; var tags = TaskTag.BuiltIn.Concat(snapshot.Tags ?? []).ToArray();
        // Sha256 must be exactly 64 hex characters. Tags include TaskTag.BuiltIn as well as the
        // snapshot's own tags, and each tag's color must be in TaskTag.Colors.
        if (attachments.Any(item => item is null || item.Id == Guid.Empty || item.ByteCount < 0 || string.IsNullOrWhiteSpace(item.OriginalFileName) || item.Sha256?.Length != 64 || !item.Sha256.All(Uri.IsHexDigit))
            || tags.Any(tag => tag is null || string.IsNullOrWhiteSpace(tag.Id) || string.IsNullOrWhiteSpace(tag.Name) || !TaskTag.Colors.Contains(tag.Color))
            || snapshot.Tasks.Any(task => task is null || string.IsNullOrWhiteSpace(task.Title) || task.Notes is null || task.Id == Guid.Empty)) throw new InvalidDataException("任务清单包含无法读取的条目。");
        var tagIds = tags.Select(tag => tag.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var attachmentIds = attachments.Select(attachment => attachment.Id).ToHashSet();
        // Tag ids are compared ignoring case, so a custom tag "Work" clashes with a built-in
        // "work". Every tag and attachment that a task references must resolve within this
        // snapshot.
        if (tagIds.Count != tags.Length || attachmentIds.Count != attachments.Length || snapshot.Tasks.Select(task => task.Id).Distinct().Count() != snapshot.Tasks.Length || !snapshot.Tasks.All(task => (task.TagIds ?? []).All(tagIds.Contains) && (task.AttachmentIds ?? []).All(attachmentIds.Contains))) throw new InvalidDataException("任务清单含有重复或失效的引用。");
    }
    /// <summary>
    /// Cleanup failures are swallowed so they never replace the exception that triggered the
    /// cleanup.
    /// </summary>
    private static void TryDelete(string path) { try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
}
