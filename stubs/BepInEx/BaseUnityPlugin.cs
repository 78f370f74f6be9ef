// Stand-in for BepInEx: the plug-in base class, which owns the plug-in's config file
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            string guid = meta != null ? meta.GUID : GetType().FullName;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), false, meta);
        }

        public ConfigFile Config { get; }
    }
}
