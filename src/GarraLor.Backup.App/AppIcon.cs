using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GarraLor.Backup.App;

/// <summary>The program's icon: the system's application icon, for the tray and for the window.</summary>
public static class AppIcon
{
    public static System.Drawing.Icon Icon => System.Drawing.SystemIcons.Application;

    /// <summary>
    /// Built once, when the class is first used. Int32Rect.Empty converts the whole icon for the
    /// WPF window.
    /// </summary>
    public static ImageSource ImageSource { get; } = Imaging.CreateBitmapSourceFromHIcon(
        Icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
}
