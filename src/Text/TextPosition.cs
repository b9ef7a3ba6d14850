namespace ZalveRio.Text;

/// <summary>A place in a document, ordered by line then column.</summary>
public readonly record struct TextPosition(int Line, int Column)
{
    public static TextPosition Min(TextPosition a, TextPosition b) => IsBefore(b, a) ? b : a;

    public static TextPosition Max(TextPosition a, TextPosition b) => IsBefore(b, a) ? a : b;

    private static bool IsBefore(TextPosition a, TextPosition b) =>
        a.Line < b.Line || (a.Line == b.Line && a.Column < b.Column);
}
