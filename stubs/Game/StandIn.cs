// Stand-in for the host game: a small helper of the stand-in itself, which reads the item fields the other half of the stand-in declares by name.
using System.Reflection;
using UnityEngine;

internal static class StandIn
{
    internal static object Get(object obj, string field)
    {
        if (obj == null) return null;
        FieldInfo f = obj.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        return f?.GetValue(obj);
    }

    internal static string ItemName(object itemData) => Get(Get(itemData, "m_shared"), "m_name") as string;

    internal static string PrefabName(object itemData) => (Get(itemData, "m_dropPrefab") as GameObject)?.name ?? "";
}
