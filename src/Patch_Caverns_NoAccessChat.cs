/*
 * Hides chat messages whose text or token mentions access, connection or node while the caverns
 * scene is active and both caverns config flags are on. Harmony takes its targets from
 * TargetMethods, which yields each static Chat method named SendBroadcastChat or AddMessage whose
 * first parameter is a string or ChatMessageBase. Prefix runs before each target, and returning
 * false skips the original call.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using RoR2;

namespace RenneTo
{
    [HarmonyPatch]
    internal static class Patch_Caverns_NoAccessChat
    {
        // Return every SendBroadcastChat / AddMessage overload we find
        private static IEnumerable<MethodBase> TargetMethods()
        {
            var methods = typeof(Chat).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (var m in methods)
            {
                if (m.Name != "SendBroadcastChat" && m.Name != "AddMessage") continue;

                var ps = m.GetParameters();
                if (ps.Length < 1) continue;

                // IsAssignableFrom also admits subclasses of ChatMessageBase as the first
                // parameter.
                if (typeof(ChatMessageBase).IsAssignableFrom(ps[0].ParameterType) || ps[0].ParameterType == typeof(string))
                    yield return m;
            }
        }

        // Skip the chat when we're in Caverns and the token mentions access, connection or node
        private static bool Prefix(object[] __args)
        {
            try
            {
                if (!Plugin.MoveDampCaverns.Value) return true;
                if (!Plugin.DampCavernsBlockAccessNode.Value) return true;

                // Check scene
                if (!CavernsTuning.IsCaverns()) return true;
                if (__args == null || __args.Length == 0) return true;

                // Read the chat token/text defensively
                string token = null;
                if (__args[0] is string s) token = s;
                else if (__args[0] != null)
                {
                    // Message types without a baseToken field leave token null, so their messages
                    // pass through unchanged.
                    var f = __args[0].GetType().GetField("baseToken", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (f != null) token = f.GetValue(__args[0]) as string;
                }

                if (string.IsNullOrEmpty(token)) return true;

                string upper = token.ToUpperInvariant();
                // Matching ignores case: "nodeUse" becomes "NODEUSE", contains NODE, and is
                // hidden.
                if (upper.Contains("ACCESS") || upper.Contains("CONNECTION") || upper.Contains("NODE"))
                {
                    Plugin.Log.LogInfo("[caverns] hid chat: " + token);
                    return false; // skip original
                }
            }
            catch { /* never throw from Harmony prefix */ }
            // Any exception thrown above ends up here and lets the message through.
            return true;
        }
    }
}
