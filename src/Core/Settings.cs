/*
 * Plain data classes for the settings window: the user's web searches, quick links, custom
 * commands and aliases, the main Settings record with its defaults, a bundle for exporting the
 * user-defined lists, and counters describing the index. They hold no logic beyond DefaultFolders,
 * and every string field starts as an empty string or a default, never null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Summon.Core;

public sealed class WebSearch
{
    public string Name = "";
    public string Keyword = "";
    public string Url = "";
}
public sealed class QuickLink { public long Id; public string Name = "", Target = "", Args = ""; }
public sealed class CustomCommand { public long Id; public string Name = "", Program = "", Args = ""; }
public sealed class Alias { public string Word = "", Key = "", Name = ""; }

/// <summary>Everything the settings window edits.</summary>
public sealed class Settings
{
    public string Hotkey = "Ctrl+Space";
    public bool DoubleCtrl;                              // optional, and off: the hotkey alone is the "one well-known binding"
    public string Theme = "system";
    public string Accent = "";
    public int BarWidth = 720;
    public int MaxResults = 8;
    public string Position = "mouse";
    public bool Apps = true;
    public bool SettingsPages = true;
    public bool Files = true;
    public bool Recent = true;
    public bool Chrome = true;
    public bool Edge = true;
    public bool Firefox = true;
    public bool Windows = true;
    public bool Calculator = true;
    public bool WebSearches = true;
    public bool SystemCommands = true;
    public bool WebFallback = true;
    public List<string> Folders = new() { "Desktop", "Downloads" };
    /// <summary>
    /// Excluded folders are matched by bare folder name, not by full path.
    /// </summary>
    public List<string> ExcludeFolders = new() { "node_modules", ".git", ".svn", ".vs", "bin", "obj", "__pycache__", "$RECYCLE.BIN", "AppData" };
    /// <summary>
    /// Excluded types are file extensions, each written with its leading dot.
    /// </summary>
    public List<string> ExcludeTypes = new() { ".tmp", ".bak", ".log", ".lnk", ".ini", ".dll", ".pdb", ".obj", ".cache" };
    public bool Learning = true;
    /// <summary>
    /// The keys are the same strings Item.Label returns for those kinds, so a row's label can look
    /// up its secondary action here.
    /// </summary>
    public Dictionary<string, string> Secondary = new()
    {
        ["App"] = "folder",
        ["File"] = "folder",
        ["Folder"] = "copy",
        ["Bookmark"] = "copy",
        ["Window"] = "none",
    };
    public double SecondsSaved = 4;

    /// <summary>
    /// The list is built fresh on each call from the current user's Desktop, Documents and profile
    /// Downloads folders, giving absolute paths.
    /// </summary>
    public static List<string> DefaultFolders() => new()
    {
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
    };
}
/// <summary>
/// Carries only the user-defined lists, not the Settings values, tagged with an app name and a
/// format number.
/// </summary>
public sealed class Export
{
    public string App = "Summon";  public int Format = 1; public string Exported = "";
    public List<Alias> Aliases = new();  public List<QuickLink> QuickLinks = new();
    public List<CustomCommand> Commands = new();  public List<WebSearch> WebSearches = new();
}

public sealed class IndexStatus
{
    public int Apps, Settings, Files, Bookmarks, Mine, Total;
    public long LastRefreshed;
    public bool Busy;
    public string Doing = "";
}
