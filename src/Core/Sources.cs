using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using IO = System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace Summon.Core;

using static Native;

/// <summary>
/// Where Summon gets things from.
///
/// This is its own layer because every expensive thing Summon does starts here, and
/// none of it may ever run on the UI thread. Each method does the work and RETURNS the
/// result: it never touches the UI, never calls back, never assumes what thread it
/// is on.
/// </summary>
public static class Sources
{
    /// <summary>
    /// Enough entries for any real drive. The cap exists so that one pathological volume
    /// (a WSL filesystem, a network share, a container) cannot make the crawler grow
    /// without bound: a full D: drive is around 150,000 files, so this is practically
    /// unreachable by accident while still being a real ceiling. It is a number rather
    /// than a setting because nobody wants to pick it.
    /// </summary>
    public const int MaxFiles = 500_000;

    /// <summary>
    /// A .lnk is a shell object, parsed by the shell. <b>Never read the bytes
    /// yourself</b>: PIDL blobs and StringData sizes overflow handwritten parsers, and
    /// the reliable way to get the target, the arguments and the icon location is to
    /// ask the shell that created the link.
    /// </summary>
    public static (string Target, string Args, string Icon) ReadLnk(string file)
    {
        // Declared outside the try so finally can release the COM object whether loading succeeds
        // or throws.
        IShellLinkW link = null;
        try
        {
            link = (IShellLinkW)new ShellLink();
            ((IPersistFile)link).Load(file, 0);
            var buf = new StringBuilder(1024);
            link.GetPath(buf, buf.Capacity, IntPtr.Zero, 0);
            string target = buf.ToString();
            buf.Clear();
            link.GetArguments(buf, buf.Capacity);
            string args = buf.ToString();
            buf.Clear();
            link.GetIconLocation(buf, buf.Capacity, out _);
            // Icon locations are often written with environment variables, which are expanded here
            // so the path can be opened directly.
            return (target, args, Environment.ExpandEnvironmentVariables(buf.ToString()));
        }
        catch
        {
            // Any shortcut the shell cannot load yields three empty strings; callers treat an
            // empty target as unreadable.
            return ("", "", "");
        }
        finally
        {
            if (link != null) Marshal.ReleaseComObject(link);
        }
    }

    /// <summary>The start menus first, then the desktops.</summary>
    public static string[] AppFolders() => new[]
    {
        Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
    };

    /// <summary>
    /// The start menu is shortcuts on disk, so it is read as shortcuts. Microsoft Store
    /// apps live in the AppsFolder, which exists on no drive and has no .lnk, so they
    /// are enumerated from the shell.
    /// </summary>
    public static List<Item> Apps()
    {
        var list = new List<Item>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string[] folders = AppFolders();
        for (int fi = 0; fi < folders.Length; fi++)
        {
            // Folders are at fixed indexes: 0 and 1 are the start menus, 2 and 3 the desktops,
            // which the check below relies on.
            if (!IO.Directory.Exists(folders[fi])) continue;
            // The start menu nests by category (Accessibility, Office Tools, …), and a
            // shallow scan showed only a fraction of its entries. The desktop folders
            // are left shallow on purpose: it is exactly where people save things, and
            // crawling it whole would index every installer they ever downloaded and
            // forgot about.
            bool desktop = fi >= 2;
            IEnumerable<string> files;
            try
            {
                // ToList materialises the listing inside the try, so an enumeration failure skips
                // this folder instead of escaping the loop.
                files = IO.Directory.EnumerateFiles(folders[fi], "*",
                    new IO.EnumerationOptions { RecurseSubdirectories = !desktop, IgnoreInaccessible = true }).ToList();
            }
            catch { continue; }
            foreach (string file in files)
            {
                string ext = IO.Path.GetExtension(file).ToLowerInvariant();
                if (ext is not (".lnk" or ".url" or ".appref-ms")) continue;
                string name = IO.Path.GetFileNameWithoutExtension(file);
                // Uninstallers have no place in a launcher; everything else with a
                // target is something someone might actually open.
                if (name.StartsWith("Uninstall", StringComparison.OrdinalIgnoreCase)) continue;
                string target = "", args = "";
                if (ext == ".lnk") (target, args, _) = ReadLnk(file);
                // With no readable target (a .url, a .appref-ms, or a .lnk the shell could not
                // read) the file path is the dedupe key, so each such file is kept once.
                string dedupe = target.Length > 0 ? target + "|" + args : file;
                if (!seen.Add(dedupe)) continue;
                // A shortcut can be renamed freely, so dedupe by name and target too, or
                // a search lists two identical rows and launches whichever happens to
                // sort first.
                if (!seen.Add("name:" + name + "|" + target)) continue;

                // A target with no extension (a folder or a bare command) is tagged as a shortcut
                // even in the start menu.
                bool bareTarget = target.Length > 0 && !IO.Path.HasExtension(target);
                list.Add(new Item
                {
                    Kind = Kind.App,
                    Source = "apps",
                    Key = "app:" + dedupe.ToLowerInvariant(),
                    Name = name,
                    Target = file,
                    Args = target,
                    Sub = target.Length > 0 ? target : desktop ? "Desktop shortcut" : "Start menu",
                    IconRef = file,
                    Tag = desktop ? "Shortcut" : bareTarget ? "Shortcut" : "",
                });
            }
        }
        try
        {
            foreach (var (store, aumid) in AppsFolder())
            {
                // Only ids containing '!' are taken as launchable app ids, and an id already seen
                // is skipped.
                if (!aumid.Contains('!') || !seen.Add(aumid)) continue;
                string uri = @"shell:AppsFolder\" + aumid;
                list.Add(new Item
                {
                    Kind = Kind.App,
                    Source = "apps",
                    Key = "app:" + aumid.ToLowerInvariant(),
                    Name = store,
                    Target = uri,
                    Sub = "Microsoft Store app",
                    IconRef = uri,
                });
            }
        }
        catch (Exception e) { Log.Write("Store apps: " + e.Message); }
        return list;
    }

