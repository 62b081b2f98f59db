/*
 * Forwards lock, release and state requests to an optional add-on mod through reflection and
 * returns its replies as JSON strings. Every public method first calls Bind, which finds the
 * add-on among the loaded plugins. Bind caches its three API methods only when all three are
 * found.
 */
using System;
using System.Globalization;
using System.Reflection;

namespace ValheimMCP
{
internal static class Targeting
{
    const string BallisticLockGuid = "rkmax.ballisticlock";
    const string NotInstalled = "the BallisticLock mod (rkmax.ballisticlock) is not installed";

    /// <summary>
    /// Bind assigns all three together, so a non-null _lock means the other two are set.
    /// </summary>
    static MethodInfo _lock, _release, _state;

    public static string Lock(string id)
    {
        // Only Lock needs a loaded player; Release and State go straight to the add-on.
        if (Player.m_localPlayer == null) return Json.Error("not_in_game");

        if (!Bind()) return Json.Error(NotInstalled);

        // "123:45" gives user 123 and item 45. NumberStyles.None rejects a sign or whitespace in
        // the second part, while the first part accepts a leading sign.
        string[] parts = id.Split(':');
        long user;
        uint item;
        if (parts.Length != 2
            || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out user)
            || !uint.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out item))
        {
            return Json.Error("id must look like '<userID>:<id>', as in get_nearby");
        }

        // A non-null result is BallisticLock's reason for refusing.
        object refused = _lock.Invoke(null, new object[] { user, item });
        if (refused != null) return Json.Error((string)refused);

        // The add-on's state string is inserted as is, not through Json.Str, so it forms the raw
        // JSON value.
        return "{\"ok\":true,\"state\":" + (string)_state.Invoke(null, null) + "}";
    }

    public static string Release()
    {
        if (!Bind()) return Json.Error(NotInstalled);
        _release.Invoke(null, null);
        return "{\"ok\":true}";
    }

    public static string State()
    {
        if (!Bind()) return Json.Error(NotInstalled);
        return "{\"ok\":true,\"state\":" + (string)_state.Invoke(null, null) + "}";
    }

    /// The entry is checked as well as the assembly, so a namespace collision can only ever
    /// fail to bind — never bind to something that is not that mod.
    static bool Bind()
    {
        // Success is cached; a failure is not, so installing the mod takes effect at once.
        if (_lock != null) return true;

        BepInEx.PluginInfo info;
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(BallisticLockGuid, out info)
            || info.Instance == null)
        {
            return false;
        }

        // The ?. operator lets a missing type fall through to the null check below instead of
        // throwing.
        Type api = info.Instance.GetType().Assembly.GetType("BallisticLock.LockApi");
        MethodInfo l = api?.GetMethod("Lock", new[] { typeof(long), typeof(uint) });
        MethodInfo r = api?.GetMethod("Release", Type.EmptyTypes);
        MethodInfo s = api?.GetMethod("State", Type.EmptyTypes);
        if (l == null || r == null || s == null)
        {
            // A later BallisticLock that moved or renamed the surface: fail as "not available"
            // rather than throwing, and say so in the log.
            Plugin.Log.LogWarning("BallisticLock is loaded but its LockApi does not match; target tools are off.");
            return false;
        }

        _lock = l;
        _release = r;
        _state = s;
        return true;
    }
}
}
