using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalveRio.Diff;

/// <summary>
/// Aligns the two line sequences. Equal runs become <see cref="DiffKind.Equal"/> rows;
/// each gap between them is paired off as <see cref="DiffKind.Modified"/> rows where possible
/// and the remainder is left unpaired, so a deleted or inserted block of lines shows up as a
/// left-only or right-only block rather than as a wall of modified lines.
/// </summary>
public static class LineDiffer
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    public static DiffResult Compare(IReadOnlyList<string> left, IReadOnlyList<string> right)
    {
        // Both sides share one id table so equal lines get equal ids; ordinal comparison means
        // case or culture never makes two lines match.
        var ids = new Dictionary<string, int>(StringComparer.Ordinal);
        var leftIds = ToIds(left, ids);
        var rightIds = ToIds(right, ids);
        // Matches come back in increasing order on both sides, so the loop below can walk them
        // once and treat each stretch between consecutive matches as one gap.
        var common = Myers.Matches(leftIds, rightIds, Timeout);

        // Capacity is a lower bound: every line lands in a row, so there are at least as many rows
        // as the longer side has lines.
        var rows = new List<DiffRow>(Math.Max(left.Count, right.Count));
        var blocks = new List<DiffBlock>();
        int l = 0, r = 0;
        foreach (var (la, ra) in common)
        {
            AddGap(rows, blocks, l, la, r, ra);
            rows.Add(new DiffRow(DiffKind.Equal, la, ra));
            l = la + 1;
            r = ra + 1;
        }
        // Flushes the trailing gap after the last match, or the whole file when nothing matched.
        AddGap(rows, blocks, l, left.Count, r, right.Count);
        return new DiffResult(rows.ToArray(), blocks.ToArray(), left.Count, right.Count);
    }

    private static int[] ToIds(IReadOnlyList<string> lines, Dictionary<string, int> ids)
    {
        var result = new int[lines.Count];
        for (int i = 0; i < lines.Count; i++)
        {
            if (!ids.TryGetValue(lines[i], out int id)) { id = ids.Count; ids.Add(lines[i], id); }
            result[i] = id;
        }
        return result;
    }

    private static void AddGap(List<DiffRow> rows, List<DiffBlock> blocks,
        int leftStart, int leftEnd, int rightStart, int rightEnd)
    {
        int leftCount = leftEnd - leftStart, rightCount = rightEnd - rightStart;
        if (leftCount == 0 && rightCount == 0) return;

        int startRow = rows.Count;
        int paired = Math.Min(leftCount, rightCount);
        for (int k = 0; k < paired; k++)
            rows.Add(new DiffRow(DiffKind.Modified, leftStart + k, rightStart + k));
        for (int k = paired; k < leftCount; k++)
            rows.Add(new DiffRow(DiffKind.LeftOnly, leftStart + k, rightEnd));
        for (int k = paired; k < rightCount; k++)
            rows.Add(new DiffRow(DiffKind.RightOnly, leftEnd, rightStart + k));
        // A block covers rows [startRow, rows.Count), so it never spans an equal row.
        blocks.Add(new DiffBlock(startRow, rows.Count, leftStart, leftCount, rightStart, rightCount));
    }
}
