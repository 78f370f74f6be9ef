using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// The sky region holding the labyrinth: everything east of <see cref="SkyRegionX"/>.
    /// </summary>
    public static class AvalorRegion
    {
        public const float SkyRegionX = 25000f;

        public static bool InSkyMaze(Vector3 p)
        {
            // Strictly greater than, so a point exactly on the boundary counts as overworld.
            return p.x > SkyRegionX;
        }
    }
}
