namespace Summon.Core;

/// <summary>
/// Where Summon keeps its data. The variables are read on every call, so a test can point each
/// database at a folder of its own.
/// </summary>
public static class Paths
{
    /// <summary>True when SUMMON_DATA names a scratch data folder: a development copy.</summary>
    public static bool Scratch => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SUMMON_DATA"));

    public static string DataDir => Scratch
        ? Environment.GetEnvironmentVariable("SUMMON_DATA")!
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Summon");

    public static string DbFile => Path.Combine(DataDir, "summon.db");

    /// <summary>SUMMON_DEMO=1: the index uses what is saved and never crawls.</summary>
    public static bool Demo => Environment.GetEnvironmentVariable("SUMMON_DEMO") == "1";

    public static void EnsureDataDir() => Directory.CreateDirectory(DataDir);
}
