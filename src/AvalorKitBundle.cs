/*
 * Loads the embedded "avalor_kit" asset bundle once and serves meshes and materials from it by
 * module name, caching every lookup, misses included. Load must run before GetMesh can return
 * anything; without a loaded bundle GetMesh returns null, while GetMaterial still builds an
 * untextured copy of a donor stone material. The donor comes from the first of three stock stone
 * prefabs that has a material. Its copy gets the bundle's "<module>_albedo" texture when one
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace MistsofAvalor
{
    public static class AvalorKitBundle
    {
        const string BundleName = "avalor_kit";

        /// <summary>
        /// Set on the first call and never cleared, so a failed load is not retried for the rest of
        /// the session.
        /// </summary>
        static bool _tried;
        static AssetBundle _bundle;
        static readonly Dictionary<string, Mesh> _meshCache =
            new Dictionary<string, Mesh>();
        static readonly Dictionary<string, Material> _matCache =
            new Dictionary<string, Material>();

        /// <summary>True if the kit bundle loaded.</summary>
        public static bool Available { get { return _bundle != null; } }

        /// <summary>One load attempt; later calls return whether the
        /// bundle is loaded. Failures fall back to vanilla geometry.</summary>
        public static bool Load()
        {
            // Later calls only report the outcome of the first attempt.
            if (_tried) return _bundle != null;
            _tried = true;
            try {
                _bundle = AssetUtils.LoadAssetBundleFromResources(BundleName,
                    Assembly.GetExecutingAssembly());
                if (_bundle == null) {
                    Jotunn.Logger.LogWarning(
                        "[Avalor] Kit bundle 'avalor_kit' not found " +
                        "as an embedded resource - using vanilla fallback geometry.");
                    return false;
                }
                if (MistsofAvalorPlugin.DebugLogging != null &&
                    MistsofAvalorPlugin.DebugLogging.Value) {
                    Jotunn.Logger.LogInfo("[Avalor] Kit bundle loaded. Assets: " +
                        string.Join(", ", _bundle.GetAllAssetNames()));
                } else {
                    Jotunn.Logger.LogInfo("[Avalor] Kit bundle loaded (" +
                        _bundle.GetAllAssetNames().Length + " assets).");
                }
                return true;
            } catch (Exception e) {
                Jotunn.Logger.LogError("[Avalor] Failed to load kit bundle - " +
                    "using vanilla fallback geometry. " + e);
                // Cleared so that Available reads false after an exception, even if the bundle had
                // been assigned before the failure.
                _bundle = null;
                return false;
            }
        }

        /// <summary>The commissioned mesh for a module (cached), or null
        /// if the bundle has no such mesh.</summary>
        public static Mesh GetMesh(string moduleName)
        {
            if (_bundle == null) return null;
            Mesh cached;
            // TryGetValue also succeeds for stored null entries, so a missing mesh is warned about
            // once and then returns null without another bundle lookup.
            if (_meshCache.TryGetValue(moduleName, out cached)) return cached;
            Mesh result = null;
            // An exception from LoadAsset is treated the same as a missing mesh.
            try { result = _bundle.LoadAsset<Mesh>(moduleName); }
            catch { }
            if (result == null)
                Jotunn.Logger.LogWarning(
                    "[Avalor] kit mesh '" + moduleName + "' not in bundle.");
            _meshCache[moduleName] = result;
            return result;
        }

        /// <summary>The commissioned material for a module (cached): a copy
        /// of the stock stone-wall material with the kit's albedo texture
        /// as its main texture. Null when there is no donor material; without
        /// a texture the copy keeps plain dark stone.</summary>
        public static Material GetMaterial(string moduleName)
        {
            Material cached;
            if (_matCache.TryGetValue(moduleName, out cached)) return cached;
            Material donor = GetDonor();
            // Copying the donor keeps the texture and tint changes below from altering the stock
            // walls that share the donor material.
            Material mat = donor != null ? new Material(donor) : null;
            // Null is cached too, so a module asked for before any donor exists keeps returning
            // null even if the prefabs load later.
            if (mat == null) { _matCache[moduleName] = null; return null; }
            mat.name = "Avalor_Mat_" + moduleName;
            Texture2D albedo = null;
            // A material built before Load succeeds stays untextured, because the cached copy is
            // returned on later calls.
            if (_bundle != null)
                try { albedo = _bundle.LoadAsset<Texture2D>(
                    moduleName + "_albedo"); } catch { }
            if (albedo != null) {
                mat.mainTexture = albedo;
                if (mat.HasProperty("_MainTex"))
                    mat.SetTexture("_MainTex", albedo);
                // Tints are reset to white so the albedo shows as authored instead of being
                // multiplied by the donor's colour.
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
                if (mat.HasProperty("_MainColor")) mat.SetColor("_MainColor", Color.white);
            } else {
                Jotunn.Logger.LogWarning(
                    "[Avalor] kit albedo '" + moduleName + "_albedo' missing - " +
                    "module keeps plain dark stone.");
            }
            _matCache[moduleName] = mat;
            return mat;
        }

        static Material _donor;
        /// <summary>
        /// Candidates are tried in order, and the first prefab with a child MeshRenderer that has a
        /// shared material wins. A successful find is cached in _donor. A failed search leaves it
        /// null, so the search runs again on the next call.
        /// </summary>
        static Material GetDonor()
        {
            if (_donor != null) return _donor;
            string[] cands = new[] {
                "stone_wall_2x1", "stone_wall_4x2", "blackmarble_2x2x1" };
            for (int i = 0; i < cands.Length; i++) {
                GameObject prefab = PrefabManager.Instance.GetPrefab(cands[i]);
                if (prefab == null) continue;
                MeshRenderer r = prefab.GetComponentInChildren<MeshRenderer>();
                if (r != null && r.sharedMaterial != null) {
                    _donor = r.sharedMaterial;
                    break;
                }
            }
            if (_donor == null)
                Jotunn.Logger.LogWarning(
                    "[Avalor] no donor stone material found for kit materials.");
            return _donor;
        }
    }
}
