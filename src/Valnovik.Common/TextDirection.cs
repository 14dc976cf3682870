namespace Valnovik.Common;

public static class TextDirection
{
    // The text's first letter decides: Hebrew, Arabic and the scripts between them, and their
    // presentation forms, read right to left. Digits, spaces and marks don't count.
    public static bool IsRightToLeft(string? text)
    {
        foreach (var c in text ?? "")
        {
            if (char.IsLetter(c))
            {
                return c is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFF';
            }
        }
        return false;
    }
}
