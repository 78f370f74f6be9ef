using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// The sky region that holds the labyrinth: everything beyond <see cref="SkyRegionX"/> in x.
    /// </summary>
    public static class AvalorRegion
    {
        /// <summary>
        /// The x border of the sky region. Every sky-region test in the build reads it.
        /// </summary>
        public const float SkyRegionX = 25000f;

        public static bool InSkyMaze(Vector3 p)
        {
            return p.x > SkyRegionX;
        }
    }
}
