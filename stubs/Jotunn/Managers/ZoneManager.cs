// Stand-in for Jotunn: the event raised once the game's location prefabs exist
using System;

namespace Jotunn.Managers
{
    public class ZoneManager
    {
        private static ZoneManager s_instance;

        public static ZoneManager Instance
        {
            get { return s_instance ?? (s_instance = new ZoneManager()); }
        }

        public static event Action OnVanillaLocationsAvailable;

        internal static void RaiseVanillaLocationsAvailable()
        {
            ManagerEvents.SafeInvoke(OnVanillaLocationsAvailable, nameof(OnVanillaLocationsAvailable));
        }
    }
}
