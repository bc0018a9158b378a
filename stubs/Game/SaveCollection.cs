// Stand-in for the host game: SaveCollection, the set of save files and their backups.
using System.Collections.Generic;

public class SaveCollection
{
    private void KeepOnlyNewest(ref List<string> allFiles) { }
}
