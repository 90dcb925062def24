/*
 * Builds and drives an overlay under the game's own HUD canvas: a value and monster text panel, a
 * hold-to-show full monster list, and a square minimap that shows either the game's live map
 * texture with monster dots or a radar of dots around the local player. Tick runs at most once per
 * frame, reads the keys, retries TryBuild each frame until the overlay exists, then refreshes the
 * shared HudData on a 0.25 s timer and renders from it. All state is static: a null _root means
 * not built yet, and _dotsDirty hands each fresh scan to the dot placement pass. Exceptions thrown
 * in a tick are caught and logged once per distinct stack trace.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SoloHUD;

/// <summary>
/// The overlay. Driven by <see cref="Plugin"/>'s update hook rather than by
/// a MonoBehaviour's Update.
/// </summary>
internal static class HudController
{
    /// <summary>
    /// Flipped by the toggle key; the overlay starts shown.
    /// </summary>
    private static bool _visible = true;
    /// <summary>
    /// Key state from the previous frame, so HandleToggle reacts to the press and not to the hold.
    /// </summary>
    private static bool _keyWasDown;
    /// <summary>
    /// True while the monster-list key is held; RenderFullList reads it.
    /// </summary>
    private static bool _fullListHeld;
    private static bool _firstTickLogged;
    /// <summary>
    /// Starts at -1 so the first frame always passes the once-per-frame check.
    /// </summary>
    private static int _lastFrame = -1;
    /// <summary>
    /// Starts at 0, so the first failed build warns at once and later ones every 3 seconds.
    /// </summary>
    private static float _buildWarnTimer;
    /// <summary>
    /// Decremented by ScanInterval per scan, not per frame, so 15 / 0.25 = 60 scans between state
    /// logs.
    /// </summary>
    private static float _stateLogTimer;
    /// <summary>
    /// Holds each failure signature already logged and is never cleared, so a repeating error costs
    /// one log line.
    /// </summary>
    private static readonly HashSet<string> _reportedErrors = new();

    /// <summary>
    /// The scan snapshot; every panel, list and dot reads from it.
    /// </summary>
    private static readonly HudData Data = new();
    /// <summary>
    /// Pool of dot images under _radar, reused by index; callers stop at MaxDots, so it holds at
    /// most 96.
    /// </summary>
    private static readonly List<RawImage> _dots = new();
    /// <summary>
    /// Set by each scan and cleared once dots are placed, so dots move at the scan rate rather than
    /// every frame.
    /// </summary>
    private static bool _dotsDirty;
    /// <summary>
    /// Starts at 0, so the first frame after the overlay is built scans at once.
    /// </summary>
    private static float _scanTimer;
    private const float ScanInterval = 0.25f;

    private static Texture2D _white;
    private static Texture2D _circle;

    public static void Tick()
    {
        if (!Plugin.Ready) return;

        // One Tick per frame, even if the hook fires more than once.
        if (_lastFrame == Time.frameCount) return;
        _lastFrame = Time.frameCount;
        try
        {
            if (!_firstTickLogged)
            {
                _firstTickLogged = true;
                // ReferenceEquals tests the C# reference, while == uses Unity's null check, which
                // also reports destroyed objects; non-null plus Unity-null means the component was
                // destroyed but its managed object remains.
                bool refNull = ReferenceEquals(Plugin.Instance, null);
                bool unityNull = Plugin.Instance == null;
                Plugin.Log.LogInfo("[SoloHUD] First tick — driver hook is firing. " +
                                  $"plugin ref-null={refNull} " +
                                  $"unity-null={unityNull}" +
                                  (!refNull && unityNull ? "  <- MonoBehaviour was destroyed (expected)" : ""));
            }

            // Keys are read before the build check, so the toggle works even while the overlay
            // does not exist yet.
            HandleToggle();
            UpdateFullListHeld();

            if (_root == null)
            {
                TryBuild();
            }

            // Checked again because TryBuild can leave _root null; nothing below runs without the
            // overlay.
            if (_root == null)
            {
                _buildWarnTimer -= Time.unscaledDeltaTime;
                if (_buildWarnTimer <= 0f)
                {
                    _buildWarnTimer = 3f;
                    Plugin.Log.LogWarning("[SoloHUD] Overlay not built yet — " +
                                          $"HUDCanvas={HUDCanvas.instance != null} " +
                                          $"HaulUI={HaulUI.instance != null}");
                }
                return;
            }

            // Unscaled time keeps scanning on schedule when the game's time scale is changed or
            // zero.
            _scanTimer -= Time.unscaledDeltaTime;
            if (_scanTimer <= 0f)
            {
                _scanTimer = ScanInterval;
                // Data is refreshed before the dirty flag is set, so the next dot pass sees the
                // new blips.
                Data.Refresh();
                _dotsDirty = true;

                _stateLogTimer -= ScanInterval;
                if (_stateLogTimer <= 0f)
                {
                    _stateLogTimer = 15f;
                    Plugin.Log.LogInfo("[SoloHUD] state: " +
                        $"InLevel={Data.InLevel} value=${Data.TotalMapValue:n0} " +
                        $"valuables={Data.RawValuableCount} monsterTypes={Data.Monsters.Count} " +
                        $"enemies={Data.RawEnemyCount} players={Data.RawPlayerCount} " +
                        $"mapCam={(_mapCam != null ? _mapCam.name : "none")} err={Data.DiagError}");
                }
            }

            // Keep the game's live map rendering while we're showing it
            if (_visible && Data.InLevel && Plugin.UseGameMap.Value)
            {
                // Only while the overlay would want the map; otherwise the game's map is left as
                // it is.
                EnsureGameMapLive();
            }

            // Any open menu page hides the overlay.
            bool menuOpen = MenuManager.instance != null && MenuManager.instance.currentMenuPage != null;
            bool hideForMap = Plugin.HideWhileMapOpen.Value && IsMapToolActive();
            bool show = _visible && !menuOpen && !hideForMap;

            // The root is switched every frame, and Render runs only when shown, so a hidden
            // overlay still scans but draws nothing.
            _root.SetActive(show);
            if (show) Render();
        }
        catch (System.Exception e)
        {
            // Logged once per distinct failure signature.
            if (_reportedErrors.Add(e.StackTrace ?? e.Message))
            {
                // The stack trace identifies the throw site, so an error repeating every frame is
                // logged once; with no trace the message is the key.
                Plugin.Log.LogError($"[SoloHUD] tick threw {e.GetType().Name}: {e.Message}\n{e}");
            }
        }
    }

    /// <summary>
    /// Toggles on the rising edge: holding the key flips visibility once, and the next flip needs a
    /// release first.
    /// </summary>
    private static void HandleToggle()
    {
        var keyboard = Keyboard.current;
        if (keyboard == null) return;

        Key key = Plugin.ToggleKey.Value;
        // Key.None yields no control, which counts as never pressed.
        var control = key != Key.None ? keyboard[key] : null;
        bool down = control != null && control.isPressed;
        if (down && !_keyWasDown)
        {
            _visible = !_visible;
            Plugin.Log.LogInfo($"SoloHUD {(_visible ? "shown" : "hidden")}.");
        }

        _keyWasDown = down;
    }

    /// <summary>
    /// Plain held state, no edge detection; with no keyboard the list counts as released.
    /// </summary>
    private static void UpdateFullListHeld()
    {
        var keyboard = Keyboard.current;
        if (keyboard == null)
        {
            _fullListHeld = false;
            return;
        }

        Key key = Plugin.MonsterListKey.Value;
        var control = key != Key.None ? keyboard[key] : null;

        _fullListHeld = control != null && control.isPressed;
    }

    // ------------------------------------------------------------------
    //  Map-screen detection: the map tool reports whether it is active.
    // ------------------------------------------------------------------
    private static bool IsMapToolActive()
    {
        MapToolController tool = MapToolController.instance;
        return tool != null && tool.Active;
    }

    // ------------------------------------------------------------------
    //  Game map capture — the live map, rendered by the game itself
    // ------------------------------------------------------------------
    private static Camera _mapCam;
    /// <summary>
    /// The texture shown in the minimap: the map tool's display render texture, or the map camera's
    /// own target while _mapTexIsFallback is set.
    /// </summary>
    private static Texture _mapTex;
    /// <summary>
    /// Replaced, and the old copy destroyed, each time a display texture is found.
    /// </summary>
    private static Material _mapMat;   // instance of the game's display material
    /// <summary>
    /// Limits camera and texture searches to one per second.
    /// </summary>
    private static float _mapCamSearchTimer;
    /// <summary>
    /// Makes the "no map camera" warning log once.
    /// </summary>
    private static bool _mapCamLogged;
    /// <summary>
    /// True while _mapTex is the camera fallback; keeps EnsureGameMapLive searching for the display
    /// texture.
    /// </summary>
    private static bool _mapTexIsFallback;

    /// <summary>
    /// Keeps the game's map active and resolves the map camera and display
    /// texture, retrying once per second until a non-fallback texture is found.
    /// </summary>
    private static void EnsureGameMapLive()
    {
        Map map = Map.Instance;
        if (map == null) return;

        if (!map.Active)
        {
            // Turns the game's map on whenever it is off while the overlay is showing it.
            map.ActiveSet(true);
        }

        // Fully resolved with a real display texture: no more searching.
        if (_mapTex != null && _mapCam != null && !_mapTexIsFallback) return;

        _mapCamSearchTimer -= Time.unscaledDeltaTime;
        if (_mapCamSearchTimer > 0f) return;
        // The timer starts at 0, so the first call searches at once.
        _mapCamSearchTimer = 1f;

        // The camera is searched for only while null, so once found it is kept until Unity reports
        // it destroyed.
        if (_mapCam == null)
        {
            _mapCam = FindMapCamera(map);
            if (_mapCam != null)
            {
                Plugin.Log.LogInfo($"[SoloHUD] Map camera '{_mapCam.name}' found (ortho={_mapCam.orthographic}, " +
                                  $"target={(_mapCam.targetTexture != null ? _mapCam.targetTexture.width + "x" + _mapCam.targetTexture.height : "none")}).");
            }
        }

        // Retried until it succeeds: a fallback (the map camera's own
        // target) is replaced once the device is found.
        if (_mapTex == null || _mapTexIsFallback)
        {
            // A failed search returns null and leaves any earlier texture, including a fallback,
            // in place.
            Texture found = FindMapTexture();
            if (found != null) _mapTex = found;
        }
    }

    /// <summary>
    /// The first render texture on the map tool's display material.
    /// </summary>
    private static Texture FindMapTexture()
    {
        MapToolController tool = MapToolController.instance;

        // No registered instance: search the scene for a map tool whose
        // display material carries a render texture.
        if (tool == null)
        {
            // FindObjectsOfType returns active objects; the first tool whose display material
            // carries a render texture is taken.
            foreach (MapToolController candidate in UnityEngine.Object.FindObjectsOfType<MapToolController>())
            {
                if (candidate == null) continue;
                // The display mesh's shared material is preferred, with the DisplayMaterial field
                // as second choice; the same order is used below.
                Material m = candidate.DisplayMesh != null
                    ? candidate.DisplayMesh.sharedMaterial
                    : null;
                if (m == null) m = candidate.DisplayMaterial;
                if (m != null && FirstRenderTexture(m) != null)
                {
                    tool = candidate;
                    break;
                }
            }
            if (tool != null)
            {
                Plugin.Log.LogInfo("[SoloHUD] Map device found by search (instance was null).");
            }
        }

        if (tool != null)
        {
            Material displayMat = null;
            if (tool.DisplayMesh != null) displayMat = tool.DisplayMesh.sharedMaterial;
            if (displayMat == null) displayMat = tool.DisplayMaterial;

            if (displayMat != null)
            {
                RenderTexture rt = FirstRenderTexture(displayMat);
                if (rt != null)
                {
                    // Keep an instance of the live display material for the
                    // map-screen look, destroying the one kept before.
                    if (_mapMat != null) UnityEngine.Object.DestroyImmediate(_mapMat);
                    _mapMat = UnityEngine.Object.Instantiate(displayMat);
                    // HideAndDontSave keeps the copy out of the hierarchy and out of scene saving
                    // and unused-asset unloading, so only the DestroyImmediate above releases it.
                    _mapMat.hideFlags = HideFlags.HideAndDontSave;
                    // Clearing the flag is what lets EnsureGameMapLive stop searching.
                    _mapTexIsFallback = false;

                    Plugin.Log.LogInfo($"[SoloHUD] Using map display texture '{rt.name}' ({rt.width}x{rt.height}) " +
                                      $"from material '{displayMat.name}' (shader '{displayMat.shader.name}').");
                    return rt;
                }
                // The texture property names are logged to show what the material carries; this
                // repeats on each failed search, up to once per second.
                Plugin.Log.LogWarning($"[SoloHUD] Map display material '{displayMat.name}' has no RenderTexture. " +
                                  $"Properties: {string.Join(", ", displayMat.GetTexturePropertyNames())}");
            }
        }

        // Fall back to the map camera's own target texture.
        if (_mapCam != null && _mapCam.targetTexture != null)
        {
            // Logs only on the switch into fallback; later searches that still end here stay
            // quiet.
            if (!_mapTexIsFallback)
            {
                Plugin.Log.LogInfo("[SoloHUD] Falling back to the map camera's target texture " +
                                  "(no underlay yet) — will keep watching for the map device.");
            }
            _mapTexIsFallback = true;
            return _mapCam.targetTexture;
        }

        // Null means neither the display texture nor a camera target exists yet.
        return null;
    }

    private static RenderTexture FirstRenderTexture(Material mat)
    {
        // mainTexture is tried first, then each texture property in order; the first RenderTexture
        // wins and plain textures are skipped.
        if (mat.mainTexture is RenderTexture mainRt) return mainRt;
        foreach (string prop in mat.GetTexturePropertyNames())
        {
            if (mat.GetTexture(prop) is RenderTexture rt) return rt;
        }
        return null;
    }

    /// <summary>
    /// The map's camera, which carries the world->map transform.
    /// Prefer a camera that already has a target texture; otherwise one whose
    /// name reads as a map camera.
    /// </summary>
    private static Camera FindMapCamera(Map map)
    {
        // Includes inactive child cameras; the first one with a target texture wins, otherwise the
        // first child camera is returned even without one.
        Camera[] cams = map.GetComponentsInChildren<Camera>(true);
        foreach (Camera c in cams)
        {
            if (c.targetTexture != null) return c;
        }
        if (cams.Length > 0) return cams[0];

        // Not under the Map component — scan the scene's active cameras
        // before giving up.
        Camera best = null;
        // Scene-wide fallback: the first active camera that has a target texture and whose name
        // contains "map" in any case, such as "MapCamera".
        Camera[] all = UnityEngine.Object.FindObjectsOfType<Camera>();
        foreach (Camera c in all)
        {
            if (c.targetTexture == null) continue;
            if (c.name.ToLowerInvariant().Contains("map"))
            {
                best = c;
                break;
            }
        }

        // Logged once per session; the per-second retries from EnsureGameMapLive fail silently
        // after that.
        if (best == null && !_mapCamLogged)
        {
            _mapCamLogged = true;
            var sb = new System.Text.StringBuilder("[SoloHUD] No map camera found. Cameras present: ");
            foreach (Camera c in all) sb.Append($"'{c.name}'(rt={c.targetTexture != null}) ");
            sb.Append("— falling back to the dot radar.");
            Plugin.Log.LogWarning(sb.ToString());
        }

        // Null keeps _mapCam null, so WorldToMapViewport fails and no map dots are placed.
        return best;
    }

    /// <summary>
    /// World position -> viewport fraction (0-1) on the map image: map
    /// content sits at world * Scale offset by the overlay layer, flattened
    /// onto the layer's plane. Returns false when the point is behind the
    /// camera.
    /// </summary>
    private static bool WorldToMapViewport(Vector3 worldPos, out Vector2 viewport)
    {
        viewport = Vector2.zero;
        Map map = Map.Instance;
        Transform overlay = map != null ? map.OverLayerParent : null;
        if (map == null || _mapCam == null || overlay == null) return false;

        // Example with an unrotated, unscaled overlay at (100,0,0) and Scale 0.1: world (10,2,-4)
        // gives content (101,0.2,-0.4), and the flattening below moves it to (101,0,-0.4), so
        // height never shifts a dot.
        Vector3 content = worldPos * map.Scale + overlay.position;
        Vector3 ovr = overlay.InverseTransformPoint(content);
        ovr.y = 0f;
        content = overlay.TransformPoint(ovr);

        Vector3 vp = _mapCam.WorldToViewportPoint(content);
        // A viewport z of zero or less means the point is at or behind the camera.
        if (vp.z <= 0f) return false;

        // Inside the camera's view x and y fall in 0 to 1; PlaceMapDot rejects anything outside.
        viewport = new Vector2(vp.x, vp.y);
        return true;
    }

    /// <summary>
    /// Prefers the HUD canvas rect as parent and falls back to the parent of the haul UI; with
    /// neither it returns and Tick retries next frame.
    /// </summary>
    private static void TryBuild()
    {
        // Attach as a sibling of the game's own HUD, same layer and scale.
        Transform parent = null;
        if (HUDCanvas.instance != null && HUDCanvas.instance.rect != null)
        {
            parent = HUDCanvas.instance.rect;
        }
        else if (HaulUI.instance != null)
        {
            parent = HaulUI.instance.transform.parent;
        }

        if (parent == null) return; // not ready yet — try next Update

        // Borrow the game's own TMP font.
        TMP_FontAsset font = null;
        Material fontMat = null;
        float charSpacing = 0f;
        FontStyles fontStyle = FontStyles.Normal;

        HaulUI ui = HaulUI.instance;
        TextMeshProUGUI haulText = ui != null ? ui.GetComponent<TextMeshProUGUI>() : null;
        // Fallback: any TMP text under the parent, inactive ones included.
        if (haulText == null) haulText = parent.GetComponentInChildren<TextMeshProUGUI>(true);
        if (haulText != null)
        {
            font = haulText.font;
            fontMat = haulText.fontSharedMaterial;
            charSpacing = haulText.characterSpacing;
            fontStyle = haulText.fontStyle;
        }

        // Returns before anything is created, so a failed attempt leaves no partial tree; the
        // warning repeats on each attempt.
        if (font == null)
        {
            Plugin.Log.LogWarning("[SoloHUD] No TMP font found under the HUD yet; retrying.");
            return;
        }

        // Assigning _root marks the overlay as built; nothing after this returns early, so every
        // piece below is set once it exists.
        _root = new GameObject("SoloHUD_Root");
        var rootRt = _root.AddComponent<RectTransform>();
        _root.transform.SetParent(parent, false);
        // Zero anchors and offsets stretch the root over the whole parent.
        rootRt.anchorMin = Vector2.zero;
        rootRt.anchorMax = Vector2.one;
        rootRt.offsetMin = Vector2.zero;
        rootRt.offsetMax = Vector2.zero;
        rootRt.localScale = Vector3.one;

        // The offset positions the panel only here at build time; Render uses the Y offset just
        // for the height cap.
        Vector2 panelOffset = new Vector2(Plugin.PanelOffsetX.Value, Plugin.PanelOffsetY.Value);

        // Text panel, just above the haul panel.
        _infoBg = MakeRaw("InfoBg", rootRt, new Color(0f, 0f, 0f, 0f));
        // Starting size only; Render resizes the background to the text each frame.
        AnchorBottomLeft(_infoBg.rectTransform, panelOffset, new Vector2(380f, 120f));

        var infoGo = new GameObject("InfoText");
        infoGo.transform.SetParent(rootRt, false);
        _infoText = infoGo.AddComponent<TextMeshProUGUI>();
        _infoText.font = font;
        if (fontMat != null) _infoText.fontSharedMaterial = fontMat;
        _infoText.characterSpacing = charSpacing;
        _infoText.fontStyle = fontStyle;
        _infoText.fontSize = Mathf.Max(6f, Plugin.PanelFontSize.Value);
        // Negative spacing pulls lines closer than the font's default.
        _infoText.lineSpacing = -8f;
        _infoText.color = Color.white;
        _infoText.alignment = TextAlignmentOptions.BottomLeft;
        _infoText.enableWordWrapping = false;
        _infoText.raycastTarget = false;
        // Bottom-left anchoring and alignment make the text grow upward from the offset, 8 px
        // right and 6 px up from the background's corner.
        AnchorBottomLeft(_infoText.rectTransform, panelOffset + new Vector2(8f, 6f), new Vector2(360f, 400f));

        // Minimap box, bottom-right — the game's own map fills it when its
        // render target is available, with a radar-dot fallback otherwise.
        float radarSize = Mathf.Max(60f, Plugin.RadarSize.Value);
        _radarBg = MakeRaw("Radar", rootRt, new Color(0f, 0f, 0f, 0.5f));
        _radar = _radarBg.rectTransform;
        // Placed 24 px in from the bottom-right corner of the root.
        AnchorBottomRight(_radar, new Vector2(-24f, 24f), new Vector2(radarSize, radarSize));

        // The game's live map, fitted inside the box.
        _mapImage = MakeRaw("MapRender", _radar, Color.white);
        _mapImage.rectTransform.anchorMin = _mapImage.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        _mapImage.rectTransform.pivot = new Vector2(0.5f, 0.5f);
        _mapImage.rectTransform.anchoredPosition = Vector2.zero;
        _mapImage.enabled = false;

        // Player marker at the center of the fallback radar.
        _centerDot = MakeRaw("You", _radar, new Color(0.3f, 1f, 0.4f));
        _centerDot.texture = Circle;
        _centerDot.rectTransform.anchorMin = _centerDot.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        _centerDot.rectTransform.pivot = new Vector2(0.5f, 0.5f);
        _centerDot.rectTransform.sizeDelta = new Vector2(7f, 7f);
        _centerDot.rectTransform.anchoredPosition = Vector2.zero;

        // Full-list popup, shown while the configured key is held: a centered
        // panel with the complete monster list.
        _fullBg = MakeRaw("FullListBg", rootRt, new Color(0f, 0f, 0f, 0.82f));
        // Starting size 420 by 300; RenderFullList resizes it to its text.
        _fullBg.rectTransform.anchorMin = _fullBg.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        _fullBg.rectTransform.pivot = new Vector2(0.5f, 0.5f);
        _fullBg.rectTransform.anchoredPosition = Vector2.zero;
        _fullBg.rectTransform.sizeDelta = new Vector2(420f, 300f);

        var fullGo = new GameObject("FullListText");
        fullGo.transform.SetParent(_fullBg.rectTransform, false);
        _fullText = fullGo.AddComponent<TextMeshProUGUI>();
        _fullText.font = font;
        if (fontMat != null) _fullText.fontSharedMaterial = fontMat;
        _fullText.characterSpacing = charSpacing;
        _fullText.fontStyle = fontStyle;
        _fullText.fontSize = Mathf.Max(6f, Plugin.PanelFontSize.Value);
        _fullText.lineSpacing = -8f;
        _fullText.color = Color.white;
        _fullText.alignment = TextAlignmentOptions.TopLeft;
        _fullText.enableWordWrapping = false;
        _fullText.raycastTarget = false;
        _fullText.rectTransform.anchorMin = Vector2.zero;
        _fullText.rectTransform.anchorMax = Vector2.one;
        // 16 px side and 12 px top and bottom padding inside the popup.
        _fullText.rectTransform.offsetMin = new Vector2(16f, 12f);
        _fullText.rectTransform.offsetMax = new Vector2(-16f, -12f);

        // Hidden until the list key is held.
        _fullBg.gameObject.SetActive(false);

        // Earlier entries belong to a previous build, so the pool is emptied and GetDot makes new
        // dots under this build's _radar.
        _dots.Clear();

        Plugin.Log.LogInfo($"[SoloHUD] Overlay attached to '{parent.name}' (font: {font.name}).");
    }

    /// <summary>
    /// Each piece is the white texture tinted by color; raycastTarget off keeps the overlay from
    /// taking clicks.
    /// </summary>
    private static RawImage MakeRaw(string name, Transform parent, Color color)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var img = go.AddComponent<RawImage>();
        img.texture = White;
        img.color = color;
        img.raycastTarget = false;
        return img;
    }

    private static void AnchorBottomLeft(RectTransform rt, Vector2 pos, Vector2 size)
    {
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 0f);
        rt.pivot = new Vector2(0f, 0f);
        rt.sizeDelta = size;
        rt.anchoredPosition = pos;
        rt.localScale = Vector3.one;
    }

    private static void AnchorBottomRight(RectTransform rt, Vector2 pos, Vector2 size)
    {
        rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);
        rt.pivot = new Vector2(1f, 0f);
        rt.sizeDelta = size;
        rt.anchoredPosition = pos;
        rt.localScale = Vector3.one;
    }

    // Overlay pieces
    private static GameObject _root;
    private static TextMeshProUGUI _infoText;
    private static RawImage _infoBg;
    private static RectTransform _radar;
    private static RawImage _radarBg;
    private static RawImage _mapImage;
    private static RawImage _centerDot;
    private static RawImage _fullBg;
    private static TextMeshProUGUI _fullText;
    /// <summary>
    /// Cap on dots placed in one pass, shared by map and radar mode.
    /// </summary>
    private const int MaxDots = 96;

    // ------------------------------------------------------------------
    //  Rendering
    // ------------------------------------------------------------------
    private static void Render()
    {
        // The full-list popup is handled first, whatever the info panel settings are.
        RenderFullList();

        bool anyInfo = Plugin.ShowMapValue.Value || Plugin.ShowLooseValue.Value
                    || Plugin.ShowRoomValue.Value || Plugin.ShowMonsterList.Value;

        bool showPanel = Plugin.ShowInfoPanel.Value && Data.InLevel && anyInfo;
        _infoText.gameObject.SetActive(showPanel);
        _infoBg.gameObject.SetActive(showPanel);

        if (showPanel)
        {
            // Font size (cheap no-op when unchanged).
            float fs = Mathf.Max(6f, Plugin.PanelFontSize.Value);
            if (!Mathf.Approximately(_infoText.fontSize, fs)) _infoText.fontSize = fs;

            // Trim the monster list until everything fits under the height cap.
            float maxHeight = _root.GetComponent<RectTransform>().rect.height;
            if (maxHeight <= 0f) maxHeight = Screen.height;
            // Example: a root 1080 px high, fraction 0.5 and Y offset 40 give a cap of 500 px.
            float cap = maxHeight * Mathf.Clamp01(Plugin.PanelMaxHeightFraction.Value) - Plugin.PanelOffsetY.Value;

            // Example: 12 monster types with a configured maximum of 8 starts at 8 lines.
            int monsterLines = Mathf.Min(Data.Monsters.Count, Mathf.Max(1, Plugin.MonsterListMaxLines.Value));
            float used;
            for (;;)
            {
                // ForceMeshUpdate makes preferredHeight measure this text now; one monster line is
                // dropped per pass until the text fits or no line is left.
                _infoText.text = BuildInfoText(monsterLines);
                _infoText.ForceMeshUpdate();
                used = _infoText.preferredHeight;
                if (used <= cap || monsterLines <= 0) break;
                monsterLines--;
            }

            // The background hugs the text: at least 40 px high and 200 to 520 px wide.
            float height = Mathf.Max(40f, used + 16f);
            float width = Mathf.Clamp(_infoText.preferredWidth + 20f, 200f, 520f);
            _infoBg.rectTransform.sizeDelta = new Vector2(width, height);

            float alpha = Mathf.Clamp01(Plugin.PanelOpacity.Value);
            _infoBg.color = new Color(0f, 0f, 0f, alpha);
            // Opacity 0 turns the background image off.
            _infoBg.enabled = alpha > 0f;
        }

        // The minimap needs a local player; without one it is hidden.
        bool showCircle = Plugin.ShowRadar.Value && Data.InLevel && Data.HasLocal;
        _radarBg.gameObject.SetActive(showCircle);
        if (!showCircle) return;

        // Size readouts (cheap no-op when unchanged)
        float box = Mathf.Max(60f, Plugin.RadarSize.Value);
        // The box is square, so comparing the width is enough to catch a size change.
        if (!Mathf.Approximately(_radar.sizeDelta.x, box))
            _radar.sizeDelta = new Vector2(box, box);

        // Live game map when its render target is available; radar-dot
        // fallback otherwise.
        bool usingMap = Plugin.UseGameMap.Value && _mapTex != null;

        _mapImage.enabled = usingMap;
        if (usingMap)
        {
            _mapImage.texture = _mapTex;

            // Use the map's display material when the screen look is on,
            // the raw texture when it's off.
            Material want = Plugin.UseMapScreenLook.Value ? _mapMat : null;
            // A null material gives the default UI material, showing the raw texture.
            if (_mapImage.material != want) _mapImage.material = want;

            FitToTexture(_mapImage.rectTransform, _mapTex, box);
        }

        // The center dot shows only in radar mode, red while the data says it follows a death
        // head.
        _centerDot.gameObject.SetActive(!usingMap);
        if (!usingMap)
            _centerDot.color = Data.FollowingDeathHead
                ? new Color(1f, 0.35f, 0.35f)
                : new Color(0.3f, 1f, 0.4f);

        // Dots are only re-placed when a scan produced fresh data.
        if (!_dotsDirty) return;
        _dotsDirty = false;

        if (usingMap)
        {
            // Map mode draws only monster blips; radar mode draws monsters and players.
            RenderMapDots();
        }
        else
        {
            RenderRadarDots();
        }
    }

    /// <summary>
    /// The "All monsters" popup: every type on the level with its full count,
    /// sized (and clamped on screen) to exactly the text that's in it.
    /// </summary>
    private static void RenderFullList()
    {
        // Shown only while the key is held in a level.
        bool show = _fullListHeld && Data.InLevel;
        if (_fullBg.gameObject.activeSelf != show) _fullBg.gameObject.SetActive(show);
        if (!show) return;

        float fs = Mathf.Max(6f, Plugin.PanelFontSize.Value);
        if (!Mathf.Approximately(_fullText.fontSize, fs)) _fullText.fontSize = fs;

        _fullText.text = BuildFullListText();
        _fullText.ForceMeshUpdate();

        float maxHeight = _root.GetComponent<RectTransform>().rect.height;
        if (maxHeight <= 0f) maxHeight = Screen.height;

        // The popup fits its text: 300 to 700 px wide, 80 px up to 90% of the root's height.
        float width = Mathf.Clamp(_fullText.preferredWidth + 32f, 300f, 700f);
        float height = Mathf.Clamp(_fullText.preferredHeight + 24f, 80f, maxHeight * 0.9f);
        _fullBg.rectTransform.sizeDelta = new Vector2(width, height);
    }

    private static string BuildFullListText()
    {
        int total = 0;
        foreach (MonsterGroup g in Data.Monsters) total += g.Total;

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"<b><color=#FF8A65>All Monsters — {Data.Monsters.Count} types, {total} total</color></b>");
        if (Data.Monsters.Count == 0)
        {
            sb.Append("<color=#9E9E9E>none on this level</color>");
            return sb.ToString();
        }

        // Full list — the panel sizes itself to the content
        foreach (MonsterGroup g in Data.Monsters)
        {
            string dc = DiffHex(g.Difficulty);
            // The label is the difficulty's integer value plus one, colored by DiffHex.
            sb.AppendLine($"<color={dc}>[D{(int)g.Difficulty + 1}]</color> {g.Name} <b>x{g.Total}</b>" +
                         $"<size=70%><color=#9E9E9E> {F("({0} active)", g.Active)}</color></size>");
        }
        // TrimEnd drops the last line break from AppendLine, so the measured height has no empty
        // trailing line.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Fits a rect to a texture's aspect ratio inside a square box, so the
    /// live map keeps its shape instead of being stretched.
    /// </summary>
    private static void FitToTexture(RectTransform rt, Texture tex, float box)
    {
        // A zero height would divide by zero, so such textures are skipped.
        if (tex == null || tex.height <= 0) return;
        float aspect = (float)tex.width / tex.height;
        float w = box;
        float h = box;
        // Example in a 200 px box: a 512 by 256 texture has aspect 2 and gets 200 by 100; a 256 by
        // 512 texture gets 100 by 200.
        if (aspect >= 1f) h = box / aspect;
        else w = box * aspect;

        Vector2 size = new Vector2(w, h);
        if (rt.sizeDelta != size) rt.sizeDelta = size;
    }

    private static string BuildInfoText(int monsterLines)
    {
        // Called once per text build, before any T or F lookup in it.
        SoloShared.Loc.Tick(Time.unscaledTime);
        var sb = new System.Text.StringBuilder();
        if (Plugin.ShowMapValue.Value)
        {
            sb.AppendLine($"<b><color=#AED581>{T("Map Value")}</color></b>  <color=#DCEDC8>${Money(Data.TotalMapValue)}</color>");
            sb.AppendLine($"<size=70%><color=#9E9E9E>{T("Goal")} ${Money(Data.ExtractionGoal)}   {T("In extract")} ${Money(Data.CurrentHaul)}</color></size>");
        }

        if (Plugin.ShowLooseValue.Value)
        {
            sb.AppendLine($"<b><color=#FFD54F>{T("Still out")}</color></b>  <color=#FFF3C4>${Money(Data.LooseValue)}</color>" +
                         $"<size=70%><color=#9E9E9E>  {T("not in carts or extraction")}</color></size>");
        }

        if (Plugin.ShowRoomValue.Value)
        {
            sb.AppendLine($"<b><color=#81D4FA>{T("This room")}</color></b>  <color=#E1F5FE>${Money(Data.RoomValue)}</color>");
        }

        // Without the monster list the text ends here, trimmed of its last line break.
        if (!Plugin.ShowMonsterList.Value)
        {
            return sb.ToString().TrimEnd();
        }

        int totalMonsters = 0;
        foreach (MonsterGroup g in Data.Monsters) totalMonsters += g.Total;

        sb.AppendLine($"<b><color=#FF8A65>{F("Monsters ({0} types, {1} total)", Data.Monsters.Count, totalMonsters)}</color></b>");
        if (Data.Monsters.Count == 0)
        {
            sb.Append($"<color=#9E9E9E>  {T("none on this level")}</color>");
            return sb.ToString();
        }

        // Zero lines leaves only the header and the "more" line.
        int shown = Mathf.Clamp(monsterLines, 0, Data.Monsters.Count);
        for (int i = 0; i < shown; i++)
        {
            MonsterGroup g = Data.Monsters[i];
            string dc = DiffHex(g.Difficulty);
            sb.AppendLine($"  <color={dc}>[D{(int)g.Difficulty + 1}]</color> {g.Name} <b>x{g.Total}</b>" +
                         $"<size=70%><color=#9E9E9E> {F("({0} active)", g.Active)}</color></size>");
        }

        // Example: 12 types with 8 shown adds a line for 4 more.
        int hidden = Data.Monsters.Count - shown;
        if (hidden > 0)
        {
            sb.Append($"<size=80%><color=#9E9E9E>  {F("+ {0} more type(s)…", hidden)}</color></size>");
        }

        return sb.ToString();
    }

    // Text-panel strings follow the language picked in the plugin config.
    private static string T(string english) => SoloShared.Loc.T(english);
    private static string F(string english, params object[] args) => SoloShared.Loc.F(english, args);

    /// <summary>Money through the game's own formatter, with a plain
    /// thousands fallback.</summary>
    private static string Money(int amount)
    {
        // Any exception from the game's formatter falls back to the current culture's thousands
        // grouping.
        try { return SemiFunc.DollarGetString(amount); }
        catch { return amount.ToString("n0"); }
    }

    /// <summary>
    /// Dots placed at real map positions on the game's live map image.
    /// </summary>
    private static void RenderMapDots()
    {
        // The map image and the dots share the center of _radar, so offsets from that center line
        // up with the image.
        float w = _mapImage.rectTransform.sizeDelta.x;
        float h = _mapImage.rectTransform.sizeDelta.y;

        int used = 0;
        foreach (Blip b in Data.MonsterBlips) PlaceMapDot(ref used, b, w, h, 7f);
        // Only monsters are drawn on the game map.
        HideUnusedDots(used);
    }

    private static void PlaceMapDot(ref int index, Blip b, float w, float h, float dotSize)
    {
        // Placements past MaxDots are dropped.
        if (index >= MaxDots) return;
        if (!WorldToMapViewport(b.WorldPos, out Vector2 vp)) return;
        // Points outside the map image are skipped, not pinned to its edge as the radar does.
        if (vp.x < 0f || vp.x > 1f || vp.y < 0f || vp.y > 1f) return;

        // Example: viewport (0.75, 0.5) on a 200 by 100 image gives offset (50, 0) from the
        // center.
        Vector2 pos = new Vector2((vp.x - 0.5f) * w, (vp.y - 0.5f) * h);

        // The index moves only for placed dots, so it ends as the count of dots in use.
        RawImage dot = GetDot(index++);
        dot.color = b.Color;
        dot.rectTransform.sizeDelta = new Vector2(dotSize, dotSize);
        dot.rectTransform.anchoredPosition = pos;
        if (!dot.gameObject.activeSelf) dot.gameObject.SetActive(true);
    }

    private static void RenderRadarDots()
    {
        float size = _radar.sizeDelta.x;
        float radius = size * 0.5f;
        float range = Mathf.Max(1f, Plugin.RadarRange.Value);
        // Pixels per world unit; example: a 200 px box with range 50 gives radius 100 and scale 2.
        float scale = radius / range;

        float yaw = 0f;
        if (Plugin.RadarRotateWithCamera.Value && Camera.main != null)
        {
            yaw = Camera.main.transform.eulerAngles.y;
        }

        int used = 0;
        // Monsters are placed before players, so when the cap is reached player dots are the ones
        // dropped.
        foreach (Blip b in Data.MonsterBlips) PlaceDot(ref used, b, Data.LocalPos, scale, radius, yaw, 8f);
        foreach (Blip b in Data.PlayerBlips) PlaceDot(ref used, b, Data.LocalPos, scale, radius, yaw, 7f);

        HideUnusedDots(used);
    }

    private static void HideUnusedDots(int usedCount)
    {
        // Leftover dots are deactivated, not destroyed, so later passes reuse them.
        for (int i = usedCount; i < _dots.Count; i++)
        {
            if (_dots[i].gameObject.activeSelf) _dots[i].gameObject.SetActive(false);
        }
    }

    private static void PlaceDot(ref int index, Blip b, Vector3 origin, float scale, float radius,
                                 float yaw, float dotSize)
    {
        if (index >= MaxDots) return;

        // Only the horizontal XZ offset is used; height differences are ignored.
        float dx = b.WorldPos.x - origin.x;
        float dz = b.WorldPos.z - origin.z;

        // Rotate with the camera when a yaw is given; otherwise the radar
        // stays fixed to world axes.
        if (yaw != 0f)
        {
            // Example: yaw 90 gives cos 0 and sin 1, so a blip 10 units along world +Z maps to
            // (-10, 0), left of center when facing +X.
            float a = yaw * Mathf.Deg2Rad;
            float cos = Mathf.Cos(a);
            float sin = Mathf.Sin(a);
            float rx = dx * cos - dz * sin;
            float rz = dx * sin + dz * cos;
            dx = rx;
            dz = rz;
        }

        // Example: with scale 2, a blip 30 units along X sits 60 px from center.
        Vector2 pos = new Vector2(dx * scale, dz * scale);

        // Clamp to the circle's edge
        if (pos.magnitude > radius)
        {
            // Blips past range stay on the rim in their direction; 80 units at scale 2 is 160 px,
            // pulled in to 100.
            pos = pos.normalized * radius;
        }

        RawImage dot = GetDot(index++);
        dot.color = b.Color;
        dot.rectTransform.sizeDelta = new Vector2(dotSize, dotSize);
        dot.rectTransform.anchoredPosition = pos;
        if (!dot.gameObject.activeSelf) dot.gameObject.SetActive(true);
    }

    private static RawImage GetDot(int index)
    {
        // The pool grows on demand; callers ask for indexes in order, so one new dot is made per
        // step.
        while (_dots.Count <= index)
        {
            RawImage dot = MakeRaw("Dot", _radar, Color.white);
            dot.texture = Circle;
            dot.rectTransform.anchorMin = dot.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            dot.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            dot.rectTransform.sizeDelta = new Vector2(8f, 8f);
            _dots.Add(dot);
        }

        return _dots[index];
    }

    /// <summary>
    /// Difficulty2 is orange, Difficulty3 red, and any other value yellow.
    /// </summary>
    private static string DiffHex(EnemyParent.Difficulty d) => d switch
    {
        EnemyParent.Difficulty.Difficulty2 => "#FF9933",
        EnemyParent.Difficulty.Difficulty3 => "#FF4033",
        _ => "#FFE633",
    };

    private static Texture2D White
    {
        get
        {
            if (_white == null)
            {
                // A 1x1 white pixel that tinted RawImages use as a solid color, made once and
                // reused.
                _white = new Texture2D(1, 1);
                _white.SetPixel(0, 0, Color.white);
                _white.Apply();
                _white.hideFlags = HideFlags.HideAndDontSave;
            }

            return _white;
        }
    }

    /// <summary>Anti-aliased filled circle used for the radar blips.</summary>
    private static Texture2D Circle
    {
        get
        {
            if (_circle == null)
            {
                const int size = 32;
                _circle = new Texture2D(size, size, TextureFormat.ARGB32, false);
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        // Each pixel is measured from its center to the texture's center (16,16);
                        // alpha is 16 minus that distance clamped to 0 to 1, so pixels within 15
                        // are opaque and one at 15.5 gets 0.5.
                        float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(size * 0.5f, size * 0.5f));
                        float alpha = Mathf.Clamp01(size * 0.5f - d);
                        _circle.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                    }
                }

                _circle.Apply();
                // Bilinear filtering keeps the edge smooth when the 32 px circle is drawn at 7 or
                // 8 px.
                _circle.filterMode = FilterMode.Bilinear;
                _circle.hideFlags = HideFlags.HideAndDontSave;
            }

            return _circle;
        }
    }
}
