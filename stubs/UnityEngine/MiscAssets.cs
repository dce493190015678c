// Stand-in for the Unity engine's AssetBundle: a text file naming its assets, each loading as a blank model.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private readonly List<string> m_assetNames = new List<string>();
        private readonly Dictionary<string, GameObject> m_loaded = new Dictionary<string, GameObject>();
        private GameObject m_holder;

        // Returns null when the file cannot be read, as the engine does.
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
                return null;
            var bundle = new AssetBundle { name = Path.GetFileNameWithoutExtension(path) };
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.Trim().Length > 0)
                    bundle.m_assetNames.Add(line.Trim());
            }
            return bundle;
        }

        // A model: a GameObject named after the asset with an Animator and a Renderer. It is kept
        // under an inactive holder that survives scene loads, so like an engine asset it is not part
        // of the scene; Instantiate makes a live, active copy.
        public Object LoadAsset(string name)
        {
            string assetName = m_assetNames.Find(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            if (assetName == null)
                return null;
            GameObject model;
            if (!m_loaded.TryGetValue(assetName, out model) || model == null)
            {
                if (m_holder == null)
                {
                    m_holder = new GameObject("AssetBundle " + this.name);
                    m_holder.SetActive(false);
                    DontDestroyOnLoad(m_holder);
                }
                model = new GameObject(assetName);
                model.transform.SetParent(m_holder.transform, false);
                model.AddComponent<Animator>();
                model.AddComponent<Renderer>();
                m_loaded[assetName] = model;
            }
            return model;
        }
    }
}
