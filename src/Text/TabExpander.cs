namespace ZalveRio.Text;

/// <summary>
/// Converts between character columns and display columns, with a tab stop every
/// <see cref="TabSize"/> columns.
/// </summary>
public static class TabExpander
{
    public const int TabSize = 4;

    /// <summary>The line with each tab replaced by the spaces up to the next tab stop.</summary>
    public static string Expand(string line)
    {
        if (line.IndexOf('\t') < 0)
            return line;
        var builder = new System.Text.StringBuilder(line.Length + TabSize);
        foreach (char c in line)
        {
            if (c == '\t')
                builder.Append(' ', TabSize - builder.Length % TabSize);
            else
                builder.Append(c);
        }
        return builder.ToString();
    }

    /// <summary>The display column where the character at <paramref name="column"/> starts.</summary>
    public static int ToDisplay(string line, int column)
    {
        int display = 0;
        int end = Math.Min(column, line.Length);
        for (int i = 0; i < end; i++)
            display = Next(display, line[i]);
        return display;
    }

    /// <summary>
    /// The character boundary nearest to a fractional display column, clamped to the line.
    /// </summary>
    public static int FromDisplay(string line, double displayColumn)
    {
        int display = 0;
        for (int i = 0; i < line.Length; i++)
        {
            int next = Next(display, line[i]);
            // Past the middle of a character, the boundary after it is the nearer one.
            if (displayColumn < (display + next) / 2.0)
                return i;
            display = next;
        }
        return line.Length;
    }

    public static int DisplayLength(string line) => ToDisplay(line, line.Length);

    private static int Next(int display, char c) => c == '\t' ? display + TabSize - display % TabSize : display + 1;
}
