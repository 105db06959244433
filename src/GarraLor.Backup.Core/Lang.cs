using System.Globalization;

namespace GarraLor.Backup.Core;

/// <summary>
/// Dvojezični ispisi (greške, dnevnik, obavijesti): hrvatski ili engleski,
/// prema jeziku korisničkog sučelja.
/// </summary>
public static class Lang
{
    /// <summary>
    /// Jezik koji se koristi umjesto UI kulture: <c>"hr"</c> ili <c>"en"</c>;
    /// <see langword="null"/> znači trenutnu UI kulturu.
    /// </summary>
    public static string? Override { get; set; }

    /// <summary>Veličina u MB ili GB, s decimalnim razdjelnikom jezika ispisa.</summary>
    public static string Size(long bytes)
    {
        // "27,0 MB" na hrvatskom, "27.0 MB" drugdje.
        var culture = IsCroatian
            ? CultureInfo.GetCultureInfo("hr-HR")
            : CultureInfo.InvariantCulture;
        // Anything under 1 GiB shows as MB, so 28,311,552 bytes gives "27.0 MB" and 1,073,741,824
        // bytes gives "1.0 GB".
        return bytes < 1_073_741_824
            ? (bytes / 1_048_576.0).ToString("0.0", culture) + " MB"
            : (bytes / 1_073_741_824.0).ToString("0.0", culture) + " GB";
    }

    /// <summary>
    /// Override is compared exactly, so only "hr" selects Croatian; "en", "HR" or any other value
    /// gives English.
    /// </summary>
    public static bool IsCroatian
        => (Override ?? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) == "hr";

    /// <summary>
    /// Every language other than Croatian falls back to the English text.
    /// </summary>
    public static string T(string en, string hr) => IsCroatian ? hr : en;

    public static string GuideUrl => T(
        "https://vendor.example/garralor-backup-guide.html",
        "https://vendor.example/hr/garralor-backup-upute.html");

    /// <summary>Datum i vrijeme (sati i minute) u obliku jezika ispisa.</summary>
    public static string When(DateTime value)
        => IsCroatian
            ? value.ToString("dd.MM.yyyy. HH:mm", CultureInfo.InvariantCulture)
            : value.ToString("d MMM yyyy HH:mm", CultureInfo.InvariantCulture);

    /// <summary>Samo datum, u obliku jezika ispisa.</summary>
    public static string Day(DateTime value)
        => IsCroatian
            ? value.ToString("dd.MM.yyyy.", CultureInfo.InvariantCulture)
            : value.ToString("d MMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// <c>"1 backup"</c> / <c>"3 backupa"</c>. Hrvatski i engleski različito
    /// tvore množinu.
    /// </summary>
    public static string Backups(int n)
        => IsCroatian
            ? (n % 10 == 1 && n % 100 != 11 ? $"{n} backup" : $"{n} backupa")
            : (n == 1 ? "1 backup" : $"{n} backups");
}
