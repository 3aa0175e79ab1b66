// Stand-in for AzuExtendedPlayerInventory's API: how many rows it adds to the player's inventory.
using AzuExtendedPlayerInventory;

namespace AzuEPI
{
    public static class API
    {
        // The equipment and quick slots the equipment row holds.
        private const int AddedSlots = 8;

        // Rows added to the bottom of an inventory grid of this width, while the row is enabled.
        public static int GetAddedRows(int width)
        {
            if (Plugin.EquipmentRow == null || Plugin.EquipmentRow.Value != Plugin.Toggle.On)
            {
                return 0;
            }
            return (AddedSlots + width - 1) / width;
        }
    }
}
