/*
 * Turns Google Drive backup groups, single Drive backups and linked Google accounts into text for
 * the window, using Lang for dates, sizes and counts. AccountsViewModel copies the account list of
 * one GoogleAccounts instance into an observable collection. Each command that changes accounts or
 * the OAuth client ends with Refresh, so the list, the selection and IsClientConfigured match the
 * stored state.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarraLor.Backup.Core;
using GarraLor.Backup.Core.GoogleDrive;

namespace GarraLor.Backup.App.ViewModels;

/// <summary>
/// One group of backups on Google Drive, named by its prefix.
/// </summary>
public sealed class ClientRow
{
    public ClientRow(DriveBackupGroup group) => Group = group;

    public DriveBackupGroup Group { get; }
    public string Name => Group.Prefix;
    public string Latest => Lang.When(Group.Latest.Timestamp);
    public string Owner => string.Join(", ", Group.Owners);

    public string Details =>
        $"{Lang.Backups(Group.Backups.Count)} · {Lang.Size(Group.TotalBytes)} · {Owner}";

    // 0 = up to two days, 1 = up to a week, 2 = older.
    public int AgeLevel
    {
        get
        {
            // Uses the fractional TotalDays of the exact time, so a backup 2.5 days old is already
            // level 1, while Age compares calendar dates.
            var days = (DateTime.Now - Group.Latest.Timestamp).TotalDays;
            return days <= 2 ? 0 : days <= 7 ? 1 : 2;
        }
    }

    public string Age
    {
        get
        {
            // Dates, not times, are compared, so a backup made at 23:00 yesterday reads
            // "yesterday" at 01:00 today, and a future timestamp reads as today. Months are whole
            // 30-day blocks: 45 days gives 1 and 364 days gives 12.
            var days = (DateTime.Now.Date - Group.Latest.Timestamp.Date).Days;
            return days switch
            {
                <= 0 => Lang.T("today", "danas"),
                1 => Lang.T("yesterday", "jučer"),
                < 31 => Lang.T($"{days} days ago", $"prije {days} dana"),
                < 365 => Lang.T($"{days / 30} mo. ago", $"prije {days / 30} mj."),
                _ => Lang.T($"{days / 365} yr ago", $"prije {days / 365} g."),
            };
        }
    }
}

/// <summary>
/// One backup of the customer's database on Google Drive.
/// </summary>
public sealed class DriveBackupRow
{
    public DriveBackupRow(DriveBackup backup) => Backup = backup;

    public DriveBackup Backup { get; }

    public string Date => Lang.When(Backup.Timestamp);

    public string Size => Lang.Size(Backup.File.SizeBytes);

    public string FileName => Backup.File.Name;
}

/// <summary>
/// The Google Drive tab: the linked accounts, the OAuth client, linking and removing an account.
/// </summary>
public partial class AccountsViewModel : ObservableObject
{
    private readonly GoogleAccounts _accounts = new();

    public ObservableCollection<GoogleAccount> Accounts { get; } = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveCommand))]
    private GoogleAccount? _selected;

    [ObservableProperty] private bool _isClientConfigured;

    [ObservableProperty] private string? _message;

    public void Refresh()
    {
        Accounts.Clear();
        foreach (var account in _accounts.List())
            Accounts.Add(account);
        // The first account is selected, not the one selected before; with no accounts Selected
        // becomes null, which disables RemoveCommand.
        Selected = Accounts.FirstOrDefault();
        IsClientConfigured = _accounts.IsClientConfigured;
    }

    [RelayCommand]
    private void ChooseClientFile()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "OAuth (*.json)|*.json",
            Title = Lang.T("OAuth client file from Google Cloud Console", "OAuth datoteka iz Google Cloud Consolea")
        };
        // A cancelled dialog leaves Message as it was and skips Refresh.
        if (dialog.ShowDialog() != true) return;
        try
        {
            _accounts.ConfigureClient(dialog.FileName);
            Message = null;
        }
        catch (BackupException e) { Message = e.Message; }
        // Runs after success and after a caught BackupException, so IsClientConfigured follows
        // what the store now holds.
        Refresh();
    }

    [RelayCommand]
    private async Task LinkAsync()
    {
        // Set before the await so the prompt shows while the browser sign-in is pending; the
        // result or the error text replaces it.
        Message = Lang.T("Sign in to Google in the browser...", "Prijavi se u Google u pregledniku...");
        try
        {
            var account = await _accounts.LinkAsync(CancellationToken.None);
            Message = Lang.T($"Google account {account.Email} is linked.", $"Google račun {account.Email} je povezan.");
        }
        catch (Exception e) when (e is BackupException or Google.GoogleApiException or System.Net.Http.HttpRequestException)
        {
            // Only these three exception kinds become a message; any other exception leaves the
            // method.
            Message = e.Message;
        }
        Refresh();
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Remove()
    {
        // The command runs only when HasSelection is true, so Selected is set here.
        var account = Selected!;
        if (!Dialogs.Confirm(Lang.T($"Remove Google account {account.Email}?\n\nBackups on Google Drive stay.",
                $"Ukloniti Google račun {account.Email}?\n\nBackupi na Google Driveu ostaju."), "GarraLor Backup")) return;
        _accounts.Remove(account.Id);
        Refresh();
    }

    private bool HasSelection() => Selected is not null;
}
