using System.Linq;
using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// Temporary platform placed under a player's feet on arrival, so there is no fall into
    /// unloaded air. It destroys itself after the given lifetime.
    /// </summary>
    internal static class AvalorSafePlatform
    {
        // A shipped object's material, so the platform renders as world geometry rather than a
        // coloured primitive. Resolved from the live ZNetScene.
        private static readonly string[] DonorPrefabs =
        {
            "Avalor_MegaFloor",
            "Avalor_RuinWall",
            // Vanilla fallback so a catalogue mismatch still yields stone rather than the garish
            // primitive colour. Vanilla prefabs are always registered.
            "rock4_coast",
            "StoneBlock_Fracture",
        };

        private static Material _donor;
        private static bool _donorResolved;

        /// <summary>Create the platform centred on a surface position and return it (already scheduled to self-destruct).</summary>
        public static GameObject Drop(Vector3 feetPos, float size, float lifetime)
        {
            // A primitive cube carries a BoxCollider, so it still catches the player when the
            // renderer is disabled.
            var plat = GameObject.CreatePrimitive(PrimitiveType.Cube);
            plat.name = "AvalorSafePlatform";
            // feetPos is the surface; the cube is centred at its own y, so lower by half the height.
            plat.transform.position = feetPos - new Vector3(0f, 0.5f, 0f);
            plat.transform.localScale = new Vector3(size, 1f, size);

            // On the static layer so it is treated as world geometry.
            int staticLayer = LayerMask.NameToLayer("static_solid");
            // NameToLayer returns -1 for a missing layer. The cube then stays on the default
            // layer.
            if (staticLayer >= 0) plat.layer = staticLayer;

            // Borrowed material when available; otherwise the renderer is disabled rather than
            // showing the bare primitive.
            var mr = plat.GetComponent<MeshRenderer>();
            if (mr != null)
            {
                var donor = ResolveDonor();
                if (donor != null) mr.sharedMaterial = donor;
                else mr.enabled = false;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
            }

            // Delayed destroy: the platform is removed after lifetime seconds whether or not the
            // player is still on it.
            Object.Destroy(plat, lifetime);
            return plat;
        }

        private static Material ResolveDonor()
        {
            // Resolution runs once. A miss with a live scene is cached too, so later drops stay
            // invisible without another lookup or warning.
            if (_donorResolved) return _donor;
            _donorResolved = true;
            // Without a live scene there is nothing to look up yet; try again next time.
            if (ZNetScene.instance == null) { _donorResolved = false; return null; }

            // The list order is the preference order. The first renderer with a material and a
            // shader wins.
            foreach (string name in DonorPrefabs)
            {
                var go = ZNetScene.instance.GetPrefab(name);
                if (go == null) continue;
                foreach (var mr in go.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (mr == null || mr.sharedMaterial == null || mr.sharedMaterial.shader == null) continue;
                    _donor = mr.sharedMaterial;
                    if (MistsofAvalorPlugin.DebugLogging != null && MistsofAvalorPlugin.DebugLogging.Value)
                        Jotunn.Logger.LogInfo($"[Avalor] safe platform borrowed material '{_donor.name}' " +
                            $"(shader '{_donor.shader.name}') from {name}.");
                    return _donor;
                }
            }
            // No donor found: the caller disables the renderer when this returns null.
            Jotunn.Logger.LogWarning("[Avalor][FAIL] no donor material found for the arrival safety platform - " +
                "rendering it INVISIBLE so it cannot show up as a magenta block. It still catches the " +
                "player; only the visual is lost.");
            return null;
        }
    }
}
