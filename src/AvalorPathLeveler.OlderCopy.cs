using UnityEngine;

namespace MistsofAvalor
{
    // Levels the ground under a maze segment so its path is clearly walkable;
    // TerrainModifier runs once at placement and persists via ZDO, so nothing replicates per-frame.
    public class AvalorPathLeveler : MonoBehaviour
    {
        public float LevelRadius = 4f;   // centre walkway width
        public float SmoothRadius = 16f; // smooth outward so the deck blends into the ground

        /// <summary>
        /// Levels the ground under the segment this component sits on. Only the server adds the modifier.
        /// </summary>
        void Start()
        {
            // Only the server adds the modifier; the terrain change then reaches clients through
            // the ZDO.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            TerrainModifier tm = gameObject.AddComponent<TerrainModifier>();
            tm.m_level = true;
            tm.m_levelRadius = LevelRadius;
            tm.m_smooth = true;
            tm.m_smoothRadius = SmoothRadius;
            tm.m_square = false;
            tm.m_paintCleared = true;
            // Paints one metre past the levelled radius, 5 m with the default 4 m.
            tm.m_paintRadius = LevelRadius + 1f; // clear one extra ring outward so the gate base does not rise out of the leveled deck onto a lip
        }
    }
}
