/*
 * Collects latency samples into three shared lists and summarizes them as count, median, 95th
 * percentile and maximum. Add and Stats lock on the list itself, so samples may come from any
 * thread. Report writes one line to the log, only when the variable was 1.
 */
using Summon.Core;

namespace Summon.Ui;

// Timings of appearing, first paint and answering, written to the log when SUMMON_PERF is 1
public static class Perf
{
    public static readonly List<double> Shown = new();
    public static readonly List<double> Painted = new();
    public static readonly List<double> Answered = new();
    /// <summary>
    /// Read once when the class is first used, so changing the variable later has no effect.
    /// </summary>
    static readonly bool ToLog = Environment.GetEnvironmentVariable("SUMMON_PERF") == "1";

    public static void Add(List<double> list, double ms)
    {
        lock (list)
        {
            list.Add(ms);
            // Keeps the latest 5000 samples by dropping the oldest one.
            if (list.Count > 5000) list.RemoveAt(0);
        }
    }

    public static (int N, double Median, double P95, double Max) Stats(List<double> list)
    {
        lock (list)
        {
            if (list.Count == 0) return (0, 0, 0, 0);
            var s = list.OrderBy(x => x).ToList();
            // Sorted copy: with 20 samples the median is s[10], the upper middle, and p95 is
            // s[Min(19, 19)], equal to the max; one sample gives s[0] for all three.
            return (s.Count, s[s.Count / 2], s[Math.Min(s.Count - 1, (int)(s.Count * 0.95))], s[^1]);
        }
    }

    public static string Line(string name, List<double> list)
    {
        var (n, med, p95, max) = Stats(list);
        return $"{name}: n={n} median={med:0.0} ms p95={p95:0.0} ms max={max:0.0} ms";
    }

    public static void Report(int items)
    {
        if (!ToLog) return;
        Log.Write($"Perf over {items} items | {Line("appear", Shown)} | {Line("first paint", Painted)} | {Line("answer", Answered)}");
    }
}
