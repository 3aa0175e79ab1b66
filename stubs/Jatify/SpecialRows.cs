// Stand-in for Jatify UI's special rows: where its food, tools and mead bars sit in the player's inventory.
namespace Jatify.UI
{
    public static class SpecialRows
    {
        // The bars take the bottom row of the grid.
        private const int BarRows = 1;

        public static int Start => Player.m_localPlayer.GetInventory().GetHeight() - BarRows;
    }
}
