// Stand-in for the host game: Hoverable, what shows a name and a text when looked at.

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}
