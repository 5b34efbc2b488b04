// Stand-in for the game's world and flow: game manager, players and beds, network manager, day and
// break manager, saving, run record, localisation, tips, waypoints, the PA, the console, agitation,
// finance, shift summary, achievements, cinematics, eyelids, music, menu and the lab gateway. Each
// method does the plain thing its name says. Written from the plug-in's calls; not the game's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

public static class GameMode
{
    public static bool IsStory { get; set; }
}

public static class GameTime
{
    public static double Now => Time.timeAsDouble;
}

public static class IncrementalScene
{
    public static bool WorkStarted { get; set; }
}

public static class RunRecord
{
    public static string RunId { get; set; }
}

public class GameManager : NetworkBehaviour
{
    public static GameManager instance { get; private set; }
    public List<Transform> spawnPoints = new List<Transform>();

    private void Awake() { instance = this; }

    public List<PlayerController> GetAllPlayerControllers() =>
        FindObjectsByType<PlayerController>(FindObjectsSortMode.None).OrderBy(p => p.index).ToList();

    public (Vector3, Quaternion) GetSpawnPoint(int index)
    {
        if (spawnPoints.Count == 0) return (Vector3.zero, Quaternion.identity);
        Transform point = spawnPoints[Math.Abs(index) % spawnPoints.Count];
        return (point.position, point.rotation);
    }

    /// <summary>The pause menu's leave button.</summary>
    public void BackToMenu()
    {
        (NetworkManager.singleton as MyNetworkManager)?.ReturnToMenu("left the game");
    }
}

public class MyNetworkManager : NetworkManager
{
    public string LastMenuReason { get; private set; }

    /// <summary>A client is ready: the host's own client gets the local player.</summary>
    public override void OnServerReady(NetworkConnectionToClient conn)
    {
        if (conn == NetworkServer.localConnection && Player.Local != null) conn.identity = Player.Local.netIdentity;
        base.OnServerReady(conn);
    }

    /// <summary>Stops the session and goes back to the main menu.</summary>
    public void ReturnToMenu(string reason)
    {
        LastMenuReason = reason;
        StopHost();
        SceneManager.LoadScene("MainMenu");
    }
}

public class PlayerController : NetworkBehaviour
{
    public Player player;
    public int index;
    public ulong steamId;
    public string steamName = "Player";
}

public class Player : NetworkBehaviour
{
    public static Player Local { get; set; }

    [SerializeField] private bool _asleepStanding;

    public bool IsAsleep { get; private set; }
    public bool IsRagdolled { get; set; }
    public bool IsInputReady => GameplayInput != null;
    public InputActionMap GameplayInput { get; } = new InputActionMap();
    public Vector3 WorldPosition => transform.position;

    public void ServerRecoverTo(Vector3 position, Quaternion rotation)
    {
        IsRagdolled = false;
        transform.SetPositionAndRotation(position, rotation);
    }

    public void ServerSleepInBed(Vector3 position, float yaw, bool fromBed)
    {
        transform.position = position;
        IsAsleep = true;
        GameplayInput.Disable();
    }

    public void ServerWakeUp()
    {
        IsAsleep = false;
        _asleepStanding = false;
    }

    public void RecoverFromLocalRagdoll()
    {
        IsRagdolled = false;
    }

    public void RestoreGameplayInput()
    {
        GameplayInput.Enable();
    }
}

public class Bed : MonoBehaviour
{
    public int playerIndex;
    public Transform sleepPoint;

    public Transform SleepPoint => sleepPoint;

    public static Bed GetForPlayer(int index) =>
        FindObjectsByType<Bed>(FindObjectsSortMode.None).FirstOrDefault(b => b.playerIndex == index);
}

public class DayClock
{
    public bool Frozen { get; private set; }
    public bool Running { get; private set; }
    public void Freeze() { Frozen = true; }
    public void Unfreeze() { Frozen = false; }
    public void Pause() { Running = false; }
    public void Resume() { Running = true; }
}

public class BreakManager : NetworkBehaviour
{
    public static BreakManager instance { get; private set; }
    public static bool IsChill { get; set; }

    [SerializeField] private bool _endGameStarted;
    [SyncVar] private double _eggTouchdownTime;

    public DayClock Clock { get; } = new DayClock();
    public int Days { get; private set; }
    public bool GasVisible { get; set; }

