using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using ZalveRio.Diff;
using ZalveRio.Text;

namespace ZalveRio.Controls;

public class DiffViewer : ScaledControl
{
  // Lines of unchanged text shown before and after a difference when only
  // the changes are shown.
  public const int ContextLines = 3;

  // Ties the left pane, the right pane, their one scrollbar, the horizontal
  // scrollbar and the change map into a single widget: the panes show the
  // same rows, so both are scrolled together.
  private readonly OverviewBar overview;
  private readonly VScrollBar vScroll;
  private readonly HScrollBar hScroll;
  private int topRow;
  private int leftColumn;
  private int maxLineWidth;
  private int selectedRow;
  /// <summary>
  /// Keyed by row index into Result.Rows; cleared on every Recompare because row numbers shift with
  /// each new comparison.
  /// </summary>
  private readonly Dictionary<int, (List<CharRange> Left, List<CharRange> Right)> inlineCache = [];
  /// <summary>
  /// An index into Result.Blocks, or -1 when the caret is outside every difference.
  /// </summary>
  private int currentBlock = -1;
  private int verticalWheel;  // wheel delta not yet converted into lines
  private int horizontalWheel;
  private bool changesOnly;
  /// <summary>
  /// Null whenever all rows are shown; then a screen row and a row of Result.Rows are the same
  /// number.
  /// </summary>
  private int[]? viewRows;  // the differing rows of each block, with any context
  /// <summary>
  /// One entry longer than Result.Rows, so that the row just past the end maps to the count of
  /// shown rows.
  /// </summary>
  private int[]? viewRowOfDiffRow;  // per row, the shown row where it stands

  // Every edit pushes onto the document that was edited, but all edits
  // share one stack: the last one made is the first one undone.
  private readonly List<Side> undoOrder = [];
  private readonly List<Side> redoOrder = [];

  public DiffViewer()
  {
    // The viewer itself takes no focus; the panes do.
    SetStyle(ControlStyles.Selectable, false);
    BackColor = SystemColors.Control;

    // A fixed-pitch font is assumed: every column is taken to be CharWidth wide.
    TextFont = new Font("Consolas", 10);
    // Measuring 100 letters and dividing keeps the fractional width; a single letter would round,
    // and the error would grow along a long line.
    var sample = TextRenderer.MeasureText(new string('M', 100), TextFont,
      new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding);
    CharWidth = sample.Width / 100f;
    LineHeight = sample.Height + 1;

    LeftDocument = new TextDocument();
    RightDocument = new TextDocument();
    // Compares the two empty documents so that Result is never null before a file is loaded.
    Result = LineDiffer.Compare(LeftDocument.Lines, RightDocument.Lines);

    LeftPane = new DiffPane(this, Side.Left, LeftDocument);
    RightPane = new DiffPane(this, Side.Right, RightDocument);
    ActivePane = LeftPane;
    overview = new OverviewBar(this);
    vScroll = new VScrollBar();
    hScroll = new HScrollBar();

    // The scrollbars move the view through the properties, which keep it
    // within bounds.
    vScroll.ValueChanged += (_, _) => TopRow = vScroll.Value;
    hScroll.ValueChanged += (_, _) => LeftColumn = hScroll.Value;

    LeftDocument.Changed += (_, _) => Recompare();
    RightDocument.Changed += (_, _) => Recompare();

    LeftDocument.UndoStepAdded += (_, _) => OnUndoStepAdded(Side.Left);
    RightDocument.UndoStepAdded += (_, _) => OnUndoStepAdded(Side.Right);
    LeftDocument.HistoryCleared += (_, _) => ForgetHistory(Side.Left);
    RightDocument.HistoryCleared += (_, _) => ForgetHistory(Side.Right);

    LeftPane.GotFocus += (_, _) => SetActivePane(LeftPane);
    RightPane.GotFocus += (_, _) => SetActivePane(RightPane);

    Controls.AddRange(new Control[] { overview, LeftPane, RightPane, vScroll, hScroll });
  }

  public TextDocument LeftDocument { get; }
  public TextDocument RightDocument { get; }
  public DiffPane LeftPane { get; }
  public DiffPane RightPane { get; }

