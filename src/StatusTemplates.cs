/*
 * Creates status effect instances. New makes a fresh ScriptableObject with its name and the
 * DontSave flag set. Kept reuses one cached instance per name while it is alive and of the right
 * type. Copy clones an existing prefab.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Our own status effect instances.
    ///
    /// A status is identified by its name, so two instances that answer to one name are the
    /// same status.</summary>
    public static class StatusTemplates
    {
        /// <summary>A kept instance: the same one for a name while it lives. A destroyed
        /// instance, or one of another type under the same name, is replaced by a new one.</summary>
        public static T Kept<T>(string name) where T : StatusEffect
        {
            // The g != null test uses Unity's overloaded equality, so a destroyed instance still
            // in the dictionary counts as missing.
            if (kept.TryGetValue(name, out var g) && g != null)
            {
                if (g is T t) { return t; }
            }
            var f = New<T>(name);
            // Overwrites any destroyed or wrongly typed entry for this name.
            kept[name] = f;
            return f;
        }

        /// <summary>A new instance of our own with its name and hide flags set. Callers needing
        /// one instance per name belong on <see cref="Kept"/>.</summary>
        public static T New<T>(string name) where T : StatusEffect
        {
            T f = ScriptableObject.CreateInstance<T>();
            f.name = name;
            // DontSave keeps Unity from writing this runtime object out with the scene.
            f.hideFlags |= HideFlags.DontSave;
            return f;
        }

        /// <summary>A runtime working copy of a catalogue prefab.</summary>
        public static T Copy<T>(T proto) where T : StatusEffect
        {
            return (T)proto.Clone();
        }

        private static readonly Dictionary<string, StatusEffect> kept = new Dictionary<string, StatusEffect>();
    }
}
