// Stand-in for PEAKLib.Core, the modding library that loads a plug-in's .peakbundle. The bundle here
// is a plain text list of asset paths (see src/thebookofstones.peakbundle); each asset loads blank:
// sounds, textures and sprites hold only a name, a material gets the shader and properties its line
// names, and a prefab line makes an item with the ID and component it names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace PEAKLib.Core
{
    public static class BundleLoader
    {
        /// <summary>
        /// Reads the named bundle beside the plug-in's DLL and hands it to the callback.
        /// </summary>
        public static void LoadBundleWithName(BaseUnityPlugin plugin, string fileName, Action<PeakBundle> onLoaded)
        {
            string folder = Path.GetDirectoryName(plugin.GetType().Assembly.Location);
            onLoaded(new PeakBundle(File.ReadAllLines(Path.Combine(folder, fileName))));
        }
    }

    public class PeakBundle
    {
        private readonly List<string[]> assets;

        internal PeakBundle(IEnumerable<string> lines)
        {
            assets = lines.Where(line => line.Trim().Length > 0 && !line.StartsWith("#"))
                .Select(line => line.Split('|').Select(part => part.Trim()).ToArray()).ToList();
            Mod = new BundleMod(this);
        }

        public BundleMod Mod { get; }

        /// <summary>
        /// Lower-case full paths, as the engine lists them.
        /// </summary>
        public string[] GetAllAssetNames() => assets.Select(asset => asset[0].ToLowerInvariant()).ToArray();

        /// <summary>
        /// Matches the path without regard to case; null when it is missing or of another type.
        /// </summary>
        public T LoadAsset<T>(string name) where T : UnityEngine.Object
        {
            string[] asset = assets.FirstOrDefault(a => string.Equals(a[0], name, StringComparison.OrdinalIgnoreCase));
            return asset == null ? null : Load(asset, typeof(T)) as T;
        }

        private static UnityEngine.Object Load(string[] asset, Type wanted)
        {
            string assetName = Path.GetFileNameWithoutExtension(asset[0]);
            switch (Path.GetExtension(asset[0]).ToLowerInvariant())
            {
                case ".ogg":
                case ".wav":
                    return new AudioClip { name = assetName };
                case ".png":
                    return wanted == typeof(Sprite) ? new Sprite { name = assetName } : (UnityEngine.Object)new Texture2D(1, 1) { name = assetName };
                case ".mat":
                    IEnumerable<(string, ShaderPropertyType)> properties = asset[2].Split(' ')
                        .Select(p => p.Split(':')).Select(p => (p[0], (ShaderPropertyType)Enum.Parse(typeof(ShaderPropertyType), p[1])));
                    return new Material(new Shader(asset[1], properties)) { name = assetName };
                default:
                    return null;
            }
        }

        internal IEnumerable<string[]> Prefabs => assets.Where(a => a[0].EndsWith(".prefab", StringComparison.OrdinalIgnoreCase));
    }

    public class BundleMod
    {
        private readonly PeakBundle bundle;

        internal BundleMod(PeakBundle bundle) => this.bundle = bundle;

        /// <summary>
        /// Registers each item prefab of the bundle with the game, by its item ID.
        /// </summary>
        public void RegisterContent()
        {
            foreach (string[] prefab in bundle.Prefabs)
            {
                Type action = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(prefab[2])).First(t => t != null);
                ushort itemID = ushort.Parse(prefab[1]);
                GamePrefabs.Items[itemID] = GamePrefabs.CreateItem(Path.GetFileNameWithoutExtension(prefab[0]), itemID, action);
            }
        }
    }
}
