/*
 * Immutable task record for System.Text.Json, where unknown JSON properties land in Extensions and
 * are written back on serialization. Id, CreatedAt and UpdatedAt must be present in incoming JSON,
 * while instances built in code get a fresh Guid and UTC timestamps.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelsaRel.Core;

public sealed record TaskItem
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extensions { get; init; }

    [JsonRequired]
    public Guid Id { get; init; } = Guid.NewGuid();

    public required string Title { get; init; }

    public string Notes { get; init; } = "";

    public DateOnly? DueOn { get; init; }

    public DateOnly? PlannedOn { get; init; }

    public DateTimeOffset? ReminderAt { get; init; }

    public DateTimeOffset? CompletedAt { get; init; }

    public DateOnly? CompletedOn { get; init; }

    public string[] TagIds { get; init; } = [];

    public Guid[] AttachmentIds { get; init; } = [];

    [JsonRequired]
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;

    [JsonRequired]
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// A completed task never counts, whatever its dates.
    /// </summary>
    public bool IsToday(DateOnly today) =>
        CompletedAt is null && (DueOn == today || PlannedOn == today);

    /// <summary>
    /// Ignores case, and a null TagIds counts as no tags.
    /// </summary>
    public bool HasTag(string id) =>
        (this.TagIds ?? []).Contains(id, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the text before the earliest marker, or all of Notes when none occurs.
    /// </summary>
    public string FactualNotes() =>
        Notes.Split([
            "建议准备：",
            "Suggested checks:",
            "先前草稿（待核对）"
        ], 2, StringSplitOptions.None)[0];

    /// <summary>
    /// Important adds 2 and urgent adds 1, so both give 3.
    /// </summary>
    [JsonIgnore]
    public int Priority =>
        (HasTag(TaskTag.Important) ? 2 : 0) +
        (HasTag(TaskTag.Urgent) ? 1 : 0);
}
