/*
 * Shows the selected diff row as two full-width lines, left file above right, on one character
 * scale with a shared horizontal scroll bar. Each StateChanged from the attached viewer runs
 * UpdateContent, which reloads the row, tab-expands both lines, splits Modified rows into aligned
 * segments and picks a scroll offset that either follows the active pane's caret or jumps to the
 * first change. AlignedColumn and DocumentColumn convert between document columns and aligned
 * columns that include padding, and painting, caret placement and mouse hit-testing all go through
 * them. While the control has focus, keys and clicks go to the viewer's active pane, and a Win32
 * caret exists only during that time.
 */
using ZalveRio.Diff;
using ZalveRio.Text;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZalveRio.Controls;

/// <summary>
/// Deux lignes logiques (une par fichier) sur largeur complète et sur la même échelle de caractères.
/// Les deux lignes se déroulent avec une barre de défilement horizontale commune ; les blancs compensateurs
/// permettent d'aligner visuellement les différences locales.
/// </summary>
public class LineDetailView : ScaledControl
{
    private DiffViewer? viewer;
    /// <summary>
    /// Row of viewer.Result.Rows at SelectedRow, refreshed by UpdateContent.
    /// </summary>
    private DiffRow row;
    private List<AlignedSegment> leftSegments = [];
    private List<AlignedSegment> rightSegments = [];
    /// <summary>
    /// Wider of the two sides in aligned columns, padding included.
    /// </summary>
    private int totalWidth;
    /// <summary>
    /// First aligned column drawn at TextLeft, kept in range by SetLeftColumn.
    /// </summary>
    private int leftColumn;
    /// <summary>
    /// Row index the scroll position was last chosen for; -1 makes the first row count as new.
    /// </summary>
    private int shownRow = -1;
    /// <summary>
    /// Scaled wheel delta not yet turned into whole columns.
    /// </summary>
    private int wheel;
    private bool dragging;
    private bool hasNativeCaret;

    /// <summary>
    /// NoPadding makes text start exactly at the computed x, so segments line up on CharWidth
    /// multiples, and PreserveGraphicsClipping lets the SetClip in PaintLine clip the text.
    /// </summary>
    private const TextFormatFlags TextFlags = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.PreserveGraphicsClipping;
    private readonly HScrollBar hScroll;

    public LineDetailView()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = DiffColors.Background;
        Cursor = Cursors.IBeam;
        hScroll = new HScrollBar { Dock = DockStyle.Bottom, Cursor = Cursors.Default };
        // SetLeftColumn also writes Value, which lands here and repaints and moves the caret.
        hScroll.ValueChanged += (s, e) => { leftColumn = hScroll.Value; Invalidate(); UpdateCaretPosition(); };
        Controls.Add(hScroll);
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public DiffViewer? Viewer
    {
        get => viewer;
        set
        {
            // Detach from the previous viewer so it stops driving this control.
            if (viewer is not null)
                viewer.StateChanged -= Viewer_StateChanged;
            viewer = value;
            if (viewer is null)
                return;
            viewer.StateChanged += Viewer_StateChanged;
            Font = viewer.TextFont;
            // Two text lines, spacing above, between and below, the 1-pixel top border drawn in
            // OnPaint, and the scroll bar.
            Height = 2 * viewer.LineHeight + 3 * Spacing + 1 + hScroll.Height;
            UpdateContent();
        }
    }

    private int Spacing => LogicalToDeviceUnits(3);
    private float CharWidth => viewer?.CharWidth ?? 8;

    /// <summary>
    /// Gutter fits "Right " plus the digits of the larger line count (at least 3), rounded up, plus
    /// 14 logical units; e.g. CharWidth 8 and 1234 lines give (6 + 4) * 8 + 14 = 94 pixels at 100%
    /// scaling.
    /// </summary>
    private int TextLeft =>
        (int)Math.Ceiling(("Right ".Length + (viewer is null ? 3 : Math.Max(3, Math.Max(viewer.LeftDocument.LineCount, viewer.RightDocument.LineCount).ToString().Length))) * CharWidth) + LogicalToDeviceUnits(14);

    /// <summary>
    /// Floor of 1 keeps LargeChange and the clamp bound positive on very narrow controls.
    /// </summary>
    private int VisibleColumns => Math.Max(1, (int)((ClientSize.Width - TextLeft) / CharWidth));
    /// <summary>
    /// The left line sits below the 1-pixel border and one spacing; the right line is one line
    /// height and one spacing lower.
    /// </summary>
    private int LineTop(Side side) => 1 + Spacing + (side == Side.Left ? 0 : viewer!.LineHeight + Spacing);
    private List<AlignedSegment> Segments(Side side) => side == Side.Left ? leftSegments : rightSegments;

