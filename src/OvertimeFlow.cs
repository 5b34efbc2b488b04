/*
 * Drives a host-side "overtime" that follows an ending, an exit-to-menu press during credits, or
 * an EGG TOSS. The server saves the world, strips the egg, scaffold, pickups and removed deposits
 * from that save, writes it back and loads it as a checkpoint. It then rebuilds the egg with a
 * fresh random seed, re-arms the game's ending state and queues a replacement egg delivery for the
 * next start of work. Three Mirror messages with hand-written codecs tell clients to black out,
 * resize the egg and wake. Static flags are shared across calls: _endingSeen gates
 * ServerCreditsDone, _resetting keeps two resets from overlapping, and Pending links the finished
 * reset to OnStartWork.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace CrackEggstendedPlay
{
    /// <summary>Host overtime after credits; wake and egg resize travel by Mirror.</summary>
    internal static class OvertimeFlow
    {
        /// <summary>The post-credits replacement egg is queued for the wake.</summary>
        internal static bool Pending;

        /// <summary>Suppresses only the checkpoint-save marker, never the shed read.</summary>
        internal static bool SuppressMarker;

        /// <summary>
        /// True while ServerResetRoutine runs. It makes OnServerEndGame, ServerCreditsDone and
        /// ServerTossEgg refuse to start anything, and it ends FallbackTimer's wait early.
        /// </summary>
        static bool _resetting;
        /// <summary>
        /// Set when an ending is reached or a reset is requested. ServerCreditsDone requires it and
        /// clears it at once, so one ending starts at most one reset.
        /// </summary>
        static bool _endingSeen;
        /// <summary>
        /// Cleared whenever EnsureHandlers runs with no active client, so the next client session
        /// registers its handlers again.
        /// </summary>
        static bool _handlersRegistered;

        /// <summary>
        /// Installs the codecs for the three messages in Mirror's static Writer/Reader tables, then
        /// registers client handlers if a client is active and adds the overtime PA line.
        /// </summary>
        internal static void Init()
        {
            Writer<OvertimeWakeMessage>.write = WriteWake;
            Reader<OvertimeWakeMessage>.read = ReadWake;
            Writer<OvertimeEggResizeMessage>.write = WriteEggResize;
            Reader<OvertimeEggResizeMessage>.read = ReadEggResize;
            Writer<OvertimeBlackoutMessage>.write = WriteBlackout;
            Reader<OvertimeBlackoutMessage>.read = ReadBlackout;
            EnsureHandlers();
            EnsureOvertimeAnnouncement();
        }

        /// <summary>
        /// Brings a late-joining connection up to the current egg, but only once a seeded rebuild
        /// has happened. The height sent is AppliedHeight when it is positive and the configured
        /// EggHeight otherwise; with AppliedHeight 0, for example, the configured value goes out.
        /// </summary>
        internal static void SendEggCatchUp(NetworkConnectionToClient conn)
        {
            if (!NetworkServer.active || conn == null || !EggEnlargement.EggSeedActive)
                return;
            float height = EggEnlargement.AppliedHeight > 0 ? EggEnlargement.AppliedHeight : EggstendedPlayPlugin.EggHeight;
            conn.Send(new OvertimeEggResizeMessage { totalHeight = height, eggSeed = EggEnlargement.EggSeed });
            EggstendedPlayPlugin.Log?.LogInfo($"[Egg] sent overtime resize catch-up to connection {conn.connectionId}.");
        }

        /// <summary>Called on real main-menu entry; clears states.</summary>
        internal static void ResetForNewScene()
        {
            // Clearing _endingSeen also makes a waiting FallbackTimer leave its loop without
            // calling ServerCreditsDone.
            Pending = false;
            _endingSeen = false;
            _resetting = false;
        }

        /// <summary>Per client after its local GameManager exists; registers the overtime handlers once.</summary>
        internal static void EnsureHandlers()
        {
            // With no client running, nothing is registered; the flag is dropped so a later client
            // start registers again.
            if (!NetworkClient.active)
            {
                _handlersRegistered = false;
                return;
            }
            if (_handlersRegistered) return;
            // The false argument turns off Mirror's authentication requirement, so these messages
            // are handled on connections that have not yet authenticated.
            NetworkClient.RegisterHandler<OvertimeWakeMessage>(OnWake, false);
            NetworkClient.RegisterHandler<OvertimeEggResizeMessage>(OnEggResize, false);
            NetworkClient.RegisterHandler<OvertimeBlackoutMessage>(OnBlackout, false);
            _handlersRegistered = true;
            EggstendedPlayPlugin.Verbose("[Overtime] network handlers registered.");
        }

        // The wake and blackout messages are empty markers; custom codecs avoid reflection-based serialization.
        static void WriteWake(NetworkWriter writer, OvertimeWakeMessage message) { }
        static OvertimeWakeMessage ReadWake(NetworkReader reader) => default;
        /// <summary>
        /// The resize message goes on the wire as a float followed by an int. ReadEggResize must
        /// read the two fields in that same order.
        /// </summary>
        static void WriteEggResize(NetworkWriter writer, OvertimeEggResizeMessage message)
        { writer.WriteFloat(message.totalHeight); writer.WriteInt(message.eggSeed); }
        static OvertimeEggResizeMessage ReadEggResize(NetworkReader reader)
        => new OvertimeEggResizeMessage { totalHeight = reader.ReadFloat(), eggSeed = reader.ReadInt() };
        static void WriteBlackout(NetworkWriter writer, OvertimeBlackoutMessage message) { }
        static OvertimeBlackoutMessage ReadBlackout(NetworkReader reader) => default;

        /// <summary>
        /// Runs on each client, including the host's own client, when the server starts a reset.
        /// </summary>
        static void OnBlackout(OvertimeBlackoutMessage message)
        {
            EndUi.ShowBlackout();
        }

        static void OnEggResize(OvertimeEggResizeMessage message)
        {
            EggstendedPlayPlugin.Log?.LogInfo(
                $"[Egg] resize message: {message.totalHeight:0.###} m, seed {message.eggSeed}.");
            // The host's seed is stored before the rebuild starts, so this client builds the same
            // egg shape as the host at the given height.
            EggEnlargement.SetSeed(message.eggSeed);
            EggstendedPlayPlugin.Instance.StartCoroutine(
                EggEnlargement.ResizeAndRebuild(message.totalHeight, forceRebuild: true));
        }

        static void OnWake(OvertimeWakeMessage message)
        {
            EggstendedPlayPlugin.Log?.LogInfo("[Overtime] wake received.");
            // Makes sure the PA line exists on this client before the end UI is lifted.
            EnsureOvertimeAnnouncement();
            EndUi.Wake();
        }

        // ---- Server: triggering overtime out of the ending sequence ----

        /// <summary>Server: an ending was reached. Overtime is queued; the fallback timer starts the reset
        /// if nothing reports the credits as finished.</summary>
        internal static void OnServerEndGame(GameEnding ending)
        {
            // Runs only on the server, and only for a real ending. It runs once per ending and
            // never while a reset is running.
            if (!NetworkServer.active || ending == GameEnding.None || _endingSeen || _resetting)
                return;
            _endingSeen = true;
            EggstendedPlayPlugin.Log?.LogInfo($"[Overtime] ending {ending} seen; overtime is queued.");
            // The fallback timer runs alongside the credits. A normal ServerCreditsDone call
            // clears _endingSeen, which stops the timer.
            EggstendedPlayPlugin.Instance.StartCoroutine(FallbackTimer());
        }

        static IEnumerator FallbackTimer()
        {
            // A setting of zero or less disables the fallback altogether.
            float fallback = EggstendedPlayPlugin.CreditsFallbackSeconds;
            if (fallback <= 0f) yield break;
            float started = Time.realtimeSinceStartup;
            // Counts real time, so a paused or slowed game clock does not stretch it. With a
            // setting of 30, the reset is forced after 30 real seconds unless the credits finish,
            // a reset starts or the scene is reset first.
            while (_endingSeen && !_resetting && Time.realtimeSinceStartup - started < fallback)
                yield return null;
            if (_endingSeen && !_resetting)
            {
                EggstendedPlayPlugin.Log?.LogWarning(
                    "[Overtime] credits never finished; starting the reset on the fallback timer.");
                ServerCreditsDone();
            }
        }

        /// <summary>Server: the host pressed Exit to Menu mid-credits; overtime starts instead.</summary>
        internal static void ServerExitToMenuPressed()
        {
            if (!NetworkServer.active) return;
            EggstendedPlayPlugin.Log?.LogInfo("[Overtime] exit-to-menu intercepted; starting overtime.");
            // Marks an ending as seen so that ServerCreditsDone's guard passes even if no ending
            // was reported.
            _endingSeen = true;
            ServerCreditsDone();
        }

        /// <summary>Server: the EGG TOSS. Same reset as a finished credits, without an ending.</summary>
        internal static bool ServerTossEgg(out string message)
        {
            // On failure, returns false with a reason for the caller to show. On success, the
            // guards in ServerCreditsDone are already met, so the reset really starts.
            if (!NetworkServer.active)
            {
                message = "EGG TOSS is host-side.";
                return false;
            }
            if (_resetting)
            {
                message = "A reset is already running.";
                return false;
            }
            EggstendedPlayPlugin.Log?.LogInfo("[Overtime] EGG TOSS: rebuilding the egg without an ending.");
            _endingSeen = true;
            ServerCreditsDone();
            message = "Egg tossed: resetting the world and rebuilding the egg.";
            return true;
        }

        // ---- The reset ----

        internal static void ServerCreditsDone()
        {
            // Clearing _endingSeen before starting keeps FallbackTimer from triggering a second
            // reset. The coroutine sets _resetting in its first step, before its first yield.
            if (!NetworkServer.active || _resetting || !_endingSeen)
                return;
            _endingSeen = false;
            EggstendedPlayPlugin.Instance.StartCoroutine(ServerResetRoutine());
        }

        /// <summary>Pull every player back to their spawn point and wake them.</summary>
        static void RecoverAllPlayersToSpawns()
        {
            // Moves every player to the spawn point for its index and wakes it, skipping entries
            // with no controller or player.
            if (GameManager.instance == null) return;
            foreach (PlayerController pc in GameManager.instance.GetAllPlayerControllers())
            {
                if (pc == null || pc.player == null) continue;
                (Vector3 pos, Quaternion rot) = GameManager.instance.GetSpawnPoint(pc.index);
                pc.player.ServerRecoverTo(pos, rot);
                pc.player.ServerWakeUp();
            }
        }

        /// <summary>The brief handoff: each player tucked into their own bed, or at their spawn point if
        /// they have none.</summary>
        static void SleepAllPlayersInBeds()
        {
            if (GameManager.instance == null) return;
            foreach (PlayerController pc in GameManager.instance.GetAllPlayerControllers())
            {
                if (pc == null || pc.player == null) continue;
                Bed bed = Bed.GetForPlayer(pc.index);
                Vector3 pos;
                Quaternion rot;
                // Uses the bed's sleep point when the player has a bed that defines one, and falls
                // back to the spawn point otherwise. The player is moved there first and then put
                // to sleep in place.
                if (bed != null && bed.SleepPoint != null)
                {
                    pos = bed.SleepPoint.position;
                    rot = bed.SleepPoint.rotation;
                }
                else
                {
                    (pos, rot) = GameManager.instance.GetSpawnPoint(pc.index);
                }
                pc.player.ServerRecoverTo(pos, rot);
                pc.player.ServerSleepInBed(pos, 0f, false);
            }
        }

        /// <summary>
        /// Only wakes players and does not move them; positioning is left to the caller.
        /// </summary>
        static void WakeAllPlayersOnly()
        {
            if (GameManager.instance == null) return;
            foreach (PlayerController pc in GameManager.instance.GetAllPlayerControllers())
                if (pc != null && pc.player != null)
                    pc.player.ServerWakeUp();
        }

        /// <summary>Knock embedded, unheld support spikes loose and fling them away from the egg.</summary>
        static int EjectSupportSpikes()
        {
            // Only spikes that are embedded and not held are loosened. The push is measured from
            // the egg's position, or from the world origin when no egg exists.
            TerrainSpike[] spikes = UnityEngine.Object.FindObjectsByType<TerrainSpike>(
                FindObjectsSortMode.None);
            EggMeshGenerator egg = UnityEngine.Object.FindAnyObjectByType<EggMeshGenerator>();
            Vector3 center = egg != null ? egg.transform.position : Vector3.zero;
            int ejected = 0;
            foreach (TerrainSpike spike in spikes)
            {
                if (spike == null || !spike.IsEmbedded || spike.Holder != null)
                    continue;
                // The spike comes loose even when it has no Rigidbody. Such a spike is not flung
                // and is not counted.
                spike.ServerComeLoose();
                Rigidbody body = spike.GetComponent<Rigidbody>();
                if (body == null) continue;
                body.isKinematic = false;
                body.useGravity = true;
                // Outward from the egg with an upward kick.
                Vector3 outward = spike.transform.position - center;
                // A spike within 0.1 m of the centre would normalize a near-zero vector, so it is
                // sent straight up instead.
                if (outward.sqrMagnitude < 0.01f) outward = Vector3.up;
                // The velocity is 12 m/s outward plus 3 m/s upward, with up to 2 m/s of random
                // jitter. A spike 5 m east of the egg leaves at roughly (12, 3, 0) m/s, plus a
                // random spin of up to 8 rad/s.
                Vector3 velocity = outward.normalized * 12f + Vector3.up * 3f
                    + UnityEngine.Random.insideUnitSphere * 2f;
                body.linearVelocity = velocity;
                body.angularVelocity = UnityEngine.Random.insideUnitSphere * 8f;
                ejected++;
            }
            if (ejected > 0)
                EggstendedPlayPlugin.Log?.LogInfo($"[Overtime] ejected {ejected} embedded support spike(s).");
            return ejected;
        }

        /// <summary>Put the game's own ending machinery back to zero so the next ending can arm afresh.</summary>
        static void ReArmEnding()
        {
            // Resets the networked ending to None and clears private bookkeeping through
            // reflection. A missing field only logs a warning, so the remaining fields are still
            // reset.
            GameEndController gec = UnityEngine.Object.FindAnyObjectByType<GameEndController>();
            if (gec != null)
            {
                gec.Network_ending = GameEnding.None;
                SetField(gec, "_endingUnderway", false);
                SetField(gec, "_registered", 0);
                SetField(gec, "_eaten", 0);
                SetField(gec, "_debugNames", null);
            }
            else
            {
                EggstendedPlayPlugin.Log?.LogWarning("[Overtime] no GameEndController to re-arm.");
            }
            BreakManager bm = BreakManager.instance;
            if (bm != null)
            {
                // Clears the break manager's end-game flag and unfreezes its clock before
                // resetting the ending props.
                SetField(bm, "_endGameStarted", false);
                bm.Clock?.Unfreeze();
            }
            EndingProps.ResetServer();
        }

        // ---- Host: the wake ----

        /// <summary>Server: work starts; if overtime is pending, play the replacement egg delivery.</summary>
        internal static void OnStartWork()
        {
            // Runs on the server when work starts, and only once per completed reset because
            // Pending is cleared straight away.
            if (!NetworkServer.active || !Pending)
                return;
            Pending = false;
            EggstendedPlayPlugin.Log?.LogInfo("[Overtime] hatch opened; playing the replacement egg delivery.");
            OvertimeWorkOrders.Begin();
            BreakManager bm = BreakManager.instance;
            // Aim the landing at the respawned egg before the wake plays it.
            EggClawIntro introForLanding = UnityEngine.Object.FindAnyObjectByType<EggClawIntro>();
            // The touchdown time is now plus the intro's remaining seconds. It is set before the
            // intro RPC so that clients aim the landing correctly.
            if (bm != null && introForLanding != null)
                bm.Network_eggTouchdownTime = GameTime.Now + introForLanding.SecondsUntilTouchdown;
            // In story mode the day clock is unfrozen and resumed with the hatch.
            if (GameMode.IsStory && bm != null && bm.Clock != null)
            {
                bm.Clock.Unfreeze();
                bm.Clock.Resume();
                EggstendedPlayPlugin.Log?.LogInfo("[Overtime] day clock unfrozen and resumed with the hatch.");
            }
            // The delivery lock is taken only when a claw intro exists to end it.
            if (introForLanding != null)
                EggDeliveryLock.Begin("overtime hatch");
            AnnounceOvertime();
            // The private RPC is looked up and invoked by reflection with no arguments. If the
            // method or the BreakManager is missing, only an error is logged.
            var rpc = AccessTools.Method(typeof(BreakManager), "RpcPlayClawIntro");
            if (rpc != null && bm != null) rpc.Invoke(bm, null);
            else EggstendedPlayPlugin.Log?.LogError("[Overtime] could not find BreakManager.RpcPlayClawIntro.");
        }

        // ---- The overtime announcement ----

        static void AnnounceOvertime()
        {
            PADirector pa = PADirector.instance;
            if (pa == null)
            {
                EggstendedPlayPlugin.Log?.LogError("[Overtime] no PADirector; overtime announcement not played.");
                return;
            }
            // Makes sure the approval line is registered on the host before the two announcements
            // play in order.
            EnsureOvertimeAnnouncement();
            pa.ServerAnnounce("IncOvertimeBegin");
            pa.ServerAnnounce("OvertimeApproved");
        }

        /// <summary>Add the overtime-approval line to the PA script. Idempotent: the line is added only if
        /// absent.</summary>
        static void EnsureOvertimeAnnouncement()
        {
            // Builds one occurrence with one option holding a single line, keyed to the
            // localisation key. This method is called from Init, OnWake and AnnounceOvertime; the
            // Find check stops each later call from adding a duplicate.
            PAScript ps = PAScript.Instance;
            if (ps == null)
            {
                EggstendedPlayPlugin.Log?.LogError("[Overtime] no PAScript; cannot add the overtime line.");
                return;
            }
            if (ps.Find("OvertimeApproved") == null)
            {
                var announce = new PAAnnouncementDef
                {
                    id = "OvertimeApproved",
                    occurrences = new System.Collections.Generic.List<PAOccurrence>
                    {
                        new PAOccurrence
                        {
                            options = new System.Collections.Generic.List<System.Collections.Generic.List<PALine>>
                            {
                                new System.Collections.Generic.List<PALine>
                                {
                                    new PALine { key = "PA_OvertimeApproved" }
                                }
                            }
                        }
                    }
                };
                ps.announcements.Add(announce);
                EggstendedPlayPlugin.Verbose("[Overtime] added the OvertimeApproved PA line.");
            }
        }

        static void SetField(object target, string name, object value)
        {
            // Looks the field up on the object's runtime type through AccessTools, which also
            // finds non-public fields.
            FieldInfo f = AccessTools.Field(target.GetType(), name);
            if (f != null) f.SetValue(target, value);
            else EggstendedPlayPlugin.Log?.LogWarning(
                $"[Overtime] field '{name}' not found on {target.GetType().Name}.");
        }

        /// <summary>An aborted reset sends the wake, so the blackout shown at its start is lifted for everyone.</summary>
        static void WakeAfterAbort()
        {
            // Sends the wake to every ready remote client and lifts the blackout on the host's own
            // client. Pending stays false, so no delivery plays on the next start of work.
            if (NetworkServer.active) NetworkServer.SendToReady(new OvertimeWakeMessage { });
            if (NetworkClient.active) EndUi.Wake();
        }

        /// <summary>
        /// Runs the whole reset in a fixed order. The blackout comes first, then waits for saves
        /// and cinematics, then clearing of tools, rigs and spikes. Next come the save, rewrite and
        /// checkpoint load, then the egg rebuild, re-arming and a bed handoff, and finally the
        /// wake. Every abort path sends the wake and clears _resetting.
        /// </summary>
        static IEnumerator ServerResetRoutine()
        {
            // Set first so that every other entry point sees a reset underway for the rest of the
            // routine.
            _resetting = true;
            EggstendedPlayPlugin.Log?.LogInfo("[Overtime] starting world reset.");
            // Remote ready clients get the blackout by message; the host's own client is blacked
            // out directly.
            if (NetworkServer.active) NetworkServer.SendToReady(new OvertimeBlackoutMessage { });
            if (NetworkClient.active) EndUi.ShowBlackout();

            SaveManager sm = SaveManager.Instance;
            if (sm == null)
            {
                EggstendedPlayPlugin.Log?.LogError("[Overtime] no SaveManager; reset aborted.");
                WakeAfterAbort();
                _resetting = false;
                yield break;
            }

            // Wait for any in-flight save or load to land first.
            float guard = Time.realtimeSinceStartup + 60f;
            // Waits up to 60 real seconds for a pending save or load, then carries on either way.
            while ((sm.IsLoading || sm.AsyncSaveRunning) && Time.realtimeSinceStartup < guard)
                yield return null;

            // Let any running cinematic finish; stop it if it does not.
            float cinematicGuard = Time.realtimeSinceStartup + 45f;
            // Waits up to 45 real seconds for cinematics, then stops any that are still playing.
            while (CinematicSequence.AnyPlaying && Time.realtimeSinceStartup < cinematicGuard)
                yield return null;
            if (CinematicSequence.AnyPlaying)
            {
                EggstendedPlayPlugin.Log?.LogWarning(
                    "[Overtime] cinematic never ended; stopping it before the reset.");
                EndUi.StopCinematics();
            }

            // Drop the rack tools, detach the mining rigs and eject support spikes while the world still
            // exists; give anything that moved a moment to settle.
            int droppedTools = RackTools.ServerDropAllRackTools();
            int detachedRigs = StoryMiningRig.ServerDetachAllRigs();
            int ejectedSupports = EjectSupportSpikes();
            // The 3-second settle happens only when something was dropped, detached or ejected.
            if (droppedTools > 0 || detachedRigs > 0 || ejectedSupports > 0)
                yield return new WaitForSecondsRealtime(3f);

            // Checked after the settle so that the loose objects are already in the world when the
            // save is refused or taken.
            if (sm.SaveBlockedReason != null)
            {
                EggstendedPlayPlugin.Log?.LogError(
                    $"[Overtime] saving is blocked: {sm.SaveBlockedReason}; reset aborted.");
                WakeAfterAbort();
                _resetting = false;
                yield break;
            }

            // Saves, waits one frame, then reads the selected slot's world file back as the ending
            // save.
            sm.Save();
            yield return null;

            string path = SaveSlots.WorldPath(SaveSlots.SelectedSlot);
            SaveFile.ReadResult endingRead = SaveFile.Read(path, SaveFile.LocalHostId);
            if (!endingRead.ok)
            {
                EggstendedPlayPlugin.Log?.LogError(
                    $"[Overtime] couldn't read the ending save: {endingRead.error}; reset aborted.");
                WakeAfterAbort();
                _resetting = false;
                yield break;
            }
            WorldSaveData data;
            try { data = JsonUtility.FromJson<WorldSaveData>(endingRead.json); }
            catch (Exception e)
            {
                EggstendedPlayPlugin.Log?.LogError(
                    $"[Overtime] ending save is unreadable: {e.Message}; reset aborted.");
                WakeAfterAbort();
                _resetting = false;
                yield break;
            }
            if (data == null)
            {
                EggstendedPlayPlugin.Log?.LogError("[Overtime] ending save decoded to nothing; reset aborted.");
                WakeAfterAbort();
                _resetting = false;
                yield break;
            }
            // These four sections are nulled before the file is written back. Everything else
            // keeps the ending's state.
            data.egg = null;
            data.scaffold = null;
            data.pickups = null;
            data.removedDepositIndices = null;

            string basePath = SaveSlots.BaselinePath(SaveSlots.SelectedSlot);
            SaveFile.ReadResult baselineRead = SaveFile.Read(basePath, SaveFile.LocalHostId);
            // The baseline is optional. If it is missing or unreadable, vehicles and pushable
            // scaffolds keep their ending positions.
            if (baselineRead.ok)
            {
                // Vehicle and pushable scaffold positions out of the baseline; everything else stays the ending's.
                try
                {
                    WorldSaveData baseline = JsonUtility.FromJson<WorldSaveData>(baselineRead.json);
                    if (baseline != null)
                    {
                        data.vehicles = baseline.vehicles;
                        data.pushableScaffolds = baseline.pushableScaffolds;
                    }
                }
                catch (Exception e)
                {
                    EggstendedPlayPlugin.Log?.LogWarning(
                        $"[Overtime] baseline is unreadable, leaving vehicle positions alone: {e.Message}");
                }
            }

            // A failed write aborts the reset before any loading happens.
            try { SaveFile.Write(path, JsonUtility.ToJson(data), SaveFile.LocalHostId); }
            catch (Exception e)
            {
                EggstendedPlayPlugin.Log?.LogError(
                    $"[Overtime] couldn't write the overtime save: {e.Message}; reset aborted.");
                WakeAfterAbort();
                _resetting = false;
                yield break;
            }
            EggstendedPlayPlugin.Log?.LogInfo("[Overtime] overtime save written; loading checkpoint.");

            // Players are pulled to their spawns before the load rebuilds the world around them.
            RecoverAllPlayersToSpawns();

            // SuppressMarker stays true from the checkpoint load until the load finishes or 300
            // real seconds pass. It is cleared in both cases, and a load that is still running
            // only logs an error.
            SuppressMarker = true;
            sm.LoadCheckpoint();
            yield return null;
            yield return null;

            // Keep the marker suppressed until the load has finished its work.
            float loadGuard = Time.realtimeSinceStartup + 300f;
            while (sm.IsLoading && Time.realtimeSinceStartup < loadGuard)
                yield return null;
            SuppressMarker = false;
            if (sm.IsLoading)
            {
                EggstendedPlayPlugin.Log?.LogError(
                    "[Overtime] checkpoint load did not finish; overtime remains armed but clients may desync.");
            }

            float newHeight = EggstendedPlayPlugin.EggHeight;
            // Unity's integer Range excludes its maximum, so int.MaxValue is never drawn as a
            // seed.
            int newSeed = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
            EggEnlargement.SetSeed(newSeed);
            // The routine waits for the rebuild to finish before writing the marker and telling
            // clients. The host's egg is therefore done before the resize message is sent.
            yield return EggEnlargement.ResizeAndRebuild(newHeight, forceRebuild: true);
            EggEnlargement.WriteMarker(newHeight, newSeed);
            if (NetworkServer.active)
            {
                NetworkServer.SendToReady(new OvertimeEggResizeMessage
                {
                    totalHeight = newHeight, eggSeed = newSeed
                });
            }

            // The ending state is re-armed only after the load and rebuild.
            ReArmEnding();

            // Seat everyone briefly before the wake.
            RecoverAllPlayersToSpawns();
            SleepAllPlayersInBeds();
            yield return new WaitForSecondsRealtime(1.5f);

            WakeAllPlayersOnly();
            RecoverAllPlayersToSpawns();

            // Queue the replacement delivery for the wake.
            Pending = true;
            NetworkServer.SendToReady(new OvertimeWakeMessage { });
            if (NetworkClient.active)
                EndUi.Wake();
            EggstendedPlayPlugin.Log?.LogInfo("[Overtime] world reset complete; waiting for the hatch.");
            // Cleared only at the very end, so no second reset can begin before the wake has been
            // sent.
            _resetting = false;
        }
    }

    /// <summary>Host to clients: the reset is done, open the eyes.</summary>
    internal struct OvertimeWakeMessage : NetworkMessage { }

    /// <summary>Host to clients: the reset begins, black out the screen.</summary>
    internal struct OvertimeBlackoutMessage : NetworkMessage { }

    /// <summary>Host to clients: rebuild the egg at this total height with this seed.</summary>
    internal struct OvertimeEggResizeMessage : NetworkMessage
    {
        /// <summary>
        /// Written and read as a float by the resize codec.
        /// </summary>
        public float totalHeight;
        /// <summary>
        /// Written and read as an int right after the height.
        /// </summary>
        public int eggSeed;
    }
}
