// The host's part: loads SoloHUD the way BepInEx does, and builds a small level of the game and its
// settings pages through the stand-ins in stubs/.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Example;

/// <summary>The game's click sound, which every menu button plays.</summary>
public sealed class ClickSound : MonoBehaviour
{
    /// <summary>
    /// Counts calls to Play. Every button made by Button below wires Play after its own action, so
    /// each click adds exactly one.
    /// </summary>
    public int Played;
    public void Play() => Played++;
}

/// <summary>
/// A level as the game builds one: the HUD canvas, you and a second player, monsters, valuables,
/// the round's goal, the map with its camera, the map tool, a main camera turned 90 degrees (facing
/// +x) and a keyboard.
/// </summary>
public sealed class ExampleLevel
{
    /// <summary>
    /// The constructor installs this as Keyboard.current, so every key read sees the presses the
    /// host makes through this field.
    /// </summary>
    public readonly Keyboard Keyboard = new Keyboard();
    /// <summary>
    /// Valuable fills this in call order: Vase, Clock, Painting, Goblet, Statue, worth 8000 in all.
    /// </summary>
    public readonly List<ValuableObject> Valuables = new List<ValuableObject>();
    public readonly List<EnemyParent> Monsters = new List<EnemyParent>();
    /// <summary>
    /// The constructor sets these. You is the local player and PlayerAvatar.instance; Other is a
    /// second entry in GameDirector's player list.
    /// </summary>
    public PlayerAvatar You, Other;
    public RoomVolume Kitchen, Hall, Cellar;
    public RoundDirector Round;
    public Map Map;
    public Camera MapCamera;
    public MapToolController MapTool;
    public Material MapDisplay;
    public Camera MainCamera;
    public MenuManager Menus;
    public ClickSound Sound;

    /// <summary>BepInEx adds each plug-in to its manager object; the plug-in's Awake is the start.</summary>
    public static void LoadPlugin(string bepInExRoot)
    {
        // This must be set before the plug-in is created. Its base constructor reads
        // Paths.ConfigPath to place the config file, so setting the path later would leave the
        // file under the default relative folder.
        Paths.BepInExRootPath = bepInExRoot;
        // AddComponent constructs the plug-in and, because the new object is active, runs its
        // Awake at once. Program calls this before building the level, so Awake sees none of the
        // level's singletons yet.
        new GameObject("BepInEx_Manager").AddComponent<SoloHUD.Plugin>();
    }

