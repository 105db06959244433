using CommunityToolkit.Mvvm.ComponentModel;

namespace GarraLor.Backup.App.ViewModels;

/// <summary>The main window ties the panels together and allows updating all of them.</summary>
public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// Each panel is created once and never replaced, so bindings to these properties stay valid
    /// for the window's lifetime.
    /// </summary>
    public JobsViewModel Jobs { get; } = new();
    public RestoreViewModel Restore { get; } = new();
    public AccountsViewModel Accounts { get; } = new();
    public ServiceViewModel Service { get; } = new();

    /// <summary>Back from another panel – backups added in the meantime show up too.</summary>
    public void RefreshAll()
    {
        Jobs.Refresh();
        Accounts.Refresh();
        Service.Refresh();
        Restore.RefreshServers();
    }
}
