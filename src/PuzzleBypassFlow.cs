/*
 * Adds a paid way to clear the calming-station warning: a card-reader prop is placed at the
 * station, and a client request makes the host charge the player and solve the warning. Update is
 * meant to run every frame. It installs the Mirror serializers for both messages once, registers
 * the server and client handlers while each side is active, and starts SpawnWhenReady at most once
 * per second while no prop exists. TrySpawn takes the prop's placement from the station's own
 * reader, another station's reader, the desk renderers or a fixed offset, in that order, and then
 * builds it with BuildReaderProp. OnServerRequest checks the warning, the distance and the funds,
 * then replies with a result code that OnClientResult turns into a notice.
 */
using System;
using System.Collections;
using HarmonyLib;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CrackEggstendedPlay
{
    internal static class PuzzleBypassFlow
    {
        /// <summary>
        /// Set back to false whenever that side stops being active, so the handler is registered
        /// again the next time a server or client starts.
        /// </summary>
        private static bool _serverRegistered;
        private static bool _clientRegistered;
        /// <summary>
        /// Serializers are static delegates, so they are assigned once and never reset.
        /// </summary>
        private static bool _serializersReady;
        /// <summary>
        /// True once TrySpawn succeeds; Update still respawns if _reader has since been destroyed,
        /// and clears this flag first.
        /// </summary>
        private static bool _spawned;
        /// <summary>
        /// Keeps a second SpawnWhenReady from starting while one is still polling.
        /// </summary>
        private static bool _spawnRunning;
        /// <summary>
        /// The built prop, or null. OnClientResult also reads it to show the purchased state.
        /// </summary>
        private static GameObject _reader;
        /// <summary>
        /// Unscaled time before which Update won't launch another spawn coroutine.
        /// </summary>
        private static float _retryAfter;
        /// <summary>
        /// Counts successful spawns so the detailed placement log is written only for the first
        /// three.
        /// </summary>
        private static int _spawnLogs;
        private static bool _sceneLogged;

        /// <summary>
        /// This flag and _sceneLogged are not cleared by ResetForScene, so the reference and scene
        /// diagnostics are logged once per process.
        /// </summary>
        private static bool _referenceLogged;
        /// <summary>
        /// Clears only the spawn state, so the next Update that finds a CreatureWarningDirector
        /// starts a fresh spawn; Destroy takes effect at the end of the frame.
        /// </summary>
        internal static void ResetForScene()
        {
            _spawned = false;
            _spawnRunning = false;
            if (_reader != null)
            {
                UnityEngine.Object.Destroy(_reader);
                _reader = null;
            }
        }

        internal static void Update()
        {
            if (!_serializersReady)
            {
                // The request has no payload and the result carries one byte; each reader must
                // consume exactly what its writer wrote.
                Writer<PuzzleBypassMessage>.write = WriteEmpty;
                Reader<PuzzleBypassMessage>.read = ReadEmpty;
                Writer<PuzzleBypassResultMessage>.write = WriteResult;
                Reader<PuzzleBypassResultMessage>.read = ReadResult;
                _serializersReady = true;
            }

            if (NetworkServer.active)
            {
                if (!_serverRegistered)
                {
                    // The false argument turns off Mirror's authentication requirement for this
                    // message.
                    NetworkServer.RegisterHandler<PuzzleBypassMessage>(OnServerRequest, false);
                    _serverRegistered = true;
                }
            }
            else
            {
                _serverRegistered = false;
            }

            if (NetworkClient.active)
            {
                if (!_clientRegistered)
                {
                    NetworkClient.RegisterHandler<PuzzleBypassResultMessage>(OnClientResult, false);
                    _clientRegistered = true;
                }
            }
            else
            {
                _clientRegistered = false;
            }

            // A prop destroyed outside ResetForScene leaves _reader null while _spawned is still
            // true, which this check also catches. Unscaled time keeps retries going while
            // timeScale is 0.
            if ((!_spawned || _reader == null) && !_spawnRunning &&
                Time.unscaledTime >= _retryAfter &&
                CreatureWarningDirector.instance != null &&
                EggstendedPlayPlugin.Instance != null)
            {
                _spawned = false;
                _spawnRunning = true;
                // A coroutine that times out after 600 frames ends long after this point, so
                // retries follow each other as soon as _spawnRunning clears, but never sooner than
                // one second apart.
                _retryAfter = Time.unscaledTime + 1f;
                EggstendedPlayPlugin.Instance.StartCoroutine(SpawnWhenReady());
            }
        }

        /// <summary>
        /// Maps the count of solves this cycle to a price in cents. For example, step 0 gives 5000,
        /// step 1 gives 15000, and step 2 or more gives 25000; negative steps clamp to 0 and give
        /// 5000.
        /// </summary>
        internal static int PriceCentsForStep(int step)
        {
            return Mathf.Clamp(step, 0, 2) switch
            {
                0 => 5000,
                1 => 15000,
                _ => 25000,
            };
        }

        /// <summary>
        /// Polls TrySpawn once per frame for up to 600 frames. The director is read again on each
        /// frame because the instance may appear later. Both exits clear _spawnRunning so Update
        /// can launch again.
        /// </summary>
        internal static IEnumerator SpawnWhenReady()
        {
            if (_spawned)
            {
                _spawnRunning = false;
                yield break;
            }

            EggstendedPlayPlugin.Log?.LogInfo("[Bypass] waiting for the calming station...");
            for (int attempt = 0; attempt < 600; attempt++)
            {
                CreatureWarningDirector director = CreatureWarningDirector.instance;
                if (director != null && TrySpawn(director))
                {
                    _spawned = true;
                    _spawnRunning = false;
                    yield break;
                }
                yield return null;
            }

            _spawnRunning = false;
            EggstendedPlayPlugin.Log?.LogWarning("[Bypass] timed out waiting for the calming station.");
        }

        private static bool TrySpawn(CreatureWarningDirector director)
        {
            // A prop that already exists counts as a success, so the coroutine stops without
            // building a second one.
            if (_reader != null)
            {
                return true;
            }

            ComputerStation station = StationOf(director);
            if (station == null)
            {
                EggstendedPlayPlugin.Log?.LogWarning("[Bypass] calming station not found.");
                return false;
            }

            // Private field read by reflection; a missing field or an unassigned reader both leave
            // existing null.
            BadgeReader existing = AccessTools.Field(typeof(ComputerStation), "badgeReader")?.GetValue(station) as BadgeReader;
            BadgeReader visualSource = existing;
            if (visualSource == null)
            {
                // Without a reader of its own, the station borrows the look of a reader standing
                // near some station.
                visualSource = FindDeskReader();
            }
            AccessTools.Field(typeof(ComputerStation), "screenRect")?.GetValue(station);
            LogSceneOnce(station);

            // Offsets added after the base placement is chosen, in the chosen rotation's frame.
            float inset = 0f;
            float depth = 0.08f;
            float lift = 0.03f;
            Vector3 position;
            Quaternion rotation;
            Transform anchor = station.transform;
            // Placement priority: the station's own reader pose, a pose copied from another
            // station, the desk top, then 0.95 m above the station origin.
            if (existing != null)
            {
                position = existing.transform.position;
                rotation = existing.transform.rotation;
            }
            else if (TryReferenceSpot(station, visualSource, out Vector3 referencePosition, out Quaternion referenceRotation))
            {
                position = referencePosition;
                rotation = referenceRotation;
            }
            else if (TryDeskSpot(station, out Vector3 deskPosition, out Quaternion deskRotation, out var deskBasis))
            {
                position = deskPosition;
                rotation = deskRotation;
                // Only the desk spot parents the prop to the desk renderer; every other case
                // parents it to the station.
                anchor = deskBasis;
            }
            else
            {
                position = station.transform.position + Vector3.up * 0.95f;
                rotation = station.transform.rotation;
            }
            // With identity rotation this adds (0, 0.03, 0.08): 0.08 m forward and 0.03 m up, with
            // no sideways shift.
            position += rotation * Vector3.right * inset + rotation * Vector3.forward * depth + Vector3.up * lift;

            GameObject reader;
            try
            {
                reader = BuildReaderProp(anchor, position, rotation, visualSource);
            }
            catch (Exception ex)
            {
                EggstendedPlayPlugin.Log?.LogWarning("[Bypass] couldn't build the reader prop: " + ex);
                // Returning false leaves _reader null, so the coroutine tries again on the next
                // frame.
                return false;
            }
            _reader = reader;

            Camera camera = Camera.main;
            Renderer mesh = reader.GetComponentInChildren<Renderer>(true);
            // Post-increment: calls 0, 1 and 2 log, and later spawns stay silent.
            if (_spawnLogs++ < 3)
            {
                EggstendedPlayPlugin.Log?.LogInfo(
                    $"[Bypass] card reader spawned at {position} (rot {rotation.eulerAngles}, " +
                    $"visual={(visualSource != null ? visualSource.name : "primitives")}); " +
                    $"bounds={(mesh != null ? mesh.bounds.ToString() : "none")}, " +
                    $"camera={(camera != null ? Vector3.Distance(camera.transform.position, position).ToString("0.0") : "?")}m, " +
                    $"parent={(reader.transform.parent != null ? reader.transform.parent.name : "none")}, " +
                    $"active={reader.activeInHierarchy}.");
            }

            return true;
        }

        /// <summary>
        /// Builds the whole prop while it is inactive, so the components added at the end see a
        /// finished hierarchy when it activates. The collider size comes from the renderer bounds,
        /// with fixed minimums.
        /// </summary>
        private static GameObject BuildReaderProp(Transform parent, Vector3 position, Quaternion rotation, BadgeReader template)
        {
            GameObject prop = new GameObject("PuzzleBypassReader");
            // Stays inactive until the visual is attached, so the clone and the primitives come up
            // together.
            prop.SetActive(false);
            // True keeps the world pose through reparenting; the next line then sets it exactly.
            prop.transform.SetParent(parent, true);
            prop.transform.SetPositionAndRotation(position, rotation);
            prop.transform.localScale = Vector3.one;
            // Under a scaled desk the prop would take on the desk's scale; the inverse keeps it at its own size.
            Vector3 inherited = prop.transform.lossyScale;
            // Example: a desk with lossy scale (2, 1, 0.5) gives a local scale of (0.5, 1, 2),
            // which brings the prop back to unit world scale.
            prop.transform.localScale = new Vector3(1f / inherited.x, 1f / inherited.y, 1f / inherited.z);

            // Prefer the game's own reader visual, with its network and
            // interaction components stripped.
            bool visual = false;
            // The clone starts inactive (see CloneVisual), so its gameplay components never wake
            // before they are stripped.
            GameObject clone = CloneVisual(template != null ? template.gameObject : null);
            if (clone != null)
            {
                clone.name = "ReaderVisual";
                // False keeps local values, and the next two lines centre the clone on the prop's
                // origin.
                clone.transform.SetParent(prop.transform, false);
                clone.transform.localPosition = Vector3.zero;
                clone.transform.localRotation = Quaternion.identity;
                StripGameplayComponents(clone);
                // A clone with no renderers would be invisible, so it is kept only if it has at
                // least one.
                visual = clone.GetComponentsInChildren<Renderer>(true).Length > 0;
                if (visual)
                {
                    clone.SetActive(true);
                }
                else
                {
                    // Immediate destruction means the later bounds and component lookups can't see
                    // it; after this, clone compares equal to null under Unity's overload.
                    UnityEngine.Object.DestroyImmediate(clone);
                }
            }

            if (!visual)
            {
                // Primitive fallback so the station is never left without a surface.
                CreatePart(prop.transform, "Body", new Vector3(0f, 0.16f, 0f), new Vector3(0.26f, 0.30f, 0.10f), new Color(0.80f, 0.81f, 0.83f));
                // Primitive sizes are in the prop's local space. The face, slot and LED sit at z
                // -0.052, just in front of the body's -0.05 front face.
                CreatePart(prop.transform, "Face", new Vector3(0f, 0.20f, -0.052f), new Vector3(0.20f, 0.09f, 0.008f), new Color(0.10f, 0.13f, 0.15f));
                CreatePart(prop.transform, "Slot", new Vector3(0f, 0.10f, -0.052f), new Vector3(0.16f, 0.012f, 0.006f), new Color(0.04f, 0.04f, 0.05f));
                CreatePart(prop.transform, "Led", new Vector3(0f, 0.045f, -0.052f), new Vector3(0.035f, 0.012f, 0.006f), new Color(0.25f, 1.00f, 0.40f), true);
            }

            prop.SetActive(true);

            // Renderer bounds are measured after activation, in the prop's local space.
            Bounds bounds = LocalBounds(prop);
            if (bounds.size.sqrMagnitude < 0.0001f)
            {
                // Falls back to the primitive body's box when nothing measurable was found.
                bounds = new Bounds(new Vector3(0f, 0.16f, 0f), new Vector3(0.26f, 0.30f, 0.10f));
            }

            // Only a cloned visual can supply prompt text; the primitive fallback leaves prompt
            // null.
            TMP_Text prompt = clone != null ? clone.GetComponentInChildren<TMP_Text>(true) : null;
            if (prompt != null)
            {
                prompt.gameObject.SetActive(true);
                prompt.text = string.Empty;
                prompt.color = Color.white;
            }

            // A reader found on the clone was disabled by StripGameplayComponents.
            BadgeReader reader = clone != null ? clone.GetComponentInChildren<BadgeReader>(true) : null;
            if (reader == null)
            {
                // No reader on the visual: add a disabled placeholder.
                reader = prop.AddComponent<BadgeReader>();
                reader.enabled = false;
            }

            // Stripping and CreatePart remove every child collider, so this box on the root is the
            // prop's only collider.
            BoxCollider collider = prop.AddComponent<BoxCollider>();
            collider.center = bounds.center;
            // Keeps the box at least 0.18 × 0.18 × 0.10 m; for example, a 0.05 m thick visual
            // still gets a 0.10 m deep box.
            collider.size = new Vector3(Mathf.Max(bounds.size.x, 0.18f), Mathf.Max(bounds.size.y, 0.18f), Mathf.Max(bounds.size.z, 0.10f));

            // Passes the prompt, which may be null, and the reader that PuzzleBypassReader will
            // use.
            prop.AddComponent<PuzzleBypassReader>().Init(prompt, reader);
            prop.AddComponent<PuzzleBypassReaderProbe>();
            return prop;
        }

        /// <summary>
        /// Returns an inactive copy of source, or null when there is no source or Instantiate
        /// throws.
        /// </summary>
        private static GameObject CloneVisual(GameObject source)
        {
            if (source == null)
            {
                return null;
            }

            // Clone from an inactive source so the copy starts inactive.
            bool wasActive = source.activeSelf;
            try
            {
                if (wasActive)
                {
                    source.SetActive(false);
                }
                // With no parent given, the copy takes the source's world pose; the caller then
                // reparents it and resets its local pose.
                return UnityEngine.Object.Instantiate(source);
            }
            catch (Exception ex)
            {
                EggstendedPlayPlugin.Log?.LogWarning("[Bypass] visual clone failed: " + ex.Message);
                return null;
            }
            finally
            {
                // Runs on success and on failure, so the scene's reader is always switched back
                // on; the null check covers a source destroyed in between.
                if (wasActive && source != null)
                {
                    source.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Removes networking, interaction and physics components from a cloned visual so it is
        /// only a model, and keeps and disables any BadgeReader.
        /// </summary>
        private static void StripGameplayComponents(GameObject root)
        {
            System.Collections.Generic.List<Component> removable = new System.Collections.Generic.List<Component>();
            foreach (Component component in root.GetComponentsInChildren<Component>(true))
            {
                // BadgeReader is checked first, so it is kept whatever its base type.
                if (component is BadgeReader)
                {
                    continue;
                }
                if (component is NetworkIdentity || component is NetworkBehaviour ||
                    component is BadgeReaderInteractable || component is Interactable ||
                    component is Collider || component is Rigidbody)
                {
                    removable.Add(component);
                }
            }
            // Destruction happens after the scan has finished collecting, as a separate pass.
            foreach (Component component in removable)
            {
                UnityEngine.Object.DestroyImmediate(component);
            }

            foreach (BadgeReader reader in root.GetComponentsInChildren<BadgeReader>(true))
            {
                reader.enabled = false;
            }
        }

        /// <summary>
        /// Merges the world bounds of every renderer under root, inactive ones included, and
        /// converts the result to root's local space. Returns a zero-size default when there are no
        /// renderers.
        /// </summary>
        private static Bounds LocalBounds(GameObject root)
        {
            bool found = false;
            Bounds world = default;
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null)
                {
                    continue;
                }
                if (!found)
                {
                    world = renderer.bounds;
                    found = true;
                }
                else
                {
                    world.Encapsulate(renderer.bounds);
                }
            }

            if (!found)
            {
                return default;
            }

            // A turned root turns the size too, which can flip its signs; a size is never negative.
            Vector3 size = root.transform.InverseTransformVector(world.size);
            return new Bounds(root.transform.InverseTransformPoint(world.center), Vector3.zero)
            {
                size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z)),
            };
        }

        /// <summary>
        /// Adds one coloured cube without a collider under parent. If no renderer or shader is
        /// found, it keeps the primitive's default material.
        /// </summary>
        private static void CreatePart(Transform parent, string name, Vector3 localPosition, Vector3 size, Color color, bool emissive = false)
        {
            GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
            part.name = name;
            Collider collider = part.GetComponent<Collider>();
            if (collider != null)
            {
                // Removed so that clicks and raycasts only hit the prop's own box collider.
                UnityEngine.Object.DestroyImmediate(collider);
            }

            part.transform.SetParent(parent, false);
            part.transform.localPosition = localPosition;
            part.transform.localRotation = Quaternion.identity;
            part.transform.localScale = size;

            Renderer renderer = part.GetComponent<Renderer>();
            if (renderer == null)
            {
                return;
            }

            // Tries URP Lit first, then the built-in Standard shader.
            Shader shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            if (shader == null)
            {
                return;
            }

            Material material = new Material(shader);
            // URP shaders read _BaseColor and Standard reads _Color, so setting whichever exists
            // covers both.
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", color);
            }
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", color);
            }
            if (emissive && material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                // Each channel is doubled, so the LED colour (0.25, 1, 0.4) glows at (0.5, 2,
                // 0.8).
                material.SetColor("_EmissionColor", color * 2f);
            }
            renderer.material = material;
        }

        /// <summary>
        /// Finds the first enabled renderer named like a desk and places the prop on its top
        /// surface, near a side edge, facing the snapped monitor-to-keyboard direction. Returns
        /// false when no desk renderer exists.
        /// </summary>
        private static bool TryDeskSpot(ComputerStation station, out Vector3 position, out Quaternion rotation, out Transform parent)
        {
            position = Vector3.zero;
            rotation = station.transform.rotation;
            parent = null;

            Renderer desk = null;
            Renderer monitor = null;
            Renderer keyboard = null;
            float deskArea = 0f;
            foreach (Renderer renderer in station.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || !renderer.enabled)
                {
                    continue;
                }
                string name = renderer.name;
                // Else-if chain: a renderer whose name matches an earlier pattern isn't tested
                // against the later ones.
                if (desk == null && name.IndexOf("Desk", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    desk = renderer;
                }
                else if (monitor == null && name.IndexOf("Monitor", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    monitor = renderer;
                }
                else if (keyboard == null && name.IndexOf("Keyboard", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    keyboard = renderer;
                }

                float area = renderer.bounds.size.x * renderer.bounds.size.z;
                if (desk == null && area > deskArea)
                {
                    deskArea = area;
                }
            }

            if (desk == null)
            {
                return false;
            }

            Bounds bounds = desk.bounds;
            // The flattened monitor-to-keyboard vector points toward where the user sits; the
            // desk's own forward is used only when either renderer is missing.
            Vector3 forward = monitor != null && keyboard != null
                ? Vector3.ProjectOnPlane(keyboard.bounds.center - monitor.bounds.center, Vector3.up)
                : Vector3.ProjectOnPlane(desk.transform.forward, Vector3.up);
            // A vertical or zero vector can't be normalised into a heading, so world forward is
            // used.
            if (forward.sqrMagnitude < 0.0001f)
            {
                forward = Vector3.forward;
            }
            forward.Normalize();

            // Snap to the dominant world axis.
            forward = Mathf.Abs(forward.x) >= Mathf.Abs(forward.z)
                ? new Vector3(Mathf.Sign(forward.x), 0f, 0f)
                : new Vector3(0f, 0f, Mathf.Sign(forward.z));
            // For forward +Z, Cross gives (-1, 0, 0), so side runs along -X and extent becomes
            // bounds.extents.x.
            Vector3 side = Vector3.Cross(forward, Vector3.up).normalized;
            // The desk's half-size measured along side; because side is axis-aligned, exactly one
            // term is nonzero.
            float extent = Mathf.Abs(side.x) * bounds.extents.x +
                           Mathf.Abs(side.y) * bounds.extents.y +
                           Mathf.Abs(side.z) * bounds.extents.z;

            // Example: an extents.x of 0.8 puts the prop 0.5 m from centre along side, 0.01 m
            // above the desk top and 0.12 m toward the user.
            position = bounds.center + side * (extent - 0.30f) + Vector3.up * (bounds.extents.y + 0.01f) + forward * 0.12f;
            rotation = Quaternion.LookRotation(forward, Vector3.up);
            parent = desk.transform;
            return true;
        }

        /// <summary>
        /// Picks the scene reader with the lowest rank, which is its distance to its nearest
        /// station plus 1 if its name lacks "Desk". Only ranks below 3 qualify. Example: a desk
        /// reader 2.5 m away ranks 2.5 and is accepted, while an unnamed one at 2.5 m ranks 3.5 and
        /// is rejected.
        /// </summary>
        private static BadgeReader FindDeskReader()
        {
            BadgeReader best = null;
            float bestRank = 3f;
            foreach (BadgeReader candidate in UnityEngine.Object.FindObjectsByType<BadgeReader>(FindObjectsSortMode.None))
            {
                if (candidate == null)
                {
                    continue;
                }
                ComputerStation owner = NearestStation(candidate.transform.position);
                if (owner == null)
                {
                    continue;
                }
                float distance = Vector3.Distance(candidate.transform.position, owner.transform.position);
                if (distance > 3f)
                {
                    continue;
                }
                // Prefer a reader whose name marks it as desk-mounted.
                bool onDesk = candidate.name.IndexOf("Desk", StringComparison.OrdinalIgnoreCase) >= 0;
                float rank = distance + (onDesk ? 0f : 1f);
                if (rank < bestRank)
                {
                    bestRank = rank;
                    best = candidate;
                }
            }
            return best;
        }

        /// <summary>
        /// Linear scan over every station in the scene. On a tie the first one found is kept; with
        /// no stations the result is null.
        /// </summary>
        private static ComputerStation NearestStation(Vector3 point)
        {
            ComputerStation best = null;
            float bestDistance = float.MaxValue;
            foreach (ComputerStation candidate in UnityEngine.Object.FindObjectsByType<ComputerStation>(FindObjectsSortMode.None))
            {
                if (candidate == null)
                {
                    continue;
                }
                float distance = Vector3.Distance(candidate.transform.position, point);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = candidate;
                }
            }
            return best;
        }

        /// <summary>
        /// Copies another station's reader pose into this station's frame. Fails without a visual,
        /// when the reader's nearest station is this station, or when the reader is more than 3 m
        /// from its station.
        /// </summary>
        private static bool TryReferenceSpot(ComputerStation station, BadgeReader visual, out Vector3 position, out Quaternion rotation)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            if (visual == null)
            {
                return false;
            }

            // Copy another station's reader placement, relative to that station.
            ComputerStation source = NearestStation(visual.transform.position);
            if (source == null || source == station)
            {
                return false;
            }
            if (Vector3.Distance(visual.transform.position, source.transform.position) > 3f)
            {
                return false;
            }

            // Example: a reader 0.4 m right of its station and 0.1 m in front of it lands 0.4 m
            // right and 0.1 m in front of the target station; TransformPoint also applies the
            // target's scale.
            Vector3 localPosition = source.transform.InverseTransformPoint(visual.transform.position);
            Quaternion localRotation = Quaternion.Inverse(source.transform.rotation) * visual.transform.rotation;
            position = station.transform.TransformPoint(localPosition);
            rotation = station.transform.rotation * localRotation;
            if (!_referenceLogged)
            {
                _referenceLogged = true;
                EggstendedPlayPlugin.Log?.LogInfo(
                    $"[Bypass] reference '{visual.name}' on '{source.name}': local pos {localPosition}, " +
                    $"local rot {localRotation.eulerAngles}; applied to '{station.name}' at {position}, " +
                    $"rot {rotation.eulerAngles}.");
            }
            return true;
        }

        private static void LogSceneOnce(ComputerStation station)
        {
            if (_sceneLogged)
            {
                return;
            }
            _sceneLogged = true;
            LogScene(station);
        }

        /// <summary>
        /// Diagnostic dump: every BadgeReader with its distance from the station, then the first
        /// eight enabled renderers of the station.
        /// </summary>
        private static void LogScene(ComputerStation station)
        {
            Vector3 center = station.transform.position;
            foreach (BadgeReader candidate in UnityEngine.Object.FindObjectsByType<BadgeReader>(FindObjectsSortMode.None))
            {
                if (candidate == null)
                {
                    continue;
                }
                EggstendedPlayPlugin.Log?.LogInfo(
                    $"[Bypass] badgeReader {candidate.name} at {candidate.transform.position} " +
                    $"d={Vector3.Distance(candidate.transform.position, center):0.00} " +
                    $"scale={candidate.transform.lossyScale}");
            }
            // Names and world Y ranges of the first station renderers.
            int listed = 0;
            foreach (Renderer renderer in station.GetComponentsInChildren<Renderer>(true))
            {
                // Continue rather than break, so the loop runs to the end but logs nothing after
                // eight entries.
                if (renderer == null || !renderer.enabled || listed >= 8)
                {
                    continue;
                }
                Bounds bounds = renderer.bounds;
                EggstendedPlayPlugin.Log?.LogInfo(
                    $"[Bypass] station renderer {renderer.name} y=[{bounds.min.y:0.00},{bounds.max.y:0.00}] " +
                    $"center={bounds.center} size={bounds.size}");
                listed++;
            }
        }

        /// <summary>
        /// Adds a dark unlit box, 0.22 × 0.28 × 0.07 m and raised 0.08 m, under parent with its
        /// collider removed; it tries URP Unlit first, then the built-in Unlit/Color.
        /// </summary>
        private static void CreateBackplate(Transform parent)
        {
            GameObject backplate = GameObject.CreatePrimitive(PrimitiveType.Cube);
            backplate.name = "BypassBackplate";
            backplate.transform.SetParent(parent, false);
            backplate.transform.localPosition = new Vector3(0f, 0.08f, 0f);
            backplate.transform.localRotation = Quaternion.identity;
            backplate.transform.localScale = new Vector3(0.22f, 0.28f, 0.070f);

            Collider collider = backplate.GetComponent<Collider>();
            if (collider != null)
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }

            Renderer renderer = backplate.GetComponent<Renderer>();
            if (renderer != null)
            {
                Shader shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color");
                if (shader != null)
                {
                    Material material = new Material(shader);
                    if (material.HasProperty("_BaseColor"))
                    {
                        material.SetColor("_BaseColor", new Color(0.08f, 0.12f, 0.14f));
                    }
                    if (material.HasProperty("_Color"))
                    {
                        material.SetColor("_Color", new Color(0.08f, 0.12f, 0.14f));
                    }
                    renderer.material = material;
                }
            }
        }

        /// <summary>
        /// Follows two private fields by reflection: the director's calmingStation, then a
        /// "station" field looked up on that object's runtime type. A null at either step gives
        /// null.
        /// </summary>
        private static ComputerStation StationOf(CreatureWarningDirector director)
        {
            object bed = AccessTools.Field(typeof(CreatureWarningDirector), "calmingStation")?.GetValue(director);
            if (bed == null)
            {
                return null;
            }
            return AccessTools.Field(bed.GetType(), "station")?.GetValue(bed) as ComputerStation;
        }

        /// <summary>
        /// Host-side purchase. Result codes: 0 bought, 1 no active warning or solve failed, 2 debit
        /// refused, 3 player or station unknown or more than 5 m apart. The checks run in order, so
        /// a failed check never debits the player.
        /// </summary>
        private static void OnServerRequest(NetworkConnectionToClient conn, PuzzleBypassMessage message)
        {
            byte code = 0;
            // A connection without a spawned player identity leaves controller and player null,
            // which the distance check reports as code 3.
            PlayerController controller = conn?.identity != null ? conn.identity.GetComponent<PlayerController>() : null;
            Player player = controller != null ? controller.player : null;
            CreatureWarningDirector director = CreatureWarningDirector.instance;
            if (director == null || !director.WarningActive)
            {
                SendResult(conn, 1);
                return;
            }

            ComputerStation station = StationOf(director);
            if (player == null || station == null || Vector3.Distance(player.WorldPosition, station.transform.position) > 5f)
            {
                SendResult(conn, 3);
                return;
            }

            // Example: a second solve in the same cycle (SolvesThisCycle 1) costs 15000 cents.
            int price = PriceCentsForStep(director.SolvesThisCycle);
            FinanceManager finance = FinanceManager.instance;
            if (finance == null || !finance.Debit(controller.steamId, price, controller.steamName, "Reason_PuzzleBypass", true))
            {
                SendResult(conn, 2);
                return;
            }

            // The money is already taken at this point, so a failed solve credits back the same
            // amount under the same reason and reports code 1.
            if (!director.ServerDebugSolve())
            {
                finance.Credit(controller.steamId, price, controller.steamName, "Reason_PuzzleBypass", true);
                code = 1;
            }
            else
            {
                EggstendedPlayPlugin.Log?.LogInfo($"[Bypass] {controller.steamName} paid {price} cents to bypass containment.");
            }
            SendResult(conn, code);
        }

        private static void SendResult(NetworkConnectionToClient conn, byte code)
        {
            // A null connection sends nothing.
            conn?.Send(new PuzzleBypassResultMessage { code = code });
        }

        /// <summary>
        /// Code 1 and any unknown code fall through to the no-warning notice. Only code 0 updates
        /// the local prop, and it is skipped when no prop exists.
        /// </summary>
        private static void OnClientResult(PuzzleBypassResultMessage message)
        {
            switch (message.code)
            {
                case 0:
                    Tips.ShowNotice("Tip_PuzzleBypass_Ok");
                    _reader?.GetComponent<PuzzleBypassReader>()?.ShowPurchased();
                    break;
                case 2:
                    Tips.ShowNotice("Tip_PuzzleBypass_Funds");
                    break;
                case 3:
                    Tips.ShowNotice("Tip_PuzzleBypass_Far");
                    break;
                default:
                    Tips.ShowNotice("Tip_PuzzleBypass_NoWarning");
                    break;
            }
        }

        private static void WriteEmpty(NetworkWriter writer, PuzzleBypassMessage message)
        {
        }

        /// <summary>
        /// The request has no fields, so reading consumes no bytes.
        /// </summary>
        private static PuzzleBypassMessage ReadEmpty(NetworkReader reader)
        {
            return new PuzzleBypassMessage();
        }

        private static void WriteResult(NetworkWriter writer, PuzzleBypassResultMessage message)
        {
            writer.WriteByte(message.code);
        }

        private static PuzzleBypassResultMessage ReadResult(NetworkReader reader)
        {
            return new PuzzleBypassResultMessage { code = reader.ReadByte() };
        }
    }

    /// <summary>Client to host: buy the bypass.</summary>
    internal struct PuzzleBypassMessage : NetworkMessage { }

    /// <summary>Host to client: the bypass result code.</summary>
    internal struct PuzzleBypassResultMessage : NetworkMessage
    {
        /// <summary>
        /// Result code from OnServerRequest, in the range 0 to 3.
        /// </summary>
        public byte code;
    }
}
