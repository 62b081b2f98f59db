/*
 * Answers whether ground-walking hostile creatures can walk up to where the local player stands,
 * and reports a verdict of reachable, caution, safe or unknown. A check starts from StartManual
 * (reached through CheckBlocking) or from AutoTick. Start records the feet position and scans
 * armed enemies. It then builds one AgentCheck per walkable agent type. Tick must run every frame
 * on the main thread: it pokes navmesh tiles until they load or the budget ends, then runs
 * Evaluate in slices of a few milliseconds. Finish publishes the JSON and feeds the shared HUD,
 * route-line, cut and auto-arming state. Only one Run exists at a time, held in _run.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

namespace ValheimMCP
{
    internal static class SafeSpot
    {
        private const float RingMin = 20f;
        /// <summary>
        /// Probe rings around the feet, in metres: 3 rings × RingAngles gives 48 probe points per
        /// agent type; odd rings are turned half a step so their points fall between those of their
        /// neighbours.
        /// </summary>
        private static readonly float[] RingRadii = { RingMin, 30f, RingMax };
        internal const float RingMax = 40f;
        /// <summary>
        /// Enemies farther than this from the player are not considered for the main check.
        /// </summary>
        private const float AgentScanRadius = 80f;
        /// <summary>
        /// Ranged creatures only count toward a caution within this distance and with a clear line
        /// of sight.
        /// </summary>
        private const float RangedRadius = 60f;
        /// <summary>
        /// Reach used for the generic "ground mobs" caution when no scanned creature carries a
        /// melee weapon.
        /// </summary>
        private const float DefaultMeleeReach = 3f;
        /// <summary>
        /// Largest height difference, in metres, between the feet and the sampled navmesh point for
        /// that point to count as the player's own spot on the mesh.
        /// </summary>
        internal const float SpotMaxVertical = 1f;
        /// <summary>
        /// Longest wait for navmesh tiles before evaluation starts anyway; CheckBlocking waits this
        /// plus 4 s, 14000 ms, for the result.
        /// </summary>
        internal const float BudgetSeconds = 10f;
        internal const float ShowSeconds = 4f;
        /// <summary>
        /// Auto checks need the player to stay within StillTolerance for this many seconds.
        /// </summary>
        private const float AutoStillSeconds = 2f;
        /// <summary>
        /// Auto checks only start at least this high above terrain, and an auto result that is not
        /// reachable below this height is not shown.
        /// </summary>
        private const float AutoMinHeight = 1.5f;
        private const float AutoThreatRadius = 40f;
        /// <summary>
        /// After a definite verdict, auto checks stay off until the player moves more than this
        /// from that spot.
        /// </summary>
        private const float AutoRearmDistance = 5f;

        /// <summary>
        /// Positions above this height are treated as being inside a dungeon.
        /// </summary>
        private const float DungeonY = 4000f;

        private const int RingAngles = 16;
        private const float RingSampleRadius = 4f;
        /// <summary>
        /// Tiles whose square comes within this many metres of the feet, on the horizontal plane,
        /// are polled before evaluation.
        /// </summary>
        private const float TileWaitRadius = 64f;
        private const float PokeInterval = 0.5f;
        private const float StillTolerance = 0.3f;
        private const float AutoGateInterval = 0.5f;
        /// <summary>
        /// Upper bound on how many ring points are pathed when searching for the closest reachable
        /// ground; see the step in EvaluateAgent.
        /// </summary>
        private const int GroundProbes = 16;
        /// <summary>
        /// Per-frame time slice, in milliseconds, for the evaluation iterator.
        /// </summary>
        private const double EvalFrameBudgetMs = 4;

        /// <summary>
        /// Set once by EnsureInit; after that, _auto changes only through Set.
        /// </summary>
        private static bool _init;
        private static bool _auto;
        private static bool _route;
        private static bool _cut;

        /// <summary>
        /// The check in progress, or null. Only Start assigns it and only Finish clears it, so a
        /// second manual check gets "busy".
        /// </summary>
        private static Run _run;
        /// <summary>
        /// Last result that was shown. State returns it, and toggling route or cut reuses _lastCtx.
        /// </summary>
        private static string _lastJson;
        private static CheckContext _lastCtx;

        private static TMP_Text _text;
        /// <summary>
        /// Rebuilt to text every frame while shown, so the HUD message's Lang lookups run at
        /// display time.
        /// </summary>
        private static Func<string> _hudLine;
        private static float _hudUntil;

        private static WorldLine _routeLine;
        private static WorldLine _routeMark;
        /// <summary>
        /// Time at which Tick hides the route; PositiveInfinity when the route is held.
        /// </summary>
        private static float _routeUntil;

        /// <summary>
        /// Copies the game's centre message text onto its root canvas, centred and offset
        /// vertically by y, at FontScale of the source size. Returns null when MessageHud or its
        /// canvas is not there yet, and callers retry on a later frame.
        /// </summary>
        internal static TMP_Text CloneCenterText(string name, float y)
        {
            var source = MessageHud.instance != null ? MessageHud.instance.m_messageCenterText : null;
            if (source == null || source.canvas == null)
            {
                return null;
            }

            var root = source.canvas.rootCanvas;
            var copy = UnityEngine.Object.Instantiate(source, root.transform);
            copy.name = name;
            copy.rectTransform.pivot = copy.rectTransform.anchorMax = copy.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            copy.rectTransform.sizeDelta = HudSize;
            copy.rectTransform.anchoredPosition = new Vector2(0f, y);
            copy.enableAutoSizing = false;
            copy.fontSize = source.fontSize * FontScale;
            copy.alignment = TextAlignmentOptions.Center;
            copy.overflowMode = TextOverflowModes.Overflow;
            copy.richText = true;
            // The copy keeps the source's current alpha, so it is set fully opaque at once with
            // both the renderer alpha and a zero-length fade.
            copy.canvasRenderer.SetAlpha(1f);
            copy.CrossFadeAlpha(1f, 0f, true);
            return copy;
        }
        /// <summary>
        /// One colour per verdict, used by HudLine and for the route lines.
        /// </summary>
        private static readonly Color SafeColor = new Color32(0x4C, 0xD9, 0x64, 0xFF);
        private static readonly Color CautionColor = new Color32(0xFF, 0xCC, 0x00, 0xFF);
        private static readonly Color ReachableColor = new Color32(0xFF, 0x3B, 0x30, 0xFF);
        private static readonly Color UnknownColor = new Color32(0xA0, 0xA0, 0xA0, 0xFF);
        private static readonly Vector2 HudSize = new Vector2(1600f, 60f);

        /// <summary>
        /// Handles to non-public Pathfinding members. Any of them may be null if the member is not
        /// found. InternalsFound checks every one before a check uses them, and otherwise the check
        /// ends as unknown with "engine_mismatch".
        /// </summary>
        private static readonly MethodInfo GetAgentIdMethod = AccessTools.Method(typeof(Pathfinding), "GetAgentID");
        private static readonly MethodInfo GetSettingsMethod = AccessTools.Method(typeof(Pathfinding), "GetSettings");
        private static readonly MethodInfo PokeTileMethod = AccessTools.Method(typeof(Pathfinding), "PokeTile");
        private static readonly FieldInfo TilesField = AccessTools.Field(typeof(Pathfinding), "m_tiles");
        private static readonly Type TileType = AccessTools.Inner(typeof(Pathfinding), "NavMeshTile");
        private static readonly FieldInfo TileInstanceField = TileType != null ? AccessTools.Field(TileType, "m_instance") : null;
        private static readonly Type SettingsType = AccessTools.Inner(typeof(Pathfinding), "AgentSettings");
        private static readonly FieldInfo AreaMaskField = SettingsType != null ? AccessTools.Field(SettingsType, "m_areaMask") : null;
        private static readonly FieldInfo CanWalkField = SettingsType != null ? AccessTools.Field(SettingsType, "m_canWalk") : null;
        private static readonly FieldInfo CanSwimField = SettingsType != null ? AccessTools.Field(SettingsType, "m_canSwim") : null;
        private static readonly FieldInfo SwimDepthField = SettingsType != null ? AccessTools.Field(SettingsType, "m_swimDepth") : null;

        /// <summary>
        /// Lazy setup run from every public entry point, so the config value is read only once.
        /// </summary>
        private static void EnsureInit()
        {
            if (_init)
            {
                return;
            }

            _init = true;
            _auto = ModConfig.SafeSpotAuto;
        }

        // Blocking entry for tools.
        public static string CheckBlocking()
        {
            // StartManual runs on the main thread, with 5000 ms allowed. It returns either a JSON
            // error string, such as not_in_game or busy, or the Run. A false return means the
            // dispatcher timed out.
            object started;
            Exception exception;
            if (!MainThreadDispatcher.RunBlocking(StartManual, 5000, out started, out exception))
            {
                return Json.Error("timeout");
            }

            if (exception != null)
            {
                return Json.Error(exception.Message);
            }

            var result = started as string;
            if (result != null)
            {
                return result;
            }

            // Runs stopped at a gate are already finished and Done is already set, so this wait
            // returns at once for them.
            var run = (Run)started;
            if (!run.Done.Wait((int)((BudgetSeconds + 4f) * 1000f)))
            {
                return Json.Error("timeout");
            }

            return run.Json;
        }

        /// <summary>
        /// Builds the toggle and status JSON; "last" and "cutPlan" are embedded as raw JSON, or
        /// null when there is none.
        /// </summary>
        public static string State()
        {
            EnsureInit();
            if (Player.m_localPlayer == null)
            {
                return Json.Error("not_in_game");
            }

            return "{\"ok\":true,\"auto\":" + B(_auto) + ",\"route\":" + B(_route) +
                ",\"cut\":" + B(_cut) + ",\"running\":" + B(_run != null) + ",\"last\":" + (_lastJson ?? "null") +
                ",\"cutPlan\":" + (_cutPlanJson ?? "null") + "}";
        }

        // Each toggle applies now; nulls leave that setting alone.
        public static string Set(bool? auto, bool? route, bool? cut)
        {
            EnsureInit();
            var player = Player.m_localPlayer;
            if (player == null)
            {
                return Json.Error("not_in_game");
            }

            // Restarting the stillness timer means an auto check needs a fresh AutoStillSeconds of
            // standing still after auto is turned on or off.
            if (auto != null && auto.Value != _auto)
            {
                _auto = auto.Value;
                _stillSince = Time.time;
            }

            if (route != null && route.Value != _route)
            {
                _route = route.Value;
                // Turning the route on redraws the last reachable route and holds it until the
                // route is turned off, a new result replaces it, or the player is gone.
                if (_route && _lastCtx != null && _lastCtx.Verdict == "reachable")
                {
                    ShowRoute(_lastCtx, true);
                }
                else if (!_route)
                {
                    HideRoute();
                }
            }

            if (cut != null && cut.Value != _cut)
            {
                _cut = cut.Value;
                // Turning cut on plans from the last context, which may be null; turning it off
                // clears the plan and its cached JSON.
                if (_cut)
                {
                    UpdateCut(_lastCtx);
                }
                else
                {
                    ClearCut();
                }
            }

            return State();
        }

        // Per frame, on main.
        public static void Tick()
        {
            EnsureInit();
            var player = Player.m_localPlayer;
            // While a run is active, no auto check starts. Step still advances the run when the
            // player is null, and Advance then finishes it with not_in_game.
            if (_run != null)
            {
                Step(_run, player);
            }
            else if (_auto && player != null)
            {
                AutoTick(player);
            }

            // Leaving the game drops the remembered result and any cut plan, so State and toggles
            // do not act on a stale spot.
            if (player == null)
            {
                _lastJson = null;
                _lastCtx = null;

                if (_cutPlanJson != null)
                {
                    ClearCut();
                }
            }

            UpdateHud(player);
            // While cut is on, the plan is advanced each frame and its JSON copied for State.
            if (_cut)
            {
                SafeSpotCut.Tick();
                _cutPlanJson = SafeSpotCut.PlanJson;
            }

            // A route that is not held disappears after ShowSeconds, or at once when the player is
            // gone.
            if (_routeLine != null && (player == null || Time.unscaledTime >= _routeUntil))
            {
                HideRoute();
            }
        }

        /// <summary>
        /// Main-thread part of CheckBlocking: returns an error string or the Run that CheckBlocking
        /// waits on.
        /// </summary>
        private static object StartManual()
        {
            EnsureInit();
            var player = Player.m_localPlayer;
            if (player == null)
            {
                return Json.Error("not_in_game");
            }

            if (_run != null)
            {
                return Json.Error("busy");
            }

            return Start(player, true);
        }

        /// <summary>
        /// Only manual runs get a Done event, because only CheckBlocking blocks on a run; auto runs
        /// are read through _lastJson.
        /// </summary>
        private static Run Start(Player player, bool manual)
        {
            var run = new Run
            {
                Manual = manual,
                Ctx = new CheckContext { Feet = player.transform.position },
                StartedAt = Time.unscaledTime,
                Done = manual ? new ManualResetEventSlim(false) : null,
            };

            var ctx = run.Ctx;
            var nav = Pathfinding.instance;

            // Gates are tried in order and the first match gives the reason. A gated run finishes
            // at once as unknown and is never stored in _run.
            string gate = null;
            if (!player.IsOnGround() || player.IsAttached())
            {
                gate = "not_on_ground";
            }
            else if (player.IsSwimming())
            {
                gate = "swimming";
            }
            else if (ctx.Feet.y > DungeonY || player.InInterior())
            {
                gate = "in_dungeon";
            }
            else if (nav == null || ZoneSystem.instance == null)
            {
                gate = "navmesh_not_ready";
            }
            else if (!InternalsFound())
            {
                gate = "engine_mismatch";
            }

            if (gate != null)
            {
                ctx.Verdict = "unknown";
                Finish(run, ResultJson(ctx, "unknown", gate, new List<string[]>()));
                return run;
            }

            // Flying creatures are left out, so only ground walkers shape the agent list and the
            // names in the result.
            foreach (var creature in Scan(player, AgentScanRadius))
            {
                if (!creature.Flying)
                {
                    ctx.Creatures.Add(creature);
                }
            }

            // The humanoid agent is always added first, so every check has a ground reference even
            // with no creatures around. The other agent types follow in order of their nearest
            // creature, and Add skips types already present.
            Add(nav, ctx, Pathfinding.AgentType.Humanoid);
            ctx.Creatures.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            foreach (var creature in ctx.Creatures)
            {
                Add(nav, ctx, creature.Agent);
            }

            // The run is registered before the first Step, so a Finish during this call clears it
            // again.
            _run = run;
            Step(run, player);
            return run;
        }

        /// <summary>
        /// Adds one AgentCheck per distinct agent type that can walk, with its navmesh filter
        /// values and swim settings. It also lists the navmesh tiles to wait on.
        /// </summary>
        private static void Add(Pathfinding nav, CheckContext ctx, Pathfinding.AgentType type)
        {
            foreach (var existing in ctx.Agents)
            {
                if (existing.Type == type)
                {
                    return;
                }
            }

            var settings = GetSettingsMethod.Invoke(nav, new object[] { type });
            if (settings == null || !(bool)CanWalkField.GetValue(settings))
            {
                return;
            }

            var check = new AgentCheck
            {
                Type = type,
                AgentTypeId = (int)GetAgentIdMethod.Invoke(nav, new object[] { type }),
                AreaMask = (int)AreaMaskField.GetValue(settings),
                CanSwim = (bool)CanSwimField.GetValue(settings),
                SwimDepth = (float)SwimDepthField.GetValue(settings),
            };

            var tileSize = nav.m_tileSize;
            // Tile index whose tile is centred on index × tileSize. For example, with a tile size
            // of 64, x = 100 gives floor(132 / 64) = 2, the tile centred on 128.
            Func<float, int> tile = v => Mathf.FloorToInt((v + tileSize / 2f) / tileSize);
            var feet = ctx.Feet;
            var radius = TileWaitRadius;
            for (var x = tile(feet.x - radius); x <= tile(feet.x + radius); x++)
            {
                for (var z = tile(feet.z - radius); z <= tile(feet.z + radius); z++)
                {
                    // Horizontal distance from the feet to the nearest edge of the tile square, 0
                    // when the feet are inside it. Only tiles within TileWaitRadius by this
                    // measure are waited on.
                    var dx = Mathf.Max(0f, Mathf.Abs(x * tileSize - feet.x) - tileSize / 2f);
                    var dz = Mathf.Max(0f, Mathf.Abs(z * tileSize - feet.z) - tileSize / 2f);
                    if (dx * dx + dz * dz <= radius * radius)
                    {
                        // The agent type goes in the third component because PokeTiles uses this
                        // value both as the PokeTile argument and as the key into the tile
                        // dictionary.
                        check.Tiles.Add(new Vector3Int(x, z, (int)type));
                    }
                }
            }

            ctx.Agents.Add(check);
        }

        // Poll waits, then evaluate, in bounded slices.
        private static void Step(Run run, Player player)
        {
            // Any exception ends the run with an error JSON instead of leaving _run stuck. Auto is
            // also disarmed at this spot so a failing spot does not retry every half second until
            // the player moves away.
            try
            {
                Advance(run, player);
            }
            catch (Exception ex)
            {
                var log = Plugin.Log;
                if (log != null)
                {
                    log.LogWarning("Safe-spot check failed: " + ex);
                }

                _armed = false;
                _usedSpot = run.Ctx.Feet;
                Finish(run, "{\"ok\":false,\"error\":\"error\",\"message\":" + Json.Str(ex.Message) + "}");
            }
        }

        private static void Advance(Run run, Player player)
        {
            if (player == null)
            {
                Finish(run, Json.Error("not_in_game"));
                return;
            }

            var nav = Pathfinding.instance;
            if (nav == null)
            {
                run.Ctx.Verdict = "unknown";
                Finish(run, ResultJson(run.Ctx, "unknown", "navmesh_not_ready", new List<string[]>()));
                return;
            }

            // Waiting phase: every PokeInterval all tiles are poked again. Evaluation starts once
            // every agent's tiles are valid or BudgetSeconds has passed. After the budget, agents
            // that are still not ready are skipped and the verdict becomes unknown.
            if (run.Eval == null)
            {
                var now = Time.unscaledTime;
                var expired = now - run.StartedAt >= BudgetSeconds;
                if (now < run.NextPoll && !expired)
                {
                    return;
                }

                run.NextPoll = now + PokeInterval;

                var ready = true;
                foreach (var agent in run.Ctx.Agents)
                {
                    agent.Ready = PokeTiles(nav, agent);
                    ready &= agent.Ready;
                }

                if (!ready && !expired)
                {
                    return;
                }

                run.Eval = Evaluate(nav, player, run).GetEnumerator();
            }

            // Each MoveNext does about one navmesh query. At least one step runs per frame, and
            // steps stop once 4 ms are used. Evaluate calls Finish as its last step, so MoveNext
            // turning false means the run is done.
            var timer = Stopwatch.StartNew();
            while (timer.Elapsed.TotalMilliseconds < EvalFrameBudgetMs)
            {
                if (!run.Eval.MoveNext())
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Evaluates the ready agents in list order, then picks the verdict. Any reachable agent
        /// gives reachable. Otherwise, any agent left unevaluated or without ring points gives
        /// unknown. Otherwise the cautions decide between caution and safe.
        /// </summary>
        private static IEnumerable Evaluate(Pathfinding nav, Player player, Run run)
        {
            var ctx = run.Ctx;
            var feet = ctx.Feet;

            foreach (var agent in ctx.Agents)
            {
                if (!agent.Ready)
                {
                    continue;
                }

                foreach (var step in EvaluateAgent(nav, agent, feet))
                {
                    yield return step;
                }
            }

            var cautions = new List<string[]>();
            // Agents that were not ready when evaluation began were skipped above, so they are
            // still not Evaluated.
            var unready = ctx.Agents.Exists(a => !a.Evaluated);
            var noGround = ctx.Agents.Exists(a => a.Evaluated && a.Ring.Count == 0);

            string verdict;
            string reason;
            if (ctx.Agents.Exists(a => a.Reachable))
            {
                verdict = "reachable";
                reason = "path";
            }
            else if (unready || noGround)
            {
                verdict = "unknown";
                reason = unready ? "navmesh_not_ready" : "no_ground_navmesh";
            }
            else
            {
                Cautions(player, ctx, cautions);
                verdict = cautions.Count > 0 ? "caution" : "safe";
                reason = cautions.Count > 0 ? cautions[0][0] : "no_path";
            }

            // Height is measured from the humanoid's closest ground. For example, feet at y 52
            // with ground at 47.5 gives 4.5. It stays null when the humanoid found no ground.
            var humanoid = ctx.Agents.Find(a => a.Type == Pathfinding.AgentType.Humanoid);
            if (humanoid != null && humanoid.HasGround)
            {
                ctx.Height = feet.y - humanoid.Ground.y;
            }

            ctx.Verdict = verdict;
            Finish(run, ResultJson(ctx, verdict, reason, cautions));
        }

        /// <summary>
        /// Fills one AgentCheck. First it checks whether the feet stand on this agent's mesh. Then
        /// it collects ring points on the mesh. Then it either finds a path from a ring point to
        /// the spot, or finds the mesh point next to the feet that the ring can reach.
        /// </summary>
        private static IEnumerable EvaluateAgent(Pathfinding nav, AgentCheck agent, Vector3 feet)
        {
            agent.Evaluated = true;
            var filter = agent.Filter;

            if (NavMesh.SamplePosition(feet, out var mesh, 1f, filter) && Mathf.Abs(mesh.position.y - feet.y) <= SpotMaxVertical)
            {
                agent.SpotOnMesh = true;
                agent.Spot = mesh.position;
            }
            yield return null;

            var water = ZoneSystem.instance.m_waterLevel;
            for (var ring = 0; ring < RingRadii.Length; ring++)
            {
                for (var i = 0; i < RingAngles; i++)
                {
                    // Angle step is 2π/16. On odd rings it is shifted half a step: ring 1 (30 m),
                    // i = 0 gives 0.5 × 22.5° = 11.25°.
                    var angle = (i + (ring % 2) * 0.5f) * Mathf.PI * 2f / RingAngles;
                    var probe = new Vector3(feet.x + Mathf.Cos(angle) * RingRadii[ring], feet.y, feet.z + Mathf.Sin(angle) * RingRadii[ring]);
                    // Probes start at the feet height and are moved down or up to the terrain when
                    // ZoneSystem knows the ground height there.
                    if (ZoneSystem.instance.GetGroundHeight(probe, out var height))
                    {
                        probe.y = height;
                    }

                    // For swimmers the probe is not lower than water level minus their swim depth,
                    // so points under water sample the depth they swim at.
                    if (agent.CanSwim)
                    {
                        probe.y = Mathf.Max(probe.y, water - agent.SwimDepth);
                    }

                    if (NavMesh.SamplePosition(probe, out var hit, RingSampleRadius, filter))
                    {
                        agent.Ring.Add(hit.position);
                    }
                    yield return null;
                }
            }

            // No mesh anywhere on the rings leaves Ring empty; Evaluate then reports unknown with
            // no_ground_navmesh.
            if (agent.Ring.Count == 0)
            {
                yield break;
            }

            // The first ring point with a path to the spot makes the agent reachable and stops the
            // search. If GetPath gives no corners, a straight two-point route is stored so
            // ShowRoute still has a line to draw.
            if (agent.SpotOnMesh)
            {
                foreach (var ring in agent.Ring)
                {
                    if (!nav.HavePath(ring, agent.Spot, agent.Type))
                    {
                        yield return null;
                        continue;
                    }

                    agent.Reachable = true;
                    nav.GetPath(ring, agent.Spot, agent.Route, agent.Type, true, true, true);
                    if (agent.Route.Count == 0)
                    {
                        agent.Route.Add(ring);
                        agent.Route.Add(agent.Spot);
                    }
                    agent.HasGround = true;
                    agent.Ground = agent.Spot;
                    yield break;
                }
            }

            // Without a path, the search looks for the nearest mesh point the ring can reach. The
            // target is the spot, or else the nearest mesh within 1.5, 3, 6 or 12 m of the feet.
            // If none is found, HasGround stays false.
            var target = agent.Spot;
            if (!agent.SpotOnMesh)
            {
                var found = false;
                foreach (var snap in NearestMeshRadii)
                {
                    if (NavMesh.SamplePosition(feet, out var query, snap, filter))
                    {
                        target = query.position;
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    yield break;
                }
            }

            // Only every step-th ring point is pathed. For example, 40 ring points give step 2, so
            // 20 paths; 31 or fewer give step 1.
            var step = Mathf.Max(1, agent.Ring.Count / GroundProbes);
            var corners = new List<Vector3>();
            var best = float.PositiveInfinity;

            for (var i = 0; i < agent.Ring.Count; i += step)
            {
                var got = nav.GetPath(agent.Ring[i], target, corners, agent.Type, false, false, true);
                yield return null;
                if (!got || corners.Count == 0)
                {
                    continue;
                }

                // The last corner is where the path from this ring point ends. The corner closest
                // to the feet in 3D becomes Ground, the base for the melee checks and the height.
                var corner = corners[corners.Count - 1];
                var distance = Vector3.Distance(corner, feet);
                if (distance >= best)
                {
                    continue;
                }

                best = distance;
                agent.HasGround = true;
                agent.Ground = corner;
            }
        }

        // Ranged first, melee reach after. Duplicates dropped.
        private static void Cautions(Player player, CheckContext ctx, List<string[]> cautions)
        {
            // Builds caution entries of kind, name and detail for the safe case. Entries are keyed
            // by a prefix and the creature name, so two creatures with the same name give one
            // entry per kind.
            var feet = ctx.Feet;
            var eye = player.GetEyePoint();
            var seen = new HashSet<string>();

            foreach (var creature in ctx.Creatures)
            {
                if (!creature.Ranged || creature.Distance > RangedRadius || creature.Character == null)
                {
                    continue;
                }

                // A hit on any view-blocking layer between the creature's eyes and the player's
                // eyes means it cannot shoot from there.
                if (Physics.Linecast(creature.Character.GetEyePoint(), eye, ViewBlockMask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                if (seen.Add("r" + creature.Name))
                {
                    cautions.Add(new[] { "ranged", creature.Name, I(creature.Distance) + " m away, in sight" });
                }
            }

            var anyMelee = false;
            foreach (var creature in ctx.Creatures)
            {
                if (creature.Melee <= 0f)
                {
                    continue;
                }

                anyMelee = true;
                var agent = ctx.Agents.Find(a => a.Type == creature.Agent);
                // A melee creature counts when the closest ground its own agent type reaches lies
                // within its weapon's reach of the feet.
                if (agent != null && agent.HasGround && InReach(agent.Ground, feet, creature.Melee) && seen.Add("m" + creature.Name))
                {
                    cautions.Add(new[] { "melee_reach", creature.Name, Reach(agent.Ground, feet, creature.Melee) });
                }
            }

            // Once any melee-armed creature is nearby, the generic 3 m fallback is skipped, even
            // when none of those creatures is in reach.
            if (anyMelee)
            {
                return;
            }

            var humanoid = ctx.Agents.Find(a => a.Type == Pathfinding.AgentType.Humanoid);
            if (humanoid != null && humanoid.HasGround && InReach(humanoid.Ground, feet, DefaultMeleeReach))
            {
                cautions.Add(new[] { "melee_reach", "ground mobs", Reach(humanoid.Ground, feet, DefaultMeleeReach) });
            }
        }

        /// <summary>
        /// Horizontal distance at most reach and height strictly below reach. For example, 2 m away
        /// and 2.5 m above with reach 3 is in reach; 3 m above is not.
        /// </summary>
        private static bool InReach(Vector3 ground, Vector3 feet, float reach)
        {
            return Utils.DistanceXZ(ground, feet) <= reach && feet.y - ground.y < reach;
        }

        private static string Reach(Vector3 ground, Vector3 feet, float reach)
        {
            return (feet.y - ground.y).ToString("0.0", CultureInfo.InvariantCulture) + " m above ground, reach " +
                reach.ToString("0.0", CultureInfo.InvariantCulture) + " m";
        }

        /// <summary>
        /// Widening search radii for the nearest mesh point when the feet are not on an agent's
        /// mesh.
        /// </summary>
        private static readonly float[] NearestMeshRadii = { 1.5f, 3f, 6f, 12f };

        private static int _viewBlockMask;
        /// <summary>
        /// Built lazily and cached; 0 means not built yet.
        /// </summary>
        private static int ViewBlockMask
        {
            get
            {
                if (_viewBlockMask == 0)
                {
                    _viewBlockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "viewblock", "vehicle");
                }
                return _viewBlockMask;
            }
        }

        /// <summary>
        /// Ranged is set when any enemy-targeting weapon fires projectiles. Melee is the largest AI
        /// attack range among the other such weapons, and 0 when there is none.
        /// </summary>
        internal sealed class Creature
        {
            public Character Character;
            public string Name;
            public Pathfinding.AgentType Agent;
            public float Distance;
            public bool Flying;
            public bool Ranged;
            public float Melee;
        }

        /// <summary>
        /// Returns living, untamed MonsterAI enemies of the player within radius that are Humanoids
        /// with an inventory and at least one weapon aimed at enemies. Creatures without such a
        /// weapon are dropped.
        /// </summary>
        private static List<Creature> Scan(Player player, float radius)
        {
            var result = new List<Creature>();
            var position = player.transform.position;

            foreach (var baseAi in BaseAI.BaseAIInstances)
            {
                if (baseAi == null || !(baseAi is MonsterAI))
                {
                    continue;
                }

                var character = baseAi.GetComponent<Character>();
                if (character == null || character.IsDead() || character.IsTamed() || !BaseAI.IsEnemy(character, player))
                {
                    continue;
                }

                var distance = Vector3.Distance(character.transform.position, position);
                if (distance > radius)
                {
                    continue;
                }

                var humanoid = character as Humanoid;
                if (humanoid == null || humanoid.GetInventory() == null)
                {
                    continue;
                }

                var creature = new Creature
                {
                    Character = character,
                    Agent = baseAi.m_pathAgentType,
                    Distance = distance,
                    Flying = character.m_flying,
                    Name = Localization.instance != null ? Localization.instance.Localize(character.m_name) : character.m_name,
                };

                var armed = false;
                foreach (var item in humanoid.GetInventory().GetAllItems())
                {
                    if (!item.IsWeapon() || item.m_shared.m_aiTargetType != ItemDrop.ItemData.AiTarget.Enemy)
                    {
                        continue;
                    }

                    armed = true;
                    var type = item.m_shared.m_attack != null ? item.m_shared.m_attack.m_attackType : Attack.AttackType.None;
                    if (type == Attack.AttackType.Projectile || type == Attack.AttackType.TriggerProjectile)
                    {
                        creature.Ranged = true;
                    }
                    else
                    {
                        creature.Melee = Mathf.Max(creature.Melee, item.m_shared.m_aiAttackRange);
                    }
                }

                if (armed)
                {
                    result.Add(creature);
                }
            }

            return result;
        }

        /// <summary>
        /// All reflected members must exist before Add and PokeTiles use them.
        /// </summary>
        private static bool InternalsFound()
        {
            return GetAgentIdMethod != null && GetSettingsMethod != null && PokeTileMethod != null &&
                TilesField != null && TileInstanceField != null && AreaMaskField != null && CanWalkField != null &&
                CanSwimField != null && SwimDepthField != null;
        }

        /// <summary>
        /// Sets the run's JSON and, for successful results, updates the shared state. Done is set
        /// last, so a waiting CheckBlocking always reads the final Json.
        /// </summary>
        private static void Finish(Run run, string json)
        {
            if (ReferenceEquals(_run, run))
            {
                _run = null;
            }

            run.Json = json;
            // Error JSON is returned to the caller but never shown or remembered.
            var ctx = json.StartsWith("{\"ok\":true") ? run.Ctx : null;
            if (ctx != null)
            {
                var track = true;
                // Any definite verdict, manual or auto, disarms auto checks until the player moves
                // AutoRearmDistance away.
                if (ctx.Verdict != "unknown")
                {
                    _armed = false;
                    _usedSpot = ctx.Feet;
                }

                if (!run.Manual)
                {
                    // An unknown auto result is hidden and restarts the stillness timer, so the
                    // next auto try comes after another AutoStillSeconds.
                    if (ctx.Verdict == "unknown")
                    {
                        track = false;
                        _stillSince = Time.time;
                    }
                    else if (ctx.Verdict != "reachable" && ctx.Height != null && ctx.Height.Value < AutoMinHeight)
                    {
                        track = false;
                    }
                }

                // A shown result sets the HUD line for ShowSeconds, draws the route for reachable
                // results and removes an old route when the route option is on. It also replans
                // the cut when that option is on.
                if (track)
                {
                    _lastJson = json;
                    _lastCtx = ctx;
                    _hudLine = () => HudLine(ctx.Verdict, ctx.HudMessage());
                    _hudUntil = Time.unscaledTime + ShowSeconds;
                    if (ctx.Verdict == "reachable")
                    {
                        ShowRoute(ctx, _route);
                    }
                    else if (_route)
                    {
                        HideRoute();
                    }

                    if (_cut)
                    {
                        UpdateCut(ctx);
                    }
                }
            }

            if (run.Done != null)
            {
                run.Done.Set();
            }
        }

        /// <summary>
        /// Builds the success JSON. As side effects it stores the English message on ctx and a
        /// HudMessage closure that builds the translated text when shown.
        /// </summary>
        private static string ResultJson(CheckContext ctx, string verdict, string reason, List<string[]> cautions)
        {
            var sb = new StringBuilder();
            var message = ctx.Message = Message(ctx, verdict, reason, cautions, false);
            ctx.HudMessage = () => Message(ctx, verdict, reason, cautions, true);

            sb.Append("{\"ok\":true,\"verdict\":").Append(Json.Str(verdict)).Append(",\"reason\":").Append(Json.Str(reason));
            sb.Append(",\"message\":").Append(Json.Str(message));

            // "reachers" lists each reachable agent type with the names of its creatures, which
            // can be empty, for example for the humanoid reference.
            sb.Append(",\"reachers\":[");
            var first = true;
            foreach (var agent in ctx.Agents)
            {
                if (!agent.Reachable)
                {
                    continue;
                }

                if (!first)
                {
                    sb.Append(',');
                }
                first = false;
                sb.Append("{\"agent\":").Append(Json.Str(agent.Type.ToString())).Append(",\"names\":").Append(Json.Array(NamesOf(ctx, agent.Type))).Append('}');
            }
            sb.Append("],\"cautions\":[");
            for (var i = 0; i < cautions.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                sb.Append("{\"kind\":").Append(Json.Str(cautions[i][0])).Append(",\"name\":").Append(Json.Str(cautions[i][1]));
                sb.Append(",\"detail\":").Append(Json.Str(cautions[i][2])).Append('}');
            }
            sb.Append("],\"agents\":[");
            for (var i = 0; i < ctx.Agents.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                sb.Append("{\"agent\":").Append(Json.Str(ctx.Agents[i].Type.ToString())).Append(",\"status\":").Append(Json.Str(ctx.Agents[i].Status)).Append('}');
            }
            sb.Append("],\"height\":").Append(ctx.Height != null ? N(ctx.Height.Value) : "null");
            sb.Append(",\"at\":{\"x\":").Append(N(ctx.Feet.x)).Append(",\"y\":").Append(N(ctx.Feet.y)).Append(",\"z\":").Append(N(ctx.Feet.z)).Append('}');
            // Result time in Unix milliseconds, UTC.
            sb.Append(",\"time\":").Append(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture));
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Distinct creature names using the agent type, in the distance order set by Start.
        /// </summary>
        private static List<string> NamesOf(CheckContext ctx, Pathfinding.AgentType type)
        {
            var result = new List<string>();
            foreach (var creature in ctx.Creatures)
            {
                if (creature.Agent == type && !result.Contains(creature.Name))
                {
                    result.Add(creature.Name);
                }
            }
            return result;
        }

        private static string Message(CheckContext ctx, string verdict, string reason, List<string[]> cautions, bool hud = false)
        {
            // English unless building the HUD line, where Lang.T chooses by language.
            Func<string, string, string> pick = (en, es) => hud ? Lang.T(en, es) : en;

            string pre;
            string body;
            string cause;

            if (verdict == "safe")
            {
                return pick("SAFE", "SEGURO");
            }

            if (verdict == "reachable")
            {
                var names = new List<string>();
                foreach (var agent in ctx.Agents)
                {
                    if (!agent.Reachable)
                    {
                        continue;
                    }

                    var list = NamesOf(ctx, agent.Type);
                    // A reachable agent with no creatures of its own is named by its agent type,
                    // so the message never ends with an empty list.
                    if (list.Count == 0 && !names.Contains(agent.Type.ToString()))
                    {
                        names.Add(agent.Type.ToString());
                    }
                    foreach (var name in list)
                    {
                        if (!names.Contains(name))
                        {
                            names.Add(name);
                        }
                    }
                }

                return pick("REACHABLE - ", "ALCANZABLE - ") + Join(names);
            }
            if (verdict == "caution")
            {
                var ranged = new List<string>();
                var melee = new List<string>();
                foreach (var caution in cautions)
                {
                    (caution[0] == "ranged" ? ranged : melee).Add(caution[1]);
                }

                var lines = new List<string>();
                if (ranged.Count > 0)
                {
                    lines.Add(Join(ranged) + pick(" can shoot", ranged.Count > 1 ? " pueden disparar" : " puede disparar"));
                }
                // When only the generic fallback caution exists, the line reads as reach from
                // below without listing names.
                if (melee.Count == 1 && melee[0] == "ground mobs")
                {
                    lines.Add(pick("in reach from below", "al alcance desde abajo"));
                }
                else if (melee.Count > 0)
                {
                    lines.Add(Join(melee.ConvertAll(n => n == "ground mobs" ? pick(n, "mobs terrestres") : n)) + pick(" can hit", melee.Count > 1 ? " pueden golpear" : " puede golpear"));
                }

                pre = pick("NO PATH - ", "SIN CAMINO - ");
                body = string.Join(", ", lines.ToArray());
                cause = null;
            }
            else
            {
                pre = pick("UNKNOWN - ", "DESCONOCIDO - ");
                // Outside the HUD, "in_dungeon" gets its own phrase and other reasons turn
                // underscores into spaces, for example "navmesh_not_ready" becomes "navmesh not
                // ready".
                cause = hud ? Lang.Reason(reason) : (reason == "in_dungeon" ? "in a dungeon" : reason.Replace('_', ' '));
                return pre + cause;
            }

            return pre + body;
        }

        /// <summary>
        /// Up to three names in full; above that, the first three and a count, so five names give
        /// "A, B, C +2".
        /// </summary>
        private static string Join(List<string> names)
        {
            if (names.Count <= 3)
            {
                return string.Join(", ", names.ToArray());
            }

            return string.Join(", ", names.GetRange(0, 3).ToArray()) + " +" + (names.Count - 3);
        }

        /// <summary>
        /// Auto-check state: the point the player is standing still around and since when, the
        /// earliest time of the next gate test, and the spot of the last definite verdict with the
        /// armed flag that blocks repeats there.
        /// </summary>
        private static Vector3 _stillAnchor;
        private static float _stillSince;
        private static float _nextGate;
        private static Vector3 _usedSpot;
        private static bool _armed = true;

        /// <summary>
        /// Called every frame while auto is on and no run is active. The cheap tests run first:
        /// re-arm, standing still, and the half-second gate. After them come the player state and
        /// the height above terrain. The enemy scan runs last, just before starting a run.
        /// </summary>
        private static void AutoTick(Player player)
        {
            var pos = player.transform.position;
            var now = Time.time;

            if (!_armed)
            {
                if (Vector3.Distance(pos, _usedSpot) <= AutoRearmDistance)
                {
                    return;
                }

                _armed = true;
            }

            // Any move beyond StillTolerance restarts the stillness timer around the new position.
            if (Vector3.Distance(pos, _stillAnchor) > StillTolerance)
            {
                _stillAnchor = pos;
                _stillSince = now;
                return;
            }

            if (now - _stillSince < AutoStillSeconds || now < _nextGate)
            {
                return;
            }

            _nextGate = now + AutoGateInterval;

            if (player.IsDead() || !player.IsOnGround() || player.IsAttached() || player.IsSwimming() ||
                player.InInterior() || pos.y > DungeonY || ZoneSystem.instance == null)
            {
                return;
            }

            if (!ZoneSystem.instance.GetGroundHeight(pos, out var ground) || pos.y - ground < AutoMinHeight)
            {
                return;
            }

            // When CanSwitchPVP is true, no armed enemy within 40 m means no check. When it is
            // false, the check starts without this scan.
            if (player.CanSwitchPVP() && Scan(player, AutoThreatRadius).Count == 0)
            {
                return;
            }

            Start(player, false);
        }

        /// <summary>
        /// Wraps the message in a TextMeshPro rich-text colour tag matching the verdict; unknown
        /// and anything else are grey.
        /// </summary>
        private static string HudLine(string verdict, string message)
        {
            var color = verdict == "safe" ? SafeColor :
                verdict == "caution" ? CautionColor :
                verdict == "reachable" ? ReachableColor : UnknownColor;
            return "<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" + message + "</color>";
        }

        private static void UpdateHud(Player player)
        {
            // The line hides when there is none, when it has expired, when the player is gone, or
            // when the game HUD is hidden.
            var show = _hudLine != null && Time.unscaledTime < _hudUntil && player != null &&
                Hud.instance != null && Hud.instance.IsVisible();

            if (!show)
            {
                if (_text != null && _text.gameObject.activeSelf)
                {
                    _text.gameObject.SetActive(false);
                }
                return;
            }

            // The text object is created on first use. If the game's message HUD is not there yet,
            // the line is skipped for this frame.
            if (_text == null && !CreateHud())
            {
                return;
            }

            if (!_text.gameObject.activeSelf)
            {
                _text.gameObject.SetActive(true);
            }

            var line = _hudLine();
            // Assigning only when the text changed avoids a TextMeshPro rebuild on frames where
            // the line is unchanged.
            if (_text.text != line)
            {
                _text.text = line;
            }
        }

        /// <summary>
        /// Size of the HUD copy relative to the game's centre text.
        /// </summary>
        private const float FontScale = 0.6f;

        private static bool CreateHud()
        {
            const float BelowCrosshair = 90f;
            _text = CloneCenterText("valheimmcp_safe_spot", -BelowCrosshair);
            return _text != null;
        }

        private static string _cutPlanJson;

        /// <summary>
        /// Draws the route of the first reachable agent in list order, so the humanoid comes first,
        /// lifted 0.35 m above the mesh. A 2.5 m vertical marker stands at the ring point where the
        /// route starts.
        /// </summary>
        private static void ShowRoute(CheckContext ctx, bool hold)
        {
            var agent = ctx.Agents.Find(a => a.Reachable && a.Route.Count >= 2);
            if (agent == null)
            {
                HideRoute();
                return;
            }

            const float RouteLift = 0.35f;
            var points = new List<Vector3>();
            foreach (var point in agent.Route)
            {
                points.Add(point + Vector3.up * RouteLift);
            }

            if (_routeLine == null)
            {
                _routeLine = new WorldLine("valheimmcp_safe_route", ReachableColor, 0.12f);
            }
            if (_routeMark == null)
            {
                _routeMark = new WorldLine("valheimmcp_safe_route_start", ReachableColor, 0.2f);
            }

            _routeLine.Show(points);

            const float RouteMarkHeight = 2.5f;
            _routeMark.Show(new List<Vector3> { agent.Route[0], agent.Route[0] + Vector3.up * RouteMarkHeight });
            // hold keeps the route until it is turned off or replaced; otherwise Tick removes it
            // after ShowSeconds.
            _routeUntil = hold ? float.PositiveInfinity : Time.unscaledTime + ShowSeconds;
        }

        /// <summary>
        /// Destroys the line objects and drops both references, so the next ShowRoute builds new
        /// ones.
        /// </summary>
        private static void HideRoute()
        {
            if (_routeLine != null) { _routeLine.Hide(); }
            if (_routeMark != null) { _routeMark.Hide(); }

            _routeLine = null;
            _routeMark = null;
        }

        private static void UpdateCut(CheckContext ctx)
        {
            SafeSpotCut.Begin(ctx);
            _cutPlanJson = SafeSpotCut.PlanJson;
        }

        private static void ClearCut()
        {
            SafeSpotCut.Clear();
            _cutPlanJson = null;
        }

        /// <summary>
        /// A world-space polyline drawn as two LineRenderers: a dark outline twice as wide in
        /// render queue 3999, under the coloured line in queue 4000. The two materials are static
        /// and shared by every WorldLine.
        /// </summary>
        internal sealed class WorldLine
        {
            private static Material _backMaterial;
            private static Material _frontMaterial;

            private readonly string _name;
            private readonly Color _color;
            private readonly float _width;
            private LineRenderer _back;
            private LineRenderer _front;

            public WorldLine(string name, Color color, float width)
            {
                _name = name;
                _color = color;
                _width = width;
            }

            public void Show(IList<Vector3> points)
            {
                // Fewer than two points, or no usable shader, removes whatever line was shown.
                if (points == null || points.Count < 2 || !Ensure())
                {
                    Hide();
                    return;
                }

                foreach (var line in new[] { _back, _front })
                {
                    line.positionCount = points.Count;
                    for (var i = 0; i < points.Count; i++)
                    {
                        line.SetPosition(i, points[i]);
                    }
                    line.enabled = true;
                }
            }

            /// <summary>
            /// Destroys the GameObjects rather than disabling them; Show rebuilds them through
            /// Ensure.
            /// </summary>
            public void Hide()
            {
                if (_back != null) { UnityEngine.Object.Destroy(_back.gameObject); }
                if (_front != null) { UnityEngine.Object.Destroy(_front.gameObject); }
                _back = null;
                _front = null;
            }

            private bool Ensure()
            {
                if (_back != null && _front != null)
                {
                    return true;
                }

                // If only one of the two renderers survives, it is destroyed and both are rebuilt
                // so outline and line stay paired.
                Hide();
                if (_frontMaterial == null)
                {
                    // Falls back to the UI shader when the sprite shader is missing; with neither,
                    // nothing is drawn.
                    var shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
                    if (shader == null)
                    {
                        return false;
                    }

                    _backMaterial = new Material(shader) { renderQueue = 3999 };
                    _frontMaterial = new Material(shader) { renderQueue = 4000 };
                }

                _back = NewLine(_name + "_outline", _backMaterial, new Color(0f, 0f, 0f, 0.6f), _width * 2f);
                _front = NewLine(_name, _frontMaterial, _color, _width);
                return true;
            }

            private static LineRenderer NewLine(string name, Material material, Color color, float width)
            {
                var go = new GameObject(name);
                var line = go.AddComponent<LineRenderer>();
                line.sharedMaterial = material;
                line.useWorldSpace = true;
                line.startWidth = line.endWidth = width;
                line.startColor = line.endColor = color;
                line.numCapVertices = 2;
                line.numCornerVertices = 2;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                return line;
            }
        }

        /// <summary>
        /// NaN and infinity become JSON null. Other values get up to three decimals in invariant
        /// culture, so 12.34567 gives "12.346".
        /// </summary>
        private static string N(float v)
        {
            if (float.IsNaN(v) || float.IsInfinity(v))
            {
                return "null";
            }

            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string B(bool v) { return v ? "true" : "false"; }

        /// <summary>
        /// Whole metres with the invariant culture, so 12.6 gives "13".
        /// </summary>
        private static string I(float v) { return v.ToString("0", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Per-agent-type state shared between Add, PokeTiles, EvaluateAgent, Cautions and the
        /// result builders. Ready is set while waiting; the other flags and points are set once by
        /// EvaluateAgent.
        /// </summary>
        internal sealed class AgentCheck
        {
            public Pathfinding.AgentType Type;
            public int AgentTypeId;
            public int AreaMask;
            public bool CanSwim;
            public float SwimDepth;
            public readonly List<Vector3Int> Tiles = new List<Vector3Int>();
            public readonly List<Vector3> Ring = new List<Vector3>();
            public readonly List<Vector3> Route = new List<Vector3>();
            public bool Ready;
            public bool Evaluated;
            public bool SpotOnMesh;
            public Vector3 Spot;
            public bool Reachable;
            public bool HasGround;
            public Vector3 Ground;

            public NavMeshQueryFilter Filter
            {
                get { return new NavMeshQueryFilter { agentTypeID = AgentTypeId, areaMask = AreaMask }; }
            }

            /// <summary>
            /// Status string per agent for the JSON: not evaluated, reachable, no mesh on the
            /// rings, spot on mesh but no path, or feet not on this agent's mesh.
            /// </summary>
            public string Status
            {
                get
                {
                    if (!Evaluated) { return "navmesh_not_ready"; }
                    if (Reachable) { return "reachable"; }
                    return Ring.Count == 0 ? "no_ground_navmesh" : (SpotOnMesh ? "no_path" : "not_on_navmesh");
                }
            }
        }

        /// <summary>
        /// Everything one check learned. Message and HudMessage are set by ResultJson. Height stays
        /// null for gated runs and when the humanoid found no ground.
        /// </summary>
        internal sealed class CheckContext
        {
            public Vector3 Feet;
            public readonly List<AgentCheck> Agents = new List<AgentCheck>();
            public readonly List<Creature> Creatures = new List<Creature>();
            public string Verdict;
            public string Message;
            public Func<string> HudMessage;
            public float? Height;
        }

        /// <summary>
        /// Eval stays null while tiles are being waited on; NextPoll spaces those waits by
        /// PokeInterval.
        /// </summary>
        private sealed class Run
        {
            public bool Manual;
            public CheckContext Ctx;
            public float StartedAt;
            public float NextPoll;
            public IEnumerator Eval;
            public ManualResetEventSlim Done;
            public string Json;
        }

        /// <summary>
        /// Pokes every tile of the agent on each call, even after one is found missing, and reads
        /// the tile from the game's tile dictionary. A missing entry or an invalid navmesh instance
        /// makes the result false.
        /// </summary>
        internal static bool PokeTiles(Pathfinding nav, AgentCheck agent)
        {
            var tiles = (System.Collections.IDictionary)TilesField.GetValue(nav);
            var valid = true;
            foreach (var key in agent.Tiles)
            {
                PokeTileMethod.Invoke(nav, new object[] { key });
                var tile = tiles[key];
                if (tile == null || !((NavMeshDataInstance)TileInstanceField.GetValue(tile)).valid)
                {
                    valid = false;
                }
            }

            return valid;
        }
    }
}
