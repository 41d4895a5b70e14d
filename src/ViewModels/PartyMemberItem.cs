namespace Launcher.App.ViewModels;

/// <summary>One member of the party card; <see cref="IsLeader"/> marks the party's leader.</summary>
public sealed record PartyMemberItem(string Username, bool IsLeader);
