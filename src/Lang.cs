/*
 * Turns stable snake_case status and failure codes into short text for the player, in English or
 * Spanish. T checks the game's selected language on every call, so a language change takes effect
 * with the next message. Reason maps each known code to a fixed pair of strings. Any other code
 * falls back to its own text with the underscores replaced by spaces.
 */
using System;

namespace ValheimMCP
{
    /// <summary>
    /// Small English/Spanish text helper for messages shown to the player.
    /// </summary>
    internal static class Lang
    {
        /// <summary>Picks English or Spanish to match the player's own
        /// Valheim UI language. Where Valheim's language selection
        /// can't be read (game not fully initialised yet), defaults to
        /// English.</summary>
        public static string T(string en, string es)
        {
            // When Localization.instance is not set yet, the null-conditional yields null. Null
            // never equals "Spanish", so English is returned in that case.
            string lang = Localization.instance?.GetSelectedLanguage();
            // Only the exact string "Spanish" selects the Spanish text. Any other value, including
            // one that differs only in letter case, gets English.
            return lang == "Spanish" ? es : en;
        }

        /// <summary>Localises a stable reason identifier for user-visible
        /// notifications so it matches the player's Valheim UI language.</summary>
        public static string Reason(string reason)
        {
            // Each case hands both translations to T, so supporting a new code means adding one
            // case with an English and a Spanish string.
            switch (reason)
            {
                // ── locomotion blocked reasons ("body is in the way") ──
                case "in_dungeon":          return T("in a dungeon", "en una mazmorra");
                case "not_on_ground":       return T("not on ground", "no estás en el suelo");
                case "swimming":            return T("swimming", "nadando");
                case "navmesh_not_ready":   return T("navmesh not ready", "malla de navegación no lista");
                case "no_ground_navmesh":   return T("no ground navmesh", "sin malla de navegación en el suelo");
                case "engine_mismatch":     return T("engine mismatch", "motor incompatible");
                case "no_check":            return T("no check", "sin comprobación");
                case "not_in_game":         return T("not in game", "fuera del juego");
                // Both strings are identical, so the result here does not depend on the language.
                case "error":               return T("error", "error");
                case "timeout":             return T("timeout", "tiempo agotado");

                // ── move_to / pathfinding reasons ──
                case "graph_incomplete":    return T("graph incomplete", "grafo incompleto");
                case "graph_too_large":     return T("graph too large", "grafo demasiado grande");
                case "spot_not_on_navmesh": return T("spot not on navmesh", "punto fuera de la malla de navegación");
                case "model_missed_path":   return T("model missed path", "el modelo no vio un camino");
                case "arrived":             return T("arrived", "llegó");

                // ── job end reasons ──
                case "done":                return T("done", "listo");
                case "completed":           return T("completed", "completado");
                case "dead":                return T("dead", "muerto");
                case "stuck":               return T("stuck", "atascado");
                case "no_stamina":          return T("no stamina", "sin aguante");
                case "tool_broken":         return T("tool broken", "herramienta rota");
                case "out_of_seeds":        return T("out of seeds", "sin semillas");
                case "no_weapon":           return T("no weapon", "sin arma");
                case "no_teleport":         return T("no teleport", "no se puede teletransportar");
                case "load_timeout":        return T("load timeout", "tiempo de carga agotado");
                case "input_blocked":       return T("input blocked", "entrada bloqueada");
                case "not_found":           return T("not found", "no encontrado");
                case "confirmed":           return T("confirmed", "confirmado");

                // Codes not listed reach the default branch, which only replaces underscores. For
                // example, "low_health" would display as "low health" in either language.
                // Fall through: unknown reasons are just humanised so they
                // stay readable in any language without needing a dictionary entry.
                default:                    return reason.Replace('_', ' ');
            }
        }
    }
}
