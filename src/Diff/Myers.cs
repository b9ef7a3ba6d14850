/*
 * Finds matched index pairs between two int sequences using Myers' O(ND) bisection. Matches sets a
 * deadline and calls Diff. Diff strips the common prefix and suffix and hands the middle to
 * Bisect. Bisect runs forward and reverse searches until they overlap, then Split sends each half
 * back through Diff. Every call appends to one shared list in this order: prefix, left half, right
 * half, suffix. That order keeps the pairs increasing.
 */
using System;
using System.Collections.Generic;

namespace ZalveRio.Diff;

/// <summary>
/// Myers O(ND) sequence comparison over int sequences — lines and tokens each map to an
/// int id and go through the same code. Returns every matched pair in increasing order.
/// </summary>
public static class Myers
{
    /// <summary>Matched index pairs (one from each sequence) in increasing order.</summary>
    public static List<(int A, int B)> Matches(int[] a, int[] b, TimeSpan? timeout = null)
    {
        var result = new List<(int A, int B)>();
        // A null timeout means no deadline, because DateTime.MaxValue is never passed.
        var deadline = timeout is { } t ? DateTime.UtcNow + t : DateTime.MaxValue;
        Diff(a, b, 0, a.Length, 0, b.Length, result, deadline);
        return result;
    }

    private static void Diff(int[] a, int[] b, int aLo, int aHi, int bLo, int bHi,
        List<(int, int)> matches, DateTime deadline)
    {
        while (aLo < aHi && bLo < bHi && a[aLo] == b[bLo])
        {
            matches.Add((aLo++, bLo++));
        }
        int trailing = 0;
        // The bounds stop the suffix scan from running into the prefix already consumed. The
        // suffix pairs are only added after the middle, which keeps the list in order.
        while (aLo < aHi - trailing && bLo < bHi - trailing && a[aHi - trailing - 1] == b[bHi - trailing - 1])
            trailing++;

        // If either side of the middle is empty, nothing in it can match, so it is skipped.
        if (aLo < aHi - trailing && bLo < bHi - trailing)
            Bisect(a, b, aLo, aHi - trailing, bLo, bHi - trailing, matches, deadline);

        for (int i = trailing; i > 0; i--)
            matches.Add((aHi - i, bHi - i));
    }

    private static void Bisect(int[] a, int[] b, int aLo, int aHi, int bLo, int bHi,
        List<(int, int)> matches, DateTime deadline)
    {
        int n = aHi - aLo, m = bHi - bLo;
        // max is the largest d either search needs before the two must meet; for example, n=3 and
        // m=4 give max=4. v1 and v2 are indexed by diagonal k plus off and hold the furthest x
        // reached, where -1 means not reached yet.
        int max = (n + m + 1) / 2;
        int off = max;
        int size = 2 * max + 2;
        var v1 = new int[size];
        var v2 = new int[size];
        Array.Fill(v1, -1);
        Array.Fill(v2, -1);
        // Seeding diagonal 1 with 0 makes the d=0 step on diagonal 0 start at x=0.
        v1[off + 1] = 0;
        v2[off + 1] = 0;

        int delta = n - m;
        // When delta is odd, the paths can first meet on a forward step; when it is even, on a
        // reverse step. Overlap is tested only on that step.
        bool oddDelta = delta % 2 != 0;

        // Forward/reverse diagonal bounds; narrowed by 2 whenever a path runs past the edges.
        int d1 = 0, d2 = 0, r1 = 0, r2 = 0;

        for (int d = 0; d < max; d++)
        {
            // If the loop stops here, or ends without a split, no pairs are recorded for this
            // range, so all of its elements stay unmatched.
            if (DateTime.UtcNow > deadline) break;

            for (int k = -d + d1; k <= d - d2; k += 2)
            {
                int ki = off + k;
                // Extend whichever neighbour diagonal reached further: k+1 keeps the same x, while
                // k-1 adds one.
                int x1 = (k == -d || (k != d && v1[ki - 1] < v1[ki + 1])) ? v1[ki + 1] : v1[ki - 1] + 1;
                int y1 = x1 - k;
                while (x1 < n && y1 < m && a[aLo + x1] == b[bLo + y1]) { x1++; y1++; }
                v1[ki] = x1;

                // A path past the end of a or b has left the grid, so the bounds narrow and later
                // rounds skip those diagonals.
                if (x1 > n) d2 += 2;
                else if (y1 > m) d1 += 2;
                else if (oddDelta)
                {
                    // Reverse x counts from the end, so the reverse diagonal that lines up with
                    // forward diagonal k is delta minus k.
                    int ki2 = off + delta - k;
                    // The paths overlap once the forward and reverse x values together cover all n
                    // elements.
                    if (ki2 >= 0 && ki2 < size && v2[ki2] != -1 && x1 >= n - v2[ki2])
                    {
                        Split(a, b, aLo, aHi, bLo, bHi, x1, y1, matches, deadline);
                        return;
                    }
                }
            }

            for (int k = -d + r1; k <= d - r2; k += 2)
            {
                int ki = off + k;
                int x2 = (k == -d || (k != d && v2[ki - 1] < v2[ki + 1])) ? v2[ki + 1] : v2[ki - 1] + 1;
                int y2 = x2 - k;
                // Same snake, read backwards from the high ends of both ranges.
                while (x2 < n && y2 < m && a[aHi - x2 - 1] == b[bHi - y2 - 1]) { x2++; y2++; }
                v2[ki] = x2;

                if (x2 > n) r2 += 2;
                else if (y2 > m) r1 += 2;
                else if (!oddDelta)
                {
                    int ki2 = off + delta - k;
                    if (ki2 >= 0 && ki2 < size && v1[ki2] != -1)
                    {
                        // Split at the forward path's end point on the matching diagonal; y
                        // follows from x minus that diagonal.
                        int x1 = v1[ki2], y1 = off + x1 - ki2;
                        if (x1 >= n - x2)
                        {
                            Split(a, b, aLo, aHi, bLo, bHi, x1, y1, matches, deadline);
                            return;
                        }
                    }
                }
            }
        }
    }

    private static void Split(int[] a, int[] b, int aLo, int aHi, int bLo, int bHi,
        int x, int y, List<(int, int)> matches, DateTime deadline)
    {
        // The lower half recurses first, so its pairs are appended before those of the upper half.
        Diff(a, b, aLo, aLo + x, bLo, bLo + y, matches, deadline);
        Diff(a, b, aLo + x, aHi, bLo + y, bHi, matches, deadline);
    }
}
