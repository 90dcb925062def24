/*
 * Exercises the in-game settings rows the plugin adds to the game's Gameplay and Controls pages,
 * driving a test level with `Host` and reading rows back through `ExampleLevel`. Tests check which
 * pages get rows and when, how slider steps and two-option toggles map to plugin config entries
 * and the saved config file, and how key rows capture, cancel or clear a binding. Each test starts
 * from `Host.Fresh()` and advances frames before asserting, because rows only appear a couple of
 * frames after a page opens.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace SoloHUD.Tests;

public class SettingsTests
{
    /// <summary>
    /// These wrappers keep the assertions short, and all row lookup and clicking goes through
    /// `ExampleLevel`.
    /// </summary>
    private static Transform[] Rows(GameObject page) => ExampleLevel.HudRows(page);
    private static string Caption(Transform row) => ExampleLevel.Caption(row);
    private static Transform Row(GameObject page, string caption) => ExampleLevel.HudRow(page, caption);
    private static void Click(Transform row, string button) => ExampleLevel.Click(row, button);

    [Fact]
    public void GameplayPageGetsTheHudHeadingsToggleAndSliderRowsOnce()
    {
        var level = Host.Fresh();
        GameObject page = level.OpenSettingsPage(DataDirector.SettingType.Gameplay);
        Host.Frames(1);
        // The rows are still absent after the first frame, so every test waits at least two frames
        // before looking for them.
        Assert.Empty(Rows(page));                          // one frame after the page starts
        Host.Frames(1);
        // Of these 17 captions, the "SOLOHUD" title and the two dashed headings are not settings,
        // which leaves the 14 rows counted in the log line below.
        Assert.Equal(new[] { "SOLOHUD", "— Info Panel —", "HUD Info Panel", "HUD Map Value", "HUD Still Out Value",
            "HUD Room Value", "HUD Monster List", "HUD Monster Lines", "HUD Panel Text Size", "HUD Panel Background",
            "— Minimap —", "HUD Minimap", "HUD Minimap Size", "HUD Minimap Range", "HUD Minimap Real Map",
            "HUD Minimap Screen Look", "HUD Hide With Tab Map" }, Rows(page).Select(Caption));
        Assert.Equal("8", Row(page, "HUD Monster Lines").GetComponent<MenuSlider>().segmentText.text);
        // In these toggles, option 1 stands for on and option 2 for off, as the Real Map test
        // below shows.
        Assert.Equal(1, Row(page, "HUD Minimap").GetComponent<MenuTwoOptions>().selectedOption);
        Assert.Contains("[SoloHUD] Added 14 row(s) to the game's Gameplay settings.", Host.Log.ToString());

        // Running the page's non-public `Start` a second time must not duplicate rows, so the
        // count stays at 17.
        typeof(MenuPageSettingsPage).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(page.GetComponent<MenuPageSettingsPage>(), null);
        Host.Frames(2);
        Assert.Equal(17, Rows(page).Length);
    }

    [Fact]
    public void OtherPagesAndShowInGameSettingsOffGetNoRows()
    {
        var level = Host.Fresh();
        GameObject graphics = level.OpenSettingsPage(DataDirector.SettingType.Graphics);
        // The Graphics page stays empty even after three frames, so only the Gameplay page is
        // extended.
        Host.Frames(3);
        Assert.Empty(Rows(graphics));

        // Turning this entry off suppresses rows on both the Gameplay and the Controls page.
        Plugin.ShowInGameSettings.Value = false;
        GameObject gameplay = level.OpenSettingsPage(DataDirector.SettingType.Gameplay);
        GameObject controls = level.OpenControlsPage();
        Host.Frames(3);
        Assert.Empty(Rows(gameplay));
        Assert.Empty(Rows(controls));
    }

    [Fact]
    public void SliderStepsMapToTheirEntriesBothWays()
    {
        var level = Host.Fresh();
        // The entry is set before the page opens, so the slider shows the stored value instead of
        // a default.
        Plugin.PanelOpacity.Value = 0.35f;
        GameObject page = level.OpenSettingsPage(DataDirector.SettingType.Gameplay);
        Host.Frames(3);
        MenuSlider size = Row(page, "HUD Minimap Size").GetComponent<MenuSlider>();
        MenuSlider background = Row(page, "HUD Panel Background").GetComponent<MenuSlider>();
        Assert.Equal(3, size.currentValue);
        Assert.Equal("120", size.segmentText.text);
        Assert.Equal("40%", background.segmentText.text);   // 3.5 rounds to even
        Assert.Equal(0.35f, Plugin.PanelOpacity.Value);     // opening the page writes nothing back

        // One step up moves the size from 120 to 140, and one step down moves the background from
        // 0.35 to 0.3. Both values reach the entries after a frame, and the file check proves they
        // are saved to disk.
        Click(size.transform, "Increase");
        Click(background.transform, "Decrease");
        Host.Frames(1);
        Assert.Equal(140f, Plugin.RadarSize.Value);
        Assert.Equal(0.3f, Plugin.PanelOpacity.Value);
        Assert.Equal("140", size.segmentText.text);
        Assert.Contains("SizePixels = 140", File.ReadAllText(Host.ConfigPath));
    }

    [Fact]
    public void ToggleRowsFetchAndWriteTheirEntryAndTheGamesOwnListenersStayOff()
    {
        var level = Host.Fresh();
        Plugin.UseGameMap.Value = false;
        GameObject page = level.OpenSettingsPage(DataDirector.SettingType.Gameplay);
        Host.Frames(3);
        Transform realMap = Row(page, "HUD Minimap Real Map");
        // Option 2 reflects the false value stored before the page opened.
        Assert.Equal(2, realMap.GetComponent<MenuTwoOptions>().selectedOption);

        Click(realMap, "Option1");
        // The slider click is included so the sound count below covers both kinds of cloned row.
        Click(Row(page, "HUD Minimap Size"), "Increase");
        Assert.True(Plugin.UseGameMap.Value);
        Assert.Contains("UseGameMap = true", File.ReadAllText(Host.ConfigPath));
        Assert.Equal(0, level.Sound.Played);                // the clones' click sound is switched off

        Click(page.GetComponentInChildren<MenuTwoOptions>().transform, "Option1");
        Assert.Equal(1, level.Sound.Played);                // the game's own row still plays it
    }

    [Fact]
    public void ControlsPageKeyRowsCaptureTheNextKey()
    {
        var level = Host.Fresh();
        GameObject page = level.OpenControlsPage();
        Host.Frames(4);
        Assert.Equal(new[] { "SOLOHUD", "SoloHUD Show/Hide", "SoloHUD Monster List" }, Rows(page).Select(Caption));
        // Index 1 skips the "SOLOHUD" heading row.
        Transform toggle = Rows(page)[1];
        TextMeshProUGUI key = toggle.GetComponent<MenuBigButton>().menuButton.buttonText;
        Assert.Equal("F1", key.text);

        Click(toggle, "KeyButton");
        Host.Frames(1);
        // "..." shows the row is waiting for a key press.
        Assert.Equal("...", key.text);
        Host.Frames(10);
        Host.Press(level, Key.G);
        Assert.Equal(Key.G, Plugin.ToggleKey.Value);
        Assert.Equal("G", key.text);

        // After the page closes, the new key is live: the first G hides the overlay and the second
        // shows it again.
        level.ClosePage(page);
        Host.Press(level, Key.G);
        Assert.False(Host.Overlay.activeSelf);
        Host.Press(level, Key.G);
        Assert.True(Host.Overlay.activeSelf);
    }

    [Fact]
    public void EscapeKeepsTheOldKeyAndBackspaceOrDeleteClearIt()
    {
        var level = Host.Fresh();
        GameObject page = level.OpenControlsPage();
        Host.Frames(4);
        Transform toggle = Rows(page)[1];
        Transform list = Rows(page)[2];
        // The key is pressed ten frames after the click that starts capture.
        void Capture(Transform row, Key press)
        {
            Click(row, "KeyButton");
            Host.Frames(10);
            Host.Press(level, press);
        }

        // Escape cancels the capture, so F1 stays bound.
        Capture(toggle, Key.Escape);
        Assert.Equal(Key.F1, Plugin.ToggleKey.Value);
        Capture(list, Key.Delete);
        Capture(toggle, Key.Backspace);
        Assert.Equal(Key.None, Plugin.ToggleKey.Value);
        Assert.Equal(Key.None, Plugin.MonsterListKey.Value);
        // A cleared binding is shown as "OFF".
        Assert.Equal("OFF", toggle.GetComponent<MenuBigButton>().menuButton.buttonText.text);

        level.ClosePage(page);
        // F1 is no longer bound, so pressing it leaves the overlay visible.
        Host.Press(level, Key.F1);
        Assert.True(Host.Overlay.activeSelf);
    }
}
