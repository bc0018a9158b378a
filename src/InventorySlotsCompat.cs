/*
 * On the first ObjectDB.Awake, the InventorySlots API type is looked up by name across loaded
 * assemblies, and if it is found, RegisterStackMetadataPolicy is called once per key. The overload
 * that also takes a merge predicate is preferred, otherwise the two-argument one is used; if
 * neither exists nothing happens. Keys are a fixed list plus every string constant in this
 * assembly starting with pt., and the count the API accepted is logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace PassiveTree
{
    // Registers our item data keys with InventorySlots so stacks carrying them can merge.
    public static class InventorySlotsCompat
    {
        static bool done;

        static void Run()
        {
            // Assemblies whose GetType throws are skipped.
            var api = AppDomain.CurrentDomain.GetAssemblies().Select(a => { try { return a.GetType("InventorySlots.InventorySlotsApi", false); } catch { return null; } }).FirstOrDefault(t => t != null);
            if (api == null) return;
            // Keeps the destination's value unless it is null or empty: ("", x) gives x, (a, x)
            // gives a.
            Func<string, string, string> destinationStaysAuthoritative = (destination, source) => string.IsNullOrEmpty(destination) ? source : destination;
            Func<string, string, bool> alwaysMergeWithEqualMetadata = (a, b) => true;
            var withMerge = api.GetMethod("RegisterStackMetadataPolicy", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string), typeof(Func<string, string, string>), typeof(Func<string, string, bool>) }, null);
            var method = withMerge ?? api.GetMethod("RegisterStackMetadataPolicy", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string), typeof(Func<string, string, string>) }, null);
            if (method == null) return;
            int n = 0;
            foreach (var key in OurKeys())
            {
                // Only a call that returns true is counted.
                var r = method.Invoke(null, withMerge != null ? new object[] { key, destinationStaysAuthoritative, alwaysMergeWithEqualMetadata } : new object[] { key, destinationStaysAuthoritative });
                if (r is bool b && b) n++;
            }
            Plugin.Log?.LogInfo($"[InventorySlots] {n} item marks registered for stacking");
        }

        // Source scan — adding a key means adding a literal, nothing to keep in lockstep
        static IEnumerable<string> OurKeys()
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            string[] owned = { "pt.oilpow", "pt.rawFoodView", "pt.work.made", "pt.work.made.id", "pt.work.portal", "pt.work.wind-used" };
            foreach (var k in owned) if (seen.Add(k)) yield return k;
            Type[] types;
            // If some types fail to load, the ones that did load are still scanned.
            try { types = typeof(InventorySlotsCompat).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            // Only const string fields count, whether public or not; static readonly strings are
            // not found by this scan.
            foreach (var t in types)
                foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                    if (f.IsLiteral && f.FieldType == typeof(string))
                        if (f.GetRawConstantValue() is string value && value.StartsWith("pt.", StringComparison.Ordinal) && seen.Add(value)) yield return value;
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        static class Register
        {
            /// <summary>
            /// done is set before Run, so a failed registration is logged and not retried on later
            /// Awakes.
            /// </summary>
            static void Postfix() { if (done) return; done = true; try { Run(); } catch (Exception e) { LogOnce.Say("[InventorySlots]", "keys not registered: " + e.Message, true); } }
        }
    }
}
