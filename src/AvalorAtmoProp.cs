using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// Keeps an atmosphere piece (mist brazier / green torch) lit according to the mist and
    /// lighting settings. A stable per-position sample decides which pieces of a kind are on
    /// for the configured fraction; the rest stay cold props. Re-evaluated on a 1s tick.
    ///
    /// Torch pieces are tinted green, and their lights' intensity follows the lighting level
    /// against each light's base intensity. Mist pieces thin their emission with the mist
    /// fraction and scale their start colour by the mist brightness for the lighting level.
    /// </summary>
    public class AvalorAtmoProp : MonoBehaviour
    {
        public AvalorAtmoKind Kind;
        /// <summary>
        /// ZDO int (1 = always lit). A piece carrying it is lit regardless of the settings.
        /// </summary>
        public const string AlwaysLitKey = "AvalorAlwaysLit";
        /// <summary>
        /// Minimum torch intensity factor for always-lit pieces.
        /// </summary>
        public const float AlwaysLitFloor = 0.55f;

        private ParticleSystem[] _systems;
        private ParticleSystemRenderer[] _psRenderers;
        private Light[] _lights;
        // Per-system base rate captured at Start so the emission can be scaled by a fraction
        // of the authored amount.
        private float[] _baseRate;

        // Start colours captured at Start; mist pieces rescale them per the brightness level.
        private ParticleSystem.MinMaxGradient[] _baseColor;
        private float _lastBright = -1f;
        private float _pendingBright = -1f;

        // Each light's intensity captured at Start; torch pieces scale it by the lighting level.
        // _lastIntensity gates the rescale so it only runs when the factor changes.
        private float[] _baseIntensity;
        private float _lastIntensity = -1f;

        private ZNetView _nview;
        private float _bias, _timer;
        private bool _ready;

        private void Start()
        {
            _systems = GetComponentsInChildren<ParticleSystem>(true);
            _psRenderers = GetComponentsInChildren<ParticleSystemRenderer>(true);
            _lights = GetComponentsInChildren<Light>(true);
            _nview = GetComponent<ZNetView>();
            _baseRate = new float[_systems.Length];
            for (int i = 0; i < _systems.Length; i++)
                _baseRate[i] = _systems[i].emission.rateOverTime.constant;
            // The sample is taken once here, so a piece moved after Start keeps the subset
            // decision of its starting position.
            _bias = PositionBias(transform.position);
            // Tinting must run before the start colours below are captured, or Dim would rescale
            // the untinted colours.
            if (Kind == AvalorAtmoKind.Torch)
                TintGreen();
            // Start colours are captured after tinting, so torch pieces keep their green.
            _baseColor = new ParticleSystem.MinMaxGradient[_systems.Length];
            for (int i = 0; i < _systems.Length; i++)
            {
                if (_systems[i] != null) _baseColor[i] = _systems[i].main.startColor;
            }
            // Cache every light's intensity as its base for the torch rescale.
            _baseIntensity = new float[_lights.Length];
            for (int i = 0; i < _lights.Length; i++)
            {
                if (_lights[i] != null) _baseIntensity[i] = _lights[i].intensity;
            }
            // Update does nothing until this flag is set, so the tick never runs against arrays
            // that are not built yet.
            _ready = true;
            Apply(force: true);
        }

        private void Update()
        {
            if (!_ready) return;
            _timer += Time.deltaTime;
            // The timer resets to zero rather than subtracting 1, so any overshoot past one second
            // is dropped.
            if (_timer < 1f) return;
            _timer = 0f;
            Apply(force: false);
        }

        private void Apply(bool force)
        {
            // A piece flagged always-lit in its ZDO stays lit regardless of the settings.
            bool forced = _nview != null && _nview.IsValid() && _nview.GetZDO() != null
                          && _nview.GetZDO().GetInt(AlwaysLitKey, 0) == 1;
            float fraction; // this prop's share of its kind's output, 0..1
            float torchFactor = 1f; // torch-only intensity multiplier, driven by LightingLevel
            if (Kind == AvalorAtmoKind.Mist)
            {
                fraction = MistFraction(MistsofAvalorPlugin.MistConfig.Value);
            }
            else
            {
                // LightingLevel scales every torch's intensity instead of gating how many light
                // up. None = torches off unless forced.
                LightingLevel lit = MistsofAvalorPlugin.LightingConfig.Value;
                // Always-lit torches never drop below AlwaysLitFloor.
                torchFactor = forced
                    ? Mathf.Max(TorchIntensityFor(lit), AlwaysLitFloor)
                    : TorchIntensityFor(lit);
                // Torches use fraction 1 for any level but None. Because PositionBias never
                // reaches 1, every torch lights and LightingLevel only changes how bright they
                // are.
                fraction = forced || lit != LightingLevel.None ? 1f : 0f;
            }

            // With Normal mist (0.25), only mist pieces whose bias is below 0.25 light, which is
            // roughly a quarter of them. A fraction of 0 lights none.
            bool wanted = fraction > 0f && _bias < fraction;
            if (!wanted && forced) wanted = true; // forced wins over the mist/light level
            // Rescale only when the factor actually moved, not on every tick.
            bool rescale = Kind == AvalorAtmoKind.Torch
                           && (force || !Mathf.Approximately(torchFactor, _lastIntensity));
            for (int i = 0; i < _lights.Length; i++)
            {
                if (_lights[i] == null) continue;
                if (_lights[i].enabled != wanted) _lights[i].enabled = wanted;
                // The intensity is always recomputed from the captured base, so repeated rescales
                // never compound.
                if (rescale) _lights[i].intensity = _baseIntensity[i] * torchFactor;
            }
            if (rescale) _lastIntensity = torchFactor;

            for (int i = 0; i < _systems.Length; i++)
            {
                ParticleSystem sys = _systems[i];
                if (sys == null) continue;
                if (wanted)
                {
                    ParticleSystem.EmissionModule em = sys.emission;
                    // Mist pieces thin their emission with the fraction; torches keep the authored rate.
                    float rateScale = Kind == AvalorAtmoKind.Mist
                        ? Mathf.Lerp(0.15f, 1f, fraction)
                        : 1f;
                    em.rateOverTime = _baseRate[i] * rateScale;
                    if (!em.enabled) em.enabled = true;
                    // Mist colour tracks the lighting level; only re-set when the brightness moved.
                    if (Kind == AvalorAtmoKind.Mist && _baseColor != null)
                    {
                        float bright = AvalorCryptEnvZone.MistBrightnessFor(MistsofAvalorPlugin.LightingConfig.Value);
                        // _lastBright is only updated after the loop, so every system in this pass
                        // sees the same old value and all of them get recoloured.
                        if (force || !Mathf.Approximately(bright, _lastBright))
                        {
                            ParticleSystem.MainModule m = sys.main;
                            m.startColor = Dim(_baseColor[i], bright);
                            _pendingBright = bright;
                        }
                    }
                    // withChildren is false because child systems are already in _systems and get
                    // their own pass.
                    if (!sys.isPlaying) sys.Play(false);
                }
                else if (sys.isPlaying)
                {
                    // StopEmittingAndClear removes live particles at once, so an unlit piece
                    // leaves no lingering mist.
                    sys.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }

            // Particle systems render through their own renderer, so toggle it as well.
            for (int i = 0; i < _psRenderers.Length; i++)
                if (_psRenderers[i] != null) _psRenderers[i].enabled = wanted;

            // This commits the brightness only once every system has been recoloured (see the
            // compare inside the loop).
            if (_pendingBright >= 0f) { _lastBright = _pendingBright; _pendingBright = -1f; }
        }

        // Scales the gradient's colours (alpha included) by f.
        private static ParticleSystem.MinMaxGradient Dim(ParticleSystem.MinMaxGradient src, float f)
        {
            // Any mode other than TwoColors is rebuilt as a single colour taken from src.color.
            if (src.mode == ParticleSystemGradientMode.TwoColors)
            {
                return new ParticleSystem.MinMaxGradient(Scale(src.colorMin, f), Scale(src.colorMax, f));
            }
            return new ParticleSystem.MinMaxGradient(Scale(src.color, f));
        }

        /// <summary>
        /// Alpha is scaled too, so a dimmer mist is also more transparent. For example, f = 0.2128
        /// keeps about a fifth of the opacity.
        /// </summary>
        private static Color Scale(Color c, float f) { return new Color(c.r * f, c.g * f, c.b * f, c.a * f); }

        private void TintGreen()
        {
            Color green = AvalorCryptEnvZone.AvalorGreen;
            foreach (Light l in _lights)
                if (l != null) l.color = green;
            foreach (ParticleSystem sys in _systems)
            {
                if (sys == null) continue;
                ParticleSystem.MainModule main = sys.main;
                ParticleSystem.MinMaxGradient sc = main.startColor;
                switch (sc.mode)
                {
                    case ParticleSystemGradientMode.Color:
                        main.startColor = Recolor(sc.color, green);
                        break;
                    case ParticleSystemGradientMode.TwoColors:
                        main.startColor = new ParticleSystem.MinMaxGradient(Recolor(sc.colorMin, green), Recolor(sc.colorMax, green));
                        break;
                    // Gradient modes fall back to their single color value and lose their gradient
                    // here.
                    default:
                        main.startColor = Recolor(sc.color, green);
                        break;
                }
            }
        }

        // Keeps the authored luminance and takes the hue from green.
        private static Color Recolor(Color src, Color green)
        {
            // A black entry becomes green × 0.15 = (0.045, 0.15, 0.0825) instead of staying black.
            float lum = Mathf.Max(0.15f, src.grayscale); // floor out black-authored entries staying black
            Color recolored = green * lum;
            // Color × float scales alpha as well, so the authored alpha is put back here.
            recolored.a = src.a;
            return recolored;
        }

        /// <summary>Stable 0..1 value from position (rounded to 0.25 units) so the sampled
        /// subset is the same every run.</summary>
        private static float PositionBias(Vector3 p)
        {
            // Rounding to quarter units means small float differences in a saved position give the
            // same sample.
            int x = Mathf.RoundToInt(p.x * 4f), y = Mathf.RoundToInt(p.y * 4f), z = Mathf.RoundToInt(p.z * 4f);
            // Multiplication overflow wraps (unchecked arithmetic), which is part of the mixing.
            int h = (x * 73856093) ^ (y * 19349663) ^ (z * 83492791);
            // unchecked is needed because 0x85EBCA6B exceeds int.MaxValue, and a constant
            // conversion would otherwise fail to compile.
            h = (h ^ (int)(((uint)h) >> 13)) * unchecked((int)0x85EBCA6B);
            h = h ^ (int)(((uint)h) >> 16);
            // The result is in 0 .. 0.99999, always below 1, so a fraction of 1 selects every
            // piece.
            return (uint)h % 100000 / 100000f;
        }

        /// <summary>
        /// Unknown values fall back to Normal's 0.25. None returns 0, so no mist piece lights
        /// unless it is forced.
        /// </summary>
        public static float MistFraction(MistDensity d)
        {
            switch (d)
            {
                case MistDensity.None:    return 0f;     // no mist
                case MistDensity.Little:  return 0.05f;
                case MistDensity.Normal:  return 0.25f;
                case MistDensity.More:    return 0.55f;
                case MistDensity.Most:    return 1f;
                default:                  return 0.25f;
            }
        }

        /// <summary>
        /// None gives 0, but a forced torch is raised to AlwaysLitFloor. For example, Some (0.38)
        /// forced becomes 0.55.
        /// </summary>
        public static float TorchIntensityFor(LightingLevel l)
        {
            switch (l)
            {
                case LightingLevel.None:   return 0f;
                case LightingLevel.Some:   return 0.38f;
                case LightingLevel.More:   return 0.68f;
                case LightingLevel.Most:   return 1f;    // full original
                default:                  return 0.38f;
            }
        }
    }
}
