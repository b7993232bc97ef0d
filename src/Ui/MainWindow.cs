using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Summon.Ui;

/// <summary>The settings window: the page titles down the left, the chosen page on the right.</summary>
public sealed class MainWindow : Window
{
    readonly Dictionary<string, PageBase> _pages = new()
    {
        ["General"] = new GeneralPage(), ["Sources"] = new SourcesPage(), ["Items"] = new ItemsPage(), ["Usage"] = new UsagePage(),
        ["Licence"] = new LicencePage(),
    };
    readonly Dictionary<string, TextBlock> _links = new();
    readonly ContentControl _host = new();
    readonly StackPanel _export;

    /// <summary>Set by App.Quit; until then closing only hides the window.</summary>
    public bool Quitting;

    public IEnumerable<string> PageKeys => _pages.Keys;

    public MainWindow()
    {
        Title = "Summon";
        Width = 1164;
        Height = 781;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Kit.Bg;
        FontFamily = new FontFamily("Segoe UI");
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        var nav = new StackPanel { Width = 220, Margin = new Thickness(18, 28, 0, 0) };
        nav.Children.Add(Kit.T("Summon", 20, bold: true));
        foreach (var (key, page) in _pages)
        {
            var link = Kit.T(page.Title, 14, Kit.Dim);
            link.Margin = new Thickness(0, 14, 0, 0);
            link.Cursor = Cursors.Hand;
            link.MouseLeftButtonUp += (_, _) => Go(key);
            _links[key] = link;
            nav.Children.Add(link);
        }

        // What the trial-ended screen still offers: the user's own entries, taken away in a file.
        var note = Kit.T("", 12.5, Kit.Good);
        _export = Kit.Stack(8,
            Kit.T("Your aliases, quick links and custom commands can be saved to a file.", 13, Kit.Dim, wrap: true),
            Kit.Line2(ItemsPage.ExportButton(note), note));
        _export.Margin = new Thickness(0, 14, 0, 0);

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(28, 28, 28, 28),
            Content = new StackPanel { Children = { _host, _export } },
        };
        var layout = new DockPanel();
        DockPanel.SetDock(nav, Dock.Left);
        layout.Children.Add(nav);
        layout.Children.Add(scroll);
        Content = layout;

        Kit.Navigate = Go;
        Closing += (_, e) => { if (!Quitting) { e.Cancel = true; Hide(); } };
        Go(Licensing.Full ? "General" : "Licence");
        ShowLicence();
    }

    public void Go(string key)
    {
        if (!_pages.TryGetValue(key, out var page)) return;
        _host.Content = page;
        foreach (var (k, link) in _links) link.Foreground = k == key ? Kit.Accent : Kit.Dim;
        page.Shown();
    }

    /// <summary>Every page with a full licence; without one only the Licence page and the export.</summary>
    public void ShowLicence()
    {
        var full = Licensing.Full;
        foreach (var (key, link) in _links) link.Visibility = full || key == "Licence" ? Visibility.Visible : Visibility.Collapsed;
        _export.Visibility = full ? Visibility.Collapsed : Visibility.Visible;
        if (!full && _host.Content is not LicencePage) Go("Licence");
    }

    /// <summary>Refreshes the figures under an open page without rebuilding it, so typing there is kept.</summary>
    public void Tick()
    {
        if (_host.Content is SourcesPage sources) sources.ShowStatus();
    }
}
