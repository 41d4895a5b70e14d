using System.Diagnostics;

namespace Launcher.App;

// In namespace Launcher.App, so name lookup finds it before System.Threading.Tasks.TaskExtensions.
public static class TaskExtensions
{
    /// <summary>Runs <paramref name="task"/> without awaiting it; a fault is logged and swallowed.</summary>
    public static async void SafeFireAndForget(this Task task, string? name = null)
    {
        try
        {
            await task;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Trace.TraceError($"{name ?? "Background task"} failed: {ex}");
        }
    }
}
