namespace ZalveRio.Diff;

/// <summary>A run of characters in one line: Length characters from Start, End exclusive.</summary>
public readonly record struct CharRange(int Start, int Length)
{
    public int End => Start + Length;
}
