/*
 * Entry point of fmbackup: reads the arguments, picks a command by its first two words and returns
 * its exit code. Ctrl+C cancels one shared token instead of ending the process, and a
 * BackupException becomes a message on standard error with code 1.
 */
using GarraLor.Backup.Core;

/// <summary>
/// fmbackup: naredbeni redak i domaćin Windows servisa.
/// </summary>
internal static class Program
{
	internal static async Task<int> Main(string[] args)
	{
		CliOptions options = new(args);
		using CancellationTokenSource cancel = new();
		Console.CancelKeyPress += (_, e) =>
		{
			// Keeping the process alive lets the running command see the cancelled token and
			// finish in its own way.
			e.Cancel = true;
			cancel.Cancel();
		};

		try
		{
			// Missing words are null, so a short or unknown command falls to Usage; service-host
			// matches whatever follows it.
			return (options.Word(0), options.Word(1)) switch
			{
				("job", "list") => Cli.JobList(options),
				("job", "run") => await Cli.JobRunAsync(options, cancel.Token),
				("drive", "setup") => Cli.DriveSetup(options),
				("drive", "add") => await Cli.DriveAddAsync(cancel.Token),
				("service", "install") => await ServiceCli.InstallAsync(options, cancel.Token),
				("service", "uninstall") => ServiceCli.Uninstall(),
				("service", "status") => ServiceCli.Status(options),
				("service", "run") => await ServiceCli.RunInConsoleAsync(cancel.Token),
				("service-host", _) => await ServiceCli.HostAsync(),
				_ => Usage(),
			};
		}
		catch (BackupException ex)
		{
			// Only BackupException is caught here; any other exception leaves Main unhandled.
			Console.Error.WriteLine(ex.Message);
			return 1;
		}
	}

	private static int Usage()
	{
		// Lang.T picks the English or the Croatian help text.
		Console.WriteLine(Lang.T(
			"""
			GarraLor Backup

			  fmbackup job list                              jobs, their schedule and last result
			  fmbackup job run <name>                        run a job now
			  fmbackup drive setup --client-file <json>      set up the Google OAuth client ("Desktop app")
			  fmbackup drive add                             link a Google account
			  fmbackup service install [--all-local] [--sql <server>]...
			                                                 install the Windows service (as administrator)
			  fmbackup service uninstall                     remove the Windows service
			  fmbackup service status                        the service and the jobs
			  fmbackup service run                           run the schedule in this window (Ctrl+C stops it)
			""",
			"""
			GarraLor Backup

			  fmbackup job list                              poslovi, raspored i zadnji ishod
			  fmbackup job run <ime>                         pokreni posao odmah
			  fmbackup drive setup --client-file <json>      postavi Google OAuth klijent ("Desktop app")
			  fmbackup drive add                             poveži Google račun
			  fmbackup service install [--all-local] [--sql <server>]...
			                                                 instaliraj Windows servis (kao administrator)
			  fmbackup service uninstall                     ukloni Windows servis
			  fmbackup service status                        stanje servisa i poslovi
			  fmbackup service run                           raspored u ovom prozoru (Ctrl+C zaustavlja)
			"""));
		// Code 2 marks a usage error, kept apart from 1 for a failed command.
		return 2;
	}
}
