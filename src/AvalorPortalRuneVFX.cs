/*
 * Builds a layered glow effect under the portal object: a rising veil of glyph particles, two
 * upright rings with crossing spokes at the gate mouth, two flat sigil circles with a ring of
 * glyphs on the ground, and world-space motes. Start creates the shared textures once, fetches two
 * materials, and disables the component if either is null; otherwise four build methods fill the
 * renderer fields. Each frame, Update decays Charge and uses the clamped value to drive rotations,
 * emission rates, veil colour and line widths. Discharge fires a burst and sets Charge to 1, which
 * Update drains in about 0.71 seconds (1 / 1.4).
 */
using System;
using UnityEngine;

namespace MistsofAvalor
{
    public class AvalorPortalRuneVFX : MonoBehaviour
    {
        /// <summary>
        /// Read at Start for the materials, particle start colours and line colours; Update also
        /// reads it every frame for the veil's start colour.
        /// </summary>
        public Color Colour = new Color(0.3f, 1f, 0.55f);
        /// <summary>
        /// GateWidth and GateHeight set every position and radius, but only while Start builds, so
        /// later changes do not move pieces already built.
        /// </summary>
        public float GateWidth = 3.2f;
        public float GateHeight = 7f;
        /// <summary>
        /// Unity does not serialize this. Values above 1 are allowed; effects clamp it to 1, while
        /// decay starts from the full value.
        /// </summary>
        [NonSerialized] public float Charge;

        private ParticleSystem _veil;
        private ParticleSystem _motes;
        private LineRenderer _ringA, _ringB, _sigil, _sigilInner;
        private LineRenderer[] _spokes;
        private ParticleSystem _sigilRunes;
        /// <summary>
        /// Accumulated angle in degrees with no wrap; each piece rotates by its own multiple of it.
        /// </summary>
        private float _spin;

        /// <summary>
        /// BuildCircle allocates RingSegments + 1 points so the last repeats the first, closing the
        /// circle even though loop is off.
        /// </summary>
        private const int RingSegments = 64;
        /// <summary>
        /// Static, so every instance shares one pair of textures; they are generated white and the
        /// colour is passed separately to the material call.
        /// </summary>
        private static Texture2D _atlasTex, _softTex;

        private void Start()
        {
            if (_atlasTex == null) _atlasTex = AvalorRuneTexture.GenerateRuneAtlas(Color.white);
            if (_softTex == null)  _softTex  = AvalorRuneTexture.GenerateSoftTrail(Color.white);
            var runeMat = AvalorRuneMaterial.GetOrCreateRuneMaterial(_atlasTex, Colour);
            var glowMat = AvalorRuneMaterial.GetOrCreateRuneMaterial(_softTex,  Colour);

            // With the component disabled, Update never runs and no fields are built, so
            // Discharge's null checks make its emits no-ops.
            if (runeMat == null || glowMat == null)
            {
                // No usable particle shader -> keep the vanilla portal only.
                Jotunn.Logger.LogWarning("[Avalor] rune VFX: no usable particle shader - portal keeps vanilla effects only.");
                enabled = false;
                return;
            }

            BuildVeil(runeMat);
            BuildRings(glowMat);
            BuildSigil(glowMat, runeMat);
            BuildMotes(runeMat);
        }