    public double Network_eggTouchdownTime
    {
        get => _eggTouchdownTime;
        set => _eggTouchdownTime = value;
    }

    private void Awake() { instance = this; }

    /// <summary>The shift starts: the hatch opens and the clock runs.</summary>
    public void StartWork()
    {
        IncrementalScene.WorkStarted = true;
        Clock.Resume();
    }

    /// <summary>Puts the day back to its morning, before work starts.</summary>
    public void ResetToStartOfDay()
    {
        Days++;
        IncrementalScene.WorkStarted = false;
        Clock.Pause();
    }

    [ClientRpc]
    public void RpcPlayClawIntro()
    {
        FindAnyObjectByType<EggClawIntro>()?.Play();
    }

    public void EndGasVisual()
    {
        GasVisible = false;
    }
}

// ---- Saving -------------------------------------------------------------------

public static class SaveSlots
{
    public static int SelectedSlot { get; set; }

    public static string WorldPath(int slot) => Path.Combine(Application.persistentDataPath, "slot" + slot, "world.json");
    public static string BaselinePath(int slot) => Path.Combine(Application.persistentDataPath, "slot" + slot, "baseline.json");
}

public static class SaveFile
{
    public static ulong LocalHostId { get; set; } = 1;

    public struct ReadResult
    {
        public bool ok;
        public string json;
        public string error;
    }

    public static ReadResult Read(string path, ulong hostId)
    {
        if (!File.Exists(path)) return new ReadResult { error = "no file at " + path };
        try { return new ReadResult { ok = true, json = File.ReadAllText(path) }; }
        catch (IOException e) { return new ReadResult { error = e.Message }; }
    }

    /// <summary>Like Read, but tries again a few times while another writer holds the file.</summary>
    public static ReadResult ReadPatiently(string path, ulong hostId)
    {
        ReadResult result = Read(path, hostId);
        for (int i = 0; i < 3 && !result.ok && File.Exists(path); i++) result = Read(path, hostId);
        return result;
    }

    public static void Write(string path, string json, ulong hostId)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, json);
    }
}

[Serializable]
public class EggTerrainSaveData
{
    public EggTerrainSnapshot snapshot;
}

[Serializable]
public class EggSaveData
{
    public EggTerrainSaveData terrain;
}

[Serializable]
public class ScaffoldSaveData
{
    public List<Vector3> pieces = new List<Vector3>();
}

[Serializable]
public class PickupSaveData
{
    public string kind;
}

[Serializable]
public class VehicleSaveData
{
    public string name;
    public Vector3 position;
}

[Serializable]
public class WorldSaveData
{
    public string runId;
    public EggSaveData egg;
    public ScaffoldSaveData scaffold;
    public List<PickupSaveData> pickups;
    public List<int> removedDepositIndices;
    public List<VehicleSaveData> vehicles;
    public List<VehicleSaveData> pushableScaffolds;
    public DailyTaskSaveData tasks;
}

public class SaveManager : MonoBehaviour
{
    public static SaveManager Instance { get; private set; }
    public static bool LoadInProgress { get; private set; }

    public bool IsLoading => LoadInProgress;
    public bool AsyncSaveRunning { get; private set; }
    public string SaveBlockedReason { get; set; }
    public int Saves { get; private set; }

    private void Awake() { Instance = this; }

