// Stand-in for the host game: Interactable, what can be used (E) or given an item.

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}
