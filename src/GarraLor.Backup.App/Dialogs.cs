/*
 * Modal message boxes titled GarraLor Backup, plus a Yes/No question that has a title of its own.
 */
using System.Windows;

namespace GarraLor.Backup.App;

/// <summary>Message boxes over the main window.</summary>
public static class Dialogs
{
    public static void Info(string message) =>
        MessageBox.Show(message, "GarraLor Backup", MessageBoxButton.OK, MessageBoxImage.Information);

    public static void Error(string message) =>
        MessageBox.Show(message, "GarraLor Backup", MessageBoxButton.OK, MessageBoxImage.Error);

    /// <summary>
    /// True only when Yes is chosen; any other result counts as No.
    /// </summary>
    public static bool Confirm(string question, string title) =>
        MessageBox.Show(question, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
}
