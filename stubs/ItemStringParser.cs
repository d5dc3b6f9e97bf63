// Stand-in for the ItemStringParser mod: a plug-in the chainloader can load, and the parse of an item string, names
// joined by &. Not the mod: only what DroneRespawn calls.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using RoR2;

namespace ItemStringParser;

[BepInPlugin("Def.ItemStringParser", "ItemStringParser", "1.0.0")]
public class ItemStringParserPlugin : BaseUnityPlugin
{
}

public static class ItemStringParser
{
    /// <summary>
    /// Adds each item the string names to the pickups, counting each time it is named. A name it doesn't know is
    /// logged and skipped; a missing name between two &amp; is an error. The stand-in looks up items alone:
    /// includeEquipment and tier are taken as given.
    /// </summary>
    public static void ParseItemString(string itemString, Dictionary<PickupIndex, int> pickups, ManualLogSource logger, bool includeEquipment, int tier)
    {
        var names = itemString.Split('&').Select(name => name.Trim()).ToArray();
        if (names.Contains("")) throw new FormatException($"An item name is missing in \"{itemString}\"");

        foreach (var name in names)
        {
            var itemIndex = ItemCatalog.FindItemIndex(name);
            if (itemIndex == ItemIndex.None)
            {
                logger.LogWarning($"No item is named {name}");
                continue;
            }
            var pickupIndex = PickupCatalog.FindPickupIndex(itemIndex);
            pickups[pickupIndex] = pickups.TryGetValue(pickupIndex, out var count) ? count + 1 : 1;
        }
    }
}
