/*
 * Draft reports no path and no pending change, and Apply has no effect.
 */
using System.IO;

namespace PassiveTree;

public static class Draft
{
    public static string Path => null;

    public static bool Changed() => false;

    public static void Apply()
    {
    }
}
