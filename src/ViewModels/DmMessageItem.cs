namespace Launcher.App.ViewModels;

/// <summary>
/// A row in a direct message thread; <see cref="IsOwn"/> marks the user's own message.
/// </summary>
public sealed record DmMessageItem(string? Id, bool IsOwn, string Text, string Time);