  // The pane the edits go to and the toolbar buttons apply to: the one the
  // user worked on last.
  [Browsable(false)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  public DiffPane ActivePane { get; private set; }

  [Browsable(false)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  public DiffResult Result { get; private set; }
  public Font TextFont { get; }
  public float CharWidth { get; }
  public int LineHeight { get; }

  // Lets the toolbar's buttons follow which difference is active.
  public event EventHandler? StateChanged;

  internal void OnCaretMoved(DiffPane pane)
  {
    if (pane == ActivePane) {
      selectedRow = pane.CaretRow;
      currentBlock = Result.BlockAtRow(selectedRow);
    }
    RefreshView();
    StateChanged?.Invoke(this, EventArgs.Empty);
  }

  // Called when a pane gets the focus, so that the short-cuts reach the
  // pane that was clicked.
  internal void SetActivePane(DiffPane pane)
  {
    ActivePane = pane;
    StateChanged?.Invoke(this, EventArgs.Empty);
  }

  // -1 when no difference is active.
  public int CurrentBlock => currentBlock;

  /// <summary>
  /// Keeps a stale selectedRow inside the current rows, for instance after an edit shortened both
  /// files.
  /// </summary>
  public int SelectedRow => Math.Clamp(selectedRow, 0, Result.Rows.Length - 1);

  [Browsable(false)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  public int TopRow
  {
    get => topRow;
    set
    {
      // The view does not scroll past the point where the last row reaches
      // the bottom of the panes.
      var limit = Math.Max(0, ViewRowCount - VisibleRows);
      var clamped = Math.Clamp(value, 0, limit);
      if (clamped == topRow)
        return;
      topRow = clamped;
      // The bar is kept within its own range.
      vScroll.Value = Math.Min(clamped, vScroll.Maximum);
      RefreshView();
    }
  }

  [Browsable(false)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  public int LeftColumn
  {
    get => leftColumn;
    set
    {
      // The 2 leaves room past the longest line for the caret to stand after its last letter.
      var limit = Math.Max(0, maxLineWidth + 2 - VisibleColumns);
      var clamped = Math.Clamp(value, 0, limit);
      if (clamped == leftColumn)
        return;
      leftColumn = clamped;
      hScroll.Value = Math.Min(clamped, hScroll.Maximum);
      LeftPane.Invalidate();
      RightPane.Invalidate();
      LeftPane.UpdateCaretPosition();
      RightPane.UpdateCaretPosition();
    }
  }

  // How many rows are shown at once.
  public int VisibleRows => Math.Max(1, LeftPane.ClientSize.Height / LineHeight);

  // The width left for the text of the two panes at once, which the narrower
  // of them decides.
  public int VisibleColumns
  {
    get
    {
      // Each pane's width minus its own gutter, so columns stay aligned when the two gutters
      // differ.
      var textWidth = Math.Min(LeftPane.ClientSize.Width - LeftPane.TextLeft,
        RightPane.ClientSize.Width - RightPane.TextLeft);
      return Math.Max(1, (int)(textWidth / CharWidth));
    }
  }

  // Shows only the differing rows, with a few rows of context around each
  // difference.
  [Browsable(false)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  public bool ChangesOnly
  {
    get => changesOnly;
    set
    {
      if (changesOnly == value)
        return;
      changesOnly = value;
      // The shown rows must exist before the scrollbars and ViewRowOf use them.
      BuildViewRows();
      UpdateScrollBars();
      // Centres the caret's row.
      TopRow = ViewRowOf(ActivePane.CaretRow) - VisibleRows / 2;
      RefreshView();
      StateChanged?.Invoke(this, EventArgs.Empty);
    }
  }

  // How many rows are actually shown on screen, which is fewer than all
  // rows when only the changes are shown.
  public int ViewRowCount => viewRows?.Length ?? Result.Rows.Length;

  // The row of Result.Rows that is shown at the given screen row.
  public int DiffRowAt(int viewRow) =>
    viewRows is null ? viewRow : viewRows[viewRow];

  // The screen row where the given row is shown; a row not shown maps to
  // the next shown one.
  public int ViewRowOf(int diffRow)
  {
    if (viewRowOfDiffRow is null)
      return diffRow;
    return viewRowOfDiffRow[Math.Clamp(diffRow, 0, viewRowOfDiffRow.Length - 1)];
  }

  // Whether the given row of Result.Rows is shown on screen: only when all
  // rows are shown, or when it lies inside a block of differences or the
  // few rows of context around that block.
  public bool IsShown(int diffRow)
  {
    if (viewRows is null)
      return true;
    var viewRow = ViewRowOf(diffRow);
    // A row not shown maps to the next shown row, which holds a different diff row, or to the end
    // of the list.
    return viewRow < viewRows.Length && viewRows[viewRow] == diffRow;
  }

  // Whether some rows not shown lie right above the given screen row: where
  // a block joins the text above it with more than the context in between.
  public bool HasGapBefore(int viewRow)
  {
    if (viewRows is null || viewRow >= viewRows.Length)
      return false;
    return viewRow == 0
      ? viewRows[0] > 0
      : viewRows[viewRow] != viewRows[viewRow - 1] + 1;
  }

  // Whether some rows not shown lie below the last screen row.
  public bool HasGapAtEnd =>
    viewRows is { Length: > 0 } && viewRows[^1] < Result.Rows.Length - 1;

  // The rows shown in the case of only the changes: the ones where the two
  // files differ, with up to ContextLines rows before and after each block.
  // Null when all rows are shown instead.
  private void BuildViewRows()
  {
    viewRows = null;
    viewRowOfDiffRow = null;
    // Without any difference there is nothing to show, so the view falls back to every row.
    if (!changesOnly || Result.Blocks.Length == 0)
      return;
    var count = Result.Rows.Length;
    var rows = new List<int>();
    foreach (var block in Result.Blocks) {
      // Where the context overlaps the previous block's, it starts after
      // the rows already taken.
      var first = Math.Max(block.StartRow - ContextLines,
        rows.Count > 0 ? rows[^1] + 1 : 0);
      // EndRow is exclusive; with ContextLines 3 a block of rows 10..12 shows rows 7 to 14.
      var last = Math.Min(count, block.EndRow + ContextLines);
      for (var row = first; row < last; row++)
        rows.Add(row);
    }
    viewRows = [.. rows];

    // Built from the end backwards: a row not shown stands where the next
    // shown one does, and the end of the list is where nothing follows.
    viewRowOfDiffRow = new int[count + 1];
    var view = viewRows.Length;
    // Starts at count so that the extra slot past the last row gets filled as well.
    for (var row = count; row >= 0; row--) {
      if (view > 0 && viewRows[view - 1] == row)
        view--;
      viewRowOfDiffRow[row] = view;
    }
  }

  public TextDocument Document(Side side) =>
    side == Side.Left ? LeftDocument : RightDocument;

  public DiffPane Pane(Side side) =>
    side == Side.Left ? LeftPane : RightPane;

  public void Recompare()
  {
    // An edit may have removed lines under a caret of the other side.
    LeftPane.ClampCaret();
    RightPane.ClampCaret();
    Result = LineDiffer.Compare(LeftDocument.Lines, RightDocument.Lines);
    inlineCache.Clear();
    BuildViewRows();
    // Measured after tab expansion, so this width is in display columns and not in characters.
    maxLineWidth = 0;
    foreach (var line in LeftDocument.Lines)
      maxLineWidth = Math.Max(maxLineWidth, TabExpander.DisplayLength(line));
    foreach (var line in RightDocument.Lines)
      maxLineWidth = Math.Max(maxLineWidth, TabExpander.DisplayLength(line));
    // The caret may have ended in a difference or left one.
    selectedRow = ActivePane.CaretRow;
    currentBlock = Result.BlockAtRow(selectedRow);
    UpdateScrollBars();
    RefreshView();
    StateChanged?.Invoke(this, EventArgs.Empty);
  }

  /// <summary>
  /// Expects a row that has a line on both sides; the caller must not pass a row that exists on one
  /// side only.
  /// </summary>
  public (List<CharRange> Left, List<CharRange> Right) InlineDiff(int row)
  {
    if (!inlineCache.TryGetValue(row, out var ranges)) {
      var diffRow = Result.Rows[row];
      ranges = InlineDiffer.Compare(
        LeftDocument.Lines[diffRow.LeftLine],
        RightDocument.Lines[diffRow.RightLine]);
      inlineCache[row] = ranges;
    }
    return ranges;
  }

  public void EnsureRowVisible(int diffRow)
  {
    var row = ViewRowOf(diffRow);
    if (row < TopRow)
      TopRow = row;
    else if (row >= TopRow + VisibleRows)
      TopRow = row - VisibleRows + 1;
  }

  public void EnsureColumnVisible(int displayColumn)
  {
    if (displayColumn < LeftColumn)
      LeftColumn = Math.Max(0, displayColumn - 4);
    else if (displayColumn >= LeftColumn + VisibleColumns)
      LeftColumn = displayColumn - VisibleColumns + 4;
  }

  // Scrolls by the wheel clicks given in the amount the Windows settings
  // define per click; the panes move with it through the resulting value.
  public void ScrollByWheel(int delta, bool horizontal)
  {
    var lines = SystemInformation.MouseWheelScrollLines;
    if (lines <= 0)
      lines = 3;
    // The leftover below one full click of 120 is kept, so high-resolution wheels that send small
    // deltas still scroll once they add up. With 3 lines per click, a delta of 40 gives 120 and
    // scrolls one line.
    var accumulated = (horizontal ? horizontalWheel : verticalWheel) + delta * lines;
    var clicks = accumulated / 120;
    accumulated -= clicks * 120;
    if (horizontal) {
      horizontalWheel = accumulated;
      // The horizontal scroll moves two columns per line of wheel scroll.
      LeftColumn -= clicks * 2;
    } else {
      verticalWheel = accumulated;
      TopRow -= clicks;
    }
  }

  // Makes the difference at the given row of Result.Rows the active one.
  public void SelectRow(int row)
  {
    var block = Result.BlockAtRow(row);
    if (row == selectedRow && block == currentBlock)
      return;
    selectedRow = row;
    currentBlock = block;
    RefreshView();
    StateChanged?.Invoke(this, EventArgs.Empty);
  }

  // The row the active difference is judged from: the row it starts at
  // when there is one, else the caret's.
  private int ReferenceRow =>
    currentBlock < 0 ? ActivePane.CaretRow : Result.Blocks[currentBlock].StartRow;

  public bool CanGoToNextBlock => FindNextBlock() >= 0;
  public bool CanGoToPreviousBlock => FindPreviousBlock() >= 0;

  public void GoToNextBlock() => GoToBlock(FindNextBlock());
  public void GoToPreviousBlock() => GoToBlock(FindPreviousBlock());

  private int FindNextBlock()
  {
    // Counting from the active block's start, and not from the caret, keeps a caret inside a block
    // from selecting that same block again.
    var reference = ReferenceRow;
    for (var index = 0; index < Result.Blocks.Length; index++) {
      if (Result.Blocks[index].StartRow > reference)
        return index;
    }
    return -1;
  }

  private int FindPreviousBlock()
  {
    var reference = ReferenceRow;
    for (var index = Result.Blocks.Length - 1; index >= 0; index--) {
      if (Result.Blocks[index].StartRow < reference)
        return index;
    }
    return -1;
  }

  // Moves the active pane's caret to the given difference, so that the
  // other pane follows through the synchronised scrolling, and scrolls so
  // that the difference shows fully when that fits the window.
  public void GoToBlock(int index)
  {
    if (index < 0 || index >= Result.Blocks.Length)
      return;
    var block = Result.Blocks[index];
    ActivePane.MoveCaret(new TextPosition(block.Start(ActivePane.Side), 0), false);
    var first = ViewRowOf(block.StartRow);
    var last = ViewRowOf(block.EndRow - 1) + 1;
    if (first < TopRow || last > TopRow + VisibleRows)
      // A difference that fits well leaves a few rows above it in view.
      TopRow = last - first < VisibleRows - 6 ? first - 3 : first;
    selectedRow = block.StartRow;
    currentBlock = index;
    RefreshView();
    StateChanged?.Invoke(this, EventArgs.Empty);
  }

  public bool CanUndo => undoOrder.Count > 0;
  public bool CanRedo => redoOrder.Count > 0;

  // Undoes the last edit in time of either side; the caret moves to the
  // pane the edit was made on, which also makes the undone row visible.
  public void Undo()
  {
    if (undoOrder.Count == 0)
      return;
    var side = undoOrder[^1];
    undoOrder.RemoveAt(undoOrder.Count - 1);
    // The side is moved to the other list before the document acts, so both lists stay in step
    // even when Undo gives no position.
    redoOrder.Add(side);
    if (Document(side).Undo() is { } position)
      ShowEdit(side, position);
  }

  public void Redo()
  {
    if (redoOrder.Count == 0)
      return;
    var side = redoOrder[^1];
    redoOrder.RemoveAt(redoOrder.Count - 1);
    undoOrder.Add(side);
    if (Document(side).Redo() is { } position)
      ShowEdit(side, position);
  }

  private void ShowEdit(Side side, TextPosition position)
  {
    var pane = Pane(side);
    // Moving its caret is the only way to have the other pane scrolled to
    // the same row; the focus follows the edit when a pane had it.
    var hadFocus = LeftPane.Focused || RightPane.Focused;
    SetActivePane(pane);
    // The focus is not taken from outside controls such as the path box.
    if (hadFocus && !pane.Focused)
      pane.Focus();
    pane.MoveCaret(position, false);
  }

  private void OnUndoStepAdded(Side side)
  {
    undoOrder.Add(side);
    // A new edit makes anything undone unreachable by redo.
    redoOrder.Clear();
    var other = side == Side.Left ? Side.Right : Side.Left;
    // A new edit on one side makes the other side's redo steps stale, because the shared redo
    // order was just cleared.
    Document(other).ClearRedo();
    // Stops the other side's next edit from merging into an undo step recorded before this one,
    // which would break the shared order.
    Document(other).BreakUndoMerge();
  }

  private void ForgetHistory(Side side)
  {
    // Takes away every entry for that side, so Undo never asks a document with no history to undo.
    undoOrder.RemoveAll(s => s == side);
    redoOrder.RemoveAll(s => s == side);
  }

  // The rows a copy acts on: first..last from Result.Rows in the active pane
  // when it has a selection, else the lines of the current difference.
  public bool CanCopy => CopyRange is not null;

  public (int First, int Last)? CopyRange
  {
    get
    {
      if (SelectionRows(ActivePane) is { } rows)
        return rows;
      if (currentBlock >= 0)
        return (Result.Blocks[currentBlock].StartRow,
          Result.Blocks[currentBlock].EndRow - 1);
      return null;
    }
  }

  public (int First, int Last)? SelectionRows(DiffPane pane)
  {
    var start = pane.SelectionStart;
    var end = pane.SelectionEnd;
    // A selection that ends at the start of a line does not take that line.
    var lastLine = end.Column == 0 && end.Line > start.Line ? end.Line - 1 : end.Line;
    // A selection must cover at least two whole lines before it counts as rows.
    if (lastLine <= start.Line)
      return null;  // nothing or a selection within one line
    return (Result.RowOfLine(pane.Side, start.Line),
      Result.RowOfLine(pane.Side, lastLine));
  }

  // Replaces on the other side the lines covered by the copied rows with
  // those of the given side, as one undo step on the other side.
  public void CopyToOtherSide(Side from)
  {
    if (CopyRange is not { } range)
      return;
    var (first, last) = range;
    var other = from == Side.Left ? Side.Right : Side.Left;
    var (fromLine, fromCount) = LinesInRows(from, first, last);
    var (toLine, toCount) = LinesInRows(other, first, last);
    // The lines are copied out first because ReplaceLines changes the other document, and that can
    // recompare and replace Result.
    var lines = Document(from).Lines.Skip(fromLine).Take(fromCount).ToList();
    // Copying an identical text records no undo step at all.
    if (Document(other).Lines.Skip(toLine).Take(toCount).SequenceEqual(lines))
      return;
    Document(other).ReplaceLines(toLine, toCount, lines);
  }

  // The lines of the given side covered by the rows: from the first row's
  // line up to the line of the row after the last, or the end of the
  // document.
  private (int Line, int Count) LinesInRows(Side side, int first, int last)
  {
    var start = Result.Rows[first].Line(side);
    var end = last + 1 < Result.Rows.Length
      ? Result.Rows[last + 1].Line(side)
      : Document(side).LineCount;
    // A row present on one side only gives a count of 0 on the other, so the copy becomes an
    // insertion or a deletion.
    return (start, end - start);
  }

  private void RefreshView()
  {
    LeftPane.Invalidate();
    RightPane.Invalidate();
    overview.Invalidate();
    LeftPane.UpdateCaretPosition();
    RightPane.UpdateCaretPosition();
  }

  // Both panes scroll by lines of the same height; the horizontal scrolling
  // goes by letters, shared between them like the rows.
  private void UpdateScrollBars()
  {
    var totalRows = ViewRowCount;
    vScroll.Minimum = 0;
    // A range of 0 to totalRows-1 with LargeChange of VisibleRows lets the bar reach exactly
    // TopRow's own limit.
    vScroll.Maximum = Math.Max(0, totalRows - 1);
    vScroll.LargeChange = VisibleRows;
    vScroll.SmallChange = 1;
    vScroll.Enabled = totalRows > VisibleRows;

    hScroll.Minimum = 0;
    // Matches LeftColumn's limit of maxLineWidth + 2 - VisibleColumns.
    hScroll.Maximum = maxLineWidth + 1;
    hScroll.LargeChange = VisibleColumns;
    hScroll.SmallChange = 1;
    hScroll.Enabled = maxLineWidth + 2 > VisibleColumns;

    // The current values stay, but only within the range that fits now.
    // Forcing them to change makes them apply through the same properties
    // as everything else, invalidating the panes.
    var top = topRow;
    // Setting -1 first makes the setter run even when the value is unchanged, because a clamped
    // value equal to the field returns early.
    topRow = -1;
    TopRow = top;
    var left = leftColumn;
    leftColumn = -1;
    LeftColumn = left;
  }

  // The change map at the left, the two panes with the middle between them,
  // then the one scrollbar at the right, and, below the map and the panes,
  // the horizontal scrollbar.
  protected override void OnLayout(LayoutEventArgs? levent)
  {
    base.OnLayout(levent);
    // The layout is skipped while minimised, when the sizes would go negative.
    if (ClientSize.Width <= 0 || ClientSize.Height <= 0)
      return;
    var markerWidth = LogicalToDeviceUnits(16);
    var middle = LogicalToDeviceUnits(4);
    var scrollWidth = SystemInformation.VerticalScrollBarWidth;
    var scrollHeight = SystemInformation.HorizontalScrollBarHeight;
    var height = Math.Max(0, ClientSize.Height - scrollHeight);
    var paneWidth = Math.Max(0, ClientSize.Width - markerWidth - middle - scrollWidth);
    // Any odd pixel goes to the right pane.
    var leftWidth = paneWidth / 2;
    overview.Bounds = new Rectangle(0, 0, markerWidth, height);
    LeftPane.Bounds = new Rectangle(markerWidth, 0, leftWidth, height);
    RightPane.Bounds = new Rectangle(markerWidth + leftWidth + middle, 0,
      paneWidth - leftWidth, height);
    vScroll.Bounds = new Rectangle(ClientSize.Width - scrollWidth, 0, scrollWidth, height);
    hScroll.Bounds = new Rectangle(markerWidth, height,
      ClientSize.Width - markerWidth - scrollWidth, scrollHeight);
    UpdateScrollBars();
  }

  protected override void Dispose(bool disposing)
  {
    if (disposing)
      TextFont.Dispose();
    base.Dispose(disposing);
  }
}
