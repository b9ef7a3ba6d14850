using System.IO;
using ZalveRio.Controls;
using ZalveRio.Diff;
using static ZalveRio.Tests.Helpers;

namespace ZalveRio.Tests;

/// <summary>
/// These tests drive the real main window end to end.
/// </summary>
public class MainFormTests
{
    /// <summary>The main window as the program builds it, with the key hook reachable.</summary>
    private sealed class Window : MainForm
    {
        /// <summary>
        /// Shown so the controls are created and laid out before tests read their sizes or draw
        /// them.
        /// </summary>
        public Window(string? left, string? right) : base(left, right) => Show();

        public DiffViewer Viewer => All(this).OfType<DiffViewer>().Single();
        /// <summary>
        /// Assumes the headers appear in the control tree in Side order.
        /// </summary>
        public FileHeader Header(Side side) => All(this).OfType<FileHeader>().ElementAt((int)side);
        public ToolStripItem Button(string text) =>
            All(this).OfType<ToolStrip>().Single().Items.Cast<ToolStripItem>().Single(i => i.Text == text);

        /// <summary>
        /// Calls the protected shortcut hook directly with a blank message, so no real key event or
        /// focus is needed. True means the window handled the key.
        /// </summary>
        public bool Press(Keys keys)
        {
            var message = new Message();
            return ProcessCmdKey(ref message, keys);
        }
    }

    /// <summary>
    /// Loading happens on Return in the path box, not on the text change alone.
    /// </summary>
    private static void Enter(FileHeader header, string path)
    {
        header.PathText = path;
        Raise(header.PathBox, "OnKeyDown", new KeyEventArgs(Keys.Return));
    }

    [Fact]
    public void StartsComparingTheTwoFilesGiven()
    {
        var left = WriteFile("a", "b");
        using var window = new Window(left, WriteFile("a", "c"));

        Assert.Equal(left, window.Header(Side.Left).PathText);
        Assert.Equal(new[] { "a", "b" }, window.Viewer.LeftDocument.Lines);
        Assert.Equal(DiffKind.Modified, window.Viewer.Result.Rows[1].Kind);
        // A freshly loaded file counts as unmodified.
        Assert.False(window.Header(Side.Left).SaveEnabled);
    }

    [Fact]
    public void APathTypedWithEnterIsLoadedAndCompared()
    {
        using var window = new Window(WriteFile("a", "b"), WriteFile("a", "b"));
        var third = WriteFile("a", "b", "c");

        Enter(window.Header(Side.Right), third);

        Assert.Equal(new[] { "a", "b", "c" }, window.Viewer.RightDocument.Lines);
        // Row 2 is the added "c".
        Assert.Equal(DiffKind.RightOnly, window.Viewer.Result.Rows[2].Kind);
        Assert.True(window.Button("Next difference").Enabled);
    }