    /// <summary>
    /// Enumerates the AppsFolder through the shell: the name as it displays (never the
    /// PRI resource string <c>@{Package...}</c> that <c>Name.Value</c> returns) and the
    /// app user model id that launches it.
    /// </summary>
    static IEnumerable<(string Name, string Aumid)> AppsFolder()
    {
        var shellItemIid = typeof(IShellItem).GUID;
        var enumIid = typeof(IEnumShellItems).GUID;
        // The bind handler id that asks the folder for an item enumerator.
        var bhid = new Guid("94f60519-2850-4924-aa5a-d15e84868039");
        if (SHCreateItemFromParsingName(@"shell:AppsFolder", IntPtr.Zero, ref shellItemIid, out var fo) != 0) yield break;
        var folder = (IShellItem)fo;
        if (folder.BindToHandler(IntPtr.Zero, ref bhid, ref enumIid, out var eo) != 0) yield break;
        var items = (IEnumShellItems)eo;
        // Items are taken one at a time; the loop ends on any non-zero result or when nothing was
        // fetched.
        while (items.Next(1, out var item, out uint fetched) == 0 && fetched == 1)
        {
            string name = DisplayName(item, 0);
            // The second display form returns the parsing name, which for AppsFolder items is the
            // app user model id.
            string aumid = DisplayName(item, 0x80018001);
            Marshal.ReleaseComObject(item);
            if (name.Length == 0 || aumid.Length == 0) continue;
            yield return (name, aumid);
        }
        // These releases run only when enumeration reaches its end; a caller that stops early
        // leaves them unreleased.
        Marshal.ReleaseComObject(items);
        Marshal.ReleaseComObject(folder);
    }

