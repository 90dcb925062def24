/*
 * Adds the HUD's own controls as extra rows to the game's settings pages. Harmony postfixes on the
 * pages' Start methods start a coroutine on the page. For the Gameplay page, one frame later it
 * clones an existing slider row and an existing two-option row, strips their game wiring and
 * stacks the copies below the page's last row, binding each to a config entry through read and
 * write delegates. HudSliderRow and HudToggleRow then run every LateUpdate: they restore the
 * captions and push slider steps into config. Every added object carries the same name, which is
 * how a later run spots rows that are already there.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using SoloShared;

namespace SoloHUD
{
    /// <summary>
    /// The HUD's own controls, added as rows to the game's own Gameplay settings page.
    ///
    /// The rows are clones of the page's own slider and toggle. Each clone has its
    /// game wiring stripped, and the HUD drives its label and value itself.
    /// </summary>
    internal static class HudSettings
    {
        /// <summary>
        /// Name given to every added row and heading; AddTo searches for it so a page that already
        /// holds the rows is left unchanged.
        /// </summary>
        private const string Tag = "SoloHUD Row";
        /// <summary>
        /// Put in front of every row's caption that this mod adds.
        /// </summary>
        private const string Prefix = "HUD ";

        private static IEnumerator AddTo(MenuPageSettingsPage page)
        {
            // Wait one frame so that the page has built its own rows.
            yield return null;
            Loc.Tick(Time.unscaledTime);

            if (page == null) yield break;
            // Start can run again on the same page, so if any descendant, inactive ones included,
            // already has the tag name, nothing is added a second time.
            if (page.GetComponentsInChildren<Transform>(true)
                    .Any(t => t != null && t.name == Tag)) yield break;

            MenuSlider[] sliders = page.GetComponentsInChildren<MenuSlider>(true);
            // A slider without custom options is preferred as the template, so its
            // clone has no option chips to carry over.
            MenuSlider slider = sliders.FirstOrDefault(s => s != null && !s.hasCustomOptions)
                                ?? sliders.FirstOrDefault();
            MenuTwoOptions toggle = page.GetComponentsInChildren<MenuTwoOptions>(true).FirstOrDefault();
            // Both templates are required: the toggle also supplies the title text that headings
            // are copied from.
            if (slider == null || toggle == null)
            {
                Plugin.Log.LogWarning(
                    $"[SoloHUD] Gameplay page has no row to copy (slider={slider != null}, " +
                    $"toggle={toggle != null}) — leaving it alone.");
                yield break;
            }

            // The page's own rows, from top to bottom.
            List<Transform> rows = page.GetComponentsInChildren<Transform>(true)
                .Where(t => t != null && (t.GetComponent<MenuSlider>() != null ||
                                          t.GetComponent<MenuTwoOptions>() != null))
                .OrderByDescending(t => t.localPosition.y).ToList();
            // New rows go below the last one, spaced like the first two rows.
            Transform last = rows[rows.Count - 1];
            Transform parent = last.parent;
            // Spacing comes from the two topmost rows, for example rows at y 0 and y -40 give a
            // gap of 40; with only one row, or rows under 1 unit apart, it falls back to 34.
            float gap = rows.Count > 1
                ? Mathf.Abs(rows[0].localPosition.y - rows[1].localPosition.y)
                : 34f;
            if (gap < 1f) gap = 34f;
            // Shared cursor for the local helpers below: each one moves it down before placing, so
            // the order of calls is the order on the page.
            float y = last.localPosition.y;
            int added = 0;

            // A major heading drops 1.5 gaps instead of one, for example 60 units when the gap is
            // 40.
            Heading("SOLOHUD", true);

            Heading("Info Panel");
            Toggle("Info Panel", Plugin.ShowInfoPanel);
            Toggle("Map Value", Plugin.ShowMapValue);
            Toggle("Still Out Value", Plugin.ShowLooseValue);
            Toggle("Room Value", Plugin.ShowRoomValue);
            Toggle("Monster List", Plugin.ShowMonsterList);
            // Each slider maps a zero-based step index to a config value and back; here 30 labels
            // "1" to "30", so a stored 5 reads as index 4, and index 4 writes 5 back.
            Slider("Monster Lines", Steps(1, 1, 30, ""),
                () => Plugin.MonsterListMaxLines.Value - 1,
                i => Plugin.MonsterListMaxLines.Value = i + 1);
            Slider("Panel Text Size", Steps(8, 1, 23, ""),
                () => Mathf.RoundToInt(Plugin.PanelFontSize.Value) - 8,
                i => Plugin.PanelFontSize.Value = 8 + i);
            // Eleven steps from "0%" to "100%": a stored opacity of 0.3 reads as index 3 and shows
            // "30%".
            Slider("Panel Background", Steps(0, 10, 11, "%"),
                () => Mathf.RoundToInt(Plugin.PanelOpacity.Value * 10f),
                i => Plugin.PanelOpacity.Value = i / 10f);

            Heading("Minimap");
            Toggle("Minimap", Plugin.ShowRadar);
            // Thirteen steps from 60 to 300 in twenties; a stored size of 140 reads as (140 - 60)
            // / 20 = index 4.
            Slider("Minimap Size", Steps(60, 20, 13, ""),
                () => Mathf.RoundToInt((Plugin.RadarSize.Value - 60f) / 20f),
                i => Plugin.RadarSize.Value = 60f + i * 20f);
            // Nineteen steps from "10m" to "100m"; a stored range of 25 reads as index 3.
            Slider("Minimap Range", Steps(10, 5, 19, "m"),
                () => Mathf.RoundToInt((Plugin.RadarRange.Value - 10f) / 5f),
                i => Plugin.RadarRange.Value = 10f + i * 5f);
            Toggle("Minimap Real Map", Plugin.UseGameMap);
            Toggle("Minimap Screen Look", Plugin.UseMapScreenLook);
            Toggle("Hide With Tab Map", Plugin.HideWhileMapOpen);

            // The scroll boxes have to take the new rows into their height.
            foreach (MenuScrollBox box in page.GetComponentsInChildren<MenuScrollBox>(true))
            {
                if (box == null) continue;
                // A box that throws is skipped, so the rest still resize.
                try { box.RecalculateScrollHeight(); } catch { }
            }
            // Counts only toggle and slider rows that were built; headings are not counted.
            Plugin.Log.LogInfo($"[SoloHUD] Added {added} row(s) to the game's Gameplay settings.");

            // Local helpers capture y, gap, parent and the two templates; a row that fails still
            // uses up its slot, since y moves before the add.
            void Toggle(string name, BepInEx.Configuration.ConfigEntry<bool> entry)
            {
                y -= gap;
                if (AddToggle(toggle, parent, y, name, () => entry.Value, v => entry.Value = v)) added++;
            }

            void Slider(string name, string[] labels, Func<int> read, Action<int> write)
            {
                y -= gap;
                if (AddSlider(slider, parent, y, name, labels, read, write)) added++;
            }

            void Heading(string text, bool major = false)
            {
                y -= major ? gap * 1.5f : gap;
                Header(toggle, TitleOf(toggle), parent, y, text, major, Tag);
            }
        }

        /// <summary>
        /// A copy of a row, made while the template is switched off so that none of
        /// the copy's scripts start before its wiring has been replaced. Localizing
        /// components are removed so they do not overwrite the new captions.
        /// </summary>
        internal static GameObject CloneDormant(Component template, Transform parent, float y, string tag)
        {
            // Switching the source off first makes Instantiate produce an inactive copy, so none
            // of the copy's Awake or OnEnable code runs yet; the finally block restores the source
            // even if Instantiate throws.
            GameObject source = template.gameObject;
            bool wasActive = source.activeSelf;
            source.SetActive(false);
            GameObject clone;
            try { clone = UnityEngine.Object.Instantiate(source, parent); }
            finally { source.SetActive(wasActive); }

            clone.name = tag;
            // Only the height comes from the caller; x and z stay the template's.
            clone.transform.localPosition = new Vector3(template.transform.localPosition.x, y,
                template.transform.localPosition.z);
            clone.transform.localScale = template.transform.localScale;
            clone.transform.localRotation = template.transform.localRotation;
            foreach (MonoBehaviour behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Any behaviour whose type name contains "Localize", in any case, is destroyed at
                // once, because the caller activates the clone in this same frame.
                if (behaviour != null &&
                    behaviour.GetType().Name.IndexOf("Localize", StringComparison.OrdinalIgnoreCase) >= 0)
                    UnityEngine.Object.DestroyImmediate(behaviour);
            }
            return clone;
        }

        /// <summary>
        /// One slider row, built from the page's own slider. Its custom options are
        /// taken off, and its steps are the given labels.
        /// </summary>
        private static bool AddSlider(MenuSlider template, Transform parent, float y,
            string name, string[] labels, Func<int> read, Action<int> write)
        {
            try
            {
                GameObject clone = CloneDormant(template, parent, y, Tag);
                MenuSlider slider = clone.GetComponent<MenuSlider>();
                if (slider == null) { UnityEngine.Object.DestroyImmediate(clone); return false; }
                // Everything the game hung off this bar belongs to another setting.
                Strip<MenuSetting>(clone);
                Strip<MenuInputPercentSetting>(clone);
                Strip<MenuBigSettingText>(clone);

                // Fresh event and options replace the template's, so moving this copy cannot reach
                // the original setting.
                slider.onChange = new UnityEvent();
                slider.customOptions = new List<MenuSlider.CustomOption>();
                slider.hasCustomOptions = false;
                slider.hasCustomValues = false;
                slider.hasBar = true;
                slider.wrapAround = false;
                slider.buttonSegmentJump = 1;
                slider.pointerSegmentJump = 1;
                slider.startValue = 0;
                // The slider runs from 0 to labels.Length - 1, so each position is an index into
                // labels.
                slider.endValue = labels.Length - 1;
                slider.stringAtStartOfValue = "";
                slider.stringAtEndOfValue = "";
                slider.elementName = Prefix + Loc.T(name);
                int start = Mathf.Clamp(read(), 0, labels.Length - 1);
                // Start position as a fraction of the range: index 4 of 30 labels gives 4 / 29.
                slider.settingsValue = (float)start / (labels.Length - 1);

                // Only the increase and decrease listeners that target this slider stay active on
                // its buttons.
                PruneClicks(clone, slider, "OnIncrease", "OnDecrease");
                // The row component, not onChange, writes the value; the clone is switched on only
                // after its wiring is final.
                clone.AddComponent<HudSliderRow>().Bind(slider, Prefix + Loc.T(name), labels, write);
                clone.SetActive(true);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[SoloHUD] Couldn't add the '{name}' row: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// One toggle row, built from the page's own two-option control, with its
        /// events reading and writing the given setting.
        /// </summary>
        private static bool AddToggle(MenuTwoOptions template, Transform parent, float y,
            string name, Func<bool> read, Action<bool> write)
        {
            try
            {
                GameObject clone = CloneDormant(template, parent, y, Tag);
                MenuTwoOptions two = clone.GetComponent<MenuTwoOptions>();
                if (two == null) { UnityEngine.Object.DestroyImmediate(clone); return false; }
                // New events drop every listener the template carried, so the copy reaches config
                // only through the listeners added below.
                two.onOption1 = new UnityEvent();
                two.onOption2 = new UnityEvent();
                two.fetchSetting = new UnityEvent();
                two.customEvents = true;
                two.customFetch = true;
                two.settingSet = false;
                two.settingName = Prefix + Loc.T(name);
                // Fetching reads the config value into the control's start state; a failing read
                // is ignored.
                two.fetchSetting.AddListener(() => { try { two.startSettingFetch = read(); } catch { } });
                // The first option writes true and the second writes false.
                two.onOption1.AddListener(() => { try { write(true); } catch { } });
                two.onOption2.AddListener(() => { try { write(false); } catch { } });

                // Button listeners survive only if they call this control's OnOption1 or
                // OnOption2.
                PruneClicks(clone, two, "OnOption1", "OnOption2");
                clone.AddComponent<HudToggleRow>().Bind(two, Prefix + Loc.T(name));
                clone.SetActive(true);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[SoloHUD] Couldn't add the '{name}' row: {e.Message}");
                return false;
            }
        }

        // ---------------------------------------------------------------- cloning

        /// <summary>
        /// The row's own title: the first label on the row that is neither an
        /// option caption nor a button's text.
        /// </summary>
        internal static TextMeshProUGUI TitleOf(Component row)
        {
            // Option captions and a big button's text are excluded; the first remaining label in
            // hierarchy order, inactive ones included, is returned, or null if none is left.
            HashSet<TextMeshProUGUI> exclude = new HashSet<TextMeshProUGUI>();
            MenuTwoOptions two = row as MenuTwoOptions;
            if (two != null) { exclude.Add(two.option1TextMesh); exclude.Add(two.option2TextMesh); }
            MenuBigButton big = row.GetComponent<MenuBigButton>();
            if (big != null && big.menuButton != null) exclude.Add(big.menuButton.buttonText);
            return row.GetComponentsInChildren<TextMeshProUGUI>(true)
                .FirstOrDefault(t => t != null && !exclude.Contains(t));
        }

        /// <summary>
        /// One heading, built as a copy of the row's title text at the title's own
        /// offset within its row.
        /// </summary>
        internal static void Header(Component row, TextMeshProUGUI title, Transform parent, float y, string text, bool major, string tag)
        {
            // Returns without adding anything when the row, the title or the parent is missing.
            if (row == null || title == null || parent == null) return;
            try
            {
                // The title's position in the parent's space; up is how far it sits above its
                // row's origin. For example, row at -100 and title at -90 give 10, so a heading
                // placed at -300 lands at -290.
                Vector3 local = parent.InverseTransformPoint(title.transform.position);
                float x = local.x;
                float up = local.y - row.transform.localPosition.y;

                GameObject go = UnityEngine.Object.Instantiate(title.gameObject, parent);
                go.name = tag;
                // The child list is copied first because destroying children changes the transform
                // being walked.
                foreach (Transform child in go.transform.Cast<Transform>().ToList())
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
                // Only the transform, the text and its renderer are kept, so the heading does
                // nothing when clicked or updated.
                foreach (Component c in go.GetComponents<Component>())
                {
                    if (c == null) continue;
                    if (c is Transform || c is TextMeshProUGUI || c is CanvasRenderer) continue;
                    UnityEngine.Object.DestroyImmediate(c);
                }
                go.transform.localPosition = new Vector3(x, y + up, local.z);
                // The title's world rotation is converted into the parent's space.
                go.transform.localRotation = title.transform.rotation == Quaternion.identity
                    ? Quaternion.identity
                    : Quaternion.Inverse(parent.rotation) * title.transform.rotation;
                // Local scale is the title's world scale divided by the parent's, for example 0.5
                // over 0.25 gives 2; it falls back to one when either x scale is not positive.
                go.transform.localScale = title.transform.lossyScale.x > 0f && parent.lossyScale.x > 0f
                    ? new Vector3(title.transform.lossyScale.x / parent.lossyScale.x,
                                  title.transform.lossyScale.y / parent.lossyScale.y, 1f)
                    : Vector3.one;

                TextMeshProUGUI label = go.GetComponent<TextMeshProUGUI>();
                text = Loc.T(text);
                // Minor headings are framed by dashes and dimmed to 75% of their alpha; major ones
                // are 1.25 times the title size in a fixed green.
                label.text = major ? text : "— " + text + " —";
                label.fontStyle = FontStyles.Bold;
                label.enableWordWrapping = false;
                label.overflowMode = TextOverflowModes.Overflow;
                if (major)
                {
                    label.fontSize = title.fontSize * 1.25f;
                    label.color = new Color(0.68f, 0.84f, 0.51f, 1f);
                }
                else label.color = new Color(label.color.r, label.color.g, label.color.b, label.color.a * 0.75f);
                // The copied title may have been inactive, so the heading is switched on
                // explicitly.
                go.SetActive(true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[SoloHUD] Couldn't add the '{text}' heading: {e.Message}");
            }
        }

        /// <summary>
        /// Switches off a cloned row's persistent button listeners, except those on
        /// the kept component whose method is one of the kept methods.
        /// </summary>
        private static void PruneClicks(GameObject clone, Component keep, params string[] keepMethods)
        {
            // Walks the persistent listeners of every Unity Button under the clone; listeners
            // added at runtime are not touched.
            foreach (MenuButton button in clone.GetComponentsInChildren<MenuButton>(true))
            {
                Button.ButtonClickedEvent click = button != null && button.button != null
                    ? button.button.onClick : null;
                if (click == null) continue;
                for (int i = 0; i < click.GetPersistentEventCount(); i++)
                {
                    // A listener stays on only when its target is the kept component itself and
                    // its method name is in keepMethods.
                    bool keepIt = ReferenceEquals(click.GetPersistentTarget(i), keep)
                        && Array.IndexOf(keepMethods, click.GetPersistentMethodName(i)) >= 0;
                    if (!keepIt) click.SetPersistentListenerState(i, UnityEventCallState.Off);
                }
            }
        }

        /// <summary>
        /// Destroys every component of type T on the object and its children, inactive ones
        /// included.
        /// </summary>
        private static void Strip<T>(GameObject go) where T : Component
        {
            foreach (T component in go.GetComponentsInChildren<T>(true))
                if (component != null) UnityEngine.Object.DestroyImmediate(component);
        }

        /// <summary>
        /// Builds count labels counting up from first; for example Steps(10, 5, 19, "m") gives
        /// "10m" through "100m".
        /// </summary>
        private static string[] Steps(int first, int step, int count, string suffix)
        {
            string[] labels = new string[count];
            for (int i = 0; i < count; i++) labels[i] = (first + i * step) + suffix;
            return labels;
        }

        [HarmonyPatch(typeof(MenuPageSettingsPage), "Start")]
        internal static class GameplayPagePatch
        {
            private static void Postfix(MenuPageSettingsPage __instance)
            {
                // Nothing is added until the plugin reports ready, or when in-game settings are
                // switched off.
                if (!Plugin.Ready || __instance == null || !Plugin.ShowInGameSettings.Value) return;
                if (__instance.settingType != DataDirector.SettingType.Gameplay) return;
                try
                {
                    // The coroutine runs on the page itself, so it stops when the page is
                    // destroyed.
                    __instance.StartCoroutine(AddTo(__instance));
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[SoloHUD] Gameplay page hook failed: {e.Message}");
                }
            }
        }

        [HarmonyPatch(typeof(MenuPageSettingsControls), "Start")]
        internal static class ControlsPagePatch
        {
            private static void Postfix(MenuPageSettingsControls __instance)
            {
                if (!Plugin.Ready || __instance == null || !Plugin.ShowInGameSettings.Value) return;
                try
                {
                    // The Controls page gets its rows from HudKeyRow.AddTo, run the same way.
                    __instance.StartCoroutine(HudKeyRow.AddTo(__instance));
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[SoloHUD] Controls page hook failed: {e.Message}");
                }
            }
        }
    }

    /// <summary>
    /// One live slider row. It keeps the row's caption, shows the label of the
    /// current step, and applies a step when the slider's position changes.
    /// </summary>
    internal sealed class HudSliderRow : MonoBehaviour
    {
        private MenuSlider _slider;
        private string _name;
        private string[] _labels;
        private Action<int> _write;
        /// <summary>
        /// Negative until the first LateUpdate, which tells the first frame apart from a real
        /// change.
        /// </summary>
        private int _shown = -1;

        public void Bind(MenuSlider slider, string name, string[] labels, Action<int> write)
        {
            _slider = slider;
            _name = name;
            _labels = labels;
            _write = write;
        }

        private void LateUpdate()
        {
            if (_slider == null || _labels == null) return;
            // The caption is set again whenever other code replaces it.
            if (_slider.elementNameText != null && _slider.elementNameText.text != _name)
                _slider.elementNameText.text = _name;
            // The slider position is clamped into the label range before it is used as an index.
            int current = Mathf.Clamp(_slider.currentValue, 0, _labels.Length - 1);
            // On the first frame the position is only recorded and the bar snapped into place, so
            // opening the page writes nothing to config.
            if (_shown < 0)
            {
                _shown = current;
                try { _slider.SetBarScaleInstant(); } catch { }
            }
            else if (current != _shown)
            {
                // Only a later change of position calls write; a failing write is logged and the
                // new position is still kept.
                _shown = current;
                try { _write(current); }
                catch (Exception e) { Plugin.Log.LogWarning($"[SoloHUD] '{_name}' failed to apply: {e.Message}"); }
            }

            // The step label is shown on both the segment text and its mask copy.
            string word = _labels[current];
            if (_slider.segmentText != null && _slider.segmentText.text != word) _slider.segmentText.text = word;
            if (_slider.segmentMaskText != null && _slider.segmentMaskText.text != word) _slider.segmentMaskText.text = word;
        }
    }

    /// <summary>
    /// One live two-option row. It keeps the row's caption on every label that is
    /// not one of the two option captions.
    /// </summary>
    internal sealed class HudToggleRow : MonoBehaviour
    {
        /// <summary>
        /// Starts empty, so LateUpdate before Bind does nothing.
        /// </summary>
        private TextMeshProUGUI[] _titles = new TextMeshProUGUI[0];
        private string _name;

        public void Bind(MenuTwoOptions two, string name)
        {
            _name = name;
            // Every label except the two option captions is treated as a title.
            _titles = two.GetComponentsInChildren<TextMeshProUGUI>(true)
                .Where(t => t != null && t != two.option1TextMesh && t != two.option2TextMesh)
                .ToArray();
            // Applies the caption at once instead of waiting for the next frame.
            LateUpdate();
        }

        private void LateUpdate()
        {
            foreach (TextMeshProUGUI title in _titles)
                if (title != null && title.text != _name) title.text = _name;
        }
    }
}
