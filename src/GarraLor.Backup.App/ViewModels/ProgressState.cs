using System;
using CommunityToolkit.Mvvm.ComponentModel;
using GarraLor.Backup.Core;

namespace GarraLor.Backup.App.ViewModels;

/// <summary>How much is done and what is going on now.</summary>
public partial class ProgressState : ObservableObject
{
    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _message = string.Empty;

    [ObservableProperty]
    private double _percent;

    [ObservableProperty]
    private bool _isIndeterminate = true;

    /// <summary>Someone to report to – progress passes from the work thread to the window.</summary>
    public IProgress<ProgressInfo> Reporter => new Progress<ProgressInfo>(p =>
    {
        // Read Reporter on the window thread: each read builds a new Progress that posts to
        // whichever context was current then.
        Message = p.Message;
        // Without a percent the bar runs indeterminate at 0.
        IsIndeterminate = !p.Percent.HasValue;
        Percent = p.Percent ?? 0;
    });

    public void Start(string message)
    {
        IsBusy = true;
        Message = message;
        IsIndeterminate = true;
        Percent = 0;
    }

    public void Stop() => IsBusy = false;
}
