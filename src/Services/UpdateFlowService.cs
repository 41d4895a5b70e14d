/*
 * Defines the states of the update flow and the event payload that reports each change, with an
 * optional version and the download percentage.
 */
using Velopack;
using Velopack.Sources;

namespace Launcher.App.Services;

public enum UpdateFlowState
{
    Idle,
    Checking,
    Available,
    Downloading,
    Ready,
    ApplyingUpdate,
    UpToDate,
    Error,
}

/// <summary>Payload of the non-modal <see cref="IUpdateService.FlowChanged"/> event.</summary>
public sealed class UpdateFlowEventArgs : EventArgs
{
    /// <summary>
    /// Percent carries download progress; version may be null.
    /// </summary>
    public UpdateFlowEventArgs(UpdateFlowState state, string? version, int percent)
    {
        State = state;
        Version = version;
        Percent = percent;
    }

    public UpdateFlowState State { get; }

    public string? Version { get; }

    /// <summary>Download progress 0–100.</summary>
    public int Percent { get; }
}
