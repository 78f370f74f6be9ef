using System.Collections.Generic;
using Jotunn.Utils;
using UnityEngine;

namespace MistsofAvalor
{
    // Avalor rune particles: glyphs from a 4x4 rune atlas streaming along the blade of a weapon,
    // drawn by a ParticleSystem with a shared rune material.
    public class AvalorBladeRunes : MonoBehaviour
    {
        public static readonly Color DarkAvalorGreen = new Color(0.10f, 0.62f, 0.26f);

        public Color Colour = DarkAvalorGreen;

        /// <summary>
        /// Shared by every instance and built once in white; each instance's tint comes from its
        /// own material.
        /// </summary>
        static Texture2D _atlasTex;

        const float BladeStart = 0.32f;

        /// <summary>
        /// Hang the glyph stream on every mesh-carrying part of a weapon GameObject.
        /// </summary>
        public static void Attach(GameObject weapon, Color colour)
        {
            if (weapon == null) return;
            // One glyph line per transform that parents real mesh geometry.
            var parents = new Dictionary<Transform, float>();
            // Includes inactive children. A mesh whose parent is missing or outside the weapon is
            // counted under the weapon root. Only the largest size per parent is kept.
            foreach (MeshFilter mf in weapon.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                Transform p = mf.transform.parent;
                if (p == null || !p.IsChildOf(weapon.transform)) p = weapon.transform;
                float size = mf.sharedMesh.bounds.size.magnitude;
                float best;
                if (!parents.TryGetValue(p, out best) || size > best) parents[p] = size;
            }
            foreach (KeyValuePair<Transform, float> part in parents)
            {
                // A part that already carries the component is skipped, so a repeated Attach adds
                // no second stream.
                if (part.Key.GetComponent<AvalorBladeRunes>() != null) continue;
                AvalorBladeRunes runes = part.Key.gameObject.AddComponent<AvalorBladeRunes>();
                // Set right after AddComponent, before Start runs, so Start sees this colour.
                runes.Colour = colour;
            }
            // An empty set means the weapon has no mesh for the stream to follow.
            if (parents.Count == 0)
                Jotunn.Logger.LogWarning($"[Avalor][FAIL] '{weapon.name}' has no mesh to hang runes on - the blade will carry NO rune effect.");
        }

        void Start()
        {
            // Uses the largest mesh on this part or its direct children, inactive ones included. With
            // none, the component disables itself.
            MeshFilter mf = LargestMeshHere();
            if (mf == null) { enabled = false; return; }
            if (_atlasTex == null) _atlasTex = AvalorRuneTexture.GenerateRuneAtlas(Color.white);
            Material mat = AvalorRuneMaterial.GetOrCreateRuneMaterial(_atlasTex, Colour);
            if (mat == null) // no usable particle shader - degrade to no effect
            {
                Jotunn.Logger.LogWarning("[Avalor][FAIL] rune VFX: no usable particle shader - the blade keeps its vanilla look only.");
                enabled = false; return;
            }

            // Mesh geometry expressed in this part's own space, so the glyph stream is sited on
            // the mesh, not on the pivot.
            Matrix4x4 meshToOwn = transform.worldToLocalMatrix
                                  * mf.transform.localToWorldMatrix;
            Bounds b = mf.sharedMesh.bounds;
            int axis = LongestAxis(b.size);
            Vector3 center = meshToOwn.MultiplyPoint3x4(b.center);
            Vector3 ax = Axis(axis);
            Vector3 dpos = meshToOwn.MultiplyVector(ax * b.extents[axis]);
            Vector3 p1 = center + dpos, p2 = center - dpos;
            // Of the two ends of the longest bounds axis, the one nearer this part's origin is the
            // grip and the other the tip.
            bool useP1 = p1.sqrMagnitude <= p2.sqrMagnitude; // grip = closer to the origin
            Vector3 grip = useP1 ? p1 : p2;
            Vector3 span = (useP1 ? p2 : p1) - grip;
            // A blade shorter than 1e-4 units gets no stream.
            if (span.sqrMagnitude < 1e-8f) { enabled = false; return; }
            int sec = SecondAxis(b.size, axis);
            Vector3 secAx = Axis(sec);
            // Width is the second-longest bounds side, measured after the transform so scale is
            // included.
            float width = meshToOwn.MultiplyVector(secAx * b.size[sec]).magnitude;
            BuildEmitter(mat, grip, span, width);
        }

