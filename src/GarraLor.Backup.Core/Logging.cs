namespace GarraLor.Backup.Core;

/// <summary>
/// Dnevnik rada. Jedna datoteka mjesečno, npr. <c>fmbackup-2026-07.log</c>.
/// Ispisi se zapisuju i kad motor radi iz Windows usluge, gdje nema ekrana
/// na kojem bi se vidjeli.
/// </summary>
public sealed class FileLog
{
    private readonly string _folder;
    private readonly object _lock;

    public FileLog(string? folder = null)
    {
        _folder = folder ?? AppPaths.LogFolder;
        _lock = new object();
    }

    /// <summary>Datoteka u koju se upravo piše (novi mjesec, nova datoteka).</summary>
    public string CurrentFile
        => Path.Combine(_folder, $"fmbackup-{DateTime.Now:yyyy-MM}.log");

    /// <summary>Snimci se javljaju i na ekran (aplikacija koja prati rad).</summary>
    public Action<string>? Echo { get; init; }

    /// <summary>Upisuje jedan redak (s vremenom na početku).</summary>
    public void Write(string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}";
        // Echo runs outside the lock, so the screen still gets the line when the file write fails.
        Echo?.Invoke($"{DateTime.Now:HH:mm:ss}  {message}");

        // This only orders writes through this instance; another FileLog has its own lock.
        lock (_lock)
        {
            try
            {
                Directory.CreateDirectory(_folder);
                // The file name is taken per write, so a new month switches files without a
                // restart.
                File.AppendAllText(CurrentFile, line + Environment.NewLine);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Ne može se snimiti log (nema pravo). Neka ostane barem na
                // ekranu.
            }
        }
    }
}
