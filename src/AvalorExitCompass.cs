using System;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace MistsofAvalor
{
    /// <summary>
    /// A bearing-only compass for the Sky Maze: a blip that points the way out of
    /// the labyrinth, plus the raw distance to it. There is deliberately no minimap,
    /// dot or marker for anything else, and no heading needle either - the disc turns
    /// with the view, so the top edge is "forward" whichever way you face. It tells
    /// you how the way out relates to where you are now.
    /// </summary>
    public class AvalorExitCompass : MonoBehaviour
    {
        /// <summary>
        /// Starting at the interval makes the first LateUpdate run the exit lookup at once instead
        /// of waiting a full second.
        /// </summary>
        private float _timer = RefreshInterval; // force an immediate refresh
        /// <summary>
        /// -1 never matches a real size or squash, so the first ApplyLayout always rebuilds the
        /// rose.
        /// </summary>
        private float _builtSize = -1f;
        private float _builtSquash = -1f;
        private GameObject _uiRoot;
        private RectTransform _rootRt;
        private CanvasGroup _group;
        private RectTransform _disc;
        private RectTransform _blip;
        private RectTransform _blipStem;
        private RectTransform _player;
        private RectTransform[] _ring;
        private RectTransform[] _spokes;
        private Text _label;
        private Text _hint;
        private Font _valheimFont;

        public static ConfigEntry<float> CompassX, CompassY, CompassSize, CompassOpacity, CompassTilt;
        public static ConfigEntry<BepInEx.Configuration.KeyboardShortcut> CompassAdjustKey;

        // It refreshes rather than tracking the exit continuously: a one-second-stale
        // direction is fine and the lookup is not run every frame.
        private const float RefreshInterval = 1f;
        private Vector3 _exit;
        private bool _haveExit;

        // The distance rim. Clamp distance saturates the blip at the rim rather than
        // letting a far exit draw it off the disc, where it would read as "no target".
        private const float RimRange = 120f;
        // How faithfully the ring traces a circle.
        private const int RingSegments = 56;

        /// <summary>
        /// Adjust mode lasts only while the adjust key is held; drag state and the unsaved flag are
        /// cleared when it is released.
        /// </summary>
        private bool _adjusting;
        private bool _dragging;
        private Vector2 _dragOffset;
        /// <summary>
        /// Set by any move or resize; the config file is written once on key release, not on every
        /// change.
        /// </summary>
        private bool _dirty;

        private void Awake()
        {
            var file = MistsofAvalorPlugin.Instance.Config;
            CompassX = file.Bind("Compass", "PositionX", -240.0f,
                "Horizontal offset of the exit compass from the centre of the screen, in pixels. Set by dragging it; you should not need to edit this by hand.");
            CompassY = file.Bind("Compass", "PositionY", 180.0f,
                "Vertical offset of the exit compass from the centre of the screen, in pixels. Set by dragging it; you should not need to edit this by hand.");
            CompassSize = file.Bind("Compass", "Size", 190.0f,
                new BepInEx.Configuration.ConfigDescription(
                    "Diameter of the exit compass disc in pixels.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(90.0f, 460.0f)));
            CompassOpacity = file.Bind("Compass", "Opacity", 0.55f,
                new BepInEx.Configuration.ConfigDescription(
                    "How solid the compass is. Low values keep it as a ghost over the labyrinth; 1 is fully opaque.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0.10f, 1.0f)));
            CompassTilt = file.Bind("Compass", "TiltDegrees", 60.0f,
                new BepInEx.Configuration.ConfigDescription(
                    "The angle the disc is viewed from, in degrees above the horizontal. 90 is a flat top-down circle; lower lays the view down further and squashes it into a wider ellipse. 60 is the default raked view.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(15.0f, 90.0f)));
            CompassAdjustKey = file.Bind("Compass", "AdjustKey",
                new BepInEx.Configuration.KeyboardShortcut(KeyCode.LeftAlt),
                "Hold this to move and resize the compass. While held: drag it with the left mouse button, or nudge it with the arrow keys, and resize with the mouse wheel or +/-.");
        }

        private void LateUpdate()
        {
            // Checked every frame, so switching the option off hides the widget on the next frame.
            if (MistsofAvalorPlugin.ExitCompass == null || !MistsofAvalorPlugin.ExitCompass.Value) { Hide(); return; }

            var p = Player.m_localPlayer;
            if (p == null || Hud.instance == null) { Hide(); return; }

            // Deliberately nowhere else. A bearing to an exit only means something
            // inside the labyrinth.
            if (!AvalorRegion.InSkyMaze(p.transform.position)) { Hide(); return; }

            _timer += Time.deltaTime;
            if (_timer >= RefreshInterval)
            {
                _timer = 0f;
                // A failed local lookup clears _haveExit, so a stale position is never shown once
                // the lookup starts failing.
                _haveExit = AvalorMobDirector.TryFindExit(out _exit);

                // A client that cannot find the exit itself asks the host and uses a
                // recent enough answer.
                if (!_haveExit && AvalorNet.Role == AvalorNet.NetRole.Client)
                {
                    // The query is sent on every refresh while the exit is unknown; the answer is
                    // accepted only if it is at most 30 seconds old and reports the exit as found.
                    AvalorNet.SendQuery(1);
                    if (AvalorNet.TryGetFreshAnswer(1, 30.0f, out var found, out var pos) && found)
                    {
                        _haveExit = true;
                        _exit = pos;
                    }
                }
            }
            // With no exit known the widget stays hidden rather than pointing at an old or zero
            // position.
            if (!_haveExit) { Hide(); return; }

            if (_uiRoot == null) CreateUI();
            // CreateUI returns without building when the HUD root is missing; the next frame tries
            // again.
            if (_uiRoot == null) return;
            if (!_uiRoot.activeSelf) _uiRoot.SetActive(true);

            // Adjusting runs before layout so a move or resize made this frame is drawn this
            // frame.
            HandleAdjust();
            ApplyLayout();
            DrawBearing(p);
        }

        /// <summary>
        /// Hold the adjust key to move the compass (drag, or arrow keys) and resize
        /// it (mouse wheel, or +/-). The cursor is freed while adjusting, and the
        /// settings are saved when the key is released.
        /// </summary>
        private void HandleAdjust()
        {
            bool adjust = CompassAdjustKey.Value.IsPressed();
            // Edge detection: the key-up branch runs once, on the first frame the key is no longer
            // held.
            if (adjust && !_adjusting) _adjusting = true;
            else if (!adjust && _adjusting) { _adjusting = false; _dragging = false; if (_dirty) { _dirty = false; MistsofAvalorPlugin.Instance.Config.Save(); } }
            if (!_adjusting) return;

            // Set every frame while adjusting, because the game may lock and hide the cursor again
            // each frame.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // Holding Shift moves 12 px per frame instead of 2, so a long move needs no long hold.
            float nudge = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? 12f : 2f;
            if (Input.GetKey(KeyCode.LeftArrow)) { CompassX.Value -= nudge; _dirty = true; }
            if (Input.GetKey(KeyCode.RightArrow)) { CompassX.Value += nudge; _dirty = true; }
            if (Input.GetKey(KeyCode.DownArrow)) { CompassY.Value -= nudge; _dirty = true; }
            if (Input.GetKey(KeyCode.UpArrow)) { CompassY.Value += nudge; _dirty = true; }

            float resize = 0f;
            if (Input.GetKey(KeyCode.Equals) || Input.GetKey(KeyCode.KeypadPlus)) resize += 1.5f;
            if (Input.GetKey(KeyCode.Minus) || Input.GetKey(KeyCode.KeypadMinus)) resize -= 1.5f;
            // The wheel axis is usually a small fraction per notch, so it is scaled up; e.g. 0.1
            // becomes 22 px of diameter.
            resize += Input.GetAxis("Mouse ScrollWheel") * 220f;
            if (Mathf.Abs(resize) > 0.001f)
            {
                // Kept within the same 90 to 460 range the config entry declares.
                CompassSize.Value = Mathf.Clamp(CompassSize.Value + resize, 90f, 460f);
                _dirty = true;
                RebuildRose();
            }

            Canvas rootCanvas = _uiRoot.GetComponentInParent<Canvas>();
            // An overlay canvas needs a null camera for the screen-to-rect conversions; other
            // render modes need the canvas camera.
            Camera cam = rootCanvas != null && rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? rootCanvas.worldCamera : null;

            if (Input.GetMouseButtonDown(0) && RectTransformUtility.RectangleContainsScreenPoint(_rootRt, Input.mousePosition, cam))
            {
                _dragging = true;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    (RectTransform)_rootRt.parent, Input.mousePosition, cam, out Vector2 local);
                // Keeping the grab point's offset stops the widget jumping so its centre sits
                // under the cursor.
                _dragOffset = local - _rootRt.anchoredPosition;
            }
            if (Input.GetMouseButtonUp(0)) _dragging = false;
            if (_dragging && RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    (RectTransform)_rootRt.parent, Input.mousePosition, cam, out Vector2 pos))
            {
                // Drag and arrow keys both write into the config entries, and ApplyLayout places
                // the widget from them.
                Vector2 target = pos - _dragOffset;
                CompassX.Value = target.x;
                CompassY.Value = target.y;
                _dirty = true;
            }
        }

        private void ApplyLayout()
        {
            float size = CompassSize.Value;

            // Anything that changes the disc's own geometry - diameter, or how squashed
            // the view is - reruns the one place that generates it, rather than every
            // list being rebuilt every frame.
            if (Mathf.Abs(_builtSize - size) > 0.5f || Mathf.Abs(_builtSquash - Squash) > 0.001f)
                RebuildRose();

            _rootRt.anchoredPosition = new Vector2(CompassX.Value, CompassY.Value);
            // Height is the flattened disc plus 46 px for the label and hint.
            _rootRt.sizeDelta = new Vector2(size, size * Squash + 46f);

            // Near-full opacity while adjusting, so the drag target is visible.
            _group.alpha = _adjusting ? Mathf.Max(0.9f, CompassOpacity.Value) : CompassOpacity.Value;
            _hint.enabled = _adjusting;
        }

        /// <summary>
        /// How flat the disc is drawn from the viewpoint, 1 at 90 degrees: the sine of
        /// the tilt angle, floored so the disc never collapses to a line.
        /// </summary>
        private float Squash => Mathf.Max(0.12f, Mathf.Sin(CompassTilt.Value * Mathf.Deg2Rad));

        /// <summary>
        /// The bearing blip: rotated by the angle between where the view is facing
        /// and where the exit lies, so dead ahead is always "up" on the disc.
        /// </summary>
        private void DrawBearing(Player p)
        {
            Vector3 to = _exit - p.transform.position;
            float flat = new Vector2(to.x, to.z).magnitude;

            var cam = Utils.GetMainCamera();
            Transform viewpoint = cam != null ? cam.transform : p.transform;
            Vector3 fwd = viewpoint.forward;
            fwd.y = 0f;
            // Looking straight up or down leaves no horizontal forward, so world forward stands
            // in.
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            Vector3 dir = to;
            dir.y = 0f;
            // With the exit straight above or below, the bearing falls back to dead ahead instead
            // of an undefined angle.
            if (dir.sqrMagnitude < 0.0001f) dir = fwd;

            // SignedAngle about up is positive clockwise seen from above, so an exit to the right
            // gives a positive angle and a positive x on the disc.
            float angle = Vector3.SignedAngle(fwd, dir, Vector3.up) * Mathf.Deg2Rad;
            float half = CompassSize.Value * 0.5f;
            // Scaled by distance and stopped at the rim.
            float radius = half * Mathf.Clamp01(flat / RimRange);
            // A small floor, so a colocated exit still draws near the middle.
            radius = Mathf.Max(radius, half * 0.06f);

            // Foreshortened into the tilted plane, so the bearing sits on the same
            // ellipse as the ring.
            float tx = Mathf.Sin(angle) * radius;
            float ty = Mathf.Cos(angle) * radius * Squash;

            // Height is shown as a stem that lifts the blip above the plane or drops
            // it below.
            float height = Mathf.Clamp(to.y * (half / RimRange), -half * 0.5f, half * 0.5f);
            const float raise = 0.5f;
            _blip.anchoredPosition = new Vector2(tx, ty + height);
            // The stem's centre sits halfway between the plane and the blip, so its length of
            // |height| spans the two.
            _blipStem.anchoredPosition = new Vector2(tx, ty + height * raise);
            _blipStem.sizeDelta = new Vector2(2f, Mathf.Abs(height));
            // Under 3 px the stem would be a speck, so it is hidden.
            _blipStem.gameObject.SetActive(Mathf.Abs(height) > 3f);

            // The same 3 m threshold keeps short height differences from flickering the label.
            string depth = to.y > 3f ? "   above" : to.y < -3f ? "   below" : "";
            _label.text = string.Format("The Way Out   {0:F0}m{1}", flat, depth);
        }

        private void Hide()
        {
            if (_uiRoot != null && _uiRoot.activeSelf) _uiRoot.SetActive(false);
        }

        private void CreateUI()
        {
            if (Hud.instance == null || Hud.instance.m_rootObject == null) return;

            var anyText = Hud.instance.m_rootObject.GetComponentInChildren<Text>(true);
            if (anyText != null) _valheimFont = anyText.font;
            // The HUD's own font is used when any HUD text exists; otherwise Unity's built-in
            // Arial.
            Font font = _valheimFont != null ? _valheimFont : Resources.GetBuiltinResource<Font>("Arial.ttf");

            _uiRoot = new GameObject("AvalorExitCompass");
            _uiRoot.transform.SetParent(Hud.instance.m_rootObject.transform, false);

            _rootRt = _uiRoot.AddComponent<RectTransform>();
            _rootRt.anchorMin = new Vector2(0.5f, 0.5f);
            _rootRt.anchorMax = new Vector2(0.5f, 0.5f);
            _rootRt.pivot = new Vector2(0.5f, 0.5f);
            // No background panel: the ring, cross and blip are the entire widget.

            _group = _uiRoot.AddComponent<CanvasGroup>();
            _group.interactable = false;
            // With no raycast blocking, clicks reach the game; dragging is detected by rectangle
            // tests in HandleAdjust instead.
            _group.blocksRaycasts = false;

            // Ring, spokes, player and blip all hang off one child, so the dial moves
            // as a whole.
            GameObject discGo = new GameObject("Disc");
            discGo.transform.SetParent(_uiRoot.transform, false);
            _disc = discGo.AddComponent<RectTransform>();
            _disc.anchorMin = new Vector2(0.5f, 0.5f);
            _disc.anchorMax = new Vector2(0.5f, 0.5f);
            _disc.pivot = new Vector2(0.5f, 0.5f);
            // Lifted a little above the root's centre, leaving room for the label beneath.
            _disc.anchoredPosition = new Vector2(0f, 14f);

            _ring = new RectTransform[RingSegments];
            // A ring of short quads traces the ellipse; RebuildRose places and turns them.
            for (int i = 0; i < RingSegments; i++) _ring[i] = Quad("Ring" + i, _disc, Ink(0.55f));

            _spokes = new RectTransform[4];
            for (int i = 0; i < 4; i++) _spokes[i] = Quad("Spoke" + i, _disc, Ink(0.38f));

            _player = Quad("Player", _disc, Ink(0.95f));
            _player.sizeDelta = new Vector2(7f, 7f);
            _player.localRotation = Quaternion.Euler(0f, 0f, 45f);

            // The stem is built before the blip so the blip draws on top of it.
            _blipStem = Quad("BlipStem", _disc, Ink(0.45f));
            _blip = Quad("Blip", _disc, new Color(0.62f, 1f, 0.78f, 1f));
            _blip.sizeDelta = new Vector2(11f, 11f);
            _blip.localRotation = Quaternion.Euler(0f, 0f, 45f);

            _label = Label("Label", _uiRoot.transform, new Vector2(0f, 0f), 15, font);

            _hint = Label("Hint", _uiRoot.transform, new Vector2(0f, 0f), 12, font);
            _hint.color = new Color(0.62f, 1f, 0.78f, 0.9f);
            _hint.text = "drag  •  arrows nudge  •  wheel / +- resize";
            _hint.enabled = false;

            RebuildRose();
            // Created hidden; LateUpdate shows it only after the exit checks pass.
            _uiRoot.SetActive(false);
        }

        /// <summary>
        /// Lays out the ring segments, the spokes and the labels - everything whose
        /// position depends on the disc's radius and tilt. The blip is left alone: it
        /// is driven by bearings, not by layout.
        /// </summary>
        private void RebuildRose()
        {
            // Called from HandleAdjust before CreateUI may have run; without the ring there is
            // nothing to lay out.
            if (_ring == null) return;
            float size = CompassSize.Value;
            float r = size * 0.5f;
            float squash = Squash;
            _builtSize = size;
            _builtSquash = squash;

            for (int i = 0; i < RingSegments; i++)
            {
                // Angle 0 is at the top of the disc, growing clockwise, matching the bearing maths
                // in DrawBearing.
                float a = i / (float)RingSegments * Mathf.PI * 2f;
                // A circle squashed vertically, as seen from the tilt angle.
                float sx = Mathf.Sin(a) * r;
                float sy = Mathf.Cos(a) * r * squash;
                // The tangent of the drawn ellipse, so each segment lies along it.
                float tx = Mathf.Cos(a) * r;
                float ty = -Mathf.Sin(a) * r * squash;
                // Each segment spans its share of the drawn circumference, floored at
                // 2px so it never thins into a splinter.
                float drawnCircumference = new Vector2(tx, ty).magnitude * (Mathf.PI * 2f / RingSegments);
                float arc = Mathf.Max(drawnCircumference, 2f);
                _ring[i].anchoredPosition = new Vector2(sx, sy);
                _ring[i].sizeDelta = new Vector2(arc, 2f);
                _ring[i].localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(ty, tx) * Mathf.Rad2Deg);
            }

            // Four short inward rays at ahead, right, behind and left; the one ahead
            // is longer and brighter.
            for (int i = 0; i < 4; i++)
            {
                float a = i * Mathf.PI * 0.5f;
                float inset = i == 0 ? 0.7f : 0.82f;
                float sx = Mathf.Sin(a) * r;
                float sy = Mathf.Cos(a) * r * squash;
                float len = r * (1f - inset);
                // Centred between the inset point and the rim.
                _spokes[i].anchoredPosition = new Vector2(sx * (inset + (1f - inset) * 0.5f), sy * (inset + (1f - inset) * 0.5f));
                // The ahead spoke gets an extra 0.3 so it stays visibly longer even at low tilt;
                // every spoke is at least 3 px.
                _spokes[i].sizeDelta = new Vector2(2f, Mathf.Max(len * (i == 0 ? squash + 0.3f : squash), 3f));
                _spokes[i].localRotation = Quaternion.Euler(0f, 0f, -a * Mathf.Rad2Deg);
                var img = _spokes[i].GetComponent<Image>();
                img.color = Ink(i == 0 ? 0.8f : 0.34f);
            }

            if (_label != null)
                ((RectTransform)_label.transform).anchoredPosition = new Vector2(0f, -r * squash - 4f);
            if (_hint != null)
                ((RectTransform)_hint.transform).anchoredPosition = new Vector2(0f, r * squash + 30f);
        }

        /// <summary>
        /// Sky Maze Green - the region's own colour, so the dial reads as belonging
        /// to the place rather than being a generic HUD overlay.
        /// </summary>
        private static Color Ink(float a)
        {
            Color g = AvalorCryptEnvZone.AvalorGreen;
            return new Color(g.r, g.g, g.b, a);
        }

        private static RectTransform Quad(string name, Transform parent, Color colour)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(2f, 2f);
            var img = go.AddComponent<Image>();
            img.color = colour;
            img.raycastTarget = false;
            return rt;
        }

        private static Text Label(string name, Transform parent, Vector2 pos, int fontSize, Font font)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = new Vector2(360f, 22f);

            var text = go.AddComponent<Text>();
            text.font = font;
            text.fontSize = fontSize;
            text.alignment = TextAnchor.MiddleCenter;
            // A faint green rather than near-white, in the region's own palette.
            text.color = new Color(0.860f, 0.940f, 0.880f, 0.92f);
            text.raycastTarget = false;

            var shadow = go.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.85f);
            shadow.effectDistance = new Vector2(1f, -1f);

            return text;
        }

    }
}
