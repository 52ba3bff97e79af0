/*
 * Finds tags that recur in recently completed tasks and checks a proposed focus topic against the
 * tasks it cites; VerifyProposal's Sources are 1-based indices into the list it is given.
 */
namespace VelsaRel.Core;

public sealed record Snapshot
{
    /// <summary>
    /// The state before anything is loaded: no tasks, tags or attachments.
    /// </summary>
    public static Snapshot Empty { get; } = new();
    [System.Text.Json.Serialization.JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Extensions { get; init; }
    public string Format { get; init; } = "velsarel.tasks";
    public int SchemaVersion { get; init; } = 1;
    public Guid DatasetId { get; init; } = Guid.NewGuid();
    public Guid SnapshotId { get; init; } = Guid.NewGuid();
    public TaskItem[] Tasks { get; init; } = System.Array.Empty<TaskItem>();
    public TaskTag[] Tags { get; init; } = System.Array.Empty<TaskTag>();
    public Attachment[] Attachments { get; init; } = System.Array.Empty<Attachment>();
}

public sealed record Recommendation(TaskItem Task, string Reason);

public sealed record FocusCandidate(TaskTag Tag, TaskItem[] Evidence);

public sealed record FocusProposal(string Topic, int[] Sources);

public static class RecentFocus
{
    public static IEnumerable<FocusCandidate> Suggest(Snapshot snapshot, DateOnly today)
    {
        // Both bounds are inclusive, so the window covers 31 days: today and the 30 before it.
        var earliest = today.AddDays(-30);
        var recent = snapshot.Tasks.Where(task =>
            task.CompletedAt is { } && task.CompletedOn >= earliest && task.CompletedOn <= today).ToArray();
        // A tag needs at least two recent tasks to qualify; the three best-supported are kept, and
        // ties keep the Tags order because the sort is stable.
        return (snapshot.Tags ?? System.Array.Empty<TaskTag>()).Select(tag => new FocusCandidate(
                tag,
                recent.Where(task => task.HasTag(tag.Id)).ToArray()))
            .Where(candidate => candidate.Evidence.Length >= 2)
            .OrderByDescending(candidate => candidate.Evidence.Length)
            .Take(3);
    }

    public static TaskItem[]? VerifyProposal(FocusProposal proposal, IReadOnlyList<TaskItem> items)
    {
        var topic = proposal.Topic?.Trim();
        // Any failed rule yields null: the trimmed topic must be 2–24 characters with no control
        // characters or list separators, and Sources must hold 2–5 distinct indices within the
        // list.
        if (topic is null || topic.Length is < 2 or > 24 || topic.Any(char.IsControl)
            || topic.IndexOfAny(['、', ',', '，', ';', '；']) >= 0
            || proposal.Sources is not { Length: >= 2 and <= 5 } sources
            || sources.Distinct().Count() != sources.Length
            || sources.Any(index => index < 1 || index > items.Count)) return null;
        var selected = sources.Select(index => items[index - 1]).ToArray();
        // Every cited task must contain the topic, ignoring case, in its title or notes; one miss
        // rejects the whole proposal.
        return selected.All(task => (task.Title + "\n" + task.FactualNotes())
            .Contains(topic, StringComparison.OrdinalIgnoreCase)) ? selected : null;
    }
}
