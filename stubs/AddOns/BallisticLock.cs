// Stands in for the optional BallisticLock mod (not the real mod): a BepInEx plugin that holds the
// player's aim on one creature. Its LockApi has the methods the plugin's Targeting binds by
// reflection: a lock is held on a live creature by its id, State reports it as JSON, and the lock
// ends on Release or when the creature dies or unloads. Nothing is aimed.
using System.Globalization;
using BepInEx;
using UnityEngine;

namespace BallisticLock
{
    [BepInPlugin("rkmax.ballisticlock", "BallisticLock", "1.0.0")]
    internal class BallisticLockPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            LockApi.Release();
        }
    }

    public static class LockApi
    {
        private static Character s_target;
        private static string s_id;

        // null when locked, else why not.
        public static string Lock(long userID, uint id)
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(new ZDOID(userID, id)) : null;
            Character c = go != null ? go.GetComponent<Character>() : null;
            if (c == null) return "no creature with that id loaded";
            if (c.IsDead()) return "that creature is dead";
            if (c == Player.m_localPlayer) return "the player cannot lock onto itself";
            s_target = c;
            s_id = new ZDOID(userID, id).ToString();
            return null;
        }

        public static void Release()
        {
            s_target = null;
            s_id = null;
        }

        // A JSON object: locked, and for a held lock the creature's id, name, position and distance.
        public static string State()
        {
            if (s_target == null || s_target.IsDead()) Release();
            if (s_target == null) return "{\"locked\":false}";
            Vector3 p = s_target.transform.position;
            Player player = Player.m_localPlayer;
            string distance = player != null ? N(Vector3.Distance(player.transform.position, p)) : "null";
            return "{\"locked\":true,\"id\":\"" + s_id + "\",\"name\":\"" + Utils.GetPrefabName(s_target.gameObject)
                + "\",\"position\":{\"x\":" + N(p.x) + ",\"y\":" + N(p.y) + ",\"z\":" + N(p.z) + "},\"distance\":" + distance + "}";
        }

        private static string N(float v)
        {
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
