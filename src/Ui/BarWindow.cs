/*
 * Runs the launcher's search bar: a topmost, borderless WPF window that is shown and hidden on
 * demand, searches the index on a background task as the user types, and lists the answers in a
 * fixed pool of reusable rows. Keystrokes go through HandleKey, which moves the selection, opens
 * an action menu or calls Act. Act hands the chosen item and action to Launcher.Do, and Finish
 * then decides from the outcome whether to ask for confirmation, show a note or hide. Three modes
 * share the same rows: Results, an Actions menu for one item, and a Confirm prompt. Each mode
 * swaps _items, while _resultItems keeps the last search so BackToResults can restore it. A
 * generation counter discards search answers that arrive after the text or visibility has changed,
 * and deactivation hides the bar only once it has truly held the foreground.
 */
using Summon.Core;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Index = Summon.Core.Index;

namespace Summon.Ui;

/// <summary>The launcher bar: a borderless window with a search field, the results listed under
/// it, and a thin accent mark on the selected row.</summary>
public sealed class BarWindow : Window
{
    /// <summary>
    /// Widgets of one reusable row slot, built once per slot by Rebuild; Item remembers which
    /// result the slot last showed, so Render can skip reloading the icon while the same result
    /// stays in the same slot.
    /// </summary>
    sealed class Row
    {
        public Border Box = null!;
        public Image Icon = null!;
        public TextBlock Glyph = null!;
        public TextBlock Title = null!;
        public TextBlock Sub = null!;
        public TextBlock Tag = null!;
        public Border Mark = null!;
        public Item? Item;
    }

    /// <summary>
    /// Results lists search answers, Actions lists what can be done with one result, and Confirm
    /// shows a Cancel/Yes pair; the text field is read-only outside Results.
    /// </summary>
    enum Mode { Results, Actions, Confirm }

    readonly Index _index;
    readonly TextBox _input = new();
    readonly TextBlock _banner = Kit.T("", 13, Kit.Accent, semi: true, italic: true);
    readonly TextBlock _hints = Kit.T("", 11.5, Kit.Faint);
    readonly TextBlock _count = Kit.T("", 11.5, Kit.Faint);
    readonly TextBlock _busy = Kit.T("", 11.5, Kit.Faint);
    readonly StackPanel _rowsPanel = new();
    readonly Border _rule = new() { Height = 1, Background = Kit.Line, Margin = new Thickness(0, 8, 0, 6) };
    readonly DockPanel _footer = new() { Margin = new Thickness(6, 6, 6, 0) };
    readonly Border _frame;
    readonly List<Row> _rows = [];
    /// <summary>
    /// _items is what the rows show in every mode; _resultItems keeps the latest search answers so
    /// that leaving Actions or Confirm can bring them back.
    /// </summary>
    List<Item> _items = [], _resultItems = [];
    /// <summary>
    /// Snapshot of open windows passed to each query; refreshed in the background on each show when
    /// the window source is on.
    /// </summary>
    IReadOnlyList<Item> _windows = [];
    Mode _mode = Mode.Results;
    /// <summary>
    /// _sel indexes _items, _top is the index of the item in the first row, and _gen counts
    /// searches and hides so a late search answer can tell it is stale.
    /// </summary>
    int _sel, _top, _gen;
    /// <summary>
    /// The result the action menu or prompt is about; it stays set after returning to results and
    /// is used to reselect that result.
    /// </summary>
    Item? _subject;
    /// <summary>
    /// Work to run when the user says yes in Confirm mode; BackToResults clears it.
    /// </summary>
    Func<Outcome>? _confirmGo;
    /// <summary>
    /// A message shown in the footer in place of the key hints; _noteBad picks the error colour
    /// over the success colour.
    /// </summary>
    string _note = "";
    bool _noteBad;
    /// <summary>
    /// _hadFocus turns true only once the bar has been the foreground window, so an earlier
    /// deactivation does not hide it; _dialogOpen makes the Deactivated handler leave the bar
    /// alone.
    /// </summary>
    bool _showing, _dialogOpen, _hadFocus;
    /// <summary>
    /// Timestamp of the summoning key press, read by FirstPaint.
    /// </summary>
    long _shownAt;

    /// <summary>
    /// ShowBar does nothing until Allowed is set; unless Quitting is set, a close request only
    /// hides the window.
    /// </summary>
    public bool Allowed;
    public bool Quitting;