    /// <summary>Pane contenant le curseur de l'éditeur, ou null si cette ligne n'a pas le focus.</summary>
    private DiffPane? EditingPane =>
        Focused && viewer is not null && row.Has(viewer.ActivePane.Side)
            ? viewer.ActivePane
            : null;

    private void Viewer_StateChanged(object? sender, EventArgs e) => UpdateContent();

    private void UpdateContent()
    {
        if (viewer is null)
            return;
        int selected = viewer.SelectedRow;
        row = viewer.Result.Rows[selected];
        // Tab expansion makes segment text lengths count display columns.
        var left = row.HasLeft ? TabExpander.Expand(viewer.LeftDocument.Lines[row.LeftLine]) : "";
        var right = row.HasRight ? TabExpander.Expand(viewer.RightDocument.Lines[row.RightLine]) : "";
        if (row.Kind == DiffKind.Modified)
            (leftSegments, rightSegments) = InlineDiffer.Align(left, right);
        else
        {
            leftSegments = [new AlignedSegment(left)];
            rightSegments = [new AlignedSegment(right)];
        }
        // Segment Width spans text plus padding, as PaintLine draws it.
        totalWidth = Math.Max(leftSegments.Sum(s => s.Width), rightSegments.Sum(s => s.Width));
        // With LargeChange = VisibleColumns, the highest Value a user can reach is Maximum -
        // LargeChange + 1 = totalWidth + 2 - VisibleColumns, the same upper bound SetLeftColumn
        // uses.
        hScroll.Maximum = totalWidth + 1;
        hScroll.LargeChange = VisibleColumns;
        hScroll.Enabled = totalWidth + 2 > VisibleColumns;
        if (EditingPane is { } editing)
        {
            // Le défilement suit le curseur de l'éditeur actif.
            var aligned = AlignedColumn(editing.Side, editing.Caret.Column);
            // A caret left of the view ends up 4 columns in from the left edge; a caret right of
            // it ends up 4 columns before the right edge, e.g. VisibleColumns 80 and caret 100
            // give leftColumn 24 and the caret at view column 76; otherwise the offset is only
            // re-clamped for the new width.
            if (aligned < leftColumn)
                SetLeftColumn(aligned - 4);
            else if (aligned >= leftColumn + VisibleColumns)
                SetLeftColumn(aligned - VisibleColumns + 4);
            else
                SetLeftColumn(leftColumn);
            // Recording the row keeps a later refresh without focus from jumping to the first
            // change of the same row.
            shownRow = selected;
        }
        else if (selected != shownRow)
        {
            // Nouvelle ligne explorée : on se cale sur la première différence.
            shownRow = selected;
            var change = FirstChangeColumn();
            // A change already visible from column 0 leaves the view at 0; otherwise 4 columns of
            // context precede it, e.g. change 120 with 80 visible columns gives 116.
            SetLeftColumn(change >= VisibleColumns ? change - 4 : 0);
        }
        else
            SetLeftColumn(leftColumn);
        Invalidate();
        UpdateCaretPosition();
    }

    /// <summary>
    /// Only the left segments are scanned; the result is 0 when none of them is Changed.
    /// </summary>
    private int FirstChangeColumn()
    {
        int column = 0;
        foreach (var segment in leftSegments)
        {
            if (segment.Changed)
                return column;
            column += segment.Width;
        }
        return 0;
    }

    private void SetLeftColumn(int column)
    {
        // The bound allows scrolling two columns past the widest line.
        leftColumn = Math.Clamp(column, 0, Math.Max(0, totalWidth + 2 - VisibleColumns));
        // Value must not exceed Maximum or the scroll bar throws.
        hScroll.Value = Math.Min(leftColumn, hScroll.Maximum);
    }

    /// <summary>Colonne alignée (blancs compensateurs inclus) d'une colonne document.</summary>
    internal int AlignedColumn(Side side, int column)
    {
        // Document columns count raw characters, so they are mapped through the tab expansion to
        // match segment text.
        int displayColumn = TabExpander.ToDisplay(viewer!.Document(side).Lines[row.Line(side)], column);
        int aligned = 0, original = 0;
        foreach (var segment in Segments(side))
        {
            // A position inside or at the end of this segment's text lands before its padding;
            // e.g. segments "ab" (width 4) and "cd" with display column 3 give 4 + 3 - 2 = 5.
            if (displayColumn <= original + segment.Text.Length)
                return aligned + displayColumn - original;
            aligned += segment.Width;
            original += segment.Text.Length;
        }
        // Past all text the total aligned width is returned.
        return aligned;
    }

