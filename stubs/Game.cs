// Stand-in for the game's own types: the members SoloHUD reads, public, and behaviour only where the
// plug-in relies on it. Singletons are set by the host, as the game sets them when a level loads.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public sealed class Level : Object { }

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent;
    /// <summary>The playable levels; the lobby, shop and menus are not among them.</summary>
    public List<Level> levels = new List<Level>();
}

public static class SemiFunc
{
    public static bool RunIsLevel() => RunManager.instance.levels.Contains(RunManager.instance.levelCurrent);
    public static string DollarGetString(int value) => value.ToString("N0", CultureInfo.InvariantCulture);
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public bool isLocal, isDisabled, deadSet;
    public PlayerDeathHead playerDeathHead;
    public RoomVolumeCheck RoomVolumeCheck;
}

public class PlayerDeathHead : MonoBehaviour { public PhysGrabObject physGrabObject; }

public class PhysGrabObject : MonoBehaviour
{
    public PhysGrabObjectImpactDetector impactDetector;
    public RoomVolumeCheck roomVolumeCheck;
}

public class PhysGrabObjectImpactDetector : MonoBehaviour { public bool inCart; }

public class ValuableObject : MonoBehaviour
{
    public float dollarValueCurrent;
    public PhysGrabObject physGrabObject;
    public RoomVolumeCheck roomVolumeCheck;
}

public class RoomVolume : MonoBehaviour { }

public class RoomVolumeCheck : MonoBehaviour { public List<RoomVolume> CurrentRooms = new List<RoomVolume>(); }

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
}

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }
    public string enemyName;
    public Difficulty difficulty;
    public bool Spawned;
    public Enemy Enemy;
}

public class Enemy : MonoBehaviour { }

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public List<GameObject> dollarHaulList = new List<GameObject>();
    public int currentHaul, haulGoal;
    private void Update() { }
}

public class RenderTextureMain : MonoBehaviour { private void Update() { } }

public class HUDCanvas : MonoBehaviour
{
    public static HUDCanvas instance;
    public RectTransform rect;
}

public class HaulUI : MonoBehaviour { public static HaulUI instance; }

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public MenuPage currentMenuPage;
}

public class MenuPage : MonoBehaviour { }

public class Map : MonoBehaviour
{
    public static Map Instance;
    public bool Active;
    public Transform OverLayerParent;
    public float Scale = 0.1f;
    public void ActiveSet(bool active) => Active = active;
}

public class MapToolController : MonoBehaviour
{
    public static MapToolController instance;
    public bool Active;
    public MeshRenderer DisplayMesh;
    public Material DisplayMaterial;
}

public class DataDirector : MonoBehaviour
{
    public enum SettingType { Audio, Gameplay, Graphics, Controls }
}

public class MenuPageSettingsPage : MonoBehaviour
{
    public DataDirector.SettingType settingType;
    private void Start() { }
}

public class MenuPageSettingsControls : MonoBehaviour { private void Start() { } }

public class MenuSetting : MonoBehaviour { }
public class MenuInputPercentSetting : MonoBehaviour { }
public class MenuBigSettingText : MonoBehaviour { }
public class MenuKeybind : MonoBehaviour { }

/// <summary>A stepped slider: its step comes from settingsValue on Start, buttons move it.</summary>
public class MenuSlider : MonoBehaviour
{
    public class CustomOption { }

    public bool hasCustomOptions, hasCustomValues, hasBar, wrapAround;
    public List<CustomOption> customOptions = new List<CustomOption>();
    public UnityEvent onChange = new UnityEvent();
    public int buttonSegmentJump = 1, pointerSegmentJump = 1, startValue, endValue = 100, currentValue;
    public float settingsValue;
    public string elementName, stringAtStartOfValue, stringAtEndOfValue;
    public TextMeshProUGUI elementNameText, segmentText, segmentMaskText;

    private void Start() => currentValue = startValue + Mathf.RoundToInt(settingsValue * (endValue - startValue));
    public void OnIncrease() => currentValue = Mathf.Clamp(currentValue + buttonSegmentJump, startValue, endValue);
    public void OnDecrease() => currentValue = Mathf.Clamp(currentValue - buttonSegmentJump, startValue, endValue);
    /// <summary>No bar is drawn here.</summary>
    public void SetBarScaleInstant() { }
}

/// <summary>Two options; selectedOption is the stand-in's record of the lit one.</summary>
public class MenuTwoOptions : MonoBehaviour
{
    public TextMeshProUGUI option1TextMesh, option2TextMesh;
    public UnityEvent onOption1 = new UnityEvent(), onOption2 = new UnityEvent(), fetchSetting = new UnityEvent();
    public bool customEvents, customFetch, settingSet, startSettingFetch;
    public string settingName;
    public int selectedOption;

    private void Start()
    {
        if (!customFetch) return;
        fetchSetting.Invoke();
        selectedOption = startSettingFetch ? 1 : 2;
    }

    public void OnOption1() => Pick(1, onOption1);
    public void OnOption2() => Pick(2, onOption2);

    private void Pick(int option, UnityEvent onPick)
    {
        selectedOption = option;
        if (customEvents) onPick.Invoke();
    }
}

public class MenuButton : MonoBehaviour
{
    public TextMeshProUGUI buttonText;
    public Button button;
}

public class MenuBigButton : MonoBehaviour
{
    public enum State { Off, Hover }
    public State state;
    public MenuButton menuButton;
    public string buttonTitle, buttonName;
}

/// <summary>Its height spans its rows, from the highest to the lowest.</summary>
public class MenuScrollBox : MonoBehaviour
{
    public float scrollHeight;

    public void RecalculateScrollHeight()
    {
        List<float> ys = transform.Cast<Transform>().Select(t => t.localPosition.y).ToList();
        scrollHeight = ys.Count == 0 ? 0f : ys.Max() - ys.Min();
    }
}
