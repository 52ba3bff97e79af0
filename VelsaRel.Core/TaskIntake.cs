/*
 * Turns one or more user sentences into a TaskItem by splitting them into clauses, sorting each
 * clause into a plan, deadline, reminder, notes or label role with shared regex cues, and
 * resolving Chinese date and hour words against a caller-supplied today. Draft builds the first
 * task, and ExplicitTags maps named labels to known tag ids. DirectCapture files model replies
 * into the notes and moves values unchanged from the earlier task into a review section.
 * ApplyEdits accepts a model's field edits only where the user's instruction yields the same
 * value, and Edit applies plain instructions directly. Day and Reminder are the parsers every path
 * ends in.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace VelsaRel.Core;

public static class TaskIntake
{
    const string DayPrefix = @"(?:\d{4}-\d{2}-\d{2}|(?:\d{4}年)?\d{1,2}月\d{1,2}[日号]?|大后天|后天|明天|明早|今天|今晚|(?:下|本)?(?:周|星期)[一二三四五六日天])";
    /// <summary>
    /// A plan clause either starts with a date phrase followed by a start verb, as in 明天先做, or
    /// names a date after 安排到, 安排在 or 计划在.
    /// </summary>
    const string PlanCue = @$"^(?:{DayPrefix}\s*(?:先做|先处理|开始做|开始处理|开始准备|动手)|(?:安排到|安排在|计划在)\s*{DayPrefix})";
    const string LabelCue = @"(?:加上|加个|打上|添加|补上)\s*(?:标签\s*[：:]?\s*)?([^，,。.!！；;\r\n]+?)标签(?=$|[，,。.!！；;\r\n])|(?:标签(?:为|是)?|标为|标记为|标成)\s*[：:]?\s*([^。.!！；;\r\n]+)";
    const string NotesCue = @"^备注(?:写上|加上|写成|写为|写|是|为|[:：])\s*(.+)$";

    public static TaskItem Draft(string input, DateOnly today, IntakeTurn? turn = null, IEnumerable<string>? evidence = null)
    {
        var statements = (evidence ?? [input]).ToArray();
        var clauses = statements.SelectMany(Clauses).ToArray();
        var planDates = clauses.Where(IsPlan).Select(source => Day(source, today)).OfType<DateOnly>().Distinct().ToArray();
        var deadlines = clauses.Where(source => !IsPlan(source)).Select(source => Deadline(source, today)).OfType<DateOnly>().Distinct().ToArray();
        // Any ambiguity, such as two distinct deadlines or one clause with two date phrases, makes
        // the draft compound: the title becomes all statements joined, and no deadline, plan date
        // or reminder is set. A 备注 clause may mention several dates without this effect.
        var compound = deadlines.Length > 1 || planDates.Length > 1 || clauses.Any(source => !Regex.IsMatch(source, NotesCue) && Regex.Matches(source, DayPrefix).Count > 1);
        var singleDeadline = compound || deadlines.Length != 1 ? default(DateOnly?) : deadlines[0];
        var reminderIndex = Array.FindLastIndex(clauses, source => source.Contains("提醒"));
        var reminderSource = reminderIndex < 0 ? "" : clauses[reminderIndex];
        // A reminder clause with no readable time borrows the next clause when that clause is only
        // a time. For example, 提醒我，下午3点 becomes 提醒我，下午3点, which Reminder reads as 15:00.
        if (reminderIndex >= 0 && Reminder(reminderSource, today) is null
            && reminderIndex + 1 < clauses.Length
            && Regex.IsMatch(clauses[reminderIndex + 1],
                @"^(?:上午|下午|晚上|凌晨)?[零一二三四五六七八九十两\d]{1,3}(?:[:：]\d{2}|点(?:半|\d{1,2}分?)?)$"))
            reminderSource += $"，{clauses[reminderIndex + 1]}";
        var reminder = compound ? default(DateTimeOffset?)
            : Reminder(reminderSource, Day(reminderSource, today) ?? singleDeadline ?? today);
        var title = compound ? string.Join("，", statements)
            : string.IsNullOrWhiteSpace(turn?.Title) ? LocalTitle(input) : turn!.Title.Trim();
        // Model notes survive only as lines copied verbatim from the user's statements and not
        // equal to the title. Explicit 备注 text is then added, and exact duplicates are dropped.
        var notes = (turn?.Notes ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(note => note != title && statements.Any(source => source.Contains(note, StringComparison.Ordinal)))
            .Concat(clauses.Select(source => Regex.Match(source, NotesCue))
                .Where(match => match.Success)
                .Select(match => match.Groups[1].Value.Trim()))
            .Distinct(StringComparer.Ordinal).ToList();

        // A task with a title but no deadline, no plan date and no reminder on a later day is
        // planned for today.
        var plannedToday = !compound && planDates.Length == 0 && title.Length > 0 && singleDeadline is null && (reminder is null || DateOnly.FromDateTime(reminder.Value.LocalDateTime) == today);
        return new TaskItem { Title = title, DueOn = singleDeadline, PlannedOn = compound || planDates.Length != 1 ? (plannedToday ? today : null) : planDates[0], ReminderAt = reminder, Notes = string.Join("\n", notes) };
    }

    public static string[] ExplicitTags(IEnumerable<string> statements, IEnumerable<TaskTag> knownTags)
    {
        // Group 1 holds the 加上X标签 form and group 2 the 标签为X form. Each label list is split on 、,
        // commas and 和 before case-insensitive matching against tag names.
        var labels = statements.SelectMany(statement => Regex.Matches(statement, LabelCue)
                .Select(match => match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value))
            .SelectMany(source => source.Split(['、', '，', ',', '和'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return [.. knownTags.Where(tag => labels.Contains(tag.Name)).Select(tag => tag.Id)];
    }

    public static TaskItem DirectCapture(TaskItem item, TaskItem original, IEnumerable<string> replies,
        IEnumerable<TaskTag> tags)
    {
        var modelNotes = replies.Where(reply => !string.IsNullOrWhiteSpace(reply)).ToArray();
        // The result's notes are the item's factual notes, then each non-blank model reply, and
        // finally the review section. Entries are separated by blank lines.
        var notes = new List<string> { item.FactualNotes().Trim() };
        notes.AddRange(modelNotes);
        notes = [.. notes.Where(note => note.Length > 0)];

        var drafts = new List<string>();
        // Review text already present after the marker is kept first, so earlier unconfirmed
        // values accumulate rather than being lost.
        var parts = item.Notes.Split("先前草稿（待核对）", 2, StringSplitOptions.None);
        if (parts.Length == 2 && !string.IsNullOrWhiteSpace(parts[1])) drafts.Add(parts[1].Trim());

        // Only when the model replied does a due date, reminder or tag that equals the original's
        // move to the review list and leave the live fields.
        if (modelNotes.Length > 0)
        {
            if (item.DueOn is { } due && item.DueOn == original.DueOn)
            {
                drafts.Add($"截止日期：{due:yyyy-MM-dd}");
                item = item with { DueOn = null };
            }
            if (item.ReminderAt is { } reminder && item.ReminderAt == original.ReminderAt)
            {
                drafts.Add($"提醒时间：{reminder.ToLocalTime():yyyy-MM-dd HH:mm}");
                item = item with { ReminderAt = null };
            }
            var earlier = tags.Where(tag => item.HasTag(tag.Id) && original.HasTag(tag.Id)).ToArray();
            if (earlier.Length > 0)
            {
                drafts.Add($"标签：{string.Join("、", earlier.Select(tag => tag.Name))}");
                item = item with
                {
                    TagIds = [.. (item.TagIds ?? []).Where(id => earlier.All(tag => !id.Equals(tag.Id, StringComparison.OrdinalIgnoreCase)))]
                };
            }
        }
        if (drafts.Count > 0) notes.Add($"先前草稿（待核对）\n{string.Join("\n", drafts)}");
        return item with { Notes = string.Join("\n\n", notes) };
    }

    /// <summary>
    /// ASCII '.' is not a separator, so only the listed punctuation and newlines split clauses.
    /// </summary>
    static string[] Clauses(string source) =>
        source.Split(['，', ',', '。', '；', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    static bool IsPlan(string clause) =>
        Regex.IsMatch(clause, PlanCue) && !Regex.IsMatch(clause, "提醒|截止|到期|最晚|最迟");

    static DateOnly? Deadline(string clause, DateOnly today)
    {
        // Notes and label clauses never supply a deadline. A reminder clause supplies one only
        // when it also says 截止, 到期, 最晚 or 最迟.
        if (Regex.IsMatch(clause, NotesCue) || Regex.IsMatch(clause, @"^(?:加上|加个|打上|添加|标签|标为)"))
            return null;
        return clause.Contains("提醒") && !Regex.IsMatch(clause, "截止|到期|最晚|最迟") ? null : Day(clause, today);
    }

    static string LocalTitle(string input)
    {
        // The title comes from the first clause that is not a bare plan cue, a notes clause, a
        // deadline lead-in or a label instruction. If none qualifies, the whole input is used.
        var operation = Clauses(input).FirstOrDefault(clause => !Regex.IsMatch(clause, $"{PlanCue}$")
            && !Regex.IsMatch(clause, NotesCue)
            && !Regex.IsMatch(clause, @"^(?:截止(?:日(?:期)?)?|到期|加上|加个|打上|添加|补上|标签)(?:[:：\s]|$)|^(?:加上|加个|打上|添加|补上).+标签$|^(?:标签(?:为|是)|标为|标记为|标成)")) ?? input.Trim();
        // Remove the date phrase only at its extracted position; the body can mention the same weekday.
        operation = Regex.Replace(operation, @$"^{DayPrefix}\s*(?:上午|下午|晚上|凌晨|中午)?\s*", "");
        // This drops a leading time and 提醒我. For example, 明天下午3点提醒我交报告 loses 明天下午 in the previous
        // step and 3点提醒我 here, leaving 交报告.
        operation = Regex.Replace(operation,
            @"^(?:(?:上午|下午|晚上|凌晨|中午)\s*)?(?:(?:[一二三四五六七八九十两\d]{1,3})(?:[:：]\d{2}|[点时](?:半|\d{1,2}分?)?)\s*)?提醒我\s*", "");
        operation = operation.Trim(' ', '，', ',', '。', '：', ':');
        return operation.Length != 0 ? operation : input.Trim();
    }

    public static TaskItem ApplyEdits(TaskItem item, string instruction, DateOnly today, IReadOnlyList<IntakeEdit> changes)
    {
        // There must be one to four changes, none null and no field repeated, or nothing is
        // applied. Because item is local, a throw part-way also returns nothing.
        if (changes.Count is < 1 or > 4 || changes.Any(change => change is null) ||
            changes.Select(change => change.Field).Distinct().Count() != changes.Count)
            throw new InvalidDataException("模型返回重复或不完整的修改。");
        foreach (var change in changes)
        {
            var value = change.Value?.Trim();
            // clear is accepted only with an empty value, and set only with a non-blank one. Any
            // other combination reaches the throwing default arm.
            var clear = change.Operation == "clear" && string.IsNullOrEmpty(value);
            var set = change.Operation == "set" && !string.IsNullOrWhiteSpace(value);
            item = (change.Field, clear, set) switch
            {
                ("title", false, true) => item with { Title = value! },
                ("notes", false, true) => item with { Notes = value! },
                ("notes", true, _) => item with { Notes = "" },
                ("deadline", true, _) => item with { DueOn = null },
                ("deadline", false, true) when Day(instruction, today) is { } date && date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) == value => item with { DueOn = date },
                ("reminder", true, _) => item with { ReminderAt = null },
                ("reminder", false, true) when Reminder(instruction, Day(instruction, today) ?? item.DueOn ?? today) is { } at => item with { ReminderAt = at },
                _ => throw new InvalidDataException("模型返回的修改无法核对。")
            };
        }
        return item;
    }

    public static TaskItem Edit(TaskItem task, string input, DateOnly today)
    {
        // The text after 改成, 改为, 设为 or a colon is taken as-is, so an empty remainder sets an empty
        // title or empty notes.
        var direct = Regex.Match(input, "^(?:把)?(标题|备注)(?:改成|改为|设为|[:：])\\s*(.*)$");
        if (direct.Success)
            return direct.Groups[1].Value == "标题"
                ? task with { Title = direct.Groups[2].Value.Trim() }
                : task with { Notes = direct.Groups[2].Value.Trim() };
        if (input.Contains("清除提醒") || input.Contains("取消提醒")) return task with { ReminderAt = null };
        if (input.Contains("清除截止") || input.Contains("取消截止")) return task with { DueOn = null };
        var date = Day(input, today);
        // Any input mentioning 提醒 only touches the reminder. When no single time is readable, the
        // task comes back unchanged instead of receiving a due date.
        if (input.Contains("提醒"))
        {
            if (Reminder(input, date ?? task.DueOn ?? today) is not { } reminder) return task;
            return task with { ReminderAt = reminder };
        }
        return date is null ? task : task with { DueOn = date };
    }

    public static DateOnly? Day(string input, DateOnly today)
    {
        var numeric = Regex.Match(input, @"(?<!\d)\d{4}-\d{2}-\d{2}(?!\d)");
        // A well-formed but impossible numeric date returns null without trying the later forms.
        if (numeric.Success)
            return DateOnly.TryParseExact(numeric.Value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;
        var chinese = Regex.Match(input, @"(?:(\d{4})年)?(\d{1,2})月(\d{1,2})[日号]?");
        if (chinese.Success)
        {
            // Without an explicit year, today's year is used even if that month and day have
            // already passed.
            var year = chinese.Groups[1].Success ? int.Parse(chinese.Groups[1].Value) : today.Year;
            return DateOnly.TryParseExact($"{year:D4}-{int.Parse(chinese.Groups[2].Value):D2}-{int.Parse(chinese.Groups[3].Value):D2}",
                "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : null;
        }
        // 大后天 is checked before 后天 because 后天 is contained in it.
        if (input.Contains("大后天")) return today.AddDays(3);
        if (input.Contains("后天")) return today.AddDays(2);
        if (input.Contains("明天") || input.Contains("明早")) return today.AddDays(1);
        if (input.Contains("今天") || input.Contains("今晚")) return today;
        // Match both intervening and following words: “这周五前” and “周五前”.
        var weekday = Regex.Match(input, @"(下|本)?(?:周|星期)([一二三四五六日天])");
        if (!weekday.Success) return null;
        // Index 0 (日) and 7 (天) both map to Sunday as 0. The next two lines convert both target
        // and today to Monday-based indexes.
        var target = "日一二三四五六天".IndexOf(weekday.Groups[2].Value[0]) % 7;
        var current = ((int)today.DayOfWeek + 6) % 7;
        var offset = (target + 6) % 7 - current;
        // For example, on a Wednesday 周一 gives offset -2, which becomes +5, the coming Monday. 本周一
        // keeps -2, the Monday just past, and 下周五 gives 2 + 7 = 9.
        if (weekday.Groups[1].Value == "下" || offset < 0 && weekday.Groups[1].Value != "本") offset += 7;
        return today.AddDays(offset);
    }

    static DateTimeOffset? Reminder(string input, DateOnly date)
    {
        if (!input.Contains("提醒") || new[] { "不要提醒", "不提醒", "不用提醒", "取消提醒", "无需提醒" }.Any(input.Contains)) return null;
        var matches = Regex.Matches(input, "(?<!\\d)([0-9]{1,2}|[一二三四五六七八九十两]{1,3})(?:[:：]([0-9]{2})|[点時时](?:([0-9]{1,2})分?|([半]))?)");
        // Zero or several time expressions make the reminder ambiguous, so none is produced.
        if (matches.Count != 1) return null;
        var match = matches[0];
        var hour = Hour(match.Groups[1].Value);
        // Minutes are 30 for 半, otherwise the digits after a colon or after 点. Only one of those
        // groups can match, so their concatenation is that one value, or 0 when both are empty.
        var minute = match.Groups[4].Success ? 30 : int.TryParse(match.Groups[2].Value + match.Groups[3].Value, out var parsed) ? parsed : 0;
        if (hour is < 0 or > 23 || minute > 59) return null;
        // Evening words shift morning hours. For example, 下午3点半 becomes 15:30. 中午 is not in the
        // list, so 中午12点 stays 12:00.
        if (hour < 12 && new[] { "下午", "晚上", "晚间", "傍晚", "今晚" }.Any(input.Contains)) hour += 12;
        var local = date.ToDateTime(new TimeOnly(hour, minute));
        // A local time skipped by a daylight-saving change yields no reminder.
        return TimeZoneInfo.Local.IsInvalidTime(local) ? null : new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local));
    }

    static int Hour(string value)
    {
        if (int.TryParse(value, out var number)) return number;
        if (value == "两") return 2;
        // An unreadable single character gives -1, which Reminder rejects as out of range.
        if (value.Length == 1) return value == "十" ? 10 : "零一二三四五六七八九".IndexOf(value[0]);
        var separator = value.IndexOf('十');
        if (separator is < 0 or > 1) return -1;
        // 十 must be the first or second character. 十五 reads as 1×10+5 = 15, 二十 as 20 and 二十三 as
        // 23. Any unreadable digit gives -1.
        var tens = separator == 0 ? 1 : "零一二三四五六七八九".IndexOf(value[0]);
        var ones = value.Length == separator + 1 ? 0 : "零一二三四五六七八九".IndexOf(value[separator + 1]);
        return tens >= 0 && ones >= 0 ? tens * 10 + ones : -1;
    }
}
