/*
 * Covers the launcher's base services: localization culture switching and fallback, settings
 * round-tripped through a JSON file, and the account store's default, limit, persistence and
 * change notification. The last test installs a queueing SynchronizationContext while the store is
 * created, to show where Changed is raised for a write made on another thread.
 */
using System.Globalization;
using Launcher.Core.Accounts;
using Launcher.Core.Config;
using Launcher.Core.Localization;

namespace Launcher.Tests.Foundation;

public class FoundationTests
{
    [Fact]
    public void SetCulture_switches_the_table_raises_CultureChanged_and_falls_back()
    {
        var loc = new LocalizationService(CultureInfo.GetCultureInfo("en"));
        var english = loc["Login.Title"];
        var raised = 0;
        loc.CultureChanged += (_, _) => raised++;

        loc.SetCulture(CultureInfo.GetCultureInfo("pl"));

        Assert.Equal(1, raised);
        Assert.Equal("pl", loc.CurrentCulture.TwoLetterISOLanguageName);
        Assert.NotEqual(english, loc["Login.Title"]);
        // An unknown key comes back as the key itself.
        Assert.Equal("No.Such.Key", loc["No.Such.Key"]);

        // A language without a table reads English.
        loc.SetCulture(CultureInfo.GetCultureInfo("fr"));
        Assert.Equal(english, loc["Login.Title"]);
    }

    [Fact]
    public void Settings_survive_save_and_load()
    {
        using var dir = new TempDir();
        var settings = LauncherSettings.Load(dir.File("settings.json"));
        // Before anything is saved, AmbientScene reads as true.
        Assert.True(settings.AmbientScene);
        settings.Language = "de";
        settings.AmbientScene = false;
        settings.GamePreferences.Graphics = GraphicsProfile.High;
        settings.GamePreferences.RequiredMods = ["xaeros-minimap"];
        settings.Save();

        // Load reads back what Save wrote to the same path.
        var loaded = LauncherSettings.Load(dir.File("settings.json"));

        Assert.Equal("de", loaded.Language);
        Assert.False(loaded.AmbientScene);
        Assert.Equal(GraphicsProfile.High, loaded.GamePreferences.Graphics);
        Assert.Equal(["xaeros-minimap"], loaded.GamePreferences.RequiredMods);
    }

    [Fact]
    public void Account_store_keeps_one_default_persists_raises_Changed_and_refuses_the_21st()
    {
        using var dir = new TempDir();
        var store = new AccountStore(dir.File("accounts.json"));
        var changed = 0;
        store.Changed += (_, _) => changed++;

        for (var i = 0; i < AccountStore.MaxAccounts; i++)
        {
            store.AddOrUpdate(new Account { Id = $"a{i}", Username = $"P{i}", Uuid = $"u{i}" });
        }

        // Each addition raises Changed once, and the first account added becomes the default.
        Assert.Equal(AccountStore.MaxAccounts, changed);
        Assert.Equal("a0", store.GetDefault()?.Id);
        Assert.Throws<AccountLimitReachedException>(() =>
            store.AddOrUpdate(new Account { Id = "extra", Username = "X", Uuid = "ux" }));
        // Replacing an existing account is not an addition.
        store.AddOrUpdate(new Account { Id = "a3", Username = "Renamed", Uuid = "u3" });

        // Removing the default account must still leave exactly one default, which the reload
        // checks.
        store.SetDefault("a5");
        store.Remove("a5");

        // A second store on the same file sees every change, which shows they were persisted.
        var reloaded = new AccountStore(dir.File("accounts.json"));
        Assert.Equal(AccountStore.MaxAccounts - 1, reloaded.GetAll().Count);
        Assert.Single(reloaded.GetAll(), a => a.IsDefault);
        Assert.Equal("Renamed", reloaded.GetByUuid("u3")?.Username);
    }

    [Fact]
    public void Account_store_raises_Changed_for_a_write_from_another_thread_on_the_context_it_was_created_on()
    {
        using var dir = new TempDir();
        var ui = new QueueContext();
        var previous = SynchronizationContext.Current;
        // The store is created under the fake UI context, and then the previous context is
        // restored so the test thread itself is not affected.
        SynchronizationContext.SetSynchronizationContext(ui);
        var store = new AccountStore(dir.File("accounts.json"));
        SynchronizationContext.SetSynchronizationContext(previous);
        var raised = 0;
        store.Changed += (_, _) => raised++;

        var writer = new Thread(() => store.AddOrUpdate(new Account { Id = "a", Username = "P", Uuid = "u" }));
        writer.Start();
        // Join makes sure the write has finished before anything is counted.
        writer.Join();

        Assert.Single(store.GetAll());
        // Changed was posted to the captured context rather than raised on the writer thread, so
        // no handler has run yet.
        Assert.Equal(0, raised);
        // Draining the queue runs the posted handler on this thread.
        while (ui.Posted.TryDequeue(out var work))
        {
            work();
        }

        Assert.Equal(1, raised);
    }

    private sealed class QueueContext : SynchronizationContext
    {
        public System.Collections.Concurrent.ConcurrentQueue<Action> Posted { get; } = new();

        /// <summary>
        /// Queues callbacks instead of running them, so the test decides when they execute.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) => Posted.Enqueue(() => d(state));
    }
}
