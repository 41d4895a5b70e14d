using Launcher.Core.Accounts;

namespace Launcher.Core.Worlds;

/// <summary>Makes the instance a World needs ready; returns its id.</summary>
public interface IWorldsLaunchPreparation
{
    Task<string> PrepareAsync(WorldsLaunchSelection selection, WorldsLaunchSession preliminaryAuthorization, CancellationToken ct);
}

/// <summary>Starts the game for an account; <c>finalServerAddress</c> is called only when the game is about to start.</summary>
public interface IWorldsGameStarter
{
    Task StartAsync(string instanceId, string accountId, Func<CancellationToken, Task<string?>> finalServerAddress, CancellationToken ct);
}

/// <summary>Launches into a World: a launch session for the selection, the instance prepared for its version,
/// then the game started with the endpoint address the API authorises at that moment. An account switch
/// cancels it (<see cref="OperationCanceledException"/>); withdrawn access surfaces as the API's
/// <see cref="WorldsApiException"/>.</summary>
public sealed class WorldsLaunchCoordinator
{
    private readonly IWorldsClient _client;
    private readonly WorldsAccountSession _session;
    private readonly IAccountStore _accounts;
    private readonly IWorldsLaunchPreparation _preparation;
    private readonly IWorldsGameStarter _starter;

    public WorldsLaunchCoordinator(
        IWorldsClient client,
        WorldsAccountSession session,
        IAccountStore accounts,
        IWorldsLaunchPreparation preparation,
        IWorldsGameStarter starter)
    {
        _client = client;
        _session = session;
        _accounts = accounts;
        _preparation = preparation;
        _starter = starter;
    }

    public async Task LaunchAsync(string bearer, WorldsLaunchSelection selection)
    {
        var generation = _session.Capture();
        var ct = generation.Cancellation;
        var account = _accounts.GetDefault();
        if (account is null || account.Id != generation.AccountId)
        {
            throw new OperationCanceledException(ct);
        }

        var session = await _client.CreateLaunchSessionAsync(bearer, selection, ct).ConfigureAwait(false);
        var instanceId = await _preparation.PrepareAsync(selection, session, ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        await _starter.StartAsync(instanceId, WorldsJavaIdentityProofService.JavaAccountId(account), async startCt =>
        {
            using var both = CancellationTokenSource.CreateLinkedTokenSource(startCt, ct);
            var authorization = await _client.AuthorizeLaunchAsync(bearer, selection.WorldId, session.LaunchSessionId, both.Token)
                .ConfigureAwait(false);
            return authorization.ServerAddress;
        }, ct).ConfigureAwait(false);
    }
}
