using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// The sky region that holds the labyrinth: everything beyond <see cref="SkyRegionX"/> in x.
    /// </summary>
    public static class AvalorRegion
    {
        /// <summary>
        /// The wipe and vegetation code hardcode 25000f as well. Keep all three equal.
        /// </summary>
        public const float SkyRegionX = 25000f;

        public static bool InSkyMaze(Vector3 p)
        {
            return p.x > SkyRegionX;
        }
    }
}
