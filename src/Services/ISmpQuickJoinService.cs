namespace Launcher.App.Services;

/// <summary>Joins the PellaTia SMP in one step: finds or creates its instance, shows the library and launches it.</summary>
public interface ISmpQuickJoinService
{
    Task JoinAsync();
}