    /// <summary>
    /// Windows settings pages and Control Panel, static by nature: they never change
    /// while Summon is running, so there is no watcher to stay alive. Searchable by
    /// page name and by keywords.
    /// </summary>
    public static List<Item> SettingsPages()
    {
        var list = new List<Item>();
        // (display name, settings URI or control panel . English keywords)
        void U(string name, string page, string words = "")
            => list.Add(new Item
            {
                Kind = Kind.Setting, Source = "settings", Key = "set:" + page,
                Name = name, Target = "ms-settings:" + page, Sub = "Windows settings",
                Keywords = words, Glyph = "\uE713",
            });
        // Control Panel keys join file and arguments, so the many control.exe entries stay
        // distinct by their /name argument.
        void C(string name, string file, string args = "", string words = "")
            => list.Add(new Item
            {
                Kind = Kind.Setting, Source = "settings", Key = "cpl:" + file + args,
                Name = name, Target = file, Args = args, Sub = "Control Panel",
                Keywords = words, Glyph = "\uE770", Tag = "Control Panel",
            });

        // Settings (ms-settings:)
        U("Settings", "", "windows settings preferences options");
        U("Display", "display", "screen resolution scale brightness monitor orientation");
        U("Night light", "nightlight", "blue light warm screen");
        U("Sound", "sound", "audio volume speaker output input microphone");
        U("Notifications", "notifications", "action center alerts toast");
        U("Focus assist", "quiethours", "do not disturb quiet hours focus");
        U("Power and sleep", "powersleep", "battery screen off sleep timeout");
        U("Battery", "batterysaver", "battery saver charge");
        U("Storage", "storagesense", "disk space storage sense free up cleanup");
        U("Multitasking", "multitasking", "snap windows virtual desktops alt tab");
        U("Projecting to this PC", "project", "wireless display miracast");
        U("Clipboard", "clipboard", "clipboard history copy paste");
        U("Remote Desktop", "remotedesktop", "rdp remote");
        U("About this PC", "about", "system information computer name windows version specs rename");
        U("Bluetooth and devices", "bluetooth", "bluetooth pair devices headphones");
        U("Printers and scanners", "printers", "printer scanner print");
        U("Mouse", "mousetouchpad", "mouse pointer speed scroll buttons");
        U("Touchpad", "devices-touchpad", "trackpad gestures");
        U("Typing", "typing", "keyboard autocorrect spelling");
        U("Pen and Windows Ink", "pen", "stylus ink");
        U("AutoPlay", "autoplay", "removable drive default");
        U("USB", "usb", "usb devices");
        U("Phone", "mobile-devices", "phone link android iphone");
        U("Network and internet", "network", "internet connection status");
        U("Wi-Fi", "network-wifi", "wifi wireless network");
        U("Ethernet", "network-ethernet", "wired lan network");
        U("VPN", "network-vpn", "vpn virtual private network");
        U("Airplane mode", "network-airplanemode", "flight mode");
        U("Mobile hotspot", "network-mobilehotspot", "hotspot tethering share internet");
        U("Proxy", "network-proxy", "proxy server");
        U("Data usage", "datausage", "data limit metered");
        U("Dial-up", "network-dialup", "dial up");
        U("Personalisation", "personalization", "personalization personalize look");
        U("Background", "personalization-background", "wallpaper desktop picture");
        U("Colours", "personalization-colors", "colors colour dark mode light mode accent theme");
        U("Lock screen", "lockscreen", "lock screen picture screen saver");
        U("Themes", "themes", "theme desktop icons");
        U("Fonts", "fonts", "font typeface");
        U("Start", "personalization-start", "start menu tiles");
        U("Taskbar", "taskbar", "task bar notification area system tray");
        U("Apps and features", "appsfeatures", "installed apps uninstall add or remove programs");
        U("Default apps", "defaultapps", "default browser default program file association open with");
        U("Offline maps", "maps", "maps download");
        U("Optional features", "optionalfeatures", "windows features");
        U("Startup apps", "startupapps", "startup programs autostart boot");
        U("Video playback", "videoplayback", "hdr video");
        U("Your info", "yourinfo", "account profile picture microsoft account");
        U("Email and accounts", "emailandaccounts", "email accounts mail");
        U("Sign-in options", "signinoptions", "password pin windows hello fingerprint face login");
        U("Access work or school", "workplace", "work school domain azure");
        U("Family and other users", "otherusers", "users add user family accounts");
        U("Sync your settings", "sync", "sync backup settings");
        U("Date and time", "dateandtime", "clock time zone timezone");
        U("Region", "regionformatting", "country regional format currency date format");
        U("Language", "regionlanguage", "language keyboard layout input method");
        U("Speech", "speech", "voice speech recognition text to speech");
        U("Game Bar", "gaming-gamebar", "xbox game bar");
        U("Game Mode", "gaming-gamemode", "gaming performance");
        U("Captures", "gaming-gamedvr", "screen recording game dvr screenshots");
        U("Ease of Access: Display", "easeofaccess-display", "accessibility text size bigger");
        U("Mouse pointer", "easeofaccess-mousepointer", "cursor size colour pointer accessibility");
        U("Text cursor", "easeofaccess-cursor", "caret cursor indicator");
        U("Magnifier", "easeofaccess-magnifier", "zoom magnify accessibility");
        U("Colour filters", "easeofaccess-colorfilter", "color filters greyscale colour blind");
        U("High contrast", "easeofaccess-highcontrast", "contrast themes accessibility");
        U("Narrator", "easeofaccess-narrator", "screen reader accessibility");
        U("Closed captions", "easeofaccess-closedcaptioning", "subtitles captions");
        U("On-screen keyboard and sticky keys", "easeofaccess-keyboard", "sticky keys filter keys toggle keys on-screen keyboard accessibility");
        U("Privacy", "privacy", "privacy general advertising id");
        U("Location", "privacy-location", "location privacy gps");
        U("Camera privacy", "privacy-webcam", "camera webcam privacy permission");
        U("Microphone privacy", "privacy-microphone", "microphone mic privacy permission");
        U("Activity history", "privacy-activityhistory", "timeline history");
        U("Diagnostics and feedback", "privacy-feedback", "telemetry diagnostic data");
        U("Background apps", "privacy-backgroundapps", "background apps");
        U("Windows Update", "windowsupdate", "update check for updates patches");
        U("Update history", "windowsupdate-history", "installed updates");
        U("Advanced update options", "windowsupdate-options", "pause updates active hours");
        U("Delivery Optimisation", "delivery-optimization", "update download bandwidth");
        U("Windows Security", "windowsdefender", "antivirus defender virus firewall protection security");
        U("Backup", "backup", "file history backup");
        U("Troubleshoot", "troubleshoot", "fix problems troubleshooter");
        U("Recovery", "recovery", "reset this pc advanced startup recovery reinstall");
        U("Activation", "activation", "product key windows licence license");
        U("Find my device", "findmydevice", "lost device");
        U("For developers", "developers", "developer mode");
        U("Search", "search", "windows search indexing");

        // Control Panel (applets cannot be started by ms-settings, so they are
        // launched as <applet>.cpl / .msc / a canonical path directly).
        C("Control Panel", "control.exe", "", "control panel all items");
        C("Programs and Features", "appwiz.cpl", "", "add or remove programs uninstall a program installed software");
        C("Windows Features", "optionalfeatures.exe", "", "turn windows features on or off");
        C("Device Manager", "devmgmt.msc", "", "devices drivers hardware");
        C("Network Connections", "ncpa.cpl", "", "network adapters ethernet wifi adapter settings");
        C("Network and Sharing Centre", "control.exe", "/name Microsoft.NetworkAndSharingCenter", "network sharing center");
        C("Sound (classic)", "mmsys.cpl", "", "sound playback recording devices audio");
        C("Power Options", "powercfg.cpl", "", "power plan battery sleep high performance");
        C("System Properties", "sysdm.cpl", "", "computer name advanced system settings environment variables performance remote");
        C("Environment Variables", "rundll32.exe", "sysdm.cpl,EditEnvironmentVariables", "path environment variables");
        C("Mouse Properties", "main.cpl", "", "mouse pointer buttons wheel");
        C("Keyboard Properties", "control.exe", "/name Microsoft.Keyboard", "keyboard repeat rate");
        C("Date and Time (classic)", "timedate.cpl", "", "clock time zone additional clocks");
        C("Region (classic)", "intl.cpl", "", "regional formats number currency");
        C("Internet Options", "inetcpl.cpl", "", "internet properties proxy");
        C("Windows Defender Firewall", "firewall.cpl", "", "firewall allow app");
        C("Firewall with Advanced Security", "wf.msc", "", "firewall rules inbound outbound");
        C("User Accounts", "control.exe", "/name Microsoft.UserAccounts", "users account type password");
        C("User Accounts (advanced)", "netplwiz.exe", "", "netplwiz users auto login");
        C("Credential Manager", "control.exe", "/name Microsoft.CredentialManager", "saved passwords credentials windows vault");
        C("Devices and Printers", "control.exe", "/name Microsoft.DevicesAndPrinters", "printers devices");
        C("File Explorer Options", "control.exe", "/name Microsoft.FolderOptions", "folder options hidden files show extensions");
        C("Indexing Options", "control.exe", "/name Microsoft.IndexingOptions", "windows search index");
        C("Default Programs", "control.exe", "/name Microsoft.DefaultPrograms", "default apps file associations");
        C("AutoPlay (classic)", "control.exe", "/name Microsoft.AutoPlay", "autoplay");
        C("Backup and Restore", "control.exe", "/name Microsoft.BackupAndRestore", "backup restore system image");
        C("BitLocker Drive Encryption", "control.exe", "/name Microsoft.BitLockerDriveEncryption", "bitlocker encrypt drive");
        C("Colour Management", "colorcpl.exe", "", "color management icc profile");
        C("Ease of Access Centre", "control.exe", "/name Microsoft.EaseOfAccessCenter", "accessibility ease of access center");
        C("File History", "control.exe", "/name Microsoft.FileHistory", "file history backup");
        C("Fonts folder", "control.exe", "/name Microsoft.Fonts", "fonts install font");
        C("Recovery (classic)", "control.exe", "/name Microsoft.Recovery", "system restore recovery drive");
        C("Security and Maintenance", "control.exe", "/name Microsoft.ActionCenter", "action center maintenance reliability");
        C("Speech Recognition", "control.exe", "/name Microsoft.SpeechRecognition", "speech voice");
        C("Storage Spaces", "control.exe", "/name Microsoft.StorageSpaces", "storage pool");
        C("Sync Centre", "control.exe", "/name Microsoft.SyncCenter", "sync center offline files");
        C("Troubleshooting (classic)", "control.exe", "/name Microsoft.Troubleshooting", "troubleshoot fix");
        C("Windows Mobility Centre", "mblctr.exe", "", "mobility center brightness presentation");
        C("Administrative Tools", "control.exe", "/name Microsoft.AdministrativeTools", "admin tools windows tools");
        C("Disk Management", "diskmgmt.msc", "", "partitions drives volumes format");
        C("Services", "services.msc", "", "windows services start stop");
        C("Event Viewer", "eventvwr.msc", "", "event log logs errors");
        C("Task Scheduler", "taskschd.msc", "", "scheduled tasks");
        C("Computer Management", "compmgmt.msc", "", "manage computer");
        C("Performance Monitor", "perfmon.msc", "", "performance counters");
        C("Resource Monitor", "resmon.exe", "", "cpu memory disk network usage");
        C("System Information", "msinfo32.exe", "", "hardware summary specs");
        C("System Configuration", "msconfig.exe", "", "msconfig boot safe mode startup");
        C("Registry Editor", "regedit.exe", "", "regedit registry");
        C("Local Group Policy Editor", "gpedit.msc", "", "group policy gpedit");
        C("Local Security Policy", "secpol.msc", "", "security policy");
        C("Local Users and Groups", "lusrmgr.msc", "", "users groups");
        C("Certificates", "certmgr.msc", "", "certificate manager");
        C("Disk Clean-up", "cleanmgr.exe", "", "disk cleanup free space temporary files");
        C("Defragment and Optimise Drives", "dfrgui.exe", "", "defrag optimize trim ssd");
        C("DirectX Diagnostic Tool", "dxdiag.exe", "", "dxdiag graphics directx");
        C("System Restore", "rstrui.exe", "", "restore point");
        C("Character Map", "charmap.exe", "", "special characters symbols");
        C("ODBC Data Sources", "odbcad32.exe", "", "odbc database");
        C("Windows Memory Diagnostic", "mdsched.exe", "", "memory test ram");
        return list;
    }

