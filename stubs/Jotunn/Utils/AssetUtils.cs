// Stand-in for Jotunn: loading an asset bundle embedded in a plug-in assembly
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        // Null when the assembly embeds no resource of that name. The stand-in cannot read bundle contents,
        // so a found resource gives an empty bundle.
        public static AssetBundle LoadAssetBundleFromResources(string bundleName, Assembly resourceAssembly)
        {
            if (resourceAssembly == null) resourceAssembly = Assembly.GetCallingAssembly();
            string resourceName = resourceAssembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith(bundleName, StringComparison.Ordinal));
            if (resourceName == null) return null;
            return new AssetBundle(bundleName);
        }
    }
}
