/*
 * Shows whether the Windows service "GarraLorBackup" is installed and running, explains who makes
 * scheduled backups, mirrors the per-user Run entry and shows the newest log lines. Refresh reads
 * the service list, sets Status and Explanation, reads the Run key and reloads the log; it runs
 * again when SchedulerInApp changes and after an elevated command is started. Install and
 * Uninstall ask for confirmation, then start fmbackup.exe from an elevated cmd window. The
 * _readingRegistry flag keeps the StartWithWindows handler from writing back the value Refresh has
 * just read.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using GarraLor.Backup.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace GarraLor.Backup.App.ViewModels;

public sealed partial class ServiceViewModel : ObservableObject
{
  private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
  /// <summary>
  /// This is both the Run value name and the title of the confirmation dialog.
  /// </summary>
  private const string RunValue = "GarraLor Backup";

  /// <summary>
  /// A new FileLog is created on each read to get the current file name.
  /// </summary>
  public string LogFile => new FileLog().CurrentFile;

  [ObservableProperty] private bool _isInstalled;
  [ObservableProperty] private string _status = string.Empty;
  [ObservableProperty] private string _explanation = string.Empty;
  [ObservableProperty] private bool _schedulerInApp;
  [ObservableProperty] private bool _startWithWindows;
  /// <summary>
  /// Raised while Refresh sets StartWithWindows so OnStartWithWindowsChanged does not touch the
  /// registry.
  /// </summary>
  private bool _readingRegistry;
  [ObservableProperty] private string _logText = string.Empty;

  public void Refresh()
  {
    ServiceController[] services = ServiceController.GetServices();
    ServiceController? service = services.FirstOrDefault(s => s.ServiceName == "GarraLorBackup");
    IsInstalled = service is not null;
    Status = service is null
      ? Lang.T(@"The service is not installed", @"Servis nije instaliran")
      : service.Status == ServiceControllerStatus.Running
        ? Lang.T(@"The service is running", @"Servis radi")
        : Lang.T($"The service is installed but not running ({service.Status})", $"Servis je instaliran, ali ne radi ({service.Status})");
    // An installed service takes priority over SchedulerInApp when choosing the explanation,
    // whether or not it is running.
    Explanation = service is not null
      ? Lang.T(@"The service makes scheduled backups, even when nobody is signed in. This program only shows the status and reports results.", @"Zakazane backupe radi servis, i kad nitko nije prijavljen. Ovaj program samo prikazuje stanje i javlja rezultate.")
      : SchedulerInApp
        ? Lang.T(@"This program makes scheduled backups while it runs (icon in the notification area). Install the service to back up without anyone signed in.", @"Zakazane backupe radi ovaj program dok je pokrenut (ikona u traci obavijesti). Za rad bez prijavljenog korisnika instaliraj servis.")
        : Lang.T(@"Scheduled backups are not being made right now.", @"Zakazani backupi se trenutno ne rade.");
    // Every controller returned by GetServices is disposed here, including the one found, after
    // its status has been read.
    foreach (ServiceController each in services)
      each.Dispose();
    using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey);
    _readingRegistry = true;
    // Only the presence of the value is checked, not the command it holds.
    StartWithWindows = key?.GetValue(RunValue) is not null;
    _readingRegistry = false;
    RefreshLog();
  }

  [RelayCommand]
  private void RefreshLog()
  {
    try
    {
      // Shows the last 300 lines newest first; a read error puts the exception message in the log
      // box instead.
      LogText = File.Exists(LogFile)
        ? string.Join(Environment.NewLine, File.ReadLines(LogFile).TakeLast(300).Reverse())
        : Lang.T(@"The log is empty.", @"Log je prazan.");
    }
    catch (IOException exception)
    {
      LogText = exception.Message;
    }
  }

  [RelayCommand]
  private void OpenGuide() => App.OpenGuide();

  [RelayCommand]
  private void OpenLogFolder() => Process.Start(new ProcessStartInfo("explorer.exe", "\"" + AppPaths.LogFolder + "\"") { UseShellExecute = true });

  /// <summary>
  /// Refreshing updates Explanation, which depends on SchedulerInApp when no service is installed.
  /// </summary>
  partial void OnSchedulerInAppChanged(bool value) => Refresh();

  partial void OnStartWithWindowsChanged(bool value)
  {
    if (_readingRegistry)
      return;
    using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey)!;
    if (value)
      key.SetValue(RunValue, "\"" + Environment.ProcessPath + "\" --tray");
    else
      key.DeleteValue(RunValue, throwOnMissingValue: false);
  }

  [RelayCommand]
  private void Install() => RunElevated("service install --all-local", Lang.T(
    "Install the GarraLor Backup service?\n\nWindows will ask for administrator permission. The service is copied to Program Files, runs as NT SERVICE\\GarraLorBackup and gets the sysadmin role on the local SQL Servers so it can make backups.",
    "Instalirati servis GarraLor Backup?\n\nWindows će tražiti administratorsku dozvolu. Servis se kopira u Program Files, radi kao račun NT SERVICE\\GarraLorBackup i na lokalnim SQL Serverima dobiva ulogu sysadmin kako bi mogao raditi backup."));

  [RelayCommand]
  private void Uninstall() => RunElevated("service uninstall", Lang.T(
    "Remove the GarraLor Backup service?\n\nJobs, logs and backups stay.",
    "Ukloniti servis GarraLor Backup?\n\nPoslovi, logovi i backupi ostaju."));

  private void RunElevated(string arguments, string question)
  {
    if (!Dialogs.Confirm(question, RunValue))
      return;
    string executable = Path.Combine(AppContext.BaseDirectory, "fmbackup.exe");
    try
    {
      // /k keeps the window open so the output can be read; the runas verb requests administrator
      // rights, which needs UseShellExecute.
      ProcessStartInfo startInfo = new("cmd.exe", $"/k \"\"{executable}\" {arguments}\"") { UseShellExecute = true, Verb = "runas" };
      using Process? process = Process.Start(startInfo);
    }
    catch (System.ComponentModel.Win32Exception)
    {
      // Returning here skips both the info dialog and the Refresh.
      return; // UAC cancelled.
    }
    // The started process is not awaited, so the following Refresh can run before the command has
    // finished.
    Dialogs.Info(Lang.T(
      @"When the command in the black window finishes, close it. If the service was installed, restart GarraLor Backup so the service takes over the schedule.",
      @"Kad naredba u crnom prozoru završi, zatvori ga. Ako je servis instaliran, ponovno pokreni GarraLor Backup kako bi raspored preuzeo servis."));
    Refresh();
  }
}
