/*
 * Keeps one HUD health bar for a single tracked Character. Track picks the target, name token and
 * colour, and builds the UI under the HUD root if the HUD already exists. Each frame, LateUpdate
 * hides the bar unless the target lives and the local player is within ShowRange of it. Otherwise
 * it builds the UI if still missing, shows it, resolves the name and scales the fill to the health
 * fraction. The static Instance points at the component whose Awake ran last.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MistsofAvalor;

/// <summary>
/// A boss health bar on the HUD: gold trim, dark background, a coloured fill and the boss name in
/// the HUD's own font. Shown while the tracked character lives and the local player is near it.
/// </summary>
public class AvalorBossBar : MonoBehaviour
{
    public static AvalorBossBar Instance { get; private set; }

    private GameObject _uiRoot;
    private RectTransform _barRt;
    private Image _fill;
    private Text _nameText;
    private Font _valheimFont;
    /// <summary>
    /// The target whose health the fill shows; it stays set after death, so LateUpdate keeps the
    /// bar hidden until Track picks another.
    /// </summary>
    private Character _tracked;
    /// <summary>
    /// Refreshed each frame while the target lives; the range check measures from it.
    /// </summary>
    private Vector3 _lastKnownPos;
    private string _displayName;
    private string _token;
    private string _fallback;
    private Color _fillColour = AvalorCryptEnvZone.AvalorGreen;
    private const float ShowRange = 30f;
    /// <summary>
    /// Set from the last accepted Track call's flag; while true, a non-priority call naming a
    /// different living target is refused.
    /// </summary>
    private bool _priorityHeld;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Priority tracking holds the bar until that target dies; non-priority tracking only takes the
    /// bar when it is not held by a living priority target.
    /// </summary>
    public void Track(Character c, string nameToken, string fallback, Color fillColour, bool priority = false)
    {
        if (c == null) return;
        // Example: priority target A is alive, so Track(B, ..., false) returns here; once A dies,
        // or for any priority call, the new values are taken and _priorityHeld follows the new
        // flag.
        if (!priority && _tracked != null && _tracked != c && !_tracked.IsDead() && _priorityHeld)
            return;
        _tracked = c;
        _token = nameToken;
        _fallback = fallback;
        _fillColour = fillColour;
        _priorityHeld = priority;
        _displayName = null; // re-resolve the localized name for the new target
        _lastKnownPos = c.transform.position;

        // With no HUD yet, LateUpdate builds the UI later.
        if (_uiRoot == null && Hud.instance != null)
            CreateUI();

        // _fill is null until the UI is built; BuildBar paints the default green and LateUpdate
        // then corrects it to _fillColour.
        if (_fill != null)
            _fill.color = _fillColour;

        if (MistsofAvalorPlugin.DebugLogging != null && MistsofAvalorPlugin.DebugLogging.Value)
            Jotunn.Logger.LogInfo($"[Avalor] boss bar tracking '{fallback}' (priority={priority}) - " +
                                  $"hud={Hud.instance != null} ui={_uiRoot != null}");
    }

    private string ResolveName()
    {
        // Only a successful localization is cached; fallback results are not, so the token is
        // retried each frame until Localization resolves it.
        if (!string.IsNullOrEmpty(_displayName))
            return _displayName;

        string fallback = string.IsNullOrEmpty(_fallback) ? "Avalorian Revenant" : _fallback;
        if (string.IsNullOrEmpty(_token))
            return fallback;

        string txt = null;
        if (Localization.instance != null)
            txt = Localization.instance.Localize(_token);

        // Text starting with '$' or '[' is taken as an unresolved token, so the fallback is shown
        // instead.
        if (string.IsNullOrEmpty(txt) || txt[0] == '$' || txt[0] == '[')
            return fallback;

        _displayName = txt;
        return _displayName;
    }

    private void CreateUI()
    {
        if (Hud.instance == null || Hud.instance.m_rootObject == null)
            return;

        // Borrows the font of the first Text under the HUD root, inactive ones included, so the
        // name matches the HUD; BuildBar falls back to built-in Arial.
        var hudText = Hud.instance.m_rootObject.GetComponentInChildren<Text>(true);
        if (hudText != null)
            _valheimFont = hudText.font;

        _uiRoot = new GameObject("AvalorBossUI");
        _uiRoot.transform.SetParent(Hud.instance.m_rootObject.transform, false);

        var rootRt = _uiRoot.AddComponent<RectTransform>();
        // Anchored and pivoted at the top centre, 50 px below the top of the HUD root.
        rootRt.anchorMin = new Vector2(0.5f, 1f);
        rootRt.anchorMax = new Vector2(0.5f, 1f);
        rootRt.pivot = new Vector2(0.5f, 1f);
        rootRt.anchoredPosition = new Vector2(0, -50f);

        // single bar
        BuildBar("AvalorRevenantBar", _uiRoot.transform, Vector2.zero, new Vector2(600f, 30f));

        // Built hidden; LateUpdate activates it only when the show conditions hold.
        _uiRoot.SetActive(false);
    }

    // A gold quad 2px larger on every side behind the dark plate reads as a gold frame; the fill's pivot belongs on its left edge.
    private void BuildBar(string barName, Transform parent, Vector2 anchoredPos, Vector2 size)
    {
        var bar = new GameObject(barName);
        bar.transform.SetParent(parent, false);

        // _barRt, _fill and _nameText are overwritten on each call, so they refer to the last bar
        // built.
        _barRt = bar.AddComponent<RectTransform>();
        _barRt.anchorMin = new Vector2(0.5f, 1f);
        _barRt.anchorMax = new Vector2(0.5f, 1f);
        _barRt.pivot = new Vector2(0.5f, 1f);
        _barRt.anchoredPosition = anchoredPos;
        _barRt.sizeDelta = size;

        var rim = new GameObject("Trim");
        rim.transform.SetParent(bar.transform, false);
        var rimRt = rim.AddComponent<RectTransform>();
        rimRt.anchorMin = Vector2.zero;
        rimRt.anchorMax = Vector2.one;
        // Stretched to the bar plus 2 px on each side, so a 600×30 bar gets a 604×34 trim quad.
        rimRt.offsetMin = new Vector2(-2f, -2f);
        rimRt.offsetMax = new Vector2(2f, 2f);
        rim.AddComponent<Image>().color = new Color(0.72f, 0.62f, 0.24f, 1f);

        // UI siblings draw in creation order: the plate covers all but the trim's 2 px border, the
        // fill covers the plate, and the name is drawn on top.
        var bkg = new GameObject("Bkg");
        bkg.transform.SetParent(bar.transform, false);
        var bkgRt = bkg.AddComponent<RectTransform>();
        bkgRt.anchorMin = Vector2.zero;
        bkgRt.anchorMax = Vector2.one;
        bkgRt.sizeDelta = Vector2.zero;
        bkg.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.9f);

        var fillGo = new GameObject("Fill");
        fillGo.transform.SetParent(bar.transform, false);
        var fillRt = fillGo.AddComponent<RectTransform>();
        fillRt.anchorMin = Vector2.zero;
        fillRt.anchorMax = Vector2.one;
        fillRt.sizeDelta = Vector2.zero;
        // With the pivot on the left, scaling X in LateUpdate shrinks the fill toward the left
        // edge rather than the centre.
        fillRt.pivot = new Vector2(0f, 0.5f);
        _fill = fillGo.AddComponent<Image>();
        _fill.color = AvalorCryptEnvZone.AvalorGreen;
        _fill.raycastTarget = false;

        var nameGo = new GameObject("NameText");
        nameGo.transform.SetParent(bar.transform, false);
        var nameRt = nameGo.AddComponent<RectTransform>();
        nameRt.anchorMin = new Vector2(0.5f, 0.5f);
        nameRt.anchorMax = new Vector2(0.5f, 0.5f);
        nameRt.pivot = new Vector2(0.5f, 0.5f);
        nameRt.anchoredPosition = Vector2.zero;
        nameRt.sizeDelta = new Vector2(560f, 30f);
        _nameText = nameGo.AddComponent<Text>();
        _nameText.alignment = TextAnchor.MiddleCenter;
        _nameText.color = Color.white;
        _nameText.fontSize = 22; // under the 30px bar plate
        _nameText.raycastTarget = false;
        _nameText.font = _valheimFont != null ? _valheimFont : Resources.GetBuiltinResource<Font>("Arial.ttf");

        var shadow = nameGo.AddComponent<Shadow>();
        shadow.effectColor = Color.black;
        shadow.effectDistance = new Vector2(1f, -1f);
    }

    private void LateUpdate()
    {
        if (Hud.instance == null)
            return;

        // Either IsDead or zero health counts as dead, so the bar hides as soon as one reports it.
        bool alive = _tracked != null && !_tracked.IsDead() && _tracked.GetHealth() > 0f;
        if (alive)
            _lastKnownPos = _tracked.transform.position;

        // Hidden when there is no live target or no local player, or when the player is more than
        // 30 m from the target.
        if (!alive || Player.m_localPlayer == null || Vector3.Distance(Player.m_localPlayer.transform.position, _lastKnownPos) > ShowRange)
        {
            if (_uiRoot != null && _uiRoot.activeSelf)
                _uiRoot.SetActive(false);
            return;
        }

        if (_uiRoot == null)
            CreateUI();
        // CreateUI returns without building if the HUD root is missing; stop for this frame and
        // retry on the next.
        if (_uiRoot == null)
            return;

        if (!_uiRoot.activeSelf)
            _uiRoot.SetActive(true);

        // Track may set a new colour before the UI exists; this pushes it onto the fill.
        if (_fill.color != _fillColour)
            _fill.color = _fillColour;

        _nameText.text = ResolveName();

        float max = _tracked.GetMaxHealth();
        // Example: 300 of 1200 health gives 0.25, so 150 px of the 600 px fill show; a max of zero
        // shows an empty bar rather than dividing by zero.
        float pct = Mathf.Clamp01(max > 0f ? _tracked.GetHealth() / max : 0f);
        _fill.transform.localScale = new Vector3(pct, 1f, 1f);
    }
}
