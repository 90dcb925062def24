using System.Collections;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SoloHUD;

/// <summary>
/// A key-bind row copied from the game's own Controls page, seized by a left-click: it turns to
/// "...", the next key you press becomes the value, Escape cancels and Backspace or Delete clears.
/// The keyboard is polled directly while capturing.
/// </summary>
internal sealed class HudKeyRow : MonoBehaviour
{
    /// <summary>
    /// Every object this class adds carries this name, and AddTo looks for it, so opening the page
    /// again adds nothing twice.
    /// </summary>
    private const string Tag = "SoloHUD Key Row";

    private MenuBigButton _big;
    private ConfigEntry<Key> _entry;
    private string _title;
    private bool _capturing;
    private float _armedAt;
    /// <summary>
    /// Starts empty rather than null so Update's loop is harmless before Bind runs.
    /// </summary>
    private TextMeshProUGUI[] _titles = new TextMeshProUGUI[0];
    /// <summary>The row capturing a key, if any: a click on another row ends its capture.</summary>
    private static HudKeyRow _capturingRow;

    public void Bind(MenuBigButton big, ConfigEntry<Key> entry, string title)
    {
        _big = big; _entry = entry;

        // Translate the title, remembering every text object except the key readout so the
        // clone's own key value is left alone.
        var keyText = big.menuButton != null ? big.menuButton.buttonText : null;
        _title = SoloShared.Loc.T(title);
        _titles = big.GetComponentsInChildren<TextMeshProUGUI>(true)
                     .Where(t => t != null && t != keyText).ToArray();

        Show();
    }

    public void BeginCapture()
    {
        // A second click while already capturing is ignored, so the arming time is not pushed
        // back.
        if (_capturing) return;
        if (_capturingRow != null && _capturingRow._capturing) _capturingRow.Finish();
        _capturingRow = this;
        _capturing = true;
        _armedAt = Time.unscaledTime;
        if (_big != null) _big.state = MenuBigButton.State.Hover;
        SetText("...");
    }

    // Freeze the title by writing it back every frame: the last writer each frame wins.
    private void Update()
    {
        if (_big != null) _big.buttonTitle = _title;

        // The title's text objects can be refilled by the game; write the translation last to win.
        // They are resolved once in Bind, not here.
        foreach (var t in _titles)
            if (t != null && t.text != _title) t.text = _title;

        // Outside capture the value is redrawn every frame, so a change made in the config file
        // shows up here too.
        if (!_capturing) { Show(); return; }

        var kb = Keyboard.current;
        // With no keyboard there is nothing to capture, so capture ends instead of waiting.
        if (kb == null) { Finish(); return; }

        // Unscaled time keeps counting while the game is paused, so the 0.1 s delay still runs out
        // in a paused menu.
        if (Time.unscaledTime - _armedAt < 0.1f) return;   // the click that opened capture

        // Only the first pressed key found this frame is taken; any others pressed in the same
        // frame are dropped.
        foreach (var key in kb.allKeys)
        {
            if (key == null || !key.wasPressedThisFrame) continue;
            if (key.keyCode == Key.Escape) { Finish(); return; }   // cancel: keep the old key

            // Backspace or Delete clears the key.
            _entry.Value = key.keyCode == Key.Backspace || key.keyCode == Key.Delete ? Key.None : key.keyCode;
            Plugin.Log.LogInfo($"[SoloHUD] {_title} key set to {_entry.Value} from the game's settings.");
            Finish();
            return;
        }
    }

    private void Finish()
    {
        _capturing = false;
        if (_big != null) _big.state = MenuBigButton.State.Off;
        Show();
    }

    /// <summary>
    /// Key.None is shown as "OFF", since None switches the key off.
    /// </summary>
    private void Show() => SetText(_entry.Value == Key.None ? "OFF" : _entry.Value.ToString());

    private void SetText(string text)
    {
        if (_big == null) return;
        _big.buttonName = text;

        // The value is drawn by the button's own text, so write it there too.
        if (_big.menuButton != null && _big.menuButton.buttonText != null)
            _big.menuButton.buttonText.text = text;
    }

    // -----------------------------------------------------------------------------------

    internal static IEnumerator AddTo(MenuPageSettingsControls page)
    {
        yield return null;                       // the page builds its rows in its Start
        yield return null;

        if (page == null) yield break;
        // Inactive children are searched too, so a hidden row from an earlier pass still counts.
        if (page.GetComponentsInChildren<Transform>(true).Any(t => t != null && t.name == Tag)) yield break;  // already done

        var template = page.GetComponentsInChildren<MenuKeybind>(true).FirstOrDefault();
        if (template == null) { Plugin.Log.LogWarning("[SoloHUD] No keybind row to copy — leaving the Controls page alone."); yield break; }

        var parent = template.transform.parent;

        // Keybind rows live on a local grid, so their spacing can be measured.
        var rows = parent.GetComponentsInChildren<MenuBigButton>(true)
            .Where(b => b != null && b.transform.parent == parent)
            .Select(b => b.transform)
            .OrderByDescending(t => t.localPosition.y)
            .ToList();

        // With rows at y 100 and 40 the gap is 60. A single row, or two rows at the same height,
        // falls back to 60.
        float gap = rows.Count > 1 ? Mathf.Abs(rows[0].localPosition.y - rows[1].localPosition.y) : 60f;
        if (gap < 1f) gap = 60f;

        // Start from the lowest row; the header and both key rows each go one gap further down.
        float y = rows.Count > 0 ? rows[rows.Count - 1].localPosition.y : template.transform.localPosition.y;

        y -= gap; HudSettings.Header(template, HudSettings.TitleOf(template), parent, y, "SOLOHUD", true, Tag);
        y -= gap; Add(template, parent, y, Plugin.ToggleKey,      "SoloHUD Show/Hide");
        y -= gap; Add(template, parent, y, Plugin.MonsterListKey, "SoloHUD Monster List");

        // Recalculate the scroll box so the added rows are counted as part of it.
        var scroll = page.GetComponentInChildren<MenuScrollBox>(true);
        if (scroll != null)
        {
            // A failure here is swallowed so the rows already added stay in place.
            try { scroll.RecalculateScrollHeight(); } catch { }
        }

        Plugin.Log.LogInfo("[SoloHUD] Added its keys to the game's Controls settings.");
    }

    private static void Add(MenuKeybind template, Transform parent, float y, ConfigEntry<Key> entry, string title)
    {
        try
        {
            var go = HudSettings.CloneDormant(template, parent, y, Tag);

            // Drop the game's keybind logic so this row is driven only by this component.
            var keybind = go.GetComponent<MenuKeybind>();
            // Removed at once, not at the end of the frame, so it is gone before the row is
            // activated below.
            if (keybind != null) Object.DestroyImmediate(keybind);

            var big = go.GetComponent<MenuBigButton>();
            // Without a MenuBigButton the clone has nowhere to show its value, so it is removed.
            if (big == null) { Object.DestroyImmediate(go); return; }

            var row = go.AddComponent<HudKeyRow>();
            row.Bind(big, entry, title);   // resolves the title translation first

            // A click on the row starts capture.
            var button = big.menuButton != null ? big.menuButton.button : null;
            if (button != null) button.onClick.AddListener(row.BeginCapture);

            // Activated only after binding and wiring the click, so its first frame already shows
            // the bound key.
            go.SetActive(true);
        }
        catch (System.Exception e) { Plugin.Log.LogWarning($"[SoloHUD] Couldn't add the '{title}' key row: {e.Message}"); }
    }
}
