// Stand-in for the game's creature warning: the director, its calming station and the computer
// station with its desk and badge reader. Each method does the plain thing its name says. Written
// from the plug-in's calls; not the game's code.
using System;
using Mirror;
using TMPro;
using UnityEngine;

// ---- The creature warning ---------------------------------------------------------

public class ComputerStation : MonoBehaviour
{
    [SerializeField] private BadgeReader badgeReader;
    [SerializeField] private RectTransform screenRect;
}

[Serializable]
public class CalmingBed
{
    public ComputerStation station;
}

public class CreatureWarningDirector : NetworkBehaviour
{
    public static CreatureWarningDirector instance { get; private set; }

    [SerializeField] private CalmingBed calmingStation = new CalmingBed();

    public bool WarningActive { get; private set; }
    public int SolvesThisCycle { get; private set; }

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>A creature stirs: the calming puzzle must be solved.</summary>
    public void ServerStartWarning() { WarningActive = true; }

    /// <summary>Solves the active warning as if its puzzle were done.</summary>
    public bool ServerDebugSolve()
    {
        if (!WarningActive) return false;
        WarningActive = false;
        SolvesThisCycle++;
        return true;
    }
}

public static partial class StoryLevel
{
    /// <summary>The calming station: a desk with a monitor, a keyboard and a badge reader on its top.</summary>
    static partial void BuildWarning()
    {
        var material = new Material(Lit) { name = "MAT_Station" };
        var station = new GameObject("CalmingStation", typeof(ComputerStation));
        station.transform.position = new Vector3(-8f, 0f, 6f);
        Mesh(station.transform, "Desk", material, new Vector3(1.6f, 0.05f, 0.8f)).transform.localPosition = new Vector3(0f, 0.75f, 0f);
        MeshRenderer monitor = Mesh(station.transform, "Monitor", material, new Vector3(0.6f, 0.4f, 0.05f));
        monitor.transform.localPosition = new Vector3(0f, 1f, 0.3f);
        GameObject screen = Child(monitor.transform, "Screen", typeof(RectTransform));
        Mesh(station.transform, "Keyboard", material, new Vector3(0.45f, 0.02f, 0.15f)).transform.localPosition = new Vector3(0f, 0.785f, -0.1f);

        GameObject reader = Child(station.transform, "DeskBadgeReader", typeof(NetworkIdentity), typeof(BadgeReader), typeof(BoxCollider));
        reader.transform.localPosition = new Vector3(0.5f, 0.775f, 0f);
        Mesh(reader.transform, "ReaderBody", material, new Vector3(0.12f, 0.18f, 0.05f)).transform.localPosition = new Vector3(0f, 0.09f, 0f);
        Child(reader.transform, "ReaderDisplay", typeof(TextMeshPro)).transform.localPosition = new Vector3(0f, 0.12f, -0.03f);
        Set(station.GetComponent<ComputerStation>(), "badgeReader", reader.GetComponent<BadgeReader>());
        Set(station.GetComponent<ComputerStation>(), "screenRect", screen.GetComponent<RectTransform>());

        var director = new GameObject("CreatureWarningDirector", typeof(NetworkIdentity), typeof(CreatureWarningDirector));
        Set(director.GetComponent<CreatureWarningDirector>(), "calmingStation", new CalmingBed { station = station.GetComponent<ComputerStation>() });
    }
}
