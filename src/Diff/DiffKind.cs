namespace ZalveRio.Diff;

/// <summary>Nature d'une ligne de comparaison.</summary>
public enum DiffKind
{
    /// <summary>
    /// Rows with both lines present are Equal or Modified; the Only kinds have one side missing.
    /// </summary>
    Equal,
    Modified,
    LeftOnly,
    RightOnly
}