    public ExampleLevel()
    {
        // Keyboard.current is static, so this must run before anything reads input. Each new level
        // replaces the previous keyboard.
        Keyboard.current = Keyboard;
        HUDCanvas.instance = Make<HUDCanvas>("HUDCanvas", null, Vector3.zero);
        // The cast holds because every object's transform is a RectTransform. With no
        // RectTransform parent, the canvas rect is just sizeDelta, 1920 by 1080.
        HUDCanvas.instance.rect = (RectTransform)HUDCanvas.instance.transform;
        HUDCanvas.instance.rect.sizeDelta = new Vector2(1920f, 1080f);
        // Placed 500 units below the canvas centre. Its text shows the haul as "$0" in a font
        // named HaulFont SDF.
        HaulUI.instance = Make<HaulUI>("HaulUI", HUDCanvas.instance.transform, new Vector3(0f, -500f, 0f));
        TextMeshProUGUI haul = HaulUI.instance.gameObject.AddComponent<TextMeshProUGUI>();
        haul.font = new TMP_FontAsset { name = "HaulFont SDF" };
        haul.text = "$0";

        Level level = new Level { name = "Level - Manor" };
        RunManager.instance = Make<RunManager>("RunManager", null, Vector3.zero);
        // A level counts as playable only when it is in levels. Adding it and making it current
        // makes SemiFunc.RunIsLevel return true; without the Add, the run would not count as a
        // level.
        RunManager.instance.levels.Add(level);
        RunManager.instance.levelCurrent = level;
        // Rooms have no extent. Which room a thing is in comes only from the RoomVolumeCheck lists
        // that Rooms fills.
        Kitchen = Make<RoomVolume>("Kitchen", null, Vector3.zero);
        Hall = Make<RoomVolume>("Hall", null, Vector3.zero);
        Cellar = Make<RoomVolume>("Cellar", null, Vector3.zero);

        // This must come before Player, which adds each avatar to
        // GameDirector.instance.PlayerList.
        GameDirector.instance = Make<GameDirector>("GameDirector", null, Vector3.zero);
        You = Player("You", Vector3.zero, Kitchen);
        You.isLocal = true;
        PlayerAvatar.instance = You;
        // The death head lies at (5, 0, -30) and its grab object reports Hall, while You's own
        // check reports Kitchen, so body and head give different rooms.
        You.playerDeathHead = Make<PlayerDeathHead>("DeathHead", null, new Vector3(5f, 0f, -30f));
        You.playerDeathHead.physGrabObject = You.playerDeathHead.gameObject.AddComponent<PhysGrabObject>();
        You.playerDeathHead.physGrabObject.roomVolumeCheck = Rooms(You.playerDeathHead.gameObject, Hall);
        // Ten units ahead of You along z, in Hall.
        Other = Player("Other", new Vector3(0f, 0f, 10f), Hall);

        // This must come before Monster, which registers each monster in enemiesSpawned.
        EnemyDirector.instance = Make<EnemyDirector>("EnemyDirector", null, Vector3.zero);
        Monster("Imp", EnemyParent.Difficulty.Difficulty1, new Vector3(-10f, 0f, 0f));
        Monster("Stalker", EnemyParent.Difficulty.Difficulty3, new Vector3(20f, 0f, 0f));
        // A second Imp, not spawned: a null position sets Spawned false and leaves its body at the
        // origin. The list ends with five entries, four of them spawned, under four distinct
        // names.
        Monster("Imp", EnemyParent.Difficulty.Difficulty1, null);
        Monster("Crawler", EnemyParent.Difficulty.Difficulty2, new Vector3(0f, 0f, -100f));
        Monster("Wisp", EnemyParent.Difficulty.Difficulty1, new Vector3(30f, 0f, 30f));

        // The goal is 6000 with 3000 already hauled. The valuables below are worth 8000 more:
        // Kitchen 2000, Hall 3500, Cellar 2500.
        Round = Make<RoundDirector>("RoundDirector", null, Vector3.zero);
        RoundDirector.instance = Round;
        Round.haulGoal = 6000;
        Round.currentHaul = 3000;
        Valuable("Vase", 1200f, Kitchen, false);
        // The only valuable flagged as in the cart.
        Valuable("Clock", 800f, Kitchen, true);
        // The Painting, worth 3000, is the only object in dollarHaulList.
        Round.dollarHaulList.Add(Valuable("Painting", 3000f, Hall, false).gameObject);
        Valuable("Goblet", 500f, Hall, false);
        Valuable("Statue", 2500f, Cellar, false);

        // The map sits far from the level; its camera looks down on the overlay layer.
        Map = Map.Instance = Make<Map>("Map", null, Vector3.zero);
        Map.OverLayerParent = new GameObject("OverLayer").transform;
        Map.OverLayerParent.SetParent(Map.transform, false);
        // The map sits at the origin, so the overlay's world position is (100, 0, 100), right
        // under the map camera.
        Map.OverLayerParent.localPosition = new Vector3(100f, 0f, 100f);
        MapCamera = Make<Camera>("Map Camera", Map.transform, new Vector3(100f, 10f, 100f));
        // Pitched 90 degrees so it looks straight down. A ground point p maps to viewport x = (p.x
        // - 100)/8 + 0.5 and y = (p.z - 100)/8 + 0.5, so (102, 0, 101) lands at (0.75, 0.625) at
        // depth 10.
        MapCamera.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        MapCamera.orthographic = true;
        // A half-height of 4 gives a view 8 units tall, and the square 256 by 256 target makes it
        // 8 units wide as well.
        MapCamera.orthographicSize = 4f;
        MapCamera.targetTexture = new RenderTexture(256, 256, 16) { name = "MapCameraTarget" };

        // A child of You at zero offset, so the tool follows the local player.
        MapTool = MapToolController.instance = Make<MapToolController>("MapTool", You.transform, Vector3.zero);
        // The display material carries _NoiseTex (8 by 8) and _MapTex (512 by 256), set in that
        // order. MapTool.DisplayMaterial is left unset, so the material is reached only through
        // DisplayMesh.sharedMaterial.
        MapDisplay = new Material(new Shader("Hidden/MapScreen")) { name = "MapDisplay" };
        MapDisplay.SetTexture("_NoiseTex", new Texture2D(8, 8) { name = "Noise" });
        MapDisplay.SetTexture("_MapTex", new RenderTexture(512, 256, 0) { name = "MapDisplayTexture" });
        MapTool.DisplayMesh = new GameObject("Display").AddComponent<MeshRenderer>();
        // Parented without keeping its world position, so the display sits at the tool's origin.
        MapTool.DisplayMesh.transform.SetParent(MapTool.transform, false);
        MapTool.DisplayMesh.sharedMaterial = MapDisplay;

        MainCamera = Make<Camera>("Main Camera", null, new Vector3(0f, 1.6f, 0f));
        // Camera.main finds cameras only by this tag. The map camera keeps the default tag and is
        // never chosen.
        MainCamera.gameObject.tag = "MainCamera";
        MainCamera.transform.rotation = Quaternion.Euler(0f, 90f, 0f);

        Make<RenderTextureMain>("RenderTextureMain", null, Vector3.zero);
        // Menus and Sound must exist before any page is opened, because Page writes
        // Menus.currentMenuPage and Button wires Sound.Play.
        Menus = MenuManager.instance = Make<MenuManager>("MenuManager", null, Vector3.zero);
        Sound = Make<ClickSound>("ClickSound", null, Vector3.zero);
    }

