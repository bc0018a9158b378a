// Stand-in for the host game: TextReceiver, what takes the text typed in the text-input dialog.

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}
