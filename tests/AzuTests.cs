/*
 * Runs the shop with the AzuExtendedPlayerInventory plugin loaded. It checks that the row that
 * plugin adds is left out of the sell list only while its "Enable Equipment Row" toggle is On.
 */
using System.Linq;
using AzuExtendedPlayerInventory;
using Xunit;

namespace BetterTraders.Tests
{
    public class AzuTests : WithPluginTest
    {
        public AzuTests() : base(typeof(AzuExtendedPlayerInventory.Plugin))
        {
        }

        /// <summary>
        /// Single throws unless exactly one config entry has this key.
        /// </summary>
        private BepInEx.Configuration.ConfigEntryBase EquipmentRow =>
            Instance.Config.Single(entry => entry.Key.Key == "Enable Equipment Row").Value;

        /// <summary>
        /// Turns the toggle back On before the base teardown, since the test leaves it Off.
        /// </summary>
        public override void Dispose()
        {
            EquipmentRow.BoxedValue = Plugin.Toggle.On;
            base.Dispose();
        }

        [Fact]
        public void ItsAddedRowIsKeptOutOfTheSellListWhileTheEquipmentRowIsOn()
        {
            World.Give("Copper", 10, 1, 1);
            World.Give("Ruby", 2, 0, 3);

            // 8 slots on an 8 wide grid add one row at the bottom: row 3.
            World.Store.Show(World.Haldor);
            Assert.Equal(new[] { "Copper x10 1" }, Rows());
            World.Store.Hide();

            EquipmentRow.BoxedValue = Plugin.Toggle.Off;
            World.Store.Show(World.Haldor);
            Assert.Equal(new[] { "Copper x10 1", "Ruby x2 40" }, Rows());
        }
    }
}