    /// <summary>
    /// A settings page as the game's menu opens it: a slider row (Mouse Sensitivity) and a toggle
    /// row (Camera Shake) in a scroll box; its Start runs on the next frame.
    /// </summary>
    public GameObject OpenSettingsPage(DataDirector.SettingType type)
    {
        // Page returns the page inactive, so the components added to it and to its rows wait for
        // SetActive(true) before running their Awake.
        GameObject page = Page("MenuPageSettings - " + type, out Transform box);
        page.AddComponent<MenuPageSettingsPage>().settingType = type;

        MenuSlider slider = Make<MenuSlider>("Slider - Mouse Sensitivity", box, Vector3.zero);
        slider.gameObject.AddComponent<MenuSetting>();
        slider.elementName = "Mouse Sensitivity";
        slider.elementNameText = Text(slider.transform, "Mouse Sensitivity");
        slider.segmentText = Text(slider.transform, "50");
        slider.segmentMaskText = Text(slider.transform, "50");
        // Half of the slider's default 0 to 100 range: on Start the slider sets currentValue to 0
        // + round(0.5 * 100) = 50, matching the "50" texts.
        slider.settingsValue = 0.5f;
        // Both arrows sit at the same local spot, (100, 0, 0). Each calls the slider's step method
        // and then plays the click.
        Button(slider.transform, "Decrease", "<", slider, "OnDecrease");
        Button(slider.transform, "Increase", ">", slider, "OnIncrease");

        // Forty units under the slider row. Its caption text sits left of the option buttons.
        MenuTwoOptions two = Make<MenuTwoOptions>("Toggle - Camera Shake", box, new Vector3(0f, -40f, 0f));
        Text(two.transform, "Camera Shake").transform.localPosition = new Vector3(-200f, 12f, 0f);
        // Button returns the MenuButton, so the button's label becomes the option's text.
        // selectedOption then decides which of the two texts counts as lit.
        two.option1TextMesh = Button(two.transform, "Option1", "ON", two, "OnOption1").buttonText;
        two.option2TextMesh = Button(two.transform, "Option2", "OFF", two, "OnOption2").buttonText;
        // Activation wakes every behaviour in the page in hierarchy order, after all rows exist.
        // Start follows on the next Engine.Frame.
        page.SetActive(true);
        return page;
    }

    /// <summary>The Controls page: key-bind rows, each a big button showing its key.</summary>
    public GameObject OpenControlsPage()
    {
        GameObject page = Page("MenuPageSettingsControls", out Transform box);
        page.AddComponent<MenuPageSettingsControls>();
        // Each row is a title and a key. Rows go 60 units apart, at y 0 and -60.
        string[,] binds = { { "Jump", "Space" }, { "Crouch", "LeftCtrl" } };
        for (int i = 0; i < binds.GetLength(0); i++)
        {
            MenuKeybind row = Make<MenuKeybind>("Keybind - " + binds[i, 0], box, new Vector3(0f, -60f * i, 0f));
            MenuBigButton big = row.gameObject.AddComponent<MenuBigButton>();
            big.buttonTitle = binds[i, 0];
            big.buttonName = binds[i, 1];
            Text(row.transform, binds[i, 0]);
            // No target, so a click on a key button only plays the click sound unless something
            // else adds a listener.
            big.menuButton = Button(row.transform, "KeyButton", binds[i, 1], null, null);
        }
        page.SetActive(true);
        return page;
    }

    public void ClosePage(GameObject page)
    {
        // Destroys the page with all its rows and components, so held references to them compare
        // equal to null afterwards.
        Object.DestroyImmediate(page);
        // Cleared so the destroyed page does not stay recorded as the open one.
        Menus.currentMenuPage = null;
    }

