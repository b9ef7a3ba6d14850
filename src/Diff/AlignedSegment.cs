namespace ZalveRio.Diff;

/// <summary>
/// A piece of an aligned line: its text, the blank columns that follow it so both sides stay in
/// step, and whether it differs from the other side.
/// </summary>
public sealed record AlignedSegment(string Text, int Padding = 0, bool Changed = false)
{
    /// <summary>Columns taken on screen: the text and its padding.</summary>
    public int Width => Text.Length + Padding;
}
