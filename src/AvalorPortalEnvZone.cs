using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// The gloom around an open portal, applied only when you are close to one.
    /// No particles; the fog and light alone carry it.
    /// </summary>
    public class AvalorPortalEnvZone : MonoBehaviour
    {
        private const float OuterRadius = 32f;
        private const float InnerRadius = 14f;

        // Green-grey smoke rather than black, so it reads as menace without
        // washing out the surroundings.
        private static readonly Color GloomFog = new Color(0.16f, 0.34f, 0.25f);
        private const float GloomFogDensity = 0.028f;
        private const float AmbientDarken = 0.75f;
        private const float GreenTint = 0.55f;

        private bool _haveBase;
        private Color _baseFog;
        private Color _baseAmbient;
        private float _baseDensity;
        private bool _baseFogEnabled;
        private bool _fogForced;

        private void LateUpdate()
        {
            if (Player.m_localPlayer == null) return;
            Vector3 playerPos = Player.m_localPlayer.transform.position;

            // Beyond x 25000 the player is already in the Sky Maze, which has its
            // own look.
            if (playerPos.x > AvalorRegion.SkyRegionX) return;

            float dist = Vector3.Distance(playerPos, transform.position);
            // InverseLerp from outer to inner: 0 at 32 m or beyond, 1 at 14 m or closer; e.g. 23 m
            // gives 0.5.
            float t = Mathf.Clamp01(Mathf.InverseLerp(OuterRadius, InnerRadius, dist));

            // Outside the outer radius nothing is written, so whatever settings apply there are
            // recorded as the baseline.
            if (t <= 0f)
            {
                // Just left the gloom: the fog flag it forced on goes back before the new baseline.
                if (_fogForced) { RenderSettings.fog = _baseFogEnabled; _fogForced = false; }
                // Capture the baseline wherever we are so leaving returns here
                // rather than to whatever biome we happen to stand in now.
                _baseFog = RenderSettings.fogColor;
                _baseAmbient = RenderSettings.ambientLight;
                _baseDensity = RenderSettings.fogDensity;
                _baseFogEnabled = RenderSettings.fog;
                _haveBase = true;
                return;
            }

            // If the player first appears inside the radius, the current settings become the
            // baseline.
            if (!_haveBase)
            {
                _baseFog = RenderSettings.fogColor;
                _baseAmbient = RenderSettings.ambientLight;
                _baseDensity = RenderSettings.fogDensity;
                _baseFogEnabled = RenderSettings.fog;
                _haveBase = true;
            }

            // SmoothStep eases the edges so the gloom fades in without a hard line at 32 m.
            t = Mathf.SmoothStep(0f, 1f, t);
            // Force fog on for the duration of the effect even if it's off at the
            // baseline. Without this, our fogColor write is invisible and the lerp
            // does nothing.
            RenderSettings.fog = true;
            _fogForced = true;
            RenderSettings.fogColor = Color.Lerp(_baseFog, GloomFog, t);
            // When fog was off at the baseline, density starts from 0 so the edge of the zone does
            // not suddenly fog up.
            RenderSettings.fogDensity = Mathf.Lerp(_baseFogEnabled ? _baseDensity : 0f, GloomFogDensity, t);

            // Ambient is darkened and pushed toward Sky Maze Green.
            Color target = _baseAmbient * AmbientDarken;
            // Keeps the darkened ambient's brightness while giving it the region's green hue.
            Color tintTarget = AvalorCryptEnvZone.AvalorGreen * target.grayscale * 1.5f;
            RenderSettings.ambientLight = Color.Lerp(_baseAmbient, Color.Lerp(target, tintTarget, GreenTint), t);
        }
    }
}
