namespace Summon.Core;

/// <summary>Times as Summon stores them: Unix seconds.</summary>
public static class Fmt
{
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public static DateTime Local(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;

    /// <summary>Short text for a stored time; 0 means it never happened.</summary>
    public static string When(long unix)
    {
        if (unix == 0) return "never";
        var t = Local(unix);
        return t.Date == DateTime.Today ? "today at " + t.ToString("HH:mm") : t.ToString("d MMM yyyy, HH:mm");
    }
}
