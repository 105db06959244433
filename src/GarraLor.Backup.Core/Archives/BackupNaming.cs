using System.Globalization;
using System.Text.RegularExpressions;

namespace GarraLor.Backup.Core;

/// <summary>
/// Backup file naming: <c>&lt;prefix&gt;__&lt;yyyy-MM-dd__HH-mm&gt;.zip</c>, for example
/// <c>Job1__2026-06-15__22-00.zip</c>. The timestamp is local time.
/// </summary>
public static partial class BackupNaming
{
    /// <summary>Timestamp format in the backup file name.</summary>
    public const string TimestampFormat = "yyyy-MM-dd__HH-mm";

    /// <summary>
    /// Replaces characters that are invalid in Windows file names and whitespace with '_', then trims
    /// leading and trailing dots and underscores. An empty result gives <paramref name="fallback"/>.
    /// </summary>
    public static string SanitizeFileName(string name, string fallback = "backup")
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Trim first so outer whitespace is removed rather than turned into '_'. For example, "
        // .My Job. " gives "My_Job".
        var cleaned = new string(name.Trim()
            .Select(c => invalid.Contains(c) || char.IsWhiteSpace(c) ? '_' : c)
            .ToArray()).Trim('.', '_');

        // An input of only dots, underscores or whitespace, e.g. "...", gives the fallback.
        return cleaned.Length == 0 ? fallback : cleaned;
    }

    /// <summary>File name for a new backup.</summary>
    public static string FileName(string prefix, DateTime localTime) =>
        SanitizeFileName(prefix) + "__" + localTime.ToString(TimestampFormat, CultureInfo.InvariantCulture) + ".zip";

    /// <summary>
    /// Returns full path of the file in <paramref name="folder"/>, which does not yet exist (and has no leftover .partial).
    /// If it does, it appends _2, _3, ...
    /// </summary>
    public static string UniquePath(string folder, string prefix, DateTime localTime)
    {
        // The extension is dropped so that the sequence suffix goes before .zip.
        var baseName = Path.GetFileNameWithoutExtension(FileName(prefix, localTime));
        var candidate = Path.Combine(folder, baseName + ".zip");
        // Also skips names with a leftover .partial, so an interrupted write is never reused.
        // Suffixes start at _2 because TryParse reads an unsuffixed name as sequence 1, e.g.
        // Job1__2026-06-15__22-00_2.zip.
        for (var seq = 2; File.Exists(candidate) || File.Exists(candidate + ".partial"); seq++)
        {
            candidate = Path.Combine(folder, $"{baseName}_{seq}.zip");
        }
        return candidate;
    }

    /// <summary>
    /// Extracts prefix and local timestamp from file name.
    /// </summary>
    public static bool TryParse(string fileName, out string prefix, out DateTime timestamp) =>
        TryParse(fileName, out prefix, out timestamp, out _);

    /// <summary>
    /// Extracts prefix, local timestamp and same name sequence (_2, _3, ...) from file name.
    /// A name without a suffix has sequence 1.
    /// </summary>
    public static bool TryParse(string fileName, out string prefix, out DateTime timestamp, out int sequence)
    {
        var match = NamePattern().Match(Path.GetFileName(fileName));
        if (match.Success &&
            DateTime.TryParseExact(match.Groups[2].Value, TimestampFormat,
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out timestamp))
        {
            prefix = match.Groups[1].Value;
            sequence = match.Groups[3].Success
                ? int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture)
                : 1;
            return true;
        }

        prefix = string.Empty;
        timestamp = default;
        sequence = 0;
        return false;
    }

    /// <summary>
    /// The timestamp must follow the first "__" that allows a match, so a prefix may itself contain
    /// "__". IgnoreCase also accepts ".ZIP".
    /// </summary>
    [GeneratedRegex(@"^(.+?)__(\d{4}-\d{2}-\d{2}__\d{2}-\d{2})(?:_(\d+))?\.zip$", RegexOptions.IgnoreCase)]
    private static partial Regex NamePattern();
}
