// Stand-in for Valheim's items: ItemDrop with its ItemData, SharedData and ItemType, and the Vector2i grid position.
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

// The component on an item prefab; its m_itemData is what an inventory copies.
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        // Set when the stack was added as cheated (Inventory.AddItem's flag).
        public bool m_cheated;

        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Ammo,
            Customization,
            Legs,
            Hands,
            Trophy,
            TwoHandedWeapon,
            Torch,
            Misc,
            Shoulder,
            Utility,
            Tool,
            Attach_Atgeir,
            Fish,
            TwoHandedWeaponLeft,
            AmmoNonEquipable,
            Trinket,
        }

        // What every stack of one kind of item shares.
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public int m_value;
            public float m_weight = 1f;
            public Sprite[] m_icons = new Sprite[0];
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
        }

        // The icon of this variant, or null when the item has none.
        public Sprite GetIcon()
        {
            if (m_shared.m_icons == null || m_shared.m_icons.Length == 0) return null;
            return m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];
        }

        // A copy of this stack; the shared data stays shared.
        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }

        public string GetTooltip()
        {
            return GetTooltip(this, m_quality, false, 0f, -1, false);
        }

        // The description token first, then the item's stats one a line.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool appending)
        {
            SharedData shared = item.m_shared;
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            CultureInfo culture = CultureInfo.InvariantCulture;
            StringBuilder text = new StringBuilder(shared.m_description);
            if (shared.m_value > 0)
            {
                text.Append("\nValue: ").Append((shared.m_value * stack).ToString(culture));
            }
            text.Append("\nWeight: ").Append((shared.m_weight * stack).ToString("0.0", culture));
            if (qualityLevel > 1)
            {
                text.Append("\nQuality: ").Append(qualityLevel.ToString(culture));
            }
            if (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f)
            {
                text.Append("\nHealth: ").Append(shared.m_food.ToString("0", culture));
                text.Append("\nStamina: ").Append(shared.m_foodStamina.ToString("0", culture));
                if (shared.m_foodEitr > 0f) text.Append("\nEitr: ").Append(shared.m_foodEitr.ToString("0", culture));
                text.Append("\nDuration: ").Append((shared.m_foodBurnTime / 60f).ToString("0", culture)).Append("m");
            }
            return text.ToString();
        }
    }
}
