namespace Summon.Core;

public static partial class Matcher
{
    /// <summary>
    /// The query's characters in order in the lowered name, the first of them at a word start.
    /// Scores below a keyword start (560), less for every character skipped between the first and
    /// the last one matched, never below 1; 0 for no match.
    /// </summary>
    private static int Fuzzy(string q, Item it)
    {
        string s = it.Lower;
        int best = 0;
        for (int start = s.IndexOf(q[0]); start >= 0; start = s.IndexOf(q[0], start + 1))
        {
            if (!Boundary(it.Name, start)) continue;
            int at = start, n = 1;
            while (n < q.Length && (at = s.IndexOf(q[n], at + 1)) >= 0) n++;
            // The rest of the query is not in order after this start, so no later start fits either.
            if (n < q.Length) break;
            int skipped = at - start + 1 - q.Length;
            best = Math.Max(best, Math.Max(1, 500 - 10 * skipped));
        }
        return best;
    }
}
