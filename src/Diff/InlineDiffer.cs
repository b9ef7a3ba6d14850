using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalveRio.Diff;

/// <summary>Diffs the two sides of a modified line down to tokens (words / non-word runs).</summary>
public static class InlineDiffer
{
    /// <summary>Very long lines are treated as fully changed rather than diffed.</summary>
    private const int MaxLineLength = 10000;

    /// <summary>
    /// Returns the character ranges (into <paramref name="left"/> and <paramref name="right"/>)
    /// that differ between the two lines.
    /// </summary>
    public static (List<CharRange> Left, List<CharRange> Right) Compare(string left, string right)
    {
        if (left.Length > MaxLineLength || right.Length > MaxLineLength)
            return (WholeLine(left), WholeLine(right));

        var leftTokens = Tokenize(left);
        var rightTokens = Tokenize(right);
        var ids = new Dictionary<string, int>(StringComparer.Ordinal);
        var leftIds = ToIds(left, leftTokens, ids);
        var rightIds = ToIds(right, rightTokens, ids);

        // The short timeout keeps one long line from stalling the display; on timeout fewer tokens
        // match and more text is marked changed.
        var common = Myers.Matches(leftIds, rightIds, TimeSpan.FromMilliseconds(100));
        var leftMatched = new bool[leftIds.Length];
        var rightMatched = new bool[rightIds.Length];
        foreach (var (li, ri) in common)
        {
            leftMatched[li] = true;
            rightMatched[ri] = true;
        }

        return (Unmatched(leftTokens, leftMatched), Unmatched(rightTokens, rightMatched));
    }

    /// <summary>
    /// Breaks both sides into aligned segments: <see cref="AlignedSegment.Changed"/> runs are
    /// padded to equal width so the two lines stay in step.
    /// </summary>
    public static (List<AlignedSegment> Left, List<AlignedSegment> Right) Align(string left, string right)
    {
        var leftSegments = new List<AlignedSegment>();
        var rightSegments = new List<AlignedSegment>();

        if (left.Length > MaxLineLength || right.Length > MaxLineLength)
        {
            AddGap(leftSegments, rightSegments, left, right);
            return (leftSegments, rightSegments);
        }

        var leftTokens = Tokenize(left);
        var rightTokens = Tokenize(right);
        var ids = new Dictionary<string, int>(StringComparer.Ordinal);
        var leftIds = ToIds(left, leftTokens, ids);
        var rightIds = ToIds(right, rightTokens, ids);

        // A sentinel at the end ensures the final unmatched run is flushed.
        var common = Myers.Matches(leftIds, rightIds, TimeSpan.FromMilliseconds(100));
        // The sentinel indices equal the token counts, so the check below skips reading a token
        // for it.
        common.Add((leftTokens.Count, rightTokens.Count));

        int li = 0, ri = 0;
        foreach (var (mli, mri) in common)
        {
            AddGap(leftSegments, rightSegments,
                TokenText(left, leftTokens, li, mli), TokenText(right, rightTokens, ri, mri));
            // Only real matches add shared text; the sentinel stops here.
            if (mli < leftTokens.Count)
            {
                string text = left.Substring(leftTokens[mli].Start, leftTokens[mli].Length);
                AddCommon(leftSegments, rightSegments, text);
            }
            li = mli + 1;
            ri = mri + 1;
        }
        return (leftSegments, rightSegments);
    }

    private static string TokenText(string line, List<CharRange> tokens, int from, int to) =>
        from >= to ? "" : line[tokens[from].Start..tokens[to - 1].End];

    /// <summary>An unmatched run: equal-width placeholders keep the two sides in step.</summary>
    private static void AddGap(List<AlignedSegment> left, List<AlignedSegment> right, string leftText, string rightText)
    {
        if (leftText.Length == 0 && rightText.Length == 0) return;
        // Each side is padded to the longer text, e.g. "ab" against "wxyz" gives pads of 2 and 0.
        int pad = Math.Max(leftText.Length, rightText.Length);
        left.Add(new AlignedSegment(leftText, pad - leftText.Length, true));
        right.Add(new AlignedSegment(rightText, pad - rightText.Length, true));
    }

    /// <summary>Common text merges into a preceding common segment so long shared runs stay compact.</summary>
    private static void AddCommon(List<AlignedSegment> left, List<AlignedSegment> right, string text)
    {
        // Checking the left list alone is enough because both lists always grow together and hold
        // the same Changed flags.
        if (left.Count > 0 && !left[^1].Changed)
        {
            left[^1] = left[^1] with { Text = left[^1].Text + text };
            right[^1] = right[^1] with { Text = right[^1].Text + text };
        }
        else
        {
            left.Add(new AlignedSegment(text, 0, false));
            right.Add(new AlignedSegment(text, 0, false));
        }
    }

    private static List<CharRange> WholeLine(string line) =>
        line.Length == 0 ? new List<CharRange>() : new List<CharRange> { new(0, line.Length) };

    /// <summary>
    /// Splits a line into tokens: runs of word characters (letters, digits, underscore) and,
    /// separately, runs of whitespace. Every other character is its own token, so punctuation
    /// and operators diff individually.
    /// </summary>
    public static List<CharRange> Tokenize(string line)
    {
        var tokens = new List<CharRange>();
        int i = 0;
        while (i < line.Length)
        {
            int start = i;
            if (IsWordChar(line[i]))
            {
                while (i < line.Length && IsWordChar(line[i])) i++;
            }
            else if (char.IsWhiteSpace(line[i]))
            {
                while (i < line.Length && char.IsWhiteSpace(line[i])) i++;
            }
            else
            {
                i++;
            }
            // Tokens cover the line with no gaps or overlaps, so ranges built from them map
            // straight back to characters.
            tokens.Add(new CharRange(start, i - start));
        }
        return tokens;
    }

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    private static int[] ToIds(string line, List<CharRange> tokens, Dictionary<string, int> ids)
    {
        var result = new int[tokens.Count];
        for (int i = 0; i < tokens.Count; i++)
        {
            string text = line.Substring(tokens[i].Start, tokens[i].Length);
            if (!ids.TryGetValue(text, out int id)) { id = ids.Count; ids.Add(text, id); }
            result[i] = id;
        }
        return result;
    }

    /// <summary>Token ranges not covered by the matches, merged into maximal character ranges.</summary>
    private static List<CharRange> Unmatched(List<CharRange> tokens, bool[] matched)
    {
        var ranges = new List<CharRange>();
        int i = 0;
        while (i < tokens.Count)
        {
            if (matched[i]) { i++; continue; }
            int start = tokens[i].Start;
            while (i < tokens.Count && !matched[i]) i++;
            // tokens[i - 1] is the last unmatched token of this run, because the loop stops at the
            // first matched one or at the end.
            ranges.Add(new CharRange(start, tokens[i - 1].End - start));
        }
        return ranges;
    }
}
