/*
 * Pairs a worlds endpoint state with a display label and exposes its id.
 */
using Launcher.Core.Worlds;

namespace Launcher.App.ViewModels;

public sealed record WorldsEndpointOption(WorldsEndpointState Endpoint, string Label)
{
    public string EndpointId => Endpoint.EndpointId;
}
