using System;
using System.Reflection;

namespace PassiveTree;

public static class GameMethods
{
    /// <summary>
    /// DeclaredOnly limits the search to methods declared on the type itself, not inherited ones.
    /// </summary>
    const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic |
                             BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

    /// Finds the one method with that exact name, return type and parameter
    /// list, declared on that type - so a patch is not pointed at a method
    /// of the same name but different shape, or at a base class's copy.
    public static MethodInfo Exact(Type type, string name, Type[] args, Type returns)
    {
        if (type == null || args == null) return null;
        try
        {
            foreach (var c in type.GetMethods(All))
            {
                if (c.Name != name) continue;
                // A null return type matches any return type.
                if (returns != null && c.ReturnType != returns) continue;
                var p = c.GetParameters();
                if (p.Length != args.Length) continue;
                bool ok = true;
                // Parameter types must match exactly and in order; a subtype does not count.
                for (int i = 0; i < p.Length && ok; i++) ok = p[i].ParameterType == args[i];
                if (ok) return c;
            }
        }
        catch (Exception e) { LogOnce.Say("[Патчи]", "поиск " + type.Name + "." + name + ": " + e.Message, true); }
        return null;
    }
}
