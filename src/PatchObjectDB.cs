using HarmonyLib;

namespace BetterTraders;

// The price cache is cleared whenever ObjectDB copies another database.
[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
static class ObjectDBCopyPatch
{
    /// <summary>
    /// As a postfix, the clear runs after the copy, so no entry from before it is kept.
    /// </summary>
    static void Postfix() => PriceTable.Clear();
}

// The price cache is cleared whenever an ObjectDB wakes up.
[HarmonyPatch(typeof(ObjectDB))]
[HarmonyPatch("Awake")]
static class ObjectDBAwakePatch
{
    /// <summary>
    /// Runs after every Awake, including repeated ones.
    /// </summary>
    static void Postfix() => PriceTable.Clear();
}
