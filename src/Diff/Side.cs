namespace ZalveRio.Diff;

/// <summary>Côté d'un document : gauche ou droit.</summary>
public enum Side
{
    /// <summary>
    /// Selects which document, pane and line in a row a call refers to.
    /// </summary>
    Left,
    Right
}
