namespace Launcher.App.ViewModels;

/// <summary>A selectable preference: its display label and key.</summary>
public sealed record PrefOption(string Label, string Key);