    /// <summary>Writes the world as it stands to the selected slot.</summary>
    public void Save()
    {
        if (SaveBlockedReason != null) return;
        string path = SaveSlots.WorldPath(SaveSlots.SelectedSlot);
        WorldSaveData data = ReadWorld(path) ?? new WorldSaveData();
        data.runId = RunRecord.RunId;
        EggTerrain terrain = FindAnyObjectByType<EggTerrain>();
        if (terrain != null)
        {
            var chunks = (Vector3Int)typeof(EggTerrain).GetField("numChunks", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(terrain);
            data.egg = new EggSaveData { terrain = new EggTerrainSaveData { snapshot = new EggTerrainSnapshot { numChunks = chunks } } };
        }
        DailyTaskManager tasks = DailyTaskManager.instance;
        if (tasks != null) data.tasks = tasks.GetSaveData();
        SaveFile.Write(path, JsonUtility.ToJson(data), SaveFile.LocalHostId);
        Saves++;
    }

    /// <summary>Loads the slot back in place over a few frames, then resets the day.</summary>
    public void LoadCheckpoint()
    {
        StartCoroutine(LoadRoutine());
    }

    private IEnumerator LoadRoutine()
    {
        LoadInProgress = true;
        yield return null;
        WorldSaveData data = ReadWorld(SaveSlots.WorldPath(SaveSlots.SelectedSlot));
        if (data != null)
        {
            RunRecord.RunId = data.runId;
            EggTerrain terrain = FindAnyObjectByType<EggTerrain>();
            EggTerrainSnapshot snapshot = data.egg?.terrain?.snapshot;
            if (terrain != null && snapshot != null)
            {
                IEnumerator restore = terrain.RestoreSnapshotAsync(snapshot);
                while (restore.MoveNext()) yield return restore.Current;
            }
            if (data.tasks != null) DailyTaskManager.instance?.LoadSaveData(data.tasks);
        }
        yield return null;
        LoadInProgress = false;
        BreakManager.instance?.ResetToStartOfDay();
    }

    private static WorldSaveData ReadWorld(string path)
    {
        SaveFile.ReadResult read = SaveFile.Read(path, SaveFile.LocalHostId);
        return read.ok ? JsonUtility.FromJson<WorldSaveData>(read.json) : null;
    }
}

// ---- Text, tips, waypoints, the PA --------------------------------------------

public static class LocalizationManager
{
    public static readonly Dictionary<string, string> English = new Dictionary<string, string>
    {
        ["Menu_LeaveGame"] = "LEAVE GAME",
        ["Attr_Condition"] = "Condition",
        ["Attr_Durability"] = "Durability",
        ["Bot_Broken_UseWrench"] = "Broken: use a wrench",
        ["PA_IncOvertimeBegin"] = "OVERTIME BEGINS NOW",
    };

    public static string GetText(string key, System.Random random, string fallback) =>
        key != null && English.TryGetValue(key, out string text) ? text : fallback ?? key;

    public static string Get(string key) => GetText(key, null, null);
}

public static class LocalizedFormat
{
    public static string Percent(int value, string format) => value.ToString(format) + "%";
}

public static class Tips
{
    public static readonly HashSet<string> Seen = new HashSet<string>();
    public static readonly List<string> Notices = new List<string>();

    public static void MarkSeenQuietly(string tipKey) => Seen.Add(tipKey);

    public static void ShowNotice(string textKey) => Notices.Add(LocalizationManager.Get(textKey));
}

public class HudWaypoints : MonoBehaviour
{
    public static HudWaypoints instance { get; private set; }
    public static readonly Dictionary<string, Transform> Shown = new Dictionary<string, Transform>();

    private void Awake() { instance = this; }

    public static void Show(string key, Transform target, float height, Color color, bool pulse, float lifetime) => Shown[key] = target;

    public static void Clear(string key) => Shown.Remove(key);
}

[Serializable]
public class PALine
{
    public string key;
}

[Serializable]
public class PAOccurrence
{
    public List<List<PALine>> options = new List<List<PALine>>();
}

[Serializable]
public class PAAnnouncementDef
{
    public string id;
    public List<PAOccurrence> occurrences = new List<PAOccurrence>();
}

public class PAScript : ScriptableObject
{
    private static PAScript _instance;

    /// <summary>The game's announcement script, with its own lines.</summary>
    public static PAScript Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = CreateInstance<PAScript>();
                _instance.announcements.Add(new PAAnnouncementDef
                {
                    id = "IncOvertimeBegin",
                    occurrences = { new PAOccurrence { options = { new List<PALine> { new PALine { key = "PA_IncOvertimeBegin" } } } } },
                });
            }
            return _instance;
        }
    }

    public List<PAAnnouncementDef> announcements = new List<PAAnnouncementDef>();

    public PAAnnouncementDef Find(string id) => announcements.FirstOrDefault(a => a.id == id);
}

public class PADirector : NetworkBehaviour
{
    public static PADirector instance { get; private set; }

    /// <summary>The lines spoken so far, in English.</summary>
    public readonly List<string> Spoken = new List<string>();

    private void Awake() { instance = this; }

    public void ServerAnnounce(string id)
    {
        PAAnnouncementDef def = PAScript.Instance.Find(id);
        if (def == null || def.occurrences.Count == 0) return;
        foreach (PALine line in def.occurrences[0].options.FirstOrDefault() ?? new List<PALine>())
            Spoken.Add(LocalizationManager.GetText(line.key, null, line.key));
    }
}

