namespace Launcher.App.ViewModels;

/// <summary>A selectable preference: its display label and key.</summary>
public sealed record PrefOption(string Label, string Key);

/// <summary>An instance choice in the change-instance picker popup (Id is ""
/// for the Auto-Generate option).</summary>
public sealed class InstanceOption
{
    /// <summary>
    /// All four values are fixed here because there are no setters. A changed choice needs a new
    /// instance.
    /// </summary>
    public InstanceOption(string id, string name, string descriptor, string label)
    {
        this.Id = id;
        this.Name = name;
        this.Descriptor = descriptor;
        this.Label = label;
    }

    public string Id { get; }

    public string Name { get; }

    public string Descriptor { get; }

    public string Label { get; }
}
