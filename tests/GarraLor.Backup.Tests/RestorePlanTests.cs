/*
 * Exercises the pure planning steps of backup and restore without a server: restore file moves,
 * target-name checks and database selection. File existence is injected as a predicate, so each
 * case decides exactly which candidate paths count as taken.
 */
using GarraLor.Backup.Core;

namespace GarraLor.Backup.Tests;

public sealed class RestorePlanTests
{
    private static readonly BackupFile[] Files =
    {
        new("Shop", "C:\\old\\Shop.mdf", 'D', 1, 10),
        new("Shop_log", "C:\\old\\Shop_log.ldf", 'L', 2, 10),
        new("Shop_extra", "C:\\old\\Shop_extra.ndf", 'D', 3, 10),
        new("Shop_log2", "C:\\old\\Shop_log2.ldf", 'L', 4, 10),
    };

    private static string Data(string name) => Path.Combine("/data", name);

    private static string Log(string name) => Path.Combine("/log", name);

    [Fact]
    public void New_database_gets_free_file_names_after_its_own_name()
    {
        // The predicate marks only /data/Shop_2.mdf as taken. The primary data file therefore gets
        // a _2 suffix. The space in "Shop 2" becomes an underscore in the generated names.
        // Secondary files are named target plus their logical name.
        var moves = SqlRestoreEngine.PlanFileMoves(Files, "Shop 2", null, "/data", "/log", path => path == Data("Shop_2.mdf"));

        Assert.Equal(new[]
        {
            new FileMove("Shop", Data("Shop_2_2.mdf")),
            new FileMove("Shop_log", Log("Shop_2_log.ldf")),
            new FileMove("Shop_extra", Data("Shop_2_Shop_extra.ndf")),
            new FileMove("Shop_log2", Log("Shop_2_Shop_log2.ldf")),
        }, moves);
        // When every candidate path reports as taken, planning gives up with BackupException
        // rather than overwriting a file.
        Assert.Throws<BackupException>(() => SqlRestoreEngine.PlanFileMoves(Files, "Shop", null, "/data", "/log", _ => true));
    }

    [Fact]
    public void Replaced_database_keeps_its_own_files_where_id_and_type_match()
    {
        // Ids 1 and 2 match the backup's files by id and type, so their existing paths are reused
        // even though the predicate says they exist. Id 3 is LOG while backup file 3 is 'D', so it
        // gets a fresh path instead.
        var existing = new[]
        {
            new ExistingFile(1, "ROWS", "/srv/Shop.mdf"),
            new ExistingFile(2, "LOG", "/srv/Shop_log.ldf"),
            new ExistingFile(3, "LOG", "/srv/Shop_extra.ldf"),
        };

        // Shop_Shop_extra.ndf is marked taken, so the fresh path for the third file moves on to
        // the _2 suffix.
        var moves = SqlRestoreEngine.PlanFileMoves(Files.Take(3).ToList(), "Shop", existing, "/data", "/log",
            path => path.StartsWith("/srv") || path == Data("Shop_Shop_extra.ndf"));

        Assert.Equal(new[]
        {
            new FileMove("Shop", "/srv/Shop.mdf"),
            new FileMove("Shop_log", "/srv/Shop_log.ldf"),
            new FileMove("Shop_extra", Data("Shop_Shop_extra_2.ndf")),
        }, moves);
    }

    [Fact]
    public void Target_name_must_be_a_usable_user_database()
    {
        SqlRestoreEngine.ValidateTargetName("Shop 2");

        // These are rejected in turn: an empty name, 129 characters, a line break, and a system
        // database name given in different letter case.
        foreach (var name in new[] { "", new string('a', 129), "Shop\n2", "MSDB" })
            Assert.Throws<BackupException>(() => SqlRestoreEngine.ValidateTargetName(name));
    }

    [Fact]
    public void Selection_resolves_to_online_user_databases_in_the_order_asked()
    {
        var available = new[]
        {
            new DatabaseInfo("Sales", "ONLINE", "FULL", 100, false),
            new DatabaseInfo("Stock", "ONLINE", "SIMPLE", 100, false),
            new DatabaseInfo("tempdb", "ONLINE", "SIMPLE", 100, true),
            new DatabaseInfo("Old", "OFFLINE", "FULL", 100, false),
        };

        // Matching ignores case, and a repeated name ("STOCK") is dropped. Results follow the
        // order of first request and carry the stored spelling of the name.
        Assert.Equal(new[] { "Stock", "Sales" },
            SqlBackupEngine.ResolveDatabases(["stock", "Sales", "STOCK"], available).Select(d => d.Name));

        // An unknown name, a database flagged as system (the last constructor argument), and an
        // offline database all fail.
        foreach (var wanted in new[] { "Missing", "TempDB", "Old" })
            Assert.Throws<BackupException>(() => SqlBackupEngine.ResolveDatabases([wanted], available));
    }
}