    [Fact]
    public void APathThatCannotBeReadIsReportedAndChangesNothing()
    {
        using var window = new Window(WriteFile("kept"), null);
        var captions = new List<string>();
        // Closes the message box from inside its own loop, noting what it said.
        using var closer = new System.Windows.Forms.Timer { Interval = 50 };
        closer.Tick += (_, _) =>
        {
            // Copied to a list first, since closing a form changes OpenForms during the loop. The
            // test window itself is skipped.
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f is not MainForm).ToList())
            {
                captions.Add(box.Text);
                box.Close();
            }
        };
        closer.Start();

        Enter(window.Header(Side.Left), Path.Combine(Path.GetTempPath(), "missing-dir", "missing.txt"));

        // Exactly one box appeared, captioned with the window's title.
        Assert.Equal(new[] { window.Text }, captions);
        Assert.Equal(new[] { "kept" }, window.Viewer.LeftDocument.Lines);
    }

    [Fact]
    public void AnEditEnablesSaveWhichWritesTheFileAndDisablesItAgain()
    {
        var path = WriteFile("a", "b");
        using var window = new Window(path, WriteFile("a", "b"));
        var header = window.Header(Side.Left);

        // The caret starts at (0, 0), so the typed character goes before "a".
        window.Viewer.LeftPane.HandleKeyPress(new KeyPressEventArgs('x'));
        Assert.True(header.SaveEnabled);
        Assert.False(window.Header(Side.Right).SaveEnabled);
        header.Controls.OfType<Button>().Single(b => b.Text == "Save").PerformClick();

        // Lines are joined with "\n", and no trailing line ending is added.
        Assert.Equal("xa\nb", File.ReadAllText(path));
        Assert.False(header.SaveEnabled);
    }

    [Fact]
    public void AltRightAndAltLeftCopyTheCurrentDifference()
    {
        using var window = new Window(WriteFile("a", "b"), WriteFile("a", "c"));
        // A current block is needed before the copy shortcuts do anything.
        window.Viewer.GoToNextBlock();

        Assert.True(window.Press(Keys.Alt | Keys.Right));
        Assert.Equal(new[] { "a", "b" }, window.Viewer.RightDocument.Lines);
        // Undo restores both files, so the reverse copy starts from the original pair.
        window.Viewer.Undo();
        Assert.True(window.Press(Keys.Alt | Keys.Left));
        Assert.Equal(new[] { "a", "c" }, window.Viewer.LeftDocument.Lines);
        // Unhandled keys return false, so normal key processing goes on.
        Assert.False(window.Press(Keys.Alt | Keys.Up));
    }

    [Fact]
    public void ToolbarButtonsFollowTheViewersState()
    {
        // Two blocks, at rows 1 and 3.
        using var window = new Window(WriteFile("a", "b", "c", "d"), WriteFile("a", "x", "c", "y"));
        var previous = window.Button("Previous difference");
        var copy = window.Button("Copy to Right");

        // No block is current yet, so copy and previous stay off.
        Assert.False(copy.Enabled);
        Assert.False(previous.Enabled);
        window.Button("Next difference").PerformClick();
        Assert.True(copy.Enabled);
        window.Button("Next difference").PerformClick();
        Assert.True(previous.Enabled);
        // On the last block there is no next one.
        Assert.False(window.Button("Next difference").Enabled);
        // Navigation is not an edit, so Undo stays off.
        Assert.False(window.Button("Undo").Enabled);
        copy.PerformClick();
        Assert.Equal(new[] { "a", "x", "c", "d" }, window.Viewer.RightDocument.Lines);
        Assert.True(window.Button("Undo").Enabled);
        window.Button("Undo").PerformClick();
        Assert.True(window.Button("Redo").Enabled);
        window.Button("Changes only").PerformClick();
        Assert.True(window.Viewer.ChangesOnly);
    }

    [Fact]
    public void PanesColourTheRowsOfEachKindAndTheChangedWords()
    {
        using var window = new Window(WriteFile("same", "int x;", "gone"), WriteFile("same", "int y;"));
        var pane = window.Viewer.RightPane;
        // Renders the pane offscreen so single pixels can be checked.
        using var bitmap = new Bitmap(pane.Width, pane.Height);
        pane.DrawToBitmap(bitmap, new Rectangle(Point.Empty, pane.Size));
        // Row gives the vertical middle of a row, and Column the middle of a character cell.
        int Row(int row) => row * window.Viewer.LineHeight + window.Viewer.LineHeight / 2;
        float Column(int column) => pane.TextLeft + (column + 0.5f) * window.Viewer.CharWidth;

        // Near the right edge, past the text, only the row background shows.
        Assert.Equal(DiffColors.Background.ToArgb(), bitmap.GetPixel(pane.Width - 5, Row(0)).ToArgb());
        Assert.Equal(DiffColors.ModifiedBack.ToArgb(), bitmap.GetPixel(pane.Width - 5, Row(1)).ToArgb());
        // Column 4 holds the changed "y" on the right side.
        Assert.Equal(DiffColors.ModifiedInline.ToArgb(), bitmap.GetPixel((int)Column(4), Row(1) - 6).ToArgb());
        // Right row 2 stands opposite the deleted "gone", so it is filler.
        Assert.Equal(DiffColors.Filler.ToArgb(), bitmap.GetPixel(pane.Width - 5, Row(2)).ToArgb());
    }

    [Fact]
    public void AClickOnTheChangeMapScrollsThere()
    {
        // Every line differs, so all 300 rows are one change.
        using var window = new Window(WriteFile(Lines("l", 300)), WriteFile(Lines("r", 300)));
        var map = All(window.Viewer).OfType<OverviewBar>().Single();

        Raise(map, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, map.Height / 2, 0));

        // Half the bar's height should centre about row 150 of 300. The range allows for rounding.
        Assert.InRange(window.Viewer.TopRow + window.Viewer.VisibleRows / 2, 145, 155);
    }

    [Fact]
    public void TheWheelScrollsOnceItsDeltasAddUpToAClick()
    {
        using var window = new Window(WriteFile(Lines("l", 300)), null);
        // The user's wheel setting, read so the test holds for any value.
        int lines = SystemInformation.MouseWheelScrollLines;

        // -120 is one notch and scrolls that many rows. With 3 lines per notch, a row is worth 40,
        // and the two calls of -20 below add up to exactly one row.
        window.Viewer.ScrollByWheel(-120, false);
        Assert.Equal(lines, window.Viewer.TopRow);
        // Half of one line's worth of delta, twice.
        window.Viewer.ScrollByWheel(-60 / lines, false);
        Assert.Equal(lines, window.Viewer.TopRow);
        window.Viewer.ScrollByWheel(-60 / lines, false);
        Assert.Equal(lines + 1, window.Viewer.TopRow);
    }

    [Fact]
    public void ClickingAndTypingInTheDetailViewEditsThatSidesDocument()
    {
        using var window = new Window(WriteFile("a", "int x;"), WriteFile("a", "int y;"));
        var detail = All(window).OfType<LineDetailView>().Single();
        window.Viewer.GoToNextBlock();

        // Near the right edge at twice the line height, the click lands past the end of the right
        // side's line, so '!' appends there.
        Raise(detail, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, detail.Width - 5, 2 * window.Viewer.LineHeight, 0));
        Raise(detail, "OnKeyPress", new KeyPressEventArgs('!'));

        Assert.Equal(new[] { "a", "int y;!" }, window.Viewer.RightDocument.Lines);
        // Editing through the detail view also makes that side's pane active.
        Assert.Same(window.Viewer.RightPane, window.Viewer.ActivePane);
    }
}