    /// <summary>
    /// Key is the raw path, so a file found by the crawl and by the recent list shares one key.
    /// </summary>
    public static Item FileItem(string path, bool dir, string source = "files", string? folder = null)
        => new()
        {
            Kind = dir ? Kind.Folder : Kind.File,
            Source = source,
            Key = path,
            Name = IO.Path.GetFileName(path),
            Sub = folder ?? IO.Path.GetDirectoryName(path) ?? "",
            Target = path, IconRef = path,
            Tag = source == "recent" ? "Recent" : "",
        };

    /// <summary>
    /// Enumerates a tree and passes every entry to <paramref name="into"/>. Runs on a
    /// background thread and checks the cancellation token often enough that a
    /// cancelled crawl stops quickly instead of pinning a core for another fifteen
    /// seconds.
    /// </summary>
    public static void Crawl(string root, Exclusions ex, Dictionary<string, Item> into, CancellationToken stop)
    {
        if (!IO.Directory.Exists(root)) return;

        // FileSystemEnumerable never lets an excluded folder be recursed into or its
        // files returned; AttributesToSkip drops hidden/system entries (desktop.ini,
        // Thumbs.db and every roamed shell stub) before anything is materialised.
        // RecurseSubdirectories does the whole rest of the walk.
        var opts = new IO.EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
            ReturnSpecialDirectories = false,
        };
        var walk = new IO.Enumeration.FileSystemEnumerable<(string Path, bool Dir)>(
            root,
            static (ref IO.Enumeration.FileSystemEntry e) => (e.ToFullPath(), e.IsDirectory),
            opts)
        {
            // Both predicates read the entry's own name and directory from the entry
            // itself. An excluded folder is neither recursed into nor returned.
            ShouldRecursePredicate = (ref IO.Enumeration.FileSystemEntry e) => !ex.Folder(e.FileName, ex.HasPaths ? IO.Path.Join(e.Directory, e.FileName) : null),
            ShouldIncludePredicate = (ref IO.Enumeration.FileSystemEntry e) => e.IsDirectory
                ? !ex.Folder(e.FileName, ex.HasPaths ? IO.Path.Join(e.Directory, e.FileName) : null)
                : !ex.Type(e.FileName),
        };

