// Stand-in for Jotunn's asset utilities: asset bundles read from a plugin assembly's embedded resources.
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        // The bundle in the assembly's resource whose name ends with bundleName; null when there is none.
        public static AssetBundle LoadAssetBundleFromResources(string bundleName, Assembly resourceAssembly)
        {
            var res = resourceAssembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(bundleName));
            if (res == null) { Debug.LogError($"No resource {bundleName} in {resourceAssembly.GetName().Name}"); return null; }
            using var s = resourceAssembly.GetManifestResourceStream(res);
            var bytes = new MemoryStream();
            s.CopyTo(bytes);
            return AssetBundle.LoadFromMemory(bytes.ToArray());
        }
    }
}
