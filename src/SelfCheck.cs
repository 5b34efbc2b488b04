/*
 * Uses Harmony's AccessTools reflection to confirm that a long list of game fields, methods and
 * properties still resolve, and logs one pass or fail line. Run calls the Field, Method and
 * Property helpers one after another, and each helper adds "Type.name" to a shared list when its
 * lookup returns null; methods get a trailing "()". ApplyFastCredits writes shorter credit timings
 * into a GameEndUI instance by field name. LogEggFacts is a coroutine that polls frames until the
 * egg objects appear and then logs their dimensions once. In those two paths a missing field gives
 * a warning, "?" or -1 instead of a value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CrackEggstendedPlay;

// Runtime check that the game this was written against still has
// everything we touch, so a game update shows up in the log here first
// instead of failing silently later.
internal static class SelfCheck
{
    /// <summary>
    /// Run only looks members up and records names; it changes no game state, and a missing target
    /// is listed rather than thrown.
    /// </summary>
    internal static void Run()
    {
        // This list is the only state the checks share. Each check adds at most one entry and none
        // stops the run, so one log line reports every absent target together.
        var missing = new List<string>();

        // GameEndUI: the end-of-game cutscene.
        Field(typeof(GameEndUI), "content", missing);
        Field(typeof(GameEndUI), "group", missing);
        Field(typeof(GameEndUI), "menu", missing);
        Field(typeof(GameEndUI), "roll", missing);
        Field(typeof(GameEndUI), "statsParent", missing);
        Field(typeof(GameEndUI), "timelapsePanel", missing);
        Field(typeof(GameEndUI), "timelapse", missing);
        Field(typeof(GameEndUI), "_rollGroup", missing);
        Field(typeof(GameEndUI), "_playing", missing);
        Field(typeof(GameEndUI), "_timelapseStarted", missing);
        Field(typeof(GameEndUI), "_timelapseDone", missing);
        Field(typeof(GameEndUI), "_rankState", missing);
        Field(typeof(GameEndUI), "_rank", missing);
        Field(typeof(GameEndUI), "_newBest", missing);
        Field(typeof(GameEndUI), "_names", missing);
        Field(typeof(GameEndUI), "_values", missing);
        // These six timing names are the same fields ApplyFastCredits writes. A rename therefore
        // shows up here at startup as well as in that method's warning.
        foreach (var name in new[]
        {
            "cookedStartDelay", "escapedStartDelay", "rollSpeed",
            "fadeDuration", "holdBeforeRoll", "delayBeforeMenu",
        })
        {
            Field(typeof(GameEndUI), name, missing);
        }
        Method(typeof(GameEndUI), "Play", missing);

        // GameEndController: the eaten-player handling.
        Method(typeof(GameEndController), "ServerEndGame", missing);
        Field(typeof(GameEndController), "_endingUnderway", missing);
        Field(typeof(GameEndController), "_registered", missing);
        Field(typeof(GameEndController), "_eaten", missing);
        Field(typeof(GameEndController), "_debugNames", missing);

        // Round start / per-day reset.
        Method(typeof(BreakManager), "StartWork", missing);
        Method(typeof(BreakManager), "RpcPlayClawIntro", missing);
        Method(typeof(BreakManager), "ResetToStartOfDay", missing);

        // Upgrades catalog.
        Method(typeof(ShopApp), "BuildCatalogSidebar", missing);
        Method(typeof(ShopApp), "UpdateCatalogUnlockStates", missing);
        Field(typeof(ShopApp), "catalogs", missing);
        Field(typeof(ShopApp), "catalogListContainer", missing);
        Field(typeof(ShopStateManager), "_catalogs", missing);

        // Modded tasks.
        Field(typeof(DailyTaskManager), "_track", missing);
        Property(typeof(DailyTaskManager), "CurrentStep", missing);
        Property(typeof(DailyTaskManager), "Progress", missing);
        Property(typeof(DailyTaskManager), "StepTarget", missing);
        Property(typeof(DailyTaskManager), "StepIndex", missing);
        // When argument types are given, Method only accepts an exact overload match. The types
        // must follow the game's parameter order: WorkOrderVerb, ResourceType, then int.
        Method(typeof(DailyTaskManager), "ServerReportResource", missing,
            typeof(WorkOrderVerb), typeof(ResourceType), typeof(int));
        Method(typeof(DailyTaskManager), "LoadSaveData", missing, typeof(DailyTaskSaveData));
        Method(typeof(DailyTaskManager), "CompleteStep", missing, typeof(WorkOrderStep));
        Method(typeof(DailyTaskManager), "ServerAssignStepTarget", missing);
        Method(typeof(DailyTaskManager), "Awake", missing);

        // Deposit calls.
        Method(typeof(DepositMachine), "CalculatePayout", missing, typeof(HeldItem));
        Method(typeof(DepositMachine), "AwardDeposit", missing,
            typeof(int), typeof(ulong), typeof(string), typeof(ResourceType), typeof(bool), typeof(float));
        Method(typeof(DepositMachine), "OnEnable", missing);
        Method(typeof(DepositMachine), "ServerOnBadgeChanged", missing, typeof(bool));
        Method(typeof(DepositMachine), "HandleTriggerEnter", missing, typeof(Collider));
        Field(typeof(DepositMachine), "detectionTrigger", missing);
        Field(typeof(DepositMachine), "badgeReader", missing);
        Property(typeof(Bucket), "CurrentUnits", missing);
        Property(typeof(Bucket), "ResourceData", missing);

        // Mining rig.
        Method(typeof(MiningRig), "Setup", missing, typeof(UnityEngine.SceneManagement.Scene));
        // MakeByRefType describes a ref or out parameter. A plain MiningRig type here would not
        // match that signature, so the lookup would fail and the method would be listed as
        // missing.
        Method(typeof(MiningRig), "ServerBinSpot", missing, typeof(Vector3), typeof(MiningRig).MakeByRefType());
        Method(typeof(MiningRig), "BuildBin", missing);
        Method(typeof(MiningRig), "RebuildHose", missing);
        Method(typeof(MiningRig), "AddToBin", missing, typeof(int), typeof(int), typeof(float));
        Method(typeof(MiningRig), "OnDug", missing, typeof(float), typeof(int), typeof(int));
        Method(typeof(MiningRig), "ServerDig", missing);
        Method(typeof(MiningRig), "ServerTakeShell", missing);
        Method(typeof(MiningRig), "FleshUnder", missing,
            typeof(Vector3), typeof(Vector3), typeof(float), typeof(Vector3).MakeByRefType());
        Method(typeof(MiningRig), "UpdateLegs", missing);
        Method(typeof(MiningRig), "Update", missing);
        Property(typeof(MiningRig), "PlantedAt", missing);
        Method(typeof(MiningRig), "ServerFinish", missing);
        Method(typeof(MiningRig), "ServerSweepForLeftovers", missing);
        Method(typeof(MiningRig), "ServerRegrow", missing);
        Method(typeof(MiningRig), "ServerAutoDetach", missing);
        Method(typeof(MiningRig), "ServerLeaveTank", missing);
        Method(typeof(MiningRig), "ServerPopOff", missing, typeof(bool));
        Field(typeof(MiningRig), "_detachAt", missing);
        Field(typeof(MiningRig), "_spentSpots", missing);
        Field(typeof(MiningRig), "_floorBitten", missing);

        // Terrain types.
        Method(typeof(EggTerrain), "GetTerrainTypeAt", missing, typeof(Vector3));
        Property(typeof(EggTerrain), "TypeRegistry", missing);
        // The int argument picks this overload. Every type also has the parameterless
        // object.GetType, so a name-only check would not prove that this method exists.
        Method(typeof(TerrainTypeRegistry), "GetType", missing, typeof(int));
        Field(typeof(TerrainType), "resourceType", missing);

        // The server digging primitive.
        Method(typeof(EggTerrainSync), "ServerRigDig", missing,
            typeof(Vector3), typeof(float), typeof(float), typeof(TerrainType[]), typeof(Action<float, int>));

        // Keepers.
        Method(typeof(MiningRig), "ApplyItemSaveData", missing,
            typeof(Dictionary<string, string>));
        Field(typeof(MiningRig), "_biteAt", missing);
        Field(typeof(MiningRig), "_spotSurface", missing);
        Field(typeof(MiningRig), "_spotNormal", missing);
        Field(typeof(HeldItem), "maxDurability", missing);
        Field(typeof(HeldItem), "worldInfoKey", missing);
        Method(typeof(HeldItem), "GetInfoAttributes", missing, typeof(List<ItemAttribute>));
        Method(typeof(HeldItem), "GetItemAttributes", missing, typeof(List<ItemAttribute>));
        // A get_ name is a property getter looked up as a method, so this checks the accessor
        // itself rather than the property.
        Method(typeof(HeldItem), "get_ShowsDurability", missing);
        Method(typeof(HeldItem), "get_InfoAnchor", missing);
        Method(typeof(Wrench), "WouldAffect", missing, typeof(RaycastHit));
        Method(typeof(Wrench), "OnSwingHit", missing, typeof(RaycastHit));
        Method(typeof(Wrench), "CmdRepairHit", missing,
            typeof(Mirror.NetworkIdentity), typeof(Vector3), typeof(Mirror.NetworkConnectionToClient));
        // This long name is checked with the same three argument types as CmdRepairHit, so both
        // must keep that signature to pass.
        Method(typeof(Wrench), "UserCode_CmdRepairHit__NetworkIdentity__Vector3__NetworkConnectionToClient", missing,
            typeof(Mirror.NetworkIdentity), typeof(Vector3), typeof(Mirror.NetworkConnectionToClient));
        Method(typeof(Wrench), "RpcRepairFeedback", missing,
            typeof(Mirror.NetworkIdentity), typeof(bool), typeof(float), typeof(Vector3));
        Field(typeof(Wrench), "conditionPerHit", missing);
        Method(typeof(IncrementalTank), "ServerRigLump", missing,
            typeof(MiningRig), typeof(Vector3), typeof(int), typeof(float));
        Method(typeof(EggTerrainSync), "ServerSpawnFleshPickup", missing,
            typeof(Vector3), typeof(Vector3), typeof(float), typeof(byte));
        Method(typeof(EggTerrainSync), "ServerReportMinedLayers", missing);
        Method(typeof(EggShellSync), "ServerProcessPeel", missing,
            typeof(int), typeof(Mirror.NetworkIdentity), typeof(Mirror.NetworkConnectionToClient), typeof(bool), typeof(Vector3));
        Method(typeof(WorldSeed), "EggSalt", missing);
        Property(typeof(RunRecord), "RunId", missing);
        Field(typeof(BreakManager), "_endGameStarted", missing);
        Property(typeof(BreakManager), "Network_eggTouchdownTime", missing);
        Property(typeof(BreakManager), "Clock", missing);
        Method(typeof(DayClock), "Unfreeze", missing);
        Method(typeof(DayClock), "Resume", missing);
        Method(typeof(LocalizationManager), "GetText", missing, typeof(string), typeof(System.Random), typeof(string));
        Method(typeof(GameManager), "BackToMenu", missing);
        Method(typeof(MyNetworkManager), "ReturnToMenu", missing, typeof(string));
        Method(typeof(MyNetworkManager), "OnServerReady", missing);
        Method(typeof(SaveManager), "Save", missing);
        Method(typeof(SaveManager), "LoadCheckpoint", missing);
        Property(typeof(SaveManager), "IsLoading", missing);
        Property(typeof(SaveManager), "SaveBlockedReason", missing);
        Method(typeof(SaveFile), "Read", missing);
        Method(typeof(SaveFile), "Write", missing);
        Method(typeof(SaveSlots), "WorldPath", missing);
        Method(typeof(SaveSlots), "BaselinePath", missing);
        Property(typeof(CinematicSequence), "AnyPlaying", missing);
        Method(typeof(CinematicSequence), "Stop", missing);
        Method(typeof(CartCargoBed), "ServerReleaseSlot", missing);
        Method(typeof(Player), "ServerWakeUp", missing);
        Method(typeof(Player), "ServerRecoverTo", missing);
        Method(typeof(Player), "ServerSleepInBed", missing);
        Method(typeof(Player), "RecoverFromLocalRagdoll", missing);
        Field(typeof(Player), "_asleepStanding", missing);
        Property(typeof(Player), "IsAsleep", missing);
        Property(typeof(Player), "IsRagdolled", missing);
        Method(typeof(Bed), "GetForPlayer", missing, typeof(int));
        Property(typeof(Bed), "SleepPoint", missing);
        Method(typeof(MusicDirector), "EnterSleep", missing);
        Method(typeof(HudWaypoints), "Clear", missing, typeof(string));
        Method(typeof(Tips), "MarkSeenQuietly", missing, typeof(string));
        Field(typeof(ToolboxHintWaypoint), "_hinted", missing);
        Field(typeof(CreatureWarningDirector), "calmingStation", missing);
        Field(typeof(ComputerStation), "badgeReader", missing);
        Property(typeof(CreatureWarningDirector), "WarningActive", missing);
        Property(typeof(CreatureWarningDirector), "SolvesThisCycle", missing);
        Method(typeof(CreatureWarningDirector), "ServerDebugSolve", missing);
        Method(typeof(FinanceManager), "Debit", missing);
        Method(typeof(FinanceManager), "Credit", missing);
        Method(typeof(Tips), "ShowNotice", missing, typeof(string));
        foreach (var name in new[]
        {
            "gate", "shatteredGate", "explosion", "glowLight", "impactFlash", "_taken",
        })
        {
            // Each ExitDoor name is checked on its own, so a partial rename lists only the names
            // that are actually gone.
            Field(typeof(ExitDoor), name, missing);
        }
        Property(typeof(ExitDoor), "Network_open", missing);
        foreach (var name in new[]
        {
            "_sequence", "_cookingForReal", "_piecesRevealed",
            "_power", "_steamPower", "_firePower",
            "_spawnedChicken", "_liveChicken", "_cookedChicken",
            "_steamSystems", "_particlesToStop",
        })
        {
            Field(typeof(CoopOven), name, missing);
        }
        foreach (var name in new[]
        {
            "_movingBox", "_restPos", "_shown", "_boxedChicken", "_lidAnimator", "_roll",
        })
        {
            Field(typeof(ChickenBox), name, missing);
        }
        Property(typeof(ChickenBox), "Network_state", missing);
        Property(typeof(ChickenBox), "Network_boxedPos", missing);
        Property(typeof(ChickenBox), "Network_boxedRot", missing);
        Property(typeof(ChickenBox), "Network_boxedScale", missing);
        Property(typeof(TerrainSpike), "IsEmbedded", missing);
        Method(typeof(TerrainSpike), "ServerComeLoose", missing);
        Field(typeof(EggMeshGenerator), "_height", missing);
        Field(typeof(EggTerrain), "numChunks", missing);

        // The recipe layer.
        Method(typeof(EggTerrain), "ApplyRecipeGrid", missing, typeof(Vector3Int));
        Method(typeof(EggTerrain), "RebuildForRecipe", missing, typeof(Vector3Int));
        Method(typeof(EggShellManager), "RebuildForRecipe", missing, typeof(int), typeof(float));
        Property(typeof(EggShellManager), "InitialChunkCount", missing);

        // The hatch sequence.
        Method(typeof(EggClawIntro), "RecaptureEggRest", missing);
        Method(typeof(EggClawIntro), "Finish", missing);
        Method(typeof(EggClawIntro), "PlayHatDelivery", missing);
        Method(typeof(EventDirector), "Update", missing);
        Field(typeof(EggClawIntro), "_cargo", missing);
        Field(typeof(EggClawIntro), "_eggRoot", missing);

        Method(typeof(EggVitals), "RecaptureEggCentre", missing);

        Field(typeof(EggShellManager), "_shellMaterial", missing);
        Field(typeof(EggShellManager), "_peelableMaterial", missing);

        Property(typeof(EggSkin), "IsWorn", missing);
        Property(typeof(EggSkin), "Worn", missing);
        Method(typeof(LabGateway), "Open", missing);
        Property(typeof(LabGateway), "HasOpened", missing);

        // An empty list means every lookup above succeeded. Log is read with ?., so if the plugin
        // has not set it yet, neither line is written.
        if (missing.Count == 0)
        {
            EggstendedPlayPlugin.Log?.LogInfo("[SelfCheck] PASS: all Harmony/reflection targets present.");
        }
        else
        {
            EggstendedPlayPlugin.Log?.LogError(
                "[SelfCheck] FAIL: missing " + string.Join(", ", missing));
        }
    }

    // Credits-playtest fast-forward: the cutscene's holds and the roll
    // speed, tuned down so the completion screen is reachable quickly.
    internal static void ApplyFastCredits(GameEndUI ui)
    {
        // The null check must come first, because Set and FieldValue call target.GetType(), which
        // would throw on a null instance.
        if (ui == null)
        {
            return;
        }
        // Set only guards against a missing field. The value is boxed as a float, so the game
        // field must accept a float for FieldInfo.SetValue to work.
        Set(ui, "cookedStartDelay", 0.5f);
        Set(ui, "escapedStartDelay", 0.5f);
        Set(ui, "rollSpeed", 4000f);
        Set(ui, "fadeDuration", 0.15f);
        Set(ui, "holdBeforeRoll", 0f);
        Set(ui, "delayBeforeMenu", 0.5f);
        // The pattern match skips the frame-rate change when the field is missing, holds null, or
        // holds another type, so only a real TimelapseCreditsPlayer is changed.
        if (FieldValue(ui, "timelapse") is TimelapseCreditsPlayer timelapse)
        {
            // This lookup uses TimelapseCreditsPlayer itself rather than the instance's runtime
            // type. Unlike Set, it skips the write without a warning when the field is not found.
            var fpsField = AccessTools.Field(typeof(TimelapseCreditsPlayer), "_framesPerSecond");
            if (fpsField != null)
            {
                fpsField.SetValue(timelapse, 60f);
            }
        }
        EggstendedPlayPlugin.Log?.LogInfo("[SelfCheck] fast credits applied (debug).");
    }

    // One-time egg facts read from the live egg and terrain objects.
    internal static IEnumerator LogEggFacts()
    {
        // Polls once per frame because the egg objects may not exist yet when the coroutine
        // starts. A yield of null waits one frame, so this gives up after 300 frames with no
        // EggMeshGenerator.
        for (var frame = 0; frame < 300; frame++)
        {
            var egg = UnityEngine.Object.FindAnyObjectByType<EggMeshGenerator>();
            var terrain = UnityEngine.Object.FindAnyObjectByType<EggTerrain>();
            // Only the egg is required. If terrain is still null, its three values stay "?" and
            // the line is logged anyway on this frame.
            if (egg != null)
            {
                // The stored _height is logged as halfHeight and doubled for totalHeight. For
                // example, a stored 3.5 reports totalHeight=7.
                var halfHeight = GetFloat(egg, "_height");
                var radius = GetFloat(egg, "_radius");
                var sharpness = GetFloat(egg, "_sharpness");
                var shell = GetFloat(egg, "_shellThickness");
                var chunks = "?"; var points = "?"; var thickness = "?";
                if (terrain != null)
                {
                    // Each terrain field is looked up separately, so one missing name turns only
                    // its own value into "?".
                    var chunksField = AccessTools.Field(typeof(EggTerrain), "numChunks");
                    var pointsField = AccessTools.Field(typeof(EggTerrain), "numPointsPerAxis");
                    var thicknessField = AccessTools.Field(typeof(EggTerrain), "terrainThickness");
                    // GetValue boxes the field's value and ToString formats it as it is; unlike
                    // the egg values, no format string is applied.
                    chunks = chunksField != null ? chunksField.GetValue(terrain).ToString() : "?";
                    points = pointsField != null ? pointsField.GetValue(terrain).ToString() : "?";
                    thickness = thicknessField != null ? thicknessField.GetValue(terrain).ToString() : "?";
                }
                EggstendedPlayPlugin.Log?.LogInfo(
                    $"[SelfCheck] egg: halfHeight={halfHeight:0.###} totalHeight={halfHeight * 2f:0.###} " +
                    $"radius={radius:0.###} sharpness={sharpness:0.###} shell={shell:0.###} " +
                    $"chunks={chunks} points={points} terrainThickness={thickness}");
                // yield break ends the coroutine after the first successful log, so the facts are
                // written once per run of the coroutine.
                yield break;
            }
            yield return null;
        }
        // Reached only after all 300 frames pass without an egg. This goes through Verbose rather
        // than Log, unlike the other messages here.
        EggstendedPlayPlugin.Verbose("[SelfCheck] no EggMeshGenerator found in this scene.");
    }

    /// <summary>
    /// Returns -1 when the field is missing or its value is not a boxed float. An int or double
    /// field also gives -1, so -1 in the log marks a value that could not be read.
    /// </summary>
    private static float GetFloat(object target, string field)
    {
        var info = AccessTools.Field(target.GetType(), field);
        return info != null && info.GetValue(target) is float value ? value : -1f;
    }

    private static object FieldValue(object target, string field)
    {
        // Returns null both when the field is missing and when it holds null. Callers cannot tell
        // these cases apart; ApplyFastCredits treats both the same way.
        return AccessTools.Field(target.GetType(), field)?.GetValue(target);
    }

    /// <summary>
    /// A missing field logs a warning and returns instead of throwing. One renamed field therefore
    /// does not stop the remaining timings from being applied.
    /// </summary>
    private static void Set(object target, string field, object value)
    {
        var info = AccessTools.Field(target.GetType(), field);
        if (info == null)
        {
            EggstendedPlayPlugin.Log?.LogWarning($"[SelfCheck] fast credits: field '{field}' missing.");
            return;
        }
        info.SetValue(target, value);
    }

    /// <summary>
    /// AccessTools.Field searches non-public members and base types, so a private field or one
    /// moved to a base class still passes.
    /// </summary>
    private static void Field(Type type, string name, List<string> missing)
    {
        if (AccessTools.Field(type, name) == null)
        {
            missing.Add($"{type.Name}.{name}");
        }
    }
    /// <summary>
    /// Empty args means no parameter types were given. The name-only lookup then accepts any
    /// overload with that name, while a non-empty args list needs an exact parameter match.
    /// </summary>
    private static void Method(Type type, string name, List<string> missing, params Type[] args)
    {
        var found = args.Length == 0
            ? AccessTools.Method(type, name)
            : AccessTools.Method(type, name, args);
        if (found == null)
        {
            // The trailing "()" sets method entries apart from fields and properties in the
            // failure line.
            missing.Add($"{type.Name}.{name}()");
        }
    }
    /// <summary>
    /// Properties are recorded without "()", in the same form as fields, so the group comments in
    /// Run are the way to tell them apart.
    /// </summary>
    private static void Property(Type type, string name, List<string> missing)
    {
        // A property is found here whatever accessors it has; this check does not confirm that a
        // getter or setter exists.
        if (AccessTools.Property(type, name) == null)
        {
            missing.Add($"{type.Name}.{name}");
        }
    }
}
