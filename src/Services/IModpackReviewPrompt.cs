using Launcher.Core.Ai;

namespace Launcher.App.Services;

/// <summary>Lets the player review a proposed modpack before anything installs.</summary>
public interface IModpackReviewPrompt
{
    /// <summary>The player's decision; closing the review without approving declines.</summary>
    Task<ModpackReviewOutcome> ReviewAsync(ModpackProposal proposal);

    /// <summary>Closes the open review, if any, as declined.</summary>
    void CloseOpen();
}
