/*
 * Carries out the job and Google Drive commands of fmbackup. Jobs come from JobStore and their
 * last outcomes from JobStateStore; running a job records its result there, which the job listing
 * shows later. Bad input is thrown as BackupException for Program to print, and every text goes
 * through Lang.T in English or Croatian.
 */
using GarraLor.Backup.Core;
using GarraLor.Backup.Core.GoogleDrive;

/// <summary>
/// Naredbe za poslove i Google Drive.
/// </summary>
internal static class Cli
{
	/// <summary>
	/// Svi poslovi: baze, odredišta, raspored, sljedeće pokretanje i zadnji ishod.
	/// </summary>
	public static int JobList(CliOptions options)
	{
		List<BackupJob> jobs = new JobStore().Load();
		// Having no jobs is not an error: a hint is printed and the exit code stays 0.
		if (jobs.Count == 0)
		{
			Console.WriteLine(Lang.T("There are no backup jobs yet. Add one in the GarraLor Backup program.",
				"Još nema poslova. Dodaj ih u programu GarraLor Backup."));
			return 0;
		}

		JobStateStore states = new();
		foreach (BackupJob job in jobs)
		{
			JobState state = states.Get(job.Id);
			string databases = job.AllDatabases
				? Lang.T("all user databases", "sve korisničke baze")
				: string.Join(", ", job.Databases);
			// A schedule with no next slot prints as manual only.
			string next = job.Schedule.Next(DateTime.Now) is { } at ? Lang.When(at) : Lang.T("manual only", "samo ručno");
			// LastSuccess is compared with true, so both false and null print as a failure
			// followed by LastError.
			string last = state.LastFinishedUtc is not { } finished
				? Lang.T("not run yet", "još nije rađen")
				: Lang.When(finished.ToLocalTime()) + " " + (state.LastSuccess == true
					? Lang.T("succeeded", "uspješno")
					: Lang.T("failed: ", "greška: ") + state.LastError);

			Console.WriteLine($"{job.Name} ({job.Server})");
			Console.WriteLine(Lang.T("  Databases: ", "  Baze: ") + databases);
			foreach (DestinationConfig destination in job.Destinations)
			{
				Console.WriteLine("  -> " + destination);
			}
			Console.WriteLine(Lang.T("  Schedule: ", "  Raspored: ") + job.Schedule.Describe());
			Console.WriteLine(Lang.T("  Next run: ", "  Sljedeći backup: ") + next);
			Console.WriteLine(Lang.T("  Last run: ", "  Zadnji backup: ") + last);
		}
		return 0;
	}

	/// <summary>
	/// Pokreće posao odmah (kao "Pokreni sada" u programu) i bilježi ishod.
	/// </summary>
	public static async Task<int> JobRunAsync(CliOptions options, CancellationToken ct)
	{
		// The job name is the third word, so a name with spaces must arrive as one quoted
		// argument.
		string name = options.Word(2)
			?? throw new BackupException(Lang.T("Which job? fmbackup job run <name>", "Koji posao? fmbackup job run <ime>"));
		BackupJob job = new JobStore().Find(name)
			?? throw new BackupException(Lang.T($"Job '{name}' does not exist.", $"Posao '{name}' ne postoji."));

		JobRunResult result = await new BackupJobRunner(new FileLog()).RunAsync(job, new ConsoleProgress(), ct);
		// The result is recorded whether the run succeeded or not, and before anything is printed.
		new JobStateStore().Record(job.Id, result);

		Console.WriteLine();
		foreach (DestinationResult destination in result.Destinations)
		{
			Console.WriteLine(destination.Success
				? Lang.T($"{destination.Destination}: saved ", $"{destination.Destination}: spremljeno ") + string.Join(", ", destination.StoredFiles)
				: Lang.T($"{destination.Destination}: ERROR ", $"{destination.Destination}: GREŠKA ") + destination.Error);
			// Removed old backups are listed only when retention deleted some.
			if (destination.DeletedFiles.Count > 0)
			{
				Console.WriteLine(Lang.T("   old backups removed: ", "   obrisani stari backupi: ") + string.Join(", ", destination.DeletedFiles));
			}
		}

		// Exit code 1 on failure, after the lines for each destination have already been shown.
		if (!result.Success)
		{
			Console.Error.WriteLine(Lang.T($"Backup '{job.Name}' failed: {result.Error}", $"Backup '{job.Name}' nije uspio: {result.Error}"));
			return 1;
		}
		Console.WriteLine(Lang.T($"Backup '{job.Name}' finished.", $"Backup '{job.Name}' je završen."));
		return 0;
	}

	/// <summary>
	/// Postavlja OAuth klijent preuzet iz Google Cloud Consolea.
	/// </summary>
	public static int DriveSetup(CliOptions options)
	{
		// A --client-file with no value gives null and this error; when the option is given
		// several times, its last value wins.
		string file = options.Get("client-file")
			?? throw new BackupException(Lang.T("Give the OAuth file: fmbackup drive setup --client-file <json>",
				"Zadaj OAuth datoteku: fmbackup drive setup --client-file <json>"));
		new GoogleAccounts().ConfigureClient(file);
		Console.WriteLine(Lang.T("Google Drive is set up. Link an account with: fmbackup drive add",
			"Google Drive je postavljen. Poveži račun s: fmbackup drive add"));
		return 0;
	}

	/// <summary>
	/// Povezuje Google račun preko preglednika.
	/// </summary>
	public static async Task<int> DriveAddAsync(CancellationToken ct)
	{
		// ct is the token that Program cancels on Ctrl+C.
		GoogleAccount account = await new GoogleAccounts().LinkAsync(ct);
		Console.WriteLine(Lang.T($"Google account {account.Email} is linked.", $"Google račun {account.Email} je povezan."));
		return 0;
	}
}
