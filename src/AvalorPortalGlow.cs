using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// Gentle, asynchronous flicker on the portal chamber light (two out-of-phase sine waves around the
    /// baseline) so the burning runes read as alive. The light is off the trigger and collider, so this
    /// never affects anything physical.
    /// </summary>
    public class AvalorPortalGlow : MonoBehaviour
    {
        private Light _light;
        private float _base;

        private void Awake()
        {
            // The baseline is captured once. Any later change to the intensity elsewhere is
            // overwritten every frame.
            _light = GetComponent<Light>();
            if (_light != null) _base = _light.intensity;
        }

        private void Update()
        {
            if (_light == null) return;
            float t = Time.time;
            // The factor stays between 0.56 and 1.08 of the baseline, because the waves add at
            // most ±0.26 around 0.82.
            float flicker = 0.82f + 0.18f * Mathf.Sin(t * 1.6f) + 0.08f * Mathf.Sin(t * 0.53f);
            _light.intensity = _base * flicker;
        }
    }
}
