using ZalveRio.Diff;

namespace ZalveRio.Tests;

public class DiffTests
{
    // Line 1 changed, line 3 deleted on the right, line "f" inserted at its end.
    private static readonly string[] Left = ["a", "b", "c", "d", "e"];
    private static readonly string[] Right = ["a", "B", "c", "e", "f"];

    [Fact]
    public void LineDifferPairsChangedRunsAndLeavesDeletedAndInsertedLinesOnOneSide()
    {
        var result = LineDiffer.Compare(Left, Right);

        Assert.Equal(new[]
        {
            new DiffRow(DiffKind.Equal, 0, 0),
            new DiffRow(DiffKind.Modified, 1, 1),
            new DiffRow(DiffKind.Equal, 2, 2),
            new DiffRow(DiffKind.LeftOnly, 3, 3),
            new DiffRow(DiffKind.Equal, 4, 3),
            new DiffRow(DiffKind.RightOnly, 5, 4),
        }, result.Rows);
        // Each block reads as row start, exclusive row end, then start and count on the left and
        // on the right. A zero count marks the empty side.
        Assert.Equal(new[]
        {
            new DiffBlock(1, 2, 1, 1, 1, 1),
            new DiffBlock(3, 4, 3, 1, 3, 0),
            new DiffBlock(5, 6, 5, 0, 4, 1),
        }, result.Blocks);
    }

    [Fact]
    public void DiffResultMapsLinesToRowsAndRowsToBlocks()
    {
        var result = LineDiffer.Compare(Left, Right);

        Assert.Equal(4, result.RowOfLine(Side.Left, 4));
        Assert.Equal(4, result.RowOfLine(Side.Right, 3));
        // Lines past the end clamp to the last line's row.
        Assert.Equal(5, result.RowOfLine(Side.Right, 99));
        // Even with no left lines at all, the answer is row 0, not -1.
        Assert.Equal(0, LineDiffer.Compare([], ["x"]).RowOfLine(Side.Left, 3));
        // Rows outside every block give -1. So does row 6, one past the last row.
        Assert.Equal(-1, result.BlockAtRow(2));
        Assert.Equal(1, result.BlockAtRow(3));
        Assert.Equal(-1, result.BlockAtRow(6));
    }

    [Fact]
    public void InlineDifferComparesByTokens()
    {
        // Whole tokens are compared, so "x" against "yy" is one range each. The adjacent changed
        // tokens "+" and "2" merge into (10, 2).
        var (left, right) = InlineDiffer.Compare("int x = 1;", "int yy = 1+2;");

        Assert.Equal(new[] { new CharRange(4, 1) }, left);
        Assert.Equal(new[] { new CharRange(4, 2), new CharRange(10, 2) }, right);
        // Letter-and-digit runs and whitespace runs are single tokens, and each punctuation
        // character stands alone.
        Assert.Equal(new[] { new CharRange(0, 2), new CharRange(2, 1), new CharRange(3, 1), new CharRange(4, 1), new CharRange(5, 2), new CharRange(7, 1) },
            InlineDiffer.Tokenize("x1 +=  y"));
    }

    [Fact]
    public void InlineDifferMarksEverythingChangedOnLinesTooLongToDiff()
    {
        // Long enough that the token diff is skipped. The whole line is then one changed range,
        // and the empty side gets none.
        var line = new string('a', 10001);

        var (left, right) = InlineDiffer.Compare(line, "");

        Assert.Equal(new[] { new CharRange(0, line.Length) }, left);
        Assert.Empty(right);
    }

    [Fact]
    public void InlineDifferAlignPadsChangedRunsToTheSameWidth()
    {
        var (left, right) = InlineDiffer.Align("ab cd;", "ab wxyz;");

        // The shorter changed run is padded to the other's width: "cd" gets 2 to match "wxyz",
        // which gets 0.
        Assert.Equal(new[] { new AlignedSegment("ab ", 0, false), new AlignedSegment("cd", 2, true), new AlignedSegment(";", 0, false) }, left);
        Assert.Equal(new[] { new AlignedSegment("ab ", 0, false), new AlignedSegment("wxyz", 0, true), new AlignedSegment(";", 0, false) }, right);
    }

    [Fact]
    public void MyersFindsALongestCommonSubsequenceInIncreasingOrder()
    {
        // A fixed seed keeps the 500 runs repeatable. Three values and lengths under 12 force many
        // repeats and ties.
        var random = new Random(7);
        for (int run = 0; run < 500; run++)
        {
            var a = Enumerable.Range(0, random.Next(12)).Select(_ => random.Next(3)).ToArray();
            var b = Enumerable.Range(0, random.Next(12)).Select(_ => random.Next(3)).ToArray();

            var matches = Myers.Matches(a, b);

            Assert.Equal(LongestCommonLength(a, b), matches.Count);
            for (int i = 0; i < matches.Count; i++)
            {
                Assert.Equal(a[matches[i].A], b[matches[i].B]);
                // Matches must rise strictly on both sides, or they would not form a common
                // subsequence.
                Assert.True(i == 0 || (matches[i].A > matches[i - 1].A && matches[i].B > matches[i - 1].B));
            }
        }
    }

    /// <summary>
    /// Reference by dynamic programming: table[i, j] is the longest common length of a[i..] and
    /// b[j..]. The extra zero row and column end the recursion.
    /// </summary>
    private static int LongestCommonLength(int[] a, int[] b)
    {
        var table = new int[a.Length + 1, b.Length + 1];
        for (int i = a.Length - 1; i >= 0; i--)
            for (int j = b.Length - 1; j >= 0; j--)
                table[i, j] = a[i] == b[j] ? table[i + 1, j + 1] + 1 : Math.Max(table[i + 1, j], table[i, j + 1]);
        return table[0, 0];
    }
}
