// Stand-in for the UniPasteBoard clipboard plug-in: the clipboard is a string kept in memory.
public static class UniPasteBoard
{
    static string _text = string.Empty;

    public static void SetClipBoardString(string text)
    {
        _text = text;
    }

    public static string GetClipBoardString()
    {
        return _text;
    }
}
