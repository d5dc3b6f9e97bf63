/*
 * Checks that the chainloader loads the plugin and that every setting is written to its config
 * file with its default. It also checks that an edited file is read back on the next start, and
 * that the plugin is refused when the item string parser dependency is absent.
 */
using System.IO;
using BepInEx.Bootstrap;
using InLobbyConfig;
using Xunit;

namespace DroneRespawn.Tests;

public class StartTests
{
    [Fact]
    public void ChainloaderLoadsDroneRespawnWhichBindsItsSettingsIntoItsFile()
    {
        var folder = Host.Start();

        Assert.True(Chainloader.PluginInfos.ContainsKey(DroneRespawnPlugin.PluginGUID));
        var config = File.ReadAllText(Host.ConfigPath(folder));
        foreach (var setting in new[]
        {
            "[Main]", "Enabled = true", "Seconds per gold = 2", "Equipment Drone seconds = 100",
            "[Drone Combiner Station]", "Merged drones keep items = true", "[Drone Operator]", "Drones wait for their Drone Operator = true",
            "[Stages]", "Drones enter every stage = false", "[Items]", "Drone Upgrade Station blacklist = " + DroneItems.DefaultBlacklist,
        })
            Assert.Contains(setting + "\n", config);

        Host.EditSetting(folder, "Seconds per gold", "3");
        // Starting again over the same folder must pick up the edited value.
        Host.Start(folder);
        Assert.Equal(3f, DroneRespawnPlugin.SecondsPerGold.Value);
    }

    [Fact]
    public void WithoutItemStringParserDroneRespawnIsRefused()
    {
        // Only the lobby config plugin and this one are loaded from an empty temporary folder, so
        // the dependency is missing.
        var log = Host.CaptureLog(() => Chainloader.Start(Directory.CreateTempSubdirectory().FullName, typeof(InLobbyConfigPlugin), typeof(DroneRespawnPlugin)));

        Assert.False(Chainloader.PluginInfos.ContainsKey(DroneRespawnPlugin.PluginGUID));
        Assert.Contains("Could not load [DroneRespawn 1.1.3] because it has missing dependencies: Def.ItemStringParser", log);
    }
}