    /// <summary>Colonne document la plus proche d'une colonne alignée.</summary>
    internal int DocumentColumn(Side side, double alignedColumn)
    {
        var document = viewer!.Document(side);
        var line = document.Lines[row.Line(side)];
        int aligned = 0, original = 0;
        foreach (var segment in Segments(side))
        {
            // The first segment whose aligned span covers the column wins; clamping the offset
            // maps positions in padding to the end of that segment's text.
            if (alignedColumn < aligned + segment.Width)
            {
                double offset = Math.Clamp(alignedColumn - aligned, 0, segment.Text.Length);
                return TabExpander.FromDisplay(line, original + offset);
            }
            aligned += segment.Width;
            original += segment.Text.Length;
        }
        // Columns past every segment map to the end of the line.
        return line.Length;
    }

    private float ColumnX(int alignedColumn) => TextLeft + (alignedColumn - leftColumn) * CharWidth;

    /// <summary>
    /// Le curseur natif suit le curseur de la pane active sur sa ligne ; il est écarté hors de vue
    /// quand cette ligne n'est pas en cours d'édition ou que la position est masquée par la marge.
    /// </summary>
    private void UpdateCaretPosition()
    {
        // The Win32 caret exists only between OnGotFocus and OnLostFocus.
        if (!hasNativeCaret)
            return;
        if (EditingPane is not { } editing)
        {
            // Parked outside the client area so it is invisible without being destroyed.
            NativeCaret.Move(new Point(-100, -100));
            return;
        }
        int x = (int)ColumnX(AlignedColumn(editing.Side, editing.Caret.Column));
        // A caret scrolled under the gutter is parked off-screen too.
        NativeCaret.Move(new Point(x < TextLeft ? -100 : x, LineTop(editing.Side)));
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        if (viewer is null)
            return;
        NativeCaret.Create(this, LogicalToDeviceUnits(2), viewer.LineHeight);
        hasNativeCaret = true;
        UpdateCaretPosition();
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        if (hasNativeCaret)
            NativeCaret.Destroy();
        hasNativeCaret = false;
        Invalidate();
    }

    private Side? SideAt(int y)
    {
        // The boundary lies midway through the spacing between the two lines; a side missing from
        // the row yields null.
        var side = y < LineTop(Side.Right) - Spacing / 2 ? Side.Left : Side.Right;
        return row.Has(side) ? side : null;
    }

