/*
 * Shows the licence state from Licensing.Status and offers the licence actions (activate a key,
 * re-check, deactivate, buy, manage online) and the update actions (check, download and install).
 * Render rebuilds the status texts and switches between the key panel and the owner panel. It runs
 * at construction, whenever Licensing.Changed fires, and each time the page is shown. Every button
 * goes through Busy, which runs one action at a time and turns unexpected exceptions into a red
 * note. Licensing.PendingUpdate holds a found update between CheckUpdate, ShowPendingUpdate and
 * Install.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Mint.Client;

namespace Summon.Ui;

/// <summary>
/// Where the licence is managed: enter a key on a fresh install, see whether the PC is activated,
/// and for the owner of the PC the buttons that manage it from here.
/// </summary>
public sealed class LicencePage : PageBase
{
    /// <summary>
    /// The headline label. Render colours it Kit.Good when activated, Kit.Accent when the program
    /// can still run, and Kit.Watch otherwise.
    /// </summary>
    private readonly TextBlock _state;
    private readonly TextBlock _message;
    private readonly TextBlock _detail;
    /// <summary>
    /// Holds the outcome of the last action. It is written only through Say, and Shown clears it.
    /// </summary>
    private readonly TextBlock _note;

    private readonly TextBox _key;
    private readonly Button _activate;
    private readonly Button _buy;
    private readonly Button _check;
    private readonly Button _deactivate;
    private readonly Button _manage;
    /// <summary>
    /// Visible only while Licensing.Status has no licence; _ownerPanel is its opposite. Both are
    /// set in Render.
    /// </summary>
    private readonly StackPanel _keyPanel;
    private readonly StackPanel _ownerPanel;

    private readonly TextBlock _updateText;
    private readonly Button _updateCheck;
    private readonly Button _install;

    /// <summary>
    /// Set and cleared only by Busy, so at most one button action is in flight.
    /// </summary>
    private bool _busy;

    public override string Title => "Licence";

    static Button Btn(string text) => new Button { Content = text, Margin = new Thickness(0, 0, 10, 0) };

    /// <summary>
    /// Centres every FrameworkElement vertically so the text box and the buttons, which differ in
    /// height, line up in one row.
    /// </summary>
    static StackPanel Line(params UIElement[] kids)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var k in kids)
        {
            if (k is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(k);
        }
        return row;
    }

    public LicencePage()
    {
        _state = Kit.T("", 24, bold: true);
        _message = Kit.T("", 13.5, wrap: true);
        _detail = Kit.T("", 12.5, Kit.Dim, wrap: true);
        _note = Kit.T("", 12.5, Kit.Dim, wrap: true);

        // Typed letters become upper case; Activate also trims the text before sending it.
        _key = new TextBox
        {
            Width = 330,
            TextAlignment = TextAlignment.Left,
            CharacterCasing = CharacterCasing.Upper,
        };
        _activate = Btn("Activate");
        _buy = Btn("Buy a licence");
        _check = Btn("Check licence now");
        _deactivate = Btn("Deactivate this PC");
        _manage = Btn("Manage licence online");

        _updateText = Kit.T("", 13, wrap: true);
        _updateCheck = Btn("Check for updates");
        _install = Btn("Download and install");

        _key.Margin = new Thickness(0, 0, 10, 0);
        _keyPanel = Kit.Stack(12,
            Kit.T("Enter the licence key from your purchase email to unlock everything on this PC.", 13, Kit.Dim, wrap: true),
            Line(_key, _activate, _buy));

        _ownerPanel = Kit.Stack(0, Line(_check, _deactivate, _manage));

        _activate.Click += async (_, _) => await Activate();
        // Pressing Enter in the key box does the same as clicking Activate.
        _key.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter) await Activate();
        };
        _buy.Click += (_, _) => Open(Licensing.StoreUrl);
        _manage.Click += (_, _) => Open(Licensing.ManageUrl);
        _check.Click += async (_, _) => await Check();
        _deactivate.Click += async (_, _) => await Deactivate();
        _updateCheck.Click += async (_, _) => await CheckUpdate();
        _install.Click += async (_, _) => await Install();

        var whatYouGet = new Table((string.Empty, 1, false));
        // The colour callback returns Kit.Fg for every cell, so all rows look alike.
        whatYouGet.SetRows(new[]
        {
            new[] { "Summon keeps running after the 14-day trial: the search bar, every source, commands, your own items and the usage page" },
            new[] { "One PC, one payment, no subscription" },
            new[] { "Every version released in the following 12 months; the version you have keeps working after that" },
            new[] { "Your aliases, quick links, custom commands and learned ranking from the trial, carried straight on" },
        }, (_, _) => Kit.Fg, empty: "Nothing to show yet.");

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(8, _state, _message, _detail)),
            Kit.Card(Kit.Stack(12, _keyPanel, _ownerPanel, _note)),
            Kit.Titled("What a licence includes", Kit.Stack(12,
                whatYouGet,
                Kit.T("Summon is free to try for 14 days with every feature. After that it needs a licence: without one it gives its shortcut back to Windows, stops indexing, and shows only a trial-ended screen, from which your aliases, quick links and custom commands can still be exported. They stay on this PC and work again once a key is entered.", 12,
                Kit.Faint, wrap: true))),
            Kit.Titled("Updates", Kit.Stack(12, _updateText, Line(_updateCheck, _install))));

        // Starts with the installed version only; the install button stays hidden until an update
        // is pending.
        _updateText.Text = $"You have version {Licensing.Version}.";
        _install.Visibility = Visibility.Collapsed;

        // Keeps the page current when the licence status changes outside this page.
        Licensing.Changed += Render;
        Render();
    }

    public override void Shown()
    {
        // Clears the previous visit's note first, then re-renders and shows any update already
        // found elsewhere.
        _note.Text = "";
        Render();
        ShowPendingUpdate();
    }

    private void Render()
    {
        var s = Licensing.Status;
        _state.Text = Licensing.ShortLabel(s);
        _state.Foreground = s.State == LicenceState.Activated ? Kit.Good
            : s.CanRun ? Kit.Accent : Kit.Watch;

        // Trial and TrialEnded get fixed text and Activated uses the status message. Any other
        // state appends a sentence saying Summon has stopped.
        _message.Text = s.State switch
        {
            LicenceState.Trial => "Everything works during the trial. When it ends, Summon stops until a licence key is entered.",
            LicenceState.TrialEnded => "The trial has ended, so Summon has stopped. Enter a licence key to start it again. Your own items are kept.",
            LicenceState.Activated => s.Message,
            _ => s.Message + " Summon has stopped until this is sorted out; everything you set up is kept.",
        };

        // Sentences are joined with spaces. A licence without OfflineUntil gives two: the updates
        // date, then "indefinitely". With no licence and no rejected file the list is empty and
        // the line is hidden.
        var bits = new List<string>();
        if (s.Licence is { } l)
        {
            bits.Add($"Covers versions released until {l.UpdatesUntil:d MMM yyyy}.");
            bits.Add(l.OfflineUntil is { } until
                ? $"Works without reaching the licence server until {until.LocalDateTime:d MMM yyyy}; it re-checks by itself when it can."
                : "Works without reaching the licence server indefinitely.");
        }
        if (s.LicenceFileRejected) bits.Add("A licence file on this PC was not genuine and was ignored.");
        _detail.Text = string.Join(" ", bits);
        _detail.Visibility = bits.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // The panels follow whether a licence object exists, while the headline colour follows
        // State, so the two can disagree.
        var activated = s.Licence is not null;
        _keyPanel.Visibility = activated ? Visibility.Collapsed : Visibility.Visible;
        _ownerPanel.Visibility = activated ? Visibility.Visible : Visibility.Collapsed;
        // Render never sets the note's text, only hides it when it is empty.
        _note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// An empty text hides the note; problem picks Kit.Bad instead of Kit.Good.
    /// </summary>
    private void Say(string text, bool problem = false)
    {
        _note.Text = text;
        _note.Foreground = problem ? Kit.Bad : Kit.Good;
        _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    private static void Open(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the shell so the default handler opens it. A
            // failure is only logged; the page shows nothing.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            Core.Log.Write("Open link: " + ex.Message);
        }
    }

    /// <summary>Clicks can arrive twice; without this a second Deactivate asks again.</summary>
    private async Task Busy(Func<Task> action)
    {
        // A second click while an action awaits is dropped and returns at once.
        if (_busy) return;
        _busy = true;
        // Exceptions the action does not catch itself are logged in full and shown in the note.
        // The finally block frees the guard even then.
        try { await action(); }
        catch (Exception ex)
        {
            Core.Log.Write("Licence action: " + ex);
            Say("Something went wrong: " + ex.Message, problem: true);
        }
        finally { _busy = false; }
    }

    // ---------------------------------------------------------------- buttons

    private Task Activate() => Busy(async () =>
    {
        var key = _key.Text.Trim();
        // An empty key never reaches the client.
        if (key == "")
        {
            Say("Enter your licence key first.", problem: true);
            return;
        }
        // Clears the old note before the server call so it does not sit beside the new result.
        Say("");
        var result = await Licensing.Client.ActivateAsync(key);
        // The key is cleared only on success, so a mistyped key stays in the box to correct.
        if (result.Success) _key.Clear();
        // result.Status is stored whether or not the activation succeeded.
        Licensing.Set(result.Status);
        Say(result.Success ? "Activated. Thank you." : result.Message, problem: !result.Success);
    });

    private Task Check() => Busy(async () =>
    {
        // force: true asks for a check now. Outcomes other than the three below leave the note as
        // it was.
        var result = await Licensing.Client.RefreshAsync(force: true);
        Licensing.Set(result.Status);

        switch (result.Outcome)
        {
            case CheckOutcome.Confirmed:
                Say("Confirmed with the licence server just now.");
                break;
            case CheckOutcome.Unreachable:
                Say("The licence server could not be reached, so nothing changed.", problem: true);
                break;
            case CheckOutcome.Revoked:
                Say(result.Status.Message, problem: true);
                break;
        }
    });

    private Task Deactivate() => Busy(async () =>
    {
        // The dialog is owned by the page's window. Cancel or closing it returns before any server
        // call.
        var sure = MessageBox.Show(
            Window.GetWindow(this)!,
            "Deactivate this PC so the licence can be used on another one?",
            "Summon",
            MessageBoxButton.OKCancel);
        if (sure != MessageBoxResult.OK) return;

        var done = await Licensing.Client.DeactivateAsync();
        // Reloads the status after the call and passes it to Set, whatever done is.
        Licensing.Reload();
        Licensing.Set(Licensing.Status);
        Say(done
            ? "This PC is deactivated. The licence can now be used on another PC."
            : "The licence server could not be reached, so this PC is still activated.", problem: !done);
    });

    // ---------------------------------------------------------------- updates

    private void ShowPendingUpdate()
    {
        var u = Licensing.PendingUpdate;
        if (u is null) return;

        // Converts bytes to mebibytes: 5,242,880 bytes shows as 5.0 MB.
        var mb = u.Size / (1024.0 * 1024.0);
        // When Notes is empty, TrimEnd removes the trailing newline the template adds.
        _updateText.Text = $"Version {u.Version} is available ({mb:0.0} MB). You have {Licensing.Version}.\n{u.Notes}".TrimEnd();
        _install.Visibility = Visibility.Visible;
    }

    private Task CheckUpdate() => Busy(async () =>
    {
        // Hides the offer and forgets the pending update first, so a failed check leaves no stale
        // install button.
        _install.Visibility = Visibility.Collapsed;
        Licensing.PendingUpdate = null;
        try
        {
            var result = await Licensing.Client.CheckForUpdateAsync();
            Licensing.PendingUpdate = result.Update;

            // Three cases: an installable update, a newer version outside the licence's update
            // period, or already up to date.
            if (result.Update is not null) ShowPendingUpdate();
            else if (!result.Entitled)
                _updateText.Text = $"Version {result.LatestVersion} is out, but your licence's update period has ended. Renew at {result.RenewUrl} to get it. Version {Licensing.Version} keeps working.";
            else
                _updateText.Text = $"You have the latest version ({Licensing.Version}).";
        }
        catch (UpdateVerificationException ex) { _updateText.Text = ex.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update server could not be reached."; }
    });

    private Task Install() => Busy(async () =>
    {
        // Does nothing unless a check has stored an update.
        if (Licensing.PendingUpdate is not { } update) return;
        try
        {
            // The Progress is created on the UI thread, so reports update the text there. p is a
            // fraction, so 0.42 shows as 42%.
            var progress = new Progress<double>(p =>
                _updateText.Text = $"Downloading version {update.Version}… {p * 100:0}%");

            var installer = await Licensing.Client.DownloadUpdateAsync(update, progress);
            _updateText.Text = "Verified. Installing…";

            Licensing.Client.LaunchInstaller(installer, update,
                //                /SILENT shows the progress window but asks nothing; /NORESTART keeps the PC as it is
                arguments: "/SILENT /SUPPRESSMSGBOXES /NORESTART");
            // Reached only after LaunchInstaller returns without throwing; any exception skips it
            // and the program keeps running.
            App.QuitForUpdate();
        }
        catch (UpdateVerificationException ex) { _updateText.Text = ex.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update could not be downloaded. Nothing was installed."; }
        catch (System.ComponentModel.Win32Exception) { _updateText.Text = "The installer was not allowed to start. Nothing was installed."; }
    });
}
