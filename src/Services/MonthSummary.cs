namespace Launcher.App.Services;

/// <summary>Aggregated play time for one calendar month.</summary>
/// <param name="TotalSec">Total whole seconds played across every day in that month.</param>
/// <param name="Tooltip">Per-month tooltip, e.g. "January played 1 hour 24 minutes".</param>
public sealed record MonthSummary(long TotalSec, string Tooltip);
