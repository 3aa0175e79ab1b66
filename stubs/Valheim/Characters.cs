// Stand-in for Valheim's creatures and players: Character, Humanoid and Player.
using UnityEngine;

public class Character : MonoBehaviour
{
    public string m_name = "";
    // The global key set when this character (a boss) is defeated.
    public string m_defeatSetGlobalKey = "";

    // Shows the message on the HUD.
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    // The player this process plays; the host sets it.
    public static Player m_localPlayer;
}
