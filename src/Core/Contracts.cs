using System;
using System.Runtime.InteropServices;

namespace Summon.Core;

/// <summary>The engine hands back exactly one of these when Enter is pressed.</summary>
public sealed class Outcome
{
    /// <summary>
    /// Defaults to success, so an Outcome built without setting Ok counts as having worked.
    /// </summary>
    public bool Ok = true;
    public string? Message;

    /// <summary>Destructive things ask first.</summary>
    public (string Question, string Yes, Func<Outcome> Go)? Confirm;

    /// <summary>
    /// False means the bar closes after the action. Say and Ask set it so the message or question
    /// stays visible.
    /// </summary>
    public bool KeepOpen;

    /// <summary>
    /// Shorthand for a silent success that closes the bar.
    /// </summary>
    public static Outcome Done => new();
    public static Outcome Say(string message, bool ok = true) => new() { Message = message, Ok = ok, KeepOpen = true };
    public static Outcome Ask(string question, string yes, Func<Outcome> go)
        => new() { Confirm = (question, yes, go), KeepOpen = true };
}

public static partial class Matcher
{
    public const int Strong = 600;
    private const int Lowest = int.MinValue / 2;     // keeps the maths clear of overflow

    /// <summary>Letters and digits get a bit each; other ASCII shares one bit, everything
    /// beyond ASCII another. Spaces are left out.</summary>
    public static ulong MaskOf(string lower)
    {
        // Bits 0-25 are a-z, 26-35 are 0-9, 36 is any other ASCII and 37 is anything beyond ASCII.
        // A query bit the entry lacks rules out a plain match before any string search.
        ulong m = 0;
        foreach (char c in lower)
        {
            if (c is >= 'a' and <= 'z') m |= 1UL << (c - 'a');
            else if (c is >= '0' and <= '9') m |= 1UL << (26 + c - '0');
            else if (c != ' ')
            {
                if (c < 128) m |= 1UL << 36;         // Other ASCII characters and punctuation
                else m |= 1UL << 37;                 // Emoji and everything from other scripts
            }
        }
        return m;
    }

    /// <summary>
    /// A word starts at index 0, at the first letter or digit after a non-alphanumeric, at a
    /// lower-to-upper change ("eX") and at a letter-to-digit change ("v2").
    /// </summary>
    private static bool Boundary(string name, int i)
    {
        if (i == 0) return true;
        char prev = name[i - 1], cur = name[i];
        if (!char.IsLetterOrDigit(prev)) return char.IsLetterOrDigit(cur);
        return char.IsUpper(cur) && char.IsLower(prev) || char.IsDigit(cur) && char.IsLetter(prev);
    }

    /// <summary>'Windows XP Mode' -> 'wxm'. One lowered letter or digit per word start,
    /// up to 24 wide; fewer than two gives an empty string.</summary>
    public static string InitialsOf(string name)
    {
        // Names with more than 24 word starts keep only the first 24 initials.
        Span<char> buf = stackalloc char[24];
        int n = 0;
        for (int i = 0; i < name.Length && n < buf.Length; i++)
            if (char.IsLetterOrDigit(name[i]) && Boundary(name, i))
                buf[n++] = char.ToLowerInvariant(name[i]);
        if (n >= 2) return new string(buf[..n]);
        return "";
    }

