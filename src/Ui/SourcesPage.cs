/*
 * Builds the Sources and index page: index counts, the kinds of item that are searched, bookmark
 * browsers, folders to index, exclusions and a privacy note. Build clears the body and recreates
 * every section from App.Index.S. ShowStatus can also be called on its own to refresh just the two
 * count lines. Toggles and folder changes write into the settings object and call App.Apply with
 * true, and folder changes rebuild so the list matches. Exclusions are edited as free text and
 * saved only when their button is pressed.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Summon.Core;

namespace Summon.Ui;

public sealed class SourcesPage : PageBase
{
    public override string Title => "Sources and index";

    /// <summary>
    /// These fields outlive rebuilds so ShowStatus can update the counts in place without
    /// recreating the page.
    /// </summary>
    private readonly TextBlock _count = Kit.T("", 24, null, true);
    private readonly TextBlock _detail = Kit.T("", 12.5, Kit.Dim, wrap: true);
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Good);
    private readonly StackPanel _body = new();
    /// <summary>
    /// Build refills both boxes from the settings, so unsaved edits are lost on any rebuild.
    /// </summary>
    private readonly TextBox _exFolders = Kit.Multi(110);
    private readonly TextBox _exTypes = Kit.Multi(110);

    public SourcesPage() => Content = _body;
    public override void Shown() => Build();

    /// <summary>
    /// While the index is busy, the count line adds what is being read, for example "12,345 items
    /// ·  reading Files…"; N0 adds group separators for the current culture.
    /// </summary>
    public void ShowStatus()
    {
        var st = App.Index.Status;
        _count.Text = st.Busy ? $"{st.Total:N0} items  ·  reading {st.Doing}…" : $"{st.Total:N0} items";
        _detail.Text = $"{st.Apps:N0} apps  ·  {st.Settings:N0} settings and Control Panel pages  ·  " +
                       $"{st.Files:N0} files and folders  ·  {st.Bookmarks:N0} bookmarks  ·  {st.Mine:N0} commands and items of yours\n" +
                       $"Last refreshed: {Fmt.When(st.LastRefreshed)}";
    }

    private void Build()
    {
        var s = App.Index.S;
        Form.Clear(_body);
        ShowStatus();
        // Cleared on each build so a message from an earlier rebuild does not linger.
        _note.Text = "";

        void Section(string title, IEnumerable<UIElement> kids)
        {
            var sec = Kit.Titled(title, Kit.Stack(10, kids.ToArray()));
            sec.Margin = new Thickness(0, 0, 0, 14);
            _body.Children.Add(sec);
        }

        Section("Index", new UIElement[]
        {
            _count, _detail,
            Kit.Line2(Kit.Btn("Rebuild index", () => { App.Index.Rebuild(); Kit.Say(_note, "Reading everything again in the background."); }), _note),
            Form.Help("The index holds names and paths only; Summon never opens a file to read what is inside. " +
                "Open windows are read each time the bar opens and are never stored. After the first read Summon " +
                "waits for Windows to report changes in the folders below, so it does no work while nothing changes."),
        });

        var what = new WrapPanel();
        // Each box runs its setter on the shared settings object and then applies the whole
        // object.
        void Tick(WrapPanel into, string text, bool on, Action<bool> set)
            => into.Children.Add(Form.Check(text, on, v => { set(v); App.Apply(s, true); }));
        Tick(what, "Apps (Start menu, Store apps, desktop shortcuts)", s.Apps, v => s.Apps = v);
        Tick(what, "Windows settings and Control Panel", s.SettingsPages, v => s.SettingsPages = v);
        Tick(what, "Files and folders", s.Files, v => s.Files = v);
        Tick(what, "Recently opened files", s.Recent, v => s.Recent = v);
        Tick(what, "Open windows", s.Windows, v => s.Windows = v);
        Tick(what, "Calculator and unit conversions", s.Calculator, v => s.Calculator = v);
        Tick(what, "Web searches by keyword", s.WebSearches, v => s.WebSearches = v);
        Tick(what, "Offer a web search at the end of the results", s.WebFallback, v => s.WebFallback = v);
        Tick(what, "System commands (lock, sleep, restart…)", s.SystemCommands, v => s.SystemCommands = v);

        var browsers = new WrapPanel();
        Tick(browsers, "Chrome", s.Chrome, v => s.Chrome = v);
        Tick(browsers, "Edge", s.Edge, v => s.Edge = v);
        Tick(browsers, "Firefox", s.Firefox, v => s.Firefox = v);

        Section("What Summon finds", new UIElement[]
        {
            what,
            Kit.T("Bookmarks from", 12, Kit.Dim),
            browsers,
            Form.Help("Bookmarks are read from each browser's own bookmark file, for reading only, and again when that " +
                "file changes. Summon does not read browsing history, saved passwords or cookies."),
        });

        // Folders list, with Add / Remove underneath.
        var list = Form.List(new[] { 1.0 }, s.Folders.Select(f => ((string[])[f], "Remove", (Action)(() =>
        {
            // The closure captures this row's folder string, so Remove deletes that entry; the
            // rebuild drops the row.
            s.Folders.Remove(f);
            App.Apply(s, true); Build();
        }))), "No folders are indexed.");
        Section("Folders to index", new UIElement[]
        {
            list,
            Kit.Line2(
                Kit.Btn("Add a folder…", () => {
                    // A cancelled dialog changes nothing; a folder already in the list, compared
                    // ignoring case, is not added twice, so C:\Work and c:\work count as one.
                    var dlg = new OpenFolderDialog { Title = "Choose a folder for Summon to index" };
                    if (dlg.ShowDialog() == true && !s.Folders.Contains(dlg.FolderName, StringComparer.OrdinalIgnoreCase))
                    { s.Folders.Add(dlg.FolderName); App.Apply(s, true); Build(); }
                }),
                Kit.Btn("Back to Desktop, Documents and Downloads", () => { s.Folders = Settings.DefaultFolders(); App.Apply(s, true); Build(); }, true)),
            Form.Help("Everything under these folders is indexed by name. Hidden and system files are always left out."),
        });

        // Joined with NewLine, which is "\r\n" on Windows; Lines splits on '\n' and trims, which
        // also removes the '\r'.
        _exFolders.Text = string.Join(Environment.NewLine, s.ExcludeFolders);
        _exTypes.Text = string.Join(Environment.NewLine, s.ExcludeTypes);
        var saved = Kit.T("", 12.5, Kit.Good);
        Section("Exclusions", new UIElement[]
        {
            Kit.Row(14, null,
                Kit.Field("Folders to skip, one per line", _exFolders, "A name (node_modules) skips every folder called that; a full path skips just that one."),
                Kit.Field("File types to skip, one per line", _exTypes, "For example .tmp or .bak")),
            Kit.Line2(Kit.Btn("Save exclusions and rebuild", () =>
            {
                // The parsed lists replace the stored ones outright.
                s.ExcludeFolders = Lines(_exFolders.Text);
                s.ExcludeTypes = Lines(_exTypes.Text);
                App.Apply(s, true);
                Kit.Say(saved, "Saved. The index is being rebuilt.");
            }), saved),
        });

        // The data directory is taken from Paths.DataDir, so the text names the folder actually in
        // use.
        Section("Privacy", new UIElement[] { Form.Help("Everything Summon knows stays on this PC, in " + Paths.DataDir + ". " +
            "Summon goes online only to check its licence and to look for updates. A web search is handed to your default browser " +
            "when you choose it; Summon itself sends nothing and shows no online suggestions.") });
    }

    /// <summary>
    /// Splits, trims, drops blank lines and removes duplicates ignoring case, keeping the first:
    /// "a\r\n A \r\n\r\nb" gives ["a", "b"].
    /// </summary>
    private static List<string> Lines(string text)
        => text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}
