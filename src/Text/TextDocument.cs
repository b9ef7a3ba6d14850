using System.IO;

namespace ZalveRio.Text;

/// <summary>
/// The lines of one side, never fewer than one, with their undo and redo history. Consecutive
/// edits merge into one undo step until <see cref="BreakUndoMerge"/>.
/// </summary>
public class TextDocument
{
    private List<string> lines = [""];
    private readonly List<UndoStep> undoSteps = [];
    private readonly List<UndoStep> redoSteps = [];
    private bool mergeOpen;
    /// <summary>The line ending of the loaded file, which Save and GetText write between lines.</summary>
    private string lineEnding = Environment.NewLine;

    public IReadOnlyList<string> Lines => lines;
    public int LineCount => lines.Count;
    public TextPosition EndPosition => new(lines.Count - 1, lines[^1].Length);

    /// <summary>True while there are edits that were not saved.</summary>
    public bool IsModified { get; private set; }

    /// <summary>Raised after every change of the text: an edit, an undo, a redo or a load.</summary>
    public event EventHandler? Changed;
    /// <summary>Raised when an edit pushes a new undo step, not when it merges into the last one.</summary>
    public event EventHandler? UndoStepAdded;
    public event EventHandler? HistoryCleared;

    public TextPosition Clamp(TextPosition position)
    {
        int line = Math.Clamp(position.Line, 0, lines.Count - 1);
        return new TextPosition(line, Math.Clamp(position.Column, 0, lines[line].Length));
    }

    public string GetText(TextPosition start, TextPosition end)
    {
        var parts = lines.GetRange(start.Line, end.Line - start.Line + 1);
        // The end is cut first, so that on a single line the start column still counts from 0.
        parts[^1] = parts[^1][..end.Column];
        parts[0] = parts[0][start.Column..];
        return string.Join(lineEnding, parts);
    }

    /// <summary>
    /// Replaces the text between two positions; <paramref name="text"/> may hold \n, \r\n or \r.
    /// Returns the position after the inserted text. Undoing it puts the caret back at
    /// <paramref name="caretBefore"/>.
    /// </summary>
    public TextPosition Replace(TextPosition start, TextPosition end, string text, TextPosition caretBefore)
    {
        var inserted = SplitLines(text);
        int lastLength = inserted[^1].Length;
        var after = new TextPosition(start.Line + inserted.Length - 1,
            inserted.Length == 1 ? start.Column + lastLength : lastLength);
        inserted[0] = lines[start.Line][..start.Column] + inserted[0];
        inserted[^1] += lines[end.Line][end.Column..];
        Apply(start.Line, end.Line - start.Line + 1, inserted, caretBefore, after, true);
        return after;
    }

    /// <summary>
    /// Replaces <paramref name="count"/> whole lines from <paramref name="line"/>, which may be
    /// LineCount to append, as an undo step of its own.
    /// </summary>
    public void ReplaceLines(int line, int count, IEnumerable<string> newLines)
    {
        string[] inserted = [.. newLines];
        // Removing every line leaves the one empty line of an empty document.
        if (count == lines.Count && inserted.Length == 0)
            inserted = [""];
        var position = new TextPosition(line, 0);
        mergeOpen = false;
        Apply(line, count, inserted, position, position, false);
    }

    /// <summary>Takes back the last undo step; returns the caret to show, or null when there is none.</summary>
    public TextPosition? Undo() => MoveStep(undoSteps, redoSteps, true);

    /// <summary>Makes the last undone step again; returns the caret to show, or null when there is none.</summary>
    public TextPosition? Redo() => MoveStep(redoSteps, undoSteps, false);

    public void ClearRedo() => redoSteps.Clear();

    /// <summary>Makes the next edit start a new undo step.</summary>
    public void BreakUndoMerge() => mergeOpen = false;

    /// <summary>Reads a file, keeping its line ending for <see cref="Save"/>, and clears the history.</summary>
    public void Load(string path)
    {
        var text = File.ReadAllText(path);
        int end = text.IndexOfAny(['\r', '\n']);
        lineEnding = end < 0 ? Environment.NewLine
            : text[end] == '\n' ? "\n"
            : end + 1 < text.Length && text[end + 1] == '\n' ? "\r\n" : "\r";
        lines = [.. SplitLines(text)];
        undoSteps.Clear();
        redoSteps.Clear();
        mergeOpen = false;
        IsModified = false;
        HistoryCleared?.Invoke(this, EventArgs.Empty);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Save(string path)
    {
        File.WriteAllText(path, string.Join(lineEnding, lines));
        IsModified = false;
    }

    private static string[] SplitLines(string text) => text.Replace("\r\n", "\n").Split('\n', '\r');

    private void Apply(int line, int count, string[] inserted, TextPosition before, TextPosition after, bool merge)
    {
        var removed = lines.GetRange(line, count).ToArray();
        Swap(line, removed, inserted);
        redoSteps.Clear();
        bool newStep = !mergeOpen || undoSteps.Count == 0;
        if (newStep)
            undoSteps.Add(new UndoStep(before));
        undoSteps[^1].Edits.Add((line, removed, inserted));
        undoSteps[^1].CaretAfter = after;
        mergeOpen = merge;
        IsModified = true;
        // Raised before Changed, so that whoever follows Changed already sees the new step.
        if (newStep)
            UndoStepAdded?.Invoke(this, EventArgs.Empty);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Puts <paramref name="replacement"/> where the lines <paramref name="current"/> stand.</summary>
    private void Swap(int line, string[] current, string[] replacement)
    {
        lines.RemoveRange(line, current.Length);
        lines.InsertRange(line, replacement);
    }

    /// <summary>Moves the last step of one history to the other, taking it back or making it again.</summary>
    private TextPosition? MoveStep(List<UndoStep> from, List<UndoStep> to, bool undo)
    {
        if (from.Count == 0)
            return null;
        var step = from[^1];
        from.RemoveAt(from.Count - 1);
        to.Add(step);
        // Undone edits are taken back last first.
        foreach (var (line, removed, inserted) in undo ? Enumerable.Reverse(step.Edits) : step.Edits)
            Swap(line, undo ? inserted : removed, undo ? removed : inserted);
        mergeOpen = false;
        IsModified = true;
        Changed?.Invoke(this, EventArgs.Empty);
        return undo ? step.CaretBefore : step.CaretAfter;
    }

    /// <summary>One undo step: the edits it merged, in the order they were made.</summary>
    private sealed class UndoStep(TextPosition caretBefore)
    {
        public List<(int Line, string[] Removed, string[] Inserted)> Edits { get; } = [];
        public TextPosition CaretBefore { get; } = caretBefore;
        public TextPosition CaretAfter { get; set; }
    }
}
