/*
 * Registers a BepInEx plugin that, on load, binds every overlay setting to the config file, sets
 * up translations, and then applies all Harmony patches in the assembly, logging each patched
 * method. Other code reads the static config entries and Log, so they must be assigned before
 * anything else runs; Ready is set only once binding and translation setup are done. Two postfixes
 * hand the Update of RenderTextureMain and of RoundDirector to HudController.Tick, so the HUD runs
 * from the game's own frame loop. When both objects update in the same frame, Tick is called
 * twice.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine.InputSystem;

namespace SoloHUD;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Serves as both the BepInEx plugin id and the Harmony instance id in Awake.
    /// </summary>
    public const string Guid = "com.solo.repo.solohud";
    public const string Name = "SoloHUD";
    public const string Version = "1.14.1";

    /// <summary>
    /// Assigned in Awake, so it is null until this plugin has loaded.
    /// </summary>
    internal static ManualLogSource Log;
    /// <summary>
    /// Becomes true only after every entry is bound and Loc.Init has run, and before any patch is
    /// applied.
    /// </summary>
    internal static bool Ready;
    internal static Plugin Instance;

    // Values are Unity Input System Key names.
    internal static ConfigEntry<Key> ToggleKey;
    /// <summary>
    /// Both keys can be rebound at runtime from rows added to the game's Controls page; Key.None
    /// means the key is switched off.
    /// </summary>
    internal static ConfigEntry<Key> MonsterListKey;

    internal static ConfigEntry<bool> HideWhileMapOpen;
    internal static ConfigEntry<bool> ShowInfoPanel;
    internal static ConfigEntry<bool> ShowRadar;
    internal static ConfigEntry<float> RadarRange;      // world distance mapped to the radar edge
    internal static ConfigEntry<float> RadarSize;       // minimap size in pixels (1080p reference)
    internal static ConfigEntry<bool> RadarRotateWithCamera;
    internal static ConfigEntry<bool> UseGameMap;       // radar = the game's own map render
    /// <summary>
    /// AcceptableValueRange keeps this between 0 and 1, which matches the opacity range.
    /// </summary>
    internal static ConfigEntry<float> PanelOpacity;
    internal static ConfigEntry<float> PanelOffsetX;
    internal static ConfigEntry<float> PanelOffsetY;
    internal static ConfigEntry<bool> UseMapScreenLook;
    /// <summary>
    /// Limited to 1–30 by its range, so the panel always lists at least one monster type before
    /// collapsing to '+N more'.
    /// </summary>
    internal static ConfigEntry<int> MonsterListMaxLines;
    internal static ConfigEntry<float> PanelFontSize;
    internal static ConfigEntry<float> PanelMaxHeightFraction;
    internal static ConfigEntry<bool> ShowMapValue;
    internal static ConfigEntry<bool> ShowLooseValue;
    internal static ConfigEntry<bool> ShowRoomValue;
    internal static ConfigEntry<bool> ShowMonsterList;
    internal static ConfigEntry<bool> ShowInGameSettings;

    /// <summary>
    /// Read only once, when its value is passed to Loc.Init during Awake.
    /// </summary>
    internal static ConfigEntry<bool> DumpTranslationList;

    /// <summary>
    /// Order matters here: Log and the config entries are set first, then translations, then Ready,
    /// and the patches last, so no hook can fire before its settings exist.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        Log = Logger;

        // The section and key strings are the names stored in the config file, so renaming them
        // turns a saved user value back into its default.
        ToggleKey        = Config.Bind("General", "ToggleKey", Key.F1,
            "Key to show/hide the whole overlay (Unity Input System key name). None switches it off. Also rebindable from the " +
            "game's Controls settings.");
        MonsterListKey = Config.Bind("General", "MonsterListKey", Key.R,
            "Hold this key to show the FULL monster list (every type, uncapped), like a stat screen. None switches it off. " +
            "Also rebindable from the game's Controls settings.");

        // Hidden while the map is open so nothing covers the game's upgrade/stat screen.
        HideWhileMapOpen = Config.Bind("General", "HideWhileMapOpen", true,
            "Hide the overlay while you hold the map (Tab), so it doesn't cover the game's upgrade/stat screen.");
        ShowInfoPanel    = Config.Bind("General", "ShowInfoPanel",    true, "Show the top-left info panel (map value + monster roster).");
        ShowRadar        = Config.Bind("General", "ShowRadar",        true, "Show the radar with live monster and player positions.");

        // A ConfigDescription with an AcceptableValueRange is used instead of a plain description
        // string, so that out-of-range values are limited.
        PanelOpacity = Config.Bind("General", "PanelOpacity", 0f,
            new ConfigDescription("Darkness of the plate behind the info panel. 0 = fully transparent (text only).",
                new AcceptableValueRange<float>(0f, 1f)));

        PanelOffsetX = Config.Bind("General", "PanelOffsetX", 16f, "Info panel distance from the left edge, in pixels.");
        PanelOffsetY = Config.Bind("General", "PanelOffsetY", 130f,
            "Info panel distance from the bottom edge. The default clears the game's mission text.");

        MonsterListMaxLines = Config.Bind("General", "MonsterListMaxLines", 8,
            new ConfigDescription("Max monster TYPES listed in the panel before it collapses to '+N more'. The panel also auto-shrinks this further if " +
                "needed to stay off the top HUD.",
                new AcceptableValueRange<int>(1, 30)));

        PanelFontSize = Config.Bind("General", "PanelFontSize", 14f,
            new ConfigDescription("Font size of the info panel. Lower = more compact / more monsters fit.",
                new AcceptableValueRange<float>(6f, 40f)));

        PanelMaxHeightFraction = Config.Bind("General", "PanelMaxHeightFraction", 0.55f,
            new ConfigDescription("Tallest the info panel may grow, as a fraction of screen height. Stops it from reaching the game's health/energy HUD in " +
                "the top-left; excess monsters collapse to '+N more'.",
                new AcceptableValueRange<float>(0.2f, 0.95f)));

        ShowMapValue   = Config.Bind("Values", "ShowMapValue",   true, "Show the total value of every valuable in the level, carts and extractions included.");
        ShowLooseValue = Config.Bind("Values", "ShowLooseValue", true, "Show the value still out there to collect: valuables not riding in a cart and not already in an extraction point.");
        ShowRoomValue  = Config.Bind("Values", "ShowRoomValue",  true, "Show the value of the valuables in the room you are standing in.");
        ShowMonsterList = Config.Bind("General", "ShowMonsterList", true,
            "Show the monster roster in the info panel. The full list on the hold key works either way.");

        ShowInGameSettings = Config.Bind("General", "ShowInGameSettings", true,
            "Add SoloHUD's settings to the game's own Gameplay settings page, and its two keys to the Controls page, so " +
            "everything can be changed without leaving the game.");

        RadarRange  = Config.Bind("Radar", "RangeMeters", 40f, "World distance from you that the radar edge represents. Lower = more zoomed in.");
        RadarSize   = Config.Bind("Radar", "SizePixels", 120f, "Minimap size in pixels (at 1080p reference scale). Applies live, no restart needed.");
        RadarRotateWithCamera = Config.Bind("Radar", "RotateWithCamera", true, "Only used by the fallback dot radar: if true, 'up' is the direction you're facing.");
        UseGameMap = Config.Bind("Radar", "UseGameMap", true,
            "Show the real Tab map in the minimap by keeping the game's map render alive. Set false to fall back to the simple dot radar.");

        UseMapScreenLook = Config.Bind("Radar", "UseMapScreenLook", true,
            "Draw the minimap through the map device's own screen shader, so it gets the same green CRT tint and scanlines. " +
            "Set false if the minimap renders wrong.");

        // The file key is "WriteTranslationList", not the field name, and that key is the one
        // users set.
        DumpTranslationList = Config.Bind("General", "WriteTranslationList", false,
            "Write every line this mod shows to lang/_english.txt as you play, ready to be copied into a new language file. For translating; off otherwise.");

        // Set up translations for every line the mod shows.
        SoloShared.Loc.Init(Name, Info.Location, m => Log.LogInfo(m), m => Log.LogWarning(m),
                            DumpTranslationList.Value);

        Ready = true;

        // Using the Guid as the instance id ties the patches listed below to this plugin alone.
        var harmony = new Harmony(Guid);
        harmony.PatchAll(typeof(Plugin).Assembly);

        // Verify the patch methods were actually applied.
        int applied = 0;
        // GetPatchedMethods yields each method patched by this Harmony instance, so applied counts
        // methods, not individual prefixes or postfixes.
        foreach (var m in harmony.GetPatchedMethods())
        {
            applied++;
            Log.LogInfo("[SoloHUD] patched: " + m.DeclaringType?.Name + "." + m.Name);
        }
        Log.LogInfo($"{Name} v{Version} loaded; Harmony applied {applied} patches.");
        // Zero means neither Update hook exists, so HudController.Tick is never called and the
        // overlay never draws.
        if (applied == 0)
            Log.LogError("[SoloHUD] PatchAll applied ZERO patches — hooks will never fire!");
    }
}

/// <summary>
/// The target method is named by string, so if the game renames Update, this patch is not applied.
/// </summary>
[HarmonyPatch(typeof(RenderTextureMain), "Update")]
internal static class RenderTextureMainUpdatePatch
{
    /// <summary>
    /// Runs after the game's own Update, so Tick sees the state from that frame.
    /// </summary>
    static void Postfix() => HudController.Tick();
}

// The HUD also ticks from RoundDirector's Update.
[HarmonyPatch(typeof(RoundDirector), "Update")]
internal static class RoundDirectorUpdatePatch
{
    /// <summary>
    /// This is a second entry point into the same Tick as the RenderTextureMain postfix.
    /// </summary>
    static void Postfix() => HudController.Tick();
}