    public BarWindow(Index index)
    {
        _index = index;
        Title = "Summon";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.Height;
        ShowActivated = true;
        WindowStartupLocation = WindowStartupLocation.Manual;
        FontFamily = new FontFamily("Segoe UI");
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        _input.Style = (Style)Application.Current.FindResource("Bare");
        _input.FontSize = 21;
        _input.VerticalContentAlignment = VerticalAlignment.Center;
        // Every edit starts a new search, including programmatic changes such as the reset in
        // HideBar.
        _input.TextChanged += (_, _) => OnText();

        var prompt = new TextBlock
        {
            Text = "\uE721",                                // magnifier
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 18,
            Foreground = Kit.Dim,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 12, 0),
        };
        // The busy text is docked right before the field is added, so the field, as the last
        // child, fills the remaining width.
        var inputRow = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        DockPanel.SetDock(prompt, Dock.Left);
        _busy.VerticalAlignment = VerticalAlignment.Center;
        _busy.Margin = new Thickness(10, 0, 8, 0);
        DockPanel.SetDock(_busy, Dock.Right);
        inputRow.Children.Add(prompt);
        inputRow.Children.Add(_busy);
        inputRow.Children.Add(_input);

        _banner.Margin = new Thickness(8, 4, 8, 6);
        _banner.Visibility = Visibility.Collapsed;

        DockPanel.SetDock(_count, Dock.Right);
        _footer.Children.Add(_count);
        _footer.Children.Add(_hints);

        var stack = new StackPanel();
        stack.Children.Add(inputRow);
        stack.Children.Add(_rule);
        stack.Children.Add(_banner);
        stack.Children.Add(_rowsPanel);
        stack.Children.Add(_footer);

        // The outer margin leaves room around the rounded panel for the drop shadow, which falls
        // straight down at direction 270, hence the larger bottom margin.
        _frame = new Border
        {
            Background = Kit.Panel,
            BorderBrush = Kit.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(10),
            Margin = new Thickness(18, 10, 18, 26),
            Child = stack,
            Effect = new DropShadowEffect
            {
                BlurRadius = 22, ShadowDepth = 6, Direction = 270, Opacity = 0.35, Color = Colors.Black
            },
        };
        Content = _frame;

        PreviewKeyDown += OnKey;
        // One step per wheel event whatever its size: scrolling down gives a negative delta and
        // moves the selection down.
        PreviewMouseWheel += (_, e) => { Move(e.Delta < 0 ? 1 : -1); e.Handled = true; };
        // Counts as having had focus only when Windows really reports this window as the
        // foreground window.
        Activated += (_, _) => { if (_showing && Native.GetForegroundWindow() == new WindowInteropHelper(this).Handle) _hadFocus = true; };
        // Losing activation hides the bar, but only after it has had focus and not while a dialog
        // flagged by WithDialog is open.
        Deactivated += (_, _) => { if (_showing && _hadFocus && !_dialogOpen) HideBar(); };
        // Alt+F4 and other close requests just hide the bar so the same window is reused; only
        // when quitting does it really close.
        Closing += (_, e) => { if (!Quitting) { e.Cancel = true; HideBar(); } };

        // The index may signal from another thread, so the update is posted to the UI thread; a
        // visible result list is searched again so it reflects the changed index.
        _index.Changed += () => Dispatcher.BeginInvoke(() =>
        {
            _busy.Text = _index.Status.Busy ? "Indexing…" : "";
            if (_showing && _mode == Mode.Results) OnText();
        });
        // A theme change redraws the visible bar; Render reads the selection brush from the
        // application resources on each pass.
        Kit.ThemeChanged += () => { if (_showing) Render(); };

