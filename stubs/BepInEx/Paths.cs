// Stand-in for BepInEx's Paths: the folder the plugins' .cfg files live in.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        // Set by the host; BepInEx's usual place under the working folder otherwise.
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}
