using System.ComponentModel;
using System.Windows;

namespace GarraLor.Backup.App;

/// <summary>The main window: a tab for jobs, restore, Google Drive and the service.</summary>
public partial class MainWindow : Window
{
    private bool _hidden;

    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>Closing only hides the window to the tray; the tray menu exits.</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // Cancelling keeps the window alive so ShowMain can show it again.
        e.Cancel = true;
        ((App)Application.Current).HideToTray(!_hidden);
        // Only the first close shows the tray balloon.
        _hidden = true;
    }
}