        Rebuild();
    }

    public bool Showing => _showing;
    public IReadOnlyList<Item> Items => _items;
    public int Selected => _sel;
    public string Note => _note;
    public string Banner => _mode == Mode.Results ? "" : _banner.Text;
    public string ModeName => _mode.ToString();

    /// <summary>Rebuild the rows after the bar width or result count has changed in the settings.</summary>
    public void Rebuild()
    {
        var s = _index.S;
        // The extra 36 units are the frame's left and right margins of 18 each, so a bar width
        // setting of 640 makes a 676-unit window.
        Width = s.BarWidth + 36;
        _rowsPanel.Children.Clear();
        _rows.Clear();
        // The pool holds exactly MaxResults slots; longer lists scroll through it by _top. Slots
        // start collapsed and Render fills them.
        for (int i = 0; i < s.MaxResults; i++)
        {
            var icon = new Image { Width = 28, Height = 28 };
            RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
            var glyph = new TextBlock
            {
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 19,
                Foreground = Kit.Dim,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var iconHost = new Grid { Width = 30, Height = 30, Margin = new Thickness(8, 0, 12, 0) };
            iconHost.Children.Add(glyph);
            iconHost.Children.Add(icon);

            var title = Kit.T("", 14.5);
            var sub = Kit.T("", 11.5, Kit.Dim);
            var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            texts.Children.Add(title);
            texts.Children.Add(sub);

            var tag = Kit.T("", 11.5, Kit.Faint);
            tag.VerticalAlignment = VerticalAlignment.Center;
            tag.Margin = new Thickness(12, 0, 8, 0);

            var mark = new Border
            {
                Width = 3, CornerRadius = new CornerRadius(2), Background = Kit.Accent,
                Margin = new Thickness(0, 6, 0, 6), Visibility = Visibility.Hidden
            };
            var line = new DockPanel();
            DockPanel.SetDock(mark, Dock.Left);
            DockPanel.SetDock(iconHost, Dock.Left);
            DockPanel.SetDock(tag, Dock.Right);
            line.Children.Add(mark);
            line.Children.Add(iconHost);
            line.Children.Add(tag);
            line.Children.Add(texts);

            var box = new Border
            {
                CornerRadius = new CornerRadius(8), Padding = new Thickness(0, 6, 0, 6),
                Background = Brushes.Transparent, Child = line, Visibility = Visibility.Collapsed
            };
            // A copy of the loop variable, so each slot's handlers keep their own slot number.
            int at = i;
            // A left click selects the slot and runs the Enter default; in Actions or Confirm mode
            // Act replaces "open" with the row's own target.
            box.MouseLeftButtonUp += (_, e) => { e.Handled = true; if (Pick(at)) Act("open"); };
            // A right click opens the action menu, but only from the result list.
            box.MouseRightButtonUp += (_, e) => { e.Handled = true; if (Pick(at) && _mode == Mode.Results) ShowActions(); };

            _rows.Add(new Row { Box = box, Icon = icon, Glyph = glyph, Title = title, Sub = sub, Tag = tag, Mark = mark });
            _rowsPanel.Children.Add(box);
        }
        Render();
    }

    bool Pick(int row)
    {
        // Slots map to items through the scroll offset; a click on an empty slot returns false and
        // changes nothing.
        int item = _top + row;
        if (item >= _items.Count) return false;
        _sel = item;
        Render();
        return true;
    }

    /// <summary>Shows and hides the bar once off screen, so the first real show does not pay for
    /// building the window.</summary>
    public void Prime()
    {
        // Not activated and placed far off every screen, so priming neither steals focus nor
        // flashes; _showing stays false, so the activation handlers ignore it.
        ShowActivated = false;
        Left = Top = -30_000;
        // Loads the home list so the primed layout matches a real first show.
        SetItems(_index.Home(_index.S.MaxResults));
        Show();
        UpdateLayout();
        Hide();
        ShowActivated = true;
    }

    public void Toggle(long pressedAt = 0) { if (_showing) HideBar(); else ShowBar(pressedAt); }

    public void ShowBar(long pressedAt = 0)
    {
        // Ignored until Allowed is set and while already shown.
        if (!Allowed || _showing) return;
        // Without a key press time, the Shown measurement starts from this call.
        if (pressedAt == 0) pressedAt = Stopwatch.GetTimestamp();
        _showing = true;
        // Reset on every show so focus from an earlier show cannot count.
        _hadFocus = false;

        // Raised priority while the bar is up, so the first paint is not held up by other work.
        Priority(ProcessPriorityClass.AboveNormal);
        Place();
        // The window list is gathered off the UI thread; when it arrives, non-empty text is
        // searched again so windows appear without another keystroke. With the source off, any
        // list from an earlier show is dropped.
        if (_index.S.Windows)
            Task.Run(() =>
            {
                var w = Sources.OpenWindows();
                Dispatcher.BeginInvoke(() =>
                {
                    _windows = w;
                    if (_showing && _input.Text.Length > 0 && _mode == Mode.Results) OnText();
                });
            });
        else _windows = [];
        Show();
        // The handle is read after Show, once the window exists.
        var hwnd = new WindowInteropHelper(this).Handle;
        Native.ForceForeground(hwnd);
        Activate();
        _input.Focus();
        Keyboard.Focus(_input);
        if (Native.GetForegroundWindow() == hwnd) _hadFocus = true;
        // Milliseconds from the key press until the window is shown and focused.
        Perf.Add(Perf.Shown, Stopwatch.GetElapsedTime(pressedAt).TotalMilliseconds);
        _shownAt = pressedAt;
        // FirstPaint removes itself on the first rendered frame, so each show records one paint
        // time.
        CompositionTarget.Rendering += FirstPaint;

        // Windows sometimes refuses foreground until after the message loop has been spun.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            // Nothing to do if the bar was hidden meanwhile or already has the foreground.
            if (!_showing || Native.GetForegroundWindow() == hwnd) return;
            Native.ForceForeground(hwnd);
            Activate();
            Keyboard.Focus(_input);
            if (Native.GetForegroundWindow() == hwnd) _hadFocus = true;
        });
    }

    static void Priority(ProcessPriorityClass level)
    {
        try { using var p = Process.GetCurrentProcess(); p.PriorityClass = level; }
        catch { /* nothing to log about: the bar still works here, just slower */ }
    }

    void FirstPaint(object? sender, EventArgs e)
    {
        // Unhooked first so the time is recorded once, for the first frame after ShowBar.
        CompositionTarget.Rendering -= FirstPaint;
        Perf.Add(Perf.Painted, Stopwatch.GetElapsedTime(_shownAt).TotalMilliseconds);
    }

    public void HideBar()
    {
        // A second call returns at once, so state is reset and timings reported once per show.
        if (!_showing) return;
        _showing = false;
        Hide();
        Priority(ProcessPriorityClass.Normal);
        Perf.Report(_index.Count);

        // Fresh, not continued: the next time it is summoned the user starts over.
        _mode = Mode.Results;
        _note = "";
        _input.IsReadOnly = false;
        // Bumping the generation makes any search still in flight drop its answer when it returns.
        _gen++;
        _input.Text = "";
        // The next show starts from the index's home list.
        SetItems(_index.Home(_index.S.MaxResults));
    }

    // Centring on the chosen monitor. Left and Top are device-independent units, so the work area
    // and the width measured in pixels are divided by the horizontal scale.
    void Place()
    {
        // The position setting decides, through WorkArea, whether the monitor under the mouse is
        // used.
        var work = Native.WorkArea(_index.S.Position == "mouse");
        double scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        // A zero or negative scale would divide by zero or flip the bar, so it falls back to 1.
        if (scale <= 0) scale = 1;
        double width = Width * scale;
        // Example: a work area from 0 to 1920 by 0 to 1080 at scale 1.5 and a Width of 676 gives
        // 1014 pixels, so Left is (1920 - 1014) / 2 / 1.5 = 302 and Top is 1080 * 0.2 / 1.5 = 144.
        Left = (work.Left + (work.Right - work.Left - width) / 2) / scale;
        Top = (work.Top + (work.Bottom - work.Top) * 0.2) / scale;
    }

    void OnText()
    {
        // Edits are ignored while a menu or prompt is showing.
        if (_mode != Mode.Results) return;
        // Each search takes a new generation; only the answer to the latest one is shown.
        int gen = ++_gen;
        string text = _input.Text;
        // Text and window list are captured now, so the background query sees the state at this
        // keystroke.
        var windows = _windows;
        long asked = Stopwatch.GetTimestamp();
        // A new keystroke clears any note left by the last action.
        _note = "";
        Task.Run(() =>
        {
            List<Item> found;
            // Up to 40 answers are asked for, more than the rows show; the rest are reached by
            // scrolling.
            try { found = _index.Query(text, windows, 40); }
            catch (Exception ex) { Log.Write("Search: " + ex.Message); found = []; }
            Dispatcher.BeginInvoke(() =>
            {
                if (gen != _gen) return;                    // a keystroke has moved on
                SetItems(found);
                // Only real searches are timed; the empty text case stays out of the Answered
                // figure.
                if (text.Length > 0) Perf.Add(Perf.Answered, Stopwatch.GetElapsedTime(asked).TotalMilliseconds);
            });
        });
    }

    void SetItems(List<Item> items)
    {
        _items = items;
        // Only lists set in Results mode become the saved results.
        if (_mode == Mode.Results) _resultItems = items;
        // A new list starts scrolled to the top with its first item selected.
        _sel = _top = 0;
        Render();
    }

    void Move(int by)
    {
        // Clamps to the list and scrolls just enough to keep the selection visible: with 8 rows,
        // _top 0 and _sel 7, moving down gives _sel 8 and _top 1. Page moves stop at the ends.
        if (_items.Count == 0) return;
        _sel = Math.Clamp(_sel + by, 0, _items.Count - 1);
        if (_sel < _top) _top = _sel;
        if (_sel >= _top + _rows.Count) _top = _sel - _rows.Count + 1;
        Render();
    }

    string TagOf(Item it)
    {
        // Tags appear only on search results, never on menu or prompt rows.
        if (_mode != Mode.Results) return "";
        // With nothing typed, any item with a key is labelled Pinned or Recent by its pin state;
        // others fall through to their own tag or their kind's label.
        if (_input.Text.Length == 0 && it.Key.Length > 0) return _index.IsPinned(it.Key) ? "Pinned" : "Recent";
        return it.Tag.Length == 0 ? Item.Label(it.Kind) : it.Tag;
    }

    void Render()
    {
        bool any = _items.Count > 0;
        // The divider shows whenever something sits under the field: rows, a menu or prompt, or a
        // note.
        _rule.Visibility = any || _mode != Mode.Results || _note.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _banner.Visibility = _mode == Mode.Results ? Visibility.Collapsed : Visibility.Visible;

        for (int i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            int at = _top + i;
            // Unused slots collapse and forget their item, so a result shown there later gets its
            // icon set up again.
            if (at >= _items.Count)
            {
                row.Box.Visibility = Visibility.Collapsed;
                row.Item = null;
                continue;
            }
            var it = _items[at];
            bool sel = at == _sel;
            row.Box.Visibility = Visibility.Visible;
            row.Box.Background = sel ? (Brush)Application.Current.Resources["Selected"] : Brushes.Transparent;
            row.Mark.Visibility = sel ? Visibility.Visible : Visibility.Hidden;
            // Refused results are drawn at half opacity; Hints and ShowActions offer nothing for
            // them.
            row.Box.Opacity = it.Refused ? 0.5 : 1;

            row.Title.Text = it.Name;
            row.Sub.Text = it.Sub;
            row.Sub.Visibility = it.Sub.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            row.Tag.Text = TagOf(it);

            // Glyph and icon are reset only when the slot shows a different item object, so moving
            // the selection does not reload icons.
            if (!ReferenceEquals(row.Item, it))
            {
                row.Item = it;
                // An item's own glyph wins; otherwise one is chosen by kind, with a general glyph
                // for the rest.
                row.Glyph.Text = it.Glyph.Length > 0 ? it.Glyph
                    : it.Kind switch
                    {
                        Kind.App => "\uE7FC",
                        Kind.Folder => "\uE8B7",
                        Kind.File or Kind.Path => "\uE7C3",
                        Kind.Window => "\uE737",
                        Kind.Bookmark or Kind.Url => "\uE774",
                        Kind.Setting => "\uE713",
                        Kind.QuickLink => "\uE71B",
                        _ => "\uE76C"
                    };
                // Three cases: items without an icon keep the glyph; a cached entry is used at
                // once and may be null, which leaves the glyph; otherwise the icon loads in the
                // background.
                if (!Icons.Has(it))
                {
                    row.Icon.Source = null;
                    row.Glyph.Visibility = Visibility.Visible;
                }
                else if (Icons.TryGet(it, out var cached))
                {
                    row.Icon.Source = cached;
                    row.Glyph.Visibility = cached is null ? Visibility.Visible : Visibility.Collapsed;
                }
                else
                {
                    // The glyph stands in until the icon has loaded; a late icon for a row that
                    // has moved on to another item is dropped.
                    row.Icon.Source = null;
                    row.Glyph.Visibility = Visibility.Visible;
                    Icons.Load(it, got =>
                    {
                        if (!ReferenceEquals(row.Item, it) || got is null) return;
                        row.Icon.Source = got;
                        row.Glyph.Visibility = Visibility.Collapsed;
                    });
                }
            }
        }

        // The counter appears only when the list is longer than the rows: 12 answers in 8 rows
        // with the third selected read "3 of 12".
        _count.Text = _items.Count > _rows.Count ? $"{_sel + 1} of {_items.Count}" : "";
        // A note replaces the key hints until something clears it.
        if (_note.Length > 0)
        {
            _hints.Text = _note;
            _hints.Foreground = _noteBad ? Kit.Bad : Kit.Good;
        }
        else
        {
            _hints.Foreground = Kit.Faint;
            _hints.Text = Hints();
        }
        // The footer collapses when neither hints nor counter have text, such as for a refused
        // result in a short list.
        _footer.Visibility = _hints.Text.Length > 0 || _count.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    string Hints()
    {
        // Prompt and menu modes have fixed hints whatever the selection.
        if (_mode == Mode.Confirm) return "Y or Enter on “Yes” to go ahead   ·   Esc or N to cancel";
        if (_mode == Mode.Actions) return "Enter  choose   ·   Esc  back";
        // An out-of-range selection means the list is empty; the hint then says to type, to wait
        // for indexing, or that nothing matched.
        if (_sel >= _items.Count)
        {
            if (_input.Text.Length == 0) return "Type to search   ·   > runs a command   ·   Ctrl+,  settings";
            if (_index.Count == 0 && _index.Status.Busy) return "Still reading the index…";
            return "Nothing found";
        }
        var it = _items[_sel];
        // Refused results get no hints, in line with ShowActions offering no menu for them.
        if (it.Refused) return "";
        // The first action is what Enter runs, so it names the Enter hint; Ctrl+Enter is listed
        // only when the mapped secondary action is among this item's actions.
        var actions = Launcher.Actions(it, false);
        var parts = new List<string> { "Enter  " + actions[0].Label };
        var secondary = SecondaryFor(it);
        // FirstOrDefault yields a default entry with a null Id when nothing matches, which the
        // next line tests.
        var alt = actions.FirstOrDefault(a => a.Id == secondary);
        if (alt.Id is not null) parts.Add("Ctrl+Enter  " + alt.Label);
        // Ctrl+K is offered only for more than one action, the same threshold ShowActions uses.
        if (actions.Count > 1) parts.Add("Ctrl+K  more");
        return string.Join("   ·   ", parts);
    }

    // What Control+Enter does right now, taken from the map in the settings for this row's kind.
    string SecondaryFor(Item it)
    {
        // Settings key for this kind: a file or path naming an existing directory counts as a
        // folder, and a quick link uses the file entry.
        var kind = it.Kind switch
        {
            Kind.App => "App",
            Kind.File or Kind.Path => Directory.Exists(it.Target) ? "Folder" : "File",
            Kind.Folder => "Folder",
            Kind.Bookmark or Kind.Web or Kind.Url => "Bookmark",
            Kind.Window => "Window",
            Kind.QuickLink => "File",
            _ => "",
        };
        // Run items use admin for Ctrl+Enter whatever the settings say.
        if (it.Kind == Kind.Run) return "admin";
        // A kind with no key or no settings entry gets "none", which Act treats as doing nothing.
        return kind.Length > 0 && _index.S.Secondary.TryGetValue(kind, out string? act) ? act : "none";
    }

    void OnKey(object sender, KeyEventArgs e)
    {
        // Keys pressed with Alt arrive as Key.System with the real key in SystemKey.
        var k = e.Key == Key.System ? e.SystemKey : e.Key;
        e.Handled = HandleKey(k, Keyboard.Modifiers);
    }

    // The bar's key decisions, with the modifiers made explicit so a test can drive any of
    // them: a synthesized keyboard state never arrives through PreviewKeyDown.
    public bool HandleKey(Key k, ModifierKeys mods)
    {
        bool ctrl = mods.HasFlag(ModifierKeys.Control);
        bool shift = mods.HasFlag(ModifierKeys.Shift);

        switch (k)
        {
            // Escape backs out of a menu or prompt first; only from the results does it hide the
            // bar.
            case Key.Escape:
                if (_mode != Mode.Results) BackToResults(); else HideBar();
                return true;
            case Key.Down: Move(1); return true;
            case Key.Up: Move(-1); return true;
            // Shift+Tab moves up; marking Tab handled also stops WPF from moving focus out of the
            // field.
            case Key.Tab: Move(shift ? -1 : 1); return true;
            // Page keys move by one screen of rows; Move clamps at the ends.
            case Key.PageDown: Move(_rows.Count); return true;
            case Key.PageUp: Move(-_rows.Count); return true;
            case Key.Enter:
                // In a menu or prompt Enter always passes "open", which Act swaps for the row's
                // target; in the results Ctrl+Shift+Enter runs as admin and Ctrl+Enter runs the
                // secondary action.
                Act(_mode != Mode.Results ? "open" : (ctrl && shift) ? "admin" : ctrl ? "secondary" : "open");
                return true;
            // Ctrl+K, the menu key and Shift+F10 all open the action menu, and are consumed even
            // in other modes.
            case Key.K when ctrl:
            case Key.Apps:
            case Key.F10 when shift:
                if (_mode == Mode.Results) ShowActions();
                return true;
            // Copy and pin shortcuts work only from the results but are consumed everywhere.
            case Key.C when ctrl && shift:
                if (_mode == Mode.Results) Act("copy");
                return true;
            case Key.P when ctrl:
                if (_mode == Mode.Results) Act("pin");
                return true;
            // Ctrl+, hides the bar before the settings open.
            case Key.OemComma when ctrl:
                HideBar(); Launcher.OpenSettings?.Invoke();
                return true;
            // Y and N mean something only in a prompt; elsewhere they fall through so they can be
            // typed.
            case Key.Y when _mode == Mode.Confirm:
                Confirmed();
                return true;
            case Key.N when _mode == Mode.Confirm:
                BackToResults();
                return true;
        }
        // Outside the results the field is read-only: every key but a bare modifier is swallowed.
        return _mode != Mode.Results && k is not (>= Key.LeftShift and <= Key.RightAlt);
    }

    void BackToResults()
    {
        _mode = Mode.Results;
        _confirmGo = null;
        _input.IsReadOnly = false;
        _items = _resultItems;
        // The saved results come back with the subject reselected, or the first item when it is no
        // longer in the list.
        _sel = _subject is not null ? Math.Max(0, _items.IndexOf(_subject)) : 0;
        // Scrolls so the selection shows: 20 answers, 8 rows and the subject at 15 give _top 12,
        // showing items 12 to 19; short lists stay at 0.
        _top = Math.Max(0, Math.Min(_sel, _items.Count - _rows.Count));
        Render();
    }

    void ShowActions()
    {
        if (_sel >= _items.Count) return;
        var it = _items[_sel];
        if (it.Refused) return;
        // Unlike Hints, the menu is built with the item's real pin state.
        var actions = Launcher.Actions(it, _index.IsPinned(it.Key));
        // A single action is already what Enter does, so no menu opens for it.
        if (actions.Count < 2) return;
        _subject = it;
        _mode = Mode.Actions;
        // The field turns read-only so the typed query stays as it was while the menu is up.
        _input.IsReadOnly = true;
        _banner.Text = it.Name;
        _note = "";
        // Each action becomes a pseudo-item of kind Action whose Target holds the action id, which
        // Act reads back when the row is chosen.
        _items = actions.Select(a => new Item
        {
            Kind = Kind.Action, Name = a.Label, Sub = a.Sub, Target = a.Id, Glyph = GlyphFor(a.Id)
        }).ToList();
        _sel = _top = 0;
        Render();
    }

    /// <summary>
    /// Glyph for an action id in the menu; unknown ids get a general one.
    /// </summary>
    internal static string GlyphFor(string id) => id switch
    {
        "admin" => "\uE7EF", "folder" => "\uE838", "copy" => "\uE8C8", "openwith" => "\uE7AC",
        "close-window" => "\uE8BB", "pin" => "\uE718", "alias" => "\uE8AC", _ => "\uE8A7"
    };

    /// <summary>
    /// Switches to a two-row prompt about the subject; go runs only once the user confirms.
    /// </summary>
    void Ask(string question, string yes, Func<Outcome> go, Item subject)
    {
        _subject = subject;
        _mode = Mode.Confirm;
        _confirmGo = go;
        _input.IsReadOnly = true;
        _banner.Text = question;
        _note = "";
        // Cancel comes first and starts selected, so a stray Enter cancels rather than goes ahead.
        _items =
        [
            new Item { Kind = Kind.Action, Name = "Cancel", Sub = "Do nothing", Target = "cancel", Glyph = "\uE711" },
            new Item { Kind = Kind.Action, Name = yes, Sub = "Go ahead", Target = "yes", Glyph = "\uE73E" }
        ];
        _sel = _top = 0;
        Render();
    }

    void Confirmed()
    {
        // Both are read before BackToResults clears _confirmGo.
        var go = _confirmGo;
        var subject = _subject;
        // Without pending work there is nothing to confirm.
        if (go is null) { BackToResults(); return; }

        string typed = _input.Text;
        // The prompt has run its course; everything from here is the outcome of the original ask,
        // shown with the asked-about result selected again.
        BackToResults();
        // Finished as an open of the subject, so a successful outcome counts as a use of it, and a
        // further confirmation can still follow.
        Finish(go(), subject, typed, "open");
    }

    public void Act(string action)
    {
        // Nothing selected means nothing to do.
        if (_sel >= _items.Count) return;
        var it = _items[_sel];
        // In a prompt only the row matters: Yes confirms, anything else cancels.
        if (_mode == Mode.Confirm)
        {
            if (it.Target == "yes") Confirmed();
            else BackToResults();
            return;
        }

        var subject = it;
        // From the menu, the chosen row names the action and the saved subject is what it acts on.
        if (_mode == Mode.Actions)
        {
            if (_subject is null) { BackToResults(); return; }
            subject = _subject;
            action = it.Target;
            // Back to the results with the subject selected again, not the menu row's index.
            BackToResults();
        }
        // Ctrl+Enter's action is resolved per kind; "none" just redraws.
        if (action == "secondary") action = SecondaryFor(subject);
        if (action == "none") { Render(); return; }
        // Any action other than open must be one Launcher lists for this item; otherwise an error
        // note explains it.
        if (action != "open" && !Launcher.Actions(subject, false).Any(a => a.Id == action))
        {
            Say("That is not available for this result.", true);
            return;
        }
        // The typed text goes along so Finish can record which query led to this item.
        Finish(Launcher.Do(subject, action), subject, _input.Text, action);
    }

    void Finish(Outcome o, Item? it, string typed, string action)
    {
        // An outcome that needs confirmation becomes a prompt instead of finishing.
        if (o.Confirm is { } c && it is not null) { Ask(c.Question, c.Yes, c.Go, it); return; }
        // Use is recorded only for successful opens or admin runs of real results; outcomes that
        // keep the bar open count only for settings and windows.
        if (o.Ok && it is not null && (action == "open" || action == "admin") && it.Kind != Kind.Action && !(o.KeepOpen && it.Kind is not (Kind.Setting or Kind.Window)))
            _index.Used(it, typed);

        // The bar stays up when the outcome asks for it or carries a message: the results come
        // back, pin redraws to refresh its tag, and a message shows in the error colour when the
        // outcome failed.
        if (o.KeepOpen || o.Message is not null)
        {
            if (_mode != Mode.Results) BackToResults();
            if (action == "pin") Render();
            if (o.Message is not null) Say(o.Message, !o.Ok);
            else Render();
            return;
        }
        // Any other outcome is complete, so the bar goes away.
        HideBar();
    }

    void Say(string text, bool bad)
    {
        // The note stays until a search, a hide, a menu, a prompt or another message replaces it.
        _note = text;
        _noteBad = bad;
        Render();
    }

    /// <summary>Runs something that owns a window of its own (settings, the file picker), with
    /// the bar out of the way and its deactivation ignored while the other window has focus.</summary>
    public void WithDialog(Action open)
    {
        // The flag is cleared in finally, so an exception from the dialog cannot leave it set.
        _dialogOpen = true;
        try { HideBar(); open(); }
        finally { _dialogOpen = false; }
    }

    // Hooks for tests: drive the bar exactly as the keyboard would.
    public void TypeText(string text) { _input.Text = text; _input.CaretIndex = text.Length; }
    /// <summary>
    /// Bypasses PreviewKeyDown and discards whether the key was handled.
    /// </summary>
    public void PressKey(Key key, ModifierKeys mods = ModifierKeys.None) => HandleKey(key, mods);
}
