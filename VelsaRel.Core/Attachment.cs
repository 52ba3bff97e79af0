/*
 * Metadata for an attachment, and the source a file is added from, whose byte count may be absent.
 */
namespace VelsaRel.Core;

public sealed record Attachment(
    Guid Id,
    string OriginalFileName,
    string ContentType,
    long ByteCount,
    string Sha256);

public sealed record AttachmentSource(
    Guid Id,
    string Path,
    string Name,
    string ContentType,
    long? ByteCount = null);
