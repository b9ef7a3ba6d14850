/*
 * Tests drive a two-pane diff viewer end to end. Each test writes line arrays to files through the
 * static helpers, loads them into the left and right documents, and then exercises block
 * navigation, the changes-only view, copying across sides, typing in a pane, and the shared undo
 * history. Assertions check the document lines and the recomputed diff result afterwards.
 */
using ZalveRio.Controls;
using ZalveRio.Diff;
using ZalveRio.Text;
using static ZalveRio.Tests.Helpers;

namespace ZalveRio.Tests;

public class ViewerTests
{
    /// <summary>
    /// Loads the left document before the right one, each from its own file.
    /// </summary>
    private static DiffViewer Viewer(string[] left, string[] right)
    {
        var viewer = new DiffViewer();
        viewer.LeftDocument.Load(WriteFile(left));
        viewer.RightDocument.Load(WriteFile(right));
        return viewer;
    }

    /// <summary>
    /// Clones the array so callers can reuse the original, for example With(left, 2, "x") alters
    /// only index 2 of a copy.
    /// </summary>
    private static string[] With(string[] lines, int index, string line)
    {
        var copy = (string[])lines.Clone();
        copy[index] = line;
        return copy;
    }

    [Fact]
    public void NextAndPreviousDifferenceMoveTheCaretFromBlockToBlock()
    {
        var left = Lines("l", 10);
        // Lines differ only at rows 2 and 7, giving blocks 0 and 1.
        var viewer = Viewer(left, With(With(left, 2, "x"), 7, "y"));

        Assert.False(viewer.CanGoToPreviousBlock);
        viewer.GoToNextBlock();
        Assert.Equal(0, viewer.CurrentBlock);
        viewer.GoToNextBlock();
        Assert.Equal(1, viewer.CurrentBlock);
        // Moving to block 1 puts the left caret at column 0 of row 7, the block's first row.
        Assert.Equal(new TextPosition(7, 0), viewer.LeftPane.Caret);
        Assert.False(viewer.CanGoToNextBlock);
        viewer.GoToPreviousBlock();
        Assert.Equal(0, viewer.CurrentBlock);
        // Going back selects row 2, where block 0 starts.
        Assert.Equal(2, viewer.SelectedRow);
    }