// ---- Console, agitation, finance, work --------------------------------------------

public class ConsoleApp : MonoBehaviour
{
    /// <summary>Where printed lines go besides the console's own list; the host points it at its output.</summary>
    public static Action<string> Output;
    public readonly List<string> Lines = new List<string>();

    /// <summary>Runs a typed command on the server: the game's own commands.</summary>
    public void ServerRun(string command)
    {
        string trimmed = (command ?? string.Empty).Trim();
        Literal("FACS> " + trimmed);
        switch (trimmed.ToUpperInvariant())
        {
            case "HELP":
                Literal("HELP  STATUS  CLEAR");
                break;
            case "STATUS":
                Literal("All systems nominal.");
                break;
            case "CLEAR":
                Lines.Clear();
                break;
            default:
                Literal("Unknown command: " + trimmed);
                break;
        }
    }

    public void Literal(string text)
    {
        Lines.Add(text);
        Output?.Invoke(text);
    }
}

public class AgitationManager : NetworkBehaviour
{
    public static AgitationManager instance { get; private set; }

    [SerializeField] private float maxAgitation = 200f;
    [SyncVar] private float _agitation;

    public float MaxAgitation => maxAgitation;
    public float Agitation => _agitation;
    public float Agitation01 => maxAgitation > 0f ? Mathf.Clamp01(_agitation / maxAgitation) : 0f;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public void SetAgitation(float value)
    {
        _agitation = Mathf.Clamp(value, 0f, maxAgitation);
    }
}

public class FinanceManager : NetworkBehaviour
{
    public static FinanceManager instance { get; private set; }

    public int BalanceCents { get; set; }
    public readonly List<string> Ledger = new List<string>();

    private void Awake() { instance = this; }

    public bool Debit(ulong steamId, int cents, string playerName, string reasonKey, bool notify)
    {
        if (cents < 0 || cents > BalanceCents) return false;
        BalanceCents -= cents;
        Ledger.Add("-" + cents + " " + reasonKey);
        return true;
    }

    public void Credit(ulong steamId, int cents, string playerName, string reasonKey, bool notify)
    {
        BalanceCents += cents;
        Ledger.Add("+" + cents + " " + reasonKey);
    }
}

public enum WorkCategory { WorkByHand, WorkByBot }

public class ShiftSummaryManager : NetworkBehaviour
{
    public static ShiftSummaryManager instance { get; private set; }
    public readonly Dictionary<WorkCategory, float> Work = new Dictionary<WorkCategory, float>();

    private void Awake() { instance = this; }

    public void ServerReportWork(NetworkConnectionToClient conn, WorkCategory category, float amount)
    {
        Work.TryGetValue(category, out float sofar);
        Work[category] = sofar + amount;
    }
}

public static class Achievements
{
    public static readonly Dictionary<string, int> Stats = new Dictionary<string, int>();

    public static void ServerAddStat(NetworkConnectionToClient conn, string stat, int amount)
    {
        Stats.TryGetValue(stat, out int sofar);
        Stats[stat] = sofar + amount;
    }
}

// ---- Presentation -----------------------------------------------------------------

public class CinematicSequence : MonoBehaviour
{
    public static bool AnyPlaying => FindObjectsByType<CinematicSequence>(FindObjectsSortMode.None).Any(c => c.IsPlaying);

    public bool IsPlaying { get; private set; }
    public void Stop() { IsPlaying = false; }
}

public class EyelidUI : MonoBehaviour
{
    public static EyelidUI Instance { get; private set; }

    public bool IsOpen { get; private set; } = true;

    private void Awake() { Instance = this; }

    public void Open(float duration) { IsOpen = true; }
    public void Close(float duration) { IsOpen = false; }
}

public class MusicDirector : MonoBehaviour
{
    public static MusicDirector Instance { get; private set; }

    public bool Sleeping { get; private set; }
    public string Track { get; set; }

    private void Awake() { Instance = this; }

    private void EnterSleep()
    {
        Sleeping = true;
        Track = null;
    }
}

public class GameMenu : MonoBehaviour
{
    public bool IsOpen { get; private set; }
    public void Close() { IsOpen = false; }
}

public class LabGateway : MonoBehaviour
{
    public bool HasOpened { get; private set; }
    public bool IsOpen { get; private set; }

    public void Open()
    {
        HasOpened = true;
        IsOpen = true;
    }
}
