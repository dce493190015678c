/*
 * At startup, loads every .bundle file in the bundles folder under the game's data path into
 * m_loadedBundles. It then calls OnResourcesLoaded on the ValraraMaestro of the same GameObject,
 * even when the folder is missing or a bundle fails to load. isLoadingResources stays true from
 * Awake until that point. getAsset asks each loaded bundle in load order and returns the first
 * asset with the given name, or null.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Valrara.Multiplayer
{
    /// <summary>
    /// Loads the mod's asset bundles, installed with the game, then lets the maestro add the
    /// networking components.
    /// </summary>
    public class ValraraResourcesLoader : MonoBehaviour
    {
        public static bool isLoadingResources = false;
        public static List<LoadedBundles> m_loadedBundles = new List<LoadedBundles>();
        /// <summary>
        /// Starts with a slash because it is appended directly to Application.dataPath.
        /// </summary>
        public static readonly string m_bundlesPath = "/Resources/valrara_bundles/";

        private void Awake()
        {
            isLoadingResources = true;
            return;
        }
        private void Start()
        {
            string _directory = Application.dataPath + m_bundlesPath;
            if (Directory.Exists(_directory))
            {
                foreach (string _file in Directory.GetFiles(_directory, "*.bundle"))
                {
                    AssetBundle _bundle = AssetBundle.LoadFromFile(_file);
                    // A file that fails to load is logged and skipped, and the remaining files
                    // still load.
                    if (_bundle == null)
                    {
                        DebugPlus.LogError("Failed to load bundle: " + _file);
                        continue;
                    }
                    m_loadedBundles.Add(new LoadedBundles(_bundle, _file));
                    DebugPlus.Log("Loaded bundle: " + _file);
                }
            }
            else
            {
                DebugPlus.LogWarning("No bundles folder: " + _directory);
            }
            isLoadingResources = false;
            GetComponent<ValraraMaestro>().OnResourcesLoaded();
            return;
        }
        public static Object getAsset(string name)
        {
            foreach (LoadedBundles _loaded in m_loadedBundles)
            {
                Object _asset = _loaded.m_assetBundle.LoadAsset(name);
                if (_asset != null)
                {
                    return _asset;
                }
            }
            return null;
        }
    }
}
