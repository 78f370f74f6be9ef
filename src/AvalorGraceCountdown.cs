using UnityEngine;
using UnityEngine.UI;

namespace MistsofAvalor
{
    /// <summary>
    /// The local player's countdown of the director's grace time: a fresh entry into the labyrinth
    /// is left alone for <see cref="AvalorMobDirector.SPAWN_GRACE"/> seconds before anything is
    /// spawned. The count starts when the local player is first seen inside the maze and hides when
    /// it runs out or the player leaves.
    /// </summary>
    public class AvalorGraceCountdown : MonoBehaviour
    {
        private GameObject _uiRoot;
        private Text _text;
        private Font _valheimFont;
        /// <summary>
        /// When this visit to the maze began; -1 while the player is outside, so the next entry
        /// starts a fresh count.
        /// </summary>
        private float _enteredAt = -1f;

        private void LateUpdate()
        {
            Player p = Player.m_localPlayer;
            if (p == null || Hud.instance == null || !AvalorRegion.InSkyMaze(p.transform.position))
            {
                _enteredAt = -1f;
                Hide();
                return;
            }

            // The director keeps its own clock on the server, started at its first 5-second tick
            // that sees a player inside, so this count is the player's view of it, not a copy.
            if (_enteredAt < 0f) _enteredAt = Time.time;
            float left = AvalorMobDirector.SPAWN_GRACE - (Time.time - _enteredAt);
            // Once run out it stays hidden until the player leaves and comes back.
            if (left <= 0f) { Hide(); return; }

            if (_uiRoot == null) CreateUI();
            // CreateUI returns without building when the HUD root is missing; the next frame tries
            // again.
            if (_uiRoot == null) return;
            if (!_uiRoot.activeSelf) _uiRoot.SetActive(true);

            // Rounded up, so the last second reads 1 rather than 0.
            _text.text = string.Format("The dead wake in {0}s", Mathf.CeilToInt(left));
        }

        private void Hide()
        {
            if (_uiRoot != null && _uiRoot.activeSelf) _uiRoot.SetActive(false);
        }

        private void CreateUI()
        {
            if (Hud.instance == null || Hud.instance.m_rootObject == null) return;

            // The font is borrowed from the first Text under the HUD root, inactive ones included.
            // Arial is used when none is found.
            var hudText = Hud.instance.m_rootObject.GetComponentInChildren<Text>(true);
            if (hudText != null) _valheimFont = hudText.font;

            _uiRoot = new GameObject("AvalorGraceCountdown");
            _uiRoot.transform.SetParent(Hud.instance.m_rootObject.transform, false);

            var rootRt = _uiRoot.AddComponent<RectTransform>();
            rootRt.anchorMin = new Vector2(0.5f, 1f);
            rootRt.anchorMax = new Vector2(0.5f, 1f);
            rootRt.pivot = new Vector2(0.5f, 1f);
            // Top-centre, below where the boss bar sits (50 px down, 30 px tall).
            rootRt.anchoredPosition = new Vector2(0f, -95f);
            rootRt.sizeDelta = new Vector2(420f, 30f);

            _text = _uiRoot.AddComponent<Text>();
            _text.alignment = TextAnchor.MiddleCenter;
            _text.color = new Color(0.860f, 0.940f, 0.880f, 0.92f);
            _text.fontSize = 20;
            _text.raycastTarget = false;
            _text.font = _valheimFont != null ? _valheimFont : Resources.GetBuiltinResource<Font>("Arial.ttf");

            var shadow = _uiRoot.AddComponent<Shadow>();
            shadow.effectColor = Color.black;
            shadow.effectDistance = new Vector2(1f, -1f);

            // Created hidden; LateUpdate shows it while the count runs.
            _uiRoot.SetActive(false);
        }
    }
}
