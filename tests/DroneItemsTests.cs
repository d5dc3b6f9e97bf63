/*
 * Checks which options a picker offers once the plug-ins are loaded. Offered builds a picker that
 * holds every catalog item plus the Fruit equipment, adds an AssemblyStationController only when
 * asked, and returns what GetGeneratedOptionsFromInteractor gives for the player's Interactor.
 * Each test calls Host.Start first. OfferedOptions writes a blacklist into the folder from that
 * start and then starts again on that folder, so the edited value is read.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Scripts.GameBehaviors;
using UnityEngine;
using Xunit;

namespace DroneRespawn.Tests;

public class DroneItemsTests
{
    /// <summary>
    /// What a picker given every item and one equipment offers the player.
    /// </summary>
    private static List<PickupIndex> Offered(bool upgradeStation = true)
    {
        var picker = new GameObject("Picker").AddComponent<PickupPickerController>();
        if (upgradeStation) picker.gameObject.AddComponent<AssemblyStationController>();
        picker.options = ItemCatalog.allItems.Select(PickupCatalog.FindPickupIndex).Append(PickupCatalog.FindPickupIndex(EquipmentCatalog.FindEquipmentIndex("Fruit")))
            .Select(pickupIndex => new PickupPickerController.Option { pickup = new UniquePickup { pickupIndex = pickupIndex } }).ToArray();
        return picker.GetGeneratedOptionsFromInteractor(Host.Player.GetBody().GetComponent<Interactor>()).Select(option => option.pickup.pickupIndex).ToList();
    }

    private static PickupIndex Pickup(string itemName) => PickupCatalog.FindPickupIndex(Host.Item(itemName));

    [Fact]
    public void UpgradeStationLeavesOutTheDefaultBlacklist()
    {
        Host.Start();

        var offered = Offered();
        Assert.DoesNotContain(Pickup("Squid"), offered);
        Assert.DoesNotContain(Pickup("ScrapWhite"), offered);
        Assert.Contains(Pickup("Syringe"), offered);
    }

    [Theory]
    [InlineData("Syringe & Hoof", true, 2)] // Edited in the settings file.
    [InlineData("", true, 0)] // Every item offered.
    [InlineData(null, false, 0)] // Another picker is left as it is.
    [InlineData("Syringe &", true, 0)] // Unreadable: logged, nothing left out.
    public void OfferedOptions(string blacklist, bool upgradeStation, int leftOut)
    {
        var folder = Host.Start();
        if (blacklist != null)
        {
            Host.EditSetting(folder, "Drone Upgrade Station blacklist", blacklist);
            Host.Start(folder);
        }

        // For example, "Syringe & Hoof" gives 23 + 1 - 2 = 22. The null case keeps the default
        // blacklist but has no station, so nothing is left out.
        var log = Host.CaptureLog(() => Assert.Equal(ItemCatalog.allItems.Count() + 1 - leftOut, Offered(upgradeStation).Count));
        Assert.Equal(blacklist == "Syringe &", log.Contains("Could not read the Drone Upgrade Station blacklist"));
        if (leftOut > 0) Assert.DoesNotContain(Pickup("Hoof"), Offered());
        // The equipment is always offered.
        Assert.Contains(PickupCatalog.FindPickupIndex(EquipmentCatalog.FindEquipmentIndex("Fruit")), Offered(upgradeStation));
    }
}