    /// <summary>The headings and rows SoloHUD added to a settings page, top to bottom.</summary>
    public static Transform[] HudRows(GameObject page) =>
        page.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("SoloHUD")).ToArray();

    /// <summary>
    /// First throws InvalidOperationException when no row has that caption.
    /// </summary>
    public static Transform HudRow(GameObject page, string caption) => HudRows(page).First(r => Caption(r) == caption);

    /// <summary>A row's caption as shown: a slider's name text, else the row's first text.</summary>
    public static string Caption(Transform row) =>
        row.GetComponent<MenuSlider>()?.elementNameText.text ?? row.GetComponentsInChildren<TextMeshProUGUI>(true)[0].text;

    /// <summary>Clicks the row's button of that name, as the player does.</summary>
    public static void Click(Transform row, string button) =>
        row.GetComponentsInChildren<MenuButton>(true).First(b => b.name == button).button.onClick.Invoke();

    private GameObject Page(string name, out Transform box)
    {
        var page = new GameObject(name);
        // Deactivated at once, so every component added to the page or its rows defers Awake until
        // the page is switched on.
        page.SetActive(false);
        // The new page becomes the open menu page as soon as it is built, before any row exists.
        Menus.currentMenuPage = page.AddComponent<MenuPage>();
        box = Make<MenuScrollBox>("ScrollBox", page.transform, Vector3.zero).transform;
        return page;
    }

    /// <summary>A menu button whose click calls the row's method and plays the click sound.</summary>
    private MenuButton Button(Transform row, string name, string text, Object target, string method)
    {
        // Every button sits at local (100, 0, 0) in its row.
        MenuButton b = Make<MenuButton>(name, row, new Vector3(100f, 0f, 0f));
        b.buttonText = Text(b.transform, text);
        b.button = b.gameObject.AddComponent<Button>();
        // Listeners run in the order added: the row's method first, then the sound. Being
        // persistent, they are copied along when the button's object is instantiated.
        if (target != null) b.button.onClick.AddPersistentListener(target, method);
        b.button.onClick.AddPersistentListener(Sound, "Play");
        return b;
    }

    private static TextMeshProUGUI Text(Transform parent, string text)
    {
        TextMeshProUGUI t = Make<TextMeshProUGUI>("Text", parent, Vector3.zero);
        t.text = text;
        t.fontSize = 24f;
        return t;
    }

    private PlayerAvatar Player(string name, Vector3 at, RoomVolume room)
    {
        PlayerAvatar p = Make<PlayerAvatar>(name, null, at);
        // Each player gets a check that lists exactly one room.
        p.RoomVolumeCheck = Rooms(p.gameObject, room);
        GameDirector.instance.PlayerList.Add(p);
        return p;
    }

    private void Monster(string name, EnemyParent.Difficulty difficulty, Vector3? at)
    {
        EnemyParent m = Make<EnemyParent>("Enemy - " + name, null, Vector3.zero);
        m.enemyName = name;
        m.difficulty = difficulty;
        // A null position marks the monster as not spawned.
        m.Spawned = at.HasValue;
        // The position goes on the child Enemy, not on the parent. The parent sits at the origin,
        // so the child's local position is also its world position; with no position it stays at
        // zero.
        m.Enemy = Make<Enemy>("Enable", m.transform, at ?? Vector3.zero);
        EnemyDirector.instance.enemiesSpawned.Add(m);
        Monsters.Add(m);
    }

    private ValuableObject Valuable(string name, float value, RoomVolume room, bool inCart)
    {
        ValuableObject v = Make<ValuableObject>("Valuable " + name, null, Vector3.zero);
        v.dollarValueCurrent = value;
        v.roomVolumeCheck = Rooms(v.gameObject, room);
        v.physGrabObject = v.gameObject.AddComponent<PhysGrabObject>();
        // The impact detector hangs off the grab object and carries the inCart flag.
        v.physGrabObject.impactDetector = v.gameObject.AddComponent<PhysGrabObjectImpactDetector>();
        v.physGrabObject.impactDetector.inCart = inCart;
        Valuables.Add(v);
        return v;
    }

    private static RoomVolumeCheck Rooms(GameObject on, RoomVolume room)
    {
        RoomVolumeCheck check = on.AddComponent<RoomVolumeCheck>();
        check.CurrentRooms.Add(room);
        return check;
    }

    private static T Make<T>(string name, Transform parent, Vector3 at) where T : Component
    {
        var go = new GameObject(name);
        // Parenting without worldPositionStays and then setting localPosition makes at relative to
        // parent, or a world position when parent is null.
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        // The object is active when made, so a MonoBehaviour's Awake runs here unless an ancestor
        // is inactive, as under a page still being built.
        return go.AddComponent<T>();
    }
}
