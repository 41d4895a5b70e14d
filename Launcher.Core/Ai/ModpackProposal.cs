using Launcher.Core.Minecraft;

namespace Launcher.Core.Ai;

/// <summary>A modpack the assistant proposes: where it goes and which mods it holds.</summary>
public sealed record ModpackProposal(string PackId, string Title, string Description, ProposalTarget Target, IReadOnlyList<ProposedMod> Mods)
{
    /// <summary>Why the pack fits, shown under the title: the description.</summary>
    public string Rationale => Description;
}

/// <summary>Where a proposal goes: <see cref="Mode"/> "new_instance" or "existing_instance" (<see cref="InstanceId"/>);
/// <see cref="Loader"/> a loader name or "vanilla"; <see cref="GameConfig"/> the game settings asked for.</summary>
public sealed record ProposalTarget(
    string Mode,
    string? InstanceId,
    string? Name,
    string GameVersion,
    string? Loader,
    string? LoaderVersion,
    int? MemoryMaxMb,
    bool CraftClient,
    GameConfigPlan? GameConfig);

/// <summary>One mod of a proposal; a blank <see cref="Source"/> is Modrinth.</summary>
public sealed record ProposedMod(string? Source, string ProjectId, string? VersionId, string Title, string? IconUrl, string? Kind, string? Reason);
