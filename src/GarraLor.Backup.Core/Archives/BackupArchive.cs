using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace GarraLor.Backup.Core;

/// <summary>
/// Backup archive: a ZIP file with <c>.bak</c> copies of every database
/// and a <c>garralor-backup.json</c> manifest next to them.
/// </summary>
public static class BackupArchive
{
    /// <summary>Name of the manifest file inside the archive.</summary>
    public const string ManifestEntryName = "garralor-backup.json";

    /// <summary>
    /// Marker file at the archive root of a backup made by Cloud Backup Robot.
    /// </summary>
    private const string CbrMarkerEntry = "cloud_backup_robot.bin";

    /// <summary>
    /// 1 MiB (1,048,576 bytes), used for the file streams and for the copy buffer.
    /// </summary>
    private const int BufferSize = 1024 * 1024;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>One database's .bak file that goes into the archive.</summary>
    public sealed record Item(string DatabaseName, string BakPath, DateTime? BackupFinishDate);

    /// <summary>
    /// Creates the archive <paramref name="zipPath"/> from copies of the given .bak files.
    /// Copies are streamed (never in full in memory) with an SHA-256 checksum computed along the way.
    /// </summary>
    public static async Task<BackupManifest> CreateAsync(
        string zipPath,
        BackupManifest header,
        IReadOnlyList<Item> items,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var databases = new List<ManifestDatabase>();
        var usedEntries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // CreateNew throws if the file exists, so an existing archive is never overwritten.
        await using var zipStream = new FileStream(zipPath, FileMode.CreateNew, FileAccess.ReadWrite,
            FileShare.None, BufferSize, useAsync: true);
        await using var zip = new ZipArchive(zipStream, ZipArchiveMode.Create, leaveOpen: false);

        foreach (var item in items)
        {
            // Entry names are made safe for file names; a repeated name gets a _2, _3, ... suffix.
            var entryName = BackupNaming.SanitizeFileName(item.DatabaseName, "database") + ".bak";
            // If two databases sanitize to the same name, they become Sales.bak and Sales_2.bak.
            // The set ignores case, so "sales" also collides.
            for (var seq = 2; !usedEntries.Add(entryName); seq++)
            {
                entryName = $"{BackupNaming.SanitizeFileName(item.DatabaseName, "database")}_{seq}.bak";
            }

            var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
            // Keep the .bak file's original time on the entry.
            entry.LastWriteTime = File.GetLastWriteTime(item.BakPath);
            await using var source = new FileStream(item.BakPath, FileMode.Open, FileAccess.Read,
                FileShare.Read, BufferSize, useAsync: true);
            // In Create mode only one entry stream may be open at a time. Each one is disposed at
            // the end of the loop body, before the next entry is created.
            await using var target = await entry.OpenAsync(cancellationToken).ConfigureAwait(false);

            // Size and SHA-256 are taken from the uncompressed .bak bytes, which ExtractAsync
            // later checks.
            var (size, sha256) = await CopyWithHashAsync(source, target, source.Length, pct =>
                progress?.Report(new ProgressInfo(ProgressStage.Compressing,
                    Lang.T("Compressing " + entryName, "Pakiranje " + entryName), pct, item.DatabaseName)),
                cancellationToken).ConfigureAwait(false);

            databases.Add(new ManifestDatabase(item.DatabaseName, entryName, size, sha256,
                item.BackupFinishDate));
        }

        // Only the header's identity fields are copied. Databases always comes from the entries
        // written above.
        var manifest = new BackupManifest
        {
            CreatedUtc = header.CreatedUtc,
            AppVersion = header.AppVersion,
            JobName = header.JobName,
            Server = header.Server,
            Machine = header.Machine,
            SqlVersion = header.SqlVersion,
            Databases = databases
        };

        // The manifest is written last so it holds every entry's hash. The block closes its entry
        // before the zip is disposed.
        await using (var manifestEntryStream = await zip.CreateEntry(ManifestEntryName,
                         CompressionLevel.Optimal).OpenAsync(cancellationToken).ConfigureAwait(false))
        {
            await JsonSerializer.SerializeAsync(manifestEntryStream, manifest, JsonOptions,
                cancellationToken).ConfigureAwait(false);
        }

        return manifest;
    }

    /// <summary>
    /// Reads the archive's manifest and lists its .bak entries.
    /// Without a manifest, database names are taken from the entry names.
    /// </summary>
    public static ArchiveContents Read(string zipPath)
    {
        if (!File.Exists(zipPath))
        {
            throw new BackupException(Lang.T("File not found: " + zipPath, "Datoteka ne postoji: " + zipPath));
        }

        ZipArchive zip;
        try
        {
            zip = ZipFile.OpenRead(zipPath);
        }
        catch (InvalidDataException ex)
        {
            throw new BackupException(Lang.T("'" + Path.GetFileName(zipPath) + "' is not a valid zip file.",
                "'" + Path.GetFileName(zipPath) + "' nije ispravna zip datoteka."), ex);
        }

        using (zip)
        {
            BackupManifest? manifest = null;
            var manifestEntry = zip.GetEntry(ManifestEntryName);
            if (manifestEntry != null)
            {
                using var stream = manifestEntry.Open();
                // The same serializer options are used as when writing, so property names
                // round-trip.
                manifest = JsonSerializer.Deserialize<BackupManifest>(stream, JsonOptions);
            }

            // Only a Cloud Backup Robot backup carries this marker at the archive root.
            var isCloudBackupRobot = zip.GetEntry(CbrMarkerEntry) != null;

            var databases = new List<ArchiveDatabase>();
            foreach (var entry in zip.Entries)
            {
                // FullName is tested, so .bak files in subfolders are listed too. The test ignores
                // case.
                if (!entry.FullName.EndsWith(".bak", StringComparison.OrdinalIgnoreCase))
                {
                    continue; // manifest file and any extra files
                }

                // Encrypted entries cannot be opened by .NET without a password.
                if (IsEncrypted(entry))
                {
                    throw new BackupException(Lang.T(
                        "'" + entry.FullName + "' in the archive is password-protected (AES). Such archives are not supported yet.",
                        "'" + entry.FullName + "' u arhivi je šifriran lozinkom (AES). Takve arhive još nisu podržane."));
                }

                // Without a matching manifest entry, the name comes from the file name and the
                // hash is null, so ExtractAsync skips the check.
                var fromManifest = manifest?.Databases
                    .FirstOrDefault(d => string.Equals(d.Entry, entry.FullName, StringComparison.OrdinalIgnoreCase));
                databases.Add(new ArchiveDatabase(
                    fromManifest?.Name ?? Path.GetFileNameWithoutExtension(entry.Name),
                    entry.FullName,
                    entry.Length,
                    fromManifest?.Sha256));
            }

            return new ArchiveContents(zipPath, manifest, databases)
            {
                IsCloudBackupRobot = isCloudBackupRobot
            };
        }
    }

