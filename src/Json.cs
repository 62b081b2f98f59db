/*
 * Writes the small pieces of JSON that the tools build by hand: a string literal, the error object
 * every tool answers on failure, and an array of strings. A string is escaped the way JobPlan.Q
 * escapes the strings it hashes, so both agree on every text.
 */
using System.Collections.Generic;
using System.Text;

namespace ValheimMCP
{
    internal static class Json
    {
        // A JSON string literal; null becomes the bare null.
        public static string Str(string s)
        {
            return JobPlan.Q(s);
        }

        // The failure shape every tool shares: ok first, then the message verbatim.
        public static string Error(string message)
        {
            return "{\"ok\":false,\"error\":" + Str(message) + "}";
        }

        public static string Array(IEnumerable<string> items)
        {
            var sb = new StringBuilder("[");
            bool first = true;
            foreach (string s in items)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(Str(s));
            }
            return sb.Append(']').ToString();
        }
    }
}
