/*
 * Checks that all seven settings are listed in the in-lobby config catalog under the mod's name.
 * It also checks that changing a field there updates the bound setting and the file on disk.
 */
using System.IO;
using System.Linq;
using InLobbyConfig;
using Xunit;

namespace DroneRespawn.Tests;

public class InLobbyConfigTests
{
    [Fact]
    public void SettingsShowInTheLobbyCatalogAndChangeThroughItsFields()
    {
        var folder = Host.Start();

        var entry = ModConfigCatalog.readOnlyEntries.Single(e => e.DisplayName == "Drone Respawn");
        Assert.Equal(7, entry.SectionFields.Values.Sum(fields => fields.Count));
        entry.SectionFields["Main"].Single(field => field.DisplayName == "Seconds per gold").Value = 3f;
        Assert.Equal(3f, DroneRespawnPlugin.SecondsPerGold.Value);
        Assert.Contains("Seconds per gold = 3\n", File.ReadAllText(Host.ConfigPath(folder)));
    }
}
