using System.Windows;
using System.Windows.Controls;
using GarraLor.Backup.App.ViewModels;
using GarraLor.Backup.Core;

namespace GarraLor.Backup.App;

/// <summary>The job editor; <see cref="Result"/> is the job when OK was pressed.</summary>
public partial class JobEditorWindow : Window
{
    private readonly JobEditorViewModel _model;

    public JobEditorWindow(JobEditorViewModel model)
    {
        InitializeComponent();
        DataContext = _model = model;
    }

    public BackupJob? Result { get; private set; }

    // Build() sets Error when the job is not valid, and the window stays open.
    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Result is null when the job is invalid. DialogResult is set only on success; that closes
        // the window and reports OK to ShowDialog.
        Result = _model.Build();
        if (Result is not null)
            DialogResult = true;
    }

    /// <summary>
    /// PasswordBox.Password cannot be bound, so every change is copied to the model.
    /// </summary>
    private void Password_Changed(object sender, RoutedEventArgs e) => _model.Password = ((PasswordBox)sender).Password;

    /// <summary>
    /// The editor model does not watch DayChoice.IsSelected, so the view reports day clicks to
    /// refresh the summary.
    /// </summary>
    private void Day_Click(object sender, RoutedEventArgs e) => _model.DayChanged();
}
