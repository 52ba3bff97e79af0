/*
 * Picks a few unfinished tasks not already set for today and scores each by due date, tags,
 * focus-word matches and handoff cues; For filters and limits the list while Rank scores one task
 * and picks its reason.
 */
namespace VelsaRel.Core;

public static class Recommendations
{
    public static IEnumerable<Recommendation> For(IEnumerable<TaskItem> tasks, DateOnly today, string focus)
    {
        var all = tasks.ToArray();
        var active = all.Count(task => task.IsToday(today));
        var words = focus.Split([' ', '，', '、', '；', ',', ';', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(word => word.Length >= 2).ToArray();
        // The more tasks already set for today, the fewer suggestions: 0–3 gives 3, 4–6 gives 2,
        // and 7 or more gives 1.
        var limit = active < 4 ? 3 : active < 7 ? 2 : 1;
        return all.Where(task => task.CompletedAt is null && !task.IsToday(today)).Select(task => Rank(task, today, words))
            .Where(item => item.score > 0).OrderByDescending(item => item.score).Take(limit).Select(item => item.recommended);
    }

    private static (int score, Recommendation recommended) Rank(TaskItem task, DateOnly today, string[] words)
    {
        var tomorrow = task.DueOn == today.AddDays(1);
        var overdue = task.PlannedOn < today;
        var important = task.HasTag("builtin:important");
        var urgent = task.HasTag("builtin:urgent");
        var text = task.Title + "\n" + task.FactualNotes();
        var focused = words.FirstOrDefault(word => text.Contains(word, StringComparison.OrdinalIgnoreCase));
        var cancel = new[] { "取消", "不需要", "无需", "不用", "不必", "不发", "不交", "不给", "不请" };
        var handoff = new[]
        {
            "需要交给法务", "需要发给法务", "需提交给法务", "请法务审核",
            "请对方审核", "请对方签字", "需要对方确认", "需要对方回复"
        };
        // Any cancel cue anywhere in the text turns off the handoff check; otherwise a clause that
        // begins with a handoff cue marks the task as awaiting.
        var awaiting = !cancel.Any(text.Contains)
            && text.Split(['\n', '，', '。', '；', ',', ';']).Any(clause => handoff.Any(cue => clause.TrimStart().StartsWith(cue, StringComparison.Ordinal)));
        var score = (tomorrow ? 4 : 0) + (important ? 3 : 0) + (urgent ? 2 : 0) + (overdue ? 1 : 0) + (focused is null ? 0 : 3);
        var reason = focused is not null ? $"与你近期关注的「{focused}」有关"
            : awaiting ? "需要留出审核或交接时间"
            : tomorrow ? "明天到期" : important ? "已标为重要" : urgent ? "已标为紧急" : "之前安排过，仍未完成";
        // The awaiting bonus applies only to tasks that already score, so a handoff alone never
        // qualifies; a task due tomorrow, marked important and awaiting a handoff scores 4+3+2=9.
        return (score + (score > 0 && awaiting ? 2 : 0), new Recommendation(task, reason));
    }
}