    [Fact]
    public void ChangesOnlyShowsTheBlocksWithTheirContextAndMarksTheGaps()
    {
        var left = Lines("l", 20);
        var viewer = Viewer(left, With(With(left, 2, "x"), 12, "y"));

        viewer.ChangesOnly = true;

        // Changes at rows 2 and 12 are each shown with three rows of context, clipped at the top:
        // 2-3 becomes 0, so rows 0 to 5 show, and 12±3 gives rows 9 to 15.
        Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 9, 10, 11, 12, 13, 14, 15 },
            Enumerable.Range(0, viewer.ViewRowCount).Select(viewer.DiffRowAt));
        Assert.False(viewer.HasGapBefore(0));
        // View row 6 shows diff row 9, the first row after hidden rows 6 to 8, while rows 16 to 19
        // leave a gap at the end.
        Assert.True(viewer.HasGapBefore(6));
        Assert.False(viewer.HasGapBefore(7));
        Assert.True(viewer.HasGapAtEnd);
        // A hidden row stands where the next shown one does.
        Assert.False(viewer.IsShown(7));
        // Hidden diff row 7 maps to view row 6, which holds diff row 9.
        Assert.Equal(6, viewer.ViewRowOf(7));
        viewer.ChangesOnly = false;
        Assert.Equal(20, viewer.ViewRowCount);
    }

    [Fact]
    public void CopyToOtherSideInsertsAndDeletesTheLinesOfTheCurrentBlock()
    {
        var viewer = Viewer(["a", "b", "c"], ["a", "c", "d"]);

        viewer.GoToNextBlock();
        // Block 0 is "b", present only on the left, so copying left inserts it into the right
        // document.
        viewer.CopyToOtherSide(Side.Left);
        Assert.Equal(new[] { "a", "b", "c", "d" }, viewer.RightDocument.Lines);
        viewer.GoToNextBlock();
        // Block 1 is "d", present only on the right, so copying the empty left side deletes it.
        viewer.CopyToOtherSide(Side.Left);
        Assert.Equal(new[] { "a", "b", "c" }, viewer.RightDocument.Lines);
        Assert.Empty(viewer.Result.Blocks);
        Assert.False(viewer.CanCopy);
    }

    [Fact]
    public void CopyToOtherSideTakesTheSelectedLinesOverTheCurrentBlock()
    {
        var viewer = Viewer(["a", "b", "c", "d"], ["A", "B", "C", "D"]);

        viewer.SetActivePane(viewer.RightPane);
        viewer.RightPane.MoveCaret(new TextPosition(1, 0), false);
        // The selection ends at column 0 of row 3, so only rows 1 and 2 are copied and "D" stays
        // "d".
        viewer.RightPane.MoveCaret(new TextPosition(3, 0), true);
        viewer.CopyToOtherSide(Side.Right);

        Assert.Equal(new[] { "a", "B", "C", "d" }, viewer.LeftDocument.Lines);
    }

    [Fact]
    public void TypingInAPaneEditsItsDocumentAndTheDiffFollows()
    {
        var viewer = Viewer(["\tif (a)", "end"], ["\tif (a)", "\tb;", "end"]);
        var pane = viewer.LeftPane;

        // Column 7 is the end of "\tif (a)"; Enter then starts a new line carrying the leading
        // tab.
        pane.MoveCaret(new TextPosition(0, 7), false);
        pane.HandleKeyDown(new KeyEventArgs(Keys.Enter));
        pane.HandleKeyPress(new KeyPressEventArgs('b'));
        pane.HandleKeyPress(new KeyPressEventArgs(';'));

        Assert.Equal(new[] { "\tif (a)", "\tb;", "end" }, viewer.LeftDocument.Lines);
        Assert.Empty(viewer.Result.Blocks);
        pane.HandleKeyPress(new KeyPressEventArgs(' '));
        pane.HandleKeyPress(new KeyPressEventArgs('c'));
        // Ctrl+Back removes the word "c" and keeps the space before it.
        pane.HandleKeyDown(new KeyEventArgs(Keys.Control | Keys.Back));
        Assert.Equal("\tb; ", viewer.LeftDocument.Lines[1]);
        // Shift+Home selects back only to just after the leading tab, so Delete leaves "\t".
        pane.HandleKeyDown(new KeyEventArgs(Keys.Shift | Keys.Home));
        pane.HandleKeyDown(new KeyEventArgs(Keys.Delete));
        Assert.Equal(new[] { "\tif (a)", "\t", "end" }, viewer.LeftDocument.Lines);
    }

    [Fact]
    public void UndoAndRedoFollowTheOrderOfTheEditsAcrossBothSides()
    {
        var viewer = Viewer(["a"], ["a"]);

        viewer.LeftPane.HandleKeyPress(new KeyPressEventArgs('1'));
        viewer.RightPane.HandleKeyPress(new KeyPressEventArgs('2'));
        viewer.LeftPane.HandleKeyPress(new KeyPressEventArgs('3'));

        viewer.Undo();
        Assert.Equal(("1a", "2a"), (viewer.LeftDocument.Lines[0], viewer.RightDocument.Lines[0]));
        // Undo walks one history in edit order across both panes, and undoing the "2" makes the
        // right pane active.
        viewer.Undo();
        Assert.Equal(("1a", "a"), (viewer.LeftDocument.Lines[0], viewer.RightDocument.Lines[0]));
        Assert.Same(viewer.RightPane, viewer.ActivePane);
        viewer.Redo();
        Assert.Equal(("1a", "2a"), (viewer.LeftDocument.Lines[0], viewer.RightDocument.Lines[0]));
        // A new edit drops what is left to redo, on both sides.
        viewer.RightPane.HandleKeyPress(new KeyPressEventArgs('4'));
        Assert.False(viewer.CanRedo);
        // Nothing is left to redo, so the left line stays "1a".
        viewer.Redo();
        Assert.Equal("1a", viewer.LeftDocument.Lines[0]);
        viewer.Undo();
        viewer.Undo();
        // The three undos remove "4", "2" and "1" in that order.
        viewer.Undo();
        Assert.Equal(("a", "a"), (viewer.LeftDocument.Lines[0], viewer.RightDocument.Lines[0]));
        Assert.False(viewer.CanUndo);
    }

    [Fact]
    public void LoadingAFileForgetsThatSidesUndoSteps()
    {
        var viewer = Viewer(["a"], ["a"]);
        viewer.LeftPane.HandleKeyPress(new KeyPressEventArgs('1'));
        viewer.RightPane.HandleKeyPress(new KeyPressEventArgs('2'));

        viewer.RightDocument.Load(WriteFile("b"));
        // Loading the right file dropped the right side's "2", so the one remaining undo reverts
        // the left "1".
        viewer.Undo();

        Assert.Equal("a", viewer.LeftDocument.Lines[0]);
        Assert.False(viewer.CanUndo);
    }
}
