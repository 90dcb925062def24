// The start: loads SoloHUD into a small level of the game, runs frames through the game's patched
// Update methods, presses keys, opens the settings pages and clicks their rows, and prints what the
// overlay and the rows show after each step.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using SoloHUD;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

string root = Path.Combine(AppContext.BaseDirectory, "BepInEx");
string lang = Path.Combine(AppContext.BaseDirectory, "lang");
foreach (string dir in new[] { root, lang })
    if (Directory.Exists(dir)) Directory.Delete(dir, true); // a fresh install on each run
// The player has switched on WriteTranslationList in the config file before starting the game.
Directory.CreateDirectory(Path.Combine(root, "config"));
// Written before the plug-in loads, because the config file reads existing entries only in its
// constructor. The line lands in the General section.
File.WriteAllText(Path.Combine(root, "config", Plugin.Guid + ".cfg"), "[General]\nWriteTranslationList = true\n");
// The plug-in loads before the level exists.
ExampleLevel.LoadPlugin(root);
var level = new ExampleLevel();

// 90 frames at the default 1/60 second each advance the clock by 1.5 seconds.
Step(90, "Level loaded: the overlay attaches and the live map fills the minimap");
// Each Press takes two frames: one with the key down, which is printed, and one after release,
// which is not.
Press(Key.R, "Holding R");
Step(2, "R released");
Press(Key.F1, "F1 pressed");
Press(Key.F1, "F1 pressed again");
// Setting Value saves the config file at once.
Plugin.UseGameMap.Value = false;
Step(20, "UseGameMap off: the dot radar, turned with the camera");
// The tool is up for two frames only and is put away again before the menus open.
level.MapTool.Active = true;
Step(2, "The map tool is up");
level.MapTool.Active = false;

GameObject page = level.OpenSettingsPage(DataDirector.SettingType.Gameplay);
// Start on the page's behaviours runs in the first of these frames.
Step(3, "The Gameplay settings page is open");
Rows(page);
// Clicks act at once. The Step that follows prints their effect.
Click(page, "HUD Minimap Size", "Increase");
Click(page, "HUD Minimap", "Option2");
Step(2, "Clicked Minimap Size '>' and Minimap 'OFF'");
Rows(page);
Console.WriteLine($"Entries: SizePixels={Plugin.RadarSize.Value} ShowRadar={Plugin.ShowRadar.Value}");
string config = Path.Combine(root, "config", Plugin.Guid + ".cfg");
// Read back from disk to show that the clicks were saved; each entry is written as "Key = value".
Console.WriteLine("Config file: " + string.Join(", ", File.ReadAllLines(config).Where(l => l.StartsWith("SizePixels") || l.StartsWith("ShowRadar"))));
level.ClosePage(page);

page = level.OpenControlsPage();
Step(4, "The Controls page is open");
Rows(page);
Click(page, "SoloHUD Show/Hide", "KeyButton");
Step(10, "Clicked SoloHUD Show/Hide");
Rows(page);
Press(Key.F2, "F2 pressed while capturing");
Rows(page);
Click(page, "SoloHUD Monster List", "KeyButton");
Step(10, "Clicked SoloHUD Monster List");
Press(Key.Escape, "Escape pressed: cancelled");
Rows(page);
Click(page, "SoloHUD Monster List", "KeyButton");
Step(10, "Clicked SoloHUD Monster List");
Press(Key.Backspace, "Backspace pressed: cleared");
Rows(page);
Console.WriteLine($"Entries: ToggleKey={Plugin.ToggleKey.Value} MonsterListKey={Plugin.MonsterListKey.Value}");
level.ClosePage(page);
// Sent twice after the page is destroyed, so the key arrives with no settings page open.
Press(Key.F2, "Page closed; F2 pressed");
Press(Key.F2, "F2 pressed again");

// A translator picks German and gives some of its lines; the rest stay English.
File.WriteAllText(Path.Combine(lang, "German.txt"),
    "# SoloHUD, German\nMap Value=Kartenwert\nStill out=Noch draußen\nMonsters ({0} types, {1} total)=Monster ({0} Arten, {1} gesamt)\n");
// The German file is already written when language.txt names German; 70 frames then pass.
File.WriteAllText(Path.Combine(lang, "language.txt"), "German\n");
Step(70, "lang/language.txt names German");
// _english.txt is read twice, and indexing [0] throws when the file is empty.
Console.WriteLine($"lang/_english.txt lists {File.ReadAllLines(Path.Combine(lang, "_english.txt")).Length} lines shown, e.g. " +
                  File.ReadAllLines(Path.Combine(lang, "_english.txt"))[0]);
// Ends the top-level statements. The local functions below are called only from above.
return;

void Press(Key key, string title)
{
    level.Keyboard.Press(key);
    Step(1, title);
    level.Keyboard.Release(key);
    // The release frame runs but is not printed.
    Engine.Frame();
}

void Step(int frames, string title)
{
    // Frames run first; the overlay is then printed as it stands after them.
    for (int i = 0; i < frames; i++) Engine.Frame();
    Console.WriteLine($"--- {title}");
    // The search includes inactive objects, so a hidden overlay is found and reported as hidden
    // rather than missed.
    Transform overlay = HUDCanvas.instance.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "SoloHUD_Root");
    if (overlay == null || !overlay.gameObject.activeInHierarchy)
    {
        Console.WriteLine("    (overlay hidden)");
        return;
    }
    // Rich-text tags are stripped and each further line is indented to match.
    foreach (TextMeshProUGUI text in overlay.GetComponentsInChildren<TextMeshProUGUI>())
        Console.WriteLine("    " + Plain(text.text).Replace("\n", "\n    "));
    // Disabled images are skipped, and only the minimap and the radar dots print, picked by object
    // name.
    foreach (RawImage image in overlay.GetComponentsInChildren<RawImage>().Where(i => i.enabled))
    {
        if (image.name == "MapRender")
            Console.WriteLine($"    minimap: texture '{image.texture.name}' {image.rectTransform.sizeDelta}, material '{image.material?.name ?? "none"}'");
        else if (image.name is "Dot" or "You")
            Console.WriteLine($"    {image.name} at {image.rectTransform.anchoredPosition} {image.color}");
    }
}

// Each row this mod added to the page: its caption and the value it shows.
void Rows(GameObject page)
{
    foreach (Transform row in ExampleLevel.HudRows(page))
    {
        var slider = row.GetComponent<MenuSlider>();
        var two = row.GetComponent<MenuTwoOptions>();
        var big = row.GetComponent<MenuBigButton>();
        // The shown value depends on the row kind. For two options, selectedOption 1 means the
        // first text, and any other value, including 0 before Start, means the second.
        string value = slider != null ? slider.segmentText.text
            : two != null ? (two.selectedOption == 1 ? two.option1TextMesh : two.option2TextMesh).text
            : big != null ? big.menuButton.buttonText.text : "";
        Console.WriteLine($"    row: {Plain(ExampleLevel.Caption(row))} {value}");
    }
}

void Click(GameObject page, string caption, string button) => ExampleLevel.Click(ExampleLevel.HudRow(page, caption), button);

// Removes everything from a < to the next >, so "<b>$3,000</b>" prints as "$3,000". A lone <
// followed later by a > also loses the text between them.
static string Plain(string text) => Regex.Replace(text, "<[^>]*>", "");
