/*
 * Tests the pure rules of backups: file names and how they parse, retention policies and which
 * backups they delete, schedule slots, and which jobs the planner finds due. Monday, 22:00 on a
 * Monday, is the fixed now for most checks.
 */
using GarraLor.Backup.Core;

namespace GarraLor.Backup.Tests;

public sealed class NamingRetentionScheduleTests
{
    private static readonly DateTime Monday = new(2026, 6, 15, 22, 0, 0);

    [Fact]
    public void Backup_names_are_made_safe_parsed_back_and_kept_unique()
    {
        // The prefix is trimmed and its space becomes an underscore, followed by the date and time
        // of the backup.
        Assert.Equal("My_Job__2026-06-15__22-00.zip", BackupNaming.FileName(" My Job ", Monday));
        // Dots and underscores at the ends are removed and the slash ends up as an underscore; a
        // name with nothing left becomes backup.
        Assert.Equal("a_b", BackupNaming.SanitizeFileName("._a/b_."));
        Assert.Equal("backup", BackupNaming.SanitizeFileName(" .. "));

        // A _3 suffix parses as sequence 3 and no suffix as 1; month 13 and names outside the
        // pattern fail.
        Assert.True(BackupNaming.TryParse("Job__2026-06-15__22-00_3.zip", out var prefix, out var timestamp, out var sequence));
        Assert.Equal(("Job", Monday, 3), (prefix, timestamp, sequence));
        Assert.True(BackupNaming.TryParse("Job__2026-06-15__22-00.zip", out _, out _, out sequence));
        Assert.Equal(1, sequence);
        Assert.False(BackupNaming.TryParse("Job__2026-13-15__22-00.zip", out _, out _));
        Assert.False(BackupNaming.TryParse("notes.zip", out _, out _));

        using var temp = new TempFolder();
        temp.File("Job__2026-06-15__22-00.zip", "");
        temp.File("Job__2026-06-15__22-00_2.zip.partial", "");
        // Both the plain .zip and the _2 .partial count as taken, so the next free name has _3.
        Assert.Equal(Path.Combine(temp.Path, "Job__2026-06-15__22-00_3.zip"), BackupNaming.UniquePath(temp.Path, "Job", Monday));
    }

    [Theory]
    [InlineData("all", RetentionMode.KeepAll, 0, "all")]
    [InlineData(" ", RetentionMode.KeepAll, 0, "all")]
    [InlineData("last", RetentionMode.KeepLast, 1, "last")]
    [InlineData("count:1", RetentionMode.KeepLast, 1, "last")]
    [InlineData("7", RetentionMode.KeepCount, 7, "count:7")]
    [InlineData("Days:30", RetentionMode.KeepDays, 30, "days:30")]
    public void Retention_rules_parse_and_print_back(string text, RetentionMode mode, int value, string printed)
    {
        // Blank means all, count:1 prints as last, a bare number is a count, and the unit ignores
        // case.
        var policy = RetentionPolicy.Parse(text);

        Assert.Equal((mode, value), (policy.Mode, policy.Value));
        Assert.Equal(printed, policy.ToString());
    }

    [Theory]
    [InlineData("days:0")]
    [InlineData("count:-2")]
    [InlineData("weeks:3")]
    [InlineData("some")]
    public void Invalid_retention_rule_is_refused(string text) =>
        Assert.Throws<BackupException>(() => RetentionPolicy.Parse(text));

    /// <summary>
    /// Ids read prefix-daysAgo-sequence, so A-20-2 is the second backup made 20 days before Monday.
    /// </summary>
    private static StoredBackup Stored(string prefix, int daysAgo, int sequence = 1) =>
        new($"{prefix}-{daysAgo}-{sequence}", "", prefix, Monday.AddDays(-daysAgo), sequence, 1);

    [Fact]
    public void Retention_works_per_prefix_and_always_keeps_the_newest()
    {
        var backups = new[]
        {
            Stored("A", 30), Stored("A", 20), Stored("A", 20, 2), Stored("A", 40),
            Stored("B", 50), Stored("B", 60),
        };
        IReadOnlyList<string> Doomed(RetentionPolicy policy, params string[] prefixes) =>
            RetentionPlanner.SelectForDeletion(backups, prefixes, policy, Monday, new[] { "A-40-1" }).Select(b => b.Id).Order().ToList();

        // Prefixes match ignoring case; last keeps A-20-2, the newest because its sequence is
        // higher on the same day, and leaves B alone.
        Assert.Equal(new[] { "A-20-1", "A-30-1" }, Doomed(RetentionPolicy.Parse("last"), "a"));
        Assert.Equal(new[] { "A-30-1" }, Doomed(RetentionPolicy.Parse("count:2"), "A"));
        // days:25 drops A-30 and B-60, while B-50 stays as the newest of B even though it is older
        // than 25 days.
        Assert.Equal(new[] { "A-30-1", "B-60-1" }, Doomed(RetentionPolicy.Parse("days:25"), "A", "B"));
        Assert.Empty(Doomed(RetentionPolicy.KeepAll, "A", "B"));
    }

