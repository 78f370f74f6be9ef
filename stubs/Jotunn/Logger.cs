// Stand-in for Jotunn: the mod logger, feeding BepInEx's log listeners and standard output
using BepInEx.Logging;

namespace Jotunn
{
    public class Logger
    {
        private const string Source = "Jotunn";

        public static void LogInfo(object data)
        {
            Log(LogLevel.Info, data);
        }

        public static void LogWarning(object data)
        {
            Log(LogLevel.Warning, data);
        }

        public static void LogError(object data)
        {
            Log(LogLevel.Error, data);
        }

        private static void Log(LogLevel level, object data)
        {
            System.Console.WriteLine(string.Format("[{0,-7}:{1,10}] {2}", level, Source, data));
            BepInEx.Logging.Logger.Log(level, data, Source);
        }
    }
}
