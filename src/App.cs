/*
 * Runs the tray application: only one instance per session (or per data folder when Paths.Scratch
 * is set) may run, and later launches pass their request to it through named events before
 * exiting. OnStartup builds the database, index, search bar and hotkey, then ApplyLicence starts
 * or stops them whenever the licence state changes. A 30-second timer re-applies the licence and
 * refreshes the tray text, and a 10-second timer trims memory once everything has been idle long
 * enough. With --shot the tray and normal start are skipped, and the program renders screenshots
 * into a folder and exits.
 */
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Summon.Core;
using Summon.Ui;
using Forms = System.Windows.Forms;

namespace Summon;

public partial class App : Application
{
    /// <summary>
    /// Data, Index, Bar and Keys are assigned once in OnStartup, so other code may read them only
    /// after startup has reached those lines.
    /// </summary>
    public static Db  Data  { get; private set; } = null!;
    public static Core.Index Index { get; private set; } = null!;
    public static BarWindow Bar { get; private set; } = null!;
    public static Ui.Hotkey Keys { get; private set; } = null!;
    /// <summary>
    /// Toggled only by the tray's Pause item; while true, TakeHotkey releases the shortcut and
    /// presses are ignored.
    /// </summary>
    public static bool Paused { get; private set; }
    public static bool Shooting { get; private set; }

    /// <summary>
    /// The first process to create the named mutex owns it, and this field holds it for the life of
    /// the process.
    /// </summary>
    Mutex _single = null!;
    MainWindow? _window;
    Forms.NotifyIcon? _tray;
    Forms.ToolStripMenuItem? _menuOpen, _menuRebuild, _menuPause, _menuSettings;
    string? _themeOverride;
    // Licence state is re-checked every 30 seconds. Trim runs only after the settings window, the search bar and
    // indexing have all been idle for 45s.
    readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Tick count in milliseconds of the last seen activity; TrimWhenIdle compares it with 45000.
    /// </summary>
    long _busyAt = Environment.TickCount64;
    /// <summary>
    /// Because this checks only every 10 seconds, a trim happens somewhere between 45 and 55
    /// seconds after the last activity.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _idle = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Null until the first ApplyLicence, so that first call always acts, whichever way the licence
    /// stands.
    /// </summary>
    bool? _running;
    string[] _args = Array.Empty<string>();
    /// <summary>
    /// Keeps the "stopped" balloon to one per stop; it is cleared when the licence becomes full
    /// again.
    /// </summary>
    bool _stoppedSaid;
    /// <summary>
    /// Allows one trim per idle stretch; any activity clears it.
    /// </summary>
    bool _trimmed;
    /// <summary>
    /// In Fmt.Now units; Tick starts a new licence check once it is more than 6 * 3600 behind.
    /// </summary>
    long _licenceCheckedAt;

    /// <summary>
    /// Lets the static members reach this instance's window and theme state.
    /// </summary>
    static App Me => (App)Current;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _args = e.Args;
        // Closing windows never ends the process; only the explicit Shutdown calls do.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // UI exceptions are logged and marked handled, so a failure in one handler does not take
        // down the tray process.
        DispatcherUnhandledException += (_, ex) => { Log.Write("UI: " + ex.Exception); ex.Handled = true; };