    [Fact]
    public void Schedules_find_their_next_and_previous_slots()
    {
        var daily = new JobSchedule { Kind = ScheduleKind.Daily, Times = ["22:00", "6:30"], Days = [DayOfWeek.Monday] };
        // Next is strictly later: from 22:00 on Monday the next slot is 06:30 the following
        // Monday, 7 days minus 15.5 hours.
        Assert.Equal(Monday.AddDays(7).AddHours(-15.5), daily.Next(Monday));
        // Previous includes the moment itself, and from one minute earlier it gives 06:30 the same
        // day.
        Assert.Equal(Monday, daily.Previous(Monday));
        Assert.Equal(Monday.AddHours(-15.5), daily.Previous(Monday.AddMinutes(-1)));

        // Day 31 is the last day of a shorter month.
        var monthly = new JobSchedule { Kind = ScheduleKind.Monthly, Times = ["01:00"], DaysOfMonth = [31] };
        Assert.Equal(new DateTime(2026, 2, 28, 1, 0, 0), monthly.Next(new DateTime(2026, 2, 1)));

        var hourly = new JobSchedule { Kind = ScheduleKind.Hourly, EveryHours = 5, From = "06:00" };
        // Every 5 hours from 06:00 gives 06:00, 11:00, 16:00 and 21:00; from 23:00 the previous
        // slot is 21:00, and from 21:00 the next is 06:00 the following day.
        Assert.Equal(new DateTime(2026, 6, 15, 21, 0, 0), hourly.Previous(Monday.AddHours(1)));
        Assert.Equal(new DateTime(2026, 6, 16, 6, 0, 0), hourly.Next(Monday.AddHours(-1)));

        // A default schedule has no next slot.
        Assert.Null(new JobSchedule().Next(Monday));
    }

    [Fact]
    public void Invalid_schedules_are_refused()
    {
        // The times of an Off schedule are not checked.
        new JobSchedule { Kind = ScheduleKind.Off, Times = ["nonsense"] }.Validate();
        new JobSchedule { Kind = ScheduleKind.Daily, Times = ["22:00"] }.Validate();

        // Refused: no times, 24:00, day 32, every 24 hours, and a start time without minutes.
        foreach (var schedule in new[]
        {
            new JobSchedule { Kind = ScheduleKind.Daily },
            new JobSchedule { Kind = ScheduleKind.Daily, Times = ["24:00"] },
            new JobSchedule { Kind = ScheduleKind.Monthly, Times = ["22:00"], DaysOfMonth = [32] },
            new JobSchedule { Kind = ScheduleKind.Hourly, EveryHours = 24 },
            new JobSchedule { Kind = ScheduleKind.Hourly, EveryHours = 4, From = "6" },
        })
            Assert.Throws<BackupException>(schedule.Validate);
    }

    [Fact]
    public void Due_jobs_are_each_slot_once_after_the_schedule_was_set()
    {
        BackupJob Job() => new()
        {
            Name = "Job",
            Schedule = new JobSchedule { Kind = ScheduleKind.Daily, Times = ["22:00"], ChangedUtc = Monday.AddDays(-1).ToUniversalTime() },
        };
        var fresh = Job();
        var alreadyRun = Job();
        var changedAfterSlot = Job();
        changedAfterSlot.Schedule.ChangedUtc = Monday.AddMinutes(1).ToUniversalTime();
        // alreadyRun has the Monday 22:00 slot recorded, so it is not due for that slot.
        var states = new Dictionary<Guid, JobState> { [alreadyRun.Id] = new() { LastSlot = Monday } };
        var jobs = new[] { fresh, alreadyRun, changedAfterSlot };

        // At 22:02 only fresh is due, and on time; changedAfterSlot got its schedule at 22:01,
        // after the slot.
        var onTime = Assert.Single(SchedulePlanner.Due(jobs, states, Monday.AddMinutes(2)));
        Assert.Equal((fresh, Monday, false), (onTime.Job, onTime.Slot, onTime.Missed));

        // An hour later fresh is still due but is marked missed.
        var missed = Assert.Single(SchedulePlanner.Due(jobs, states, Monday.AddHours(1)));
        Assert.True(missed.Missed);
    }
}