    /// <summary>
    /// Decompresses the <see cref="ArchiveDatabase.EntryName"/> file from the archive to <paramref name="destinationPath"/>
    /// and verifies the SHA-256 checksum (when the manifest has it). On a checksum mismatch the resulting file is deleted.
    /// </summary>
    public static async Task ExtractAsync(
        string zipPath,
        ArchiveDatabase database,
        string destinationPath,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        var entry = zip.GetEntry(database.EntryName)
            ?? throw new BackupException(Lang.T(
                "The archive has no '" + database.EntryName + "'.",
                "U arhivi nema '" + database.EntryName + "'."));

        string sha256;
        // CreateNew makes extraction fail rather than overwrite an existing file.
        await using (var source = await entry.OpenAsync(cancellationToken).ConfigureAwait(false))
        await using (var target = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write,
            FileShare.None, BufferSize, useAsync: true))
        {
            (_, sha256) = await CopyWithHashAsync(source, target, entry.Length, pct =>
                progress?.Report(new ProgressInfo(ProgressStage.Extracting,
                    Lang.T("Extracting " + entry.Name, "Raspakiravanje " + entry.Name), pct, database.DatabaseName)),
                cancellationToken).ConfigureAwait(false);
        }

        // The check runs after both streams are closed, so File.Delete can remove the file.
        if (database.Sha256 != null &&
            !string.Equals(database.Sha256, sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(destinationPath);
            throw new BackupException(Lang.T(
                "Backup '" + entry.Name + "' is damaged: the SHA-256 checksum does not match.",
                "Backup '" + entry.Name + "' je oštećen: kontrolni zbroj (SHA-256) se ne podudara."));
        }
    }

    /// <summary>True if the zip entry cannot be opened (for example, it is password-protected).</summary>
    private static bool IsEncrypted(ZipArchiveEntry entry)
    {
        try
        {
            // Opening the entry is the test; the stream is closed at once.
            using var stream = entry.Open();
            return false;
        }
        catch (InvalidDataException)
        {
            return true;
        }
        catch (NotSupportedException)
        {
            return true;
        }
    }

    /// <summary>Copies a stream to another and calculates the SHA-256 of the copied data along the way.</summary>
    private static async Task<(long Size, string Sha256)> CopyWithHashAsync(
        Stream source,
        Stream target,
        long totalLength,
        Action<int> onPercent,
        CancellationToken cancellationToken)
    {
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[BufferSize];
        long copied = 0;
        var lastPercent = -1;

        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            hasher.AppendData(buffer, 0, read);
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            copied += read;

            // Integer division truncates: 524,288 of 1,048,576 bytes gives 50. An unknown or zero
            // length reports 100.
            var percent = totalLength > 0 ? (int)(copied * 100 / totalLength) : 100;
            // Reporting only on change limits the callback to at most 101 calls per file. An empty
            // source reports nothing.
            if (percent != lastPercent)
            {
                lastPercent = percent;
                onPercent(percent);
            }
        }

        // Lowercase hex, 64 characters. The checksum is compared ignoring case.
        return (copied, Convert.ToHexStringLower(hasher.GetHashAndReset()));
    }
}

/// <summary>Content of the archive: a manifest (if any) and a list of .bak files.</summary>
public sealed record ArchiveContents(
    string Path,
    BackupManifest? Manifest,
    IReadOnlyList<ArchiveDatabase> Databases)
{
    /// <summary>True if the archive was made by Cloud Backup Robot (it carries its marker file).</summary>
    public bool IsCloudBackupRobot { get; init; }
}

/// <summary>The <c>garralor-backup.json</c> manifest: who made the backup, where, when, and a SHA-256 per .bak.</summary>
public sealed class BackupManifest
{
    public DateTime CreatedUtc { get; init; }

    public string AppVersion { get; init; } = string.Empty;

    public string? JobName { get; init; }

    public string Server { get; init; } = string.Empty;

    public string Machine { get; init; } = string.Empty;

    public string SqlVersion { get; init; } = string.Empty;

    public IReadOnlyList<ManifestDatabase> Databases { get; init; } = [];
}

/// <summary>One database in the manifest: its .bak entry, size and SHA-256.</summary>
public sealed record ManifestDatabase(string Name, string Entry, long SizeBytes, string Sha256, DateTime? BackupFinishDate);

/// <summary>One .bak file in the archive; <see cref="Sha256"/> is null when no manifest names it.</summary>
public sealed record ArchiveDatabase(string DatabaseName, string EntryName, long SizeBytes, string? Sha256);