        void BuildEmitter(Material mat, Vector3 grip, Vector3 span, float width)
        {
            float boxLen = span.magnitude * 0.68f;
            Vector3 dir = span.normalized;
            GameObject go = new GameObject("AvalorBladeRunes");
            go.layer = gameObject.layer;
            go.transform.SetParent(transform, false);
            // The emitter sits at 66% of the span and its box is 68% long, so glyphs cover 32% to
            // 100%. For a 1m span that is 0.32m to 1.0m from the grip.
            go.transform.localPosition = grip + span * 0.66f;
            // Turning local up onto the blade lays the box's Y side (boxLen) along it.
            go.transform.localRotation = Quaternion.FromToRotation(Vector3.up, dir);

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Example: width 0.1 gives 0.055; width 0.5 gives 0.275, clamped to 0.14.
            float scale = Mathf.Clamp(width * 0.55f, 0.03f, 0.14f);

            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.9f);
            main.startSize = new ParticleSystem.MinMaxCurve(scale * 0.6f, scale * 1.4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.12f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.gravityModifier = 0.35f;                       // let the runes sink
            // At 9 per second and at most 1.9s of life, about 17 glyphs are alive at rest. The cap
            // of 70 bounds the extra glyphs from movement.
            main.maxParticles = 70;
            // World space leaves glyphs behind as the weapon swings. rateOverDistance adds 7 for
            // each metre the emitter travels.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startColor = Color.white;
            // Hierarchy scaling makes the glyphs follow the weapon's transform scale.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;

            var emission = ps.emission;
            emission.rateOverTime = 9f;
            emission.rateOverDistance = 7f;

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(width * 0.55f, boxLen, width * 0.55f);

            var col = ps.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            g.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f),
                                         new GradientAlphaKey(0.55f, 0.55f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g); // fade in, soft mid, fade out

            var tsa = ps.textureSheetAnimation;
            tsa.enabled = true;
            tsa.numTilesX = 4;
            tsa.numTilesY = 4;
            tsa.animation = ParticleSystemAnimationType.WholeSheet;
            tsa.timeMode = ParticleSystemAnimationTimeMode.Lifetime;
            // 16 tiles come from the 4x4 atlas. Each particle takes a random start tile, and
            // frameOverTime 0 keeps it on that tile.
            tsa.startFrame = new ParticleSystem.MinMaxCurve(0f, 16f);
            tsa.frameOverTime = new ParticleSystem.MinMaxCurve(0f);

            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.material = mat;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
        }

        MeshFilter LargestMeshHere()
        {
            MeshFilter best = null;
            float size = 0f;
            foreach (MeshFilter mf in GetComponentsInChildren<MeshFilter>(true))
            {
                // A mesh further down belongs to the deeper part that parents it, which carries its own stream.
                if (mf.sharedMesh == null || (mf.transform != transform && mf.transform.parent != transform)) continue;
                float m = mf.sharedMesh.bounds.size.magnitude;
                if (m > size) { size = m; best = mf; }
            }
            return best;
        }

        static int LongestAxis(Vector3 s)
        {
            // Ties prefer x, then y.
            return s.x >= s.y && s.x >= s.z ? 0 : (s.y >= s.z ? 1 : 2);
        }

        static int SecondAxis(Vector3 s, int main)
        {
            int a = (main + 1) % 3, b = (main + 2) % 3;
            return s[a] >= s[b] ? a : b;
        }

        static Vector3 Axis(int i)
        {
            return i == 0 ? Vector3.right : (i == 1 ? Vector3.up : Vector3.forward);
        }
    }
}
