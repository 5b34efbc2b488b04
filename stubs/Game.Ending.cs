// Stand-in for the game's ending: the end controller and its synced ending, the end screen with its
// credits roll, the exit doors, the coop oven, the chicken box and the toolbox hint, and the part of
// the level that holds them (with the tool rack, the support spikes and the lab gateway). Each method
// does the plain thing its name says. Written from the plug-in's calls; not the game's code.
using System.Collections;
using System.Collections.Generic;
using Mirror;
using TMPro;
using UnityEngine;

/// <summary>
/// StoryLevel.BuildEnding lays out the ending part of the level and fills serialized fields through
/// Set. It makes an end controller and an end screen whose group starts clear, with content, roll
/// and menu hidden. It adds two exit doors with hidden shattered gates and dark lights, the coop
/// oven, the chicken box, a toolbox hint, a one-slot tool rack, an embedded kinematic support spike
/// and the lab gateway. GameEndController keeps the last one awakened in a static, so IsGameOver
/// reads its synced ending. ServerEndGame acts only on its first call: it freezes the break clock
/// and plays every GameEndUI. Each screen then waits in real time, shows its content, scrolls the
/// roll until it reaches rollLength, and opens the menu.
/// </summary>
public enum GameEnding { None, Cooked, Escaped, Eaten }

public class GameEndController : NetworkBehaviour
{
    public static bool IsGameOver => _current != null && _current._ending != GameEnding.None;
    private static GameEndController _current;

    [SyncVar] private GameEnding _ending;
    private bool _endingUnderway;
    private int _registered;
    private int _eaten;
    private List<string> _debugNames;

    public GameEnding Network_ending { get => _ending; set => _ending = value; }

    private void Awake() { _current = this; }
    private void OnDestroy() { if (_current == this) _current = null; }

    /// <summary>The run ends: the ending is synced, the day clock stops and every end screen plays.</summary>
    public void ServerEndGame(GameEnding ending)
    {
        if (_endingUnderway) return;
        _endingUnderway = true;
        _ending = ending;
        BreakManager.instance?.Clock.Freeze();
        foreach (GameEndUI ui in FindObjectsByType<GameEndUI>(FindObjectsSortMode.None)) ui.Play();
    }
}

public class TimelapseCreditsPlayer : MonoBehaviour
{
    private float _framesPerSecond = 12f;
}

public enum RankState { Hidden, Counting, Shown }

public class GameEndUI : MonoBehaviour
{
    [SerializeField] private GameObject content;
    [SerializeField] private CanvasGroup group;
    [SerializeField] private CanvasGroup menu;
    [SerializeField] private RectTransform roll;
    [SerializeField] private Transform statsParent;
    [SerializeField] private CanvasGroup timelapsePanel;
    [SerializeField] private TimelapseCreditsPlayer timelapse;
    [SerializeField] private TMP_Text speedrunText;
    [SerializeField] private TMP_Text endingLabel;
    [SerializeField] private float cookedStartDelay = 2f;
    [SerializeField] private float escapedStartDelay = 2f;
    [SerializeField] private float rollSpeed = 60f;
    [SerializeField] private float fadeDuration = 1f;
    [SerializeField] private float holdBeforeRoll = 1f;
    [SerializeField] private float delayBeforeMenu = 3f;
    [SerializeField] private float rollLength = 600f;

    private CanvasGroup _rollGroup;
    private bool _playing;
    private bool _timelapseStarted;
    private bool _timelapseDone;
    private RankState _rankState;
    private int _rank;
    private bool _newBest;
    private List<string> _names;
    private List<string> _values;

    /// <summary>Shows the content after the start delay, rolls the credits, then shows the menu.</summary>
    public void Play()
    {
        _playing = true;
        StartCoroutine(PlayRoutine());
    }

    private IEnumerator PlayRoutine()
    {
        yield return new WaitForSecondsRealtime(cookedStartDelay);
        if (content != null) content.SetActive(true);
        if (group != null) group.alpha = 1f;
        _names = new List<string> { "Shells" };
        _values = new List<string> { "1" };
        if (statsParent != null) new GameObject("StatRow").transform.SetParent(statsParent, false);
        yield return new WaitForSecondsRealtime(holdBeforeRoll);
        if (roll != null)
        {
            roll.gameObject.SetActive(true);
            _rollGroup = roll.GetComponent<CanvasGroup>();
            if (_rollGroup != null) _rollGroup.alpha = 1f;
            while (roll.anchoredPosition.y < rollLength)
            {
                roll.anchoredPosition += new Vector2(0f, rollSpeed * Time.unscaledDeltaTime);
                yield return null;
            }
        }
        yield return new WaitForSecondsRealtime(delayBeforeMenu);
        if (menu != null)
        {
            menu.gameObject.SetActive(true);
            menu.alpha = 1f;
            menu.blocksRaycasts = true;
            menu.interactable = true;
        }
        _playing = false;
    }
}

