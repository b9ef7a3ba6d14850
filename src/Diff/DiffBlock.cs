namespace ZalveRio.Diff;

/// <summary>
/// A run of changed rows, StartRow to EndRow exclusive, and the lines it covers on each side.
/// </summary>
public readonly record struct DiffBlock(int StartRow, int EndRow, int LeftStart, int LeftCount, int RightStart, int RightCount)
{
    public int Start(Side side) => side == Side.Left ? LeftStart : RightStart;
}
