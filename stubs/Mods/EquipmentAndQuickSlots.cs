// Stand-in for Equipment and Quick Slots: the plug-in only checks that it is loaded.
using BepInEx;

namespace EquipmentAndQuickSlots
{
    [BepInPlugin("randyknapp.mods.equipmentandquickslots", "Equipment and Quick Slots", "2.1.0")]
    public class EquipmentAndQuickSlots : BaseUnityPlugin { }
}
