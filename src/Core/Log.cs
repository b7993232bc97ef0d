namespace Summon.Core;

/// <summary>summon.log in the data folder. A write that fails is dropped: the log must never stop Summon.</summary>
public static class Log
{
    private static readonly object Gate = new();

    public static void Write(string line)
    {
        try
        {
            lock (Gate)
                File.AppendAllText(Path.Combine(Paths.DataDir, "summon.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line}{Environment.NewLine}");
        }
        catch { }
    }
}
