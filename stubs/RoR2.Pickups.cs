// Stand-in for the game's pickups and pickers (RoR2): a pickup for each item and equipment, and a picker that offers
// the options it was given. Not the game: only what the plug-in and the rest of the stand-in use.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public struct PickupIndex
    {
        public int value;
    }

    public class PickupDef
    {
        public PickupIndex pickupIndex;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
    }

    public struct UniquePickup
    {
        public PickupIndex pickupIndex;
    }

    public static class PickupCatalog
    {
        // Items first, then equipment.
        private static readonly PickupDef[] pickups = GameContent.items.Select(item => new PickupDef { itemIndex = item.itemIndex })
            .Concat(GameContent.equipment.Select(equipment => new PickupDef { equipmentIndex = equipment.equipmentIndex }))
            .Select((pickup, i) =>
            {
                pickup.pickupIndex = new PickupIndex { value = i };
                return pickup;
            })
            .ToArray();

        public static PickupDef GetPickupDef(PickupIndex pickupIndex) => pickups.ElementAtOrDefault(pickupIndex.value);

        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) => pickups.First(pickup => pickup.itemIndex == itemIndex).pickupIndex;

        public static PickupIndex FindPickupIndex(EquipmentIndex equipmentIndex) => pickups.First(pickup => pickup.equipmentIndex == equipmentIndex).pickupIndex;
    }

    public class Interactor : MonoBehaviour
    {
    }

    public class PickupPickerController : MonoBehaviour
    {
        public struct Option
        {
            public UniquePickup pickup;
        }

        /// <summary>
        /// What the picker was given to offer.
        /// </summary>
        public Option[] options = new Option[0];

        public List<Option> GetGeneratedOptionsFromInteractor(Interactor activator) =>
            On.RoR2.PickupPickerController.getGeneratedOptionsFromInteractor.Invoke(this, activator);

        internal List<Option> OrigGetGeneratedOptionsFromInteractor(Interactor activator) => new(options);
    }
}

namespace RoR2.Scripts.GameBehaviors
{
    /// <summary>
    /// Marks the Drone Upgrade Station.
    /// </summary>
    public class AssemblyStationController : MonoBehaviour
    {
    }
}