    private TextPosition PositionAt(Side side, int x)
    {
        // Kept fractional so DocumentColumn can place the position within a segment.
        double aligned = (double)(x - TextLeft) / CharWidth + leftColumn;
        return new TextPosition(row.Line(side), DocumentColumn(side, aligned));
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (viewer is null)
            return;
        // Focus is taken for any button so later keys reach this control.
        Focus();
        if (e.Button != MouseButtons.Left || SideAt(e.Y) is not { } side)
            return;
        var pane = viewer.Pane(side);
        // Shift extends only within the pane that was already active.
        bool extend = (ModifierKeys & Keys.Shift) != 0 && pane == viewer.ActivePane;
        viewer.SetActivePane(pane);
        var position = PositionAt(side, e.X);
        if (e.Clicks == 2)
            pane.SelectWord(position);
        else
            pane.MoveCaret(position, extend);
        // Only single clicks start a drag, so moving after a double-click keeps the word
        // selection.
        dragging = e.Clicks == 1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!dragging || viewer is null || EditingPane is not { } pane)
            return;
        // Each move event with the pointer over the gutter or past the right edge scrolls one
        // column.
        if (e.X < TextLeft)
            SetLeftColumn(leftColumn - 1);
        else if (e.X > ClientSize.Width)
            SetLeftColumn(leftColumn + 1);
        pane.MoveCaret(PositionAt(pane.Side, e.X), true);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        dragging = false;
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // One 120-unit notch gives 6 columns and the remainder is kept, e.g. delta 30 gives 180,
        // one column, with 60 carried; positive deltas scroll left.
        wheel += e.Delta * 6;
        int columns = wheel / 120;
        wheel -= columns * 120;
        SetLeftColumn(leftColumn - columns);
    }

    /// <summary>
    /// Editor keys are claimed here so form navigation does not consume them.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => DiffPane.IsEditorKey(keyData) || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        EditingPane?.HandleKeyDown(e);
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        EditingPane?.HandleKeyPress(e);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (viewer is not null)
        {
            // VisibleColumns depends on width, so the page size, enabled state and clamp are
            // recomputed.
            hScroll.LargeChange = VisibleColumns;
            hScroll.Enabled = totalWidth + 2 > VisibleColumns;
            SetLeftColumn(leftColumn);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(DiffColors.Background);
        if (viewer is null)
            return;
        int textLeft = TextLeft;
        int bottom = ClientSize.Height - hScroll.Height;
        using (var gutterBack = new SolidBrush(DiffColors.GutterBack))
            g.FillRectangle(gutterBack, 0, 0, textLeft - LogicalToDeviceUnits(4), bottom);
        // The 1-pixel top border that Height and LineTop reserve.
        using (var border = new Pen(DiffColors.GutterBorder))
            g.DrawLine(border, 0, 0, ClientSize.Width, 0);
        PaintLine(g, Side.Left, textLeft);
        PaintLine(g, Side.Right, textLeft);
    }

    private void PaintLine(Graphics g, Side side, int textLeft)
    {
        int lineHeight = viewer!.LineHeight;
        int y = LineTop(side);
        bool present = row.Has(side);

        string label = side == Side.Left ? "Left" : "Right";
        if (present)
            label = label.PadRight(6) + (row.Line(side) + 1);
        TextRenderer.DrawText(g, label, Font, new Point(LogicalToDeviceUnits(6), y), DiffColors.GutterText, TextFlags);

        var lineRect = new Rectangle(textLeft, y, ClientSize.Width - textLeft, lineHeight);
        // A side absent from the row is drawn as a filler band without text.
        if (!present)
        {
            Fill(g, DiffColors.Filler, lineRect.X, y, lineRect.Width);
            return;
        }
        if (row.Kind != DiffKind.Equal)
            Fill(g, DiffColors.RowBack(row.Kind), lineRect.X, y, lineRect.Width);
        // Clip keeps scrolled-out segments from drawing over the gutter.
        g.SetClip(lineRect);

        // Fonds colorés des différences intra-ligne et des blancs compensateurs.
        float x = textLeft - leftColumn * CharWidth;
        foreach (var segment in Segments(side))
        {
            float width = segment.Text.Length * CharWidth;
            float spaceWidth = segment.Width * CharWidth;
            // Segments lying wholly outside the visible area are skipped.
            if (x + spaceWidth >= textLeft && x <= ClientSize.Width)
            {
                // The change highlight covers only the text; the padding after it gets the filler
                // color.
                if (segment.Changed && segment.Text.Length > 0)
                    Fill(g, DiffColors.ModifiedInline, x, y, width);
                if (segment.Padding > 0)
                    Fill(g, DiffColors.Filler, x + width, y, segment.Padding * CharWidth);
            }
            x += spaceWidth;
        }
        PaintSelection(g, side, y);

        // Texte : chaque segment est positionné sur sa colonne alignée.
        x = textLeft - leftColumn * CharWidth;
        foreach (var segment in Segments(side))
        {
            // Each segment is drawn at its own aligned start, so padding shows as gaps between
            // pieces of text.
            float segmentEnd = x + segment.Width * CharWidth;
            if (segment.Text.Length > 0 && segmentEnd >= textLeft && x <= ClientSize.Width)
                TextRenderer.DrawText(g, segment.Text, Font, new Point((int)Math.Round(x), y), DiffColors.Text, TextFlags);
            x = segmentEnd;
        }
        g.ResetClip();
    }

    private void PaintSelection(Graphics g, Side side, int y)
    {
        var pane = viewer!.Pane(side);
        if (!pane.HasSelection)
            return;
        int line = row.Line(side);
        var start = pane.SelectionStart;
        var end = pane.SelectionEnd;
        // Nothing to draw when this row's line lies outside the selected line range.
        if (line < start.Line || line > end.Line)
            return;
        // Lines between the first and last selected lines are selected from column 0 to their end.
        int fromColumn = line == start.Line ? start.Column : 0;
        int toColumn = line == end.Line ? end.Column : pane.Document.Lines[line].Length;
        float fromX = ColumnX(AlignedColumn(side, fromColumn));
        // Lines before the selection's last line get one extra column to show the selected line
        // break.
        float toX = ColumnX(AlignedColumn(side, toColumn)) + (line < end.Line ? CharWidth : 0);
        if (toX > fromX)
            Fill(g, pane == EditingPane ? DiffColors.Selection : DiffColors.InactiveSelection, fromX, y, toX - fromX);
    }

    private void Fill(Graphics g, Color color, float x, int y, float width)
    {
        using var brush = new SolidBrush(color);
        g.FillRectangle(brush, x, y, width, viewer!.LineHeight);
    }
}

/// <summary>Curseur natif Win32.</summary>
internal static class NativeCaret
{
    [DllImport("user32.dll")]
    private static extern bool CreateCaret(nint hWnd, nint hBitmap, int width, int height);

    [DllImport("user32.dll")]
    private static extern bool DestroyCaret();

    [DllImport("user32.dll")]
    private static extern bool SetCaretPos(int x, int y);

    [DllImport("user32.dll")]
    private static extern bool ShowCaret(nint hWnd);

    public static void Create(Control owner, int width, int height)
    {
        // A zero bitmap handle gives a solid block caret of the given size, and ShowCaret is
        // needed because a newly created caret is hidden.
        CreateCaret(owner.Handle, IntPtr.Zero, width, height);
        ShowCaret(owner.Handle);
    }

    public static void Destroy() => DestroyCaret();

    public static void Move(Point position) => SetCaretPos(position.X, position.Y);
}
