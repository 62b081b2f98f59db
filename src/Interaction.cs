/*
 * Lets the agent use objects in the world by the same rules the game applies to the player's hover
 * key. Resolve turns an id or a point into a loaded object, and PickInteractable narrows that
 * object to one enabled Interactable. Refused and Guard reject what the call must not touch, then
 * Use or UseItemOn invoke it. BeginCapture and EndCapture bracket that call around a shared list
 * that the Player.Message prefix fills, so the game's replies come back with the result.
 * SetPortalTag reuses the same resolve and reach checks before it writes a portal's text. Every
 * outcome is a JSON string, and failures are built by Err.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;
using HarmonyLib;

namespace ValheimMCP
{
    // Driving the world item by item: hovering and interacting with objects, by id or at a
    // point.
    [HarmonyPatch]
    internal static class Interaction
    {
        // How far from the given point an id has to lie, to still count as that object. The
        // agent pointing at an item and the engine's own position for it should agree; 1.5 m
        // is the measured spread between the two on the dev server.
        public const float PointMatchDistance = 1.5f;

        // A portal name is stored whole and sent to every client's map; 10 is what the vanilla
        // dialog allows.
        public const int PortalTagLimit = 10;

        // Everything the local player passes to Player.Message while an interaction runs:
        // Attack() announces "Needs a Fermenter", Unlock() the key taken and how many were
        // left. Those lines are the reason the interaction worked or not, and a returned
        // `false` says nothing about why. null = no capture in progress.
        private static List<string> _captured;

        // Locate the object a call is about: by the id get_nearby gave it, or by the nearest
        // interactable component to a point. Err explains the failure; the caller hands it on.
        public static string Resolve<T>(Player p, string id, Vector3? point, out GameObject go) where T : class
        {
            // go is null on every error path, so a caller only looks at it when the returned
            // string is null.
            go = null;
            if (id != null)
            {
                // An id must split into exactly two parts that both parse in invariant culture.
                // "123:45" gives userID 123 and id 45, while "123" or "a:45" ends in not_found
                // before any lookup.
                var parts = id.Split(':');
                if (parts.Length != 2
                    || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var uid)
                    || !uint.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var lid))
                {
                    return Err("not_found", id + " is not an id from get_nearby (\"<userID>:<id>\")");
                }
                // FindInstance reaches the root of the loaded object (a placed building's child
                // pieces carry the id of the building they belong to); the position the world
                // database keeps answers the other question, whether the thing is merely far away.
                go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(new ZDOID(uid, lid)) : null;
                if (go == null)
                {
                    // The distance in the not_loaded detail is measured from the player's
                    // transform, not from the eye that Guard uses.
                    var far = Containers.KnownZdoPosition(id);
                    if (far.HasValue)
                    {
                        return Err("not_loaded", id + " is " + Containers.N(Vector3.Distance(p.transform.position, far.Value))
                            + " m away and not loaded");
                    }
                    return Err("not_found", id + " is not a known object id");
                }
                return null;
            }
            // With no id, every MonoBehaviour of type T that has a valid ZNetView above it is
            // measured from its own transform to the point. The closest one within
            // PointMatchDistance wins, and go becomes the object carrying the view. With
            // candidates at 0.8 m and 1.2 m the first is kept. At equal distances the one found
            // first stays, because a tie fails the `dist >= best` test.
            var best = float.MaxValue;
            foreach (var behaviour in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            {
                if (!(behaviour is T)) continue;
                var view = behaviour.GetComponentInParent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                var dist = Vector3.Distance(behaviour.transform.position, point.Value);
                if (dist > PointMatchDistance || dist >= best) continue;
                best = dist;
                go = view.gameObject;
            }
            // If nothing lay within PointMatchDistance, go stays null and the error names T's type
            // name.
            return go != null ? null
                : Err("not_found", "no " + typeof(T).Name + " within " + Containers.N(PointMatchDistance) + " m of the point");
        }

        /// <summary>
        /// The id that Containers.Id builds from the ZDO of the nearest ZNetView at or above go. It
        /// is null when there is no view or the view is not valid.
        /// </summary>
        public static string IdOf(GameObject go)
        {
            var view = go.GetComponentInParent<ZNetView>();
            return view != null && view.IsValid() ? Containers.Id(view.GetZDO()) : null;
        }

        /// <summary>
        /// This is the prefab name registered for the object's ZDO when the scene can look it up.
        /// Otherwise it is the object's own name without Unity's "(Clone)" suffix, so
        /// "wood_door(Clone)" becomes "wood_door".
        /// </summary>
        public static string PrefabOf(GameObject go)
        {
            var view = go.GetComponentInParent<ZNetView>();
            var prefab = view != null && view.IsValid() && ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab()) : null;
            return prefab != null ? prefab.name : go.name.Replace("(Clone)", "");
        }

        // What the game checks before honouring a touch or a key press, in the same order
        // Player.UpdateHover(): dead, teleporting, attacking (or dodging), too far. Kept in
        // lock-step with that code on purpose: a rejection here must be a rejection there,
        // so interact_target reports what interacting would have done.
        public static string Guard(Player p, GameObject target)
        {
            if (p.IsDead()) return Err("dead", null);
            if (p.IsTeleporting()) return Err("teleporting", null);
            if (p.InAttack() || p.InDodge()) return Err("busy_player", "the player is attacking or dodging; try again");
            // The decision uses the distance and reach handed back, which also fill the too_far
            // message. For example, 3.1 m against a reach of 2.5 m is rejected.
            InteractReach.InRange(p, target, out var dist, out var reach);
            return dist < reach ? null : Err("too_far", Containers.N(dist) + " m from the player's eye (reach "
                + Containers.N(reach) + " m); walk to it first");
        }

        // Start collecting the texts the run shows; EndCapture returns them serialized.
        public static void BeginCapture() => _captured = new List<string>();

        /// <summary>
        /// Joins the captured lines into a JSON array, each line encoded by Json.Str and separated
        /// by commas. With no capture running it yields "[]". Setting _captured back to null ends
        /// collection, so later messages are ignored until the next BeginCapture.
        /// </summary>
        public static string EndCapture()
        {
            var sb = new StringBuilder("[");
            if (_captured != null)
                for (var i = 0; i < _captured.Count; i++)
                    sb.Append(i == 0 ? "" : ",").Append(Json.Str(_captured[i]));
            _captured = null;
            return sb.Append(']').ToString();
        }

        /// <summary>
        /// The prefix only observes: it returns void, so Player.Message always runs afterwards. A
        /// message is kept only while a capture is open, only for the local player and only when it
        /// is non-empty.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.Message))]
        private static void Player_Message_Prefix(Player __instance, MessageHud.MessageType type, string msg, int amount)
        {
            if (_captured == null || __instance != Player.m_localPlayer || string.IsNullOrEmpty(msg)) return;
            // The raw message is localized when Localization is available. It is then stripped of
            // whatever Containers.RichTextTag matches and trimmed.
            var text = Localization.instance != null ? Localization.instance.Localize(msg) : msg;
            text = Containers.RichTextTag.Replace(text, "").Trim();
            // A localized "Coins" with amount 3 is stored as "Coins x3". Zero or negative amounts
            // add nothing.
            if (amount > 0) text += " x" + amount.ToString(CultureInfo.InvariantCulture);
            _captured.Add(text);
        }

        /// <summary>
        /// Both members are looked up once, through Harmony's AccessTools, when the class is
        /// initialised. If the method lookup finds nothing, the `?.Invoke` calls below skip the
        /// animation instead of failing. The field ref reads and writes
        /// Player.m_lastHoverInteractTime directly.
        /// </summary>
        private static readonly MethodInfo DoInteractAnimation = AccessTools.Method(typeof(Humanoid), "DoInteractAnimation", new Type[] { typeof(GameObject) });
        private static readonly AccessTools.FieldRef<Player, float> LastHoverInteractTimeRef = AccessTools.FieldRefAccess<Player, float>("m_lastHoverInteractTime");

        // Drive one interactable exactly as Player.UpdateHover() does without a controller:
        // guards (dead / teleporting / attacking / too far), `LastHoverInteractTime`, then the
        // interactable's own Interact(). Three operations in one: `use` a door or bed, `alt`
        // the same call with the alternative action (unlocking with a key, renaming a tame),
        // and `useItem` one interactable.UseItem overload against a matched inventory item
        // (pipe a resource into a feeder or incinerator). `hold` is the key held (e.g. a
        // furnace's sustained fire).
        public static string Interact(string id, Vector3? point, string part, bool alt, bool hold, string useItem)
        {
            var p = Player.m_localPlayer;
            if (p == null) return Err("not_in_game", null);
            string err = Resolve<Interactable>(p, id, point, out var go);
            if (err != null) return err;
            err = PickInteractable(go, part, out var target);
            if (err != null) return err;
            var targetObject = ((MonoBehaviour)target).gameObject;
            // Refused runs before Guard, so an object with its own tool gets the pointer to that
            // tool even when it is out of reach or the player is busy.
            var refused = Refused(target, alt);
            if (refused != null) return Err("use_other_tool", refused);
            err = Guard(p, targetObject);
            if (err != null) return err;

            // With useItem set, the first inventory item for which Consume.Matches holds is used,
            // in GetAllItems order. A useItem that matches nothing fails before anything is
            // touched.
            ItemDrop.ItemData candidate = null;
            if (useItem != null)
            {
                foreach (var item in p.GetInventory().GetAllItems())
                    if (Consume.Matches(item, useItem)) { candidate = item; break; }
                if (candidate == null) return Err("no_item", "no item matching '" + useItem + "' in the inventory");
            }
            // A held interaction is throttled against the time Use last stored. With the last use
            // at 10.00 s, a call at 10.15 s gives too_soon, while one at 10.25 s goes ahead.
            if (hold && Time.time - LastHoverInteractTimeRef(p) < 0.2f)
                return Err("too_soon", "a held interaction repeats at most every 0.2 s");

            // Capture is opened only around the call, so only the replies to this interaction are
            // collected. The finally clears _captured even if Interact or UseItem throws, so later
            // messages never pile into a stale list.
            BeginCapture();
            bool accepted;
            string captured;
            try
            {
                accepted = candidate != null ? UseItemOn(p, target, candidate) : Use(p, target, hold, alt);
            }
            finally
            {
                captured = EndCapture();
            }
            // `messages` is what the game told the player in reply: a beehive says why a Queen
            // will not move in; a door with the wrong key says "Needs a gold key / key itself
            // was not used". `hover` is where the now-updated UI points, when the interactable
            // offers one.
            var sb = new StringBuilder();
            // The action label takes the first that applies: useItem, then alt, then hold, else
            // use. Hold together with alt is reported as "alt".
            sb.Append("{\"ok\":true,\"id\":").Append(Json.Str(IdOf(go)))
                .Append(",\"prefab\":").Append(Json.Str(PrefabOf(go)))
                .Append(",\"part\":").Append(Json.Str(PartName(target)))
                .Append(",\"action\":").Append(Json.Str(candidate != null ? "useItem" : alt ? "alt" : hold ? "hold" : "use"))
                .Append(",\"item\":").Append(Json.Str(candidate != null ? Consume.PrefabName(candidate) : null))
                .Append(",\"accepted\":").Append(accepted ? "true" : "false")
                .Append(",\"messages\":").Append(captured)
                .Append(",\"hover\":").Append(Json.Str(go != null ? NearbyState.Hover(targetObject) : null))
                .Append('}');
            return sb.ToString();
        }

        // Player.UpdateHover() minus the key bindings, the hover display and the guards: the
        // same LastHoverInteractTime update, the same animation when the thing was used.
        public static bool Use(Player p, Interactable target, bool hold, bool alt)
        {
            // The time is written before Interact, so it is set whether or not the interactable
            // accepts. The hold throttle in Interact counts from this call.
            LastHoverInteractTimeRef(p) = Time.time;
            var accepted = target.Interact(p, hold, alt);
            // The animation plays only on acceptance, aimed at the used component's object rather
            // than the resolved root.
            if (accepted) DoInteractAnimation?.Invoke(p, new object[] { ((MonoBehaviour)target).gameObject });
            return accepted;
        }

        // UseItem instead of Interact, with the same animation when the item was taken.
        public static bool UseItemOn(Player p, Interactable target, ItemDrop.ItemData item)
        {
            // Unlike Use, this leaves m_lastHoverInteractTime unchanged, so it does not feed the
            // hold throttle.
            var accepted = target.UseItem(p, item);
            if (accepted) DoInteractAnimation?.Invoke(p, new object[] { ((MonoBehaviour)target).gameObject });
            return accepted;
        }

        // The one interactable a use addresses: `part` matching the component's or object's
        // name, else the component the prefab itself carries, else the one that is the only
        // one present; several and no `part` is an error that names them.
        private static string PickInteractable(GameObject root, string part, out Interactable target)
        {
            target = null;
            var all = new List<Interactable>();
            // Disabled components are left out, so a switched-off child can neither be named by
            // part nor make the choice ambiguous.
            foreach (var behaviour in root.GetComponentsInChildren<MonoBehaviour>())
                if (behaviour is Interactable i && behaviour.enabled) all.Add(i);
            if (all.Count == 0) return Err("no_interactable", PrefabOf(root) + " has nothing to use");
            if (part != null)
            {
                // part matches a substring of the object's name or the whole type name, both
                // ignoring case. The first match in GetComponentsInChildren order wins. So
                // "Switch" picks a Switch component whatever its object is called, and "door"
                // picks anything on an object whose name contains it.
                foreach (var i in all)
                {
                    var b = (MonoBehaviour)i;
                    if (b.gameObject.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0
                        || b.GetType().Name.Equals(part, StringComparison.OrdinalIgnoreCase))
                    { target = i; return null; }
                }
                return Err("no_interactable", "no part matching '" + part + "' (parts: " + PartList(all) + ")");
            }
            // The root's own component first: a pile's Incinerator before its queue marker's Switch.
            var self = root.GetComponent<Interactable>();
            // GetComponent returns just one Interactable from the root. When that one is disabled,
            // the choice falls to the single-candidate rule rather than trying another component
            // on the root.
            if (self is MonoBehaviour sm && sm.enabled) { target = self; return null; }
            if (all.Count == 1) { target = all[0]; return null; }
            return Err("ambiguous_part", PrefabOf(root) + " has several usable parts; pass 'part' (parts: " + PartList(all) + ")");
        }

        private static string PartList(List<Interactable> all)
        {
            var names = new List<string>();
            foreach (var i in all) names.Add(PartName(i));
            return string.Join(", ", names);
        }

        /// <summary>
        /// Gives the type name and the object name without "(Clone)", for example "Door:wood_door".
        /// The same form appears in error lists and is echoed as "part" in the result.
        /// </summary>
        private static string PartName(Interactable i)
        {
            var b = (MonoBehaviour)i;
            return b.GetType().Name + ":" + b.gameObject.name.Replace("(Clone)", "");
        }

        // Interactables that have their own tool, or open a window the agent cannot drive,
        // are refused here with a pointer to the right tool.
        private static string Refused(Interactable i, bool alt)
        {
            // Type patterns also catch subclasses of these classes; anything else returns null and
            // goes on to Guard. A Tameable is refused only for alt, so a plain use of it still
            // proceeds.
            switch (i)
            {
                case Sign _:
                    return "signs: use set_sign";
                case TeleportWorld _:
                    return "portal tags: use set_portal_tag";
                case Container _:
                    return "containers: use get_containers and transfer_items";
                case CraftingStation _:
                    return "crafting stations: use craft";
                case Trader _:
                    return "traders open the store window, which the agent cannot drive";
                case RuneStone _:
                    return "runestones open a text window the agent cannot close";
                case Tameable _ when alt:
                    return "renaming a tame opens a text dialog, which the agent cannot fill in";
                default:
                    return null;
            }
        }

        // Write a portal's display text: the game's own text path —
        // TeleportWorld.SetText stores the name and RPC_UpdateText applies it to the map of
        // every client near the portal. Constraints mirror the portal's own dialog: inside
        // someone's ward only that Ward's allowed users change it.
        public static string SetPortalTag(string id, Vector3? point, string tag)
        {
            var p = Player.m_localPlayer;
            if (p == null) return Err("not_in_game", null);
            var err = Resolve<TeleportWorld>(p, id, point, out var go);
            if (err != null) return err;
            // Resolve by id can return any loaded object, so the TeleportWorld is looked up again
            // in its children. Anything that is not a portal yields not_found.
            var portal = go.GetComponentInChildren<TeleportWorld>();
            if (portal == null) return Err("not_found", PrefabOf(go) + " is not a portal");
            // Length counts UTF-16 characters, so an eleven-character tag fails with too_long
            // while ten passes.
            if (tag.Length > PortalTagLimit)
                return Err("too_long", "a portal tag holds at most " + PortalTagLimit + " characters");
            // Reach is checked against the portal component's object, not the resolved root.
            err = Guard(p, portal.gameObject);
            if (err != null) return err;
            // The ward test comes last, so a tag that is too long or a portal out of reach is
            // reported first. The previous text is read before SetText so the reply can show both
            // old and new.
            if (!PrivateArea.CheckAccess(portal.transform.position, 0f, false, false))
                return Err("no_access", "the portal is inside a ward the player has no access to");
            var old = portal.GetText();
            portal.SetText(tag);
            return "{\"ok\":true,\"id\":" + Json.Str(IdOf(go)) + ",\"pos\":" + Containers.Vec(portal.transform.position)
                + ",\"old\":" + Json.Str(old) + ",\"new\":" + Json.Str(tag) + "}";
        }

        /// <summary>
        /// Every failure shares this shape: ok false, a short error code, and a detail. Callers
        /// pass the detail as null where the code says enough, as for dead or not_in_game.
        /// </summary>
        public static string Err(string error, string detail = null) =>
            "{\"ok\":false,\"error\":" + Json.Str(error) + ",\"detail\":" + Json.Str(detail) + "}";
    }
}