        int n = 0;
        // GetDirectoryName allocates, and the directory only changes once per folder.
        // Remember the last one instead: the walk enumerates exactly one directory at
        // a time, so the cache is always right and rarely recomputes.
        var folder = "";
        foreach (var (p, dir) in walk)
        {
            // The cap counts every entry in the shared dictionary, including ones earlier crawls
            // of other roots put there, so a later root may add nothing once the total reaches
            // MaxFiles.
            if (into.Count >= MaxFiles) return;
            // The cached folder is reused only when its length equals the new cut and its
            // characters match, so a sibling folder of the same length still recomputes. A cut of
            // 0 (a path whose only separator is first) gives an empty folder.
            int cut = p.LastIndexOf(IO.Path.DirectorySeparatorChar);
            if (cut != folder.Length || !p.AsSpan(0, cut).SequenceEqual(folder))
                folder = cut > 0 ? p[..cut] : "";
            // Keyed by full path, so a second crawl over an overlapping root replaces the earlier
            // item rather than adding a duplicate.
            into[p] = FileItem(p, dir, folder: folder);
            // Cancellation and the pause are checked once every 2000 entries: 500,000 entries
            // means at most 250 checks and about 250 ms of sleeping.
            if (++n % 2000 == 0)
            {
                if (stop.IsCancellationRequested) return;
                Thread.Sleep(1);   // let the UI breathe
            }
        }
    }

    /// <summary>
    /// Explorer's Recent folder is nothing but shortcuts. Reading the folder itself,
    /// sorted by when each shortcut WAS WRITTEN, gives the most recently used files
    /// first.
    /// </summary>
    public static List<Item> Recent(Exclusions ex, int max = 150)
    {
        var list = new List<Item>();
        string dir = Environment.GetFolderPath(Environment.SpecialFolder.Recent);
        if (!IO.Directory.Exists(dir)) return list;
        try
        {
            // The folder also holds links to folders, network paths and files deleted
            // since. Not all of them resolve, so read twice `max` and keep the first
            // `max` that do.
            foreach (var lnk in new DirectoryInfo(dir).EnumerateFiles("*.lnk")
                         .OrderByDescending(f => f.LastWriteTimeUtc)
                         .Take(max * 2))
            {
                string target = ReadLnk(lnk.FullName).Target;
                // Targets shorter than four characters and UNC paths are skipped, so network
                // shares are never probed for existence.
                if (target.Length < 4 || target.StartsWith(@"\\")) continue;
                if (ex.Type(IO.Path.GetFileName(target))) continue;
                bool isDir = Directory.Exists(target);
                // The two existence checks both touch the disk; only entries that still exist as a
                // folder or file are kept.
                if (!isDir && !IO.File.Exists(target)) continue;   // deleted since
                list.Add(FileItem(target, isDir, "recent"));
                if (list.Count >= max) break;
            }
        }
        catch (Exception e) { Log.Write("Recent files: " + e.Message); }
        return list;
    }

    /// <summary>Where each browser keeps its profiles; a development copy names its own folder in <paramref name="dev"/>.</summary>
    static string Profiles(string dev, Environment.SpecialFolder root, string path)
        => Environment.GetEnvironmentVariable(dev) is { Length: > 0 } own ? own : IO.Path.Combine(Environment.GetFolderPath(root), path);

    // Written with '/' and converted to the native separator.
    public static string ChromeDir => Profiles("SUMMON_DEV_CHROME", Environment.SpecialFolder.LocalApplicationData, @"Google/Chrome/User Data".Replace('/', IO.Path.DirectorySeparatorChar));
    public static string EdgeDir => Profiles("SUMMON_DEV_EDGE", Environment.SpecialFolder.LocalApplicationData, @"Microsoft/Edge/User Data".Replace('/', IO.Path.DirectorySeparatorChar));
    public static string FirefoxDir => Profiles("SUMMON_DEV_FIREFOX", Environment.SpecialFolder.ApplicationData, @"Mozilla/Firefox/Profiles".Replace('/', IO.Path.DirectorySeparatorChar));

    /// <summary>Every bookmark of every enabled browser.</summary>
    public static List<Item> Bookmarks(Settings s)
    {
        var list = new List<Item>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        void Add(string title, string url, string browser)
        {
            // Only web and file links are kept; javascript: bookmarklets and browser-internal
            // pages are dropped.
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                && !url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return;
            // Dedupe is ordinal on the exact URL text, so the same page bookmarked in two browsers
            // appears once, under the first browser read.
            if (!seen.Add(url)) return;
            string host = Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host.ToLowerInvariant() : "";
            if (host.StartsWith("www.")) host = host[4..];
            list.Add(new Item
            {
                Kind = Kind.Bookmark, Source = "bookmarks",
                Key = "bm:" + url,
                Name = title.Trim().Length > 0 ? title.Trim() : url,
                Sub = url,
                Target = url,
                Keywords = host,
                Glyph = "\uE774",     // globe
                Tag = browser,         // which browser it came from
            });
        }
        // Chrome, then Edge, then Firefox: this order decides which browser's tag a duplicated URL
        // keeps.
        if (s.Chrome) Chromium(ChromeDir, "Chrome", Add);
        if (s.Edge) Chromium(EdgeDir, "Edge", Add);
        if (s.Firefox) Firefox(Add);
        return list;
    }

    /// <summary>
    /// Every readable Bookmarks file under a User Data folder. Only the two kinds of
    /// folder a browser writes profiles to are read: <c>Default</c> and
    /// <c>Profile N</c>.
    /// </summary>
    public static IEnumerable<string> ChromiumBookmarkFiles(string userData)
    {
        if (!IO.Directory.Exists(userData)) yield break;
        foreach (var dir in IO.Directory.EnumerateDirectories(userData))
        {
            string name = IO.Path.GetFileName(dir);
            // Other folders under User Data (caches, system profiles) are ignored; the name test
            // is case-sensitive.
            if (name != "Default" && !name.StartsWith("Profile ")) continue;
            string f = IO.Path.Combine(dir, "Bookmarks");
            if (IO.File.Exists(f)) yield return f;
        }
    }

    static void Chromium(string userData, string browser, Action<string, string, string> add)
    {
        foreach (var bookmarks in ChromiumBookmarkFiles(userData))
        {
            try
            {
                // The browser holds this file open with its own sharing mode, and
                // an exclusive read here simply failed whenever Chrome was running:
                // the single most common state a user is in.
                using var fs = new FileStream(bookmarks, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using var doc = JsonDocument.Parse(fs);
                if (!doc.RootElement.TryGetProperty("roots", out var roots)) continue;
                foreach (var root in roots.EnumerateObject())
                    Walk(root.Value, 0);
            }
            catch (Exception e) { Log.Write(browser + " bookmarks: " + e.Message); }
        }
        void Walk(JsonElement node, int depth)
        {
            // The depth limit stops the recursion on a pathologically deep or hostile file.
            if (node.ValueKind != JsonValueKind.Object || depth > 40) return;   // real bookmarks nest ~5 deep
            // A node of type url is a leaf; its children, if any, are not walked.
            if (node.TryGetProperty("type", out var ty) && ty.GetString() == "url")
            {
                if (node.TryGetProperty("url", out var url))
                    add(node.TryGetProperty("name", out var nm) ? nm.GetString() ?? "" : "",
                        url.GetString() ?? "", browser);
                return;
            }
            if (node.TryGetProperty("children", out var kids) && kids.ValueKind == JsonValueKind.Array)
                foreach (var c in kids.EnumerateArray()) Walk(c, depth + 1);
        }
    }

    /// <summary>
    /// Every readable places.sqlite directly inside a profile folder. Firefox stores
    /// the bookmark's TITLE on the bookmark row, not on the place.
    /// </summary>
    public static IEnumerable<string> FirefoxPlaces()
    {
        if (!IO.Directory.Exists(FirefoxDir)) yield break;
        foreach (var profile in IO.Directory.EnumerateDirectories(FirefoxDir))
        {
            string f = IO.Path.Combine(profile, "places.sqlite");
            if (IO.File.Exists(f)) yield return f;
        }
    }

    static void Firefox(Action<string, string, string> add)
    {
        foreach (var places in FirefoxPlaces())
        {
            try
            {
                // immutable=1: SQLite promises not to write OR take locks even if the
                // file somehow changes, so Firefox's live database is never written or
                // checkpointed by us. Characters with a meaning in a URI are escaped
                // first, % before the rest.
                string uri = "file:///" + places.Replace('\\', '/')
                    .Replace("%", "%25").Replace("#", "%23").Replace("?", "%3f") + "?immutable=1&mode=ro";
                // Pooling is off so the connection and its file handle are closed when the using
                // block ends, not kept for reuse.
                var b = new SqliteConnectionStringBuilder
                {
                    DataSource = uri, Mode = SqliteOpenMode.ReadOnly, Pooling = false,
                };
                using var con = new SqliteConnection(b.ToString());
                con.Open();
                using var cmd = con.CreateCommand();
                // moz_bookmarks.title is the one Firefox shows; the matching moz_places
                // row's title column is NULL far too often to use.
                cmd.CommandText = "SELECT COALESCE(b.title, ''), p.url "
                    + "FROM moz_bookmarks b JOIN moz_places p ON p.id = b.fk "
                    + "WHERE b.type = 1 AND p.url NOT LIKE 'place:%'";
                using var r = cmd.ExecuteReader();
                while (r.Read()) add(r.GetString(0), r.GetString(1), "Firefox");
            }
            catch (Exception e) { Log.Write("Firefox bookmarks: " + e.Message); }
        }
    }

    const int GWL_EXSTYLE = -20;
    const long WS_EX_APPWINDOW = 0x40000;
    const long WS_EX_TOOLWINDOW = 0x80;
    const long WS_EX_NOACTIVATE = 0x8000000;
    const uint GW_OWNER = 4;
    const int DWMWA_CLOAKED = 14;

    /// <summary>
    /// The windows actually on the desktop, for the Windows section's switcher:
    /// visible, titled, not cloaked, not tool or owned windows, and not Summon's own.
    /// </summary>
    public static List<Item> OpenWindows()
    {
        var list = new List<Item>();
        Native.EnumWindows((hwnd, _) =>
        {
            if (!Native.IsWindowVisible(hwnd)) return true;
            // Unless a window asks for a taskbar button, tool windows, non-activating
            // windows and owned windows are not switch targets.
            long ex = Native.GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64();
            // WS_EX_APPWINDOW overrides the tool, no-activate and owner tests, because such a
            // window has a taskbar button.
            if ((ex & WS_EX_APPWINDOW) == 0)
            {
                bool toolish = (ex & WS_EX_TOOLWINDOW) != 0
                    || (ex & WS_EX_NOACTIVATE) != 0
                    || Native.GetWindow(hwnd, GW_OWNER) != IntPtr.Zero;
                if (toolish) return true;
            }
            // Cloaked windows (flyouts, UWP background hosts) report as visible, but
            // the user cannot see them. DWM knows which are cloaked.
            if (Native.DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0
                && cloaked != 0) return true;
            string title = Native.WindowTitle(hwnd);
            // Program Manager is the desktop window itself, which is visible and titled but not a
            // switch target.
            if (title.Length == 0 || title == "Program Manager") return true;
            Native.GetWindowThreadProcessId(hwnd, out uint pid);
            // Summon's own windows are excluded by process id, so its search window never lists
            // itself.
            if (pid == Me) return true;
            string exe = Native.ProcessPath(pid);
            string fileName = exe.Length > 0 ? IO.Path.GetFileName(exe) : "";
            list.Add(new Item
            {
                Kind = Kind.Window,
                Key = "win:" + fileName.ToLowerInvariant(),
                Name = title,
                Sub = fileName.Length > 0 ? "Open window  ·  " + fileName : "Open window",
                Target = exe,
                IconRef = exe,
                Hwnd = hwnd,
                Pid = (int)pid,
                // The exe name, for applications whose binary is named differently
                // from their title (Task Manager is taskmgr.exe).
                Keywords = IO.Path.GetFileNameWithoutExtension(fileName).ToLowerInvariant(),
                Glyph = "\uE737",
            }.Prep());
            // Returning true keeps enumeration going; every rejected window above also returns
            // true rather than stopping the walk.
            return true;
        }, IntPtr.Zero);
        return list;
    }
    static readonly int Me = Environment.ProcessId;

    internal static string DisplayName(IShellItem item, uint form)
    {
        // The string is allocated by the shell with CoTaskMemAlloc, so it must be freed with
        // FreeCoTaskMem after copying.
        if (item.GetDisplayName(form, out var p) != 0 || p == IntPtr.Zero) return "";
        string s = Marshal.PtrToStringUni(p) ?? "";
        Marshal.FreeCoTaskMem(p);
        return s;
    }

    /// <summary>
    /// The folders and file types the user excluded. A folder entry with a separator
    /// is a path and excludes that folder and everything under it; one without is a
    /// name and excludes every folder so called. Types match on the file's ending.
    /// </summary>
    public sealed class Exclusions
    {
        readonly HashSet<string> _names = new(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> _types = new(StringComparer.OrdinalIgnoreCase);
        readonly List<string> _paths = new();

        public Exclusions(Settings s)
        {
            foreach (var f in s.ExcludeFolders.Select(f => f.Trim()).Where(f => f.Length > 0))
            {
                // Any slash makes the entry a path; forward slashes are turned into backslashes
                // and a trailing separator is trimmed so the prefix test below lines up.
                if (f.Contains('\\') || f.Contains('/'))
                    _paths.Add(IO.Path.TrimEndingDirectorySeparator(f.Replace('/', '\\')));
                else
                    _names.Add(f);
            }
            foreach (var t in s.ExcludeTypes.Select(t => t.Trim()).Where(t => t.Length > 0))
                _types.Add(t.StartsWith('.') ? t : "." + t);
        }

        public bool HasPaths => _paths.Count > 0;

        public bool Folder(ReadOnlySpan<char> name, string? fullPath)
        {
            if (_names.Count > 0 && _names.Contains(name.ToString())) return true;
            if (fullPath != null)
            {
                foreach (var p in _paths)
                {
                    // The character after the prefix must be a separator, so an exclusion of
                    // C:\Work matches C:\Work and C:\Work\a but not C:\Workshop.
                    if (fullPath.StartsWith(p, StringComparison.OrdinalIgnoreCase)
                        && (fullPath.Length == p.Length || fullPath[p.Length] == '\\'))
                        return true;
                }
            }
            return false;
        }

        public bool Type(ReadOnlySpan<char> fileName)
        {
            foreach (var t in _types)
                if (fileName.EndsWith(t.AsSpan(), StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>Whether any folder between <paramref name="root"/> and the path is excluded.</summary>
        public bool Inside(string root, string fullPath)
        {
            // Walks upward from the path's parent and stops before reaching the root itself, so
            // the root and folders above it are never tested.
            for (var dir = IO.Path.GetDirectoryName(fullPath); dir != null && dir.Length > root.Length; dir = IO.Path.GetDirectoryName(dir))
                if (Folder(IO.Path.GetFileName(dir.AsSpan()), dir)) return true;
            return false;
        }
    }
}
