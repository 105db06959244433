/*
 * Runs Program.Main in the test process with console output captured, and checks exit codes and
 * printed text. Before any test runs, a module initializer points the data folder at a new
 * temporary folder, so stored jobs and Drive settings stay out of the real data.
 */
using System.Runtime.CompilerServices;
using GarraLor.Backup.Core;

namespace GarraLor.Backup.Tests;

public sealed class FmbackupTests
{
    /// <summary>fmbackup keeps its data in a folder of the tests' own (AppPaths reads it once).</summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataRoot() => Environment.SetEnvironmentVariable("FMBACKUP_DATA_DIR",
        Path.Combine(Path.GetTempPath(), "garralor-tests", "data-" + Guid.NewGuid().ToString("N")));

    private static async Task<(int Code, string Output, string Error)> RunAsync(params string[] args)
    {
        var (output, error) = (new StringWriter(), new StringWriter());
        // Console.Out and Console.Error are global, so the originals are restored in finally, even
        // when Main throws.
        var (stdout, stderr) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            return (await Program.Main(args), output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    [Fact]
    public async Task Job_list_shows_the_saved_jobs()
    {
        // A daily 22:00 schedule has a next slot, so the listing prints a time rather than manual
        // only.
        var job = new BackupJob
        {
            Name = "Listed",
            AllDatabases = true,
            Destinations = [new DestinationConfig { Path = "/backups", Keep = "days:30" }],
            Schedule = new JobSchedule { Kind = ScheduleKind.Daily, Times = ["22:00"] },
        };
        new JobStore().Add(job);

        var (code, output, _) = await RunAsync("job", "list");

        Assert.Equal(0, code);
        Assert.Contains("Listed", output);
        Assert.Contains("-> " + job.Destinations[0], output);
        Assert.Contains(job.Schedule.Describe(), output);
        Assert.Contains(Lang.When(job.Schedule.Next(DateTime.Now)!.Value), output);
    }

    [Fact]
    public async Task Job_run_of_an_unknown_job_fails_with_its_message()
    {
        // The name arrives as one argument, and the error message quotes it.
        var (code, _, error) = await RunAsync("job", "run", "No such job");

        Assert.Equal(1, code);
        Assert.Contains("'No such job'", error);
    }

    [Fact]
    public async Task Drive_setup_takes_a_valid_client_file_and_refuses_a_broken_one()
    {
        using var temp = new TempFolder();
        // A minimal client file in the installed shape.
        var valid = temp.File("client.json", """
            {"installed":{"client_id":"1.apps.googleusercontent.com","client_secret":"s",
             "auth_uri":"https://accounts.google.com/o/oauth2/auth","token_uri":"https://oauth2.googleapis.com/token"}}
            """);

        Assert.Equal(0, (await RunAsync("drive", "setup", "--client-file", valid)).Code);
        // A new GoogleAccounts instance sees the setting, so the setting is kept beyond the
        // instance that made it.
        Assert.True(new GarraLor.Backup.Core.GoogleDrive.GoogleAccounts().IsClientConfigured);

        var (code, _, error) = await RunAsync("drive", "setup", "--client-file", temp.File("broken.json", "{ broken"));
        Assert.Equal(1, code);
        // A broken file gives exit code 1 with its name in the message.
        Assert.Contains("broken.json", error);
    }

    [Fact]
    public async Task Unknown_command_prints_the_usage()
    {
        // job delete is not a command, so Usage runs and returns 2.
        var (code, output, _) = await RunAsync("job", "delete");

        Assert.Equal(2, code);
        Assert.Contains("fmbackup job list", output);
    }
}
