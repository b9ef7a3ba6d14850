using System.IO;
using ZalveRio.Text;

namespace ZalveRio.Tests;

public class TextTests
{
    /// <summary>
    /// A new document holds one empty line, which this replaces.
    /// </summary>
    private static TextDocument Document(params string[] lines)
    {
        var document = new TextDocument();
        document.ReplaceLines(0, 1, lines);
        return document;
    }

    [Fact]
    public void ReplaceSplitsEveryLineEndingAndGetTextJoinsTheLines()
    {
        var document = new TextDocument();

        // "\r\n", "\r" and "\n" each end a line. The result is the position after the inserted
        // text, (3, 4).
        var end = document.Replace(new(0, 0), new(0, 0), "one\r\ntwo\rthree\nfour", new(0, 0));
        var inner = document.Replace(new(1, 1), new(2, 2), "X", end);

        Assert.Equal(new TextPosition(3, 4), end);
        Assert.Equal(new TextPosition(1, 2), inner);
        Assert.Equal(new[] { "one", "tXree", "four" }, document.Lines);
        // Lines are joined with Environment.NewLine, and the end column is exclusive.
        Assert.Equal("ne" + Environment.NewLine + "tX", document.GetText(new(0, 1), new(1, 2)));
        Assert.Equal("Xr", document.GetText(new(1, 1), new(1, 3)));
    }

    [Fact]
    public void ConsecutiveEditsMergeIntoOneUndoStepUntilTheMergeIsBroken()
    {
        var document = new TextDocument();
        int steps = 0;
        document.UndoStepAdded += (_, _) => steps++;

        document.Replace(new(0, 0), new(0, 0), "a", new(0, 0));
        document.Replace(new(0, 1), new(0, 1), "b", new(0, 1));
        // Without this, "c" would join the "ab" step as well.
        document.BreakUndoMerge();
        document.Replace(new(0, 2), new(0, 2), "c", new(0, 2));

        Assert.Equal(2, steps);
        // Undo returns the caret position recorded before the step, and null once there is nothing
        // left to undo.
        Assert.Equal(new TextPosition(0, 2), document.Undo());
        Assert.Equal("ab", document.Lines[0]);
        Assert.Equal(new TextPosition(0, 0), document.Undo());
        Assert.Equal("", document.Lines[0]);
        Assert.Null(document.Undo());
    }

    [Fact]
    public void RedoGivesThePositionAfterTheStepAndANewEditDropsIt()
    {
        var document = Document("abc");
        document.Replace(new(0, 1), new(0, 2), "XY", new(0, 2));
        document.Replace(new(0, 3), new(0, 3), "Z", new(0, 3));
        document.Undo();

        // Redo returns the position after the step: (0, 4), just past Z.
        Assert.Equal(new TextPosition(0, 4), document.Redo());
        Assert.Equal("aXYZc", document.Lines[0]);
        Assert.Null(document.Redo());
        document.Undo();
        // Any new edit empties the redo list.
        document.Replace(new(0, 0), new(0, 0), "-", new(0, 0));
        Assert.Null(document.Redo());
    }

    [Fact]
    public void ReplaceLinesAppendsDeletesAndIsUndoneAsOneStep()
    {
        var document = Document("a", "b");

        // A line index equal to the line count appends.
        document.ReplaceLines(2, 0, ["c", "d"]);
        Assert.Equal(new[] { "a", "b", "c", "d" }, document.Lines);
        // Removing every line still leaves one empty line.
        document.ReplaceLines(0, 4, []);
        Assert.Equal(new[] { "" }, document.Lines);

        Assert.Equal(new TextPosition(0, 0), document.Undo());
        Assert.Equal(new[] { "a", "b", "c", "d" }, document.Lines);
        // Each ReplaceLines call is its own step, never merged.
        document.Undo();
        Assert.Equal(new[] { "a", "b" }, document.Lines);
    }

    [Fact]
    public void LoadClearsTheHistoryAndSaveKeepsTheFilesLineEnding()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "one\r\ntwo\r\n");
        var document = Document("old");
        document.Replace(new(0, 0), new(0, 0), "x", new(0, 0));
        bool cleared = false;
        document.HistoryCleared += (_, _) => cleared = true;

        document.Load(path);
        Assert.True(cleared);
        Assert.False(document.IsModified);
        Assert.Null(document.Undo());
        // A trailing line ending yields a final empty line.
        Assert.Equal(new[] { "one", "two", "" }, document.Lines);

        document.Replace(new(1, 3), new(1, 3), "\nthree", new(1, 3));
        Assert.True(document.IsModified);
        document.Save(path);
        Assert.False(document.IsModified);
        // The "\n" typed in is saved with the file's own "\r\n".
        Assert.Equal("one\r\ntwo\r\nthree\r\n", File.ReadAllText(path));
        File.Delete(path);
    }

    [Fact]
    public void LoadOfAMissingFileChangesNothing()
    {
        var document = Document("kept");

        // A failed load throws, and the lines and undo history stay as they were.
        Assert.ThrowsAny<IOException>(() => document.Load(Path.Combine(Path.GetTempPath(), "no-such-dir", "none.txt")));
        Assert.Equal(new[] { "kept" }, document.Lines);
        Assert.NotNull(document.Undo());
    }

    [Fact]
    public void TabExpanderMovesTabsToTheNextStopOfFour()
    {
        // "a" is at column 0, the tab runs to 4, "bc" fills 4 and 5, the next tab runs to 8, and
        // "d" is at 8, giving length 9.
        Assert.Equal("a   bc  d", TabExpander.Expand("a\tbc\td"));
        Assert.Equal(4, TabExpander.ToDisplay("a\tbc\td", 2));
        Assert.Equal(9, TabExpander.DisplayLength("a\tbc\td"));
        // The tab spans display columns 1 to 4: the nearer boundary wins, clamped to the line.
        Assert.Equal(1, TabExpander.FromDisplay("a\tb", 2.4));
        Assert.Equal(2, TabExpander.FromDisplay("a\tb", 2.6));
        // Positions before the line clamp to 0, and positions past its end clamp to its length, 3.
        Assert.Equal(0, TabExpander.FromDisplay("a\tb", -3));
        Assert.Equal(3, TabExpander.FromDisplay("a\tb", 40));
    }
}