    /// <summary>
    /// A typed query, lowered and split into words, with a mask for the whole text and for each word.
    /// </summary>
    public readonly struct Query
    {
        public readonly string Text;
        public readonly ulong Mask;
        public readonly string[] Words;
        public readonly ulong[] WordMasks;
        public Query(string typed)
        {
            // Runs of spaces collapse to one, so "  Note   pad " becomes "note pad" and the
            // whole-phrase search sees single spaces.
            Text = string.Join(' ', typed.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));
            Mask = MaskOf(Text);
            Words = Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            WordMasks = Words.Select(MaskOf).ToArray();
        }
    }

    /// <summary>
    /// Returns 0 for no match. An empty query scores 0 for every item.
    /// </summary>
    public static int Score(in Query q, Item it, bool typos = false)
    {
        if (q.Text.Length == 0) return 0;
        bool phrase = q.Words.Length > 1;
        int score = One(q.Text, q.Mask, it, phrase, typos);
        // The whole phrase is tried first. Only when it misses does every word have to match on
        // its own.
        if (score > 0 || !phrase) return score;
        int sum = 0;
        for (int i = 0; i < q.Words.Length; i++)
        {
            int s = One(q.Words[i], q.WordMasks[i], it, false, typos);
            if (s == 0) return 0;
            sum += s;
        }
        // Per-word matches rank below a phrase hit: words scoring 800 and 600 give 700 - 40 = 660.
        // The result never falls below 1, so a full match is never read as a miss.
        return Math.Max(1, sum / q.Words.Length - 40);
    }

    private static int One(string q, ulong qmask, Item it, bool phrase, bool typos)
    {
        int best = 0;
        // Bits the query has that the entry lacks; any of them rules out a plain match.
        ulong missing = qmask & ~it.Mask;
        if (missing == 0)
        {
            string name = it.Lower;
            int hit = name.IndexOf(q, StringComparison.Ordinal);
            // A name equal to the query scores 1000. A prefix loses a point per extra character,
            // up to 40: "note" in "notepad" gives 897.
            if (hit == 0) best = name.Length == q.Length ? 1000 : 900 - Math.Min(name.Length - q.Length, 40);
            else if (hit > 0)
            {
                // Look for an occurrence that starts a word
                int h = hit;
                bool word = false;
                // Walks later occurrences until one starts a word. When none is left, IndexOf
                // returns -1 and the loop ends with word false.
                while (h > 0)
                {
                    // Boundary reads the original Name for case changes, using an index found in
                    // Lower, so the two are assumed to line up character for character.
                    if (Boundary(it.Name, h)) { word = true; break; }
                    h = name.IndexOf(q, h + 1, StringComparison.Ordinal);
                }
                if (word) best = 800 - Math.Min(h, 40);
                else if (q.Length > 1) best = 640 - Math.Min(hit, 40);
            }

            // Initials are tried only for single words, and only when the name scored below an
            // exact initials hit (790).
            if (!phrase && best < 790 && q.Length >= 2)
            {
                string ini = it.Initials;
                if (ini.Length >= q.Length)
                {
                    if (ini.StartsWith(q, StringComparison.Ordinal))
                        best = Math.Max(best, ini.Length == q.Length ? 790 : 770 - Math.Min(ini.Length - q.Length, 20));
                    else if (q.Length >= 3 && ini.Contains(q, StringComparison.Ordinal))
                        best = Math.Max(best, 700);
                }
                // Fuzzy runs only when nothing above matched.
                if (best == 0) best = Fuzzy(q, it);
            }
        }

        // Typos: only when nothing else matched, and only if the query has at most two
        // characters the entry lacks.
        if (best == 0 && typos && !phrase && q.Length >= 4 && System.Numerics.BitOperations.PopCount(missing) <= 2)
            best = Typo(q, it.Lower, it.Name);

        // Keywords only count when the name scores below them.
        if (best < 560 && it.Keywords.Length > 0 && (qmask & ~it.KwMask) == 0)
        {
            string kw = it.Keywords;
            int i = kw.IndexOf(q, StringComparison.Ordinal);
            // Skips occurrences that sit inside a keyword. Each one gives 400 for queries of 3 or
            // more characters. The loop stops at an occurrence at index 0 or after ' ' or ';', or
            // at -1.
            for (; i > 0 && kw[i - 1] is not (' ' or ';'); i = kw.IndexOf(q, i + 1, StringComparison.Ordinal))
                if (q.Length >= 3) best = Math.Max(best, 400);
            // A match at the start of a keyword scores 560. This stays below Strong (600) and
            // below every word-start name match.
            if (i >= 0) best = Math.Max(best, 560);
        }
        return best;
    }

    /// <summary>
    /// Restricted Damerau-Levenshtein distance from the query to the closest-reading prefix of the
    /// segment; gives up as soon as a whole row exceeds the limit.
    /// </summary>
    private static int PrefixDistance(string q, ReadOnlySpan<char> seg, int limit)
    {
        int n = q.Length, m = seg.Length;
        Span<int> p = stackalloc int[m + 1], d = stackalloc int[m + 1], cur = stackalloc int[m + 1];
        // d holds the previous row and p the one before it. p is needed for the transposition
        // step.
        for (int j = 0; j <= m; j++) d[j] = j;
        for (int i = 1; i <= n; i++)
        {
            cur[0] = i;
            int rowMin = cur[0];
            for (int j = 1; j <= m; j++)
            {
                int cost = q[i - 1] == seg[j - 1] ? 0 : 1;
                int v = Math.Min(Math.Min(d[j] + 1, cur[j - 1] + 1), d[j - 1] + cost);  // deletion, insertion, substitution
                if (i > 1 && j > 1 && q[i - 1] == seg[j - 2] && q[i - 2] == seg[j - 1])
                    v = Math.Min(v, p[j - 2] + 1);                                      // adjacent transposition (restricted)
                cur[j] = v;
                if (v < rowMin) rowMin = v;
            }
            // every later row is at least this row's minimum
            if (rowMin > limit) return rowMin;
            Span<int> t = p;
            p = d;
            d = cur;
            cur = t;
        }

        // whichever prefix of the segment reads best
        int best = int.MaxValue;
        // Prefixes shorter than n - limit are skipped, since their distance is at least n - j,
        // which is more than limit.
        for (int j = Math.Max(0, n - limit); j <= m; j++) best = Math.Min(best, d[j]);
        return best;
    }

    private static int Typo(string q, string s, string name)
    {
        // One typo is allowed below 8 characters, two from 8 up.
        int limit = q.Length >= 8 ? 2 : 1;
        int best = int.MaxValue;
        int at = 0;
        // Only the first 8 word starts are tried, which bounds the cost on long names.
        for (int seg = 0, i = 0; i < s.Length && seg < 8; i++)
        {
            if (!char.IsLetterOrDigit(s[i]) || !Boundary(name, i)) continue;
            seg++;
            // Up to one character more than the query is compared, so an inserted letter still
            // fits.
            int take = Math.Min(q.Length + 1, s.Length - i);
            if (take < q.Length - limit) continue;
            // A typo keeps the first letter, or swaps the first two.
            if (s[i] != q[0] && (take == 1 || s[i + 1] != q[0] || s[i] != q[1])) continue;
            int d = PrefixDistance(q, s.AsSpan(i, take), limit);
            // Strictly less, so the earliest segment still wins a tie.
            if (d < best) { best = d; at = i; }
        }
        if (best > limit) return 0;
        // Each edit costs 60 and a match past the first word costs 20 more: one typo in a later
        // word gives 440.
        return 520 - 60 * best - (at > 0 ? 20 : 0);
    }

}

