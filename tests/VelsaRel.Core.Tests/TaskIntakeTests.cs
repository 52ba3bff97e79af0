/*
 * TaskIntake: drafting a task from text, tags named in it, direct capture, the model's checked
 * edits, plain edits and the date parser, all against a fixed Wednesday.
 */
using VelsaRel.Core;

namespace VelsaRel.Core.Tests;

public class TaskIntakeTests
{
    /// <summary>
    /// Relative words resolve against this Wednesday, so 明天 is December 17 and 下周五 is December 25.
    /// </summary>
    static readonly DateOnly Today = new(2026, 12, 16);

    [Fact]
    public void DraftReadsADeadlineAndKeepsItOffToday()
    {
        // The deadline clause becomes `DueOn` and is cut from the title. With a deadline present,
        // no planned day is set.
        var item = TaskIntake.Draft("交季度报告，截止12月18日", Today);
        Assert.Equal("交季度报告", item.Title);
        Assert.Equal(new DateOnly(2026, 12, 18), item.DueOn);
        Assert.Null(item.PlannedOn);
    }

    [Fact]
    public void DraftReadsAPlanCueAsThePlannedDay()
    {
        // A plan cue such as 先做 sets the planned day instead of the due date.
        var item = TaskIntake.Draft("明天先做预算表", Today);
        Assert.Equal(new DateOnly(2026, 12, 17), item.PlannedOn);
        Assert.Null(item.DueOn);
    }

    [Fact]
    public void DraftWithTwoDeadlinesIsCompoundAndSetsNoDates()
    {
        // Two deadline phrases make the text compound. The whole sentence becomes the title, and
        // no due date, planned day or reminder is set, even though a time is given.
        var item = TaskIntake.Draft("周五交报告，下周一交预算，提醒我下午3点", Today);
        Assert.Equal("周五交报告，下周一交预算，提醒我下午3点", item.Title);
        Assert.Null(item.DueOn);
        Assert.Null(item.PlannedOn);
        Assert.Null(item.ReminderAt);
    }

    [Fact]
    public void DraftReminderBorrowsTheNextClauseTimeOnTheDeadline()
    {
        // The reminder clause has no time, so it takes 下午3点 from the following clause and places
        // it on the due day: December 17 at 15:00.
        var item = TaskIntake.Draft("明天交报告，提醒我，下午3点", Today);
        Assert.Equal(new DateOnly(2026, 12, 17), item.DueOn);
        // `ReminderAt` carries an offset; comparing its local time keeps the check independent of
        // the machine's zone.
        Assert.Equal(new DateTime(2026, 12, 17, 15, 0, 0), item.ReminderAt!.Value.LocalDateTime);
    }

    [Fact]
    public void DraftWithoutDatesIsPlannedTodayAndKeepsANotesClause()
    {
        // With no date at all, the task is planned for today. The 备注 clause supplies the notes but
        // stops at the next comma, so 别买错 is dropped.
        var item = TaskIntake.Draft("买咖啡豆，备注：要中度烘焙，别买错", Today);
        Assert.Equal("买咖啡豆", item.Title);
        Assert.Equal("要中度烘焙", item.Notes);
        Assert.Equal(Today, item.PlannedOn);
    }

    [Fact]
    public void DraftKeepsOnlyModelNotesCopiedFromTheUser()
    {
        // The model's title is accepted as given. Its notes are filtered line by line, keeping
        // only lines that appear in the user's own text.
        var turn = new IntakeTurn("draft", Title: "采购咖啡豆", Notes: "要中度烘焙\n记得带会员卡\n采购咖啡豆");
        var item = TaskIntake.Draft("买咖啡豆，要中度烘焙", Today, turn);
        Assert.Equal("采购咖啡豆", item.Title);
        Assert.Equal("要中度烘焙", item.Notes);
    }

    [Fact]
    public void ExplicitTagsMapsBothLabelFormsToKnownIds()
    {
        TaskTag[] known = [.. TaskTag.BuiltIn, new("work", "工作", "blue"), new("home", "家务", "green")];
        // Both label forms resolve: `标签为X、Y` and `加上X标签`. Labels map to ids from `known`, such as
        // `work`.
        Assert.Equal([TaskTag.Important, TaskTag.Urgent], TaskIntake.ExplicitTags(["整理发票，标签为重要、紧急"], known));
        Assert.Equal(["work"], TaskIntake.ExplicitTags(["写周报，加上工作标签"], known));
        // Tag words in an ordinary sentence, without a label form, yield no tags.
        Assert.Empty(TaskIntake.ExplicitTags(["工作很重要"], known));
    }

