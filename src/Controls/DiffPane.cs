/*
 * A WinForms control that draws one side of a side-by-side diff and lets the user edit that side's
 * document. It holds a caret and a selection anchor as text positions. Keyboard, mouse and
 * clipboard handlers turn input into new positions or text replacements, and each path ends by
 * scrolling the shared viewer, repainting, placing the system caret and notifying the viewer.
 * Layout comes from the viewer: document lines map to diff rows, and diff rows map to view rows,
 * so rows the viewer hides are skipped both when painting and when moving the caret vertically.
 * The native caret exists only while the pane has focus.
 */
using ZalveRio.Diff;
using ZalveRio.Text;

namespace ZalveRio.Controls;

public class DiffPane : ScaledControl
{
    /// <summary>
    /// NoPrefix keeps '&amp;' literal, and NoPadding makes drawn text start exactly at TextLeft so
    /// it lines up with the ColumnX arithmetic used for selection and caret.
    /// </summary>
    private const TextFormatFlags TextFlags = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding |
        TextFormatFlags.SingleLine | TextFormatFlags.PreserveGraphicsClipping;

    /// <summary>
    /// Supplies the diff result, scroll position, font metrics and row mapping; scrolling through
    /// it moves the view that this pane paints.
    /// </summary>
    private readonly DiffViewer viewer;
    /// <summary>
    /// The caret is the moving end of the selection and anchor the fixed end; when they are equal
    /// there is no selection.
    /// </summary>
    private TextPosition caret;
    private TextPosition anchor;

    /// <summary>Goal column for vertical movement, preserved across short lines.</summary>
    private int desiredColumn = -1;
    /// <summary>
    /// True only between a single left click and the mouse-up or loss of capture that ends the
    /// drag.
    /// </summary>
    private bool dragging;
    /// <summary>
    /// Tracks whether the system caret has been created, so UpdateCaretPosition never moves a caret
    /// this pane does not own.
    /// </summary>
    private bool hasNativeCaret;
    private readonly ContextMenuStrip blockMenu;
    /// <summary>
    /// Fires every 50 ms during a drag while the pointer is above or below the pane, so scrolling
    /// continues without mouse movement.
    /// </summary>
    private readonly System.Windows.Forms.Timer dragScrollTimer;

    public DiffPane(DiffViewer viewer, Side side, TextDocument document)
    {
        this.viewer = viewer;
        Side = side;
        Document = document;
        // UserPaint with AllPaintingInWmPaint and double buffering lets OnPaint draw everything
        // without flicker. Selectable lets the pane take keyboard focus, and ResizeRedraw is
        // needed because the number of painted rows depends on the height.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Selectable |
            ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Cursor = Cursors.IBeam;
        Font = viewer.TextFont;
        BackColor = DiffColors.Background;
        blockMenu = new ContextMenuStrip();
        // The label and direction follow the side. ShortcutKeyDisplayString only shows text; this
        // pane's OnKeyDown returns early on Alt, so it never acts on those keys itself.
        if (side == Side.Left)
            blockMenu.Items.Add(new ToolStripMenuItem("Copy to Right", null, (_, _) => viewer.CopyToOtherSide(Side.Left))
                { ShortcutKeyDisplayString = "Alt+Right" });
        else
            blockMenu.Items.Add(new ToolStripMenuItem("Copy to Left", null, (_, _) => viewer.CopyToOtherSide(Side.Right))
                { ShortcutKeyDisplayString = "Alt+Left" });
        dragScrollTimer = new System.Windows.Forms.Timer { Interval = 50 };
        dragScrollTimer.Tick += DragScrollTimer_Tick;
    }

