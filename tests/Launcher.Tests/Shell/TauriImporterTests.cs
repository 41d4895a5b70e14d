/*
 * Tests that TauriImporter reads an accounts.json file and instances/<name>/instance.json folders
 * from a given directory into an AccountStore and an InstanceStore, and reports how many of each
 * it added. The first test runs the importer twice over the same stores to show that a repeat run
 * adds nothing. The second test shows which account entries are dropped.
 */
using Launcher.Core.Accounts;
using Launcher.Core.Config;
using Launcher.Core.Instances;
using Launcher.Core.Migration;

namespace Launcher.Tests.Shell;

public class TauriImporterTests
{
    [Fact]
    public async Task Import_adds_the_old_accounts_and_instances_once()
    {
        using var dir = new TempDir();
        var old = Path.Combine(dir.Path, "old");
        Directory.CreateDirectory(Path.Combine(old, "instances", "survival", "saves", "World"));
        // Steve is typed microsoft and Alex offline. Only the microsoft entry is expected in
        // NeedingReauth after the import.
        File.WriteAllText(Path.Combine(old, "accounts.json"), """
            [{"username":"Steve","uuid":"u1","type":"microsoft"},{"username":"Alex","uuid":"u2","type":"offline"}]
            """);
        File.WriteAllText(Path.Combine(old, "instances", "survival", "instance.json"),
            """{"name":"Survival","version":"1.21.1","loader":"fabric"}""");
        File.WriteAllText(Path.Combine(old, "instances", "survival", "saves", "World", "level.dat"), "x");
        var accounts = new AccountStore(dir.File("accounts.json"));
        var instances = new InstanceStore(dir.File("instances"));
        var importer = new TauriImporter(old);

        Assert.True(importer.DetectTauriInstall());
        var first = await importer.RunAsync(accounts, instances, new LauncherSettings(), null, default);
        // The second run reuses the same stores, so everything the first run added must be
        // recognised: both Imported counts are zero and the store still holds two accounts.
        var second = await importer.RunAsync(accounts, instances, new LauncherSettings(), null, default);

        Assert.Equal((2, 1), (first.Accounts.Imported, first.Instances.Imported));
        Assert.Equal("Steve", Assert.Single(first.Accounts.NeedingReauth).Username);
        Assert.Equal((0, 0), (second.Accounts.Imported, second.Instances.Imported));
        Assert.Equal(2, accounts.GetAll().Count);
        var instance = Assert.Single(await instances.ListAsync());
        Assert.Equal(("Survival", "1.21.1", "fabric"), (instance.Name, instance.Version, instance.Loader));
        // The world file must exist under the new instance's GameDir, so the import copies the
        // saves folder and does not only read instance.json.
        Assert.True(File.Exists(Path.Combine(instance.GameDir, "saves", "World", "level.dat")));
    }

    [Fact]
    public async Task Import_skips_an_account_without_a_name_or_uuid()
    {
        using var dir = new TempDir();
        // Of the three entries, one has an empty username and one has no uuid. Only Alex has both,
        // so exactly one import is expected.
        File.WriteAllText(dir.File("accounts.json"), """
            [{"username":"","uuid":"u1"},{"username":"Nouuid"},{"username":"Alex","uuid":"u2"}]
            """);
        var accounts = new AccountStore(dir.File("store.json"));

        var result = await new TauriImporter(dir.Path).RunAsync(accounts, new InstanceStore(dir.File("instances")), new LauncherSettings(), null, default);

        Assert.Equal(1, result.Accounts.Imported);
        Assert.Equal("Alex", Assert.Single(accounts.GetAll()).Username);
    }
}
