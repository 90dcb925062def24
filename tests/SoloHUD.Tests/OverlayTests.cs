/*
 * Drives the overlay frame by frame through the test host. The tests cover attaching under the HUD
 * canvas once a font exists, the info panel values and monster roster and how the roster is cut,
 * the full-list and toggle keys, the dot radar and the live map, hiding while a menu or the map
 * tool is open, and the periodic state log with its error handling. Each test starts with
 * Host.Fresh, changes the level or a Plugin setting, steps frames, and then reads back text,
 * parts, dots or log lines.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace SoloHUD.Tests;

public class OverlayTests
{
    [Fact]
    public void OverlayAttachesUnderTheHudCanvasWithTheHaulFont()
    {
        Host.Fresh();
        Host.Frames(1);
        Assert.Same(HUDCanvas.instance.transform, Host.Overlay.transform.parent);
        Assert.Equal("HaulFont SDF", Host.Part<TextMeshProUGUI>("InfoText").font.name);
    }

    [Fact]
    public void OverlayWaitsForTheCanvasAndAFontAndWarnsEveryThreeSeconds()
    {
        Host.Fresh();
        Transform canvas = HUDCanvas.instance.transform;
        // With the canvas, HaulUI and the font all cleared, the overlay has nothing to attach to
        // and no font to copy.
        HUDCanvas.instance = null;
        TextMeshProUGUI haul = HaulUI.instance.GetComponent<TextMeshProUGUI>();
        TMP_FontAsset font = haul.font;
        haul.font = null;
        HaulUI.instance = null;
        // The warning comes once every three seconds, so four seconds give two.
        Host.Frames(240); // 4 s
        Assert.Equal(2, Host.Count("Overlay not built yet"));

        // HaulUI is back but its font is still null, so the build now stops at the font search.
        HaulUI.instance = haul.GetComponent<HaulUI>();
        Host.Frames(2);
        Assert.Equal(2, Host.Count("No TMP font found under the HUD yet; retrying."));
        // HUDCanvas.instance is still null here, yet the root still ends up under the saved canvas
        // transform.
        haul.font = font;
        Host.Frames(1);
        Assert.Contains("Overlay attached to 'HUDCanvas' (font: HaulFont SDF)", Host.Log.ToString());
        Assert.Contains(canvas.Cast<Transform>(), t => t.name == "SoloHUD_Root");
    }

    [Fact]
    public void InfoPanelShowsValuesAndTheSortedRoster()
    {
        Host.Fresh();
        // 2000 frames give 125 to 133 scans, one about every 15 or 16 frames, so 16 frames cover
        // at least one scan.
        Host.Frames(16);
        // The roster puts the highest D first. Still out is 8,000 minus the 3,000 in extract minus
        // the Clock's 800 in a cart, which gives 4,200.
        Assert.Equal(
            "Map Value  $8,000\nGoal $6,000   In extract $3,000\nStill out  $4,200  not in carts or extraction\n" +
            "This room  $2,000\nMonsters (4 types, 5 total)\n  [D3] Stalker x1 (1 active)\n  [D2] Crawler x1 (1 active)\n" +
            "  [D1] Imp x2 (1 active)\n  [D1] Wisp x1 (1 active)\n", Host.Text("InfoText"));

        Assert.False(Host.Part<RawImage>("InfoBg").enabled);  // opacity 0: no plate

        Plugin.PanelOpacity.Value = 0.5f;
        // With the three value lines off the panel starts at the Monsters header, and an opacity
        // of 0.5 turns the plate on at alpha 0.5.
        Plugin.ShowMapValue.Value = Plugin.ShowLooseValue.Value = Plugin.ShowRoomValue.Value = false;
        Plugin.ShowRadar.Value = false;
        Host.Frames(1);
        Assert.StartsWith("Monsters", Host.Text("InfoText"));
        Assert.Equal(0.5f, Host.Part<RawImage>("InfoBg").color.a);
        Assert.False(Host.Part<RawImage>("Radar").gameObject.activeSelf);
        Plugin.ShowInfoPanel.Value = false;
        Host.Frames(1);
        Assert.Null(Host.Text("InfoText"));
        Plugin.ShowInfoPanel.Value = true;
        RunManager.instance.levelCurrent = null; // back in the lobby
        Host.Frames(20);
        Assert.Null(Host.Text("InfoText"));
    }

    [Fact]
    public void MapValueAddsTheBankedCartAndStillOutLeavesOutCartedAndBankedValuables()
    {
        var level = Host.Fresh();
        // The banked 1,000 lifts Map Value from 8,000 to 9,000, and the Clock leaving its cart
        // lifts Still out from 4,200 to 5,000.
        SoloHost.CartDimension.BankedTotalMirror = 1000f;
        level.Valuables[1].physGrabObject.impactDetector.inCart = false;  // the Clock leaves the cart
        Host.Frames(16);
        Assert.Contains("Map Value  $9,000", Host.Text("InfoText"));
        Assert.Contains("Still out  $5,000", Host.Text("InfoText"));

        // Still out rises by 3,000, from 5,000 to 8,000, once the haul list is empty.
        level.Round.dollarHaulList.Clear();                              // the Painting is no longer banked
        Host.Frames(16);
        Assert.Contains("Still out  $8,000", Host.Text("InfoText"));
    }

    [Fact]
    public void RoomValueComesFromYourRoomsOrFromYourDeathHeadWhileDead()
    {
        var level = Host.Fresh();
        level.You.deadSet = true;
        Host.Frames(16);
        Assert.Contains("This room  $3,500", Host.Text("InfoText"));  // the Hall, where the head lies

        // With neither the head's room check nor any room of your own, the room value drops to 0.
        level.You.playerDeathHead.physGrabObject.roomVolumeCheck = null;
        level.You.RoomVolumeCheck.CurrentRooms.Clear();
        Host.Frames(16);
        Assert.Contains("This room  $0", Host.Text("InfoText"));
    }

    [Fact]
    public void RosterIsCutByMonsterListMaxLinesAndByTheHeightCap()
    {
        Host.Fresh();
        // Two roster lines keep Stalker and Crawler, and the other two types fold into the '+ 2
        // more' line.
        Plugin.MonsterListMaxLines.Value = 2;
        Host.Frames(16);
        string text = Host.Text("InfoText");
        Assert.Contains("Crawler", text);
        Assert.DoesNotContain("Imp", text);
        Assert.EndsWith("+ 2 more type(s)…", text);

        Plugin.MonsterListMaxLines.Value = 30;
        Plugin.PanelFontSize.Value = 40f;
        Plugin.PanelMaxHeightFraction.Value = 0.5f; // a cap of 0.5 * 1080 - 130 = 410: 9 lines of 40
        Host.Frames(1);
        // Nine lines fit: four value lines, the header, three roster lines and the '+ 1 more'
        // line, so the Wisp is cut.
        Assert.EndsWith("[D1] Imp x2 (1 active)\n  + 1 more type(s)…", Host.Text("InfoText"));
    }

    [Fact]
    public void HoldingTheMonsterListKeyShowsTheFullList()
    {
        var level = Host.Fresh();
        Host.Frames(16);
        level.Keyboard.Press(Key.R);
        Host.Frames(3);
        Assert.StartsWith("All Monsters — 4 types, 5 total\n[D3] Stalker x1", Host.Text("FullListText"));
        level.Keyboard.Release(Key.R);
        Host.Frames(1);
        Assert.Null(Host.Text("FullListText"));
    }

    [Fact]
    public void ToggleKeyFlipsTheOverlayOncePerPressAndNoneUnbindsIt()
    {
        var level = Host.Fresh();
        level.Keyboard.Press(Key.F1);
        Host.Frames(5);                           // held: flips once
        Assert.False(Host.Overlay.activeSelf);
        level.Keyboard.Release(Key.F1);
        Host.Frames(1);
        // Host.Press gives a full press and release, which turns the overlay back on.
        Host.Press(level, Key.F1);
        Assert.True(Host.Overlay.activeSelf);

        Plugin.ToggleKey.Value = Key.None;
        Host.Press(level, Key.F1);
        Assert.True(Host.Overlay.activeSelf);
    }

    [Fact]
    public void DotRadarTurnsWithTheCameraAndPinsFarDotsToTheRim()
    {
        var level = Host.Fresh();
        Plugin.UseGameMap.Value = false;
        // Each dot is given as "x,y r,g,b". The Crawler 100 m away lands at 60, and the Wisp at
        // (-42,42) is about 59.4 from the centre, so the rim is near 60 units.
        Host.Frames(16);
        // Facing +x: the Stalker ahead is up, the Imp behind down, the Crawler 100 m to the right on
        // the rim, the Wisp ahead-left pinned; you green at the centre, the other player blue.
        Assert.Equal(new[] { "0,0 0.3,1,0.4", "0,-15 1,0.9,0.2", "0,30 1,0.25,0.2", "60,0 1,0.6,0.1",
                             "-42,42 1,0.9,0.2", "0,0 0.3,1,0.4", "-15,0 0.35,0.8,1" }, Host.Dots());

        // Once you are dead, your centre dot changes from green to 1,0.35,0.35.
        Plugin.RadarRotateWithCamera.Value = false;
        level.You.deadSet = true;
        level.Other.isDisabled = true;
        Host.Frames(16);
        // Around your death head at (5, 0, -30), world axes up and right; the other player is gone.
        Assert.Equal(new[] { "0,0 1,0.35,0.35", "-22,45 1,0.9,0.2", "22,45 1,0.25,0.2", "-4,-60 1,0.6,0.1",
                             "23,55 1,0.9,0.2", "-8,45 0.6,0.6,0.6" }, Host.Dots());
    }

    [Fact]
    public void LiveMapShowsTheDisplayTextureThroughItsMaterialWithMonstersAtTheirMapPositions()
    {
        var level = Host.Fresh();
        // The map starts inactive, and within 80 frames the overlay turns it on and shows its
        // display texture.
        level.Map.Active = false;
        Host.Frames(80);
        RawImage map = Host.Part<RawImage>("MapRender");
        Assert.True(level.Map.Active);
        Assert.Equal("MapDisplayTexture", map.texture.name);
        Assert.Equal(new Vector2(120f, 60f), map.rectTransform.sizeDelta);
        // The image draws through a copy of the map display material, and turning UseMapScreenLook
        // off removes it.
        Assert.Equal("MapDisplay(Clone)", map.material.name);
        // The Crawler, off the map, is dropped.
        Assert.Equal(new[] { "-15,0 1,0.9,0.2", "30,0 1,0.25,0.2", "45,22 1,0.9,0.2" }, Host.Dots());

        Plugin.UseMapScreenLook.Value = false;
        Host.Frames(1);
        Assert.Null(map.material);
    }

    [Fact]
    public void MapTextureIsSearchedInTheSceneAndFallsBackToTheMapCamerasTarget()
    {
        var level = Host.Fresh();
        // With no controller instance, no mesh material and a display material without _MapTex,
        // only the map camera is left as a source.
        MapToolController.instance = null;
        level.MapTool.DisplayMesh.sharedMaterial = null;
        var noTarget = new Material(new Shader("Hidden/MapScreen")) { name = "Bare" };
        level.MapTool.DisplayMaterial = noTarget;
        level.MapCamera.transform.SetParent(null, true);   // not under the map: found by its name
        Host.Frames(80);
        Assert.Equal("MapCameraTarget", Host.Part<RawImage>("MapRender").texture.name);

        // A texture set on _MapTex later is picked up within 61 frames, one retry second, and
        // replaces the camera target.
        noTarget.SetTexture("_MapTex", new RenderTexture(64, 64, 0) { name = "Late" });
        Host.Frames(61);                                   // retried each second
        Assert.Equal("Late", Host.Part<RawImage>("MapRender").texture.name);
        Assert.Contains("Map device found by search", Host.Log.ToString());
    }

    [Fact]
    public void OverlayHidesWhileAMenuPageOrTheMapToolIsOpen()
    {
        var level = Host.Fresh();
        // The map tool hides the overlay only while HideWhileMapOpen is on, while any current menu
        // page hides it either way.
        level.MapTool.Active = true;
        Host.Frames(1);
        Assert.False(Host.Overlay.activeSelf);
        Plugin.HideWhileMapOpen.Value = false;
        Host.Frames(1);
        Assert.True(Host.Overlay.activeSelf);
        level.Menus.currentMenuPage = level.Menus.gameObject.AddComponent<MenuPage>();
        Host.Frames(1);
        Assert.False(Host.Overlay.activeSelf);
    }

    [Fact]
    public void StateLineEverySixtyScansAFailingScanIsRecordedAndAThrowingTickIsLoggedOnce()
    {
        Host.Fresh();
        Host.Frames(2000);                                 // 125 to 133 scans
        // 125 to 133 scans at one state line per 60 scans give two or three lines, depending on
        // where the first falls.
        Assert.InRange(Host.Count("[SoloHUD] state: InLevel=True value=$8,000 valuables=5 monsterTypes=4"), 2, 3);

        // Without levels the in-level check fails: the state line shows InLevel=False with a
        // RunIsLevel error and the last value, and the overlay stays up.
        RunManager.instance.levels = null;
        Host.Frames(1000);
        Assert.Contains("state: InLevel=False value=$8,000", Host.Log.ToString());
        Assert.Contains("err=RunIsLevel: ", Host.Log.ToString());
        Assert.True(Host.Overlay.activeSelf);

        // An unknown key makes the tick throw, and over ten frames this is logged once.
        Plugin.ToggleKey.Value = (Key)999;                  // no such key on the keyboard
        Host.Frames(10);
        Assert.Equal(1, Host.Count("tick threw InvalidOperationException"));
    }
}
