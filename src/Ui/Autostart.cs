using Microsoft.Win32;

namespace Summon.Ui;

/// <summary>
/// Starting with Windows, the standard way: the per-user Run key, no service, no
/// task, no administrator rights.
/// </summary>
public static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Only a string value counts as switched on; a missing key or a value of another kind reads as
    /// off.
    /// </summary>
    public static bool On()
    {
        using var k = Registry.CurrentUser.OpenSubKey(RunKey);
        return k?.GetValue("Summon") is string;
    }

    public static void Set(bool on)
    {
        using var k = Registry.CurrentUser.CreateSubKey(RunKey);
        // The path is quoted so a folder with spaces still starts the right program, and --tray is
        // passed with it.
        if (on) k.SetValue("Summon", "\"" + Environment.ProcessPath + "\" --tray");
        else k.DeleteValue("Summon", false);
    }

    /// <summary>First switch-on: sign in starts Summon, which is the whole point.</summary>
    public static void FirstRun()
    {
        try
        {
            // Nothing is written to the registry when Paths.Scratch is set.
            if (Core.Paths.Scratch) return;
            using var k = Registry.CurrentUser.CreateSubKey(@"Software\Summon");
            if (k.GetValue("AutostartSet") is not null)
            {
                // Already chosen once: only repoint a Run entry that still exists.
                if (On()) Set(true);
                return;
            }
            // The marker is written before the Run entry, so switching autostart off later is
            // never undone on the next start.
            k.SetValue("AutostartSet", 1, RegistryValueKind.DWord);
            Set(true);
        }
        catch (Exception e) { Core.Log.Write("Autostart: " + e.Message); }
    }
}
