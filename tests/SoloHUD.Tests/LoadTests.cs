/*
 * Checks start-up: 22 settings are read, one edit clamped and another honoured, the plugin is
 * ready, the overlay still builds without RenderTextureMain, and all four patches are logged.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace SoloHUD.Tests;

public class LoadTests
{
    [Fact]
    public void AwakeBindsEveryEntryPatchesFourMethodsAndTheRoundDirectorDrivesTheHud()
    {
        string config = Host.LoadedConfig;
        Assert.Equal(22, config.Split('\n').Count(l => !l.StartsWith("#") && l.Contains(" = ")));
        Assert.Contains("MonsterListMaxLines = 30", config);   // 99 edited in, clamped
        Assert.Contains("WriteTranslationList = true", config); // the edited value is what was read
        Assert.Contains("ToggleKey = F1", config);
        Assert.True(Plugin.Ready);

        Host.Fresh();
        // With RenderTextureMain gone its patched Update cannot run, so the overlay built on the
        // next frame comes from the RoundDirector patch.
        Object.DestroyImmediate(Object.FindObjectsOfType<RenderTextureMain>()[0].gameObject);
        Host.Frames(1);
        Assert.NotNull(Host.Overlay);

        string log = Host.LoadedLog;
        foreach (string m in new[] { "RenderTextureMain.Update", "RoundDirector.Update", "MenuPageSettingsPage.Start", "MenuPageSettingsControls.Start" })
            Assert.Contains("[Info   :SoloHUD] [SoloHUD] patched: " + m, log);
        Assert.Contains("SoloHUD v1.14.1 loaded; Harmony applied 4 patches.", log);
    }
}
