using System;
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
        $"{Lang.Backups(Group.Backups.Count)} · {Dialogs.Size(Group.TotalBytes)} · {Owner}";

    // 0 = up to two days, 1 = up to a week, 2 = older.
    public int AgeLevel
    {
        get
        {
            var days = (DateTime.Now - Group.Latest.Timestamp).TotalDays;
            return days <= 2 ? 0 : days <= 7 ? 1 : 2;
        }
    }

    public string Age
    {
        get
        {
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

    public string Size => Dialogs.Size(Backup.File.SizeBytes);

    public string FileName => Backup.File.Name;
}