public class ExitDoor : NetworkBehaviour
{
    [SerializeField] private Transform gate;
    [SerializeField] private Animation shatteredGate;
    [SerializeField] private GameObject explosion;
    [SerializeField] private Light glowLight;
    [SerializeField] private Light impactFlash;
    private bool _taken;
    [SyncVar] private bool _open;

    public bool Network_open { get => _open; set => _open = value; }

    /// <summary>The vents smash the door open.</summary>
    public void ServerSmash()
    {
        _taken = true;
        _open = true;
        if (gate != null) gate.gameObject.SetActive(false);
        if (shatteredGate != null) { shatteredGate.gameObject.SetActive(true); shatteredGate.Play(); }
        if (explosion != null) explosion.SetActive(true);
        if (glowLight != null) glowLight.intensity = 3f;
        if (impactFlash != null) impactFlash.intensity = 8f;
    }
}

public class CookedChicken : NetworkBehaviour { }

public class CoopOven : NetworkBehaviour
{
    private Coroutine _sequence;
    private bool _cookingForReal;
    private bool _piecesRevealed;
    private float _power;
    private float _steamPower;
    private float _firePower;
    [SerializeField] private CookedChicken _spawnedChicken;
    [SerializeField] private GameObject _liveChicken;
    [SerializeField] private GameObject _cookedChicken;
    [SerializeField] private List<ParticleSystem> _steamSystems = new List<ParticleSystem>();
    [SerializeField] private List<ParticleSystem> _particlesToStop = new List<ParticleSystem>();

    public bool Accepts => !_cookingForReal;

    /// <summary>The oven takes the chicken and cooks it: it accepts nothing more.</summary>
    public void ServerCook()
    {
        _cookingForReal = true;
        _piecesRevealed = true;
        _power = _steamPower = _firePower = 1f;
        if (_liveChicken != null) _liveChicken.SetActive(false);
        if (_cookedChicken != null) _cookedChicken.SetActive(true);
        _spawnedChicken = new GameObject("CookedChicken").AddComponent<CookedChicken>();
        foreach (ParticleSystem ps in _steamSystems) ps.Play();
    }
}

public enum ChickenBoxState { Closed, Opening, Open }

public class LidRoll : MonoBehaviour
{
    public bool Rolling { get; set; }
    public void Stop(float fade) { Rolling = false; }
}

public class ChickenBox : NetworkBehaviour
{
    [SerializeField] private Transform _movingBox;
    [SerializeField] private Vector3 _restPos;
    private bool _shown;
    [SerializeField] private GameObject _boxedChicken;
    [SerializeField] private Animator _lidAnimator;
    [SerializeField] private LidRoll _roll;
    [SyncVar] private ChickenBoxState _state;
    [SyncVar] private Vector3 _boxedPos;
    [SyncVar] private Quaternion _boxedRot = Quaternion.identity;
    [SyncVar] private Vector3 _boxedScale = Vector3.one;

    public ChickenBoxState Network_state { get => _state; set => _state = value; }
    public Vector3 Network_boxedPos { get => _boxedPos; set => _boxedPos = value; }
    public Quaternion Network_boxedRot { get => _boxedRot; set => _boxedRot = value; }
    public Vector3 Network_boxedScale { get => _boxedScale; set => _boxedScale = value; }

    /// <summary>The box opens and shows the chicken.</summary>
    public void ServerOpen()
    {
        _state = ChickenBoxState.Open;
        _shown = true;
        if (_boxedChicken != null) _boxedChicken.SetActive(true);
        if (_roll != null) _roll.Rolling = true;
        if (_movingBox != null)
        {
            _movingBox.position = _restPos + Vector3.up;
            LeanTween.Start(_movingBox.gameObject);
            _boxedPos = _movingBox.position;
        }
    }
}

public class ToolboxHintWaypoint : MonoBehaviour
{
    private bool _hinted;
    public int Updates { get; private set; }

    private void Update()
    {
        Updates++;
        if (!_hinted) HudWaypoints.Show("toolbox", transform, 1f, Color.white, false, 0f);
    }
}

