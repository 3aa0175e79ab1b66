// Stand-in for the ConditionalConfigSync plugin itself, so the host can load it under its GUID.
using BepInEx;

namespace ConditionalConfigSync
{
    [BepInPlugin("_shudnal.ConditionalConfigSync", "ConditionalConfigSync", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }
}
