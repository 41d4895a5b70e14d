/*
 * Passes enable or disable requests to EnabledChanged subscribers.
 */
namespace Launcher.App.Services;

public sealed class AmbientSceneService
{
    public event Action<bool>? EnabledChanged;

    public void SetEnabled(bool enabled)
    {
        EnabledChanged?.Invoke(enabled);
    }
}
