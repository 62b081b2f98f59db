// Stand-in for the game (not the real game): input buttons (ZInput). Nothing is pressed unless a
// test presses it through the internal hooks; a press shows as "down" during the next frame.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZInput
{
    private static readonly HashSet<string> s_held = new HashSet<string>();
    private static readonly Dictionary<string, int> s_downFrame = new Dictionary<string, int>();
    // A test may press from its own thread while the frame loop reads.
    private static readonly object s_lock = new object();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name)
    {
        lock (s_lock) return s_held.Contains(name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name)
    {
        int now = Time.frameCount;
        lock (s_lock) return s_downFrame.TryGetValue(name, out int frame) && frame == now;
    }

    // Holds a button down from the next frame on; that frame also sees it go down.
    internal static void Press(string name)
    {
        int now = Time.frameCount;
        lock (s_lock) if (s_held.Add(name)) s_downFrame[name] = now + 1;
    }

    // Lets a button go.
    internal static void Release(string name)
    {
        lock (s_lock) s_held.Remove(name);
    }

    internal static void ReleaseAll()
    {
        lock (s_lock)
        {
            s_held.Clear();
            s_downFrame.Clear();
        }
    }
}
