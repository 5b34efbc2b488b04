// Stand-in for the game's creature warning: the director, its calming station and the computer
// station with its desk and badge reader. Each method does the plain thing its name says. Written
// from the plug-in's calls; not the game's code.
using System;
using Mirror;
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