/// <summary>
/// One result row: what it shows, what it launches and how it scored.
/// </summary>
public sealed class Item
{
    public Kind Kind;
    public ulong Mask;
    public ulong KwMask;
    public int Uses;
    public long LastUsed;
    public nint Hwnd;
    public int Pid;
    public Func<Outcome>? Run;
    public int Score;
    public bool Refused;

    /// <summary>Fills the lowered name, initials and masks the matcher works on.</summary>
    public Item Prep()
    {
        // Prep must run again after Name or Keywords change, or the masks and initials go stale.
        Lower = Name.ToLowerInvariant();
        Mask = Matcher.MaskOf(Lower);
        Initials = Matcher.InitialsOf(Name);
        KwMask = Keywords.Length == 0 ? 0UL : Matcher.MaskOf(Keywords);
        return this;
    }

    public bool IsLnk => Target.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase);
    public bool IsPackaged => Kind == Kind.App && Target.StartsWith("shell:AppsFolder", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// This relies on the declared order of Kind: every kind up to Custom is learned from use.
    /// </summary>
    public bool Learned => Kind <= Kind.Custom;

    public static string Label(Kind k) => k switch
    {
        Kind.App => "App",
        Kind.Setting => "Setting",
        Kind.File => "File",
        Kind.Folder => "Folder",
        Kind.Bookmark => "Bookmark",
        Kind.Window => "Window",
        Kind.System => "Command",
        Kind.QuickLink => "Quick link",
        Kind.Custom => "My command",
        Kind.Web => "Web search",
        Kind.Calc => "Calculator",
        Kind.Unit => "Conversion",
        Kind.Url => "Web address",
        Kind.Path => "Path",
        Kind.Run => "Command line",
        Kind.Close => "Close app",
        _ => "",
    };

    public string Key = "";
    public string Name = "";             // text shown
    public string Sub = "";               // what draws beneath name
    public string Target = "";
    public string Args = "";
    public string IconRef = "";  // icon reference (path, asset name...)
    public string Glyph = "";
    public string Tag = "";
    public string Source = "";
    public string Keywords = "";              // searched when the name scores weakly
    public string Lower = "";
    public string Initials = "";
}
