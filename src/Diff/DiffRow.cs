namespace ZalveRio.Diff;

/// <summary>
/// One row of the panes. A row missing on one side still carries that side's line where the
/// missing line would be inserted.
/// </summary>
public readonly record struct DiffRow(DiffKind Kind, int LeftLine, int RightLine)
{
    public bool HasLeft => Kind != DiffKind.RightOnly;
    public bool HasRight => Kind != DiffKind.LeftOnly;

    public bool Has(Side side) => side == Side.Left ? HasLeft : HasRight;

    public int Line(Side side) => side == Side.Left ? LeftLine : RightLine;
}
