/*
 * Builds the General settings page, which covers shortcut capture, appearance choices, sign-in
 * start-up, the Ctrl+Enter action for each kind of result, and a table of keys. Build clears the
 * body and recreates every section from App.Index.S. Controls whose change alters what is shown
 * call Build again, or navigate back to the page. Shortcut capture is a toggle: while it runs, the
 * app's hotkey is released and the page takes keyboard focus, so PreviewKeyDown sees the next key
 * press. Ending capture, by an accepted combination, by Esc or by a second click, takes the hotkey
 * back with App.TakeHotkey.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Summon.Core;

namespace Summon.Ui;

public sealed class GeneralPage : PageBase
{
    public override string Title => "General";

    private readonly TextBlock _hotkey = Kit.T("", 18, null, true);
    private readonly TextBlock _hotkeyNote = Kit.T("", 12.5, Kit.Dim, wrap: true);
    private readonly Button _change = new() { Content = "Change shortcut…" };
    private readonly StackPanel _body = new();
    /// <summary>
    /// True from the first click on the change button until an accepted key, Esc or a second click;
    /// PreviewKeyDown ignores every key while it is false.
    /// </summary>
    private bool _capturing;

    public GeneralPage()
    {
        Content = _body;
        // Starting capture releases the registered hotkey through App.Keys, so pressing the
        // current shortcut reaches this page instead of opening the bar, and then moves focus
        // here; a second click cancels and registers the hotkey again.
        _change.Click += delegate
        {
            _capturing = !_capturing;
            _change.Content = _capturing ? "Press the new shortcut (Esc to cancel)" : "Change shortcut…";
            if (_capturing) { App.Keys.Release(); Focus(); Keyboard.Focus(this); }
            else App.TakeHotkey();
        };
        // Keyboard.Focus(this) only takes effect on a focusable element; the focus rectangle is
        // hidden so the page does not show an outline.
        Focusable = true;
        FocusVisualStyle = null;
        PreviewKeyDown += delegate(object _, KeyEventArgs e)
        {
            if (!_capturing) return;
            // Marking the key handled stops the captured combination, such as Alt+Space, from also
            // being acted on by the focused page.
            e.Handled = true;
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so
            // Alt+Space arrives as Key.System with SystemKey set to Space.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key != Key.Escape)
            {
                var s = Hotkey.Describe(key, Keyboard.Modifiers);
                // When Describe gives null the combination is not taken and capture stays on,
                // waiting for another key.
                if (s is null) return;
                var settings = App.Index.S;
                settings.Hotkey = s;
                App.Apply(settings);
            }
            // An accepted shortcut and Esc both end up here: capture stops, the button text
            // returns, the hotkey is registered again and the page is rebuilt so the label shows
            // the stored shortcut.
            _capturing = false;
            _change.Content = "Change shortcut…";
            App.TakeHotkey();
            Build();
        };
    }

    public override void Shown() => Build();

    /// <summary>
    /// The three fields are added again on every rebuild, so their text and visibility are set here
    /// each time and not in the constructor.
    /// </summary>
    private void Build()
    {
        var s = App.Index.S;
        Form.Clear(_body);
        // With the double tap on, this reads, for example, "Alt+Space   or   Ctrl, Ctrl".
        _hotkey.Text = s.Hotkey + (s.DoubleCtrl ? "   or   Ctrl, Ctrl" : "");
        // The paused message takes priority over App.Keys.Problem; the note is collapsed when the
        // chosen text is empty.
        _hotkeyNote.Text = App.Paused
            ? "The shortcut is paused from the notification-area menu."
            : App.Keys.Problem;
        _hotkeyNote.Foreground = Kit.Watch;
        _hotkeyNote.Visibility = _hotkeyNote.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Toggling the double tap also calls App.TakeHotkey, because whether Ctrl is watched
        // depends on this setting, and then rebuilds so the shortcut label changes.
        Section("Shortcut", new UIElement[]
        {
            _hotkey,
            _hotkeyNote,
            Kit.Line2(_change),
            Form.Check("Also open Summon with a double tap of the Ctrl key", s.DoubleCtrl,
                on => { s.DoubleCtrl = on; App.Apply(s); App.TakeHotkey(); Build(); }),
            Form.Help("Alt+Space normally opens the small window menu (Restore, Move, Size, Close) at the top-left " +
                "corner of the window in use. That menu is rarely needed, so Summon takes the shortcut over while it " +
                "runs; the menu stays available by right-clicking a window's title bar. Pausing or quitting Summon " +
                "gives Alt+Space back to Windows. The double tap of Ctrl works alongside the shortcut: Summon watches " +
                "for two quick Ctrl presses with nothing in between, and for nothing else."),
        });

        // Theme index 1 stores "light" and 2 stores "dark"; any other stored value shows as Follow
        // Windows and saves "system". Width and result count go through Nearest, so a stored 700
        // selects Medium (720).
        Section("Appearance", new UIElement[]
        {
            Form.Labelled("Colours", Kit.Pills(new[] { ("Follow Windows", 0), ("Light", 1), ("Dark", 2) },
                s.Theme == "light" ? 1 : s.Theme == "dark" ? 2 : 0,
                v => { s.Theme = v == 2 ? "dark" : v == 1 ? "light" : "system"; App.Apply(s, look: true); }), 190),
            Form.Labelled("Accent colour", Accents(s), 190),
            Form.Labelled("Bar width", Kit.Pills(new[] { ("Narrow", 600), ("Medium", 720), ("Wide", 860), ("Extra wide", 1000) },
                Nearest(s.BarWidth, 600, 720, 860, 1000), v => { s.BarWidth = v; App.Apply(s, look: true); }), 190),
            Form.Labelled("Results shown", Kit.Pills(new[] { ("6", 6), ("8", 8), ("10", 10), ("12", 12) },
                Nearest(s.MaxResults, 6, 8, 10, 12), v => { s.MaxResults = v; App.Apply(s, look: true); }), 190),
            Form.Labelled("Where the bar opens", Kit.Pills(new[] { ("On the screen with the mouse", 1), ("On the main screen", 0) },
                s.Position == "mouse" ? 1 : 0, v => { s.Position = v == 1 ? "mouse" : "centre"; App.Apply(s); }), 190),
        });

        // This checkbox reads the Run key on each build and writes it through Autostart, not
        // through the settings object.
        Section("Start-up", new UIElement[]
        {
            Form.Check("Start Summon when I sign in to Windows", Autostart.On(), on => Autostart.Set(on)),
            Form.Help("Summon sits in the notification area and waits for the shortcut. It needs no administrator rights " +
                "and installs no Windows service."),
        });

        // Second action
        var second = new List<UIElement>();
        // The picker value is the option's index. The stored action defaults to "none" when the
        // group has none; if it matches no option, FindIndex gives -1 and Math.Max falls back to
        // the first option.
        void Sec(string group, string label, (string Label, string Action)[] options)
        {
            var cur = s.Secondary.GetValueOrDefault(group, "none");
            var p = new Picker(260);
            p.SetOptions(options.Select((o, i) => (o.Label, (long)i)), Math.Max(0, Array.FindIndex(options, o => o.Action == cur)));
            p.Picked += v =>
            {
                // The index is turned back into its action string, which is stored under the group
                // name.
                s.Secondary[group] = options[(int)v].Action;
                App.Apply(s);
            };
            second.Add(Form.Labelled(label, p, 190));
        }
        Sec("App",      "Apps",     new[] { ("Open the containing folder", "folder"), ("Open as administrator", "admin"), ("Copy the path", "copy"), ("Nothing", "none") });
        Sec("File",     "Files",    new[] { ("Open the containing folder", "folder"), ("Copy the path", "copy"), ("Open with…", "openwith"), ("Nothing", "none") });
        Sec("Folder",   "Folders",  new[] { ("Copy the path", "copy"), ("Open the containing folder", "folder"), ("Nothing", "none") });
        Sec("Bookmark", "Bookmarks and web addresses", new[] { ("Copy the address", "copy"), ("Nothing", "none") });
        Sec("Window",   "Open windows", new[] { ("Nothing", "none"), ("Close the window (asks first)", "close-window") });
        second.Add(Form.Help("Ctrl+Enter does this to the selected result. Ctrl+Shift+Enter always opens as administrator, " +
            "and Windows then shows its own permission prompt."));
        Section("Second action  (Ctrl+Enter)", second.ToArray());

        // Keys
        var keys = new Table(("", 1, false), ("", 3, false));
        // The first row uses the current s.Hotkey, so a rebuild after capture updates it; the
        // colour callback draws column 0 in Fg and the descriptions in Dim.
        keys.SetRows(new[]
        {
            new[] { s.Hotkey, "Open or close the bar" },
            new[] { "Up, Down, Tab, Shift+Tab", "Move through the results" },
            new[] { "Enter", "Open the selected result" },
            new[] { "Ctrl+Enter", "The second action chosen above" },
            new[] { "Ctrl+Shift+Enter", "Open as administrator (Windows asks for permission)" },
            new[] { "Ctrl+K, or a right-click", "Every action for the selected result" },
            new[] { "Ctrl+Shift+C", "Copy the path or address" },
            new[] { "Ctrl+P", "Pin to the empty bar, or unpin" },
            new[] { "Ctrl+,", "These settings" },
            new[] { "Esc, or a click elsewhere", "Close the bar" },
            new[] { "> command", "Run a command line" },
            new[] { "close name  /  end name", "Close a running program's window, or end the program (asks first)" },
        }, (_, c) => c == 0 ? Kit.Fg : Kit.Dim);
        Section("Keys", new UIElement[] { keys });

        // Sections are appended in call order, each one spaced 10 inside and given a 14 bottom
        // margin.
        void Section(string title, IEnumerable<UIElement> kids)
        {
            var sec = Kit.Titled(title, Kit.Stack(10, kids.ToArray()));
            sec.Margin = new Thickness(0, 0, 0, 14);
            _body.Children.Add(sec);
        }
    }

    /// <summary>
    /// Picks the option with the smallest absolute difference; on a tie the earlier option wins
    /// because OrderBy is stable, so 660 gives 600, not 720.
    /// </summary>
    private static int Nearest(int v, params int[] options) => options.OrderBy(o => Math.Abs(o - v)).First();

    /// <summary>
    /// Draws one round swatch per Kit.Accents entry and rings the one whose hex matches the stored
    /// accent, ignoring case.
    /// </summary>
    private static UIElement Accents(Settings s)
    {
        var p = new WrapPanel();
        foreach (var (name, hex) in Kit.Accents)
        {
            // An accent entry with an empty hex shows the default accent as its swatch, and
            // choosing it saves the empty string.
            var c = hex.Length == 0 ? Kit.DefaultAccent
                : (Color)ColorConverter.ConvertFromString(hex);
            var sel = string.Equals(s.Accent, hex, StringComparison.OrdinalIgnoreCase);
            var b = new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                Background = new SolidColorBrush(c), Margin = new Thickness(0, 0, 10, 0),
                Cursor = Cursors.Hand, ToolTip = name,
                BorderBrush = Kit.Fg, BorderThickness = new Thickness(sel ? 2.5 : 0),
            };
            // Showing General again rebuilds the page, which is what moves the ring to the chosen
            // swatch.
            b.MouseLeftButtonUp += delegate { s.Accent = hex; App.Apply(s, look: true); Kit.Navigate?.Invoke("General"); };
            p.Children.Add(b);
        }
        return p;
    }
}
