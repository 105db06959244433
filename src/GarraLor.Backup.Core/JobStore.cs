/*
 * Keeps the job list as one indented JSON file, at AppPaths.JobsFile unless another path is given.
 * Find, Add, Replace and Remove each reload the whole file, and the last three write the full list
 * back through Save, so no list is held between calls. Add and Replace validate the job before the
 * file is read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarraLor.Backup.Core;

/// <summary>
/// Saving jobs. JSON rather than the registry: a job is a list with structure, easy to edit and back up,
/// and it works the same on every Windows version.
/// </summary>
public sealed class JobStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public JobStore(string? path = null)
    {
        FilePath = path ?? AppPaths.JobsFile;
    }

    public string FilePath { get; }

    public List<BackupJob> Load()
    {
        // A missing file means no jobs yet, not an error.
        if (!File.Exists(FilePath))
            return new List<BackupJob>();

        try
        {
            using var stream = File.OpenRead(FilePath);
            // A file holding the JSON literal null also yields an empty list.
            return JsonSerializer.Deserialize<List<BackupJob>>(stream, JsonOptions) ?? new List<BackupJob>();
        }
        catch (JsonException ex)
        {
            // Only malformed JSON is wrapped here; I/O errors pass through unchanged.
            throw new BackupException(Lang.T($"The jobs file is damaged: {FilePath}", $"Datoteka s poslovima je oštećena: {FilePath}"), ex);
        }
    }

    public void Save(IEnumerable<BackupJob> jobs)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);

        var temporary = FilePath + ".tmp";

        // Writing to .tmp and then moving it over the target means an interrupted write leaves the
        // previous jobs.json whole instead of truncated.
        File.WriteAllText(temporary, JsonSerializer.Serialize(jobs, JsonOptions));
        File.Move(temporary, FilePath, overwrite: true);
    }

    public BackupJob? Find(string name)
        => Load().FirstOrDefault(j => string.Equals(j.Name, name, StringComparison.OrdinalIgnoreCase));

    public void Add(BackupJob job)
    {
        job.Validate();

        var jobs = Load();

        // Names clash case-insensitively, so "Nightly" and "nightly" count as the same job.
        if (jobs.Any(j => string.Equals(j.Name, job.Name, StringComparison.OrdinalIgnoreCase)))
            throw new BackupException(Lang.T($"Job '{job.Name}' already exists.", $"Posao '{job.Name}' već postoji."));

        jobs.Add(job);
        Save(jobs);
    }

    public void Replace(BackupJob job)
    {
        job.Validate();

        var jobs = Load();
        // Replace matches by Id rather than name, so a renamed job keeps its position in the list.
        int index = jobs.FindIndex(j => j.Id == job.Id);

        if (index < 0)
            throw new BackupException(Lang.T($"Job '{job.Name}' does not exist.", $"Posao '{job.Name}' ne postoji."));

        jobs[index] = job;
        Save(jobs);
    }

    public bool Remove(string name)
    {
        var jobs = Load();
        // RemoveAll deletes every job with that name, and the file is rewritten only when at least
        // one was removed.
        bool removed = jobs.RemoveAll(j => string.Equals(j.Name, name, StringComparison.OrdinalIgnoreCase)) > 0;

        if (removed) Save(jobs);

        return removed;
    }
}
