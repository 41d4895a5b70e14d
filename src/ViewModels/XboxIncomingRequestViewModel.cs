namespace Launcher.App.ViewModels;

// One incoming Xbox friend request: {xuid, display_name}.
public sealed class XboxIncomingRequestViewModel
{
    public string Xuid { get; }
    public string? DisplayName { get; }

    /// <summary>
    /// Only stores the values; a null display name is kept as null for the view to handle.
    /// </summary>
    public XboxIncomingRequestViewModel(string xuid, string? displayName)
    {
        Xuid = xuid;
        DisplayName = displayName;
    }
}
