// Stand-in for BepInEx: the folder paths (config folder settable by the host)
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        private static string s_configPath;

        /// <summary>
        /// Settable here, with a working-directory fallback; BepInEx sets it once at startup.
        /// </summary>
        public static string ConfigPath
        {
            get
            {
                if (s_configPath == null)
                {
                    s_configPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
                }
                return s_configPath;
            }
            set { s_configPath = value; }
        }

        public static string BepInExRootPath
        {
            get { return Path.GetDirectoryName(Path.GetFullPath(ConfigPath)); }
        }
    }
}
