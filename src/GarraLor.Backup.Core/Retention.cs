using System.Globalization;

namespace GarraLor.Backup.Core;

/// <summary>
/// Čuvanje backupa (retention): koliko ih se drži nakon sigurnosnog kopiranja. Rad
/// ide po *prefiksu* — iza svakog zadatka drži se zasebna serija.
/// </summary>
public sealed record RetentionPolicy(RetentionMode Mode, int Value = 0)
{
    /// <summary>Zadano pravilo: čuvaju se svi backupi, ništa se ne briše.</summary>
    public static RetentionPolicy KeepAll { get; } = new(RetentionMode.KeepAll);

    /// <summary>
    /// Tekst zapis pravila: <c>all</c>, <c>last</c>, <c>count:7</c>, <c>days:30</c>.
    /// </summary>
    public static RetentionPolicy Parse(string text)
    {
        // Empty or whitespace-only text means keep all.
        var normalized = text.Trim().ToLowerInvariant();
        switch (normalized)
        {
            case "all":
            case "forever":
            case "":
                return KeepAll;
            case "last":
                return new RetentionPolicy(RetentionMode.KeepLast, 1);
        }

        // A bare number means count: "7" gives KeepCount 7 and "1" gives KeepLast. With at most
        // two parts, "days:3:0" leaves "3:0", which fails to parse.
        var parts = normalized.Split(':', 2);
        var kind = parts.Length == 2 ? parts[0] : "count";
        var number = parts[^1];

        // NumberStyles.None rejects signs and separators such as "+7" or "1,000". Zero is rejected
        // too.
        if (!int.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out var count) || count < 1)
            throw new BackupException(Lang.T(
                $"Invalid retention rule '{text}'. Examples: all, last, count:7, days:30.",
                $"Neispravno pravilo čuvanja '{text}'. Primjeri: all, last, count:7, days:30."));

        return kind switch
        {
            "count" when count == 1 => new RetentionPolicy(RetentionMode.KeepLast, 1),
            "count" => new RetentionPolicy(RetentionMode.KeepCount, count),
            "days" => new RetentionPolicy(RetentionMode.KeepDays, count),
            _ => throw new BackupException(Lang.T(
                $"Invalid retention rule '{text}'. Examples: all, last, count:7, days:30.",
                $"Neispravno pravilo čuvanja '{text}'. Primjeri: all, last, count:7, days:30.")),
        };
    }

    /// <summary>Natrag u tekst oblik, isti koji čita <see cref="Parse"/>.</summary>
    public override string ToString() => Mode switch
    {
        RetentionMode.KeepAll => "all",
        RetentionMode.KeepLast => "last",
        RetentionMode.KeepCount => $"count:{Value}",
        RetentionMode.KeepDays => $"days:{Value}",
        _ => "all",
    };

    /// <summary>Čitljivo objašnjenje pravila.</summary>
    public string Describe() => Mode switch
    {
        RetentionMode.KeepAll => Lang.T("keep all backups", "čuvaj sve backupe"),
        RetentionMode.KeepLast => Lang.T("keep only the latest backup", "čuvaj samo zadnji backup"),
        RetentionMode.KeepCount => Lang.T($"keep the latest {Value} backups", $"čuvaj zadnjih {Value} backupa"),
        RetentionMode.KeepDays => Lang.T($"keep backups from the last {Value} days", $"čuvaj backupe iz zadnjih {Value} dana"),
        _ => string.Empty,
    };
}

/// <summary>Koji se backupi šalju na brisanje — čist, pokusan algoritam.</summary>
public static class RetentionPlanner
{
    /// <summary>
    /// Backupi za brisanje po pravilu čuvanja. Rad ide *po prefiksu*; i njih se
    /// slaže po vremenu, nikad po imenu.
    /// </summary>
    public static IReadOnlyList<StoredBackup> SelectForDeletion(
        IEnumerable<StoredBackup> backups,
        IReadOnlyCollection<string> prefixes,
        RetentionPolicy policy,
        DateTime now,
        IReadOnlyCollection<string>? protectedIds = null)
    {
        // Čuvaj sve: ništa se ne briše.
        if (policy.Mode == RetentionMode.KeepAll)
            return Array.Empty<StoredBackup>();

        // Prefixes compare case-insensitively. Backups whose prefix is not listed are never
        // touched.
        var prefixSet = new HashSet<string>(prefixes, StringComparer.OrdinalIgnoreCase);
        var keepIds = new HashSet<string>(protectedIds ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var doomed = new List<StoredBackup>();

        foreach (var group in backups.Where(b => prefixSet.Contains(b.Prefix)).GroupBy(b => b.Prefix, StringComparer.OrdinalIgnoreCase))
        {
            // Sequence breaks ties between backups with the same timestamp.
            var newestFirst = group.OrderByDescending(b => b.Timestamp).ThenByDescending(b => b.Sequence).ToList();

            IEnumerable<StoredBackup> doomedHere = policy.Mode switch
            {
                RetentionMode.KeepLast => newestFirst.Skip(1),
                RetentionMode.KeepCount => newestFirst.Skip(policy.Value),
                // Zadnji backup stoji i onda kad nije svjež — upravo onakav ne
                // želi se izgubiti.
                RetentionMode.KeepDays => newestFirst.Skip(1).Where(b => b.Timestamp < now.AddDays(-policy.Value)),
                _ => Array.Empty<StoredBackup>(),
            };

            // Protected backups are removed after selection, so they do not count toward the kept
            // number and nothing else is kept in their place.
            doomed.AddRange(doomedHere.Where(b => !keepIds.Contains(b.Id)));
        }

        return doomed;
    }
}
