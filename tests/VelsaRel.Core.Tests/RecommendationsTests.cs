/*
 * Today's recommendations, recent-focus suggestions and proposals, and the task rules they rest on.
 */
using VelsaRel.Core;

namespace VelsaRel.Core.Tests;

public class RecommendationsTests
{
    /// <summary>
    /// Fixed day that every relative date is measured from. `Done` sets `CompletedOn` by offsetting
    /// from it, while `CompletedAt` still takes the real clock.
    /// </summary>
    static readonly DateOnly Today = new(2026, 12, 16);

    /// <summary>
    /// Builds an uncompleted task with no dates, so only its tags and title can make it a
    /// candidate.
    /// </summary>
    static TaskItem Open(string title, params string[] tags) => new() { Title = title, TagIds = tags };

    /// <summary>
    /// `daysAgo` of 0 means the task was completed on `Today` itself.
    /// </summary>
    static TaskItem Done(string title, int daysAgo, params string[] tags) =>
        new() { Title = title, TagIds = tags, CompletedAt = DateTimeOffset.UtcNow, CompletedOn = Today.AddDays(-daysAgo) };

    [Fact]
    public void ForLimitsSuggestionsByTodaysCount()
    {
        // Two important and two urgent tasks, none of them planned, so every one of them is a
        // candidate.
        TaskItem[] candidates = [Open("甲", TaskTag.Important), Open("乙", TaskTag.Important), Open("丙", TaskTag.Urgent), Open("丁", TaskTag.Urgent)];
        // With nothing on today's list, three suggestions come back from four candidates.
        Assert.Equal(3, Recommendations.For(candidates, Today, "").Count());
        // Tasks with `PlannedOn` equal to `Today` count toward today's load and are not candidates
        // themselves.
        var planned = Enumerable.Range(0, 4).Select(index => new TaskItem { Title = $"今天{index}", PlannedOn = Today });
        // Four tasks already planned for today lower the cap from 3 to 2, and seven lower it to 1.
        Assert.Equal(2, Recommendations.For([.. candidates, .. planned], Today, "").Count());
        var busy = Enumerable.Range(0, 7).Select(index => new TaskItem { Title = $"今天{index}", PlannedOn = Today });
        var only = Assert.Single(Recommendations.For([.. candidates, .. busy], Today, ""));
        // The one survivor carries the important reason, so an important task ranks ahead of the
        // urgent-only ones.
        Assert.Equal("已标为重要", only.Reason);
    }

    [Fact]
    public void ForNamesTheFocusWordAndSkipsTodayAndDoneTasks()
    {
        // Only the first task can qualify. The second is already planned today, the third is done,
        // and the fourth has neither a tag nor a focus word.
        TaskItem[] tasks =
        [
            Open("布置摄影展"),
            Open("摄影展海报") with { PlannedOn = Today },
            Done("摄影展选片", 1),
            Open("交电费")
        ];
        // Focus words are split on `、`. The `x` entry matches nothing, and the reason quotes the
        // word that did match.
        var recommendation = Assert.Single(Recommendations.For(tasks, Today, "摄影展、x"));
        Assert.Equal("布置摄影展", recommendation.Task.Title);
        Assert.Equal("与你近期关注的「摄影展」有关", recommendation.Reason);
    }

    [Fact]
    public void ForGivesTheHandoffBonusOnlyToATaskThatAlreadyScores()
    {
        // Has a handoff cue but no tag, so it scores nothing and is left out entirely.
        var handoffOnly = Open("合同，需要交给法务");
        var important = Open("预算", TaskTag.Important);
        var importantHandoff = Open("协议，请对方签字", TaskTag.Important);
        var ranked = Recommendations.For([handoffOnly, important, importantHandoff], Today, "").ToArray();
        // The handoff bonus lifts the important handoff task above the plain important one.
        Assert.Equal([importantHandoff, important], ranked.Select(item => item.Task));
        // When the bonus applies, the handoff reason replaces the importance reason.
        Assert.Equal("需要留出审核或交接时间", ranked[0].Reason);
        // A cancel cue anywhere turns the handoff off.
        var cancelled = Open("协议，请对方签字，后来取消了", TaskTag.Important);
        Assert.Equal("已标为重要", Assert.Single(Recommendations.For([cancelled], Today, "")).Reason);
    }

