using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jatify.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace BetterTraders.Tests
{
    /// <summary>
    /// A test with another plugin installed. Each plugin is loaded once per run (Jatify's Awake builds a
    /// canvas and patches the store, which a second load would double); the test puts it in the plugin list
    /// (and shows Jatify's canvas), and on Dispose takes it out again. Both times the plugin's caches are
    /// reset, so it sees a fresh session with the plugin and the tests after it one without.
    /// </summary>
    public abstract class WithPluginTest : ShopTest
    {
        private static readonly Dictionary<Type, PluginInfo> Installed = new Dictionary<Type, PluginInfo>();
        private static GameObject jatifyCanvas;
        private readonly PluginInfo plugin;

        protected WithPluginTest(Type type)
        {
            if (!Installed.TryGetValue(type, out plugin))
            {
                Chainloader.LoadPlugins(type);
                plugin = Installed[type] = Chainloader.PluginInfos.Values.Single(p => p.Instance != null && p.Instance.GetType() == type);
                if (type == typeof(Jatify.UI.Plugin)) jatifyCanvas = GameObject.Find("JatifyUI");
            }
            Chainloader.PluginInfos[plugin.Metadata.GUID] = plugin;
            if (type == typeof(Jatify.UI.Plugin)) jatifyCanvas.SetActive(true);
            FreshSession();
        }

        protected BaseUnityPlugin Instance => plugin.Instance;

        public override void Dispose()
        {
            base.Dispose();
            Chainloader.PluginInfos.Remove(plugin.Metadata.GUID);
            if (jatifyCanvas != null) jatifyCanvas.SetActive(false);
            var sell = AccessTools.Method(typeof(StoreWindow), nameof(StoreWindow.Sell));
            if (Harmony.GetPatchInfo(sell) != null) new Harmony(BetterTradersPlugin.Guid).Unpatch(sell, HarmonyPatchType.All, BetterTradersPlugin.Guid);
            FreshSession();
        }

        private static void FreshSession()
        {
            Reset(typeof(JatifyCompat), ("loaded", null), ("jatifyRoot", null), ("itemTipLooked", false), ("itemTipFor", null));
            Reset(typeof(JatifyStyle), ("tried", false), ("available", false));
            Reset(typeof(InventoryBars), ("bound", false), ("jatifyStart", null), ("azuAddedRows", null), ("azuEquipmentRow", null));
            Reset(typeof(JatifySellPatch), ("tried", false));
        }

        private static void Reset(Type type, params (string field, object value)[] fields)
        {
            foreach (var (field, value) in fields) AccessTools.Field(type, field).SetValue(null, value);
        }
    }

    public class JatifyTests : WithPluginTest
    {
        public JatifyTests() : base(typeof(Jatify.UI.Plugin))
        {
        }

        private static RectTransform Window => (RectTransform)GameObject.Find("JatifyUI").transform.Find("jatify-store/Window");

        [Fact]
        public void TheSellPanelGoesBesideJatifysStoreWindowInPlaceOfItsSellArea()
        {
            World.Give("Ruby", 2, 0, 1);
            World.Store.Show(World.Haldor);
            Frame();

            Assert.Same(GameObject.Find("JatifyUI").transform, Panel.transform.parent);
            Assert.False(Window.Find("Sell").gameObject.activeSelf);
            Assert.False(Window.Find("SellLine").gameObject.activeSelf);
            // 640 high less its 76 high sell area: from y 258 to 822, x 700 to 1220.
            var window = Corners(Window);
            Assert.Equal(new Vector3(1220f, 822f, 0f), window[2]);
            // Its top-right corner plus the gap 8, the frame spread 6 and the offset 20, as tall as the window.
            var panel = Corners(Panel.transform);
            Assert.Equal(new Vector3(1220f + 8f + JatifyArt.FrameSpread + 20f, 822f, 0f), panel[1]);
            Assert.Equal(258f, panel[0].y);

            var row = Row(0);
            Assert.NotNull(row.GetComponent<ItemTip>());
            Assert.Null(row.GetComponent<SellTooltip>());
            row.GetComponent<IPointerEnterHandler>().OnPointerEnter(new PointerEventData());
            Assert.Equal("Ruby x2", row.GetComponent<UITooltip>().m_topic);
            Assert.Equal("$item_ruby_description" + Flavor + "\nValue: 40\nWeight: 2.0", row.GetComponent<UITooltip>().m_text);

            World.Store.Hide();
            Assert.True(Window.Find("Sell").gameObject.activeSelf);
            Assert.True(Window.Find("SellLine").gameObject.activeSelf);
            Assert.Equal(640f, Window.sizeDelta.y);
        }

        [Fact]
        public void JatifysSellButtonIsPaidFromTheTradersPurse()
        {
            var ruby = World.Give("Ruby", 2, 0, 1);
            BetterTradersPlugin.PurseStart.Value = 0;
            BetterTradersPlugin.PursePerBoss.Value = 0;
            World.Store.Show(World.Hildir);

            Assert.False(StoreWindow.Sell(World.Store, ruby));
            Assert.Equal(2, World.Bag.CountItems("$item_ruby"));
            Assert.Equal(0, PlayerCoins);
            Assert.Equal("Center: Hildir can't afford that, only 0 coins left.", World.Hud.m_shown.Single());

            // Back to 500 and 250 for Eikthyr.
            Host.ResetSettings();
            Assert.True(StoreWindow.Sell(World.Store, ruby));
            Assert.Equal(40, PlayerCoins);
            Assert.Equal(750 - 40, TraderPurse.Coins(World.Hildir));
        }
    }
}