    [Fact]
    public void DirectCaptureMovesUnchangedValuesUnderReview()
    {
        // The reminder uses the local offset so that it is written back as 15:00 in the notes.
        var reminder = new DateTimeOffset(new DateTime(2026, 12, 17, 15, 0, 0), TimeZoneInfo.Local.GetUtcOffset(new DateTime(2026, 12, 17, 15, 0, 0)));
        var original = new TaskItem { Title = "交报告", Notes = "第三季度", DueOn = new(2026, 12, 18), ReminderAt = reminder, TagIds = [TaskTag.Important] };
        // Passing the same task as both arguments means no field was changed. Because a reply is
        // non-blank, the due date, reminder and tags move into a prior-draft block in the notes,
        // and the fields themselves are cleared. Blank replies are skipped.
        var item = TaskIntake.DirectCapture(original, original, ["", "顺便带上U盘"], TaskTag.BuiltIn);
        Assert.Null(item.DueOn);
        Assert.Null(item.ReminderAt);
        Assert.Empty(item.TagIds);
        Assert.Equal("第三季度\n\n顺便带上U盘\n\n先前草稿（待核对）\n截止日期：2026-12-18\n提醒时间：2026-12-17 15:00\n标签：重要", item.Notes);
    }

    [Fact]
    public void DirectCaptureWithoutRepliesKeepsTheFields()
    {
        var original = new TaskItem { Title = "交报告", DueOn = new(2026, 12, 18), TagIds = [TaskTag.Important] };
        // A whitespace-only reply counts as no reply, so the fields stay in place.
        var item = TaskIntake.DirectCapture(original, original, [" "], TaskTag.BuiltIn);
        Assert.Equal(original.DueOn, item.DueOn);
        Assert.Equal(original.TagIds, item.TagIds);
    }

    [Fact]
    public void ApplyEditsAcceptsOnlyWhatTheInstructionYields()
    {
        var task = new TaskItem { Title = "交报告" };
        // An edit is accepted only if the instruction itself yields the same value: December 20
        // here.
        var moved = TaskIntake.ApplyEdits(task, "截止日期改到12月20日", Today, [new("deadline", "set", "2026-12-20")]);
        Assert.Equal(new DateOnly(2026, 12, 20), moved.DueOn);
        // A date the instruction does not state, two conflicting title sets, and a notes clear
        // that carries a value on a task without notes each throw.
        Assert.Throws<InvalidDataException>(() => TaskIntake.ApplyEdits(task, "截止日期改到12月20日", Today, [new("deadline", "set", "2026-12-21")]));
        Assert.Throws<InvalidDataException>(() => TaskIntake.ApplyEdits(task, "标题改成交周报", Today, [new("title", "set", "交周报"), new("title", "set", "交月报")]));
        Assert.Throws<InvalidDataException>(() => TaskIntake.ApplyEdits(task, "清空备注", Today, [new("notes", "clear", "旧备注")]));
    }

    [Fact]
    public void EditAppliesPlainInstructions()
    {
        var task = new TaskItem { Title = "交报告", DueOn = new(2026, 12, 18) };
        Assert.Equal("交周报", TaskIntake.Edit(task, "把标题改成交周报", Today).Title);
        Assert.Null(TaskIntake.Edit(task, "取消截止", Today).DueOn);
        // 9点半 reads as 9:30, on the day given by 明天.
        Assert.Equal(new DateTime(2026, 12, 17, 9, 30, 0), TaskIntake.Edit(task, "明天9点半提醒我", Today).ReminderAt!.Value.LocalDateTime);
        // A reminder without a readable time leaves the task as it was, due date included.
        Assert.Same(task, TaskIntake.Edit(task, "后天提醒我", Today));
        // A bare day move changes `DueOn` because the task already has a due date.
        Assert.Equal(new DateOnly(2026, 12, 25), TaskIntake.Edit(task, "改到下周五", Today).DueOn);
    }

    [Theory]
    [InlineData("2026-12-25", "2026-12-25")]
    [InlineData("2027年1月3日", "2027-01-03")]
    [InlineData("12月1号", "2026-12-01")]
    [InlineData("大后天", "2026-12-19")]
    [InlineData("后天", "2026-12-18")]
    [InlineData("周一", "2026-12-21")]
    [InlineData("本周一", "2026-12-14")]
    [InlineData("下周五", "2026-12-25")]
    [InlineData("星期天", "2026-12-20")]
    public void DayReadsEachForm(string input, string expected)
    {
        Assert.Equal(DateOnly.Parse(expected), TaskIntake.Day(input, Today));
    }

    [Fact]
    public void DayRefusesAnImpossibleDateWithoutTryingOtherForms()
    {
        // An impossible explicit date makes the whole result null. 明天, though also present, is not
        // tried as a fallback.
        Assert.Null(TaskIntake.Day("2026-02-30 明天", Today));
        Assert.Null(TaskIntake.Day("2月30日", Today));
        Assert.Null(TaskIntake.Day("有空再说", Today));
    }
}
