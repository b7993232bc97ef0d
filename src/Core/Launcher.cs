using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace Summon.Core;

/// <summary>
/// Runs what a row stands for: the verbs each kind of row offers, the built-in system commands,
/// and the guarded closing of windows and ending of programs.
/// </summary>
public static partial class Launcher
{
    /// <summary>When set, Danger actions are only logged and traced, never carried out.</summary>
    public static bool DryRun;

    /// <summary>
    /// What the dev harness reads back: every action actually carried out in this process.
    /// Capped so a long-running instance cannot grow it without bound.
    /// </summary>
    public static readonly List<string> Trace = [];

    /// <summary>Opens Settings.</summary>
    public static Action? OpenSettings;

    /// <summary>Rebuilds Summon's discovered list in the background.</summary>
    public static Action? RebuildIndex;

    /// <summary>Stops Summon's background work and closes it.</summary>
    public static Action? Quit;

    /// <summary>Pins or unpins a row on the empty bar.</summary>
    public static Action<Item>? TogglePin;

    /// <summary>Asks what this row should be called from now on.</summary>
    public static Action<Item>? AskAlias;

    /// <summary>Programs Windows depends on, which Summon never closes or ends.</summary>
    private static readonly HashSet<string> Critical = new(StringComparer.OrdinalIgnoreCase)
    {
        "system", "idle", "registry", "smss", "csrss", "wininit", "winlogon", "services", "lsass", "lsaiso",
        "svchost", "dwm", "fontdrvhost", "sihost", "ctfmon", "taskhostw", "runtimebroker", "shellexperiencehost",
        "startmenuexperiencehost", "searchhost", "searchui", "searchapp", "textinputhost", "audiodg", "conhost",
        "spoolsv", "msmpeng", "securityhealthservice", "securityhealthsystray", "memory compression", "dllhost",
        "wudfhost", "applicationframehost", "logonui", "lockapp", "userinit", "explorer", "summon",
        "systemsettings", "rdpclip", "wlanext", "dashost", "nissrv", "smartscreen", "sgrmbroker", "secure system"
    };

    /// <summary>
    /// In a scratch build, the only program that may be closed or ended; nothing at all unless one
    /// is named. Null in a normal build.
    /// </summary>
    private static readonly string? CloseOnly = Paths.Scratch
        ? Environment.GetEnvironmentVariable("SUMMON_DEV_CLOSE_ONLY") ?? "\0"
        : null;

    /// <summary>
    /// Locked because actions can be traced from more than one thread. Once 500 entries are reached
    /// the oldest one is dropped, keeping the newest 500.
    /// </summary>
    private static void Did(string what)
    {
        lock (Trace)
        {
            Trace.Add(what);
            if (Trace.Count > 500) Trace.RemoveAt(0);
        }
    }

    /// <summary>
    /// The built-in commands; each is run by its id through <see cref="SystemCommand" />.
    /// Built fresh on every call.
    /// </summary>
    public static List<Item> SystemCommands()
    {
        Item C(string id, string name, string sub, string glyph, string words) => new()
        {
            Kind = Kind.System, Source = "mine", Key = "sys:" + id, Name = name, Sub = sub,
            Target = id, Glyph = glyph, Keywords = words
        };
        return
        [
            C("lock", "Lock", "Lock this PC", "\uE72E", "lock screen"),
            C("sleep", "Sleep", "Put this PC to sleep", "\uE708", "suspend standby"),
            C("restart", "Restart", "Restart this PC", "\uE777", "reboot"),
            C("shutdown", "Shut down", "Turn this PC off", "\uE7E8", "shutdown power off turn off"),
            C("signout", "Sign out", "Sign out of Windows", "\uF3B1", "log off logout log out signout"),
            C("emptybin", "Empty Recycle Bin", "Permanently delete everything in the Recycle Bin", "\uE74D",
                "trash bin delete recycle"),
            C("taskmgr", "Task Manager", "Open Task Manager", "\uE9D9", "processes task manager performance"),
            C("summon-settings", "Summon settings", "Open Summon's settings", "\uE713", "preferences options summon"),
            C("summon-rebuild", "Rebuild Summon's index", "Read apps, files and bookmarks again", "\uE72C", "reindex refresh index summon"),
            C("summon-quit", "Quit Summon", "Close Summon until it is started again", "\uE8BB", "exit close summon")
        ];
    }