    [Fact]
    public void SuggestKeepsTheThreeBestTagsWithTwoTasksInTheWindow()
    {
        // Five tags, but only tasks completed inside the recent window count as evidence.
        TaskTag[] tags = [new("a", "摄影", "blue"), new("b", "健身", "green"), new("c", "读书", "red"), new("d", "旅行", "pink"), new("e", "烹饪", "orange")];
        var snapshot = new Snapshot
        {
            Tags = tags,
            Tasks =
            [
                Done("1", 0, "a"), Done("2", 5, "a"), Done("3", 30, "a"),
                Done("4", 1, "b"), Done("5", 2, "b"),
                Done("6", 3, "c"),
                Done("7", 4, "d"), Done("8", 31, "d"),
                Done("9", 6, "e"), Done("10", 7, "e"), Open("11", "c")
            ]
        };
        var suggested = RecentFocus.Suggest(snapshot, Today).ToArray();
        // `a` leads with three tasks. `b` and `e` each have two, and `c` and `d` fall short.
        Assert.Equal(["a", "b", "e"], suggested.Select(candidate => candidate.Tag.Id));
        Assert.Equal(3, suggested[0].Evidence.Length);
    }

    [Fact]
    public void VerifyProposalChecksEachRule()
    {
        // Indices in a proposal are 1-based. The third item matches through its notes, not its
        // title.
        TaskItem[] items = [Open("摄影展布展"), Open("摄影展海报"), Open("交电费") with { Notes = "摄影展门票" }, Open("买菜")];
        // Surrounding spaces on the word are trimmed before matching.
        Assert.Equal([items[0], items[2]], RecentFocus.VerifyProposal(new(" 摄影展 ", [1, 3]), items)!);
        // A one-character word is refused, even though both picked items contain it.
        Assert.Null(RecentFocus.VerifyProposal(new("展", [1, 2]), items));
        // A word containing the `、` separator is refused.
        Assert.Null(RecentFocus.VerifyProposal(new("摄影展、海报", [1, 2]), items));
        // A single index is refused, and so are a repeated index, an index past the four items,
        // and an item that lacks the word.
        Assert.Null(RecentFocus.VerifyProposal(new("摄影展", [1]), items));
        Assert.Null(RecentFocus.VerifyProposal(new("摄影展", [1, 1]), items));
        Assert.Null(RecentFocus.VerifyProposal(new("摄影展", [1, 5]), items));
        Assert.Null(RecentFocus.VerifyProposal(new("摄影展", [1, 4]), items));
    }

    [Fact]
    public void TaskRulesForTodayPriorityAndFactualNotes()
    {
        // A due date of today is enough for `IsToday`; so is a planned date, unless the task is
        // done.
        Assert.True(new TaskItem { Title = "x", DueOn = Today }.IsToday(Today));
        Assert.False((Done("x", 0) with { PlannedOn = Today }).IsToday(Today));
        // Both tags give priority 3; the urgent tag alone gives 1.
        Assert.Equal(3, Open("x", TaskTag.Important, "BUILTIN:URGENT").Priority);
        Assert.Equal(1, Open("x", TaskTag.Urgent).Priority);
        // Text is kept up to the suggestion line, with its trailing newline. The suggestion and
        // the prior-draft section are dropped.
        Assert.Equal("事实\n", new TaskItem { Title = "x", Notes = "事实\n建议准备：带伞\n先前草稿（待核对）" }.FactualNotes());
    }
}
