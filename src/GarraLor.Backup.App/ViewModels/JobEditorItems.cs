/*
 * Backs the job editor's rows: databases and weekdays carry only a selection flag, while each
 * destination row turns a DestinationConfig into editable fields and back. From maps the retention
 * mode to an index into KeepModes, and ToConfig maps that index back to a keep text that it runs
 * through RetentionPolicy.Parse before building the config. Any path change clears FollowsJobName
 * unless it comes through SuggestPath.
 */
using System.IO;
using System.Linq;
using GarraLor.Backup.Core;
using GarraLor.Backup.Core.GoogleDrive;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GarraLor.Backup.App.ViewModels;

/// <summary>Database in the editor.</summary>
public sealed partial class DatabaseChoice : ObservableObject
{
  public required string Name { get; init; }
  public string Size { get; init; } = string.Empty;
  [ObservableProperty] private bool _isSelected;
}

/// <summary>Weekday in the editor.</summary>
public sealed partial class DayChoice : ObservableObject
{
  public required string Label { get; init; }
  public required DayOfWeek Day { get; init; }
  [ObservableProperty] private bool _isSelected;
}

/// <summary>Destination in the job editor.</summary>
public sealed partial class DestinationRow : ObservableObject
{
  /// <summary>
  /// The order of these labels matches KeepMode: 0 all, 1 latest only, 2 latest N, 3 last N days.
  /// </summary>
  public static readonly string[] KeepModes = Lang.IsCroatian
    ? ["Čuvaj sve backupe", "Samo zadnji backup", "Zadnjih N backupa", "Backupe iz zadnjih N dana"]
    : ["Keep all backups", "Only the latest backup", "The latest N backups", "Backups from the last N days"];

  public required string Type { get; init; }
  public bool IsDrive => Type == DestinationConfig.GoogleDriveType;
  public string Title => IsDrive ? "Google Drive" : Lang.T("Folder", "Mapa");
  public IReadOnlyList<string> Accounts { get; init; } = [];

  [ObservableProperty] private string _path = string.Empty;
  /// <summary>
  /// KeepMode also raises NeedsNumber, because only modes 2 and 3 show the number field.
  /// </summary>
  [ObservableProperty, NotifyPropertyChangedFor(nameof(NeedsNumber))] private int _keepMode;
  [ObservableProperty] private string _keepNumber = "7";
  [ObservableProperty] private string? _account;

  /// <summary>False after the file name is touched, so changing the job name does not overwrite it.</summary>
  public bool FollowsJobName { get; set; }

  private bool _settingSuggestion;
  /// <summary>
  /// The generated Path setter calls this, so any path change not made by SuggestPath counts as a
  /// user edit.
  /// </summary>
  partial void OnPathChanged(string value)
  {
    if (!_settingSuggestion)
      FollowsJobName = false;
  }

  /// <summary>Fills in the file name suggested from the database and the job. Does not count as editing it.</summary>
  public void SuggestPath(string path)
  {
    // The flag is raised only around the assignment so OnPathChanged leaves FollowsJobName as it
    // is.
    _settingSuggestion = true;
    Path = path;
    _settingSuggestion = false;
  }

  public bool NeedsNumber => KeepMode is 2 or 3;

  public static DestinationRow From(DestinationConfig config, IReadOnlyList<string> accounts)
  {
    RetentionPolicy retention = config.Retention;
    DestinationRow row = new()
    {
      Type = config.Type,
      Path = config.Path,
      Account = config.Account,
      Accounts = accounts,
      KeepMode = retention.Mode switch
      {
        RetentionMode.KeepLast => 1,
        RetentionMode.KeepCount => 2,
        RetentionMode.KeepDays => 3,
        _ => 0,
      }
    };
    // Only count and days modes carry a value; for example KeepDays with Value 14 gives "14", any
    // other mode falls back to "7".
    row.KeepNumber = retention.Mode is RetentionMode.KeepCount or RetentionMode.KeepDays ? retention.Value.ToString() : "7";
    return row;
  }

  public DestinationConfig ToConfig()
  {
    // For example KeepMode 2 with KeepNumber " 5 " gives "count:5"; any index other than 1 to 3
    // gives "all".
    string text = KeepMode switch
    {
      1 => "last",
      2 => "count:" + KeepNumber.Trim(),
      3 => "days:" + KeepNumber.Trim(),
      _ => "all",
    };
    // The parsed policy is not kept; Keep stores the text itself.
    RetentionPolicy.Parse(text);
    return new DestinationConfig
    {
      Type = Type,
      Path = IsDrive ? GoogleDriveDestination.NormalizeFolder(Path) : Path.Trim(),
      Account = IsDrive ? Account : null,
      Keep = text
    };
  }
}