        // The living veil: a box of rising, drifting, fading glows behind the skin.
        private void BuildVeil(Material mat)
        {
            // Box centre at 0.42 of the height with 0.72 of the height as box height; with
            // GateHeight 7 that is centre 2.94, height 5.04, spanning about 0.42 to 5.46.
            var go = Child("RuneVeil", new Vector3(0f, GateHeight * 0.42f, 0f));
            _veil = go.AddComponent<ParticleSystem>();
            var m = _veil.main;
            m.loop = true;
            m.playOnAwake = true;
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.15f, 0.5f);
            m.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 3.2f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.22f, 0.55f);
            m.startColor = Colour;
            // Idle, 26 per second with lifetimes up to 3.2 s keeps about 83 alive; at full charge
            // 146 per second could reach about 467, so this cap limits it.
            m.maxParticles = 220;
            // Local space, so veil particles follow the portal if it moves.
            m.simulationSpace = ParticleSystemSimulationSpace.Local;
            // The script API takes start rotation in radians, so this is a random full turn.
            m.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);

            var em = _veil.emission;
            em.rateOverTime = new ParticleSystem.MinMaxCurve(26f);

            // Emit from inside a box covering the whole columns + arch.
            var sh = _veil.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Box;
            // Depth 0.12 keeps the veil a thin sheet in local z.
            sh.scale = new Vector3(GateWidth * 0.82f, GateHeight * 0.72f, 0.12f);

            var vol = _veil.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.Local;
            vol.x = new ParticleSystem.MinMaxCurve(-0.06f, 0.06f);
            vol.y = new ParticleSystem.MinMaxCurve(0.25f, 0.75f); // everything drifts UP
            vol.z = new ParticleSystem.MinMaxCurve(-0.06f, 0.06f);

            FadeInOut(_veil);
            Atlas(_veil);

            var r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.material = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        // Circles around the gate mouth.
        private void BuildRings(Material glow)
        {
            // With GateWidth 3.2, the outer ring radius is about 1.41 and the inner ring about
            // 0.96; the spokes reach the inner ring.
            float r = GateWidth * 0.44f;
            // vertical true puts the circle in the local XY plane, facing along local z.
            _ringA = BuildCircle("RuneRingA", new Vector3(0f, GateHeight * 0.45f, 0f), r, glow, 0.055f, true);
            _ringB = BuildCircle("RuneRingB", new Vector3(0f, GateHeight * 0.45f, 0f), r * 0.68f, glow, 0.04f, true);
            _spokes = new LineRenderer[4];
            for (int i = 0; i < _spokes.Length; i++)
            {
                var go = Child($"RuneSpoke{i}", new Vector3(0f, GateHeight * 0.45f, 0f));
                var lr = go.AddComponent<LineRenderer>();
                // Angles are 0, 45, 90 and 135 degrees; each line runs from -d to d, so four lines
                // give eight arms.
                float a = Mathf.PI / _spokes.Length * i; // half the spokes = full cross
                var d = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * (r * 0.68f);
                Line(lr, glow, 0.03f, new[] { -d, d });
                _spokes[i] = lr;
            }
        }

        // The sigil circles and runes on the ground.
        private void BuildSigil(Material glow, Material runeMat)
        {
            // With GateWidth 3.2: outer 2.72, inner about 1.69, and glyphs emitted at 0.9 r =
            // 2.448, between the two circles.
            float r = GateWidth * 0.85f;
            _sigil = BuildCircle("SigilOuter", new Vector3(0f, 0.06f, 0f), r, glow, 0.07f, false);
            _sigilInner = BuildCircle("SigilInner", new Vector3(0f, 0.06f, 0f), r * 0.62f, glow, 0.05f, false);

            // Glyphs hover 0.35 up, above the circles drawn at 0.06.
            var go = Child("SigilRunes", new Vector3(0f, 0.35f, 0f));
            _sigilRunes = go.AddComponent<ParticleSystem>();
            var m = _sigilRunes.main;
            m.loop = true;
            m.playOnAwake = true;
            // No speed and no velocity module, so glyphs stay where they spawn and only turn with
            // the child transform.
            m.startSpeed = 0f;
            m.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 2.6f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.3f, 0.5f);
            m.startColor = Colour;
            // Idle, about 14 × 2.6 ≈ 36 alive; at full charge 64 × 2.6 ≈ 166 would exceed this
            // cap.
            m.maxParticles = 90;
            m.simulationSpace = ParticleSystemSimulationSpace.Local;
            var em = _sigilRunes.emission;
            em.rateOverTime = new ParticleSystem.MinMaxCurve(14f);
            var sh = _sigilRunes.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Circle;
            sh.radius = r * 0.9f;
            sh.radiusThickness = 0f;       // Only the ring line itself
            sh.rotation = new Vector3(90f, 0f, 0f); // lie the circle flat on the ground
            FadeInOut(_sigilRunes);
            Atlas(_sigilRunes);
            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.material = runeMat;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
        }

        // Motes that rise slowly from a ring around the gate.
        private void BuildMotes(Material mat)
        {
            var go = Child("RuneMotes", new Vector3(0f, 0.2f, 0f));
            _motes = go.AddComponent<ParticleSystem>();
            var m = _motes.main;
            m.loop = true;
            m.playOnAwake = true;
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 0.9f);
            m.startLifetime = new ParticleSystem.MinMaxCurve(3.0f, 6.0f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.10f, 0.26f);
            m.startColor = Colour;
            m.maxParticles = 120;
            // World space leaves motes behind if the portal moves; the small negative gravity
            // modifier adds a slight upward pull.
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.gravityModifier = new ParticleSystem.MinMaxCurve(-0.02f);

            var em = _motes.emission;
            em.rateOverTime = new ParticleSystem.MinMaxCurve(10f);

            var sh = _motes.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Circle;
            // radiusThickness is left at its default here, unlike the sigil runes, which set it to
            // 0.
            sh.radius = GateWidth * 0.9f;
            sh.rotation = new Vector3(90f, 0f, 0f);

            FadeInOut(_motes);
            Atlas(_motes);
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.material = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        // ---------------------------------------------------------------
        // Charge decays over time and drives spin speed, emission and glow.
        private void Update()
        {
            // Subtracts 1.4 per second and floors at 0, so a full charge drains in about 0.71 s.
            Charge = Mathf.Max(0f, Charge - Time.deltaTime * 1.4f);
            float c = Mathf.Clamp01(Charge);

            // Everything spins, faster as it charges.
            _spin += Time.deltaTime * (18f + 150f * c);
            if (_ringA != null) _ringA.transform.localRotation = Quaternion.Euler(0f, 0f, _spin);
            // The spokes use the same angle as ring B, so the cross stays locked to the inner
            // ring.
            if (_ringB != null) _ringB.transform.localRotation = Quaternion.Euler(0f, 0f, -_spin * 1.6f);
            if (_spokes != null) foreach (var s in _spokes)
                if (s != null) s.transform.localRotation = Quaternion.Euler(0f, 0f, -_spin * 1.6f);
            // The sigil pieces lie flat, so they turn about Y; the glyph ring shares the outer
            // circle's rate and keeps pace with it.
            if (_sigil != null) _sigil.transform.localRotation = Quaternion.Euler(0f, -_spin * 0.5f, 0f);
            if (_sigilInner != null) _sigilInner.transform.localRotation = Quaternion.Euler(0f, _spin * 0.8f, 0f);
            if (_sigilRunes != null) _sigilRunes.transform.localRotation = Quaternion.Euler(0f, -_spin * 0.5f, 0f);

            // Veil rate and glow scale with charge.
            if (_veil != null)
            {
                var em = _veil.emission;
                // From 26 per second idle up to 146 at full charge.
                em.rateOverTime = new ParticleSystem.MinMaxCurve(26f + 120f * c);
                var m = _veil.main;
                // Colour times a float scales all four channels; at full charge the default
                // becomes (0.78, 2.6, 1.43, 2.6).
                m.startColor = Colour * (1f + 1.6f * c); // HDR overdrive
            }
            if (_sigilRunes != null)
            {
                var em = _sigilRunes.emission;
                em.rateOverTime = new ParticleSystem.MinMaxCurve(14f + 50f * c);
            }

            // Ranges from 1 to 2.8; the base widths match those used at build time, so widths
            // return to their built values when Charge reaches 0.
            float bright = 1f + 1.8f * c;
            Width(_ringA, 0.055f * bright);
            Width(_ringB, 0.04f * bright);
            Width(_sigil, 0.07f * bright);
            Width(_sigilInner, 0.05f * bright);
            if (_spokes != null) foreach (var s in _spokes) Width(s, 0.03f * bright);
        }

        // A burst of particles and a full charge.
        public void Discharge()
        {
            // Burst sizes are still bounded by each system's maxParticles.
            if (_veil != null) _veil.Emit(70);
            if (_motes != null) _motes.Emit(45);
            if (_sigilRunes != null) _sigilRunes.Emit(40);
            // Spike the charge so the spin/brightness pulse.
            Charge = 1f;
        }

        // ---------------- helpers ----------------

        private GameObject Child(string name, Vector3 localPos)
        {
            // The child copies the portal's layer.
            var go = new GameObject(name) { layer = gameObject.layer };
            // Passing false keeps local values, so localPos is relative to the portal.
            go.transform.SetParent(transform, false);
            go.transform.localPosition = localPos;
            return go;
        }

        private LineRenderer BuildCircle(string name, Vector3 pos, float radius, Material mat, float width, bool vertical)
        {
            var lr = Child(name, pos).AddComponent<LineRenderer>();
            var pts = new Vector3[RingSegments + 1];
            for (int i = 0; i <= RingSegments; i++)
            {
                float a = i / (float)RingSegments * Mathf.PI * 2f;
                float c = Mathf.Cos(a) * radius;
                float s = Mathf.Sin(a) * radius;
                // Vertical circles lie in XY; flat ones lie in XZ on the ground.
                pts[i] = vertical ? new Vector3(c, s, 0f) : new Vector3(c, 0f, s);
            }
            Line(lr, mat, width, pts);
            return lr;
        }

        private void Line(LineRenderer lr, Material mat, float width, Vector3[] pts)
        {
            // Local space lets the rotations applied in Update turn the whole line.
            lr.useWorldSpace = false;
            lr.loop = false;
            lr.material = mat;
            lr.positionCount = pts.Length;
            lr.SetPositions(pts);
            lr.startWidth = lr.endWidth = width;
            lr.startColor = lr.endColor = Colour;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.alignment = LineAlignment.View; // the whole sigil faces the player
        }

        private static void Width(LineRenderer lr, float w)
        {
            // Update passes fields that stay null if the builds never ran.
            if (lr == null) return;
            lr.startWidth = lr.endWidth = w;
        }

        private static void FadeInOut(ParticleSystem ps)
        {
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            // Alpha rises from 0 to 1 over the first quarter of life, holds until 0.65, then fades
            // to 0 at the end.
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(1f, 0.65f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);
        }

        private static void Atlas(ParticleSystem ps)
        {
            var tsa = ps.textureSheetAnimation;
            tsa.enabled = true;
            // A 4 × 4 grid gives 16 tiles; setting frameOverTime to zero holds the tile chosen at
            // spawn for the particle's whole life.
            tsa.numTilesX = 4;
            tsa.numTilesY = 4;
            tsa.animation = ParticleSystemAnimationType.WholeSheet;
            tsa.timeMode = ParticleSystemAnimationTimeMode.Lifetime;
            tsa.startFrame = new ParticleSystem.MinMaxCurve(0f, 16f); // random glyph
            tsa.frameOverTime = new ParticleSystem.MinMaxCurve(0f);   // ...and keep it
        }
    }
}
