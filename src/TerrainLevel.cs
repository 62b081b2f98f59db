/*
 * Levels a rectangle of terrain toward a target height. It measures the ground, plans and places
 * level and raise pieces, and swings a carried pickaxe, then reports the result as JSON. LevelArea
 * allows only one run at a time; the shared _running and _cancel flags are guarded by Lock. Run
 * builds a TerrainGrid and reads the player's tools on the game's main thread through Main, then
 * hands both to LevelLoop. LevelLoop reaches the live game only through the GameWorld adapter,
 * which uses PhysicsProbe to predict where a pickaxe swing lands on the terrain. Result then turns
 * the loop's samples and counters into one JSON reply.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace ValheimMCP
{
    internal static class TerrainLevel
    {
        /// <summary>
        /// Public limits for callers; none of them is read within this class.
        /// </summary>
        public const int MaxTimeoutMs = 600000;
        public const int DefaultMaxOps = 100;
        public const int MaxOpsCap = 1000;
        public const float MaxSide = 32f;
        /// <summary>
        /// Prefab names of the level and raise build pieces. They are matched by name against the
        /// pieces the player carries and looked up in ZNetScene.
        /// </summary>
        public const string LevelPiece = "mud_road_v2";
        public const string RaisePiece = "raise_v2";

        /// <summary>
        /// Extra margin in world units sampled on every side of the requested rectangle; BuildGrid
        /// turns it into whole vertices.
        /// </summary>
        private const float SeedMargin = 4f;
        /// <summary>
        /// Longest wait for one main-thread call made through Main before it reports that the game
        /// did not tick.
        /// </summary>
        private const int MainThreadMs = 5000;
        /// <summary>
        /// Cap on the rows listed under notReached; notReachedCount still gives the full number.
        /// </summary>
        private const int MaxListed = 50;
        /// <summary>
        /// How long stamina may go without rising before Swing gives up. Place also adds it once to
        /// each build timeout.
        /// </summary>
        private const int StaminaStallMs = 15000;
        /// <summary>
        /// Longest wait after a swing for the player's attack to end.
        /// </summary>
        private const int AttackEndMs = 4000;

        /// <summary>
        /// Harmony field refs read TerrainComp's private per-vertex level and smooth edit arrays
        /// and its width, which MeasureGrid uses to split measured height into generated ground and
        /// edits.
        /// </summary>
        private static readonly AccessTools.FieldRef<TerrainComp, float[]> LevelDeltaRef =
            AccessTools.FieldRefAccess<TerrainComp, float[]>("m_levelDelta");
        private static readonly AccessTools.FieldRef<TerrainComp, float[]> SmoothDeltaRef =
            AccessTools.FieldRefAccess<TerrainComp, float[]>("m_smoothDelta");
        private static readonly AccessTools.FieldRef<TerrainComp, int> CompWidthRef =
            AccessTools.FieldRefAccess<TerrainComp, int>("m_width");

        /// <summary>
        /// Lock guards _running, and also _cancel whenever either is changed together with
        /// _running.
        /// </summary>
        private static readonly object Lock = new object();
        private static bool _running;
        /// <summary>
        /// Volatile so that worker-thread code in GameWorld sees a Cancel set from another thread
        /// without taking the lock.
        /// </summary>
        private static volatile bool _cancel;

        /// <summary>
        /// Sets the flag only while a run is active. A Cancel sent between runs has no effect, and
        /// LevelArea also clears the flag when a run starts and when it ends. True when a run was flagged.
        /// </summary>
        public static bool Cancel()
        {
            lock (Lock)
            {
                if (_running)
                {
                    _cancel = true;
                }
                return _running;
            }
        }

        /// <summary>
        /// Single-entry guard: a second call returns an error at once rather than waiting. _running
        /// is set under the lock before Run starts and cleared in the finally block, so an
        /// exception in Run still lets the next call proceed.
        /// </summary>
        public static string LevelArea(LevelAreaRequest req)
        {
            lock (Lock)
            {
                if (_running)
                {
                    return Json.Error("level_area is already running");
                }
                _running = true;
                _cancel = false;
            }
            try
            {
                return Run(req);
            }
            finally
            {
                lock (Lock)
                {
                    _running = false;
                    _cancel = false;
                }
            }
        }

        private static string Run(LevelAreaRequest req)
        {
            // One clock covers the whole run: GameWorld reads it for ElapsedMs and stamina timing,
            // and the report reads it for elapsedMs.
            Stopwatch clock = Stopwatch.StartNew();
            TerrainGrid grid;
            string err;
            // A false result means the main thread failed or BuildGrid threw. A null grid is a
            // successful call that found no heightmap at the area's centre.
            if (!Main(() => BuildGrid(req), out grid, out err))
            {
                return Json.Error(err);
            }
            if (grid == null)
            {
                return Json.Error("the area's terrain is not loaded (go closer)");
            }
            LevelTools tools;
            // Tools reads the inventory and piece settings, so it also runs on the main thread.
            // Its own Error covers a missing player or a missing level tool.
            if (!Main(Tools, out tools, out err))
            {
                return Json.Error(err);
            }
            if (tools.Error != null)
            {
                return Json.Error(tools.Error);
            }
            // Stone is counted before the loop so the report can show how much the raise pieces
            // consumed.
            int stoneBefore = tools.Stone;

            // LevelLoop runs the levelling passes. The GameWorld gives it the same clock and tool
            // data, and it reaches the game only through that adapter.
            LevelOutcome outcome = new LevelLoop(req, grid, tools, new GameWorld(clock, tools)).Run();
            if (outcome.Error != null)
            {
                return Json.Error(outcome.Error);
            }
            // Both summaries use the same samples: the first uses the initial heights H0 and the
            // second uses the final heights H.
            string before = Stats(outcome.Samples, req.Y, req.Tolerance, true);
            string after = Stats(outcome.Samples, req.Y, req.Tolerance, false);
            int stoneAfter = stoneBefore;
            LevelTools re;
            string reErr;
            // A dry run changes nothing, so the second read is skipped. A failed re-read also
            // leaves stoneAfter equal to stoneBefore rather than failing the reply.
            if (!req.DryRun && Main(Tools, out re, out reErr) && re.Error == null)
            {
                stoneAfter = re.Stone;
            }
            return Result(req, grid, outcome, before, after, tools, stoneBefore, stoneAfter, clock.ElapsedMilliseconds);
        }

        /// <summary>
        /// Runs f on the game's main thread and blocks for up to MainThreadMs. It returns false
        /// with a fixed message when the dispatcher gives up, and false with the exception's
        /// message when f threw. The result is meaningful only when it returns true.
        /// </summary>
        private static bool Main<T>(Func<T> f, out T result, out string error)
        {
            error = null;
            Exception ex;
            if (!MainThreadDispatcher.RunBlocking(f, MainThreadMs, out result, out ex))
            {
                error = "the game did not tick (paused or quit)";
                return false;
            }
            if (ex != null)
            {
                error = ex.Message;
                return false;
            }
            return true;
        }

        // The carried pickaxe, equipped; null when it is in hand.
        private static string EquipPickaxe(SwingSpec spec)
        {
            // Only items whose prefab name equals spec.Item and that are not out of durability
            // count. Among these the equipped one wins, otherwise the first found. Equipping is
            // checked again afterwards because EquipItem can leave the item unequipped.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return "not_in_game";
            }
            ItemDrop.ItemData pick = null;
            foreach (ItemDrop.ItemData it in player.GetInventory().GetAllItems())
            {
                if (ItemPrefab(it) != spec.Item)
                {
                    continue;
                }
                if (it.m_shared.m_useDurability && it.m_durability <= 0f)
                {
                    continue;
                }
                if (pick == null || player.IsItemEquiped(it))
                {
                    pick = it;
                }
            }
            if (pick == null)
            {
                return "tool_broken";
            }
            if (!player.IsItemEquiped(pick))
            {
                player.EquipItem(pick, true);
            }
            if (!player.IsItemEquiped(pick))
            {
                return "the game did not equip " + spec.Item;
            }
            return null;
        }

        // The stop reason of a job's JSON reply: null when it completed.
        internal static string Stop(string body, out string detail)
        {
            // Reads a job reply from the Actions calls. An unparsable body becomes "error" with
            // the raw body as detail. An ok other than true gives "busy" or "error". A stopped
            // value of "error: X" becomes "error" with detail X, and any other stop reason is
            // returned as it is.
            detail = null;
            Dictionary<string, object> o = MiniJson.Parse(body) as Dictionary<string, object>;
            if (o == null)
            {
                detail = body;
                return "error";
            }
            object okRaw;
            if (!(o.TryGetValue("ok", out okRaw) && okRaw is bool && (bool)okRaw))
            {
                object err;
                detail = o.TryGetValue("error", out err) ? err as string : body;
                return detail == "busy" ? "busy" : "error";
            }
            object stop;
            string stopped = o.TryGetValue("stopped", out stop) ? stop as string : null;
            if (stopped == null || stopped == "completed")
            {
                return null;
            }
            if (stopped.StartsWith("error: ", StringComparison.Ordinal))
            {
                // Seven characters is the length of the "error: " prefix checked just above.
                detail = stopped.Substring(7);
                return "error";
            }
            return stopped;
        }

        private static float GroundAt(float x, float z)
        {
            // NaN means no zone system or no ground found at that point; callers skip NaN heights
            // rather than treating them as zero.
            ZoneSystem zs = ZoneSystem.instance;
            float h;
            return zs != null && zs.GetGroundHeight(new Vector3(x, 0f, z), out h) ? h : float.NaN;
        }

        // --- The grid -----------------------------------------------------

        internal static TerrainGrid BuildGrid(LevelAreaRequest req)
        {
            // The grid is laid on the vertex lattice of the heightmap under the centre of the
            // area. If no heightmap is loaded there, it returns null and Run reports that the
            // terrain is not loaded.
            Heightmap hm = Heightmap.FindHeightmap(new Vector3((req.X1 + req.X2) * 0.5f, 0f, (req.Z1 + req.Z2) * 0.5f));
            if (hm == null)
            {
                return null;
            }
            TerrainGrid g = new TerrainGrid();
            g.Scale = hm.m_scale;
            // The heightmap's origin corner, found from its centre: for m_width 64 and scale 1 it
            // is 32 units back on x and z. The integer halving happens before scaling.
            Vector3 min = hm.transform.position - new Vector3(hm.m_width / 2 * hm.m_scale, 0f, hm.m_width / 2 * hm.m_scale);
            g.Ox = min.x;
            g.Oz = min.z;

            // The small epsilon keeps float noise from adding an extra column. If X1 - Ox works
            // out to 31.99995, it still floors to 32, and X2 likewise ceils down to its exact
            // vertex. Ni and Nj are counted from X1 up to X2, so this assumes X1 ≤ X2 and Z1 ≤ Z2.
            int i0 = Mathf.FloorToInt((req.X1 - g.Ox) / g.Scale + 0.0001f);
            int i1 = Mathf.CeilToInt((req.X2 - g.Ox) / g.Scale - 0.0001f);
            int j0 = Mathf.FloorToInt((req.Z1 - g.Oz) / g.Scale + 0.0001f);
            int j1 = Mathf.CeilToInt((req.Z2 - g.Oz) / g.Scale - 0.0001f);
            // Worked example with Ox -32, scale 1, X1 10 and X2 14: i0 is 42, i1 is 46, sm is 4,
            // I0 is 38 and Ni is 5 + 8 = 13. The requested vertices are then inner indices 4 to 8,
            // and the margin lets LevelLoop seed or level beyond the rectangle's edge.
            int sm = Mathf.CeilToInt(SeedMargin / g.Scale);
            g.I0 = i0 - sm;
            g.J0 = j0 - sm;
            g.Ni = (i1 - i0 + 1) + 2 * sm;
            g.Nj = (j1 - j0 + 1) + 2 * sm;
            g.InnerI0 = sm;
            g.InnerI1 = sm + (i1 - i0);
            g.InnerJ0 = sm;
            g.InnerJ1 = sm + (j1 - j0);
            // Alloc is called last because it sizes the arrays from Ni and Nj, which must be set
            // first.
            g.Alloc();
            return g;
        }

        // One read of the ground height and its terrain edits per sample.
        internal static bool MeasureGrid(TerrainGrid g)
        {
            // Every sample is reset on each call, so a sample with no terrain component or no
            // matching vertex ends with zero edits and Base equal to the measured height. Because
            // this reads the game's height and components, it runs on the main thread through
            // GameWorld.Measure. It always returns true.
            ZoneSystem zs = ZoneSystem.instance;
            for (int i = 0; i < g.Ni; i++)
            {
                for (int j = 0; j < g.Nj; j++)
                {
                    int p = g.K(i, j);
                    // The margin samples are measured too. Their positions come from the grid's X
                    // and Z mapping, not from the request.
                    Vector3 wp = new Vector3(g.X(i), 0f, g.Z(j));
                    float gh;
                    float h = zs != null && zs.GetGroundHeight(wp, out gh) ? gh : float.NaN;
                    g.H[p] = h;
                    g.SmoothDelta[p] = 0f;
                    g.LevelDelta[p] = 0f;
                    g.Base[p] = h;
                    if (float.IsNaN(h))
                    {
                        continue;
                    }
                    TerrainComp comp = TerrainComp.FindTerrainCompiler(wp);
                    if (comp == null)
                    {
                        continue;
                    }
                    float[] level = LevelDeltaRef(comp);
                    float[] smooth = SmoothDeltaRef(comp);
                    if (level == null || smooth == null)
                    {
                        continue;
                    }
                    int width = CompWidthRef(comp);
                    Vector3 compPos = comp.transform.position;
                    // Rounds the offset from the component's centre to the nearest vertex and
                    // shifts it by half the width into array space. For width 64, a point 3.4
                    // units east of the centre at scale 1 becomes vi = 3 + 32 = 35.
                    int vi = Mathf.FloorToInt((wp.x - compPos.x) / g.Scale + 0.5f) + width / 2;
                    int vj = Mathf.FloorToInt((wp.z - compPos.z) / g.Scale + 0.5f) + width / 2;
                    // The edit arrays hold (width + 1) vertices per row, so indices from 0 up to
                    // width inclusive are valid.
                    if (vi < 0 || vj < 0 || vi > width || vj > width)
                    {
                        continue;
                    }
                    // Row-major index with a stride of width + 1. The extra length check still
                    // guards against a shorter array.
                    int idx = vj * (width + 1) + vi;
                    if (idx >= level.Length)
                    {
                        continue;
                    }
                    // Worked example for the Base formula: with h 30, level -3 and smooth -6, the
                    // edits sum to -9, which clamps to -8, so Base is 38.
                    g.SmoothDelta[p] = smooth[idx];
                    g.LevelDelta[p] = level[idx];
                    // The generated height: the measured one less the clamped edits.
                    g.Base[p] = h - Mathf.Clamp(level[idx] + smooth[idx], -LevelLoop.ClampDepth, LevelLoop.ClampDepth);
                }
            }
            return true;
        }

        // --- The tools ------------------------------------------------------

        private static string ItemPrefab(ItemDrop.ItemData it)
        {
            // This string identifies an item: SwingSpec.Item stores it, and EquipPickaxe compares
            // against it to find the same pickaxe again.
            return it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name;
        }

        private static GameObject CarriedPiece(Player p, string name)
        {
            // Returns the first matching piece across all carried build tables, or null when none
            // of them offers it.
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
            {
                PieceTable pt = it.m_shared.m_buildPieces;
                if (pt == null)
                {
                    continue;
                }
                foreach (GameObject pe in pt.m_pieces)
                {
                    if (pe != null && pe.name == name)
                    {
                        return pe;
                    }
                }
            }
            return null;
        }

        private static LevelTools Tools()
        {
            LevelTools t = new LevelTools();
            Player player = Player.m_localPlayer;
            // Tools runs on the main thread, and every failure comes back in t.Error rather than
            // as an exception.
            if (player == null || ZNetScene.instance == null)
            {
                t.Error = "not_in_game";
                return t;
            }
            // A piece that is not carried falls back to the scene prefab, so its radius and cost
            // can still be read. Whether the level piece is actually carried is checked separately
            // below.
            GameObject piece = CarriedPiece(player, LevelPiece) ?? ZNetScene.instance.GetPrefab(LevelPiece);
            GameObject raise = CarriedPiece(player, RaisePiece) ?? ZNetScene.instance.GetPrefab(RaisePiece);
            TerrainOp op = piece != null ? piece.GetComponent<TerrainOp>() : null;
            TerrainOp rop = raise != null ? raise.GetComponent<TerrainOp>() : null;
            // Only the level piece is required. A missing or non-TerrainOp raise piece leaves the
            // raise fields at their defaults.
            if (op == null)
            {
                t.Error = LevelPiece + " (Level ground) is not a TerrainOp in this game version";
                return t;
            }
            // The op's radius, or its smooth radius when it smooths.
            t.LevelRadius = op.m_settings.GetRadius();
            if (op.m_settings.m_smooth)
            {
                t.LevelRadius = op.m_settings.m_smoothRadius;
            }
            if (rop != null)
            {
                // The raise settings and the human-readable cost string are copied for the loop
                // and the report. The cost string is later parsed back by RaiseStone.
                t.RaiseRadius = rop.m_settings.m_raiseRadius;
                t.RaiseDelta = rop.m_settings.m_raiseDelta;
                t.RaisePower = rop.m_settings.m_raisePower;
                Piece rp = rop.GetComponent<Piece>();
                if (rp != null)
                {
                    List<string> cost = new List<string>();
                    foreach (Piece.Requirement req in rp.m_resources)
                    {
                        if (req.m_resItem != null)
                        {
                            // Each part reads as an amount, a space, then the localized name, for
                            // example "5 Stone". RaiseStone depends on this layout.
                            cost.Add(req.m_amount + " " + Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name));
                        }
                    }
                    t.RaiseCost = string.Join(", ", cost);
                }
            }
            // The carried pieces, and the carried tool whose terrain hit digs down.
            ItemDrop.ItemData pick = null;
            TerrainOp dop = null;
            // One pass over the inventory both flags which pieces are carried and picks the
            // digging tool. A digging tool is any item whose terrain-hit spawn holds a TerrainOp
            // that raises with a negative delta, and whose attack hits terrain.
            foreach (ItemDrop.ItemData it in player.GetInventory().GetAllItems())
            {
                PieceTable pt = it.m_shared.m_buildPieces;
                if (pt != null)
                {
                    foreach (GameObject pe in pt.m_pieces)
                    {
                        if (pe == null)
                        {
                            continue;
                        }
                        if (pe.name == LevelPiece)
                        {
                            t.LevelCarried = true;
                        }
                        if (pe.name == RaisePiece)
                        {
                            t.RaiseCarried = true;
                        }
                    }
                }
                GameObject hitSpawn = it.m_shared.m_spawnOnHitTerrain;
                TerrainOp hit = hitSpawn != null ? hitSpawn.GetComponentInChildren<TerrainOp>() : null;
                if (hit == null
                    || !hit.m_settings.m_raise
                    || hit.m_settings.m_raiseDelta >= 0f
                    || it.m_shared.m_attack == null
                    || !it.m_shared.m_attack.m_hitTerrain)
                {
                    continue;
                }
                // The first candidate is always taken. A later one replaces it when the current
                // choice has run out of durability and the new one has not, or when the new one is
                // usable and equipped. For example, a broken equipped pickaxe gives way to a
                // usable spare.
                bool usable = !it.m_shared.m_useDurability || it.m_durability > 0f;
                bool take;
                if (pick == null)
                {
                    take = true;
                }
                else if (usable && pick.m_shared.m_useDurability && pick.m_durability <= 0f)
                {
                    take = true;
                }
                else
                {
                    take = usable && player.IsItemEquiped(it);
                }
                if (take)
                {
                    pick = it;
                    dop = hit;
                }
            }
            if (pick != null)
            {
                // Only a sweep whose origin and aim depend on the stand point, height, offset and
                // yaw alone gets a SwingSpec, since PhysicsProbe models nothing else. Otherwise
                // PickError explains why, and the pickaxe is left unused.
                Attack a = pick.m_shared.m_attack;
                if (a.m_attackType != Attack.AttackType.Horizontal && a.m_attackType != Attack.AttackType.Vertical)
                {
                    t.PickError = "the pickaxe's attack type " + a.m_attackType + " is not a melee sweep";
                }
                else if (!string.IsNullOrEmpty(a.m_attackOriginJoint))
                {
                    t.PickError = "the pickaxe swings from bone " + a.m_attackOriginJoint + " (animation-dependent origin)";
                }
                else if (a.m_maxYAngle != 0f)
                {
                    t.PickError = "the pickaxe's attack follows the look pitch (m_maxYAngle " + a.m_maxYAngle + ")";
                }
                else
                {
                    t.Pick = new SwingSpec
                    {
                        Item = ItemPrefab(pick),
                        Name = Localization.instance.Localize(pick.m_shared.m_name),
                        Vertical = a.m_attackType == Attack.AttackType.Vertical,
                        Range = a.m_attackRange, Height = a.m_attackHeight, Offset = a.m_attackOffset,
                        Angle = a.m_attackAngle, RayWidth = a.m_attackRayWidth, MaxYAngle = a.m_maxYAngle,
                        HitPoint = (int)a.m_hitPointtype, PickaxeSpecial = a.m_pickaxeSpecial,
                        Stamina = a.m_attackStamina,
                        DigPiece = pick.m_shared.m_spawnOnHitTerrain.name,
                        DigRadius = dop.m_settings.m_raiseRadius, DigDelta = dop.m_settings.m_raiseDelta,
                        DigPower = dop.m_settings.m_raisePower,
                    };
                }
            }
            // This error does not stop the tool data above from being filled; Run checks Error and
            // refuses to start.
            if (!t.LevelCarried)
            {
                t.Error = "no carried tool offers " + LevelPiece + " (Level ground): carry a hoe";
            }
            // Stone is counted by its item's shared name token. Run and RaiseRefused compare this
            // count before and after placing.
            t.Stone = player.GetInventory().CountItems("$item_stone");
            return t;
        }

        private static int RaiseStone(LevelTools t)
        {
            // Takes the largest leading number among the comma-separated cost parts, not their
            // sum. "5 Stone" gives 5, and parts without a leading number are skipped.
            int need = 0;
            foreach (string part in t.RaiseCost.Split(','))
            {
                string[] words = part.Trim().Split(' ');
                int n;
                if (words.Length > 0 && int.TryParse(words[0], out n))
                {
                    need = Math.Max(need, n);
                }
            }
            return need;
        }

        // --- The report -----------------------------------------------------

        private static string Stats(List<LevelSample> samples, float y, float tol, bool initial)
        {
            // Deviations are measured against each sample's own goal Ty and tolerance Tol. NoGoal
            // samples and unmeasured heights are skipped. Example: deviations -0.2 and 0.5 with
            // Tol 0.3 give samples 2, within 1, meanDev 0.15, meanAbsDev 0.35 and maxAbsDev 0.5.
            float minDev = float.MaxValue;
            float maxDev = float.MinValue;
            float sum = 0f;
            float absSum = 0f;
            float maxAbs = 0f;
            int count = 0;
            int within = 0;
            foreach (LevelSample s in samples)
            {
                if (s.NoGoal)
                {
                    continue;
                }
                float h = initial ? s.H0 : s.H;
                if (float.IsNaN(h))
                {
                    continue;
                }
                float dev = h - s.Ty;
                count++;
                minDev = Math.Min(minDev, dev);
                maxDev = Math.Max(maxDev, dev);
                sum += dev;
                absSum += Math.Abs(dev);
                maxAbs = Math.Max(maxAbs, Math.Abs(dev));
                if (Math.Abs(dev) <= s.Tol)
                {
                    within++;
                }
            }
            // With no usable sample, only the count is written, so the min and max sentinels never
            // reach the JSON.
            if (count == 0)
            {
                return "{\"samples\":0}";
            }
            return "{\"samples\":" + Containers.N(count)
                + ",\"within\":" + Containers.N(within)
                + ",\"minDev\":" + Containers.N(minDev)
                + ",\"maxDev\":" + Containers.N(maxDev)
                + ",\"meanDev\":" + Containers.N(sum / count)
                + ",\"meanAbsDev\":" + Containers.N(absSum / count)
                + ",\"maxAbsDev\":" + Containers.N(maxAbs) + "}";
        }

        private static float ClampLimit(TerrainGrid grid, LevelSample s, float y)
        {
            // A limit exists only for samples blocked as clamp_8m on a grid that has Base heights.
            // The result is NaN otherwise.
            if (s.Blocked != "clamp_8m" || grid.Base == null)
            {
                return float.NaN;
            }
            float b = grid.Base[grid.K(s.I, s.J)];
            // Edits can move the ground at most 8 from the generated height. With Base 38 and a
            // goal of 25 the reachable floor is 30, and with a goal above 38 the ceiling is 46.
            return y < b ? b - LevelLoop.ClampDepth : b + LevelLoop.ClampDepth;
        }

        private static string Result(LevelAreaRequest req, TerrainGrid grid, LevelOutcome o, string before, string after,
            LevelTools tools, int stoneBefore, int stoneAfter, long elapsedMs)
        {
            // The reply is written by hand in a fixed order. Numbers go through Containers.N and
            // strings through Json.Str, and each optional section is appended only when it has
            // data.
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"dryRun\":").Append(req.DryRun ? "true" : "false");
            sb.Append(",\"stopped\":").Append(Json.Str(o.Stopped));
            sb.Append(ResultState.StopJson("level_area", o.Stopped));
            if (o.Detail != null)
            {
                sb.Append(",\"detail\":").Append(Json.Str(o.Detail));
            }
            sb.Append(",\"mode\":").Append(Json.Str(req.Mode));
            sb.Append(",\"y\":").Append(Containers.N(req.Y));
            sb.Append(",\"tolerance\":").Append(Containers.N(req.Tolerance));
            sb.Append(",\"area\":{\"x1\":").Append(Containers.N(req.X1));
            sb.Append(",\"z1\":").Append(Containers.N(req.Z1));
            sb.Append(",\"x2\":").Append(Containers.N(req.X2));
            sb.Append(",\"z2\":").Append(Containers.N(req.Z2));
            sb.Append(",\"vertexSpacing\":").Append(Containers.N(grid.Scale)).Append('}');
            sb.Append(",\"before\":").Append(before);
            sb.Append(",\"after\":").Append(after);
            sb.Append(",\"ops\":{\"level\":").Append(Containers.N(o.LevelOps));
            sb.Append(",\"raise\":").Append(Containers.N(o.RaiseOps));
            sb.Append(",\"pickaxe\":").Append(Containers.N(o.DigOps));
            sb.Append(",\"swings\":").Append(Containers.N(o.Swings));
            sb.Append(",\"misses\":").Append(Containers.N(o.Misses));
            sb.Append(",\"passes\":").Append(Containers.N(o.Passes)).Append('}');
            sb.Append(",\"pitFloor\":").Append(o.PitFloor ? "true" : "false");
            // A pit floor is reported with a tolerance of at least 0.3, so a request tolerance of
            // 0.1 shows as 0.3 and 0.5 stays 0.5.
            sb.Append(",\"floorTolerance\":").Append(o.PitFloor ? Containers.N(Math.Max(req.Tolerance, LevelLoop.FloorTolerance)) : "null");
            sb.Append(",\"protected\":{\"vertices\":").Append(Containers.N(o.ProtectedCount));
            sb.Append(",\"belowMin\":").Append(Containers.N(o.ProtectedLowered)).Append('}');
            sb.Append(",\"reversals\":").Append(Containers.N(o.Reversals));
            sb.Append(",\"trimReversals\":").Append(Containers.N(o.TrimReversals));

            sb.Append(",\"tools\":{\"level\":{\"piece\":").Append(Json.Str(LevelPiece));
            sb.Append(",\"radius\":").Append(Containers.N(tools.LevelRadius)).Append('}');
            sb.Append(",\"raise\":{\"piece\":").Append(Json.Str(RaisePiece));
            sb.Append(",\"carried\":").Append(tools.RaiseCarried ? "true" : "false");
            sb.Append(",\"radius\":").Append(Containers.N(tools.RaiseRadius));
            sb.Append(",\"delta\":").Append(Containers.N(tools.RaiseDelta));
            sb.Append(",\"cost\":").Append(Json.Str(tools.RaiseCost)).Append('}');
            sb.Append(",\"pickaxe\":");
            SwingSpec spec = tools.Pick;
            if (spec == null)
            {
                sb.Append("{\"carried\":false,\"used\":false");
                if (tools.PickError != null)
                {
                    sb.Append(",\"error\":").Append(Json.Str(tools.PickError));
                }
                sb.Append('}');
            }
            else
            {
                // Used means the request allowed the pickaxe and the mode was not raiseOnly. It
                // does not mean that any swing happened.
                sb.Append("{\"carried\":true,\"used\":").Append(req.Pickaxe && req.Mode != "raiseOnly" ? "true" : "false");
                sb.Append(",\"item\":").Append(Json.Str(spec.Item));
                sb.Append(",\"name\":").Append(Json.Str(spec.Name));
                sb.Append(",\"attack\":{\"type\":").Append(Json.Str(spec.Vertical ? "vertical" : "horizontal"));
                sb.Append(",\"range\":").Append(Containers.N(spec.Range));
                sb.Append(",\"height\":").Append(Containers.N(spec.Height));
                sb.Append(",\"offset\":").Append(Containers.N(spec.Offset));
                sb.Append(",\"angle\":").Append(Containers.N(spec.Angle));
                sb.Append(",\"rayWidth\":").Append(Containers.N(spec.RayWidth));
                sb.Append(",\"maxYAngle\":").Append(Containers.N(spec.MaxYAngle));
                // Maps the attack's hit-point type number the same way PhysicsProbe.Predict does:
                // 2 is the first hit, 1 the average, anything else the closest.
                string hitPoint = spec.HitPoint == 2 ? "first" : spec.HitPoint == 1 ? "average" : "closest";
                sb.Append(",\"hitPoint\":").Append(Json.Str(hitPoint));
                sb.Append(",\"pickaxeSpecial\":").Append(spec.PickaxeSpecial ? "true" : "false");
                sb.Append(",\"stamina\":").Append(Containers.N(spec.Stamina)).Append('}');
                sb.Append(",\"dig\":{\"piece\":").Append(Json.Str(spec.DigPiece));
                sb.Append(",\"radius\":").Append(Containers.N(spec.DigRadius));
                sb.Append(",\"delta\":").Append(Containers.N(spec.DigDelta));
                sb.Append(",\"power\":").Append(Containers.N(spec.DigPower)).Append("}}");
            }
            sb.Append('}');
            sb.Append(",\"stone\":{\"before\":").Append(Containers.N(stoneBefore));
            sb.Append(",\"after\":").Append(Containers.N(stoneAfter)).Append('}');

            // The planned next swing is shown only for dry runs that still had terrain to dig.
            if (req.DryRun && o.DigTargets > 0)
            {
                sb.Append(",\"digTargets\":").Append(Containers.N(o.DigTargets));
                SwingPlan next = o.NextSwing;
                if (next != null)
                {
                    sb.Append(",\"nextSwing\":{\"stand\":{\"x\":").Append(Containers.N(next.StandX));
                    sb.Append(",\"z\":").Append(Containers.N(next.StandZ));
                    sb.Append(",\"y\":").Append(Containers.N(next.FeetY)).Append('}');
                    sb.Append(",\"yaw\":").Append(Containers.N(next.Yaw));
                    sb.Append(",\"hit\":{\"x\":").Append(Containers.N(next.HitX));
                    sb.Append(",\"y\":").Append(Containers.N(next.HitY));
                    sb.Append(",\"z\":").Append(Containers.N(next.HitZ)).Append('}');
                    sb.Append(",\"fromHere\":").Append(next.FromHere ? "true" : "false").Append('}');
                }
            }
            // Each planned op names the sample it serves under "for". levelTo appears only when
            // the op carries a seed height.
            if (o.Planned != null)
            {
                sb.Append(",\"nextPass\":[");
                for (int i = 0; i < o.Planned.Count; i++)
                {
                    LevelOp op = o.Planned[i];
                    if (i > 0)
                    {
                        sb.Append(',');
                    }
                    sb.Append("{\"piece\":").Append(Json.Str(op.Raise ? RaisePiece : LevelPiece));
                    sb.Append(",\"x\":").Append(Containers.N(op.X));
                    sb.Append(",\"z\":").Append(Containers.N(op.Z));
                    if (!float.IsNaN(op.SeedY))
                    {
                        sb.Append(",\"levelTo\":").Append(Containers.N(op.SeedY));
                    }
                    sb.Append(",\"for\":{\"x\":").Append(Containers.N(op.For.X));
                    sb.Append(",\"z\":").Append(Containers.N(op.For.Z));
                    sb.Append(",\"y\":").Append(Containers.N(op.For.H)).Append("}}");
                }
                sb.Append(']');
            }

            // Each sample falls into one class, in this order: NoGoal is ignored, unmeasured is
            // open, within its tolerance is done, marked Target or Blocked is open, and any other
            // is ignored by the mode.
            List<LevelSample> open = new List<LevelSample>();
            int ignored = 0;
            ResultState.Counts counts = new ResultState.Counts();
            foreach (LevelSample s in o.Samples)
            {
                if (s.NoGoal)
                {
                    ignored++;
                }
                else if (float.IsNaN(s.H))
                {
                    open.Add(s);
                }
                else if (Math.Abs(s.H - s.Ty) <= s.Tol)
                {
                    counts.Add("done", 1);
                }
                else if (s.Target || s.Blocked != null)
                {
                    open.Add(s);
                }
                else
                {
                    ignored++;
                }
            }
            // Open samples with no block reason are "pending" after a dry run and "open" after a
            // real one. That reason feeds both the state counts and each listed row.
            string pending = req.DryRun ? "pending" : "open";
            foreach (LevelSample s in open)
            {
                counts.Add(ResultState.Row("level_area", s.Blocked ?? pending).State, 1);
            }
            sb.Append(",\"ignoredByMode\":").Append(Containers.N(ignored));
            sb.Append(",\"notReachedCount\":").Append(Containers.N(open.Count));
            sb.Append(",\"notReached\":[");
            // At most MaxListed rows are written, in the order the samples were classified.
            for (int i = 0; i < open.Count && i < MaxListed; i++)
            {
                LevelSample s = open[i];
                string reason = s.Blocked ?? pending;
                if (i > 0)
                {
                    sb.Append(',');
                }
                sb.Append("{\"x\":").Append(Containers.N(s.X));
                sb.Append(",\"z\":").Append(Containers.N(s.Z));
                sb.Append(",\"y\":").Append(Containers.N(s.H));
                sb.Append(",\"dev\":").Append(Containers.N(s.H - s.Ty));
                sb.Append(",\"reason\":").Append(Json.Str(reason));
                sb.Append(ResultState.RowJson("level_area", reason, ClampLimit(grid, s, req.Y), null)).Append('}');
            }
            sb.Append(']').Append(counts.Json());
            sb.Append(",\"elapsedMs\":").Append(elapsedMs.ToString(CultureInfo.InvariantCulture)).Append('}');
            return sb.ToString();
        }

        // --- The live world (LevelLoop's only host) ----------------------------

        private sealed class GameWorld : ILevelWorld
        {
            /// <summary>
            /// GameWorld routes each game read and state check through Main onto the main thread.
            /// Builds, walks and swings go through the Actions jobs, and waits are plain thread
            /// sleeps on the loop's own thread.
            /// </summary>
            private readonly Stopwatch _clock;
            private readonly LevelTools _tools;

            public GameWorld(Stopwatch clock, LevelTools tools)
            {
                _clock = clock;
                _tools = tools;
            }

            /// <summary>
            /// Reads the shared flag set by Cancel, so a cancel is seen at the next check.
            /// </summary>
            public bool Cancelled { get { return _cancel; } }
            public long ElapsedMs { get { return _clock.ElapsedMilliseconds; } }

            public string Measure(TerrainGrid g)
            {
                string err;
                bool ok;
                // Returns null on success, otherwise the main-thread failure message.
                return Main(() => MeasureGrid(g), out ok, out err) ? null : err;
            }

            public bool PlayerPos(out float x, out float y, out float z)
            {
                x = y = z = 0f;
                Vector3 p;
                string err;
                // A NaN x stands for no local player, so a missing player and a main-thread
                // failure both return false.
                if (!Main(() => Player.m_localPlayer != null
                    ? Player.m_localPlayer.transform.position
                    : new Vector3(float.NaN, 0f, 0f), out p, out err) || float.IsNaN(p.x))
                {
                    return false;
                }
                x = p.x;
                y = p.y;
                z = p.z;
                return true;
            }

            public bool Bisect(float ax, float az, float bx, float bz, float y, float eps,
                out float qx, out float qz, out float qh)
            {
                qx = qz = 0f;
                qh = float.NaN;
                Vector3 r;
                string err;
                if (!Main(() =>
                {
                    float x, z, h;
                    // The bisection reads the ground many times, so it runs as one main-thread
                    // call. Its three outputs travel packed in a Vector3 as x, z and h, so r.y
                    // below holds z.
                    LevelLoop.Bisect(GroundAt, ax, az, bx, bz, y, eps, out x, out z, out h);
                    return new Vector3(x, z, h);
                }, out r, out err))
                {
                    return false;
                }
                qx = r.x;
                qz = r.y;
                qh = r.z;
                return true;
            }

            // One build call places the whole batch.
            public string Place(bool raise, List<LevelOp> batch, int timeoutMs, out string detail)
            {
                // A cancel is checked before building so that no new batch starts after Cancel.
                // The batch's ops must all be of one kind, because the piece is chosen once from
                // raise.
                detail = null;
                if (_cancel)
                {
                    return "cancelled";
                }
                BuildRequest req = new BuildRequest
                {
                    Piece = raise ? RaisePiece : LevelPiece,
                    NoSnap = true,
                    SnapTolerance = 0.05f,
                };
                foreach (LevelOp op in batch)
                {
                    req.Targets.Add(new BuildTarget { X = op.X, Z = op.Z });
                }
                // Time for every op plus one stamina stall, within the caller's timeout.
                req.TimeoutMs = Math.Max(1000, Math.Min(batch.Count * 8000 + StaminaStallMs, timeoutMs));
                // For 3 ops and a 60000 ms caller limit the timeout set above is 3 × 8000 + 15000
                // = 39000 ms. A caller limit below 1000 ms is raised to 1000.
                string body = Actions.Build(req);
                // Results are copied back by position, so each batch entry lines up with the
                // target added for it above.
                for (int i = 0; i < batch.Count; i++)
                {
                    batch[i].Result = req.Targets[i].Result;
                }
                return Stop(body, out detail);
            }

            // Why a raise op was refused: no workbench when the stone is there, else the cost.
            public string RaiseRefused(out string detail)
            {
                // Tools is read again to get the current stone count. If the stone covers
                // RaiseStone's amount, the refusal is put down to a missing workbench. If it does
                // not, or the re-read fails, it is put down to materials, with the cost read at
                // the start of the run.
                LevelTools t;
                string err;
                if (Main(Tools, out t, out err) && t.Error == null && t.Stone >= RaiseStone(t))
                {
                    detail = "Raise ground needs a workbench in range of the player";
                    return "missing_station";
                }
                detail = "Raise ground costs " + _tools.RaiseCost;
                return "out_of_materials";
            }

            public void Sleep(int ms)
            {
                Thread.Sleep(ms);
            }

            public SwingPlan PlanSwing(SwingQuery q)
            {
                // With no Collect, or only the current stand point, one planner call decides.
                // Otherwise the aims are tried one at a time below.
                if (q.Collect == null || q.HereOnly)
                {
                    SwingPlan one;
                    string err;
                    return Main(() => Player.m_localPlayer != null
                        ? PickaxePlanner.Choose(q, new PhysicsProbe(q.Spec, Player.m_localPlayer))
                        : null, out one, out err) ? one : null;
                }
                // Try the aims one at a time and keep the plan with the highest net score.
                SwingPlan best = null;
                string failure;
                // Each call checks one aim, starting at AimFrom. The loop ends once AimFrom + 1
                // reaches the AimsFound count the query holds after the call, or when a
                // main-thread call fails. The best plan found so far is kept either way.
                q.AimCount = 1;
                q.AimFrom = 0;
                while (true)
                {
                    SwingPlan plan;
                    if (!Main(() => Player.m_localPlayer != null
                        ? PickaxePlanner.Choose(q, new PhysicsProbe(q.Spec, Player.m_localPlayer))
                        : null, out plan, out failure))
                    {
                        break;
                    }
                    if (plan != null && (best == null || plan.NetScore > best.NetScore))
                    {
                        best = plan;
                    }
                    if (q.AimFrom + 1 >= q.AimsFound)
                    {
                        break;
                    }
                    q.AimFrom++;
                }
                // The query's aim window is reset so that later uses of q start from every aim
                // again.
                q.AimFrom = 0;
                q.AimCount = 0;
                return best;
            }

            public string WalkTo(float x, float z, int timeoutMs)
            {
                if (_cancel)
                {
                    return "cancelled";
                }
                // A walk job's stop reason is returned as it is. Only an unparsable reply, a
                // failed reply or a missing stop reason is turned into "busy" or "error".
                string body = Actions.MoveTo(x, z, 0.3f, false, timeoutMs, null, null);
                Dictionary<string, object> o = MiniJson.Parse(body) as Dictionary<string, object>;
                if (o == null)
                {
                    return "error";
                }
                object okRaw;
                if (!(o.TryGetValue("ok", out okRaw) && okRaw is bool && (bool)okRaw))
                {
                    object err;
                    return o.TryGetValue("error", out err) && (err as string) == "busy" ? "busy" : "error";
                }
                object stop;
                return o.TryGetValue("stopped", out stop) ? stop as string : "error";
            }

            public string Swing(float yaw, out string detail)
            {
                detail = null;
                if (_cancel)
                {
                    return "cancelled";
                }
                // Equipping goes first so the stamina check and the swing use the carried pickaxe.
                // A broken tool is told apart from other equip failures.
                SwingSpec spec = _tools.Pick;
                string equipDetail;
                if (!Main(() => EquipPickaxe(spec), out equipDetail, out detail))
                {
                    return "not_in_game";
                }
                if (equipDetail != null)
                {
                    detail = equipDetail;
                    return equipDetail == "tool_broken" ? "tool_broken" : "error";
                }

                long lastRise = _clock.ElapsedMilliseconds;
                float lastStamina = -1f;
                while (true)
                {
                    if (_cancel)
                    {
                        return "cancelled";
                    }
                    float stamina;
                    if (!Main(() =>
                    {
                        Player p = Player.m_localPlayer;
                        // float.MaxValue means enough stamina for the swing's cost plus 0.1, -1
                        // means no player, and any other value is the current stamina.
                        return p == null ? -1f : (p.HaveStamina(spec.Stamina + 0.1f) ? float.MaxValue : p.GetStamina());
                    }, out stamina, out detail))
                    {
                        return "not_in_game";
                    }
                    if (stamina < 0f)
                    {
                        return "not_in_game";
                    }
                    if (stamina == float.MaxValue)
                    {
                        break;
                    }
                    // The stall clock restarts whenever stamina rises by more than 0.001. Stamina
                    // stuck at 12 for over 15000 ms, checked every 250 ms, ends the swing with
                    // no_stamina.
                    if (stamina > lastStamina + 0.001f)
                    {
                        lastStamina = stamina;
                        lastRise = _clock.ElapsedMilliseconds;
                    }
                    else if (_clock.ElapsedMilliseconds - lastRise > StaminaStallMs)
                    {
                        detail = "stamina stopped rising below the swing's cost (" + spec.Stamina + ")";
                        return "no_stamina";
                    }
                    Thread.Sleep(250);
                }

                // A single swing job at the planned yaw. Its reply is parsed the same way as in
                // Stop, except that no_weapon is reported as a plain error.
                string body = Actions.Swing(1, false, yaw);
                Dictionary<string, object> o = MiniJson.Parse(body) as Dictionary<string, object>;
                if (o == null)
                {
                    detail = body;
                    return "error";
                }
                object okRaw;
                if (!(o.TryGetValue("ok", out okRaw) && okRaw is bool && (bool)okRaw))
                {
                    object err;
                    detail = o.TryGetValue("error", out err) ? err as string : body;
                    return detail == "busy" ? "busy" : "error";
                }
                object stop;
                string swingStop = o.TryGetValue("stopped", out stop) ? stop as string : null;
                if (swingStop != "completed")
                {
                    detail = "the swing job stopped as " + swingStop;
                    return swingStop == "no_weapon" ? "error" : (swingStop ?? "error");
                }
                // Wait while the attack is still running.
                for (int elapsed = 0; elapsed < AttackEndMs; elapsed += 100)
                {
                    // Polls every 100 ms until InAttack turns false or AttackEndMs has passed. A
                    // main-thread failure here also ends the wait, and the swing still counts as
                    // done.
                    Thread.Sleep(100);
                    bool still;
                    string ignored;
                    if (!Main(() => Player.m_localPlayer != null && Player.m_localPlayer.InAttack(), out still, out ignored))
                    {
                        return null;
                    }
                    if (!still)
                    {
                        break;
                    }
                }
                return null;
            }
        }

        // The pickaxe sweep, probed from a given stand point. Only called on the game's main thread.
        private sealed class PhysicsProbe : ISwingProbe
        {
            /// <summary>
            /// The layers the sweep can hit. Characters and pieces are included so a swing blocked
            /// by them is predicted as not reaching the terrain.
            /// </summary>
            private static readonly int Mask = LayerMask.GetMask(
                "Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
                "terrain", "character", "character_net", "character_ghost", "hitbox",
                "character_noenv", "vehicle");
            /// <summary>
            /// One shared result buffer, reused by every call. This works because calls happen only
            /// on the main thread, and hits beyond 128 per cast are dropped.
            /// </summary>
            private static readonly RaycastHit[] Buf = new RaycastHit[128];

            private readonly SwingSpec _s;
            private readonly Player _p;

            public PhysicsProbe(SwingSpec spec, Player player)
            {
                _s = spec;
                _p = player;
            }

            public float Ground(float x, float z)
            {
                return GroundAt(x, z);
            }

            public bool Predict(float sx, float sz, float feetY, float yawDeg,
                out float hx, out float hy, out float hz)
            {
                hx = hy = hz = float.NaN;
                Quaternion q = Quaternion.Euler(0f, yawDeg, 0f);
                Vector3 dir = q * Vector3.forward;
                Vector3 right = q * Vector3.right;
                // The swing starts at the stand point raised by the attack height and shifted
                // sideways by the attack offset, both in the yawed frame.
                Vector3 pos = new Vector3(sx, feetY, sz) + Vector3.up * _s.Height + right * _s.Offset;
                float half = _s.Angle / 2f;
                float range = _s.Range;
                List<GameObject> hitList = new List<GameObject>();
                List<Vector3> positions = new List<Vector3>();
                List<float> distances = new List<float>();
                GameObject target = null;

                // Steps across the attack angle centred on the facing direction. A vertical sweep
                // tilts the pitch, a horizontal one turns the yaw, and each step casts one ray or
                // sphere.
                for (float x = -half; x <= half; x += _s.StepDeg)
                {
                    Quaternion r = _s.Vertical ? Quaternion.Euler(x, 0f, 0f) : Quaternion.Euler(0f, -x, 0f);
                    Vector3 d = q * (r * Vector3.forward);
                    // A sphere cast is shortened by its radius so that the sphere's far edge stays
                    // within the attack range.
                    int n = _s.RayWidth > 0f
                        ? Physics.SphereCastNonAlloc(pos, _s.RayWidth, d, Buf, Mathf.Max(0f, range - _s.RayWidth), Mask, QueryTriggerInteraction.Ignore)
                        : Physics.RaycastNonAlloc(pos, d, Buf, range, Mask, QueryTriggerInteraction.Ignore);
                    List<RaycastHit> ordered = new List<RaycastHit>();
                    for (int i = 0; i < n; i++)
                    {
                        ordered.Add(Buf[i]);
                    }
                    // NonAlloc casts return hits in no set order, so they are sorted by distance
                    // to take the nearest acceptable one.
                    ordered.Sort((a, b) => a.distance.CompareTo(b.distance));
                    foreach (RaycastHit hit in ordered)
                    {
                        if (hit.collider.gameObject == _p.gameObject)
                        {
                            continue;
                        }
                        Vector3 c = hit.point;
                        // Unity reports a cast that starts inside a collider with point zero and a
                        // normal opposite the direction. Such hits get a substitute contact point:
                        // the ray's far end for mesh colliders, the collider's closest point
                        // otherwise.
                        if (hit.normal == -d && hit.point == Vector3.zero)
                        {
                            c = hit.collider is MeshCollider ? pos + d * range : hit.collider.ClosestPoint(pos);
                        }
                        // For sweeps narrower than 180 degrees, contacts at or behind the origin
                        // relative to the facing direction are ignored.
                        if (_s.Angle < 180f && Vector3.Dot(c - pos, dir) <= 0f)
                        {
                            continue;
                        }
                        GameObject go = Projectile.FindHitObject(hit.collider);
                        if (go == null || go == _p.gameObject)
                        {
                            continue;
                        }
                        // A cart attached to the player and non-hostile characters, when PVP is
                        // off, do not stop the ray, which goes on to the next hit.
                        Vagon vagon = go.GetComponent<Vagon>();
                        if (vagon != null && vagon.IsAttached(_p))
                        {
                            continue;
                        }
                        Character character = go.GetComponent<Character>();
                        if (character != null)
                        {
                            bool aggro = BaseAI.IsEnemy(_p, character) || (character.GetBaseAI() != null && character.GetBaseAI().IsAggravatable());
                            if (!_p.IsPVPEnabled() && !aggro)
                            {
                                continue;
                            }
                        }
                        // hitList keeps the order of first contact across rays, which the
                        // pickaxe-special check below relies on.
                        if (!hitList.Contains(go))
                        {
                            hitList.Add(go);
                        }
                        // Only one heightmap object can become the target, and only its contacts
                        // are collected. Any accepted hit, terrain or not, ends that ray.
                        if (go.GetComponent<Heightmap>() != null && (target == null || target == go))
                        {
                            target = go;
                            positions.Add(c);
                            distances.Add(hit.distance);
                        }
                        break;
                    }
                    // With the first-hit mode, the sweep stops at the first ray that reached the
                    // terrain, since later rays cannot change the answer.
                    if (target != null && _s.HitPoint == 2)
                    {
                        break;
                    }
                }
                if (target == null)
                {
                    return false;
                }
                int index = hitList.IndexOf(target);
                // With the pickaxe special, the terrain is hit only if it was the first object the
                // sweep touched. Anything struck earlier means no dig.
                if (_s.PickaxeSpecial && index > 0)
                {
                    return false;
                }
                Vector3 point;
                // Picks the reported point by hit-point type. Mode 2 takes the first terrain
                // contact, mode 1 the mean of all contacts, and any other the contact with the
                // shortest cast distance. For example, contacts at distances 1.8 and 1.2 give the
                // second.
                if (_s.HitPoint == 2)
                {
                    point = positions[0];
                }
                else if (_s.HitPoint == 1)
                {
                    point = Vector3.zero;
                    foreach (Vector3 p in positions)
                    {
                        point += p;
                    }
                    point /= positions.Count;
                }
                else
                {
                    int closest = 0;
                    for (int i = 1; i < distances.Count; i++)
                    {
                        if (distances[i] < distances[closest])
                        {
                            closest = i;
                        }
                    }
                    point = positions[closest];
                }
                hx = point.x;
                hy = point.y;
                hz = point.z;
                return true;
            }
        }
    }
}
