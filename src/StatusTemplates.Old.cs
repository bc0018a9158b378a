using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Делаем статус прямо в статус-системе.
///
/// Ключ поля - имя объекта. В статус-системе статусы сравнивают именно по
/// имени.
/// </summary>
public static class StatusTemplates
{
    static readonly Dictionary<string, StatusEffect> kept = new();

    /// <summary>
    /// Статус, который хранится здесь и переиспользуется: на одно имя
    /// создается строго один объект, пока он жив и подходит по типу.
    /// </summary>
    public static T Kept<T>(string name) where T : StatusEffect
    {
        // Entries that Unity has destroyed, or that hold another subtype, fail this test. A new
        // object then replaces the entry under the same name.
        if (kept.TryGetValue(name, out var v) && v != null && v is T t)
            return t;

        var fresh = New<T>(name);
        kept[name] = fresh;
        return fresh;
    }

    /// <summary>Новый статус с заданным именем.</summary>
    public static T New<T>(string name) where T : StatusEffect
    {
        // HideAndDontSave keeps the object out of saved scenes and out of scene unloads, so it
        // lives until it is destroyed explicitly.
        var t = ScriptableObject.CreateInstance<T>();
        t.name = name;
        t.hideFlags |= HideFlags.HideAndDontSave; // за призрачный статус расплаты нет
        return t;
    }

    /// <summary>
    /// Копия готового статуса через его собственный Clone.
    /// </summary>
    public static T Copy<T>(T proto) where T : StatusEffect => (T)proto.Clone();
}
