/*
 * Builds JSON reports for station jobs and runs the store-items job, and declares the reflection
 * handles and job records that the other action code shares. StoreItems queues a StoreJob and
 * waits for it. Each game tick calls TickStore: on the first tick ResolveStore builds one plan per
 * carried item, and later ticks walk the plans in order and run one nested TransferJob at a time.
 * EndStoreTransfer folds each transfer's result back into its plan, and StopStore derives the
 * final state and renders the body with StoreMessage and StoreJson. The static fields hold state
 * that every job shares, such as `_current`, the held and pending container lists, and the aim and
 * snap values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace ValheimMCP
{
    static partial class Actions
    {
        #region Stations

        /// <summary>
        /// Renders a station job as one JSON object. When the job's Root object still exists, the
        /// id and prefab come from that object and station state is appended. Otherwise the stored
        /// Id is used, the prefab is null and no station state is added.
        /// </summary>
        static string StationJson(StationJob job, bool live)
        {
            // Root can be gone by the time the report is built (Unity objects compare equal to
            // null once destroyed), so live is lowered here and every later use of job.Root is
            // guarded by it.
            live = live && job.Root != null;

            var sb = new StringBuilder();
            // The stop-state fragment is keyed as collect_station or feed_station according to
            // job.Collect, so both station modes share this one renderer.
            sb.Append("{\"ok\":true")
                .Append(",\"id\":").Append(Json.Str(live ? Interaction.IdOf(job.Root) : job.Id))
                .Append(",\"prefab\":").Append(Json.Str(live ? PrefabName(job.Root) : null))
                .Append(",\"action\":").Append(Json.Str(job.Action?.Name))
                .Append(",\"requested\":").Append(Containers.N(job.Amount))
                .Append(",\"done\":").Append(Containers.N(job.Presses))
                .Append(",\"stopped\":").Append(Json.Str(job.Stopped))
                .Append(ResultState.StopJson(job.Collect ? "collect_station" : "feed_station",
                    job.Stopped));
            // Each Used entry becomes a prefab/amount row. A comma goes before every row except
            // the first, and an empty map yields an empty array.
            sb.Append(",\"used\":[");
            bool first = true;
            foreach (var pair in job.Used)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"prefab\":").Append(Json.Str(pair.Key))
                    .Append(",\"amount\":").Append(Containers.N(pair.Value)).Append('}');
            }
            // One append closes the used array and opens the messages array.
            sb.Append("],\"messages\":[");
            for (int i = 0; i < job.Messages.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(Json.Str(job.Messages[i]));
            }
            sb.Append(']');
            if (live)
            {
                // Station fields are added only when a valid network view is found above Root, so
                // a piece without loaded network data is reported with no station state rather
                // than failing.
                ZNetView view = job.Root.GetComponentInParent<ZNetView>();
                if (view != null && view.IsValid()) sb.Append(NearbyState.Station(job.Root, view.GetZDO()));
            }
            // Invariant culture keeps the elapsed milliseconds as plain digits whatever the game's
            // locale.
            sb.Append(",\"elapsedMs\":")
                .Append(job.Clock.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture))
                .Append('}');
            return sb.ToString();
        }

        #endregion Stations

        #region Store

        /// <summary>
        /// Entry point for storing. It queues a StoreJob and waits up to 60 s for it. If Begin
        /// refuses the job it returns a busy error, and if the wait fails it returns not_in_game.
        /// Otherwise it returns the job's error, then its body, and finally a Cancelled report when
        /// the job ended with neither.
        /// </summary>
        public static string StoreItems(List<string> items, bool all)
        {
            var job = new StoreJob { All = all, Requested = items };
            if (!Begin(job)) return StoreError("busy", "Busy with another action", null);
            if (!Await(job, 60000)) return StoreError("not_in_game", "Game is not running", "the game did not tick");
            if (job.Error != null) return job.Error;
            return job.Body ?? StoreJson(job, "Cancelled");
        }

        /// <summary>
        /// True only when the job running now is a store job and t is its nested transfer.
        /// </summary>
        static bool IsStoreTransfer(TransferJob t)
        {
            return _current is StoreJob job && job.Transfer == t;
        }

        // Moves each plan group's best container, largest item first; a full box hands the rest to the
        // next one, and a box in use is stepped over until the game frees it.
        static void TickStore(StoreJob job)
        {
            // The error is set before Finish, so StoreItems returns this error instead of a body.
            Player p = Player.m_localPlayer;
            if (p == null || Game.instance == null)
            {
                job.Error = StoreError("not_in_game", "Not in game", null);
                Finish(job, "not_in_game");
                return;
            }
            // Resolved is set before ResolveStore runs, so a failed resolve is not attempted again
            // on a later tick.
            if (!job.Resolved)
            {
                job.Resolved = true;
                job.Error = ResolveStore(job, p);
                if (job.Error != null)
                {
                    // ResolveStore returns a whole error object. Its error code is parsed back out
                    // to use as the Finish reason, falling back to "error". StoreError always
                    // writes that key.
                    Dictionary<string, object> m = MiniJson.Parse(job.Error) as Dictionary<string, object>;
                    string code = m != null ? m["error"] as string : null;
                    Finish(job, code != null ? code : "error");
                    return;
                }
            }
            // This is the same 60 s budget that StoreItems waits for. It is measured from job
            // creation and checked before any new transfer starts, while one may still be in
            // flight.
            if (job.Clock.ElapsedMilliseconds > 60000)
            {
                StopStore(job, "timeout");
                return;
            }
            // While a nested transfer exists, each tick only advances it. Once it reports Stopped,
            // its outcome is folded into the current plan and cleared, and the plan loop resumes
            // on the next tick.
            if (job.Transfer != null)
            {
                TransferJob t = job.Transfer;
                TickTransferGuarded(t);
                if (t.Stopped == null) return;
                job.Transfer = null;
                EndStoreTransfer(job.Plans[job.Index], job.TransferTarget, t);
                return;
            }
            // Each pass either closes a plan, skips a target, or starts exactly one transfer and
            // returns. The carried amount is counted again each pass, so it already reflects what
            // earlier transfers moved.
            while (job.Index < job.Plans.Count)
            {
                StorePlan plan = job.Plans[job.Index];
                ItemDrop.ItemData sample;
                int amount = Carried(p.GetInventory(), plan.Item, out sample);
                // A plan closes when nothing of the item is carried or every target has been
                // tried. The reason for what is kept follows a fixed precedence. For example, with
                // two targets where the first was in use and the second full, 5 items kept are
                // marked in_use.
                if (amount <= 0 || plan.Next >= plan.Targets.Count)
                {
                    plan.Kept = amount;
                    if (amount > 0) plan.KeptReason = plan.Targets.Count == 0 ? "no_container"
                        : plan.InUse ? "in_use" : plan.Full ? "full" : "error";
                    job.Index++;
                    continue;
                }
                Storage.Candidate target = plan.Targets[plan.Next];
                // An unloaded or invalid container records only the first such failure and
                // advances the plan without setting Full or InUse. If it was the last target, the
                // leftover is reported as error with this detail.
                ZNetView view = Containers.NetView(target.Container);
                if (view == null || !view.IsValid() || target.Container.GetInventory() == null)
                {
                    if (plan.Fail == null) plan.Fail = "not_loaded (" + target.Id + ")";
                    plan.Next++;
                    continue;
                }
                // Room is checked against the first carried stack, and a box with no room is
                // marked full and skipped without starting a transfer.
                if (Storage.Room(target.Container.GetInventory(), sample) <= 0)
                {
                    plan.Full = true;
                    plan.Next++;
                    continue;
                }
                job.TransferTarget = target;
                // The nested transfer runs from the player side to this one container and is
                // limited to the plan's prefab. The item set compares names case-insensitively.
                job.Transfer = new TransferJob
                {
                    FromId = PlayerSideId, ToId = target.Id,
                    Items = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { plan.Item },
                    Amount = 0, Mode = "items", LimitDistance = true
                };
                return;
            }
            // Every plan is closed, and passing null lets StopStore choose completed, partial or
            // nothing_to_store.
            StopStore(job, null);
        }

        /// <summary>
        /// Adds up the stack sizes of storable items whose prefab matches exactly. The first match
        /// is returned as the sample used for room checks. With no match it returns 0 and a null
        /// sample.
        /// </summary>
        static int Carried(Inventory inv, string prefab, out ItemDrop.ItemData sample)
        {
            sample = null;
            int total = 0;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (Containers.ItemPrefab(it) != prefab || !Storage.Storable(it)) continue;
                if (sample == null) sample = it;
                total += it.m_stack;
            }
            return total;
        }

        /// <summary>
        /// Next advances whatever the outcome, so the same container is never tried twice for one
        /// plan. When the transfer's body parses, the amounts in the moved rows are summed; for
        /// example, rows of 3 and 2 give 5. A target_full stop marks the plan full, and a non-zero
        /// sum is recorded against this container.
        /// </summary>
        static void EndStoreTransfer(StorePlan plan, Storage.Candidate target, TransferJob t)
        {
            plan.Next++;
            if (t.Body != null)
            {
                Dictionary<string, object> m = MiniJson.Parse(t.Body) as Dictionary<string, object>;
                if (m != null)
                {
                    int amount = 0;
                    object moved;
                    // MiniJson gives numbers as double, so each amount is cast to int before it is
                    // added.
                    if (m.TryGetValue("moved", out moved) && moved is List<object> items)
                        foreach (object o in items)
                            if (o is Dictionary<string, object> row && row.TryGetValue("amount", out object a) && a is double d) amount += (int)d;
                    object stopped;
                    if (m.TryGetValue("stopped", out stopped) && (stopped as string) == "target_full") plan.Full = true;
                    if (amount > 0) plan.Moved.Add(new KeyValuePair<Storage.Candidate, int>(target, amount));
                    // When a body parses, the transfer's error fields are not read at all.
                    return;
                }
            }
            // An in_use or no_ownership error makes the leftover count as in use. Any other error
            // is kept only if it is the plan's first failure, tagged with the target id and any
            // detail.
            if (t.Error == "in_use" || t.Error == "no_ownership") plan.InUse = true;
            else if (plan.Fail == null && t.Error != null) plan.Fail = t.Error + " (" + t.ToId + ")" + (string.IsNullOrEmpty(t.Detail) ? "" : ": " + t.Detail);
        }

        // The whole thing or the named stacks, in carried-inventory order.
        static string ResolveStore(StoreJob job, Player p)
        {
            HashSet<string> names = null;
            // For a named request, every prefab is checked first. The first unknown or
            // non-storable one fails the whole request before any plan is made.
            if (!job.All)
            {
                names = new HashSet<string>();
                foreach (string prefab in job.Requested)
                {
                    ItemDrop drop = StationLoad.ItemDropOf(prefab);
                    if (drop == null)
                        return StoreError("unknown_item", "Unknown item", prefab + " is not an item prefab id");
                    if (!Storage.Storable(drop.m_itemData))
                        return StoreError("not_storable", StationLoad.Localize(drop.m_itemData.m_shared.m_name) + " is not stored",
                            prefab + " is " + drop.m_itemData.m_shared.m_itemType +
                            (drop.m_itemData.m_shared.m_questItem ? " (quest item)" : "")
                            + "; only Material, Trophy and raw (unprepared) Consumable items are stored");
                    // The set keeps the game object's name from the drop, not the requested
                    // string, so later matching uses the game's own prefab name.
                    names.Add(drop.gameObject.name);
                }
            }
            // Candidates are gathered once. Each carried group then gets its own ordered target
            // list and takes its display name from its first stack.
            List<Storage.Candidate> cand = Storage.Candidates(p);
            job.Plans = new List<StorePlan>();
            foreach (KeyValuePair<string, List<ItemDrop.ItemData>> pair in Storage.Carried(p.GetInventory(), names))
            {
                string name = Storage.NameOf(pair.Value[0]);
                job.Plans.Add(new StorePlan
                {
                    Item = pair.Key, Name = name,
                    Targets = Storage.TargetsFor(cand, pair.Key, name)
                });
            }
            // Null tells TickStore that resolving succeeded and the plans are ready.
            return null;
        }

        static void StopStore(StoreJob job, string stopped)
        {
            // Without an explicit reason the outcome is derived. Anything kept gives partial, else
            // anything moved gives completed, else nothing_to_store. For example, 12 moved and 3
            // kept gives partial.
            if (stopped == null)
            {
                int moved = 0, kept = 0;
                foreach (StorePlan pl in job.Plans)
                {
                    foreach (KeyValuePair<Storage.Candidate, int> m in pl.Moved) moved += m.Value;
                    if (pl.Kept > 0) kept += pl.Kept;
                }
                stopped = kept > 0 ? "partial" : moved > 0 ? "completed" : "nothing_to_store";
            }
            job.Stopped = stopped;
            // The body is built before Finish, so it is already in place when the job ends.
            job.Body = StoreJson(job, StoreMessage(job, stopped));
            Finish(job, stopped);
        }

        /// <summary>
        /// Stacks counts the plans that moved anything, and keptPlan is the first plan that kept
        /// some.
        /// </summary>
        static string StoreMessage(StoreJob job, string stopped)
        {
            int moved = 0, kept = 0, stacks = 0;
            StorePlan keptPlan = null;
            foreach (StorePlan pl in job.Plans)
            {
                int m = 0;
                foreach (KeyValuePair<Storage.Candidate, int> mv in pl.Moved) m += mv.Value;
                moved += m;
                if (m > 0) stacks++;
                if (pl.Kept > 0) { kept += pl.Kept; if (keptPlan == null) keptPlan = pl; }
            }
            switch (stopped)
            {
                case "nothing_to_store": return "Nothing to store";
                case "timeout": return "Timed out, stored " + moved;
                case "cancelled": return "Cancelled, stored " + moved;
                case "completed":
                    // Completed means something moved, and Moved rows are only added for amounts
                    // above zero, so with stacks at 1 Find always returns the single plan that
                    // moved.
                    return stacks == 1 ? "Stored " + moved + " " + job.Plans.Find(delegate (StorePlan pl) { return pl.Moved.Count > 0; }).Name
                        : "Stored " + stacks + " items";
                // Covers partial and any other reason. A single-plan request reads, for example,
                // "Stored 5, container full", or just "Container full" when nothing moved. Several
                // plans read "Stored 2 items, kept 1".
                default:
                    if (job.Plans.Count == 1 && keptPlan != null)
                        return (moved > 0 ? "Stored " + moved + ", " + KeptText(keptPlan.KeptReason).ToLowerInvariant() : KeptText(keptPlan.KeptReason));
                    return "Stored " + stacks + " items, kept " + job.Plans.FindAll(delegate (StorePlan pl) { return pl.Kept > 0; }).Count;
            }
        }

        /// <summary>
        /// Turns a kept reason into text. Any reason not listed, error included, reads as "Could
        /// not open container".
        /// </summary>
        static string KeptText(string reason)
        {
            switch (reason)
            {
                case "no_container": return "No container";
                case "full": return "Container full";
                case "in_use": return "Container in use";
                default: return "Could not open container";
            }
        }

        /// <summary>
        /// Writes one stored row for each plan and container pair, so one item split over two boxes
        /// gives two rows. Kept rows carry a result-state fragment, and a detail only when the
        /// reason is error. Plans can be null when the job ended before resolving, which leaves
        /// both arrays empty.
        /// </summary>
        static string StoreJson(StoreJob job, string message)
        {
            var sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"stored\":[");
            bool first = true;
            if (job.Plans != null)
                foreach (StorePlan pl in job.Plans)
                    foreach (KeyValuePair<Storage.Candidate, int> m in pl.Moved)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        sb.Append("{\"item\":").Append(Json.Str(pl.Item)).Append(",\"name\":").Append(Json.Str(pl.Name))
                            .Append(",\"amount\":").Append(Containers.N(m.Value))
                            .Append(",\"container\":").Append(Json.Str(m.Key.Id))
                            .Append(",\"sign\":").Append(Json.Str(m.Key.Sign)).Append('}');
                    }
            sb.Append("],\"kept\":[");
            first = true;
            if (job.Plans != null)
                foreach (StorePlan pl in job.Plans)
                    if (pl.Kept > 0)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        sb.Append("{\"item\":").Append(Json.Str(pl.Item)).Append(",\"name\":").Append(Json.Str(pl.Name))
                            .Append(",\"amount\":").Append(Containers.N(pl.Kept))
                            .Append(",\"reason\":").Append(Json.Str(pl.KeptReason))
                            .Append(ResultState.RowJson("store_items", pl.KeptReason, float.NaN, null));
                        if (pl.KeptReason == "error" && pl.Fail != null) sb.Append(",\"detail\":").Append(Json.Str(pl.Fail));
                        sb.Append('}');
                    }
            ResultState.Counts c = new ResultState.Counts();
            int diagnosed = 0, full = 0;
            if (job.Plans != null)
                foreach (StorePlan pl in job.Plans)
                {
                    // Plans with a negative Kept count as pending, zero as done, and positive ones
                    // by the result state that their reason maps to.
                    if (pl.Kept < 0) c.Add("pending", 1);
                    else if (pl.Kept == 0) c.Add("done", 1);
                    else
                    {
                        c.Add(ResultState.Row("store_items", pl.KeptReason).State, 1);
                        diagnosed++;
                        if (pl.KeptReason == "full") full++;
                    }
                }
            // A partial stop where every kept plan was kept because its box was full is reported
            // as the resource kind instead of the normal stop state.
            string stopState = job.Stopped == "partial" && diagnosed > 0 && full == diagnosed
                ? ResultState.KindJson("resource") : ResultState.StopJson("store_items", job.Stopped);
            sb.Append(']').Append(c.Json());
            sb.Append(",\"stopped\":").Append(Json.Str(job.Stopped)).Append(stopState)
                .Append(",\"message\":").Append(Json.Str(message))
                .Append(",\"elapsedMs\":").Append(job.Clock.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture))
                .Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Builds the failure object that StoreItems and TickStore return or parse. It always holds
        /// the error, message and detail keys.
        /// </summary>
        static string StoreError(string error, string message, string detail)
        {
            return "{\"ok\":false,\"error\":" + Json.Str(error) + ",\"message\":" + Json.Str(message) +
                ",\"detail\":" + Json.Str(detail) + "}";
        }

        #endregion Store

        #region Ground normals

        /// <summary>
        /// Harmony field references to private Character fields, bound once when the class
        /// initializes and usable on any instance.
        /// </summary>
        static readonly AccessTools.FieldRef<Character, Vector3> LastGroundNormalRef =
            AccessTools.FieldRefAccess<Character, Vector3>("m_lastGroundNormal");
        static readonly AccessTools.FieldRef<Character, Vector3> GroundTiltNormalRef =
            AccessTools.FieldRefAccess<Character, Vector3>("m_groundTiltNormal");

        #endregion Ground normals

        #region Shared job state and reflection handles

        static readonly object Gate = new object();
        /// <summary>
        /// The top-level job, read and written under Gate because Begin and Await run on request
        /// threads while Tick and Finish run on the game thread.
        /// </summary>
        static Job _current;

        /// <summary>
        /// A gui_open error built once and shared by every caller.
        /// </summary>
        static readonly string GuiOpenError = Interaction.Err("gui_open", GuiOpenDetail);

        static readonly AccessTools.FieldRef<Player, int> PlaceRotationRef =
            AccessTools.FieldRefAccess<Player, int>("m_placeRotation");
        static readonly AccessTools.FieldRef<Player, float> PlaceRotationDegreesRef =
            AccessTools.FieldRefAccess<Player, float>("m_placeRotationDegrees");
        /// <summary>
        /// Static collections shared across every job: the held containers, and the open requests
        /// waiting on each container.
        /// </summary>
        static readonly List<Container> TransferHeld = new List<Container>();
        static readonly Dictionary<Container, List<OpenRequest>> PendingOpens = new Dictionary<Container, List<OpenRequest>>();
        /// <summary>
        /// Plain reflection lookups of private instance fields by name. GetField returns null when
        /// the name is absent.
        /// </summary>
        static readonly FieldInfo GuiCurrentContainerField =
            typeof(InventoryGui).GetField("m_currentContainer", BindingFlags.NonPublic | BindingFlags.Instance);
        static readonly FieldInfo ContainerLastRevisionField =
            typeof(Container).GetField("m_lastRevision", BindingFlags.NonPublic | BindingFlags.Instance);

        static readonly AccessTools.FieldRef<Player, bool> ToggleBlockRef =
            AccessTools.FieldRefAccess<Player, bool>("m_toggleBlock");

        /// <summary>
        /// Reflection handles to private InventoryGui crafting and repair methods and fields,
        /// resolved once by name.
        /// </summary>
        static readonly MethodInfo GuiDoCrafting =
            AccessTools.Method(typeof(InventoryGui), "DoCrafting");
        static readonly MethodInfo GuiRepairOneItem =
            AccessTools.Method(typeof(InventoryGui), "RepairOneItem");
        static readonly MethodInfo GuiHaveRepairableItems =
            AccessTools.Method(typeof(InventoryGui), "HaveRepairableItems");
        static readonly FieldInfo GuiCraftRecipe = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
        static readonly FieldInfo GuiCraftUpgradeItem = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
        static readonly FieldInfo GuiCraftVariant = AccessTools.Field(typeof(InventoryGui), "m_craftVariant");
        static readonly FieldInfo GuiMultiCrafting = AccessTools.Field(typeof(InventoryGui), "m_multiCrafting");

        #endregion Shared job state and reflection handles

        #region Item drops

        /// <summary>
        /// A static field reference to ItemDrop's private instance list, read without going through
        /// an instance.
        /// </summary>
        static readonly AccessTools.FieldRef<List<ItemDrop>> ItemDropInstancesRef =
            AccessTools.StaticFieldRefAccess<List<ItemDrop>>(AccessTools.Field(typeof(ItemDrop), "s_instances"));

        #endregion Item drops

        #region Build & repair

        /// <summary>
        /// Handles to private Player and Character build state, bound once by name.
        /// </summary>
        static readonly AccessTools.FieldRef<Player, Piece> HoveringPieceRef =
            AccessTools.FieldRefAccess<Player, Piece>("m_hoveringPiece");
        static readonly AccessTools.FieldRef<Player, int> BuildRemoveDebtRef =
            AccessTools.FieldRefAccess<Player, int>("m_buildRemoveDebt");
        static readonly AccessTools.FieldRef<Character, ZSyncAnimation> ZanimRef =
            AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
        static readonly MethodInfo PlayerRepair =
            AccessTools.Method(typeof(Player), "Repair", new Type[] { typeof(ItemDrop.ItemData), typeof(Piece) });
        static readonly MethodInfo PlayerCheckCanRemovePiece =
            AccessTools.Method(typeof(Player), "CheckCanRemovePiece");
        static readonly MethodInfo PlayerGetBuildStamina =
            AccessTools.Method(typeof(Player), "GetBuildStamina");
        static readonly MethodInfo PlayerGetPlaceDurability =
            AccessTools.Method(typeof(Player), "GetPlaceDurability");
        static readonly FieldInfo PlayerBuildPieces = AccessTools.Field(typeof(Player), "m_buildPieces");
        static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> PlacementStatusRef =
            AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
        static readonly AccessTools.FieldRef<Player, GameObject> PlacementGhostRef =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        static readonly AccessTools.FieldRef<Player, float> LastToolUseTimeRef =
            AccessTools.FieldRefAccess<Player, float>("m_lastToolUseTime");
        static readonly AccessTools.FieldRef<Player, int> PlaceRayMaskRef =
            AccessTools.FieldRefAccess<Player, int>("m_placeRayMask");
        static readonly AccessTools.FieldRef<Player, int> PlaceWaterRayMaskRef =
            AccessTools.FieldRefAccess<Player, int>("m_placeWaterRayMask");
        static readonly AccessTools.FieldRef<Player, int> ManualSnapPointRef =
            AccessTools.FieldRefAccess<Player, int>("m_manualSnapPoint");
        /// <summary>
        /// Shared aim state starts pointing straight down, with the yaw set to NaN and the snap
        /// index set to -1.
        /// </summary>
        static Vector3 _aimDir = Vector3.down;
        static float _yaw = float.NaN;
        static int _anchorSnap = -1;
        // The aim, snap and click values the placement hooks read; ClearPlacementHooks resets them.
        static Vector3 _aim, _snapTargetCenter, _preSnap, _placedPos;
        static Quaternion _placedRot;
        static Piece _snapTargetPiece;
        static int _savedPlaceRotation, _savedManualSnapPoint;
        static float _savedPlaceRotationDegrees;
        static bool _hasAim, _noSnap, _hasSnapTarget, _pendingClick, _clickConsumed, _preSnapSet, _placedSet,
            _inUpdatePlacement, _inPlacementGhost, _ghostYawSet, _ghostAnchorSet;
        /// <summary>
        /// A preallocated hit buffer shared by callers. Any query that uses it can hold at most 64
        /// hits.
        /// </summary>
        static readonly RaycastHit[] RayHits = new RaycastHit[64];

        #endregion Build & repair

        #region Portal

        /// <summary>
        /// A reflection handle to TeleportWorld's private TargetFound method.
        /// </summary>
        static readonly MethodInfo PortalTargetFound =
            AccessTools.Method(typeof(TeleportWorld), "TargetFound");

        #endregion Portal

        #region Station take-out & feed

        /// <summary>
        /// Reflection handles to the private level and status queries of the cooking station,
        /// beehive, sap collector and fermenter.
        /// </summary>
        static readonly MethodInfo CookingHaveDoneItem =
            AccessTools.Method(typeof(CookingStation), "HaveDoneItem");
        static readonly MethodInfo CookingFreeSlot =
            AccessTools.Method(typeof(CookingStation), "GetFreeSlot");
        static readonly MethodInfo BeehiveHoneyLevel =
            AccessTools.Method(typeof(Beehive), "GetHoneyLevel");
        static readonly MethodInfo SapLevel = AccessTools.Method(typeof(SapCollector), "GetLevel");
        static readonly MethodInfo FermenterGetStatus =
            AccessTools.Method(typeof(Fermenter), "GetStatus");

        #endregion Station take-out & feed

        #region Jobs

        /// <summary>
        /// The base record for every action job. Stopped stays null while the job runs, which is
        /// how TickStore tells a nested transfer is still going. The clock starts at construction,
        /// so elapsed times include queue and resolve time. The three virtual flags default to no
        /// nested walk, not watching input and not using placement hooks.
        /// </summary>
        abstract class Job
        {
            public string Stopped;
            public readonly Stopwatch Clock = Stopwatch.StartNew();
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);
            public virtual MoveJob NestedWalk { get { return null; } }
            public virtual bool WatchesInput { get { return false; } }
            public virtual bool UsesPlacementHooks { get { return false; } }
        }

        sealed class SwingJob : Job
        {
            public int Requested;
            public bool Secondary;
            public int Started;
            public float Stamina;
            public int TimeoutMs;
            /// <summary>
            /// NaN starts the aim yaw as not given.
            /// </summary>
            public float AimYaw = float.NaN;
        }

        /// <summary>
        /// The walk record. It holds the target, the optional waypoint route and path, the replan
        /// bookkeeping and the jump state. A walk of its own stops when the human takes the controls.
        /// </summary>
        sealed class MoveJob : Job
        {
            public Vector3 Target;
            public string Label;
            public float StopDistance;
            public bool Run;
            public int TimeoutMs;
            public Player Player;
            public float Distance;
            public Vector3 LastProgressPos;
            public long LastProgressMs;
            public bool Started;
            public List<Vector3> Waypoints;
            public int Waypoint;
            public Navigation.PathResult Path;
            public int Replans;
            public string ReplanReason;
            public long ReplanSinceMs;
            public long ReplanQueryMs;
            public float ReplanDistance = float.PositiveInfinity;
            public bool Winded;
            public bool JumpWhenStuck;
            public bool PendingJump;
            public int Jumps;
            /// <summary>
            /// LastJumpMs starts far in the past, so the first jump is never held back by a recent
            /// one.
            /// </summary>
            public long LastJumpMs = -100000L;
            public bool Levels;
            public override bool WatchesInput { get { return true; } }

            /// <summary>
            /// The height to level at: the last waypoint of a full path that has waypoints,
            /// otherwise the path's end point, and 0 with no path.
            /// </summary>
            public float LevelY
            {
                get
                {
                    if (Path != null && Path.Full && Path.Waypoints.Count > 0)
                        return Path.Waypoints[Path.Waypoints.Count - 1].y;
                    return Path != null ? Path.To.y : 0f;
                }
            }

            /// <summary>
            /// Arrival needs the flat distance within StopDistance and, when Levels is set, height
            /// within 1 unit of LevelY. For example, with StopDistance 2, a distance of 1.5, y 10.4
            /// and LevelY 11, the difference is 0.6, so it arrives.
            /// </summary>
            public bool AtTarget(Vector3 pos, float distanceXZ)
            {
                return distanceXZ <= StopDistance && (!Levels || Mathf.Abs(pos.y - LevelY) <= 1f);
            }

            /// <summary>
            /// The current waypoint, or Target itself when there is no route or every waypoint has
            /// been passed.
            /// </summary>
            public Vector3 SteerPoint
            {
                get { return Waypoints == null || Waypoint >= Waypoints.Count ? Target : Waypoints[Waypoint]; }
            }
        }

        /// <summary>
        /// The build record. It exposes its Walk as the nested walk and opts in to input watching
        /// and placement hooks.
        /// </summary>
        sealed class BuildJob : Job
        {
            public BuildRequest Request;
            public Player Player;
            public PlantStep Step;
            public ItemDrop.ItemData Tool;
            public Piece Piece;
            public string Error;
            public int Index;
            public MoveJob Walk;
            public long StepSinceMs;
            public long StaminaWaitedMs;
            public long RestTickMs;
            public long RestRiseMs;
            public float RestStamina;
            public int AimFrame;
            public float ToolUseBefore;
            public int Attempts;
            public int Unreachable;
            public bool LevelWalk;
            public string Body;
            public override MoveJob NestedWalk { get { return Walk; } }
            public override bool WatchesInput { get { return true; } }
            public override bool UsesPlacementHooks { get { return true; } }
        }

        /// <summary>
        /// One side of a transfer, either the player or a container. It tracks the ownership
        /// request, grant or refusal, and the container revision when ownership was taken.
        /// OwnedAtMs is -1 until then.
        /// </summary>
        sealed class TransferSide
        {
            public bool IsPlayer;
            public Inventory Inventory;
            public Container Container;
            public ZNetView View;
            public string Id;
            public bool WasOwner;
            public bool Requested;
            public long RequestedAtMs;
            public bool Granted;
            public bool Refused;
            public uint RevisionAtOwned;
            public bool Held;
            public long OwnedAtMs = -1L;
        }

        /// <summary>
        /// A transfer between two sides. EndStoreTransfer reads its Body, Error, Detail and ToId
        /// once Stopped is set.
        /// </summary>
        sealed class TransferJob : Job
        {
            public string FromId;
            public string ToId;
            public HashSet<string> Items;
            public int Amount;
            public string Mode;
            public bool LimitDistance;
            public bool Validated;
            public long PlayerId;
            public TransferSide From;
            public TransferSide To;
            public string Error;
            public string Detail;
            public string Body;
        }

        /// <summary>
        /// A pending container open, linked back to its transfer and side. Retired marks one that
        /// is no longer awaited.
        /// </summary>
        sealed class OpenRequest
        {
            public TransferJob Job;
            public TransferSide Side;
            public long Peer;
            public float SentAt;
            public bool Retired;
        }

        /// <summary>
        /// The record for a single held control action, noting which of attack, dodge, block or
        /// jump were seen. HoldStartMs is -1 until the hold starts.
        /// </summary>
        sealed class ControlJob : Job
        {
            public string Action;
            public int HoldMs;
            public Vector3 MoveDir;
            public int Frames;
            public bool Released;
            public int AfterRelease;
            public bool SawAttack;
            public bool SawDodge;
            public bool SawBlock;
            public bool SawJump;
            public float Stamina;
            public bool Crouching;
            public long HoldStartMs = -1L;
            public override bool WatchesInput { get { return true; } }
        }

        /// <summary>
        /// The craft record. Messages, PullQueue and Pulled are created for each job, and WaitUntil
        /// starts at -1.
        /// </summary>
        sealed class CraftJob : Job
        {
            public string StationId;
            public Vector3? StationPoint;
            public string Item;
            public string RecipeName;
            public bool Upgrade;
            public int Variant;
            public int Count;
            public int TimeoutMs;
            public bool Pull;
            public bool Multi;
            public bool Resolved;
            public CraftingStation Station;
            public Recipe Recipe;
            public int Crafted;
            public int Produced;
            public string Result;
            public string Error;
            public string Body;
            public float WaitUntil = -1f;
            public readonly List<string> Messages = new List<string>();
            public bool PullPlanned;
            public readonly List<KeyValuePair<string, int>> PullQueue = new List<KeyValuePair<string, int>>();
            public List<Container> PullSources;
            public int PullSource;
            public bool PullFull;
            public TransferJob Transfer;
            public readonly List<PulledRow> Pulled = new List<PulledRow>();
            public override bool WatchesInput { get { return true; } }
        }

        /// <summary>
        /// One row of material pulled from a container for crafting.
        /// </summary>
        sealed class PulledRow
        {
            public string Container;
            public string Item;
            public int Amount;
        }

        /// <summary>
        /// One harvest target and the result recorded for it.
        /// </summary>
        sealed class HarvestTarget
        {
            public string Id;
            public string Prefab;
            public Vector3 Pos;
            public string Result;
        }

        /// <summary>
        /// The harvest record. LastPickTime starts at -10, so the first pick is not held back by an
        /// earlier one.
        /// </summary>
        sealed class HarvestJob : Job
        {
            public HarvestRequest Request;
            public bool Resolved;
            public string Error;
            public Player Player;
            public readonly List<HarvestTarget> Targets = new List<HarvestTarget>();
            public HarvestStep Step;
            public int Index;
            public MoveJob Walk;
            public long StepSinceMs;
            public float LastPickTime = -10f;
            public int Unreachable;
            public string Body;
            public override MoveJob NestedWalk { get { return Walk; } }
            public override bool WatchesInput { get { return true; } }
        }

        /// <summary>
        /// The piece repair or pickup record. It holds drop snapshots taken before removal and what
        /// was picked up afterwards.
        /// </summary>
        sealed class PieceJob : Job
        {
            public string Id;
            public Vector3? Point;
            public bool Repair;
            public bool Pickup;
            public int Step;
            public GameObject Root;
            public ItemDrop.ItemData Tool;
            public string Error;
            public string Body;
            public HashSet<int> DropsBefore;
            public Dictionary<int, ItemDrop> Drops;
            public Dictionary<int, KeyValuePair<string, int>> DropItems;
            public List<string> Picked;
            public long RemovedMs;
            public string RemovedName;
            public Vector3 RemovedAt;
            public List<string> Messages;
        }

        /// <summary>
        /// The plant record. Like BuildJob, it exposes its walk and uses input watching and
        /// placement hooks.
        /// </summary>
        sealed class PlantJob : Job
        {
            public PlantRequest Request;
            public PlantPlan Plan;
            public string Error;
            public Player Player;
            public int TimeoutMs;
            public PlantStep Step;
            public int Index;
            public MoveJob Walk;
            public long StepSinceMs;
            public int AimFrame;
            public float ToolUseBefore;
            public int Attempts;
            public int Unreachable;
            public override MoveJob NestedWalk { get { return Walk; } }
            public override bool WatchesInput { get { return true; } }
            public override bool UsesPlacementHooks { get { return true; } }
        }

        /// <summary>
        /// The portal record. It exposes its walk, and watches input only before the WaitStart step,
        /// so it stops watching input from the fourth step on.
        /// </summary>
        sealed class PortalJob : Job
        {
            public string Id;
            public Vector3? Point;
            public PortalStep Step;
            public MoveJob Walk;
            public Vector3 Trigger;
            public Vector3 Front;
            public Vector3 From;
            public Vector3 To;
            public string Tag;
            public long StepSinceMs;
            public string Error;
            public override MoveJob NestedWalk { get { return Walk; } }
            public override bool WatchesInput { get { return Step < PortalStep.WaitStart; } }
        }

        #endregion Jobs
    }
}