    private static Outcome SystemCommand(string id) => id switch
    {
        "lock" => Danger("lock this PC", () => Native.LockWorkStation()),
        "taskmgr" => Shell("taskmgr.exe"),
        "summon-settings" => Show(OpenSettings),
        "summon-rebuild" => Show(RebuildIndex, "Rebuilding the index in the background."),
        "summon-quit" => Show(Quit),
        "sleep" => Outcome.Ask("Put this PC to sleep now?", "Yes, sleep",
            () => Danger("put this PC to sleep", () => Native.SetSuspendState(false, false, false))),
        "restart" => Outcome.Ask("Restart this PC now? Unsaved work in open programs may be lost.", "Yes, restart",
            () => Danger("restart this PC", () => Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 0")
            { CreateNoWindow = true, UseShellExecute = false })?.Dispose())),
        "shutdown" => Outcome.Ask("Shut this PC down now? Unsaved work in open programs may be lost.", "Yes, shut down",
            () => Danger("shut this PC down", () => Process.Start(new ProcessStartInfo("shutdown.exe", "/s /t 0")
            { CreateNoWindow = true, UseShellExecute = false })?.Dispose())),
        "signout" => Outcome.Ask("Sign out of Windows now? Open programs will be closed.", "Yes, sign out",
            () => Danger("sign out of Windows", () => Native.ExitWindowsEx(0, 0))),
        "emptybin" => EmptyBin(),
        _ => Outcome.Say("Summon does not know that command.", false)
    };

    /// <summary>Raises one of Summon's own hooks and says what it started, if anything.</summary>
    private static Outcome Show(Action? act, string? said = null)
    {
        act?.Invoke();
        // With no message the hook's effect speaks for itself and the bar just closes as done.
        return said == null ? Outcome.Done : Outcome.Say(said, true);
    }

    /// <summary>
    /// Counts what the Recycle Bins of the fixed drives hold and asks before emptying them all.
    /// A count that cannot be read is asked about as "everything".
    /// </summary>
    private static Outcome EmptyBin()
    {
        // -1 stands for "no drive answered". The first successful query lifts it to 0 before
        // adding, so one readable drive makes the count exact, and a total of 0 means every
        // readable bin is empty.
        long items = -1;
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed))
        {
            var info = new Native.SHQUERYRBINFO { cbSize = Marshal.SizeOf<Native.SHQUERYRBINFO>() };
            // A nonzero return leaves this drive out of the count. The empty call below still
            // covers all bins.
            if (Native.SHQueryRecycleBin(drive.Name, ref info) == 0)
                items = Math.Max(items, 0) + info.i64NumItems;
        }

        // Only a count known to be zero skips the question. An unreadable count (-1) still asks,
        // worded as "everything".
        if (items == 0) return Outcome.Say("The Recycle Bin is already empty.", true);

        var what = items < 0 ? "everything" : items == 1 ? "the 1 item" : $"all {items:N0} items";
        return Outcome.Ask($"Permanently delete {what} in the Recycle Bin? This cannot be undone.", "Yes, empty it",
            () => Danger("empty the Recycle Bin", () => Native.SHEmptyRecycleBin(IntPtr.Zero, null, 7)));
    }

    /// <summary>
    /// Runs a custom command: a PowerShell script through powershell.exe, anything else directly,
    /// each from its own folder.
    /// </summary>
    private static Outcome RunProgram(string program, string args)
    {
        // Surrounding quotes and whitespace are removed before environment variables are expanded,
        // so the .ps1 test and the working folder see the real path.
        program = Environment.ExpandEnvironmentVariables(program.Trim().Trim('"'));
        if (program.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase))
            return Shell("powershell.exe", $"-NoProfile -ExecutionPolicy Bypass -File \"{program}\" {args}",
                dir: Path.GetDirectoryName(program) ?? "");
        return Shell(program, args, dir: Path.GetDirectoryName(program) ?? "");
    }

    /// <summary>The one place a Danger action runs: traced when done, and in a dry run only logged.</summary>
    private static Outcome Danger(string what, Action act)
    {
        // A dry run returns before act runs. Every lock, sleep, restart, shut down, sign out and
        // bin empty passes through here.
        if (DryRun)
        {
            Did($"dry-run:{what}");
            Log.Write($"Dry run: would {what}.");
            return Outcome.Say($"Dry run: Summon would now {what}. Nothing was done.", true);
        }
        // The trace is written before the action runs, so a failed action still shows up as
        // attempted.
        try { Did($"system:{what}"); act(); return Outcome.Done; }
        catch (Exception e) { return Outcome.Say($"That did not work: {e.Message}", false); }
    }

    private static Outcome Shell(string file, string args = "", string verb = "", string dir = "")
    {
        try
        {
            var psi = new ProcessStartInfo(file) { UseShellExecute = true, Arguments = args };
            if (verb.Length > 0) psi.Verb = verb;
            // A folder that does not exist is ignored, so the process keeps the default working
            // folder instead of failing.
            if (dir.Length > 0 && Directory.Exists(dir)) psi.WorkingDirectory = dir;
            // The trace records only the verb and file name, never the arguments.
            Did($"{(verb.Length > 0 ? verb : "open")}:{Path.GetFileName(file.TrimEnd('\\', '/'))}");
            Process.Start(psi)?.Dispose();
            return Outcome.Done;
        }
        catch (Win32Exception e) when (e.NativeErrorCode == 1223)
        { return Outcome.Say("Cancelled at the Windows permission prompt.", false); }
        catch (Exception e) { return Outcome.Say($"Could not open it: {e.Message}", false); }
    }

    /// <summary>A file path for the actions that need one, whatever kind the row is.</summary>
    public static string PathOf(Item it) => it.Kind switch
    {
        Kind.App => it.IsPackaged ? "" : it.Args.Length > 0 ? it.Args : it.Target,
        Kind.File or Kind.Folder or Kind.Path => it.Target,
        Kind.Window => it.Target,
        Kind.QuickLink => IsWeb(it.Target) ? "" : Environment.ExpandEnvironmentVariables(it.Target),
        _ => ""
    };

    private static bool IsWeb(string s) =>
        s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
        s.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    /// <summary>The keyboard verbs that apply to this row (the first is the default for Enter).</summary>
    public static List<(string Id, string Label, string Sub)> Actions(Item it, bool pinned)
    {
        var list = new List<(string, string, string)>();
        var path = PathOf(it);

        switch (it.Kind)
        {
            case Kind.Window:
                list.Add(("open", "Switch to this window", "Enter"));
                list.Add(("close-window", "Close this window", ""));
                break;
            case Kind.Calc or Kind.Unit:
                list.Add(("open", "Copy the answer", "Enter"));
                break;
            case Kind.Bookmark or Kind.Web or Kind.Url:
                list.Add(("open", "Open in the default browser", "Enter"));
                list.Add(("copy", "Copy the address", "Ctrl+Shift+C"));
                break;
            case Kind.Run:
                list.Add(("open", "Run", "Enter"));
                list.Add(("admin", "Run as administrator", "Ctrl+Shift+Enter"));
                break;
            case Kind.Close:
                list.Add(("open", it.Name, "Enter"));
                break;
            case Kind.Setting or Kind.System or Kind.Custom or Kind.Action:
                list.Add(("open", it.Kind == Kind.Setting ? "Open" : "Run", "Enter"));
                break;
            default:
                list.Add(("open", "Open", "Enter"));
                // Admin is offered for unpackaged apps and for runnable or shortcut file types,
                // but only when a path is known.
                if ((it.Kind == Kind.App && !it.IsPackaged) ||
                    (it.Kind != Kind.Folder && Path.GetExtension(path).ToLowerInvariant() is ".exe" or ".bat" or ".cmd" or ".msi" or ".ps1" or ".msc" or ".lnk"))
                    if (path.Length > 0) list.Add(("admin", "Open as administrator", "Ctrl+Shift+Enter"));
                if (path.Length > 0)
                {
                    list.Add(("folder", "Open the containing folder", ""));
                    list.Add(("copy", "Copy the path", "Ctrl+Shift+C"));
                    // Open with is only offered for something that is not a folder, checked on
                    // disk because a Path row may name either.
                    if (it.Kind is Kind.File or Kind.Path && !Directory.Exists(path))
                        list.Add(("openwith", "Open with…", ""));
                }

                break;
        }

        // Pin and alias exist only for learned rows. Windows are excluded because they disappear
        // when closed.
        if (it.Learned && it.Kind != Kind.Window)
        {
            list.Add(("pin", pinned ? "Unpin from the empty bar" : "Pin to the empty bar", "Ctrl+P"));
            list.Add(("alias", "Give it an alias…", ""));
        }

        return list;
    }

    /// <summary>Runs the chosen verb and says what came of it.</summary>
    public static Outcome Do(Item it, string action)
    {
        if (it.Refused) return Outcome.Say(it.Sub, false);
        // A row's own Run replaces only the default verb. Copy, admin and the rest still go
        // through the switch below.
        if (it.Run != null && action == "open") return it.Run();
        var path = PathOf(it);

        switch (action)
        {
            case "pin":
                TogglePin?.Invoke(it);
                return Outcome.Say("Done.", true);
            case "alias":
                AskAlias?.Invoke(it);
                return new Outcome { KeepOpen = true };
            case "copy":
                // Web rows, and quick links whose target is a web address, copy the address. Every
                // other kind copies its file path.
                var what = it.Kind is Kind.Bookmark or Kind.Web or Kind.Url ||
                           it.Kind == Kind.QuickLink && path.Length == 0 ? it.Target : path;
                return what.Length > 0 ? Copy(what, "Copied.") : Outcome.Say("There is no path to copy for this.", false);
            case "folder":
                if (path.Length == 0) return Outcome.Say("This has no folder to show.", false);
                Did("folder");
                try
                {
                    // "/select," opens the parent folder with the item highlighted. It is started
                    // directly because the argument carries its own quotes.
                    var psi = new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = false };
                    Process.Start(psi)?.Dispose();
                }
                catch (Exception e) { return Outcome.Say($"Could not open the folder: {e.Message}", false); }
                return Outcome.Done;
            case "openwith":
                // The path is passed unquoted and can contain spaces.
                return path.Length > 0 ? Shell("rundll32.exe", $"shell32.dll,OpenAs_RunDLL {path}")
                    : Outcome.Say("This cannot be opened with another program.", false);
            case "close-window":
                if (it.Kind != Kind.Window) return Outcome.Say("Only an open window can be closed.", false);
                return AskClose("close", it.Name, it.Target, it.Pid, it.Hwnd);
            case "admin":
                if (it.Kind == Kind.Run)
                    return RunLine(it.Target, admin: true);
                if (it.Kind == Kind.App && !it.IsPackaged)
                    return Shell(it.Target, verb: "runas");
                if (path.Length > 0 && File.Exists(path))
                    return Shell(path, verb: "runas", dir: Path.GetDirectoryName(path) ?? "");
                return Outcome.Say("This cannot be opened as administrator.", false);
            case "none":
                return new Outcome { KeepOpen = true };
        }

        return it.Kind switch
        {
            Kind.App => Shell(it.Target),
            Kind.File or Kind.Folder or Kind.Path => Shell(it.Target, dir: Path.GetDirectoryName(it.Target) ?? ""),
            Kind.Setting => Shell(it.Target, it.Args),
            Kind.Bookmark or Kind.Web or Kind.Url => OpenWeb(it.Target),
            Kind.Window => Switch(it),
            Kind.System => SystemCommand(it.Target),
            Kind.QuickLink => IsWeb(it.Target)
                ? OpenWeb(it.Target)
                : Shell(path, it.Args, dir: Path.GetDirectoryName(path) ?? ""),
            Kind.Custom => RunProgram(it.Target, it.Args),
            Kind.Calc or Kind.Unit => Copy(it.Target, "Copied " + it.Target),
            Kind.Run => RunLine(it.Target, admin: false),
            _ => Outcome.Done
        };
    }

    /// <summary>
    /// Writes the clipboard. A clipboard another program holds for a moment should not become an
    /// error, so this retries a few times before saying it is busy.
    /// </summary>
    private static Outcome Copy(string text, string said)
    {
        for (int attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                // The true argument keeps the text on the clipboard after Summon exits.
                System.Windows.Clipboard.SetDataObject(text, true);
                Did("copy");
                return Outcome.Say(said, true);
            }
            catch (COMException)
            {
                // A clipboard held by another program raises COMException. Four tries 40 ms apart
                // wait at most about 120 ms in total.
                Thread.Sleep(40);
            }
        }
        return Outcome.Say("The clipboard is busy; try again.", false);
    }

    private static Outcome OpenWeb(string url)
    {
        // Only http, https and file addresses reach the shell, so other protocol handlers are
        // never started from a web row.
        if (!IsWeb(url) && !url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            return Outcome.Say("That is not a web address.", false);
        Did("web");
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (Exception e) { return Outcome.Say($"Could not open the browser: {e.Message}", false); }
        return Outcome.Done;
    }

    private static Outcome Switch(Item it)
    {
        if (!Native.IsWindow(it.Hwnd)) return Outcome.Say("That window has gone.", false);
        Did("switch");
        // 9 is SW_RESTORE. A minimized window has to be restored before it is brought to the
        // front.
        if (Native.IsIconic(it.Hwnd)) Native.ShowWindow(it.Hwnd, 9);
        Native.ForceForeground(it.Hwnd);
        return Outcome.Done;
    }

    /// <summary>
    /// Runs what was typed after a ">": a program found by name that opens a window of its own is
    /// started directly; anything else goes to a console that stays open, so output is where the
    /// user can read it.
    /// </summary>
    private static Outcome RunLine(string line, bool admin)
    {
        line = line.Trim();
        if (line.Length == 0) return Outcome.Say("Type a command after the >.", false);

        var (exe, args) = SplitCommand(line);
        var onPath = FindProgram(exe);

        Did(admin ? "run-admin" : "run");
        try
        {
            ProcessStartInfo psi;
            // A program not found by FindProgram includes cmd built-ins such as "dir", which exist
            // only inside cmd. A found console program also goes here so its output stays readable
            // under /k.
            if (onPath == null || !IsWindowed(onPath))
            {
                // A command word, unquoted, or a program with no window: hand the line to cmd, which
                // resolves every shell command and reports every error itself. /s with the line in
                // one more pair of quotes makes cmd strip only that pair, so quotes typed in the
                // line stay as they were.
                psi = new ProcessStartInfo("cmd.exe", $"/s /k \"{line}\"")
                {
                    UseShellExecute = true,
                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                };
            }
            else
                psi = new ProcessStartInfo(onPath, args) { UseShellExecute = true };

            // The runas verb works only with UseShellExecute, which both branches set. Declining
            // the prompt raises Win32Exception 1223, caught below.
            if (admin) psi.Verb = "runas";
            Process.Start(psi)?.Dispose();
            return Outcome.Done;
        }
        catch (Win32Exception e) when (e.NativeErrorCode == 1223)
        { return Outcome.Say("Cancelled at the Windows permission prompt.", false); }
        catch (Exception e) { return Outcome.Say($"Could not run it: {e.Message}", false); }
    }

    /// <summary>The executable (possibly quoted) and the rest of the line.</summary>
    public static (string Exe, string Args) SplitCommand(string line)
    {
        if (line.StartsWith('"'))
        {
            var end = line.IndexOf('"', 1);
            // A quote that is never closed means the whole line, stripped of quotes, is the
            // program. For example "\"C:\\a b\\x.exe -v" gives ("C:\\a b\\x.exe -v", "").
            return end > 0 ? (line[1..end], line[(end + 1)..].Trim()) : (line.Trim('"'), "");
        }
        var split = line.IndexOf(' ');
        // With no quote the program ends at the first space. For example "ping  -n 3 host" gives
        // ("ping", "-n 3 host").
        return split < 0 ? (line, "") : (line[..split], line[(split + 1)..].Trim());
    }

    /// <summary>The full path of a program the way CreateProcess would find it, or null.</summary>
    private static string? FindProgram(string name)
    {
        try
        {
            name = Environment.ExpandEnvironmentVariables(name);
            // A rooted name is checked as given and then with .exe added. PATH is never searched
            // for it.
            if (Path.IsPathRooted(name))
                return File.Exists(name) ? name : File.Exists(name + ".exe") ? name + ".exe" : null;
            // A relative name containing a separator is not looked up, so it falls through to cmd,
            // which resolves it from the user's folder.
            if (name.Contains('\\') || name.Contains('/')) return null;

            // A name that already has an extension is looked up exactly. A bare name tries only
            // .exe and .com in each PATH folder, in PATH order, and the first hit wins.
            var exts = Path.HasExtension(name) ? new[] { "" } : new[] { ".exe", ".com" };
            var path = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (var dir in path.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                foreach (var ext in exts)
                {
                    var full = Path.Combine(dir, name + ext);
                    if (File.Exists(full)) return full;
                }
        }
        catch { }
        return null;
    }

    /// <summary>True for the programs that open a window of their own (the PE subsystem is GUI).</summary>
    private static bool IsWindowed(string exe)
    {
        try
        {
            // Only .exe files are probed. A .com, .bat or anything else found on PATH goes to cmd,
            // whose console then shows its output.
            if (!exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return false;
            using var file = new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var read = new BinaryReader(file);
            // 0x5A4D is "MZ" read little-endian; a file without it is not treated as a windowed
            // program, so the line goes to cmd.
            if (read.ReadUInt16() != 0x5A4D) return false;
            file.Position = 0x3C;
            // Jumps from the DOS header to the PE optional header's Subsystem field: the NT header
            // offset stored at 0x3C, plus 4 for the "PE\0\0" signature, 20 for the file header and
            // 68 into the optional header. Subsystem 2 means a GUI program; a console program
            // reads 3 and so goes to cmd.
            file.Position = read.ReadInt32() + 4 + 20 + 68;
            return read.ReadUInt16() == 2;
        }
        catch { return false; }
    }

    private static readonly HashSet<string> FileEndings = new(StringComparer.OrdinalIgnoreCase)
    {
        "txt", "pdf", "doc", "docx", "xls", "xlsx", "ppt", "pptx", "csv", "jpg", "jpeg", "png", "gif",
        "bmp", "zip", "rar", "exe", "msi", "bat", "cmd", "ps1", "py", "js", "ts", "cs", "json", "xml",
        "html", "htm", "css", "md", "log", "ini", "cfg", "sql", "db", "mp3", "mp4", "mkv", "avi", "mov",
        "wav", "iso", "dll", "lnk", "php", "java", "cpp", "rtf", "svg", "psd"
    };

    /// <summary>
    /// Domain endings that say "this is meant as a web address" rather than "this is a file name"
    /// for a dotted word with no slash and no www. in front.
    /// </summary>
    private static readonly HashSet<string> SiteEndings = new(StringComparer.OrdinalIgnoreCase)
    {
        "com", "org", "net", "in", "io", "co", "uk", "edu", "gov", "dev", "app", "ai", "me", "info",
        "biz", "tv", "us", "de", "fr", "jp", "au", "ca", "ru", "cn", "br", "it", "es", "nl", "se",
        "no", "ch", "at", "be", "dk", "fi", "pl", "cz", "gr", "pt", "ie", "nz", "za", "sg", "hk",
        "kr", "tw", "mx", "ar", "tr", "ae", "sa", "pk", "bd", "lk", "np", "my", "id", "th", "vn",
        "ph", "xyz", "online", "site", "tech", "store", "blog", "cloud", "page", "wiki", "news",
        "live", "pro", "name", "mobi", "asia", "eu", "localhost", "test", "local", "internal", "lan"
    };

    [System.Text.RegularExpressions.GeneratedRegex(@"^(https?://\S+|www\.\S+|(localhost|[a-z0-9-]+(\.[a-z0-9-]+)*\.[a-z]{2,})(:\d{1,5})?([/?#]\S*)?|\d{1,3}(\.\d{1,3}){3}(:\d{1,5})?([/?#]\S*)?)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex UrlPattern();

    /// <summary>
    /// What queries may actually use the address row. A dotted query has to name a web site or
    /// carry a path, because everything else with a dot in it is far more likely to be a file
    /// ("notes.md", "my.report"). A local address (localhost, a .test host, or a host ending in a
    /// digit such as an IP) gets http:// rather than https://.
    /// </summary>
    public static string? AsUrl(string text)
    {
        // Any space, fewer than 4 characters or more than 2000 rules the text out before the regex
        // runs.
        if (text.Length < 4 || text.Length > 2000 || text.Contains(' ') || !UrlPattern().IsMatch(text)) return null;
        if (IsWeb(text)) return text;

        // The host is the part before any path, query or fragment, without its port. For
        // "localhost:8080/x" that is "localhost".
        var host = text.Split(['/', '?', '#'])[0].Split(':')[0];
        // With no dot, ending is the whole host. The regex has already guaranteed a non-empty
        // host.
        var ending = host[(host.LastIndexOf('.') + 1)..];
        bool bare = !text.Contains('/') && !text.StartsWith("www.", StringComparison.OrdinalIgnoreCase);
        if (bare && (FileEndings.Contains(ending) || (!SiteEndings.Contains(ending) && !char.IsAsciiDigit(ending[0]) && !host.Equals("localhost", StringComparison.OrdinalIgnoreCase))))
            return null;
        bool local = host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                     host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase) ||
                     host.EndsWith(".test", StringComparison.OrdinalIgnoreCase) ||
                     char.IsAsciiDigit(host[^1]);
        return (local ? "http://" : "https://") + text;
    }

    /// <summary>True when the text starts the way a typed path does: a drive, a share, ~, %VAR% or a quote.</summary>
    public static bool LooksLikePath(string t) =>
        (t.Length >= 2 || t == "~") &&
        ((char.IsAsciiLetter(t[0]) && t[1] == ':') ||
         t.StartsWith(@"\\") || t.StartsWith(@"~\") || t.StartsWith("~/") || t == "~" ||
         (t[0] == '%' && t.IndexOf('%', 1) > 1) ||
         t[0] == '"');

    /// <summary>
    /// The rows for a typed path: the place itself when it exists, then up to 30 entries of its
    /// folder, those starting with what was typed first, folders before files.
    /// </summary>
    public static List<Item> PathItems(string typed)
    {
        var found = new List<Item>();
        try
        {
            var path = typed.Trim().Trim('"').Replace('/', '\\');
            if (path.StartsWith('~'))
                path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + path[1..];
            path = Environment.ExpandEnvironmentVariables(path);
            // "C:" on its own means the current folder of drive C, so a backslash is added to mean
            // the drive root.
            if (path.Length == 2 && path[1] == ':') path += "\\";

            // A share path is not probed, because touching a slow or missing server could stall
            // the typed search.
            if (path.StartsWith(@"\\"))
            {
                found.Add(new Item
                {
                    Kind = Kind.Path, Key = path, Name = path, Sub = "Open this network path", Target = path, Glyph = "\uE8CE"
                });
                return found;
            }
            // Relative and drive-relative text such as "C:foo" gives no rows instead of resolving
            // against Summon's working folder.
            if (!Path.IsPathFullyQualified(path)) return found;

            var isDir = Directory.Exists(path);
            if (isDir || File.Exists(path))
            {
                var trimmed = Path.TrimEndingDirectorySeparator(path);
                // Trimming "C:\\" would leave "C:", so a root keeps its backslash. A root's file
                // name is empty, so it is labelled as a drive.
                var item = Sources.FileItem(trimmed.Length > 2 ? trimmed : path, isDir, "path");
                if (item.Name.Length == 0)
                {
                    item.Name = path;
                    item.Sub = "Drive";
                }
                found.Add(item.Prep());
            }

            // A folder without a trailing separator lists nothing, so the place itself is the only
            // row until "\" is typed. A file or partial name lists its parent folder.
            var dir = isDir && path.EndsWith('\\') ? path : isDir ? null : Path.GetDirectoryName(path);
            var start = isDir ? "" : Path.GetFileName(path);
            if (dir != null && Directory.Exists(dir))
            {
                var options = new EnumerationOptions
                {
                    IgnoreInaccessible = true, AttributesToSkip = FileAttributes.Hidden | FileAttributes.System
                };
                var hits = new List<(string Full, bool IsDir, int Rank)>();
                foreach (var entry in new DirectoryInfo(dir).EnumerateFileSystemInfos("*", options))
                {
                    int rank = start.Length == 0 ? 0
                        : entry.Name.StartsWith(start, StringComparison.OrdinalIgnoreCase) ? 0
                        : entry.Name.Contains(start, StringComparison.OrdinalIgnoreCase) ? 1 : -1;
                    if (rank < 0 || entry.FullName.Equals(path, StringComparison.OrdinalIgnoreCase)) continue;
                    hits.Add((entry.FullName, (entry.Attributes & FileAttributes.Directory) != 0, rank));
                    // Enumeration stops at 400 candidates, so a huge folder cannot stall typing.
                    // Entries past that are never ranked, even if they would have sorted first.
                    if (hits.Count >= 400) break;
                }

                foreach (var (full, folder, _) in hits.OrderBy(h => h.Rank).ThenByDescending(h => h.IsDir)
                             .ThenBy(h => h.Full, StringComparer.OrdinalIgnoreCase).Take(30))
                    found.Add(Sources.FileItem(full, folder, "path").Prep());
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
        }
        return found;
    }

    /// <summary>True for a program Windows needs, by process or file name, with or without .exe.</summary>
    public static bool IsCritical(string processName) =>
        Critical.Contains(Path.GetFileNameWithoutExtension(
            processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? processName : processName + ".exe"));

    /// <summary>"close …" or "end …": the verb and what follows it, or null for any other text.</summary>
    public static (string Verb, string Name)? CloseRequest(string text)
    {
        foreach (var verb in new[] { "close", "end" })
            if (text.Length > verb.Length + 1 && text.StartsWith(verb + " ", StringComparison.OrdinalIgnoreCase))
                return (verb, text[(verb.Length + 1)..].Trim());
        return null;
    }

    /// <summary>
    /// The rows for a close or end request: open windows matching the name for "close", processes
    /// of this session for "end", best match first, at most 20. Critical programs are shown but refused.
    /// </summary>
    public static List<Item> CloseCandidates(string verb, string name, IReadOnlyList<Item> windows)
    {
        var scored = new List<(Item Item, int Score)>();
        // An empty name would match everything, so nothing is listed.
        if (name.Length == 0) return [];

        var query = new Matcher.Query(name);
        if (verb == "close")
        {
            foreach (var window in windows)
            {
                int score = Matcher.Score(in query, window, false);
                if (score == 0) continue;
                var exe = Path.GetFileNameWithoutExtension(window.Target);
                // Explorer is listed as critical but its windows may still be closed, so close
                // rows apply the same exception as AskClose.
                bool refused = IsCritical(exe) && !exe.Equals("explorer", StringComparison.OrdinalIgnoreCase);
                scored.Add((new Item
                {
                    Kind = Kind.Close, Key = "", Name = "Close " + window.Name, Target = window.Target,
                    IconRef = window.IconRef, Glyph = "\uE8BB", Hwnd = window.Hwnd, Pid = window.Pid, Refused = refused,
                    Sub = refused
                        ? "Windows needs this program, so Summon will not close it"
                        : Path.GetFileName(window.Target) + "  ·  asks the window to close, so it can still offer to save"
                }, score));
            }
        }
        else
        {
            int session = Process.GetCurrentProcess().SessionId;
            foreach (var process in Process.GetProcesses())
            {
                using (process)
                {
                    try
                    {
                        // Only this session's processes are offered, never Summon's own. Another
                        // user's processes can neither be named nor ended from here.
                        if (process.SessionId != session || process.Id == Environment.ProcessId) continue;
                        var probe = new Item { Name = process.ProcessName }.Prep();
                        int score = Matcher.Score(in query, probe, false);
                        if (score == 0) continue;
                        bool refused = IsCritical(process.ProcessName);
                        var exe = Native.ProcessPath((uint)process.Id);
                        scored.Add((new Item
                        {
                            Kind = Kind.Close, Key = "", Name = $"End {process.ProcessName} (process {process.Id})",
                            Target = exe, IconRef = exe, Glyph = "\uE8BB", Pid = process.Id, Refused = refused,
                            Sub = refused
                                ? "Windows needs this program, so Summon will not end it"
                                : "Stops the program at once; anything unsaved in it is lost"
                        }, score));
                    }
                    catch { }
                }
            }
        }

        return scored.OrderByDescending(s => s.Score).ThenBy(s => s.Item.Name).Take(20).Select(s =>
        {
            var it = s.Item;
            // A Run is attached only to rows that are not refused. Do returns a refused row's Sub
            // before looking at Run.
            if (!it.Refused) it.Run = () => AskClose(verb, it.Name, it.Target, it.Pid, it.Hwnd);
            return it;
        }).ToList();
    }

    /// <summary>
    /// Asks before closing a window (politely, so it may offer to save) or ending a program (at
    /// once). Critical programs are refused, bar closing an Explorer window.
    /// </summary>
    private static Outcome AskClose(string verb, string name, string exe, int pid, nint hwnd)
    {
        var file = Path.GetFileNameWithoutExtension(exe);
        // A window or process whose path could not be read has an empty Target, so the name is
        // taken from the live process instead. If that fails too, the name stays empty and is not
        // critical.
        if (file.Length == 0)
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                file = process.ProcessName;
            }
            catch { }
        }

        // Closing an Explorer window only asks it to close. Ending explorer is still refused
        // because it runs the taskbar and desktop.
        if (IsCritical(file) && !(verb == "close" && file.Equals("explorer", StringComparison.OrdinalIgnoreCase)))
            return Outcome.Say("Windows needs that program, so Summon will not close it.", false);
        // Checked after the critical test, so even a named test program cannot be one Windows
        // depends on.
        if (CloseOnly != null && !file.Equals(CloseOnly, StringComparison.OrdinalIgnoreCase))
            return Outcome.Say("This development copy may only close its own test program.", false);

        // The verb prefix that CloseCandidates adds is stripped so the question does not say
        // "Close Close …".
        var shown = name.StartsWith("Close ") ? name[6..] : name.StartsWith("End ") ? name[4..] : name;

        if (verb != "close")
            return Outcome.Ask($"End {shown} now? Anything unsaved in it is lost.", "Yes, end it", () =>
            {
                try
                {
                    using var process = Process.GetProcessById(pid);
                    // The pid could have been reused by another program since the list was built.
                    // A different name counts as the program having gone rather than ending the
                    // stranger.
                    if (!process.ProcessName.Equals(file, StringComparison.OrdinalIgnoreCase))
                        return Outcome.Say("That program has already gone.", false);
                    Did("end:" + file);
                    process.Kill();
                    return Outcome.Done;
                }
                catch (ArgumentException) { return Outcome.Say("That program has already gone.", false); }
                catch (Exception e) { return Outcome.Say($"Windows would not end it: {e.Message}", false); }
            });

        return Outcome.Ask($"Close “{shown}”? It may ask to save first.", "Yes, close it", () =>
        {
            // The handle is checked again at confirmation time because the window may have closed
            // while the question was shown.
            if (!Native.IsWindow(hwnd)) return Outcome.Say("That window has already gone.", false);
            Did("close:" + file);
            // 16 is WM_CLOSE. It is posted rather than sent, so Summon does not wait on a window
            // that shows a save prompt.
            Native.PostMessage(hwnd, 16, IntPtr.Zero, IntPtr.Zero);
            return Outcome.Done;
        });
    }
}
