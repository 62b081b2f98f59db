/*
 * Builds a see-through preview of where plan pieces or planting targets would go, in two stages:
 * PrepareWork poses each piece and creates a single root object, then SpawnWork adds one inert
 * ghost per frame under that root. Both stages are driven by Blueprint.RunSliced with one shared
 * stopwatch and timeout. The static _root, _kind and _planName describe the one preview alive at a
 * time, and ClearNow and RootGuard reset them together with the shared ghost materials. BuildLock
 * admits one build at a time, and every entry point returns a hand-assembled JSON string of counts
 * or an error object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimMCP
{
    /// Ghost previews: either a plan's unbuilt pieces or a sow's dry-run targets, spawned as inert, tinted copies of the real
    /// prefabs. Only one preview exists at a time; a new one replaces the old, and Clear removes it (or only the named kind).
    internal static class PlanPreview
    {
        /// Upper bound on the ghosts one preview spawns.
        public const int MaxGhosts = 2000;
        /// <summary>
        /// Both sliced stages of one call get this limit along with the same stopwatch started at
        /// the top of the call; 120000 ms is reported as 120 s by SlicedError.
        /// </summary>
        private const int PreviewTimeoutMs = 120000;
        /// <summary>
        /// How long a RunBlocking delegate may wait to be run on the update frame before the call
        /// answers that the game did not tick.
        /// </summary>
        private const int MainThreadMs = 10000;
        /// <summary>
        /// Caps the unresolved entries listed in a reply; UnresolvedCount still counts every one.
        /// </summary>
        private const int MaxListed = 200;

        /// <summary>
        /// Tint for a piece that would stand or whose support is unknown; sow ghosts always get it.
        /// </summary>
        public static readonly Color DefaultReady = new Color(0.4f, 0.8f, 1f);
        public static readonly Color DefaultUnsupported = new Color(1f, 0.65f, 0.2f);

        /// <summary>
        /// Parent of every current ghost; null means no preview. Its childCount is the number
        /// ClearNow reports as cleared.
        /// </summary>
        private static GameObject _root;
        /// <summary>
        /// Set only for plan previews, so Clear can name the plan it removed.
        /// </summary>
        private static string _planName;
        /// <summary>
        /// "plan" or "sow" while a root exists; Clear compares the requested kind against it.
        /// </summary>
        private static string _kind;
        /// <summary>
        /// Kept inactive, so clones instantiated under it stay inactive; made on first use and
        /// reused.
        /// </summary>
        private static GameObject _inertHolder;
        /// <summary>
        /// Cached index of the "ghost" layer; -1 until the first ghost looks it up.
        /// </summary>
        private static int _ghostLayer = -1;

        /// Only one preview is built at a time; a second call is refused while one is in progress.
        private static readonly object BuildLock = new object();
        /// One ghost copy of each source material, shared by every ghost and freed when the preview goes.
        private static readonly Dictionary<Material, Material> GhostMaterials = new Dictionary<Material, Material>();

        /// <summary>
        /// Loads the plan and its saved state before taking the lock, so a bad name fails without
        /// holding up another build. With onlyRemaining, pieces marked done and pieces found
        /// already standing are skipped and counted. A null ready or unsupported colour leaves
        /// those ghosts untinted.
        /// </summary>
        public static string Preview(string name, Dictionary<string, object> inline, bool onlyRemaining, Color? ready, Color? unsupported)
        {
            Blueprint.Plan plan;
            string err = Blueprint.LoadPlan(name, inline, out plan);
            if (err != null) return Json.Error(err);
            Blueprint.State state = Blueprint.LoadState(plan);

            // TryEnter refuses a concurrent call at once instead of waiting; the finally releases
            // only after the lock was taken.
            if (!Monitor.TryEnter(BuildLock))
                return Json.Error("a preview is already being built");
            try
            {
                var sw = Stopwatch.StartNew();
                // Total is every piece in the plan, before any are skipped as done, standing or
                // unresolved.
                var prep = new Prepared { Total = plan.Pieces.Count };
                string stop, detail;
                // A non-null stop means the sliced run itself halted, with detail saying why;
                // prep.Error is set separately when PrepareWork ends early on its own.
                stop = Blueprint.RunSliced(PrepareWork(plan, state, onlyRemaining, prep), sw, PreviewTimeoutMs, null, out detail);
                if (stop != null)
                    return Json.Error(SlicedError(stop, detail, "posing the plan"));
                if (prep.Error != null) return Json.Error(prep.Error);

                // Items beyond MaxGhosts are not spawned: with 2500 posed items, 2000 ghosts are
                // spawned and the reply carries capped:true and notShown:500.
                int count = Math.Min(prep.Items.Count, MaxGhosts);
                var counts = new SpawnCounts();
                // true turns on support prediction, so each ghost is tinted ready or unsupported.
                stop = Blueprint.RunSliced(SpawnWork(prep.Items, count, true, ready, unsupported, counts), sw, PreviewTimeoutMs, null, out detail);
                // Ghosts spawned before the stop stay under the root, hence the hint.
                if (stop != null)
                    return Json.Error(SlicedError(stop, detail, "spawning ghosts") + "; clear_preview removes what was shown");
                // Lost is set when _root vanished mid-spawn; RootGuard nulls it on any destroy of
                // the root.
                if (counts.Lost)
                    return Json.Error("the preview was destroyed while it was being built (world unloaded?)");

                var sb = new StringBuilder();
                sb.Append("{\"ok\":true,\"plan\":").Append(Json.Str(plan.Name));
                sb.Append(",\"total\":").Append(prep.Total);
                // shown is spawn attempts minus failures: with count 2000 and 3 prefabs not found,
                // shown is 1997. Ready, unsupported and unknown together equal count, because each
                // ghost is tallied before it is spawned.
                sb.Append(",\"shown\":").Append(count - counts.Failed);
                sb.Append(",\"ready\":").Append(counts.Ready);
                sb.Append(",\"unsupported\":").Append(counts.Unsupported);
                sb.Append(",\"unknownSupport\":").Append(counts.Unknown);
                if (counts.Failed > 0) sb.Append(",\"spawnFailed\":").Append(counts.Failed);
                sb.Append(",\"skipped\":{\"done\":").Append(prep.SkippedDone).Append(",\"standing\":").Append(prep.SkippedStanding).Append('}');
                sb.Append(",\"capped\":").Append(prep.Items.Count > MaxGhosts ? "true" : "false");
                if (prep.Items.Count > MaxGhosts)
                    sb.Append(",\"notShown\":").Append(prep.Items.Count - MaxGhosts);
                sb.Append(",\"unresolvedCount\":").Append(prep.UnresolvedCount);
                // Unresolved entries are already JSON object strings, so they are joined as they
                // are.
                sb.Append(",\"unresolved\":[").Append(string.Join(",", prep.Unresolved)).Append("]}");
                return sb.ToString();
            }
            finally { Monitor.Exit(BuildLock); }
        }

        /// Names the stop: a timeout says which stage ran out of time.
        private static string SlicedError(string stop, string detail, string what)
        {
            // Any stop other than "timeout" reports the detail RunSliced gave, or the stop string
            // itself when detail is null.
            if (stop == "timeout")
                return what + " took longer than " + (PreviewTimeoutMs / 1000) + " s";
            return detail ?? stop;
        }

        /// Resolves the pose of every piece to preview, spread across frames, and creates the preview root if anything is to be shown.
        private static IEnumerator PrepareWork(Blueprint.Plan plan, Blueprint.State state, bool onlyRemaining, Prepared prep)
        {
            // The finally calls Blueprint.ReleaseProbes on every exit from this work, including
            // the yield break paths.
            try
            {
                // Validation runs before ClearNow, so an invalid plan leaves the current preview
                // in place.
                string verr = Blueprint.Validate(plan);
                if (verr != null)
                {
                    prep.Error = verr;
                    yield break;
                }
                // The old preview goes before any posing, so a failure later in this work leaves
                // no preview shown.
                ClearNow();
                // memo is shared by every PoseOf call in this run, so a target that several pieces
                // wait on is posed once.
                var memo = new Dictionary<string, Pose>(StringComparer.Ordinal);
                Blueprint.PieceIndex index = Blueprint.IndexFor(plan, state);
                // Yields a frame after indexing, then passes on each step the snap cache fill
                // yields, so RunSliced can pause between them.
                yield return null;
                Blueprint.SnapCache snaps = Blueprint.SnapCacheFor(index);
                if (snaps != null)
                    foreach (object _ in snaps.Fill()) yield return _;
                foreach (Blueprint.PlanPiece pc in plan.Pieces)
                {
                    // Tested before the in-game check, so done pieces are counted as skipped
                    // without touching the scene.
                    if (onlyRemaining && state.Done.ContainsKey(pc.Id)) { prep.SkippedDone++; continue; }
                    // Rechecked for every piece because the player or scene can go away between
                    // frames, and posing reads ZNetScene.
                    if (Player.m_localPlayer == null || ZNetScene.instance == null) { prep.Error = "not in game"; yield break; }
                    // A fresh visiting set per top-level piece: cycle detection follows only the
                    // current chain, while memo carries results across pieces.
                    Pose pose = PoseOf(pc, plan, state, index, snaps, memo, new HashSet<string>(StringComparer.Ordinal));
                    // One piece per frame keeps each slice short.
                    yield return null;
                    if (!pose.Ok)
                    {
                        prep.UnresolvedCount++;
                        // Only the first 200 are listed; UnresolvedCount counts them all.
                        if (prep.Unresolved.Count < MaxListed)
                            prep.Unresolved.Add("{\"id\":" + Json.Str(pc.Id) + ",\"piece\":" + Json.Str(pc.Prefab) + ",\"reason\":" + Json.Str(pose.Reason) +
                                                (pose.Detail != null ? ",\"detail\":" + Json.Str(pose.Detail) : "") + "}");
                        continue;
                    }
                    // Runs only on a piece that posed, since it needs the resolved pose; a match
                    // already built counts as standing and gets no ghost.
                    if (onlyRemaining && Blueprint.FindPlaced(pose.Resolved, index, snaps) != null) { prep.SkippedStanding++; continue; }
                    prep.Items.Add(new Item { Id = pc.Id, Prefab = pc.Prefab, Pos = pose.Pos, Rot = pose.Rot });
                }

                // No root is made when nothing is to be shown; SpawnWork then runs zero times, so
                // Lost stays false.
                if (prep.Items.Count > 0)
                {
                    _root = new GameObject("ValheimMCP_PlanPreview");
                    // RootGuard ties the static state to this object, so any destroy of it resets
                    // that state.
                    _root.AddComponent<RootGuard>();
                    _planName = plan.Name;
                    _kind = "plan";
                }
            }
            finally { Blueprint.ReleaseProbes(); }
        }

        /// Where an unbuilt piece would stand, without spawning anything. A piece waiting on another is placed at the target's
        /// snap point, the target posed first. memo keeps the recursion linear across a long chain; visiting catches a ref cycle.
        private static Pose PoseOf(Blueprint.PlanPiece pc, Blueprint.Plan plan, Blueprint.State state, Blueprint.PieceIndex index,
                                   Blueprint.SnapCache snaps, Dictionary<string, Pose> memo, HashSet<string> visiting)
        {
            Pose cached;
            // A memo hit returns the stored Pose, failures included, so a broken target is
            // reported for every piece waiting on it without being posed again.
            if (memo.TryGetValue(pc.Id, out cached)) return cached;
            var result = new Pose();
            // Blocker picks the path: null means the piece can be posed now, "waiting_for" means
            // it snaps to another plan piece, and anything else is passed on as the reason.
            Blueprint.Resolved r = Blueprint.Resolve(pc, state, index);
            if (r.Blocker == null)
            {
                // Blueprint.Pose fills r.Pos in place before it is copied; Resolve has set r.Rot.
                Blueprint.Pose(r, snaps);
                result.Ok = true;
                result.Pos = r.Pos;
                result.Rot = r.Rot;
                result.Resolved = r;
            }
            else if (r.Blocker == "waiting_for")
            {
                Blueprint.PlanPiece target = plan.ById[pc.TargetRef]; // load-checked to exist
                // With A waiting on B and B on A, the second visit to A returns ref_cycle with
                // detail B and is not memoised; B then records target_unresolved "A: ref_cycle",
                // and A records target_unresolved "B: target_unresolved".
                if (!visiting.Add(pc.Id))
                {
                    result.Reason = "ref_cycle";
                    result.Detail = pc.TargetRef;
                    return result;
                }
                Pose tgt = PoseOf(target, plan, state, index, snaps, memo, visiting);
                // Removed after the recursion so another chain that reaches the same piece later
                // is not taken for a cycle.
                visiting.Remove(pc.Id);
                // Snap points are local offsets on the target's prefab; TargetIndex picks one.
                List<Vector3> locals = Blueprint.SnapLocals(ZNetScene.instance.GetPrefab(target.Prefab));
                if (!tgt.Ok)
                {
                    result.Reason = "target_unresolved";
                    result.Detail = pc.TargetRef + ": " + tgt.Reason;
                }
                else if (pc.TargetIndex >= locals.Count)
                {
                    // Reached when TargetIndex runs past the snap list: a target with 4 snap
                    // points fails here for index 4.
                    result.Reason = "bad_target_snap";
                    result.Detail = target.Prefab + " has " + locals.Count + " snap points";
                }
                else
                {
                    // The aim is the chosen snap in world space, tgt.Pos + tgt.Rot * local: a
                    // target at (10,0,0) turned 90° about Y with local snap (1,0,0) gives aim
                    // (10,0,-1). The piece keeps the rotation from Resolve.
                    var snapped = new Blueprint.Resolved
                    {
                        Piece = pc, Rot = r.Rot, Aim = tgt.Pos + tgt.Rot * locals[pc.TargetIndex], TargetPiece = tgt.Pos
                    };
                    // PivotOf turns the snapped record into the position the piece itself is
                    // placed at.
                    snapped.Pos = Blueprint.PivotOf(snapped, null, snaps);
                    result.Ok = true;
                    result.Rot = r.Rot;
                    result.Pos = snapped.Pos;
                    result.Resolved = snapped;
                }
            }
            else
            {
                result.Reason = r.Blocker;
                result.Detail = r.BlockerDetail;
            }
            // Successes and failures are both memoised; only the ref_cycle early return is not.
            memo[pc.Id] = result;
            return result;
        }

        /// <summary>
        /// One ghost to spawn: prefab name and world pose. Sow ghosts leave Id unset.
        /// </summary>
        private sealed class Item
        {
            public string Id;
            public string Prefab;
            public Vector3 Pos;
            public Quaternion Rot;
        }

        /// <summary>
        /// PoseOf's answer: Ok with Pos, Rot and the Resolved record, or a Reason and optional
        /// Detail.
        /// </summary>
        private sealed class Pose
        {
            public bool Ok;
            public Vector3 Pos;
            public Quaternion Rot;
            public Blueprint.Resolved Resolved;
            public string Reason;
            public string Detail;
        }

        /// <summary>
        /// Filled in place by PrepareWork, since an iterator cannot return a value, then read by
        /// Preview.
        /// </summary>
        private sealed class Prepared
        {
            public readonly List<Item> Items = new List<Item>();
            public readonly List<string> Unresolved = new List<string>();
            public string Error;
            public int Total;
            public int SkippedDone;
            public int SkippedStanding;
            public int UnresolvedCount;
        }

        /// <summary>
        /// Tallies filled in place by SpawnWork.
        /// </summary>
        private sealed class SpawnCounts
        {
            public int Ready;
            public int Unsupported;
            public int Unknown;
            public int Failed;
            public bool Lost;
        }

        /// Resets the preview state when the root is destroyed by anything other than ClearNow (e.g. the world unloading).
        private sealed class RootGuard : MonoBehaviour
        {
            private void OnDestroy()
            {
                // Destroy runs at the end of the frame, after ClearNow has already nulled _root;
                // if a new preview was made meanwhile, this old root's guard leaves that state
                // alone, and otherwise the reset repeats harmlessly.
                if (_root != gameObject && _root != null) return; // a newer preview owns these now
                _root = null;
                _planName = null;
                _kind = null;
                FreeMaterials();
            }
        }

        /// Sow ghosts at the dry-run's planting targets, all in the ready colour.
        public static string PreviewSow(PlantRequest req)
        {
            // Same lock as Preview, so a plan build and a sow build never run together.
            if (!Monitor.TryEnter(BuildLock))
                return Json.Error("a preview is already being built");
            try
            {
                var sw = Stopwatch.StartNew();
                var items = new List<Item>();
                bool capped = false;
                string reply; Exception exc;
                // The dry run and all scene changes happen in one delegate on the update frame;
                // RunBlocking returns false when it was not run within MainThreadMs.
                if (!MainThreadDispatcher.RunBlocking(delegate
                {
                    // The old preview is cleared even when the dry run then rejects the request,
                    // leaving nothing shown.
                    ClearNow();
                    PlantPlan plan;
                    // A null plan means a rejected request; its json goes back unchanged.
                    string json = Planting.DryRun(req, out plan);
                    if (plan == null)
                        return json;
                    capped = plan.Capped;
                    foreach (PlantTarget t in plan.Targets)
                    {
                        // Only targets whose Result is "ok" get ghosts, and at most MaxGhosts of
                        // them; later targets are passed over.
                        if (t.Result != "ok" || items.Count >= MaxGhosts) continue;
                        // Each ghost stands at the target's ground position with no rotation.
                        items.Add(new Item { Prefab = plan.PieceName, Pos = new Vector3(t.X, t.Y, t.Z), Rot = Quaternion.identity });
                    }
                    if (items.Count > 0)
                    {
                        _root = new GameObject("ValheimMCP_SowPreview");
                        _root.AddComponent<RootGuard>();
                        _kind = "sow";
                    }
                    return json;
                }, MainThreadMs, out reply, out exc))
                    return Json.Error("the game did not tick (paused or quit)");
                // An exception thrown inside the delegate comes back through exc.
                if (exc != null) return Json.Error(exc.Message);
                if (!reply.StartsWith("{\"ok\":true")) return reply; // a rejected request is already an error object

                var counts = new SpawnCounts();
                string stop, detail;
                // support is false, so no prediction runs and every ghost counts as ready; sow
                // previews take no colour argument and use the default ready tint.
                stop = Blueprint.RunSliced(SpawnWork(items, items.Count, false, DefaultReady, DefaultReady, counts), sw,
                                           PreviewTimeoutMs, null, out detail);
                if (stop != null)
                    return Json.Error(SlicedError(stop, detail, "spawning ghosts") + "; clear_preview removes what was shown");
                if (counts.Lost)
                    return Json.Error("the preview was destroyed while it was being built (world unloaded?)");

                // Splices a preview block in by dropping the reply's final '}': {"ok":true,...}
                // becomes {"ok":true,...,"preview":{"shown":N,"capped":false}}. capped is the dry
                // run's own flag, not the MaxGhosts cap.
                return reply.Substring(0, reply.Length - 1) + ",\"preview\":{\"shown\":" + (items.Count - counts.Failed) +
                       ",\"capped\":" + (capped ? "true" : "false") + "}}";
            }
            finally { Monitor.Exit(BuildLock); }
        }

        /// Drops the preview ghosts. A non-null kind clears only a preview of that kind. Runs on the game's update frame
        /// through the dispatcher, since it touches the scene.
        public static string Clear(string kind)
        {
            string json; Exception exc;
            if (!MainThreadDispatcher.RunBlocking(delegate
            {
                // Kind and plan name are read before ClearNow wipes them, so the reply can say
                // what was there.
                string cleared = _root != null ? _kind : null;
                string name = cleared == "plan" ? _planName : null;
                // Asking for "plan" while a sow preview stands clears nothing: n is 0 and the
                // reply still names kind "sow".
                int n = kind == null || kind == cleared ? ClearNow() : 0;
                return "{\"ok\":true,\"cleared\":" + n + (name != null ? ",\"plan\":" + Json.Str(name) : "") +
                       ",\"kind\":" + (cleared != null ? Json.Str(cleared) : "null") + "}";
            }, MainThreadMs, out json, out exc))
                return Json.Error("the game did not tick (paused or quit)");
            return exc == null ? json : Json.Error(exc.Message);
        }

        /// Destroys the preview root and everything parented under it; returns how many ghosts it held.
        private static int ClearNow()
        {
            int n = 0;
            if (_root != null)
            {
                // Counted before Destroy, which Unity defers to the end of the frame; the children
                // go with the root.
                n = _root.transform.childCount;
                UnityEngine.Object.Destroy(_root);
            }
            // State is reset at once rather than by RootGuard later, so a new root can be made in
            // the same frame.
            _root = null;
            _planName = null;
            _kind = null;
            // Materials are freed even when there was no root.
            FreeMaterials();
            return n;
        }

        /// Destroys the shared ghost materials.
        private static void FreeMaterials()
        {
            // The null check skips materials Unity has already destroyed; clearing the map makes
            // the next preview build fresh copies.
            foreach (Material m in GhostMaterials.Values)
                if (m != null) UnityEngine.Object.Destroy(m);
            GhostMaterials.Clear();
        }

        /// One frame-sliced spawn loop, one ghost per frame. With support on, each ghost is tinted `ready` where it would stand and
        /// `unsupported` where it wouldn't; a piece whose support can't be predicted counts as unknown and gets `ready`.
        private static IEnumerator SpawnWork(List<Item> items, int count, bool support, Color? ready, Color? unsupported, SpawnCounts counts)
        {
            for (int i = 0; i < count; i++)
            {
                // Checked every frame: if the root was destroyed between frames, spawning stops
                // and Lost is set.
                if (_root == null) { counts.Lost = true; yield break; }
                Item it = items[i];
                PieceInspect.SupportPrediction pred = null;
                if (support)
                    PieceInspect.PredictSupport(it.Prefab, it.Pos, it.Rot, null, out pred);

                // The tally is taken before spawning, so a ghost that then fails is counted both
                // here and in Failed.
                Color? tint;
                if (!support)
                { tint = ready; counts.Ready++; }
                else if (pred.Error != null)
                { tint = ready; counts.Unknown++; }
                else if (pred.WouldStand)
                { tint = ready; counts.Ready++; }
                else
                { tint = unsupported; counts.Unsupported++; }
                if (SpawnGhost(it, tint) == null)
                    counts.Failed++;
                yield return null;
            }
        }

        /// A fake piece parented under the preview root: the real model with particles and colliders off, on the ghost layer,
        /// with ghost materials and tinted.
        private static GameObject SpawnGhost(Item it, Color? tint)
        {
            // A missing scene or unknown prefab name gives null, which SpawnWork counts as failed.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(it.Prefab) : null;
            if (prefab == null) return null;

            // Parented directly under the current root, which SpawnWork checked this frame.
            GameObject ghost = InertCopy(prefab, it.Pos, it.Rot, _root.transform);

            // Matched by type name; each particle object is deactivated whole, along with anything
            // under it.
            foreach (Component comp in ghost.GetComponentsInChildren<Component>(true))
                if (comp != null && comp.GetType().Name == "ParticleSystem")
                    comp.gameObject.SetActive(false);
            // Disabled colliders take no part in physics or raycasts.
            foreach (Collider col in ghost.GetComponentsInChildren<Collider>(true))
                col.enabled = false;
            if (_ghostLayer < 0) _ghostLayer = LayerMask.NameToLayer("ghost");
            foreach (Transform tr in ghost.GetComponentsInChildren<Transform>(true))
                tr.gameObject.layer = _ghostLayer;
            // A child named _GhostOnly, when the prefab has one, is switched on for the ghost.
            Transform ghostOnly = ghost.transform.Find("_GhostOnly");
            if (ghostOnly != null) ghostOnly.gameObject.SetActive(true);
            // Scale is set back to the prefab's own after parenting under the root.
            ghost.transform.localScale = prefab.transform.localScale;

            GhostMaterialsOf<MeshRenderer>(ghost);
            GhostMaterialsOf<SkinnedMeshRenderer>(ghost);

            // A null tint, from the colour "none", leaves the ghost untinted. Emission gets half
            // the tint, alpha included: (0.4, 0.8, 1, 1) becomes (0.2, 0.4, 0.5, 0.5).
            if (tint != null && MaterialMan.instance != null)
            {
                MaterialMan.instance.SetValue(ghost, ShaderProps._Color, tint.Value);
                MaterialMan.instance.SetValue(ghost, ShaderProps._EmissionColor, tint.Value * 0.5f);
            }
            return ghost;
        }

        /// Clones the prefab under an inactive holder (so no Awake runs), strips or disables its gameplay components, then
        /// reparents it under parent with network and terrain initialisation suppressed.
        internal static GameObject InertCopy(GameObject prefab, Vector3 pos, Quaternion rot, Transform parent)
        {
            // If the holder was destroyed, the next call makes a new one.
            if (_inertHolder == null)
            {
                _inertHolder = new GameObject("ValheimMCP_InertHolder");
                _inertHolder.SetActive(false);
            }
            // A clone under an inactive parent is inactive in the hierarchy, so none of its
            // scripts wake before they are stripped below.
            GameObject copy = UnityEngine.Object.Instantiate(prefab, pos, rot, _inertHolder.transform);
            copy.name = prefab.name;
            // Effect area colliders become triggers and the areas are removed with
            // DestroyImmediate, so they are gone before the copy goes live.
            foreach (EffectArea area in copy.GetComponentsInChildren<EffectArea>(true))
            {
                Collider areaCollider = area.GetComponent<Collider>();
                if (areaCollider != null) areaCollider.isTrigger = true;
                UnityEngine.Object.DestroyImmediate(area);
            }
            foreach (TerrainModifier mod in copy.GetComponentsInChildren<TerrainModifier>(true))
                UnityEngine.Object.DestroyImmediate(mod);
            foreach (WispSpawner spawner in copy.GetComponentsInChildren<WispSpawner>(true))
                UnityEngine.Object.DestroyImmediate(spawner);
            foreach (Demister demister in copy.GetComponentsInChildren<Demister>(true))
                UnityEngine.Object.DestroyImmediate(demister);
            foreach (GuidePoint guide in copy.GetComponentsInChildren<GuidePoint>(true))
                UnityEngine.Object.DestroyImmediate(guide);
            foreach (LightFlicker flicker in copy.GetComponentsInChildren<LightFlicker>(true))
                UnityEngine.Object.DestroyImmediate(flicker);
            foreach (LightLod lod in copy.GetComponentsInChildren<LightLod>(true))
                UnityEngine.Object.DestroyImmediate(lod);
            // Matched by type name: force fields are removed, audio sources only disabled.
            foreach (Component comp in copy.GetComponentsInChildren<Component>(true))
            {
                if (comp == null) continue;
                string typeName = comp.GetType().Name;
                if (typeName == "ParticleSystemForceField")
                    UnityEngine.Object.DestroyImmediate(comp);
                else if (typeName == "AudioSource")
                    ((Behaviour)comp).enabled = false;
            }
            // Before activation every behaviour is disabled except Piece, ZNetView and ItemDrop,
            // which stay enabled through the reparent and MakePiece below.
            foreach (MonoBehaviour mb in copy.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb != null && !(mb is Piece) && !(mb is ZNetView) && !(mb is ItemDrop))
                    mb.enabled = false;
            // These static flags are set only around the reparent that activates the copy; the
            // finally clears them even if SetParent or MakePiece throws, since otherwise they
            // would stay set for everything that follows.
            ZNetView.m_forceDisableInit = true;
            TerrainOp.m_forceDisableTerrainOps = true;
            try
            {
                // true keeps the world pose given to Instantiate.
                copy.transform.SetParent(parent, true);
                ItemDrop itemDrop = copy.GetComponent<ItemDrop>();
                if (itemDrop != null) itemDrop.MakePiece(false);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
                TerrainOp.m_forceDisableTerrainOps = false;
            }
            // After activation the remaining behaviours, ZNetView and ItemDrop included, are
            // disabled; only Piece stays enabled.
            foreach (MonoBehaviour mb in copy.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb != null && !(mb is Piece))
                    mb.enabled = false;
            // Joints, rigidbodies and lights use deferred Destroy, so they remain until the end of
            // the frame.
            foreach (Joint joint in copy.GetComponentsInChildren<Joint>(true))
                UnityEngine.Object.Destroy(joint);
            foreach (Rigidbody body in copy.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.Destroy(body);
            foreach (Light light in copy.GetComponentsInChildren<Light>(true))
                UnityEngine.Object.Destroy(light);
            return copy;
        }

        /// Swaps every renderer's materials for shared ghost copies that keep the original texture (noise mask off, local-space
        /// triplanar) and turns off its shadows.
        private static void GhostMaterialsOf<T>(GameObject g) where T : Renderer
        {
            foreach (T r in g.GetComponentsInChildren<T>(true))
            {
                // A renderer whose first material is null is skipped, even if later slots have
                // materials.
                if (r.sharedMaterial == null) continue;
                // sharedMaterials hands back an array copy, so it is edited and assigned back
                // whole.
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material src = mats[i];
                    if (src == null) continue;
                    Material ghost;
                    // Keyed by source material, so all ghosts built from the same material share
                    // one copy until FreeMaterials.
                    if (!GhostMaterials.TryGetValue(src, out ghost))
                    {
                        ghost = new Material(src);
                        ghost.SetFloat("_ValueNoise", 0f);
                        ghost.SetFloat("_TriplanarLocalPos", 1f);
                        GhostMaterials[src] = ghost;
                    }
                    mats[i] = ghost;
                }
                r.sharedMaterials = mats;
                r.shadowCastingMode = ShadowCastingMode.Off;
            }
        }

        /// <param name="ready">tint for a ghost that'd stand.</param>
        /// <param name="unsupported">tint for a ghost that wouldn't stand.</param>
        /// <remarks>A single colour string sets both tints; "none" means no tint.</remarks>
        public static string ParseColors(object arg, out Color? ready, out Color? unsupported)
        {
            // Defaults are set first, so a null arg, or an object naming one key, keeps the
            // default for the other.
            ready = DefaultReady;
            unsupported = DefaultUnsupported;
            if (arg == null)
                return null;

            string single = arg as string;
            if (single != null)
            {
                // "none" yields null, so a single "none" leaves both tints null.
                if (!ParseColor(single, out ready))
                    return "bad color '" + single + "' (#RRGGBB, a colour name or none)";
                unsupported = ready; // a single colour tints both
                return null;
            }

            // Any other type, such as a number, is rejected.
            var obj = arg as Dictionary<string, object>;
            if (obj == null)
                return "'color' must be a colour string or {ready?, unsupported?}";
            // An empty object is accepted and keeps both defaults.
            foreach (KeyValuePair<string, object> kv in obj)
            {
                string text = kv.Value as string;
                Color? c;
                // A non-string value gets the same message as an unparsable string.
                if (text == null || !ParseColor(text, out c))
                    return "bad color." + kv.Key + " (#RRGGBB, a colour name or none)";
                if (kv.Key == "ready") ready = c;
                else if (kv.Key == "unsupported") unsupported = c;
                else
                    return "unknown color key '" + kv.Key + "' (ready, unsupported)";
            }
            return null;
        }

        private static bool ParseColor(string s, out Color? color)
        {
            color = null;
            // "none" matches in any letter case and succeeds with a null colour.
            if (string.Equals(s, "none", StringComparison.OrdinalIgnoreCase))
                return true;
            Color c;
            // Hex forms and Unity's colour names are accepted here.
            if (!ColorUtility.TryParseHtmlString(s, out c))
                return false;
            color = c;
            return true;
        }
    }
}
