using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace MistsofAvalor
{
    // Local atmosphere prop: a particle puff and/or lights that follow the Mist and
    // Lighting options (MistsofAvalorPlugin.MistConfig / LightingConfig). Fixtures flagged
    // "always lit" in their ZNetView stay on regardless of the options.
    public class AvalorAtmoProp : MonoBehaviour
    {
        // nview int: 1 = keep this fixture lit whatever the options say
        public const string AlwaysLitKey = "AvalorAlwaysLit";

        /// <summary>
        /// Set before Start runs; only GroundMist and Torch change behaviour here, every other kind
        /// follows the Lighting option like a torch but is never tinted or intensity-scaled.
        /// </summary>
        public AvalorAtmoKind Kind;

        ParticleSystem[] _systems;
        ParticleSystemRenderer[] _psRenderers;
        Light[] _lights;
        float[] _baseRate;
        ParticleSystem.MinMaxGradient[] _baseColor;
        float[] _baseIntensity;
        ZNetView _nview;
        float _lastBright = -1f;    // last applied ground-mist brightness; -1 = never applied
        float _pendingBright = -1f; // set inside Apply(), committed only once --
                                    // see the comment there
        float _lastIntensity = -1f; // last applied torch light multiplier (Lighting option)
        float _bias, _timer;
        bool _ready;

        void Start()
        {
            // Includes inactive children, so every array below may hold entries that are destroyed
            // later; each loop skips nulls.
            _systems = GetComponentsInChildren<ParticleSystem>(true);
            _psRenderers = GetComponentsInChildren<ParticleSystemRenderer>(true);
            _lights = GetComponentsInChildren<Light>(true);
            _nview = GetComponent<ZNetView>();
            _baseRate = new float[_systems.Length];
            for (int i = 0; i < _systems.Length; i++)
                _baseRate[i] = _systems[i].emission.rateOverTime.constant;
            // Computed once, so a prop that moves after Start keeps the switch-off order of its
            // spawn cell.
            _bias = PositionBias(transform.position);

            if (Kind == AvalorAtmoKind.Torch)
                TintGreen();   // lights and flame particles

            // Snapshot the original startColors/intensities AFTER TintGreen, so later
            // dimming and intensity scaling start from the already-tinted values.
            _baseColor = new ParticleSystem.MinMaxGradient[_systems.Length];
            for (int i = 0; i < _systems.Length; i++)
                if (_systems[i] != null) _baseColor[i] = _systems[i].main.startColor;
            _baseIntensity = new float[_lights.Length];
            for (int i = 0; i < _lights.Length; i++)
                if (_lights[i] != null) _baseIntensity[i] = _lights[i].intensity;

            _ready = true;
            // Forced so the first pass writes brightness and intensity even if they match the -1
            // sentinels by chance.
            Apply(true);
        }

        void Update()
        {
            if (!_ready) return;
            _timer += Time.deltaTime;
            // Options are polled at most once per second; a changed setting can take up to a
            // second to show.
            if (_timer < 1f) return;
            _timer = 0f;
            Apply(false);
        }

        void Apply(bool force)
        {
            bool alwaysLit = _nview != null && _nview.IsValid() && _nview.GetZDO() != null
                && _nview.GetZDO().GetInt(AlwaysLitKey, 0) == 1;
            float want;   // 1 = full density, (0,1) = partial, 0 = none
            float lightWant = 1f;
            if (Kind == AvalorAtmoKind.GroundMist)
            {
                want = MistFraction(MistsofAvalorPlugin.MistConfig.Value);
            }
            else
            {
                var lvl = MistsofAvalorPlugin.LightingConfig.Value;
                lightWant = alwaysLit ? 1f : TorchIntensityFor(lvl);
                // Non-mist props are all-or-nothing: any Lighting level other than None turns them
                // fully on, and lightWant then sets how bright.
                want = alwaysLit || lvl != LightingLevel.None ? 1f : 0f;
            }
            // Example: at Normal mist want is 0.25, so only props whose bias is below 0.25 (about
            // a quarter) stay on; at Most (1) all do, since bias is always under 1.
            bool on = want > 0f && _bias < want;
            if (!on && alwaysLit) on = true;   // pressed torches / lit candelabras stay lit

            // Torches only; for other kinds intensity stays at the authored value and only the
            // enabled flag changes.
            bool applyInt = Kind == AvalorAtmoKind.Torch && (force || !Mathf.Approximately(lightWant, _lastIntensity));
            for (int i = 0; i < _lights.Length; i++)
            {
                if (_lights[i] == null) continue;
                if (_lights[i].enabled != on) _lights[i].enabled = on;
                // Scales from the snapshot, never from the current value, so repeated applies do
                // not compound.
                if (applyInt) _lights[i].intensity = _baseIntensity[i] * lightWant;
            }
            if (applyInt) _lastIntensity = lightWant;

            for (int i = 0; i < _systems.Length; i++)
            {
                var ps = _systems[i];
                if (ps == null) continue;
                if (on)
                {
                    var em = ps.emission;
                    float emScale = Kind == AvalorAtmoKind.GroundMist
                        ? Mathf.Lerp(0.15f, 1f, want) : 1f;
                    em.rateOverTime = _baseRate[i] * emScale;

                    // brightness = config option (Lighting level)
                    if (Kind == AvalorAtmoKind.GroundMist && _baseColor != null)
                    {
                        float bright = AvalorCryptEnvZone.MistBrightnessFor(MistsofAvalorPlugin.LightingConfig.Value);

                        // Skipped while the level is unchanged, so particles already emitted keep
                        // their colour until a level change.
                        if (force || !Mathf.Approximately(bright, _lastBright))
                        {
                            var main2 = ps.main;
                            main2.startColor = Dim(_baseColor[i], bright);

                            // Record via a pending var, committed only once the whole loop
                            // has run.
                            _pendingBright = bright;
                        }
                    }

                    if (!ps.isPlaying) ps.Play(false);
                }
                else if (ps.isPlaying)
                {
                    // Clearing removes live particles at once rather than letting them fade out.
                    ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }

            // show/hide the particle renderers along with the systems
            for (int i = 0; i < _psRenderers.Length; i++)
                if (_psRenderers[i] != null) _psRenderers[i].enabled = on;

            // Commit the pending brightness level only now, after the particle loop,
            // so a real exception mid-loop never silently marks the level as applied.
            if (_pendingBright >= 0f)
            {
                _lastBright = _pendingBright;
                _pendingBright = -1f;
            }
        }

        // brightness dial: scales the original start colors of the puff's particles
        static ParticleSystem.MinMaxGradient Dim(ParticleSystem.MinMaxGradient src, float f)
        {
            // Other gradient modes fall through to the single-colour form and lose their gradient.
            if (src.mode == ParticleSystemGradientMode.TwoColors)
                return new ParticleSystem.MinMaxGradient(Scale(src.colorMin, f), Scale(src.colorMax, f));
            return new ParticleSystem.MinMaxGradient(Scale(src.color, f));
        }
        /// <summary>
        /// Alpha is scaled too, so dimming also makes the puffs more transparent.
        /// </summary>
        static Color Scale(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);

        // Pressed torches + lit candelabras follow the Avalor atmosphere: green light and
        // green flame particles. Runs once per object.
        void TintGreen()
        {
            // Called from Start before the colour snapshot; running it again would tint an
            // already-green colour.
            var gr = AvalorCryptEnvZone.AvalorGreen;
            foreach (var l in _lights)
                if (l != null) l.color = gr;
            foreach (var ps in _systems)
            {
                if (ps == null) continue;
                var main = ps.main;
                var cur = main.startColor;
                switch (cur.mode)
                {
                    case ParticleSystemGradientMode.Color:
                        main.startColor = Recolor(cur.color, gr);
                        break;
                    case ParticleSystemGradientMode.TwoColors:
                        main.startColor = new ParticleSystem.MinMaxGradient(
                            Recolor(cur.colorMin, gr), Recolor(cur.colorMax, gr));
                        break;
                    default:
                        main.startColor = Recolor(cur.color, gr);
                        break;
                }
            }
        }

        // keep the flame core's own brightness shading (edges darker, core bright)
        static Color Recolor(Color src, Color green)
        {
            // Floor keeps near-black source colours from turning into invisible particles: a
            // source grayscale of 0.05 still gives 15 % green.
            float lum = Mathf.Max(0.15f, src.grayscale);
            var c = green * lum;
            c.a = src.a;
            return c;
        }

        // Stable 0..1 value per 0.25m cell, the same on every client: as density falls,
        // props with a higher value switch off first.
        static float PositionBias(Vector3 p)
        {
            int ix = Mathf.RoundToInt(p.x * 4f), iy = Mathf.RoundToInt(p.y * 4f), iz = Mathf.RoundToInt(p.z * 4f);
            // The 0.25 m grid absorbs tiny float differences between clients; the casts and
            // multiplications wrap without throwing in the default unchecked context.
            uint h = (uint)(ix * 73856093 ^ iy * 19349663 ^ iz * 83492791);
            h = (h ^ (h >> 13)) * 0x85ebca6bu;
            h ^= h >> 16;
            // Result lies in [0, 0.99999], never 1.
            return (h % 100000u) / 100000f;
        }

        public static float MistFraction(MistDensity d)
        {
            switch (d)
            {
                case MistDensity.None: return 0f;
                case MistDensity.Little: return 0.05f;
                case MistDensity.Normal: return 0.25f;
                case MistDensity.More: return 0.55f;
                case MistDensity.Most: return 1f;
            }
            // Values outside the enum fall back to the Normal fraction.
            return 0.25f;
        }

        // torch light multiplier (scales the fixture's original authored intensity)
        public static float TorchIntensityFor(LightingLevel l)
        {
            switch (l)
            {
                case LightingLevel.None: return 0f;
                case LightingLevel.Some: return 0.38f;
                case LightingLevel.More: return 0.68f;
                case LightingLevel.Most: return 1f;
            }
            // Values outside the enum fall back to the Some multiplier.
            return 0.38f;
        }
    }

}
