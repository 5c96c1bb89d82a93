/*
 * Shared base for plugins that patch game methods. Init stores the logger and creates the Harmony
 * instance in static fields, so it must run before Patch or the once-only log helpers. Patch finds
 * a target method by name and applies prefix, postfix and finalizer methods looked up by name on a
 * host type. It logs failure instead of throwing, so one missing target disables only that
 * feature. WarnOnce and InfoOnce share one key set to suppress repeated messages.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace LorbeRa.Common
{
    // For mods that patch code.
    public abstract class ModPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        internal static Harmony Harmony;
        /// <summary>
        /// Keys already logged; InfoOnce prefixes its keys with "i:" so they never collide with
        /// WarnOnce keys.
        /// </summary>
        private static readonly HashSet<string> warned = new HashSet<string>();

        // Logs each distinct failure once.
        internal static void WarnOnce(string what, Exception e)
        {
            // Keyed by the message text only, so a different exception under the same text is not
            // logged.
            if (warned.Add(what)) Log.LogWarning(what + ": " + e);
        }

        protected void Init(string guid) { Log = Logger; Harmony = new Harmony(guid); }

        internal static void InfoOnce(string key, string text)
        {
            if (warned.Add("i:" + key)) Log.LogInfo(text);
        }

        internal static bool Patch(Type host, Type type, string method, Type[] args,
                                   string prefix = null, string postfix = null, string finalizer = null,
                                   int priority = -1)
        {
            // Builds a HarmonyMethod for a named method on host, or null when no name is given; a
            // negative priority leaves Harmony's default.
            HarmonyMethod M(string n)
            {
                if (n == null) return null;
                var hm = new HarmonyMethod(AccessTools.Method(host, n));
                if (priority >= 0) hm.priority = priority;
                return hm;
            }
            string id = (type?.Name ?? "?") + "." + method;
            try
            {
                if (type == null) throw new Exception("type not found");
                // With null args the method is found by name alone, while Type.EmptyTypes selects
                // the parameterless overload.
                MethodBase target = args == null
                    ? AccessTools.Method(type, method)
                    : AccessTools.Method(type, method, args);
                if (target == null) throw new Exception("method not found");
                Harmony.Patch(target, prefix: M(prefix), postfix: M(postfix), finalizer: M(finalizer));
                Log.LogInfo("[patch ok] " + id);
                return true;
            }
            catch (Exception e)
            {
                Log.LogWarning("[patch FAILED] " + id + ": " + e.Message + " (this part is disabled; the rest still works)");
                return false;
            }
        }
    }
}
