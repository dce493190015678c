/*
 * Pairs a Unity AssetBundle with a string given at construction; the parameterless constructor
 * leaves both fields null.
 */
using UnityEngine;
namespace Valrara.Multiplayer
{
     public class LoadedBundles
     {
          public AssetBundle m_assetBundle;
          public string m_from;

          public LoadedBundles()
          {}
          public LoadedBundles(AssetBundle bundles, string from)
          {
               m_assetBundle = bundles;
               m_from = from;
          }
     }
}
