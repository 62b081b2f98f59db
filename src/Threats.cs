/*
 * Answers a threat query for the local player. Read scans all characters, keeps the live hostile
 * ones within a clamped radius, sorts them nearest first and writes one JSON row each, then adds
 * the last hit and an under-attack verdict. A Harmony postfix on Player.OnDamaged feeds Record,
 * which stores that hit in static fields that Read only reads, so lastDamage always shows the most
 * recent hit recorded for the current player object. underAttack combines the engine's targeted
 * flag with a hit from another character in the last ten seconds.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ValheimMCP
{
    // Everything that can hurt the player right now, plus whether something just did: hostile creatures within a
    // radius (the ones BaseAI.IsEnemy counts against the player), the engine's own targeted/alerted flags for each
    // (read off this client's own creature AI, 'null' when the creature belongs to another peer), and what the
    // last OnDamaged hit on the local player carried.
    internal static class Threats
    {
        public const float DefaultRadius = 40f;
        public const float MaxRadius = 100f;
        private const float UnderAttackSeconds = 10f;   // freshly hit / targeted counts as under attack

        // Last OnDamaged on the local player, for 'underAttack'.
        [HarmonyPatch]
        internal static class Patches
        {
            /// <summary>
            /// Runs after the game's own OnDamaged, with __instance as the damaged player and hit
            /// as the incoming HitData.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnDamaged")]
            private static void Player_OnDamaged_Postfix(Player __instance, HitData hit)
            {
                Record(__instance, hit);
            }
        }

        /// <summary>
        /// Compared with the current local player so that a hit stored on an earlier player object
        /// is not reported for a new one.
        /// </summary>
        private static Player _hitPlayer;               // the player object this struck last
        private static float _hitTime;
        private static float _hitAmount;
        private static string _hitAttackerId;
        private static string _hitAttackerName;

        public static string Read(Dictionary<string, object> args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return Json.Error("not in game");
            float radius = DefaultRadius;
            // A radius that is not a double keeps the 40 m default, and a given one is clamped, so
            // 500 becomes 100 and 0.2 becomes 1.
            if (args != null && args.TryGetValue("radius", out object o) && o is double d)
                radius = Mathf.Clamp((float)d, 1f, MaxRadius);
            Vector3 from = player.transform.position;

            List<Row> rows = new List<Row>();
            foreach (Character c in Character.GetAllCharacters())
            {
                // Null entries, the player itself and dead characters are dropped before the enemy
                // test.
                if (c == null || c == player || c.IsDead())
                    continue;
                if (!BaseAI.IsEnemy(c, player))
                    continue;
                Vector3 p = c.transform.position;
                float dist = Vector3.Distance(from, p);
                if (dist > radius)
                    continue;
                ZNetView nview = c.GetComponent<ZNetView>();
                ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
                BaseAI bai = c.GetBaseAI();
                // targetsPlayer is false when there is no AI, null when this client does not own
                // the creature's view, and otherwise whether the AI's target creature is the
                // player.
                string targets = bai == null ? "false" : nview == null || !nview.IsValid() || !nview.IsOwner()
                    ? "null" : (bai.GetTargetCreature() == player ? "true" : "false");
                StringBuilder r = new StringBuilder();
                r.Append("{\"id\":").Append(Json.Str(zdo != null ? Containers.Id(zdo) : null))
                    .Append(",\"name\":").Append(Json.Str(Localize(c.m_name)))
                    .Append(",\"prefab\":").Append(Json.Str(Interaction.PrefabOf(c.gameObject)))
                    .Append(",\"level\":").Append(Containers.N(c.GetLevel()))
                    .Append(",\"distance\":").Append(Containers.N(dist))
                    .Append(",\"position\":").Append(Containers.Vec(p))
                    .Append(",\"health\":").Append(Containers.N(c.GetHealth()))
                    .Append(",\"maxHealth\":").Append(Containers.N(c.GetMaxHealth()))
                    .Append(",\"alerted\":").Append(bai != null ? (bai.IsAlerted() ? "true" : "false") : "null")
                    .Append(",\"targetsPlayer\":").Append(targets)
                    .Append(",\"boss\":").Append(c.IsBoss() ? "true" : "false").Append('}');
                // The distance is kept beside the finished JSON so that the rows can be sorted
                // without parsing it.
                rows.Add(new Row { Distance = dist, Json = r.ToString() });
            }
            // The ascending sort makes rows[0] the nearest, which nearestDistance relies on.
            rows.Sort((a, b) => a.Distance.CompareTo(b.Distance));

            float now = Time.time;
            bool hitRecorded = _hitPlayer == player;
            bool targeted = player.IsTargeted();
            // Example: a creature hit at 100 s counts as under attack at 105 s but not at 111 s,
            // unless the player is still targeted.
            bool characterHit = _hitPlayer == player && now - _characterHitTime < UnderAttackSeconds;
            bool underAttack = targeted || characterHit;

            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"radius\":").Append(Containers.N(radius)).Append(",\"hostiles\":[");
            for (int i = 0; i < rows.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(rows[i].Json);
            }
            sb.Append("],\"count\":").Append(Containers.N(rows.Count))
                .Append(",\"nearestDistance\":").Append(rows.Count > 0 ? Containers.N(rows[0].Distance) : "null")
                .Append(",\"lastDamage\":");
            // lastDamage is null until a hit has been recorded on the current player object.
            if (!hitRecorded)
                sb.Append("null");
            else
                sb.Append("{\"secondsAgo\":").Append(Containers.N(now - _hitTime))
                    .Append(",\"amount\":").Append(Containers.N(_hitAmount))
                    .Append(",\"attackerId\":").Append(Json.Str(_hitAttackerId))
                    .Append(",\"attackerName\":").Append(Json.Str(_hitAttackerName)).Append('}');
            sb.Append(",\"targeted\":").Append(targeted ? "true" : "false")
                .Append(",\"underAttack\":").Append(underAttack ? "true" : "false")
                .Append(",\"health\":").Append(Containers.N(player.GetHealth()))
                .Append(",\"maxHealth\":").Append(Containers.N(player.GetMaxHealth())).Append('}');
            return sb.ToString();
        }

        private static void Record(Player player, HitData hit)
        {
            // Only hits on the local player are kept, and a null hit is ignored.
            if (player == null || player != Player.m_localPlayer || hit == null)
                return;
            // A new player object starts with no character hit, so an old hit time cannot mark it
            // as under attack.
            if (_hitPlayer != player)
                _characterHitTime = float.NegativeInfinity;
            _hitPlayer = player;
            _hitTime = Time.time;
            _hitAmount = hit.GetTotalDamage();
            // The attacker id is stored as its ZDOID text. The name is the player name for a
            // player and the localised creature name otherwise, and it stays null when no attacker
            // character can be found.
            _hitAttackerId = hit.HaveAttacker() ? hit.m_attacker.ToString() : null;
            Character attacker = hit.GetAttacker();
            _hitAttackerName = attacker != null
                ? (attacker is Player pl ? pl.GetPlayerName() : Localize(attacker.m_name)) : null;
            // A hit by anyone other than the player itself.
            if (hit.HaveAttacker() && hit.m_attacker != player.GetZDOID())
                _characterHitTime = _hitTime;
        }

        /// <summary>
        /// Only a hit from another character sets this, so self-inflicted damage updates lastDamage
        /// but not underAttack.
        /// </summary>
        private static float _characterHitTime = float.NegativeInfinity;

        private static string Localize(string token)
        {
            // Without a Localization instance the raw token is returned unchanged.
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }

        private sealed class Row { public float Distance; public string Json; }
    }
}
