/*
 * Drives the Windows service that runs scheduled backups: hosting it under the Service Control
 * Manager, running the same scheduler in the console, installing, uninstalling and reporting
 * status. Install stops any running instance and copies the program into Program Files. It then
 * creates or reconfigures the service through sc.exe, gives the service account write access to
 * the data folder, grants it sysadmin on the chosen SQL Server instances, and starts it. External
 * tools go through Run, which turns a nonzero exit code into a BackupException; the administrator
 * check also throws one.
 */
using System.ServiceProcess;

using GarraLor.Backup.Core;

using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

/// <summary>
/// Naredbe za upravljanje Windows servisom "GarraLorBackup"
/// koji na računalu drži izvršavanje zakazanih backupa.
/// </summary>
internal static class ServiceCli
{
	public const string ServiceName = "GarraLorBackup";
	/// <summary>
	/// A Windows virtual service account, whose name must match ServiceName; SQL logins and folder
	/// permissions are granted to this name.
	/// </summary>
	public const string ServiceAccount = @"NT SERVICE\GarraLorBackup";

	public static string InstallFolder =>
		Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "GarraLor Backup");

	/// <summary>
	/// Host koji služi za vrijeme podizanja servisa (Service Control Manager ga pokreće samog).
	/// </summary>
	public static async Task<int> HostAsync()
	{
		// Used when the program is started with the service-host argument set in the binPath
		// below. AddWindowsService ties the host's lifetime to the Service Control Manager's start
		// and stop commands.
		HostApplicationBuilder builder = Host.CreateApplicationBuilder();
		builder.Services.AddWindowsService(options => options.ServiceName = ServiceName);
		builder.Services.AddHostedService<SchedulerWorker>();
		await builder.Build().RunAsync();
		return 0;
	}

	/// <summary>
	/// Raspored se izvršava u prvom planu u tekućem terminalu; zaustavljanje: Ctrl+C.
	/// </summary>
	public static async Task<int> RunInConsoleAsync(CancellationToken ct)
	{
		// Echo also prints every log line to the terminal, unlike the service, whose FileLog
		// writes only to the file.
		FileLog log = new()
		{
			Echo = line => Console.WriteLine(line)
		};
		Console.WriteLine(Lang.T(
			"The scheduler runs in this window. Stop it with Ctrl+C.",
			"Raspored radi u ovom prozoru. Zaustavljanje: Ctrl+C."));

		BackupScheduler scheduler = new(new JobStore(), new JobStateStore(), new BackupJobRunner(log), log);
		await scheduler.RunAsync(ct);
		return 0;
	}

	public static async Task<int> InstallAsync(CliOptions options, CancellationToken ct)
	{
		RequireAdministrator();
		// The service is stopped before copying, so its running process does not hold the program
		// files that are overwritten next.
		Stop();

		// The trailing separator is trimmed so that a base directory ending in a backslash still
		// compares equal to InstallFolder, which has none; when they match, the copy is skipped.
		string source = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
		string target = InstallFolder;
		if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
		{
			Console.WriteLine(Lang.T($"Copying the program to {target}...", $"Kopiram program u {target}..."));
			CopyFolder(source, target);
		}

		string exe = Path.Combine(target, "fmbackup.exe");
		if (ServiceController.GetServices().Any(s => s.ServiceName == ServiceName))
		{
			// The escaped quotes make binPath equal to "\"<exe>\" service-host", so a path with
			// spaces is quoted inside the value. An existing service is reconfigured rather than
			// recreated, which keeps its registration.
			Sc($"config {ServiceName} binPath= \"\\\"{exe}\\\" service-host\" start= delayed-auto obj= \"{ServiceAccount}\"");
		}
		else
		{
			Sc($"create {ServiceName} binPath= \"\\\"{exe}\\\" service-host\" start= delayed-auto obj= \"{ServiceAccount}\" DisplayName= \"GarraLor Backup\"");
		}

		Sc($"description {ServiceName} \"{Lang.T(
			"Scheduled backups of SQL Server databases to a folder and Google Drive (Dradavan).",
			"Zakazani backup SQL Server baza u mapu i na Google Drive (Dradavan).")}\"");

		// Ako se proces srušio, SCM ga pokuša ponovo pokrenuti.
		Sc($"failure {ServiceName} reset= 86400 actions= restart/60000/restart/60000/restart/300000");

		Directory.CreateDirectory(AppPaths.DataRoot);
		// The installing administrator is granted access by SID (the * prefix in icacls).
		// (OI)(CI)M gives inheritable Modify; /T applies it recursively and /C continues past
		// errors.
		string adminSid = System.Security.Principal.WindowsIdentity.GetCurrent().User!.Value;
		Run("icacls.exe", $"\"{AppPaths.DataRoot}\" /grant \"{ServiceAccount}:(OI)(CI)M\" \"*{adminSid}:(OI)(CI)M\" /T /Q /C");
		Console.WriteLine(Lang.T($"The service may write to {AppPaths.DataRoot}.", $"Servis smije pisati u {AppPaths.DataRoot}."));

		// Only jobs with no user name are collected, since they connect with Windows sign-in and
		// so run as the service account.
		IEnumerable<string> jobServers = new JobStore().Load()
			.Where(j => string.IsNullOrEmpty(j.UserName))
			.Select(j => j.Server);
		IReadOnlyList<string> instances = options.Has("all-local")
			? SqlServerInspector.ListLocalInstances()
			: Array.Empty<string>();
		// Servers from jobs, --sql and --all-local are merged case-insensitively, so
		// ".\SQLEXPRESS" and ".\sqlexpress" are granted once.
		List<string> servers = jobServers.Concat(options.GetAll("sql")).Concat(instances)
			.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		foreach (string server in servers)
		{
			await GrantSqlAsync(server, ct);
		}

		if (servers.Count == 0)
		{
			Console.WriteLine(Lang.T(
				@"No jobs use Windows sign-in; SQL permissions were not changed. Add a server with --sql .\SQLEXPRESS or --all-local.",
				@"Nema poslova s Windows prijavom; SQL dozvole nisu mijenjane. Za server dodaj --sql .\SQLEXPRESS ili --all-local."));
		}

		Sc($"start {ServiceName}");
		Console.WriteLine();
		Console.WriteLine(Lang.T(
			"The GarraLor Backup service is installed and running. Status: fmbackup service status",
			"Servis GarraLor Backup je instaliran i pokrenut. Stanje: fmbackup service status"));
		return 0;
	}

	/// <summary>
	/// Removes only the service registration; data, backups and the SQL login stay.
	/// </summary>
	public static int Uninstall()
	{
		RequireAdministrator();
		Stop();
		Sc($"delete {ServiceName}");
		Console.WriteLine(Lang.T(
			"The service was removed. Jobs, logs and backups were not touched.",
			"Servis je uklonjen. Poslovi, logovi i backupi nisu dirani."));
		Console.WriteLine(Lang.T(
			@"The SQL login NT SERVICE\GarraLorBackup remains; remove it in SQL Server if you no longer need it.",
			@"SQL prijava NT SERVICE\GarraLorBackup je ostala; ukloni je u SQL Serveru ako je više ne trebaš."));
		return 0;
	}

	public static int Status(CliOptions options)
	{
		ServiceController? service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == ServiceName);
		Console.WriteLine(service == null
			? Lang.T("The GarraLor Backup service is not installed (fmbackup service install, as administrator).",
				"Servis GarraLor Backup nije instaliran (fmbackup service install, kao administrator).")
			: Lang.T($"GarraLor Backup service: {Translate(service.Status)}", $"Servis GarraLor Backup: {Translate(service.Status)}"));
		Console.WriteLine();
		Cli.JobList(options);
		// Creates a FileLog only to show the path of its current file.
		Console.WriteLine($"Log: {new FileLog().CurrentFile}");
		return 0;
	}

	/// <summary>
	/// Daje servisu punu sysadmin ulogu na zadanom SQL Serveru (u toku same instalacije).
	/// </summary>
	private static async Task GrantSqlAsync(string server, CancellationToken ct)
	{
		try
		{
			// Connects to master with no user name or password, as the user running install.
			SqlConnection connection = await new SqlServerConnection(server, null, null).OpenAsync(ct, "master");
			await using (connection)
			{
				// Idempotent: the login is created only when missing and the role is added only
				// when absent, so repeated installs do not fail.
				const string sql = @"IF SUSER_ID(@login) IS NULL
    EXEC (N'CREATE LOGIN ' + @quoted + N' FROM WINDOWS');
IF IS_SRVROLEMEMBER('sysadmin', @login) <> 1
    EXEC sp_addsrvrolemember @login, 'sysadmin';";
				SqlCommand command = new(sql, connection);
				await using (command)
				{
					command.Parameters.AddWithValue("@login", ServiceAccount);
					// CREATE LOGIN cannot take a parameter as its name, so the name is
					// bracket-quoted with any ] doubled and run through EXEC.
					command.Parameters.AddWithValue("@quoted", "[" + ServiceAccount.Replace("]", "]]") + "]");
					await command.ExecuteNonQueryAsync(ct);
					Console.WriteLine(Lang.T(
						$"SQL Server {server}: {ServiceAccount} may now run backups (sysadmin role).",
						$"SQL Server {server}: {ServiceAccount} smije raditi backup (uloga sysadmin)."));
				}
			}
		}
		catch (SqlException ex)
		{
			// Only SqlException is caught, so one unreachable server warns and install continues
			// with the rest; other exceptions propagate.
			Console.WriteLine(Lang.T(
				$"WARNING: SQL Server {server}: permission not added ({ex.Message}). Backups from that server will not work from the service.",
				$"UPOZORENJE: SQL Server {server}: dozvola nije dodana ({ex.Message}). Backup s tog servera neće raditi iz servisa."));
		}
	}

	private static void Stop()
	{
		ServiceController? service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == ServiceName);
		if (service != null && service.Status != ServiceControllerStatus.Stopped)
		{
			service.Stop();
			// Waits up to 60 seconds; if the service has not stopped by then, WaitForStatus throws
			// and install or uninstall stops.
			service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
		}
	}

	/// <summary>
	/// Overwrites existing files but deletes nothing from the target, so files absent from the
	/// source remain.
	/// </summary>
	private static void CopyFolder(string source, string target)
	{
		foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
		{
			string to = Path.Combine(target, Path.GetRelativePath(source, file));
			Directory.CreateDirectory(Path.GetDirectoryName(to)!);
			File.Copy(file, to, true);
		}
	}

	private static void Sc(string arguments) => Run("sc.exe", arguments);

	private static void Run(string program, string arguments)
	{
		System.Diagnostics.ProcessStartInfo info = new(program, arguments)
		{
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			UseShellExecute = false
		};
		using System.Diagnostics.Process? process = System.Diagnostics.Process.Start(info);
		// Standard error is read asynchronously while standard output is read to the end; this
		// stops either pipe from filling and blocking the process.
		Task<string> errors = process!.StandardError.ReadToEndAsync();
		string output = process.StandardOutput.ReadToEnd() + errors.Result;
		process.WaitForExit();
		if (process.ExitCode != 0)
		{
			// The message names only the first argument word, for example "sc.exe config failed:
			// …", followed by the tool's combined output.
			throw new BackupException(Lang.T(
				$"{program} {arguments.Split(' ')[0]} failed: {output.Trim()}",
				$"{program} {arguments.Split(' ')[0]} nije uspio: {output.Trim()}"));
		}
	}

	private static void RequireAdministrator()
	{
		System.Security.Principal.WindowsPrincipal principal = new(System.Security.Principal.WindowsIdentity.GetCurrent());
		if (!principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator))
		{
			throw new BackupException(Lang.T(
				"This command needs administrator rights. Open the terminal as administrator (Run as administrator) and try again.",
				"Ova naredba treba administratorska prava. Otvori terminal kao administrator (Run as administrator) i ponovi."));
		}
	}

	/// <summary>
	/// Statuses without a translation, such as ContinuePending or PausePending, fall back to the
	/// enum name.
	/// </summary>
	private static string Translate(ServiceControllerStatus status) => status switch
	{
		ServiceControllerStatus.Running => Lang.T("running", "radi"),
		ServiceControllerStatus.Stopped => Lang.T("stopped", "zaustavljen"),
		ServiceControllerStatus.StartPending => Lang.T("starting", "pokreće se"),
		ServiceControllerStatus.StopPending => Lang.T("stopping", "zaustavlja se"),
		ServiceControllerStatus.Paused => Lang.T("paused", "pauziran"),
		_ => status.ToString()
	};
}
