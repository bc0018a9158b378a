/*
 * Gets a soft reference's prefab name through a delegate bound once, by reflection, to the public
 * name or Name property getter. The delegate takes the reference by ref so it can call the
 * instance getter directly.
 */
using System;
using System.Reflection;
using SoftReferenceableAssets;
using UnityEngine;

namespace PassiveTree;

// Reads a soft reference's prefab name through its public name property, found once by reflection.
internal static class SoftRefName
{
    delegate string Getter(ref SoftReference<GameObject> r);

    static Getter nameGetter;
    static bool looked;

    internal static string PrefabName(this SoftReference<GameObject> r)
    {
        if (!looked)
        {
            // looked is set first, so the lookup and its warnings happen only once, even when they
            // fail.
            looked = true;
            Type t = typeof(SoftReference<GameObject>);
            PropertyInfo prop = t.GetProperty("name", BindingFlags.Instance | BindingFlags.Public)
                ?? t.GetProperty("Name", BindingFlags.Instance | BindingFlags.Public);
            MethodInfo getter = prop?.GetGetMethod();
            if (getter != null)
            {
                try { nameGetter = (Getter)Delegate.CreateDelegate(typeof(Getter), getter); }
                catch (Exception e) { Plugin.Log?.LogWarning("SoftReference name getter: " + e.Message); }
            }
            if (nameGetter == null)
                Plugin.Log?.LogWarning("SoftReference has no name getter: prefab names of locations and rooms read as empty");
        }
        // Without a getter, or when it throws or returns null, the name reads as an empty string.
        try { return nameGetter == null ? "" : nameGetter(ref r) ?? ""; }
        catch { return ""; }
    }
}
