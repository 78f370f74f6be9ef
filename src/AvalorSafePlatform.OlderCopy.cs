using UnityEngine;
using UnityEngine.Rendering;
using Logger = Jotunn.Logger;

namespace MistsofAvalor
{
    /// <summary>
    /// A temporary, collider-backed slab under a maze arrival point, so a player teleported in
    /// has something to stand on while the maze streams in.
    /// </summary>
    internal static class AvalorSafePlatform
    {
        static Material _donor;
        static bool _donorResolved;

        private static readonly string[] DonorPrefabs =
        {
            "Avalor_MegaFloor", "stone_wall_2x2", "rock4_coast", "StoneBlock_Fracture"
        };

        /// <summary>
        /// A transient slab at `feetPos`, destroyed after `lifetime` seconds. The visual is
        /// borrowed from the first donor prefab that resolves; if none resolve, the renderer is
        /// hidden so the slab can never show up with a missing material.
        /// </summary>
        public static GameObject Drop(Vector3 feetPos, float size, float lifetime)
        {
            GameObject slab = GameObject.CreatePrimitive(PrimitiveType.Cube);
            slab.name = "AvalorSafePlatform";
            // Raised by half the slab's height below feetPos, so that its top face sits exactly at
            // the feet.
            slab.transform.position = feetPos - new Vector3(0f, 0.5f, 0f);
            slab.transform.localScale = new Vector3(size, 1f, size);

            // The static_solid layer is used so the character collides with the slab; if the layer
            // is missing, the cube keeps its default layer.
            int layer = LayerMask.NameToLayer("static_solid");
            if (layer >= 0) slab.layer = layer;

            MeshRenderer renderer = slab.GetComponent<MeshRenderer>();
            if (renderer != null)
            {
                Material donor = ResolveDonor();
                if (donor != null)
                    renderer.sharedMaterial = donor;
                else
                    renderer.enabled = false;

                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }

            // Destroyed after the lifetime on a timer, whether or not anyone is standing on it.
            Object.Destroy(slab, lifetime);
            return slab;
        }

        private static Material ResolveDonor()
        {
            // The result is cached, including a null from a search that found nothing, so a failed
            // lookup logs once and is not repeated.
            if (_donorResolved) return _donor;
            _donorResolved = true;

            // Too early: try again on the next drop.
            if (ZNetScene.instance == null)
            {
                _donorResolved = false;
                return null;
            }

            foreach (string name in DonorPrefabs)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null) continue;

                foreach (MeshRenderer mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // Takes the first renderer whose material has a shader, so the slab never gets
                    // a broken material.
                    if (mr == null || mr.sharedMaterial == null || mr.sharedMaterial.shader == null) continue;

                    _donor = mr.sharedMaterial;
                    if (MistsofAvalorPlugin.DebugLogging != null && MistsofAvalorPlugin.DebugLogging.Value)
                    {
                        Logger.LogInfo($"[Avalor] safe platform borrowed material '{_donor.name}' (shader '{_donor.shader.name}') from {name}.");
                    }
                    return _donor;
                }
            }

            Logger.LogWarning("[Avalor][FAIL] no donor material found for the arrival safety platform - rendering it INVISIBLE so it cannot show up as a magenta block. It still catches the player; only the visual is lost.");
            return null;
        }
    }
}
