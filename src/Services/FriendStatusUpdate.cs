using Launcher.Core.Authentication;

namespace Launcher.App.Services;

/// <summary>
/// One friend's status change: who, the new status, what they're playing, and when they
/// were last online.
/// </summary>
public sealed record FriendStatusUpdate(
    string Uuid,
    string Username,
    string Status,
    FriendGameInfo? GameInfo,
    long? LastOnlineAt);
