using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// Clone-less mist: while the local player is inside the sky-maze region, FORCE the game's
    /// own "Crypt" environment (EnvSetup) and restore normal weather the instant they leave.
    /// Overrides the biome env; the real environmental system stays intact, so nothing is
    /// patched and nothing desyncs. Forced env is client-only and never saved.
    /// Also tints the fog + ambient green (see AvalorGreen / GreenTint below) so the maze
    /// reads green - visual-only.
    /// </summary>
    public class AvalorCryptEnvZone : MonoBehaviour
    {
        /// <summary>
        /// This must match an EnvSetup name known to EnvMan, or forcing selects nothing.
        /// </summary>
        private const string CryptEnv = "Crypt"; // Valheim EnvSetup.m_name of the spawn-crypt mist

        private const float GreenTint = 0.45f;  // how far the ambient is blended toward green
        private const float GreenBoost = 1.15f; // brightness boost of the green ambient target

        public static bool DebugBright = false;
        public static readonly Color AvalorGreen = new Color(0.3f, 1f, 0.55f);
        private static readonly Color FogGreen = new Color(0.1f, 0.26f, 0.19f);
        private static readonly Color BaseAmbient = new Color(0.42f, 0.46f, 0.44f);

        private float timer;
        private bool forcing; // avalor forced the env (always restore on exit)

        private void Update()
        {
            // forceNow: re-evaluate the frame forcing starts, not on this component's lone
            // 1s tick - entry stayed on the OLD env up to a second after stepping in.
            bool inMaze = Player.m_localPlayer != null && AvalorRegion.InSkyMaze(Player.m_localPlayer.transform.position);
            // This is true only on the frame the player steps in while not yet forcing, so entry
            // bypasses the 1s wait.
            bool forceNow = !forcing && inMaze;
            timer += Time.deltaTime;
            if (timer < 1f && !forceNow) return;
            timer = 0f;

            if (EnvMan.instance == null || Player.m_localPlayer == null)
            {
                // No player (died, respawn pending): release what was forced, as on leaving.
                if (forcing && EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("");
                forcing = false;
                return;
            }

            if (inMaze)
            {
                if (!forcing && MistsofAvalorPlugin.DebugLogging.Value)
                    Jotunn.Logger.LogInfo("[Avalor] Entered sky maze - forcing '" + CryptEnv + "' environment (overriding biome).");
                // This is re-sent on every tick while inside, which re-asserts the env if it was
                // changed meanwhile.
                EnvMan.instance.SetForceEnvironment(CryptEnv); // override biome-based selection
                forcing = true;
            }
            else if (forcing)
            {
                if (MistsofAvalorPlugin.DebugLogging.Value) Jotunn.Logger.LogInfo("[Avalor] Left sky maze - releasing forced environment.");
                EnvMan.instance.SetForceEnvironment(""); // back to biome-driven weather
                forcing = false;
            }
        }

        // Paint is also re-applied right before rendering, so fog/ambient changed by something
        // else after LateUpdate is overridden again.
        private void OnEnable()
        {
            // Camera.onPreRender is a static event. The matching removal in OnDisable keeps a
            // disabled or destroyed zone from being called.
            Camera.onPreRender += OnAnyCameraPreRender;
        }

        private void OnDisable()
        {
            Camera.onPreRender -= OnAnyCameraPreRender;
        }

        private int _paintedFrame = -1;

        /// <summary>
        /// Applied at most ONCE per render frame; one Time.frameCount compare per camera pass.
        /// </summary>
        private void OnAnyCameraPreRender(Camera cam)
        {
            // Several cameras can render in one frame. Only the first pass paints and runs the
            // check.
            if (Time.frameCount == _paintedFrame) return;
            _paintedFrame = Time.frameCount;
            // One-shot warning when, at the first pass of a frame inside the maze, the fog we
            // painted has been switched off or thinned by something else.
            if (!_reportedFight && _paintedWanted && Player.m_localPlayer != null
                && AvalorRegion.InSkyMaze(Player.m_localPlayer.transform.position)
                && (!RenderSettings.fog || RenderSettings.fogDensity < _paintedDensity * 0.5f))
            {
                // This is never reset, so the warning appears at most once per component lifetime.
                _reportedFight = true;
                Jotunn.Logger.LogWarning("[Avalor][FAIL] something else is clearing the labyrinth's fog after our LateUpdate (a de-misting mod, most likely). Re-asserting it at render time, so the maze keeps its mist - but if the fog still looks wrong, that mod is the reason.");
            }
            Paint();
        }

        private bool _reportedFight;

        private void LateUpdate()
        {
            Paint();
        }

        private bool _paintedWanted;   // what we last asked for: true = we want the mist
        private float _paintedDensity; // the density we painted at - the fight-check baseline

        private void Paint()
        {
            // No local player yet, or outside the labyrinth: hand back any suppressed env
            // particles and leave fog/ambient to the game.
            if (Player.m_localPlayer == null)
            {
                RestoreEnvParticles();
                _paintedWanted = false;
                return;
            }
            if (!AvalorRegion.InSkyMaze(Player.m_localPlayer.transform.position))
            {
                RestoreEnvParticles();
                _paintedWanted = false;
                return;
            }
            // _paintedWanted is cleared so the render-time fog check stays quiet while the fog is
            // deliberately zeroed.
            if (DebugBright)
            {
                // Diagnostic extreme: bright ambient, no fog.
                RenderSettings.ambientLight = new Color(0.9f, 0.9f, 0.9f);
                RenderSettings.fogDensity = 0f;
                _paintedWanted = false;
                return;
            }

            // Mist level drives the fog: None = no fog; Little-Most = graded fog density.
            MistDensity density = MistsofAvalorPlugin.MistConfig.Value;
            bool misting = density != MistDensity.None;
            // Fog is also written when it is off, so None actively disables fog inside the maze.
            RenderSettings.fog = misting;
            if (misting)
            {
                // Visibility is exp(-(density × distance)²). Normal (0.0055) at 100 m leaves
                // exp(-0.3025) ≈ 74 %, while Most (0.042) at 50 m leaves about 1 %.
                RenderSettings.fogMode = FogMode.ExponentialSquared;
                RenderSettings.fogColor = FogGreen;
                RenderSettings.fogDensity = FogDensityFor(density);
            }
            _paintedWanted = misting;
            // The fight check fires below half of this value. For Normal, that is fog density
            // under 0.00275.
            _paintedDensity = misting ? FogDensityFor(density) : 0f;
            ApplyEnvParticles(misting);
            // Ambient: base ambient scaled by the lighting level, blended toward green.
            float ambientScale = AmbientScaleFor(MistsofAvalorPlugin.LightingConfig.Value);
            Color baseAmbient = BaseAmbient * ambientScale;
            // At Most, base (0.42, 0.46, 0.44) has grayscale ≈ 0.446. The green target ≈ (0.154,
            // 0.513, 0.282), and a 45 % blend gives ≈ (0.30, 0.48, 0.37).
            RenderSettings.ambientLight = Color.Lerp(baseAmbient, AvalorGreen * baseAmbient.grayscale * GreenBoost, GreenTint);
        }

        // When no fog is wanted, EnvMan's current particle systems are disabled and remembered;
        // otherwise (and outside the labyrinth) the remembered ones are re-enabled.
        // Client-only and unsaved.
        private void ApplyEnvParticles(bool wanted)
        {
            if (wanted)
            {
                RestoreEnvParticles();
                return;
            }
            // If the reflected field is missing, env particles are simply left alone.
            if (EnvMan.instance == null || CurrentPSystemsField == null) return;
            GameObject[] systems = CurrentPSystemsField.GetValue(EnvMan.instance) as GameObject[];
            if (systems == null) return;
            foreach (GameObject go in systems)
            {
                // Only active systems are disabled and recorded, so ones the game had already
                // turned off are never switched on by the restore.
                if (go == null || !go.activeSelf) continue;
                go.SetActive(false);
                // Paint runs several times per frame, and the Contains check keeps the list free
                // of duplicates.
                if (!_suppressed.Contains(go)) _suppressed.Add(go);
            }
        }

        private void RestoreEnvParticles()
        {
            if (_suppressed.Count == 0) return;
            foreach (GameObject go in _suppressed)
                if (go != null) go.SetActive(true);
            _suppressed.Clear();
        }

        /// <summary>
        /// Fog density per mist level. None = no fog of ours.
        /// </summary>
        public static float FogDensityFor(MistDensity d)
        {
            switch (d)
            {
                case MistDensity.None:    return 0f;
                case MistDensity.Little:  return 0.0016f;
                case MistDensity.Normal:  return 0.0055f;
                case MistDensity.More:    return 0.016f;
                case MistDensity.Most:    return 0.042f;
                default:                  return 0.0055f;
            }
        }

        /// <summary>
        /// EnvMan.m_currentPSystems via reflection; null if the field is missing.
        /// </summary>
        private static readonly FieldInfo CurrentPSystemsField = AccessTools.Field(typeof(EnvMan), "m_currentPSystems");

        private readonly List<GameObject> _suppressed = new List<GameObject>();
        /// <summary>
        /// For example, None (ambient 0.04) gives 0.18 + 0.82 × 0.04 = 0.2128, and Some (0.38)
        /// gives about 0.49.
        /// </summary>
        public static float MistBrightnessFor(LightingLevel l) // brighter lighting levels give the mist more life
        {
            return Mathf.Lerp(0.18f, 1f, AmbientScaleFor(l));
        }

        public static float AmbientScaleFor(LightingLevel l)
        {
            switch (l)
            {
                case LightingLevel.None:   return 0.04f;
                case LightingLevel.Some:   return 0.38f;
                case LightingLevel.More:   return 0.7f;
                case LightingLevel.Most:   return 1f;    // Most = original
                default:                  return 0.38f;
            }
        }

        private void OnDestroy()
        {
            // The particles are restored before the forcing check, so this runs even when no env
            // was forced.
            RestoreEnvParticles(); // hand the env particles back
            // Forced env is GLOBAL, not tied to this component: release it when the component
            // goes away while forcing, so vanilla env resumes.
            if (!forcing) return;
            forcing = false;
            try
            {
                if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("");
            }
            catch { /* teardown order varies; best-effort release */ }
        }
    }
}
