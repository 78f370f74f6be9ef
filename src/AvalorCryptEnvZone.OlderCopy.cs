using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace MistsofAvalor
{
    // Sky-maze atmosphere: forces the dark "Crypt" environment while in the sky maze and
    // releases it on leaving. Fog, ambient light and the environment's particle systems
    // are reapplied late each frame from the Mist and Lighting options.
    public class AvalorCryptEnvZone : MonoBehaviour
    {
        private const string CryptEnv = "Crypt";
        float timer;
        bool forcing;

        void Update()
        {
            bool inside = Player.m_localPlayer != null
                && AvalorRegion.InSkyMaze(Player.m_localPlayer.transform.position);
            // On entry the once-per-second throttle is bypassed so the environment is forced in
            // the same frame.
            bool shouldForce = !forcing && inside;
            timer += Time.deltaTime;
            if (timer < 1f && !shouldForce) return;
            timer = 0f;
            // Without a player or EnvMan, only the flag is dropped; no release call is made.
            if (EnvMan.instance == null || Player.m_localPlayer == null)
            {
                // No player (died, respawn pending): release what was forced, as on leaving.
                if (forcing && EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("");
                forcing = false;
                return;
            }

            if (inside)
            {
                if (!forcing && MistsofAvalorPlugin.DebugLogging.Value)
                    Jotunn.Logger.LogInfo("[Avalor] Entered sky maze - forcing '" + CryptEnv + "' environment (overriding biome).");
                // Called again on every tick while inside, not only on entry.
                EnvMan.instance.SetForceEnvironment(CryptEnv);
                forcing = true;
            }
            else if (forcing)
            {
                if (MistsofAvalorPlugin.DebugLogging.Value)
                    Jotunn.Logger.LogInfo("[Avalor] Left sky maze - releasing forced environment.");
                // An empty name releases the override back to the biome environment.
                EnvMan.instance.SetForceEnvironment("");
                forcing = false;
            }
        }

        /// <summary>
        /// Reads a private EnvMan field by name; if it is absent the lookup is null and mist-off
        /// leaves the env particles visible.
        /// </summary>
        static readonly FieldInfo CurrentPSystemsField = AccessTools.Field(typeof(EnvMan), "m_currentPSystems");
        readonly List<GameObject> _suppressed = new List<GameObject>();

        // Reasserted after EnvMan's own fog/ambient updates while inside the sky maze.
        // Mist off -> fog off and the env's own particle systems hidden; mist on -> green
        // fog at the option's density and the particle systems restored. The ambient
        // always follows the Lighting option.
        void LateUpdate()
        {
            // Restoring on every frame outside is cheap because the restore returns at once when
            // nothing is hidden.
            if (Player.m_localPlayer == null || !AvalorRegion.InSkyMaze(Player.m_localPlayer.transform.position)) { RestoreEnvParticles(); return; }
            // Debug: crisp view + constant bright ambient
            if (DebugBright)
            {
                RenderSettings.ambientLight = new Color(0.9f, 0.9f, 0.9f);
                RenderSettings.fogDensity = 0f; // crisp debug view
                // Fog, env particles and ambient from the options are not applied while the debug
                // view is on.
                return;
            }

            var mist = MistsofAvalorPlugin.MistConfig.Value;
            bool mistOn = mist != MistDensity.None;
            RenderSettings.fog = mistOn;
            if (mistOn)
            {
                // exp2 regardless of the env's mode: density comes from the Mist option
                RenderSettings.fogMode = FogMode.ExponentialSquared;
                RenderSettings.fogColor = FogGreen;
                RenderSettings.fogDensity = FogDensityFor(mist);
            }
            ApplyEnvParticles(mistOn);

            float amb = AmbientScaleFor(MistsofAvalorPlugin.LightingConfig.Value);
            var baseAmb = BaseAmbient * amb;
            // Example at Some: base 0.42/0.46/0.44 * 0.38 is about 0.16/0.17/0.17; grayscale about
            // 0.17 gives green target 0.06/0.19/0.11; 45 % blend ends near 0.12/0.18/0.14.
            RenderSettings.ambientLight = Color.Lerp(baseAmb, AvalorGreen * baseAmb.grayscale * GreenBoost, GreenTint);
        }

        void ApplyEnvParticles(bool wanted)
        {
            if (wanted)
            {
                RestoreEnvParticles();
                return;
            }
            if (EnvMan.instance == null || CurrentPSystemsField == null) return;
            var current = CurrentPSystemsField.GetValue(EnvMan.instance) as GameObject[];
            if (current == null) return;
            foreach (var go in current)
            {
                // Objects already inactive are not recorded, so a restore never activates
                // something EnvMan switched off itself.
                if (go == null || !go.activeSelf) continue;
                go.SetActive(false);
                if (!_suppressed.Contains(go)) _suppressed.Add(go);
            }
        }
        void RestoreEnvParticles()
        {
            if (_suppressed.Count == 0) return;
            foreach (var go in _suppressed)
                if (go != null) go.SetActive(true);
            _suppressed.Clear();
        }

        public static bool DebugBright = false;

        // avalor green - matches the wisp ground mist
        public static readonly Color AvalorGreen = new Color(0.30f, 1f, 0.55f);
        static readonly Color FogGreen = new Color(0.10f, 0.26f, 0.19f);
        static readonly Color BaseAmbient = new Color(0.42f, 0.46f, 0.44f);
        const float GreenTint = 0.45f; // ambient tint toward avalor green
        const float GreenBoost = 1.15f; // keep the option dials effective despite tinting

        // --- atmosphere dials
        public static float FogDensityFor(MistDensity d)
        {
            switch (d)
            {
                case MistDensity.None: return 0f;
                case MistDensity.Little: return 0.0016f;
                case MistDensity.Normal: return 0.0055f;
                case MistDensity.More: return 0.016f;
                case MistDensity.Most: return 0.042f;
            }
            // Values outside the enum fall back to the Normal density.
            return 0.0055f;
        }
        // fog/ground-mist brightness dial (same ladder as the ambient)
        public static float MistBrightnessFor(LightingLevel l) { return Mathf.Lerp(0.18f, 1f, AmbientScaleFor(l)); }

        public static float AmbientScaleFor(LightingLevel l)
        {
            switch (l)
            {
                case LightingLevel.None: return 0.04f;
                case LightingLevel.Some: return 0.38f;
                case LightingLevel.More: return 0.7f;
                case LightingLevel.Most: return 1f;
            }
            // Values outside the enum fall back to the Some ambient.
            return 0.38f;
        }

        void OnDestroy()
        {
            RestoreEnvParticles();
            if (forcing)
            {
                forcing = false;
                // Exceptions are swallowed so teardown always finishes.
                try { if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment(""); } catch { }
            }
        }
    }

}