public static partial class StoryLevel
{
    static partial void BuildEnding()
    {
        new GameObject("GameEndController", typeof(NetworkIdentity), typeof(GameEndController));

        // The end screen stays active; its group is clear and its content, roll and menu hidden.
        var screen = new GameObject("GameEndUI", typeof(RectTransform), typeof(Canvas), typeof(CanvasGroup), typeof(GameEndUI));
        CanvasGroup group = screen.GetComponent<CanvasGroup>();
        group.alpha = 0f;
        group.blocksRaycasts = group.interactable = false;
        GameObject content = Child(screen.transform, "Content", typeof(RectTransform));
        TMP_Text label = Child(content.transform, "EndingLabel", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        label.font = new TMP_FontAsset { name = "EndFont" };
        GameObject stats = Child(content.transform, "Stats", typeof(RectTransform));
        GameObject roll = Child(content.transform, "Roll", typeof(RectTransform), typeof(CanvasGroup));
        roll.SetActive(false);
        GameObject timelapse = Child(content.transform, "Timelapse", typeof(RectTransform), typeof(CanvasGroup), typeof(TimelapseCreditsPlayer));
        content.SetActive(false);
        GameObject menu = Child(screen.transform, "Menu", typeof(RectTransform), typeof(CanvasGroup));
        CanvasGroup menuGroup = menu.GetComponent<CanvasGroup>();
        menuGroup.alpha = 0f;
        menuGroup.blocksRaycasts = menuGroup.interactable = false;
        menu.SetActive(false);
        GameEndUI ui = screen.GetComponent<GameEndUI>();
        Set(ui, "content", content);
        Set(ui, "group", group);
        Set(ui, "menu", menuGroup);
        Set(ui, "roll", (RectTransform)roll.transform);
        Set(ui, "statsParent", stats.transform);
        Set(ui, "timelapsePanel", timelapse.GetComponent<CanvasGroup>());
        Set(ui, "timelapse", timelapse.GetComponent<TimelapseCreditsPlayer>());
        Set(ui, "endingLabel", label);

        for (int i = 0; i < 2; i++)
        {
            var door = new GameObject("ExitDoor" + i, typeof(NetworkIdentity), typeof(ExitDoor));
            door.transform.position = new Vector3(-20f, 0f, 6f * i);
            ExitDoor exit = door.GetComponent<ExitDoor>();
            Set(exit, "gate", Child(door.transform, "Gate").transform);
            GameObject shattered = Child(door.transform, "ShatteredGate", typeof(Animation));
            shattered.SetActive(false);
            Set(exit, "shatteredGate", shattered.GetComponent<Animation>());
            GameObject explosion = Child(door.transform, "Explosion");
            explosion.SetActive(false);
            Set(exit, "explosion", explosion);
            Light glow = Child(door.transform, "Glow", typeof(Light)).GetComponent<Light>();
            glow.intensity = 0f;
            Set(exit, "glowLight", glow);
            Light flash = Child(door.transform, "ImpactFlash", typeof(Light)).GetComponent<Light>();
            flash.intensity = 0f;
            Set(exit, "impactFlash", flash);
        }

        var ovenGo = new GameObject("CoopOven", typeof(NetworkIdentity), typeof(CoopOven));
        CoopOven oven = ovenGo.GetComponent<CoopOven>();
        Set(oven, "_liveChicken", Child(ovenGo.transform, "LiveChicken"));
        GameObject cooked = Child(ovenGo.transform, "CookedChickenModel");
        cooked.SetActive(false);
        Set(oven, "_cookedChicken", cooked);
        ParticleSystem steam = Child(ovenGo.transform, "Steam", typeof(ParticleSystem)).GetComponent<ParticleSystem>();
        Set(oven, "_steamSystems", new List<ParticleSystem> { steam });

        var boxGo = new GameObject("ChickenBox", typeof(NetworkIdentity), typeof(ChickenBox));
        boxGo.transform.position = new Vector3(-16f, 0f, -4f);
        ChickenBox box = boxGo.GetComponent<ChickenBox>();
        GameObject moving = Child(boxGo.transform, "MovingBox");
        Set(box, "_movingBox", moving.transform);
        Set(box, "_restPos", moving.transform.position);
        box.Network_boxedPos = moving.transform.position;
        GameObject boxed = Child(moving.transform, "BoxedChicken");
        boxed.SetActive(false);
        Set(box, "_boxedChicken", boxed);
        Set(box, "_lidAnimator", Child(moving.transform, "Lid", typeof(Animator)).GetComponent<Animator>());
        Set(box, "_roll", moving.AddComponent<LidRoll>());

        new GameObject("ToolboxHint", typeof(ToolboxHintWaypoint)).transform.position = new Vector3(8f, 0f, -10f);

        // A tool rack with a tool in its one slot.
        var rack = new GameObject("ToolRack_0");
        rack.transform.position = new Vector3(-6f, 0f, -10f);
        CartCargoBed bed = Child(rack.transform, "Bed", typeof(NetworkIdentity), typeof(CartCargoBed)).GetComponent<CartCargoBed>();
        bed.slots.Add(Child(bed.transform, "Pickaxe", typeof(NetworkIdentity), typeof(HeldItem)).GetComponent<HeldItem>());

        // A support spike driven into the egg's side.
        var spike = new GameObject("SupportSpike", typeof(NetworkIdentity), typeof(TerrainSpike), typeof(Rigidbody));
        spike.transform.position = new Vector3(4f, 2f, 0f);
        spike.GetComponent<TerrainSpike>().IsEmbedded = true;
        spike.GetComponent<Rigidbody>().isKinematic = true;

        new GameObject("LabGateway", typeof(LabGateway));
    }
}
