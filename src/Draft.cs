/*
 * Answers every draft query with a constant: no path, never changed, and an Apply that returns at
 * once.
 */
using System.IO;

namespace PassiveTree
{
    // No draft file is used: Path is null, nothing is ever changed, and
    // Apply does nothing.
    public static class Draft
    {
        // Null: there is no draft file.
        public static string Path { get { return null; } }
        public static bool Changed() { return false; }
        public static void Apply() { }
    }
}
