using System.Windows.Markup;
using GarraLor.Backup.Core;

namespace GarraLor.Backup.App;

/// <summary>A text in the windows, through <see cref="Lang.T"/>: <c>{app:T 'Run now', 'Pokreni sada'}</c>.</summary>
public sealed class TExtension(string en, string hr) : MarkupExtension
{
    /// <summary>
    /// The language is chosen once, when the XAML is loaded.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => Lang.T(en, hr);
}
