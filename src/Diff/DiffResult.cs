using System;

namespace ZalveRio.Diff;

/// <summary>
/// The full alignment: the rows shown in the panes plus the runs of changed rows ("blocks").
/// </summary>
public class DiffResult
{
    /// <summary>For each line on a side, the index of the row that displays it.</summary>
    private readonly int[] leftLineToRow;
    private readonly int[] rightLineToRow;
    /// <summary>For each row, the index of the block it belongs to, or -1 for an equal row.</summary>
    private readonly int[] rowToBlock;

    public DiffResult(DiffRow[] rows, DiffBlock[] blocks, int leftLineCount, int rightLineCount)
    {
        Rows = rows;
        Blocks = blocks;

        // Sized by line count, so a row pointing at an end position (left-only or right-only
        // filler) must not be recorded; HasLeft/HasRight gate that.
        leftLineToRow = new int[leftLineCount];
        rightLineToRow = new int[rightLineCount];
        rowToBlock = new int[rows.Length];
        // Equal rows are in no block, so -1 stays for them.
        Array.Fill(rowToBlock, -1);

        for (int i = 0; i < rows.Length; i++)
        {
            if (rows[i].HasLeft) leftLineToRow[rows[i].LeftLine] = i;
            if (rows[i].HasRight) rightLineToRow[rows[i].RightLine] = i;
        }
        for (int b = 0; b < blocks.Length; b++)
            for (int r = blocks[b].StartRow; r < blocks[b].EndRow; r++)
                rowToBlock[r] = b;
    }

    public DiffRow[] Rows { get; }
    public DiffBlock[] Blocks { get; }

    /// <summary>Row displaying a given line of a side.</summary>
    public int RowOfLine(Side side, int line)
    {
        int[] map = side == Side.Left ? leftLineToRow : rightLineToRow;
        // Lines past either end clamp to the first or last line, and an empty side maps every line
        // to row 0.
        return map.Length == 0 ? 0 : map[Math.Clamp(line, 0, map.Length - 1)];
    }

    /// <summary>Block containing a row, or -1 when the row is equal (blocks never span equal rows).</summary>
    public int BlockAtRow(int row) => row < 0 || row >= rowToBlock.Length ? -1 : rowToBlock[row];
}