    /// <summary>
    /// The menu and timer are owned by this pane alone, so they are disposed here together with it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            blockMenu.Dispose();
            dragScrollTimer.Dispose();
        }
        base.Dispose(disposing);
    }

    public Side Side { get; }
    public TextDocument Document { get; }
    public TextPosition Caret => caret;
    public bool HasSelection => caret != anchor;
    /// <summary>
    /// Maps the caret's document line to its diff row index for this side.
    /// </summary>
    public int CaretRow => viewer.Result.RowOfLine(Side, caret.Line);
    public TextPosition SelectionStart => TextPosition.Min(caret, anchor);
    public TextPosition SelectionEnd => TextPosition.Max(caret, anchor);

    // --- caret and view -----------------------------------------------

    private int LineNumberDigits => Math.Max(3, Document.LineCount.ToString().Length);
    /// <summary>
    /// At least three digits are reserved. For example, with 12345 lines and a CharWidth of 8 at 96
    /// DPI, the width is 10 + ceil(5 × 8) = 50 pixels.
    /// </summary>
    private int GutterWidth => LogicalToDeviceUnits(10) + (int)Math.Ceiling(LineNumberDigits * viewer.CharWidth);
    public int TextLeft => GutterWidth + LogicalToDeviceUnits(4);

    /// <summary>
    /// Every caret move goes through here: clamp, set the anchor, break undo merging so later
    /// typing starts a new undo step, then scroll, repaint and place the caret. Scrolling must come
    /// before UpdateCaretPosition, because the caret's pixel position depends on TopRow and
    /// LeftColumn.
    /// </summary>
    public void MoveCaret(TextPosition position, bool extendSelection)
    {
        caret = Document.Clamp(position);
        if (!extendSelection)
            anchor = caret;
        Document.BreakUndoMerge();
        EnsureCaretVisible();
        Invalidate();
        UpdateCaretPosition();
        viewer.OnCaretMoved(this);
    }

    public void SelectAll()
    {
        // The anchor is set first, and the extend flag in MoveCaret then leaves it in place at the
        // document start.
        anchor = new TextPosition(0, 0);
        MoveCaret(Document.EndPosition, true);
    }

    /// <summary>
    /// Only clamps both ends; it does not scroll, repaint or notify the viewer, so the caller must
    /// do that.
    /// </summary>
    internal void ClampCaret()
    {
        caret = Document.Clamp(caret);
        anchor = Document.Clamp(anchor);
    }

    private void EnsureCaretVisible()
    {
        viewer.EnsureRowVisible(CaretRow);
        // The column is converted to display units, because horizontal scrolling counts
        // tab-expanded columns.
        viewer.EnsureColumnVisible(TabExpander.ToDisplay(Document.Lines[caret.Line], caret.Column));
    }

    internal void UpdateCaretPosition()
    {
        if (!hasNativeCaret)
            return;
        var viewRow = viewer.ViewRowOf(CaretRow) - viewer.TopRow;
        // One extra row past VisibleRows is allowed for a partly shown last row. Outside that
        // range the caret is parked off-screen rather than destroyed.
        if (viewRow < 0 || viewRow >= viewer.VisibleRows + 1)
        {
            NativeCaret.Move(new Point(-100, -100));
            return;
        }
        NativeCaret.Move(new Point((int)ColumnX(Document.Lines[caret.Line], caret.Column), viewRow * viewer.LineHeight));
    }

    /// <summary>
    /// Gives the pixel x of a character column. For example, display column 12 with LeftColumn 4,
    /// CharWidth 8 and TextLeft 40 gives 40 + 8 × 8 = 104.
    /// </summary>
    private float ColumnX(string line, int column)
        => TextLeft + (TabExpander.ToDisplay(line, column) - viewer.LeftColumn) * viewer.CharWidth;

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        // The caret is 2 logical pixels wide and one line tall, created on focus and destroyed on
        // focus loss.
        NativeCaret.Create(this, LogicalToDeviceUnits(2), viewer.LineHeight);
        hasNativeCaret = true;
        UpdateCaretPosition();
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        hasNativeCaret = false;
        NativeCaret.Destroy();
        Invalidate();
    }

    // --- editing -------------------------------------------------------

    private void InsertText(string text)
    {
        // Replaces the selection with text, so empty text deletes it. Collapsing to the start
        // first means the pane holds a position that still exists after the removal while Replace
        // runs. Replace receives the pre-edit caret and returns the position after the inserted
        // text, which becomes both caret and anchor.
        var start = SelectionStart;
        var end = SelectionEnd;
        var beforeCaret = caret;
        caret = anchor = start;
        var inserted = Document.Replace(start, end, text, beforeCaret);
        caret = anchor = inserted;
        // An edit ends any vertical-motion goal column.
        desiredColumn = -1;
        EnsureCaretVisible();
        Invalidate();
        UpdateCaretPosition();
        viewer.OnCaretMoved(this);
    }

    private void DeleteSelection()
    {
        if (HasSelection)
            InsertText("");
    }

    private void Backspace(bool word)
    {
        if (HasSelection)
        {
            DeleteSelection();
            return;
        }
        // At the document start there is nothing to delete.
        if (caret == new TextPosition(0, 0))
            return;
        anchor = word ? WordLeft(caret) : CharLeft(caret);
        InsertText("");
    }

    private void Delete(bool word)
    {
        if (HasSelection)
        {
            DeleteSelection();
            return;
        }
        // At the document end there is nothing to delete.
        if (caret == Document.EndPosition)
            return;
        anchor = word ? WordRight(caret) : CharRight(caret);
        InsertText("");
    }

    private void NewLine()
    {
        var line = Document.Lines[caret.Line];
        int indent = 0;
        // Copies leading spaces and tabs, but never past the caret. For the line "\t  foo", caret
        // column 5 copies "\t  " while caret column 1 copies only "\t".
        while (indent < line.Length && indent < caret.Column && (line[indent] == ' ' || line[indent] == '\t'))
            indent++;
        InsertText("\n" + line[..indent]);
    }

    private void Undo()
    {
        viewer.Undo();
    }

    private void Redo()
    {
        viewer.Redo();
    }

    /// <summary>
    /// Returns whether the clipboard write succeeded, so Cut deletes only text that was really
    /// copied.
    /// </summary>
    public bool Copy()
    {
        if (!HasSelection)
            return false;
        try
        {
            Clipboard.SetText(Document.GetText(SelectionStart, SelectionEnd));
            return true;
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            return false;
        }
    }

    private void Cut()
    {
        if (!HasSelection)
            return;
        if (Copy())
            DeleteSelection();
    }

    private void Paste()
    {
        string text;
        try
        {
            text = Clipboard.GetText();
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            return;
        }
        // An empty clipboard does nothing, so the selection is not replaced with nothing.
        if (text.Length > 0)
            InsertText(text);
    }

    // --- caret motion --------------------------------------------------

    private TextPosition CharLeft(TextPosition p)
    {
        // Wraps to the end of the previous line, and returns the position unchanged at (0,0).
        if (p.Column > 0)
            return p with { Column = p.Column - 1 };
        if (p.Line > 0)
            return new TextPosition(p.Line - 1, Document.Lines[p.Line - 1].Length);
        return p;
    }

    private TextPosition CharRight(TextPosition p)
    {
        // Wraps to the start of the next line, and returns the position unchanged at the end of
        // the last line.
        if (p.Column < Document.Lines[p.Line].Length)
            return p with { Column = p.Column + 1 };
        if (p.Line < Document.LineCount - 1)
            return new TextPosition(p.Line + 1, 0);
        return p;
    }

    // Ctrl+Left/Right skips whitespace runs.
    private TextPosition WordLeft(TextPosition p)
    {
        // At column 0 the move wraps to the previous line's end.
        if (p.Column == 0)
            return CharLeft(p);
        var line = Document.Lines[p.Line];
        int target = 0;
        // Keeps the start of the last token before the caret that does not begin with whitespace.
        // With token starts 0, 3 and 5, where only 3 is whitespace, caret column 6 gives 5 and
        // column 5 gives 0.
        foreach (var token in InlineDiffer.Tokenize(line))
        {
            if (token.Start >= p.Column)
                break;
            if (!char.IsWhiteSpace(line[token.Start]))
                target = token.Start;
        }
        return p with { Column = target };
    }

    private TextPosition WordRight(TextPosition p)
    {
        var line = Document.Lines[p.Line];
        if (p.Column >= line.Length)
            return CharRight(p);
        // Moves to the first non-whitespace token start strictly after the caret, or to the line
        // end if there is none. With the same tokens, column 0 gives 5 and column 5 gives the line
        // end.
        foreach (var token in InlineDiffer.Tokenize(line))
        {
            if (token.Start > p.Column && !char.IsWhiteSpace(line[token.Start]))
                return p with { Column = token.Start };
        }
        return p with { Column = line.Length };
    }

    private TextPosition LineVertical(int lineDelta)
    {
        var line = Document.Lines[caret.Line];
        // The goal display column survives consecutive Up, Down and Page moves and is reset by
        // other keys, clicks and edits. Moving from display column 20 through a 5-character line
        // and on to a longer line asks for column 20 again.
        if (desiredColumn < 0)
            desiredColumn = TabExpander.ToDisplay(line, caret.Column);
        // The target is clamped to the document, then adjusted so it lands on a line the viewer
        // shows.
        int target = Math.Clamp(caret.Line + lineDelta, 0, Document.LineCount - 1);
        // Hidden lines are never a target of caret motion.
        int step = lineDelta < 0 ? -1 : 1;
        int shown = target;
        while (shown >= 0 && shown < Document.LineCount && shown != caret.Line && !IsLineShown(shown))
            shown += step;
        if (shown < 0 || shown >= Document.LineCount)
        {
            shown = target;
            while (shown != caret.Line && !IsLineShown(shown))
                shown -= step;
        }
        return new TextPosition(shown, TabExpander.FromDisplay(Document.Lines[shown], desiredColumn));
    }

    private bool IsLineShown(int line)
        => viewer.IsShown(viewer.Result.RowOfLine(Side, line));

    /// <summary>
    /// Toggles between the first non-whitespace column and column 0. In "    x", caret column 4
    /// goes to 0, while columns 0 or 2 go to 4.
    /// </summary>
    private TextPosition SmartHome()
    {
        var line = Document.Lines[caret.Line];
        int indent = 0;
        while (indent < line.Length && char.IsWhiteSpace(line[indent]))
            indent++;
        return caret with { Column = caret.Column == indent ? 0 : indent };
    }

    // --- keyboard ------------------------------------------------------

    /// <summary>Entry points for the main form, whose key hook forwards shortcuts to the
    /// active pane.</summary>
    internal void HandleKeyDown(KeyEventArgs e) => OnKeyDown(e);
    internal void HandleKeyPress(KeyPressEventArgs e) => OnKeyPress(e);

    // Tab, Return and the navigation keys must be Input keys: otherwise KeyDown never fires
    // for them, since WinForms consumes them for dialog navigation. Alt combinations stay
    // out so menu shortcuts keep working.
    internal static bool IsEditorKey(Keys keyData)
    {
        // PageUp through Down is a contiguous range in Keys that covers PageUp, PageDown, End,
        // Home and the four arrows. Shift+Tab still counts, but anything with Alt does not.
        var key = keyData & Keys.KeyCode;
        return ((key == Keys.Tab || key == Keys.Enter || (key >= Keys.PageUp && key <= Keys.Down))
            && (keyData & Keys.Alt) == 0);
    }

    protected override bool IsInputKey(Keys keyData)
        => IsEditorKey(keyData) || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Alt combinations are left for menu shortcuts.
        if (e.Alt)
            return;
        bool shift = e.Shift;
        bool ctrl = e.Control;
        bool handled = true;
        bool verticalScroll = false;

        switch (e.KeyCode)
        {
            case Keys.Left:
                // Without Shift, an existing selection collapses to its left or right edge instead
                // of moving by a character.
                MoveCaret(!shift && HasSelection ? SelectionStart : (ctrl ? WordLeft(caret) : CharLeft(caret)), shift);
                break;
            case Keys.Right:
                MoveCaret(!shift && HasSelection ? SelectionEnd : (ctrl ? WordRight(caret) : CharRight(caret)), shift);
                break;
            case Keys.Up:
                // Ctrl+Up and Ctrl+Down scroll the view and leave the caret where it is.
                if (ctrl)
                    viewer.TopRow--;
                else
                    MoveCaret(LineVertical(-1), shift);
                verticalScroll = true;
                break;
            case Keys.Down:
                if (ctrl)
                    viewer.TopRow++;
                else
                    MoveCaret(LineVertical(1), shift);
                verticalScroll = true;
                break;
            case Keys.PageUp:
                // A page scrolls by VisibleRows − 1 so one row stays in view. The caret moves the
                // same count of document lines, skipping hidden ones.
                viewer.TopRow -= viewer.VisibleRows - 1;
                MoveCaret(LineVertical(-(viewer.VisibleRows - 1)), shift);
                verticalScroll = true;
                break;
            case Keys.PageDown:
                viewer.TopRow += viewer.VisibleRows - 1;
                MoveCaret(LineVertical(viewer.VisibleRows - 1), shift);
                verticalScroll = true;
                break;
            case Keys.Home:
                MoveCaret(ctrl ? new TextPosition(0, 0) : SmartHome(), shift);
                break;
            case Keys.End:
                MoveCaret(ctrl ? Document.EndPosition : caret with { Column = Document.Lines[caret.Line].Length }, shift);
                break;
            case Keys.Back:
                Backspace(ctrl);
                break;
            case Keys.Delete:
                if (shift)
                    Cut();
                else
                    Delete(ctrl);
                break;
            case Keys.Enter:
                NewLine();
                break;
            // Ctrl+Insert copies, Shift+Insert pastes and Shift+Delete cuts, next to the Ctrl+C,
            // Ctrl+V and Ctrl+X bindings.
            case Keys.Insert when ctrl:
                Copy();
                break;
            case Keys.Insert when shift:
                Paste();
                break;
            case Keys.A when ctrl:
                SelectAll();
                break;
            case Keys.C when ctrl:
                Copy();
                break;
            case Keys.X when ctrl:
                Cut();
                break;
            case Keys.V when ctrl:
                Paste();
                break;
            // This guard must come before the plain Ctrl+Z case: switch cases are tested in order,
            // so swapping them would make Ctrl+Shift+Z undo.
            case Keys.Z when ctrl && shift:
            case Keys.Y when ctrl:
                Redo();
                break;
            case Keys.Z when ctrl:
                Undo();
                break;
            default:
                handled = false;
                break;
        }
        if (handled)
        {
            // SuppressKeyPress stops a character from reaching OnKeyPress for a key that was
            // already acted on.
            e.Handled = true;
            e.SuppressKeyPress = true;
            // Only vertical moves keep the goal column.
            if (!verticalScroll)
                desiredColumn = -1;
        }
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        // Control characters, such as backspace, carriage return and Ctrl+letter codes, are not
        // typed; tab is, since OnKeyDown has no Tab case.
        if (e.KeyChar < ' ' && e.KeyChar != '\t')
            return;
        InsertText(e.KeyChar.ToString());
        e.Handled = true;
    }

    // --- mouse ---------------------------------------------------------

    private (int diffRow, TextPosition position) HitTest(Point point)
    {
        var rows = viewer.Result.Rows;
        // Math.Floor is used so a pointer above the pane during a drag gives a row above TopRow: Y
        // = −5 with LineHeight 16 gives −1, where an int cast would give 0. With TopRow 10, Y = 40
        // gives view row 12.
        int viewRow = viewer.TopRow + (int)Math.Floor((double)point.Y / viewer.LineHeight);
        // The view row is clamped so points below the last row hit the last row.
        int diffRow = viewer.DiffRowAt(Math.Clamp(viewRow, 0, viewer.ViewRowCount - 1));
        var row = rows[diffRow];
        int line = row.Line(Side);
        // Row line indexes can reach LineCount; such hits map to the document end.
        if (line >= Document.LineCount)
            return (diffRow, Document.EndPosition);
        // A row with no line on this side maps to column 0 of the line index it carries.
        if (!row.Has(Side))
            return (diffRow, new TextPosition(line, 0));
        double displayColumn = (point.X - TextLeft) / viewer.CharWidth + viewer.LeftColumn;
        return (diffRow, new TextPosition(line, TabExpander.FromDisplay(Document.Lines[line], displayColumn)));
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // A right click shows the block menu instead of moving the caret.
        if (e.Button == MouseButtons.Right)
        {
            Focus();
            ShowBlockMenu(e.Location);
            return;
        }
        if (e.Button != MouseButtons.Left)
        {
            if (!Focused)
                Focus();
            return;
        }
        Focus();
        var (diffRow, position) = HitTest(e.Location);
        if (e.Clicks == 2)
            SelectWord(position);
        else if (e.X < GutterWidth)
        {
            // Clicking in the gutter selects the whole line.
            anchor = new TextPosition(position.Line, 0);
            // Gutter clicks select the whole line plus its line break: the caret goes to the next
            // line's start, or stays at the line end on the last line.
            var end = position with { Column = Document.Lines[position.Line].Length };
            MoveCaret(CharRight(end), true);
        }
        else
            MoveCaret(position, ModifierKeys.HasFlag(Keys.Shift));
        desiredColumn = -1;
        // The viewer is told which diff row was clicked, whatever kind of click it was.
        viewer.SelectRow(diffRow);
        // A double click's second click also runs OnMouseDown, which would clear the
        // just-made selection; keep dragging off as well.
        dragging = e.Clicks == 1;
    }

    private void ShowBlockMenu(Point location)
    {
        int diffRow = HitTest(location).diffRow;
        // A click inside the selection's row range keeps the selection for the menu. A click on a
        // block drops the selection and selects that row first; anywhere else no menu appears.
        if (viewer.SelectionRows(this) is var (first, last) && diffRow >= first && diffRow <= last)
            blockMenu.Show(this, location);
        else if (viewer.Result.BlockAtRow(diffRow) >= 0)
        {
            if (HasSelection)
            {
                anchor = caret;
                Invalidate();
            }
            viewer.SelectRow(diffRow);
            blockMenu.Show(this, location);
        }
    }

    /// <summary>
    /// Selects the token that contains the column; past the last token, such as at the line end, it
    /// only moves the caret.
    /// </summary>
    internal void SelectWord(TextPosition position)
    {
        var line = Document.Lines[position.Line];
        foreach (var token in InlineDiffer.Tokenize(line))
        {
            if (position.Column >= token.Start && position.Column < token.End)
            {
                anchor = position with { Column = token.Start };
                MoveCaret(position with { Column = token.End }, true);
                return;
            }
        }
        MoveCaret(position, false);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!dragging)
            return;
        DragTo(e.Location);
        // The timer runs only while the pointer is above or below the client area.
        dragScrollTimer.Enabled = e.Y < 0 || e.Y > ClientSize.Height;
    }

    /// <summary>Auto-scrolls an outside-the-pane drag one row per tick: the mouse stops
    /// sending move messages once it leaves the pane, so the position is re-read from
    /// the screen.</summary>
    private void DragTo(Point location)
    {
        // Each call scrolls at most one row before placing the caret at the hit point.
        if (location.Y < 0)
            viewer.TopRow--;
        else if (location.Y > ClientSize.Height)
            viewer.TopRow++;
        MoveCaret(HitTest(location).position, true);
    }

    private void DragScrollTimer_Tick(object? sender, EventArgs e)
    {
        // The timer stops itself once the drag has ended.
        if (!dragging)
        {
            dragScrollTimer.Stop();
            return;
        }
        DragTo(PointToClient(Cursor.Position));
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        dragging = false;
        dragScrollTimer.Stop();
    }

    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        // Losing capture, for example to another window, ends the drag so the timer cannot keep
        // scrolling.
        if (!Capture)
        {
            dragging = false;
            dragScrollTimer.Stop();
        }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Scrolling is left to the viewer, which also gets the Shift state.
        viewer.ScrollByWheel(e.Delta, ModifierKeys.HasFlag(Keys.Shift));
    }

    // --- painting --------------------------------------------------------

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var result = viewer.Result;
        int lineHeight = viewer.LineHeight;
        int gutterWidth = GutterWidth;
        int textLeft = TextLeft;
        int markerWidth = LogicalToDeviceUnits(4);
        int width = ClientSize.Width;
        // Two extra columns cover the partly visible columns at both edges. For example, width
        // 600, textLeft 50 and CharWidth 8 give 68 + 2 = 70.
        int visibleColumns = (int)((width - textLeft) / viewer.CharWidth) + 2;
        var selStart = SelectionStart;
        var selEnd = SelectionEnd;
        bool hasSelection = HasSelection;

        g.Clear(DiffColors.Background);
        using (var gutter = new SolidBrush(DiffColors.GutterBack))
            g.FillRectangle(gutter, 0, 0, gutterWidth, ClientSize.Height);

        // This covers the rows that fit plus one partial row, capped at the view's row count. For
        // example, height 500, lineHeight 16 and TopRow 100 give 100 + 31 + 1 = 132.
        int lastViewRow = Math.Min(viewer.ViewRowCount, viewer.TopRow + ClientSize.Height / lineHeight + 1);
        for (int viewRow = viewer.TopRow; viewRow < lastViewRow; viewRow++)
        {
            int diffRow = viewer.DiffRowAt(viewRow);
            var row = result.Rows[diffRow];
            int y = (viewRow - viewer.TopRow) * lineHeight;
            var band = new Rectangle(gutterWidth, y, width - gutterWidth, lineHeight);
            // Rows without a line on this side get the filler color and, if changed, a marker, but
            // no text or number.
            if (!row.Has(Side))
            {
                using (var filler = new SolidBrush(DiffColors.Filler))
                    g.FillRectangle(filler, band);
                if (row.Kind != DiffKind.Equal)
                    FillRect(g, DiffColors.Marker(row.Kind), new Rectangle(0, y, markerWidth, lineHeight));
                continue;
            }
            int line = row.Line(Side);
            var text = Document.Lines[line];
            if (row.Kind != DiffKind.Equal)
            {
                FillRect(g, DiffColors.RowBack(row.Kind), band);
                FillRect(g, DiffColors.Marker(row.Kind), new Rectangle(0, y, markerWidth, lineHeight));
            }
            // Inline spans mark the changed characters within a modified line, taken from this
            // side's half of the viewer's inline diff.
            if (row.Kind == DiffKind.Modified)
            {
                var (leftSpans, rightSpans) = viewer.InlineDiff(diffRow);
                var spans = Side == Side.Left ? leftSpans : rightSpans;
                foreach (var span in spans)
                    FillSpan(g, DiffColors.ModifiedInline, ColumnX(text, span.Start), ColumnX(text, span.End), y, textLeft);
            }
            if (hasSelection && line >= selStart.Line && line <= selEnd.Line)
            {
                // Middle lines of a multi-line selection are fully covered, and the first and last
                // lines are cut at the selection's columns.
                int fromColumn = line == selStart.Line ? selStart.Column : 0;
                int toColumn = line == selEnd.Line ? selEnd.Column : text.Length;
                // A selection running to the end of an earlier line also highlights the
                // end-of-line position.
                float extra = line < selEnd.Line ? viewer.CharWidth : 0;
                var color = Focused ? DiffColors.Selection : DiffColors.InactiveSelection;
                FillSpan(g, color, ColumnX(text, fromColumn), ColumnX(text, toColumn) + extra, y, textLeft);
            }
            var expanded = TabExpander.Expand(text);
            if (expanded.Length > viewer.LeftColumn)
            {
                // Only the tab-expanded text from LeftColumn on is drawn; lines shorter than the
                // scroll offset draw nothing.
                var visible = expanded.Substring(viewer.LeftColumn, Math.Min(expanded.Length - viewer.LeftColumn, visibleColumns));
                TextRenderer.DrawText(g, visible, Font, new Point(textLeft, y), DiffColors.Text, TextFlags);
            }
            var number = (line + 1).ToString();
            // Line numbers are right-aligned, 4 logical pixels inside the gutter border.
            int lineNumberLeft = gutterWidth - LogicalToDeviceUnits(4) - (int)(number.Length * viewer.CharWidth);
            TextRenderer.DrawText(g, number, Font, new Point(lineNumberLeft, y), DiffColors.GutterText, TextFlags);
        }

        using (var pen = new Pen(DiffColors.GutterBorder))
            g.DrawLine(pen, gutterWidth - 1, 0, gutterWidth - 1, ClientSize.Height);

        // Separators and the block frame are drawn after the rows so they appear on top of the row
        // backgrounds.
        DrawGapSeparators(g, lastViewRow, lineHeight);
        DrawCurrentBlock(g, result, lineHeight, gutterWidth);
    }

    private void DrawGapSeparators(Graphics g, int lastViewRow, int lineHeight)
    {
        using var pen = new Pen(DiffColors.GapSeparator) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
        for (int viewRow = viewer.TopRow; viewRow < lastViewRow; viewRow++)
        {
            // A dashed line marks the top edge of each painted row that follows a gap; a gap at
            // the end is drawn only when the last row is within the painted range.
            if (viewer.HasGapBefore(viewRow))
            {
                int y = (viewRow - viewer.TopRow) * lineHeight;
                g.DrawLine(pen, 0, y, ClientSize.Width, y);
            }
        }
        if (lastViewRow == viewer.ViewRowCount && viewer.HasGapAtEnd)
        {
            int y = (lastViewRow - viewer.TopRow) * lineHeight;
            g.DrawLine(pen, 0, y, ClientSize.Width, y);
        }
    }

    /// <summary>Frames the current block across both panes.</summary>
    private void DrawCurrentBlock(Graphics g, DiffResult result, int lineHeight, int gutterWidth)
    {
        int blockIndex = viewer.CurrentBlock;
        // A negative index means no current block, so nothing is framed.
        if (blockIndex < 0 || blockIndex >= result.Blocks.Length)
            return;
        var block = result.Blocks[blockIndex];
        int top = (viewer.ViewRowOf(block.StartRow) - viewer.TopRow) * lineHeight;
        // EndRow is exclusive, and the bottom line sits one pixel inside the last row. With view
        // rows 20–22, TopRow 18 and lineHeight 16, top is 32 and bottom is 79.
        int bottom = (viewer.ViewRowOf(block.EndRow - 1) + 1 - viewer.TopRow) * lineHeight - 1;
        using var pen = new Pen(DiffColors.CurrentBlockBorder, LogicalToDeviceUnits(1));
        g.DrawLine(pen, gutterWidth, top, ClientSize.Width, top);
        g.DrawLine(pen, gutterWidth, bottom, ClientSize.Width, bottom);
    }

    private static void FillRect(Graphics g, Color color, Rectangle rect)
    {
        using var brush = new SolidBrush(color);
        g.FillRectangle(brush, rect);
    }

    private void FillSpan(Graphics g, Color color, float x0, float x1, int y, int textLeft)
    {
        // The left edge is clipped to textLeft so spans scrolled off to the left never paint over
        // the gutter. Spans that are empty or end left of textLeft draw nothing.
        x0 = Math.Max(x0, textLeft);
        if (x1 <= x0)
            return;
        using var brush = new SolidBrush(color);
        g.FillRectangle(brush, x0, y, x1 - x0, viewer.LineHeight);
    }
}
