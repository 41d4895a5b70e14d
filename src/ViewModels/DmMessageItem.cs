namespace Launcher.App.ViewModels;

/// <summary>
/// A row in a direct message thread; <see cref="Mine"/> marks the user's own message.
/// </summary>
public sealed record DmMessageItem(string Id, bool Mine, string Text, string TimeText);
