// Stand-in for the host game: FileHelpers, SaveSystem and SaveDataType, where saved characters and worlds are kept.
public static class FileHelpers
{
    public enum FileSource { Local, Cloud, Legacy }
}

public enum SaveDataType { World, Character }

public static class SaveSystem
{
    public static void InvalidateCache(SaveDataType dataType) { }
}
