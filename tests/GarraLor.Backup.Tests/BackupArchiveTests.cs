/*
 * Tests BackupArchive end to end on real zip files in a TempFolder. A created archive reads back
 * with its manifest and SHA-256 hashes, an altered entry fails extraction, a foreign zip without a
 * manifest still lists its .bak entries, and a missing or non-zip file is a BackupException. xUnit
 * makes a new instance for each test, so each test gets its own TempFolder, removed in Dispose.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using GarraLor.Backup.Core;

namespace GarraLor.Backup.Tests;

public sealed class BackupArchiveTests : IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    private async Task<string> CreateArchiveAsync()
    {
        var zip = _temp.File("Job__2026-06-15__22-00.zip");
        var header = new BackupManifest
        {
            CreatedUtc = new DateTime(2026, 6, 15, 20, 0, 0, DateTimeKind.Utc),
            AppVersion = "1.0.0", JobName = "Job", Server = @".\SQLEXPRESS", Machine = "PC", SqlVersion = "16.0.1000.6",
        };
        // The second database name holds a slash and has no time, to check how entry names are
        // made safe.
        await BackupArchive.CreateAsync(zip, header, new[]
        {
            new BackupArchive.Item("Sales", _temp.File("sales.bak", "sales data"), new DateTime(2026, 6, 15, 22, 0, 0)),
            new BackupArchive.Item("Stock/2026", _temp.File("stock.bak", "stock data"), null),
        });
        return zip;
    }

    [Fact]
    public async Task Created_archive_reads_back_with_its_manifest_and_extracts_verified()
    {
        var zip = await CreateArchiveAsync();

        var contents = BackupArchive.Read(zip);

        Assert.Equal("Job", contents.Manifest!.JobName);
        Assert.Equal(@".\SQLEXPRESS", contents.Manifest.Server);
        Assert.Equal(new[] { "Sales", "Stock/2026" }, contents.Databases.Select(d => d.DatabaseName));
        // Entry names are the database name plus .bak, with the slash replaced by an underscore.
        Assert.Equal(new[] { "Sales.bak", "Stock_2026.bak" }, contents.Databases.Select(d => d.EntryName));
        // The expected hash is the lowercase hex of the file's text, and it must match in both the
        // listing and the manifest.
        var sha = Convert.ToHexStringLower(SHA256.HashData("sales data"u8));
        Assert.Equal(sha, contents.Databases[0].Sha256);
        Assert.Equal(sha, contents.Manifest.Databases[0].Sha256);
        Assert.False(contents.IsCloudBackupRobot);

        var extracted = _temp.File("restore.bak");
        await BackupArchive.ExtractAsync(zip, contents.Databases[1], extracted);
        Assert.Equal("stock data", File.ReadAllText(extracted));
    }

    [Fact]
    public async Task Damaged_entry_is_refused_and_its_copy_deleted()
    {
        var zip = await CreateArchiveAsync();
        // The using block closes the archive, so the altered Sales.bak is written before the
        // archive is read again.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Update))
        {
            archive.GetEntry("Sales.bak")!.Delete();
            using var writer = new StreamWriter(archive.CreateEntry("Sales.bak").Open());
            writer.Write("tampered!!");
        }
        var database = BackupArchive.Read(zip).Databases.Single(d => d.DatabaseName == "Sales");
        var extracted = _temp.File("restore.bak");

        // Extraction checks the hash and, on a mismatch, throws and deletes what it wrote.
        await Assert.ThrowsAsync<BackupException>(() => BackupArchive.ExtractAsync(zip, database, extracted));
        Assert.False(File.Exists(extracted));
    }

    [Fact]
    public void Zip_without_manifest_takes_database_names_from_its_entries()
    {
        var zip = _temp.File("other.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            archive.CreateEntry("backups/Sales.bak");
            archive.CreateEntry("readme.txt");
            archive.CreateEntry("cloud_backup_robot.bin");
        }

        // Without a manifest only .bak entries count; the name comes from the file name without
        // folder or extension, and there is no hash.
        var contents = BackupArchive.Read(zip);

        Assert.Null(contents.Manifest);
        var database = Assert.Single(contents.Databases);
        Assert.Equal("Sales", database.DatabaseName);
        Assert.Equal("backups/Sales.bak", database.EntryName);
        Assert.Null(database.Sha256);
        Assert.True(contents.IsCloudBackupRobot);
    }

    [Fact]
    public void Missing_or_broken_file_is_a_backup_error()
    {
        // Both a missing file and one that is not a zip surface as BackupException.
        Assert.Throws<BackupException>(() => BackupArchive.Read(_temp.File("missing.zip")));
        Assert.Throws<BackupException>(() => BackupArchive.Read(_temp.File("broken.zip", "not a zip")));
    }
}
