// Stand-in for AzuExtendedPlayerInventory's plugin: its equipment row setting.
using BepInEx;
using BepInEx.Configuration;

namespace AzuExtendedPlayerInventory
{
    [BepInPlugin("Azumatt.AzuExtendedPlayerInventory", "AzuExtendedPlayerInventory", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public enum Toggle
        {
            Off,
            On
        }

        internal static ConfigEntry<Toggle> EquipmentRow;

        private void Awake()
        {
            EquipmentRow = Config.Bind("2 - Inventory", "Enable Equipment Row", Toggle.On,
                "Adds the equipment and quick slots as rows at the bottom of the player's inventory.");
        }
    }
}
