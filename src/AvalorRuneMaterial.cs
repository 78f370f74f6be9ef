using System.Collections.Generic;
using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// Materials for the rune effects, built on a stock particle shader found at run time. One
    /// material per texture and tint is built and then shared by every effect that asks for it.
    /// </summary>
    public static class AvalorRuneMaterial
    {
        /// <summary>
        /// Tried in order; the first the game's build carries is used. All blend by alpha or add,
        /// so the texture's transparent parts stay see-through.
        /// </summary>
        private static readonly string[] ShaderNames =
        {
            "Legacy Shaders/Particles/Alpha Blended",
            "Particles/Standard Unlit",
            "Legacy Shaders/Particles/Additive",
            "Mobile/Particles/Alpha Blended",
            "Sprites/Default"
        };

        private class Entry
        {
            public Texture2D Texture;
            public Color Tint;
            public Material Material;
        }

        private static readonly List<Entry> _cache = new List<Entry>();
        private static Shader _shader;
        private static bool _searched;

        /// <summary>
        /// Null when no usable particle shader exists; the callers then warn and leave the effect
        /// off.
        /// </summary>
        public static Material GetOrCreateRuneMaterial(Texture2D texture, Color tint)
        {
            if (texture == null) return null;
            for (int i = _cache.Count - 1; i >= 0; i--)
            {
                Entry e = _cache[i];
                // A material or texture destroyed since (a scene change) is built again.
                if (e.Material == null || e.Texture == null) { _cache.RemoveAt(i); continue; }
                if (ReferenceEquals(e.Texture, texture) && e.Tint == tint) return e.Material;
            }

            Shader shader = FindShader();
            if (shader == null) return null;

            Material mat = new Material(shader);
            mat.name = "Avalor_RuneMat_" + texture.name;
            mat.mainTexture = texture;
            if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", texture);
            // Legacy particle shaders tint through _TintColor, the others through _Color.
            if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", tint);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", tint);

            _cache.Add(new Entry { Texture = texture, Tint = tint, Material = mat });
            return mat;
        }

        /// <summary>
        /// Searched once; a build without any of them is reported once and then answers null
        /// without searching again.
        /// </summary>
        private static Shader FindShader()
        {
            if (_shader != null || _searched) return _shader;
            _searched = true;
            for (int i = 0; i < ShaderNames.Length; i++)
            {
                Shader s = Shader.Find(ShaderNames[i]);
                if (s != null)
                {
                    _shader = s;
                    if (MistsofAvalorPlugin.DebugLogging != null && MistsofAvalorPlugin.DebugLogging.Value)
                        Jotunn.Logger.LogInfo("[Avalor] rune VFX: using the particle shader '" + ShaderNames[i] + "'.");
                    return _shader;
                }
            }
            Jotunn.Logger.LogWarning("[Avalor][FAIL] rune VFX: none of the stock particle shaders (" +
                                     string.Join(", ", ShaderNames) + ") exists in this build - the rune effects are off.");
            return null;
        }
    }
}
