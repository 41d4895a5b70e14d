/*
 * Turns a modpack proposal into an editable list of ReviewedMod rows and fills in their Modrinth
 * descriptions. It also searches Modrinth within the proposal's game version and loader so the
 * user can add or remove rows. At the end it gives the rows back as the approved mod list.
 * CanApprove depends on the row count, so every change to Mods raises its change notice.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.Core.Ai;
using Launcher.Core.Localization;
using Launcher.Core.Mods.Modrinth;

namespace Launcher.App.ViewModels;

/// <summary>The review of a proposed modpack: its mods with Modrinth's descriptions, removable, and a
/// Modrinth search to add more.</summary>
public sealed partial class ModReviewViewModel : ObservableObject
{
    /// <summary>
    /// Read-only source of the title, rationale and target. User edits live in Mods, not in this
    /// record.
    /// </summary>
    private readonly ModpackProposal _proposal;
    private readonly IModrinthClient _modrinth;
    private readonly ILocalizationService _loc;

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private string? _errorText;

    public ModReviewViewModel(ModpackProposal proposal, IModrinthClient modrinth, ILocalizationService loc)
    {
        _proposal = proposal;
        _modrinth = modrinth;
        _loc = loc;
        // Seeds one row per proposed mod, in the proposal's order.
        foreach (var mod in proposal.Mods)
        {
            Mods.Add(new ReviewedMod(mod));
        }

        // The handler is attached after seeding, so the initial adds raise nothing. Every later
        // add or remove re-evaluates CanApprove, for example for the approve button.
        Mods.CollectionChanged += (_, _) => OnPropertyChanged(nameof(CanApprove));
    }

    public string Title => _proposal.Title;

    public string Description => _proposal.Rationale;

    /// <summary>"1.21.1 · fabric".</summary>
    public string TargetLine => $"{_proposal.Target.GameVersion} · {(string.IsNullOrEmpty(_proposal.Target.Loader) ? "vanilla" : _proposal.Target.Loader)}";

    public ObservableCollection<ReviewedMod> Mods { get; } = new();

    public ObservableCollection<ModrinthProject> Results { get; } = new();

    /// <summary>Something is left to build: a new instance, mods, or game settings.</summary>
    public bool CanApprove => Mods.Count > 0 || _proposal.Target.Mode != "existing_instance" || _proposal.Target.GameConfig is not null;

    /// <summary>Fills in each Modrinth mod's description (and a missing icon); failures leave them blank.</summary>
    public async Task LoadDescriptionsAsync()
    {
        // Only rows with no source or a "modrinth" source are looked up. Rows from other sources
        // keep a blank description.
        var mods = Mods.Where(m => string.IsNullOrWhiteSpace(m.Mod.Source) || m.Mod.Source == "modrinth").ToList();
        // Any failure of the batch lookup is swallowed, so descriptions and icons stay as they
        // were.
        try
        {
            // One request for all ids. A proposed id may be a project id or a slug, so each row is
            // matched against both below.
            var projects = await _modrinth.GetProjectsAsync(mods.Select(m => m.Mod.ProjectId).ToList());
            foreach (var mod in mods)
            {
                // Matching ignores case. For example, a row with id "sodium" matches the project
                // whose slug is "sodium" even though its id is "AANobbMI".
                var project = projects.FirstOrDefault(p => string.Equals(p.ProjectId, mod.Mod.ProjectId, StringComparison.OrdinalIgnoreCase)
                                                           || string.Equals(p.Slug, mod.Mod.ProjectId, StringComparison.OrdinalIgnoreCase));
                mod.Description = project?.Description;
                // The ??= keeps an icon the row already has and only fills a missing one.
                mod.IconUrl ??= project?.IconUrl;
            }
        }
        catch
        {
        }
    }

    /// <summary>The approved pack: the mods as reviewed.</summary>
    public ModpackReviewOutcome BuildOutcome() =>
        new(true, Mods.Select(m => m.Mod with { IconUrl = m.IconUrl }).ToList());

    [RelayCommand]
    private async Task SearchAsync()
    {
        // Clears the previous error at the start of each search.
        ErrorText = null;
        try
        {
            // A "vanilla" loader is sent as no loader filter. Any other value is passed through
            // unchanged.
            var loader = _proposal.Target.Loader is "vanilla" ? null : _proposal.Target.Loader;
            // Searches with the typed text and the proposal's game version, asking for up to 20
            // hits.
            var found = await _modrinth.SearchAsync(SearchText, _proposal.Target.GameVersion, loader, 20);
            // Results are replaced only after a successful call. On failure the old hits stay
            // visible and the error text is shown instead.
            Results.Clear();
            foreach (var project in found.Hits)
            {
                Results.Add(project);
            }
        }
        catch
        {
            ErrorText = _loc["Mods.Error"];
        }
    }

    [RelayCommand]
    private void Add(ModrinthProject project)
    {
        // Uses the project id and falls back to the slug when the hit has none.
        var id = project.ProjectId ?? project.Slug;
        // A project whose id already matches a row exactly is not added twice.
        if (!Mods.Any(m => m.Mod.ProjectId == id))
        {
            // New rows are marked as Modrinth mods of type "mod". They carry the search hit's
            // description, so no extra lookup is needed.
            Mods.Add(new ReviewedMod(new ProposedMod("modrinth", id, null, project.Title, project.IconUrl, "mod", null)) { Description = project.Description });
        }
    }

    [RelayCommand]
    private void Remove(ReviewedMod mod) => Mods.Remove(mod);
}

/// <summary>One mod row of the review.</summary>
public sealed partial class ReviewedMod(ProposedMod mod) : ObservableObject
{
    [ObservableProperty]
    private string? _description;

    /// <summary>
    /// Starts as the proposed icon and may be filled in later by LoadDescriptionsAsync.
    /// BuildOutcome copies it back into the mod record.
    /// </summary>
    [ObservableProperty]
    private string? _iconUrl = mod.IconUrl;

    /// <summary>
    /// The proposed mod record itself. Only the description and icon change per row.
    /// </summary>
    public ProposedMod Mod { get; } = mod;
}
