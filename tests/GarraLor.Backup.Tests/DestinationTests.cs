/*
 * Tests the backup destinations against the same rules. A local folder and Google Drive both
 * upload through a .partial file, add a _2 suffix instead of overwriting, list newest first and
 * refuse what is not theirs. The Drive tests run on FakeDriveApi, and the last one checks how
 * DriveBackupCatalog groups backups seen by several accounts.
 */
using GarraLor.Backup.Core;
using GarraLor.Backup.Core.GoogleDrive;

namespace GarraLor.Backup.Tests;

public sealed class DestinationTests : IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    /// <summary>Reports at once, on the calling thread.</summary>
    private sealed class Reporter(Action<ProgressInfo> action) : IProgress<ProgressInfo>
    {
        /// <summary>
        /// Calls the action synchronously, unlike Progress&lt;T&gt;, so the check inside it runs
        /// while the upload is still going.
        /// </summary>
        public void Report(ProgressInfo value) => action(value);
    }

    private string Zip(string name = "Job__2026-06-15__22-00.zip") => _temp.File(name, "zip content");

    [Fact]
    public async Task Local_folder_stores_through_partial_lists_newest_first_and_deletes_only_its_own()
    {
        var folder = Path.Combine(_temp.Path, "backups");
        var destination = new LocalFolderDestination(folder);
        var target = Path.Combine(folder, "Job__2026-06-15__22-00.zip");
        var seenPartial = false;

        // Turns true if, at some report, the .partial file exists and the final one does not yet.
        var stored = await destination.UploadAsync(Zip(), new Reporter(_ =>
            seenPartial |= File.Exists(target + ".partial") && !File.Exists(target)), CancellationToken.None);

        Assert.True(seenPartial);
        Assert.Equal(target, stored.Id);
        Assert.Equal("zip content", File.ReadAllText(target));
        Assert.False(File.Exists(target + ".partial"));

        // The same name again gets the _2 suffix, and the first file is kept.
        var second = await destination.UploadAsync(Zip(), null, CancellationToken.None);
        Assert.Equal("Job__2026-06-15__22-00_2.zip", second.FileName);
        await destination.UploadAsync(Zip("Job__2026-06-14__22-00.zip"), null, CancellationToken.None);
        // notes.zip does not follow the backup naming, so the listing leaves it out.
        File.WriteAllText(Path.Combine(folder, "notes.zip"), "");

        var listed = await destination.ListAsync(CancellationToken.None);
        // Within the same time the higher sequence counts as newer, so _2 comes first.
        Assert.Equal(new[] { "Job__2026-06-15__22-00_2.zip", "Job__2026-06-15__22-00.zip", "Job__2026-06-14__22-00.zip" },
            listed.Select(b => b.FileName));

        // A backup outside the destination folder is refused, and its file stays.
        var outside = StoredBackup.FromFileName(Zip(), "Job__2026-06-15__22-00.zip", 1)!;
        await Assert.ThrowsAsync<BackupException>(() => destination.DeleteAsync(outside, CancellationToken.None));
        Assert.True(File.Exists(outside.Id));
        await destination.DeleteAsync(listed[0], CancellationToken.None);
        Assert.False(File.Exists(listed[0].Id));

        // A file whose name does not parse as a backup is not uploaded.
        await Assert.ThrowsAsync<BackupException>(() => destination.UploadAsync(Zip("notes.zip"), null, CancellationToken.None));
    }

    [Fact]
    public async Task Drive_never_overwrites_lists_trashes_and_downloads_through_partial()
    {
        var api = new FakeDriveApi();
        api.Add("old", "Job__2026-06-14__22-00.zip");
        api.Add("same", "Job__2026-06-15__22-00.zip");
        // Backslashes, doubled separators and separators at the ends are normalized in FolderPath;
        // the factory hands back the fake for any account.
        var destination = new GoogleDriveDestination("me@example.com", @"\GarraLor Backup\\Job\", _ => Task.FromResult<IDriveApi>(api));
        Assert.Equal("GarraLor Backup/Job", destination.FolderPath);

        var stored = await destination.UploadAsync(Zip(), null, CancellationToken.None);

        // The file with id same already has this name, so the upload gets _2 even though Drive
        // itself allows duplicate names.
        Assert.Equal("Job__2026-06-15__22-00_2.zip", stored.FileName);
        Assert.Equal("zip content", api.Contents[stored.Id]);
        var listed = await destination.ListAsync(CancellationToken.None);
        Assert.Equal(new[] { stored.Id, "same", "old" }, listed.Select(b => b.Id));

        await destination.DeleteAsync(listed[2], CancellationToken.None);
        // Deleting on Drive moves the file to the trash.
        Assert.Equal(new[] { "old" }, api.Trashed);

        var downloads = Path.Combine(_temp.Path, "downloads");
        var local = await destination.DownloadAsync(listed[0], downloads, null, CancellationToken.None);
        Assert.Equal(Path.Combine(downloads, stored.FileName), local);
        // The download is written into a .partial file first and only then renamed.
        Assert.Equal(local + ".partial", api.DownloadedInto);
        Assert.Equal("zip content", File.ReadAllText(local));
        Assert.False(File.Exists(local + ".partial"));
    }

    [Fact]
    public async Task Drive_catalogue_groups_across_accounts_and_downloads_from_whichever_sees_the_file()
    {
        var mine = new FakeDriveApi();
        var shared = new FakeDriveApi();
        mine.Add("a1", "Shop__2026-06-15__22-00.zip");
        mine.Add("b1", "Office__2026-06-10__22-00.zip");
        shared.Add("a1", "Shop__2026-06-15__22-00.zip", owner: "other@example.com");
        shared.Add("a2", "Shop__2026-06-16__22-00.zip", "newest", owner: "other@example.com");
        // photo.zip does not follow the naming and a1 is seen by both accounts; the result has
        // Shop before Office, lists a1 once, and names both owners of Shop.
        shared.Add("x", "photo.zip");
        var me = new GoogleAccount("1", "me@example.com", "Me", DateTime.UtcNow);
        var other = new GoogleAccount("2", "other@example.com", "Other", DateTime.UtcNow);

        var groups = await DriveBackupCatalog.LoadAsync([(me, mine), (other, shared)], CancellationToken.None);

        Assert.Equal(new[] { "Shop", "Office" }, groups.Select(g => g.Prefix));
        Assert.Equal(new[] { "a2", "a1" }, groups[0].Backups.Select(b => b.File.Id));
        Assert.Equal(new[] { "other@example.com", "me@example.com" }, groups[0].Owners);

        var local = await DriveBackupCatalog.DownloadAsync([(me, mine), (other, shared)], "a2", _temp.Path, null, CancellationToken.None);
        Assert.Equal("newest", File.ReadAllText(local));
        // When the only account given cannot see a2, the download fails with BackupException.
        await Assert.ThrowsAsync<BackupException>(() =>
            DriveBackupCatalog.DownloadAsync([(me, mine)], "a2", _temp.Path, null, CancellationToken.None));
    }
}
