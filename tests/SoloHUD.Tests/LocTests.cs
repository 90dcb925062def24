/*
 * Tests how Loc reads language files. A picked language translates the info panel and the settings
 * rows. English keys are written once each to _english.txt. File lines are parsed with comments,
 * blank lines and the first '=' handled. A missing file gives one warning and English text.
 */
using System.IO;
using System.Linq;
using SoloShared;
using UnityEngine;
using Xunit;

namespace SoloHUD.Tests;

public class LocTests
{
    /// <summary>Writes the language files, runs past the once-a-second reload, and undoes them after.</summary>
    private static void WithLanguage(string language, string lines, System.Action check)
    {
        Directory.CreateDirectory(Host.Lang);
        string file = Path.Combine(Host.Lang, language + ".txt");
        try
        {
            // A null lines argument writes no language file, so language.txt names a language that
            // has no file, as the Klingon test needs.
            if (lines != null) File.WriteAllText(file, lines);
            File.WriteAllText(Path.Combine(Host.Lang, "language.txt"), language + "\n");
            // Stepping 1.1 s passes the once-a-second reload, and Loc.Tick with the current
            // unscaled time reads the new files before check runs.
            Engine.Frame(1.1f);
            Loc.Tick(Time.unscaledTime);
            check();
        }
        finally
        {
            File.Delete(file);
            File.Delete(Path.Combine(Host.Lang, "language.txt"));
            Engine.Frame(1.1f);
            Loc.Tick(Time.unscaledTime);
        }
    }

    [Fact]
    public void PickedLanguageTranslatesThePanelAndSettingsRowsAndEnglishLinesAreListedOnce()
    {
        var level = Host.Fresh();
        WithLanguage("German", "Map Value=Kartenwert\nMonsters ({0} types, {1} total)=Monster ({0} Arten, {1} gesamt)\nMinimap=Minikarte\n", () =>
        {
            Host.Frames(2);
            string text = Host.Text("InfoText");
            Assert.StartsWith("Kartenwert  $8,000", text);
            Assert.Contains("Monster (4 Arten, 5 gesamt)", text);
            Assert.Contains("Still out  $4,200", text);
            GameObject page = level.OpenSettingsPage(DataDirector.SettingType.Gameplay);
            Host.Frames(3);
            // The row shows as HUD Minikarte, so only the Minimap part of the row name is
            // translated.
            Assert.Contains(page.GetComponentsInChildren<MenuTwoOptions>(), t => t.settingName == "HUD Minikarte");
            Assert.Contains("Loaded 3 German line(s).", Host.Log.ToString());
        });
        // This file is read after the language is removed, and each English key used appears in it
        // once, as key=key.
        string[] listed = File.ReadAllLines(Path.Combine(Host.Lang, "_english.txt"));
        Assert.Single(listed, "Map Value=Map Value");
        Assert.Single(listed, "Hide With Tab Map=Hide With Tab Map");
        Assert.Single(listed, "({0} active)=({0} active)");
    }

    [Fact]
    public void LanguageFileSkipsCommentsAndBlankLinesAndSplitsAtTheFirstEquals()
    {
        Host.Fresh();
        WithLanguage("Test", "# Goal=Ziel\n\n   \nGoal =Tor\nIn extract=Im = Abzug\n", () =>
        {
            // '# Goal=Ziel' is a comment, and 'Goal =Tor' keeps the space in its key, so plain
            // Goal has no translation and comes back unchanged.
            Assert.Equal("Goal", Loc.T("Goal"));
            Assert.Equal("Tor", Loc.T("Goal "));
            // Only the first '=' splits the line, so the rest, with its own '=', is the
            // translation.
            Assert.Equal("Im = Abzug", Loc.T("In extract"));
            Assert.Equal("# Goal", Loc.T("# Goal"));
        });
    }

    [Fact]
    public void MissingLanguageFileIsReportedOnceAndShowsEnglish()
    {
        Host.Fresh();
        WithLanguage("Klingon", null, () =>
        {
            // At 60 frames a second, 130 frames pass two more reloads that still find no file, yet
            // the warning is logged only once.
            Host.Frames(130);
            Assert.Equal("Map Value", Loc.T("Map Value"));
            Assert.Equal(1, Host.Count("[Warning:SoloHUD] [SoloHUD] Language file lang/Klingon.txt not found; showing English."));
        });
    }
}
