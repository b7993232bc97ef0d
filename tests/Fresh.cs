using Summon.Core;
using Xunit;

// SUMMON_DATA and the browser folders are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Summon.Tests;

/// <summary>A fresh temporary data folder for each test, as a scratch copy of Summon would use.</summary>
static class Fresh
{
    public static string Folder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "summon-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static Db Db()
    {
        Environment.SetEnvironmentVariable("SUMMON_DATA", Folder());
        return new Db();
    }

    /// <summary>An index on a fresh database, its own items loaded as App loads them at start.</summary>
    public static Core.Index Index(Db db)
    {
        var index = new Core.Index(db);
        index.ReloadMine(snapshot: false);
        return index;
    }

    public static Item Window(string title, string exe) => new Item
    {
        Kind = Kind.Window, Key = "win:" + Path.GetFileName(exe), Name = title, Target = exe,
        Keywords = Path.GetFileNameWithoutExtension(exe), Hwnd = 42, Pid = 4242,
    }.Prep();
}
