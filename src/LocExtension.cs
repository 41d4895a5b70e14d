using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Markup;
using Launcher.Core.Localization;

namespace Launcher.App;

/// <summary>A XAML label from the string tables, <c>Text="{app:Loc Settings.Title}"</c>; it follows
/// <see cref="ILocalizationService.CultureChanged"/>.</summary>
public sealed class LocExtension : MarkupExtension
{
    public LocExtension(string key) => Key = key;

    public string Key { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Binding($"[{Key}]") { Source = LocTable.Instance, Mode = BindingMode.OneWay }.ProvideValue(serviceProvider);
}

/// <summary>The binding source behind <see cref="LocExtension"/>; App attaches the service at start.</summary>
public sealed class LocTable : INotifyPropertyChanged
{
    private ILocalizationService? _loc;

    public static LocTable Instance { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    public string this[string key] => _loc?[key] ?? key;

    public void Attach(ILocalizationService loc)
    {
        _loc = loc;
        loc.CultureChanged += (_, _) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }
}
