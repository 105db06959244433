/*
 * Checks job and job-state persistence on real files in a temp folder. It covers name-keyed add,
 * replace and remove, validation before saving, and how each store treats a corrupt file.
 */
using GarraLor.Backup.Core;

namespace GarraLor.Backup.Tests;

public sealed class StoreTests : IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// Keep "count:7" is a valid retention spec; tests break single fields of this job to hit
    /// validation.
    /// </summary>
    private static BackupJob Job(string name) => new()
    {
        Name = name,
        Databases = ["Sales"],
        Destinations = [new DestinationConfig { Path = "/backups", Keep = "count:7" }],
    };

    [Fact]
    public void Jobs_are_added_replaced_and_removed_by_name()
    {
        var store = new JobStore(_temp.File("jobs.json"));
        var job = Job("Nightly");
        store.Add(job);
        store.Add(Job("Weekly"));

        // Job names are unique regardless of letter case.
        Assert.Throws<BackupException>(() => store.Add(Job("NIGHTLY")));

        job.Databases.Add("Stock");
        store.Replace(job);
        Assert.Equal(new[] { "Sales", "Stock" }, store.Find("nightly")!.Databases);
        // The Keep text is parsed into a typed retention mode on load.
        Assert.Equal(RetentionMode.KeepCount, store.Find("nightly")!.Destinations[0].Retention.Mode);
        Assert.Throws<BackupException>(() => store.Replace(Job("Unknown")));

        Assert.True(store.Remove("weekly"));
        // Remove reports false once the name is gone instead of throwing.
        Assert.False(store.Remove("weekly"));
        Assert.Equal(new[] { "Nightly" }, store.Load().Select(j => j.Name));
    }

    [Fact]
    public void Invalid_job_is_not_saved()
    {
        var store = new JobStore(_temp.File("jobs.json"));
        var noDatabases = Job("A");
        noDatabases.Databases.Clear();
        var driveWithoutAccount = Job("B");
        driveWithoutAccount.Destinations[0].Type = DestinationConfig.GoogleDriveType;
        var badRetention = Job("C");
        badRetention.Destinations[0].Keep = "weeks:2";

        // The rejected cases are a blank name, no databases, a Google Drive destination without an
        // account, and an unknown retention unit.
        foreach (var job in new[] { Job(" "), noDatabases, driveWithoutAccount, badRetention })
            Assert.Throws<BackupException>(() => store.Add(job));
        Assert.Empty(store.Load());
    }

    [Fact]
    public void Damaged_jobs_file_is_a_backup_error_and_damaged_state_is_forgotten()
    {
        // A corrupt jobs file fails loudly, whereas a corrupt state file just loads as empty.
        Assert.Throws<BackupException>(() => new JobStore(_temp.File("jobs.json", "[{ broken")).Load());

        var states = new JobStateStore(_temp.File("state.json", "{ broken"));
        Assert.Empty(states.Load());
        var id = Guid.NewGuid();
        // A failed run stores the error text taken from the failing destination.
        states.Record(id, new JobRunResult("Job", false, null, [new DestinationResult("Folder", false, [], [], "disk full")], null, TimeSpan.Zero));
        Assert.Equal((false, "disk full"), (states.Get(id).LastSuccess, states.Get(id).LastError));

        // A successful run clears the previous error and sets the success time.
        states.Record(id, new JobRunResult("Job", true, null, [], null, TimeSpan.Zero));
        Assert.Null(states.Get(id).LastError);
        Assert.NotNull(states.Get(id).LastSuccessUtc);
        states.Remove(id);
        // After Remove, Get still returns a state object, just an empty one.
        Assert.Null(states.Get(id).LastFinishedUtc);
    }
}
