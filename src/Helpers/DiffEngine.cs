/*
 * Computes a word-level diff of two strings. Both are split into words and a longest common
 * subsequence of words is found by dynamic programming. The two word lists are then walked against
 * it to emit Equal, Removed and Added segments, and runs of the same type are joined. For example,
 * "the red cat" to "the blue cat" gives Equal "the", Removed "red", Added "blue", Equal "cat".
 */
using System.Collections.Generic;

namespace WelriLor.Helpers;

public enum DiffType { Equal, Removed, Added }

public record DiffSegment(string Text, DiffType Type);

public static class DiffEngine
{
    public static List<DiffSegment> ComputeWordDiff(string oldText, string newText)
    {
        var oldWords = Tokenize(oldText);
        var newWords = Tokenize(newText);

        var segments = new List<DiffSegment>();

        // LCS-based diff
        var lcs = ComputeLcs(oldWords, newWords);

        int oi = 0, ni = 0, li = 0;

        while (oi < oldWords.Length || ni < newWords.Length)
        {
            // A word is kept only when both lists stand at the next LCS word; otherwise the gap
            // before it is drained, removals first, and because the LCS is a subsequence of both
            // lists each side stops at that word or at its end.
            if (li < lcs.Count && oi < oldWords.Length && ni < newWords.Length
                && oldWords[oi] == lcs[li] && newWords[ni] == lcs[li])
            {
                // Common word
                segments.Add(new DiffSegment(lcs[li], DiffType.Equal));
                oi++;
                ni++;
                li++;
            }
            else
            {
                // Removed words
                while (oi < oldWords.Length && (li >= lcs.Count || oldWords[oi] != lcs[li]))
                {
                    segments.Add(new DiffSegment(oldWords[oi], DiffType.Removed));
                    oi++;
                }

                // Added words
                while (ni < newWords.Length && (li >= lcs.Count || newWords[ni] != lcs[li]))
                {
                    segments.Add(new DiffSegment(newWords[ni], DiffType.Added));
                    ni++;
                }
            }
        }

        return MergeAdjacentSegments(segments);
    }

    private static string[] Tokenize(string text)
    {
        if (string.IsNullOrEmpty(text)) return Array.Empty<string>();
        // Splits on the space character only, so tabs and line breaks stay inside words, and
        // comparison is ordinal and case-sensitive.
        return text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }

    private static List<string> ComputeLcs(string[] a, string[] b)
    {
        int m = a.Length, n = b.Length;
        // dp[i, j] holds the LCS length of the first i words of a and the first j words of b, so
        // the table needs (m+1)*(n+1) ints.
        var dp = new int[m + 1, n + 1];

        for (int i = 1; i <= m; i++)
        {
            for (int j = 1; j <= n; j++)
            {
                dp[i, j] = a[i - 1] == b[j - 1]
                    ? dp[i - 1, j - 1] + 1
                    : Math.Max(dp[i - 1, j], dp[i, j - 1]);
            }
        }

        // Backtrack to find LCS
        var lcs = new List<string>();
        int x = m, y = n;
        // Walks back from dp[m, n]; on a tie it steps back in b, which settles on one of possibly
        // several LCSs.
        while (x > 0 && y > 0)
        {
            if (a[x - 1] == b[y - 1])
            {
                lcs.Add(a[x - 1]);
                x--;
                y--;
            }
            else if (dp[x - 1, y] > dp[x, y - 1])
                x--;
            else
                y--;
        }

        lcs.Reverse();
        return lcs;
    }

    private static List<DiffSegment> MergeAdjacentSegments(List<DiffSegment> segments)
    {
        if (segments.Count == 0) return segments;

        var merged = new List<DiffSegment> { segments[0] };

        for (int i = 1; i < segments.Count; i++)
        {
            var last = merged[^1];
            if (last.Type == segments[i].Type)
            {
                // Joins with a single space, so the original spacing between words is not kept in
                // merged text.
                merged[^1] = new DiffSegment(last.Text + " " + segments[i].Text, last.Type);
            }
            else
            {
                merged.Add(segments[i]);
            }
        }

        return merged;
    }
}