        // Local\ scopes the name to the login session. With Paths.Scratch, the first 10 hex
        // characters of the SHA-1 of the lower-cased data folder are appended, so each data folder
        // gets its own instance.
        var id = @"Local\Summon.App" + (Paths.Scratch ? "." + Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(Paths.DataDir.ToLowerInvariant()))).Substring(0, 10) : "");
        var shot = Array.IndexOf(e.Args, "--shot");
        Shooting = shot >= 0;
        // first is true only when this call created the mutex, meaning no other instance with this
        // id is running.
        _single = new Mutex(true, id, out var first);
        // The events use the same id, so a later launch opens the kernel objects the running
        // instance waits on; auto-reset means each Set wakes the listener once.
        var show = new EventWaitHandle(false, EventResetMode.AutoReset, id + ".Show");
        var settings = new EventWaitHandle(false, EventResetMode.AutoReset, id + ".Settings");
        var rebuild = new EventWaitHandle(false, EventResetMode.AutoReset, id + ".Rebuild");
        // A later launch signals one event and exits: --settings wins over --rebuild, and anything
        // else asks for the bar. A --shot run skips this and may run beside a live instance.
        if (!first && !Shooting)
        {
            (e.Args.Contains("--settings") ? settings : e.Args.Contains("--rebuild") ? rebuild : show).Set();
            Shutdown(); return;
        }
        if (first)
            new Thread(() =>
            {
                var handles = new WaitHandle[] { show, settings, rebuild };
                while (true)
                {
                    var which = WaitHandle.WaitAny(handles);
                    Dispatcher.BeginInvoke(new Action(() => { if (which == 0) OpenBar(); else if (which == 1) ShowSettings(); else if (Licensing.Full) Index.Rebuild(); }));
                }
            }) { IsBackground = true }.Start();

        Data = new Db();
        Index = new Core.Index(Data);
        Licensing.Reload();
        var themeArg = Array.IndexOf(e.Args, "--theme");
        // --theme uses the next argument and is ignored if it is the last one.
        if (themeArg >= 0 && themeArg + 1 < e.Args.Length) _themeOverride = e.Args[themeArg + 1];
        Kit.SetAccent(Index.S.Accent);
        ApplyTheme();
        // Posted to the dispatcher because this system event may be raised off the UI thread.
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += (_, _) => Dispatcher.BeginInvoke(new Action(ApplyTheme));

        Bar = new BarWindow(Index);
        Keys = new Ui.Hotkey();
        // Presses are dropped while unlicensed or paused, even if the shortcut is still
        // registered.
        Keys.Pressed += at => { if (Licensing.Full && !Paused) Bar.Toggle(at); };

        Launcher.OpenSettings = () => ShowSettings();
        Launcher.RebuildIndex = () => Index.Rebuild();
        Launcher.Quit = Quit;
        Launcher.TogglePin = Index.TogglePin;
        Launcher.AskAlias = AskAlias;
        // Any index change counts as activity for the idle trim and refreshes the settings
        // window's display.
        Index.Changed += () => Dispatcher.BeginInvoke(new Action(() => { _busyAt = Environment.TickCount64; _trimmed = false; _window?.Tick(); }));
        _idle.Tick += (_, _) => TrimWhenIdle();
        _idle.Start();

        // --shot takes over before the tray icon, first-run autostart and the normal start sequence.
        if (Shooting && shot + 1 < e.Args.Length)
        {
            // In shot mode ApplyLicence never runs, so the bar's permission and the index start
            // are set directly here.
            Bar.Allowed = Licensing.Full;
            if (Licensing.Full) Index.Start();
            Screenshots(e.Args[shot + 1]); return;
        }

        SetupTray();
        Autostart.FirstRun();
        // ApplyLicence is reached both from this event and from the 30-second timer; _running
        // makes repeat calls harmless.
        Licensing.Changed += () => Dispatcher.BeginInvoke(new Action(ApplyLicence));
        ApplyLicence();
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        if (Licensing.Full)
        {
            if (e.Args.Contains("--settings")) ShowSettings();
            else if (!e.Args.Contains("--tray"))
            {
                // The welcome balloon appears on the first normal launch only, tracked by the
                // "welcomed" state key; --tray starts silently.
                if (Data.GetState("welcomed") is null)
                {
                    Data.SetState("welcomed", "1");
                    _tray?.ShowBalloonTip(10000, "Summon is ready", $"Press {Index.S.Hotkey} anywhere to open the search bar. Summon waits in the notification area.", Forms.ToolTipIcon.Info);
                }
                // ApplicationIdle priority opens the bar only after the startup work queued ahead
                // of it has been processed.
                Dispatcher.BeginInvoke(new Action(OpenBar), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }
        _licenceCheckedAt = Fmt.Now;
        // Not awaited: the check runs in the background, and its errors are caught inside it.
        LicenceBackground();
    }

    /// <summary>
    /// A --theme argument overrides the saved theme for the whole run, including re-applies after
    /// system preference changes.
    /// </summary>
    void ApplyTheme() => Kit.ApplyTheme(_themeOverride ?? Index.S.Theme);

    /// <summary>
    /// Always pushes s to the index, and sources is passed along. Only when look is true are the
    /// accent, theme and bar refreshed, so Apply(s) alone leaves the appearance untouched.
    /// </summary>
    public static void Apply(Settings s, bool sources = false, bool look = false)
    {
        Index.Apply(s, sources);
        if (!look) return;
        Kit.SetAccent(s.Accent);
        Me.ApplyTheme();
        Bar.Rebuild();                      // the bar redraws itself from scratch
    }

    public static void TakeHotkey()
    {
        // Unlicensed or paused means the shortcut is given back to the system rather than kept and
        // ignored.
        if (!Licensing.Full || Paused) { Keys.Release(); return; }
        Keys.Take(Index.S.Hotkey, Index.S.DoubleCtrl);
        // A registration problem is logged rather than thrown, and the settings window's display
        // is refreshed either way.
        if (Keys.Problem.Length > 0) Log.Write("Shortcut: " + Keys.Problem);
        Me._window?.Tick();
    }

    void ApplyLicence()
    {
        var full = Licensing.Full;
        // Acts only on a change: if the licence was full at the last call and is still full,
        // nothing happens.
        if (_running == full) return;
        _running = full;
        if (full)
        {
            _stoppedSaid = false;
            Index.Start();
            Bar.Allowed = true; Bar.Prime();
            TakeHotkey();
            Log.Write($"Running: {Licensing.ShortLabel(Licensing.Status)}.");
        }
        else
        {
            Keys.Release();
            Bar.Allowed = false;
            Bar.HideBar();
            Index.Stop();
            Icons.Clear();
            Log.Write($"Stopped: {Licensing.ShortLabel(Licensing.Status)}. Shortcut released, indexing and watching stopped.");
            // Unlicensed users are shown the settings window, where a key can be entered, unless
            // started with --tray.
            if (!Shooting && !_args.Contains("--tray")) ShowSettings();
            if (!_stoppedSaid)
            {
                _stoppedSaid = true;
                _tray?.ShowBalloonTip(15000, "Summon has stopped",
                    Licensing.Status.State == Mint.Client.LicenceState.TrialEnded
                        ? $"The 14-day trial has ended. {Index.S.Hotkey} is back with Windows. Open Summon to enter a licence key."
                        : "This PC's licence needs attention. Open Summon to sort it out.",
                    Forms.ToolTipIcon.Warning);
            }
        }
        // The menu items are null when SetupTray has not run, as in shot mode; _menuPause is
        // created alongside _menuRebuild.
        if (_menuRebuild is not null)
            _menuPause!.Enabled = _menuRebuild.Enabled = full;
        if (_menuSettings is not null)
            _menuSettings.Text = full ? "Settings" : "Enter licence key…";
        _window?.ShowLicence();
        _window?.Tick();
    }

    void TrimWhenIdle()
    {
        // Any visible UI or busy indexing restarts the 45-second idle count.
        if (Bar.Showing || _window?.IsVisible == true || Index.Status.Busy)
        { _busyAt = Environment.TickCount64; _trimmed = false; return; }
        if (_trimmed || Environment.TickCount64 - _busyAt < 45000) return;
        _trimmed = true;
        // Passing -1 for both sizes asks Windows to remove as many pages as possible from the
        // working set.
        Native.SetProcessWorkingSetSize(Native.GetCurrentProcess(), (IntPtr)(-1), (IntPtr)(-1));
    }

    void Tick()
    {
        ApplyLicence();
        _window?.Tick();
        if (_tray is not null)
        {
            // The tray tooltip text is chosen by priority: no licence first, then paused, then the
            // hotkey. It is only assigned when it differs.
            var text = !Licensing.Full ? "Summon  ·  stopped, a licence is needed"
                     : Paused ? "Summon  ·  shortcut paused"
                     : "Summon  ·  " + Index.S.Hotkey;
            if (_tray.Text != text) _tray.Text = text;
        }
        if (Fmt.Now - _licenceCheckedAt > 6 * 3600) { _licenceCheckedAt = Fmt.Now; LicenceBackground(); }
    }

    /// <summary>
    /// Refreshes the licence status, waits 20 seconds, then checks for an update and announces one
    /// by balloon. An unreachable server is ignored silently, and other failures are logged.
    /// </summary>
    async Task LicenceBackground()
    {
        try
        {
            Licensing.Set((await Licensing.Client.RefreshAsync()).Status);
            await Task.Delay(TimeSpan.FromSeconds(20));
            var update = (await Licensing.Client.CheckForUpdateAsync()).Update;
            if (update is not null)
            {
                Licensing.PendingUpdate = update;
                _tray?.ShowBalloonTip(10000, "Summon " + update.Version + " is available", "Open Summon's settings and go to Licence to install it.", Forms.ToolTipIcon.Info);
            }
        }
        catch (Mint.Client.MintUnreachableException) { }
        catch (Exception ex) { Log.Write("Licence check: " + ex.Message); }
    }

    public static void QuitForUpdate() => Me.Quit();

    void OpenBar()
    {
        // Without a licence, asking for the bar opens settings instead.
        if (!Licensing.Full) { ShowSettings(); return; }
        Bar.ShowBar();
    }

    void ShowSettings(string? page = null)
    {
        // The window is created on first use and then reused. A minimized one is restored before
        // being activated.
        _window ??= new MainWindow();
        _window.Show();
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
        if (page is not null) _window.Go(page);
        _window.Tick();
    }

    public static MainWindow SettingsWindow()
    {
        // Creates the window if needed but does not show it.
        return Me._window ??= new MainWindow();
    }

    void AskAlias(Item it)
    {
        // The alias is stored under the item's key, then the user's own entries are reloaded so
        // the bar sees it.
        Bar.WithDialog(() => new AliasDialog(it, word =>
        {
            Data.SetAlias(new Alias { Word = word, Key = it.Key, Name = it.Name });
            Index.ReloadMine();
        }).Show());
    }

    void SetupTray()
    {
        var menu = new Forms.ContextMenuStrip();
        _menuOpen = new Forms.ToolStripMenuItem("Open Summon", null, (_, _) => OpenBar());
        _menuRebuild = new Forms.ToolStripMenuItem("Rebuild index", null, (_, _) => { if (Licensing.Full) Index.Rebuild(); });
        // Flips Paused and the check mark, then TakeHotkey releases or retakes the shortcut and
        // Tick updates the tooltip.
        _menuPause = new Forms.ToolStripMenuItem("Pause shortcut", null, (_, _) => { Paused = !Paused; _menuPause.Checked = Paused; TakeHotkey(); Tick(); });
        _menuSettings = new Forms.ToolStripMenuItem("Settings", null, (_, _) => ShowSettings());
        menu.Items.Add(_menuOpen);
        menu.Items.Add(_menuRebuild);
        menu.Items.Add(_menuPause);
        menu.Items.Add(_menuSettings);
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => Quit());
        _tray = new Forms.NotifyIcon { Text = "Summon", Visible = true, ContextMenuStrip = menu };
        // Uses the executable's own icon, falling back to the generic application icon if that
        // cannot be read.
        try { _tray.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { _tray.Icon = System.Drawing.SystemIcons.Application; }
        _tray.MouseClick += (_, e) => { if (e.Button == Forms.MouseButtons.Left) OpenBar(); };
        // A balloon click only does something when unlicensed or when an update is pending; in the
        // update case it opens the Licence page.
        _tray.BalloonTipClicked += (_, _) => { if (!Licensing.Full || Licensing.PendingUpdate is not null) ShowSettings(Licensing.Full ? "Licence" : null); };
    }

    void Quit()
    {
        // The timers stop first so Tick and TrimWhenIdle cannot run against objects that are being
        // torn down.
        _timer.Stop();
        _idle.Stop();
        Keys.Dispose();
        Index.Stop();
        // The icon is hidden before disposal so it does not linger in the notification area.
        if (_tray is not null) { _tray.Visible = false; _tray.Dispose(); }
        // Quitting is set before Close, so the window's own close handling does not just hide it.
        // Without it, shutdown could leave the window alive.
        if (_window is not null) { _window.Quitting = true; _window.Close(); }
        // The bar, like the settings window, needs Quitting set before Close.
        Bar.Quitting = true; Bar.Close();
        Shutdown();
    }

    // Renders each settings page and the bar into PNG files, then exits.
    async void Screenshots(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            // The window is never shown; Capture renders its content directly.
            var window = new MainWindow();
            _window = window;
            if (!Licensing.Full)
            {
                // Without a licence, only the trial-ended page is captured.
                await Task.Delay(800);
                Capture(window, Path.Combine(folder, "TrialEnded.png"));
                return;
            }
            // Give the first index on this machine time to finish before drawing the pages that read it.
            for (var i = 0; i < 100 && (Index.Status.Busy || Index.Count == 0); i++) await Task.Delay(100);
            // Each page gets half a second after Go and Tick to settle before it is captured.
            foreach (var key in window.PageKeys.ToList())
            {
                window.Go(key);
                window.Tick();
                await Task.Delay(500);
                Capture(window, Path.Combine(folder, key + ".png"));
            }
            // Each --shot-bar <query> types the query into the bar and captures it.
            var n = 0;
            // For example, "--shot-bar a --shot-bar b" writes Bar1.png for "a" and Bar2.png for
            // "b"; a trailing --shot-bar with no query is skipped.
            for (var i = Array.IndexOf(_args, "--shot-bar"); i >= 0 && i + 1 < _args.Length; i = Array.IndexOf(_args, "--shot-bar", i + 1))
            {
                Bar.Prime();
                Bar.TypeText(_args[i + 1]);
                await Task.Delay(1200);
                CaptureBar(Path.Combine(folder, $"Bar{++n}.png"));
            }
        }
        catch (Exception ex) { Log.Write("Screenshots: " + ex); }
        // Runs after success, failure and the early return alike, so a screenshot run always ends
        // the process.
        finally
        {
            Index.Stop();
            Shutdown();
        }
    }

    static void Save(System.Windows.Media.Imaging.BitmapSource bmp, string file)
    {
        // Writes a single PNG frame; File.Create replaces any existing file.
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using var stream = File.Create(file);
        encoder.Save(stream);
    }

    // The page is lifted into an opaque frame and rendered at twice its size.
    static void Capture(Window window, string file)
    {
        var page = (FrameworkElement)window.Content;
        // The page is detached first because an element can have only one visual parent, and it is
        // put back once rendered.
        window.Content = null;
        var frame = new Border { Child = page, Width = 1164, Height = 781, Background = Kit.Bg };
        TextOptions.SetTextFormattingMode(frame, System.Windows.Media.TextFormattingMode.Display);
        frame.Measure(new System.Windows.Size(1164, 781));
        frame.Arrange(new Rect(0, 0, 1164, 781));
        frame.UpdateLayout();
        // 1164 × 781 units at 192 DPI gives 2328 × 1562 pixels.
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(2328, 1562, 192, 192, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(frame);
        // Releases the page from the frame before giving it back to the window.
        frame.Child = null;
        window.Content = page;
        Save(bmp, file);
    }

    // The window is transparent with a rounded shape and shadow, which are drawn outside it, so the shot is the bar
    // over a backdrop.
    static void CaptureBar(string file)
    {
        // Detached from the bar window so it can sit in the capture frame.
        var bar = (FrameworkElement)Bar.Content;
        Bar.Content = null;
        bar.Measure(new System.Windows.Size(Bar.Width, 781));
        var back = new System.Windows.Media.LinearGradientBrush(
            Kit.IsDark ? System.Windows.Media.Color.FromRgb(35, 37, 58) : System.Windows.Media.Color.FromRgb(201, 214, 238),
            Kit.IsDark ? System.Windows.Media.Color.FromRgb(14, 15, 24) : System.Windows.Media.Color.FromRgb(241, 228, 236), 55);
        var frame = new Grid { Width = 1164, Height = 781, Background = back };
        bar.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        bar.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        bar.Width = Bar.Width;
        var m = bar.Margin;
        // Keeps the bar's side and bottom margins and places it 110 units from the top, centred.
        bar.Margin = new Thickness(m.Left, 110, m.Right, m.Bottom);
        frame.Children.Add(bar);
        TextOptions.SetTextFormattingMode(frame, System.Windows.Media.TextFormattingMode.Display);
        frame.Measure(new System.Windows.Size(1164, 781));
        frame.Arrange(new Rect(0, 0, 1164, 781));
        frame.UpdateLayout();
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(2328, 1562, 192, 192, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(frame);
        frame.Children.Clear();
        bar.Margin = m;
        // Width is reset to NaN, meaning automatic, along with the original margin, so the bar
        // lays out as before once it is back in its window.
        bar.Width = double.NaN;
        Bar.Content = bar;
        Save(bmp, file);
    }
}
