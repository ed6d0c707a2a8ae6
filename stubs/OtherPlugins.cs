// Stand-ins for the optional plug-ins the code probes by name (UnnamedProducts, TrueFinalAscent,
// FullBodyVisible): inert until a host or test registers them in Chainloader.PluginInfos or sets
// their values.
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace UnnamedProducts
{
    public static class UnnamedPlugin
    {
        public const string GUID = "com.github.MiiMii1205.UnnamedProducts";

        /// <summary>
        /// The objects this plug-in made unnamed.
        /// </summary>
        public static readonly HashSet<GameObject> UnnamedObjects = new HashSet<GameObject>();

        public static bool IsUnnamed(GameObject gameObject) => UnnamedObjects.Contains(gameObject);
    }
}

namespace UnnamedProducts.Behaviours
{
    public class Action_UnnamedCloneSelectedItem : Action_CloneSelectedItem
    {
        public override void RunAction() => base.RunAction();
    }
}

namespace TrueFinalAscent
{
    public static class FinalAscentWeatherApi
    {
        public static string Source { get; set; }
    }
}

namespace FullBodyMod
{
    public static class FullBodyPlugin
    {
        public const string GUID = "yourname.fullbodyvisible";

        public static ConfigEntry<bool> ModEnabled = new ConfigEntry<bool>();
    }
}
