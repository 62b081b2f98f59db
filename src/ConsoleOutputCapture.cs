/*
 * Records every string passed to Terminal.AddString while a capture is open. Begin creates a fresh
 * list, a Harmony postfix appends to it, and End returns the list and closes the capture, so only
 * one capture exists at a time.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace ValheimMCP
{
    // Captures the lines written through Terminal.AddString between Begin and End.
    [HarmonyPatch]
    internal static class ConsoleOutputCapture
    {
        private static List<string> _sink;

        /// <summary>
        /// A second Begin discards any lines gathered so far.
        /// </summary>
        public static void Begin() { _sink = new List<string>(); }
        public static List<string> End()
        {
            // End without a Begin returns an empty list, not null.
            List<string> s = _sink ?? new List<string>();
            _sink = null;
            return s;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Terminal), "AddString", new System.Type[] { typeof(string) })]
        private static void Terminal_AddString_Postfix(string text)
        {
            if (_sink != null) _sink.Add(text);
        }
    }
}
