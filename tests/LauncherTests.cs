/*
 * Checks the action lists from Launcher.Actions and the outcomes of Launcher.Do, including
 * refusals and dry runs of system commands. LicensingTests then checks the licence status on a
 * fresh data folder. The first action in each list is the one Enter runs.
 */
using Mint.Client;
using Summon.Core;
using Xunit;

namespace Summon.Tests;

public class LauncherTests
{
    static string[] Ids(Item it) => Launcher.Actions(it, false).Select(a => a.Id).ToArray();

    [Fact]
    public void Each_kind_offers_its_actions_the_first_for_Enter()
    {
        var file = Sources.FileItem(Path.Combine(Fresh.Folder(), "report.txt"), false);
        Assert.Equal(["open", "folder", "copy", "openwith", "pin", "alias"], Ids(file));
        var app = new Item { Kind = Kind.App, Target = "C:/Start/Code.lnk", Args = "C:/Code/Code.exe" };
        // An app has an "admin" action that a file lacks, and a file has "openwith" that an app
        // lacks.
        Assert.Equal(["open", "admin", "folder", "copy", "pin", "alias"], Ids(app));
        Assert.Equal(["open", "close-window"], Ids(Fresh.Window("Notes", "C:/notes.exe")));
        Assert.Equal([("open", "Copy the answer", "Enter")], Launcher.Actions(new Item { Kind = Kind.Calc }, false));
        // With the second argument true, the pin action's label reads as unpinning.
        Assert.Equal("Unpin from the empty bar", Launcher.Actions(file, true).Single(a => a.Id == "pin").Label);
    }

    [Fact]
    public void Do_refuses_what_it_cannot_do_and_says_why()
    {
        Fresh.Db();
        var refused = new Item { Kind = Kind.Close, Refused = true, Sub = "Windows needs this program" };
        Assert.Equal((false, "Windows needs this program"), Said(Launcher.Do(refused, "open")));

        var calc = new Item { Kind = Kind.Calc, Target = "4" };
        // Pinning a calculator answer still reports success, and the unknown id "none" keeps the
        // bar open.
        Assert.Equal((true, "Done."), Said(Launcher.Do(calc, "pin")));
        Assert.True(Launcher.Do(calc, "none").KeepOpen);
        Assert.Equal((false, "There is no path to copy for this."), Said(Launcher.Do(calc, "copy")));
        Assert.Equal((false, "This has no folder to show."), Said(Launcher.Do(calc, "folder")));
        Assert.Equal((false, "Only an open window can be closed."), Said(Launcher.Do(calc, "close-window")));
        Assert.Equal((false, "That is not a web address."), Said(Launcher.Do(new Item { Kind = Kind.Url, Target = "ms-settings:display" }, "open")));
    }

    [Fact]
    public void Dry_run_system_commands_say_and_trace_and_sleep_asks_first()
    {
        Fresh.Db();
        // DryRun is static, so the finally block resets it even when an assert fails, and later
        // tests don't inherit it.
        Launcher.DryRun = true;
        try
        {
            var commands = Launcher.SystemCommands();
            var lockNow = Launcher.Do(commands.Single(c => c.Target == "lock"), "open");
            Assert.Equal((true, "Dry run: Summon would now lock this PC. Nothing was done."), Said(lockNow));
            Assert.Equal("dry-run:lock this PC", Launcher.Trace[^1]);

            var sleep = Launcher.Do(commands.Single(c => c.Target == "sleep"), "open");
            Assert.Equal("Put this PC to sleep now?", sleep.Confirm!.Value.Question);
            // Sleep asks first: Do only returns a question, and nothing is traced until the
            // confirmation's Go is called.
            Assert.NotEqual("dry-run:put this PC to sleep", Launcher.Trace[^1]);
            Assert.StartsWith("Dry run:", sleep.Confirm.Value.Go().Message);
            Assert.Equal("dry-run:put this PC to sleep", Launcher.Trace[^1]);
        }
        finally { Launcher.DryRun = false; }
    }

    static (bool, string?) Said(Outcome o) => (o.Ok, o.Message);
}

public class LicensingTests
{
    [Fact]
    public async Task A_fresh_install_runs_on_the_trial_and_the_server_refuses_a_key()
    {
        // Fresh.Db gives a new, empty data folder before Licensing.Reload, so the trial counts
        // from now with all 14 days left and Full is true.
        Fresh.Db();
        Licensing.Reload();
        Assert.True(Licensing.Full);
        Assert.Equal("Trial, 14 days left", Licensing.ShortLabel(Licensing.Status));

        // The licence client refuses every key. The status stays on the trial with no licence, and
        // even a forced refresh reports Unreachable.
        var result = await Licensing.Client.ActivateAsync("SUMM-0000-0000-0000");
        Assert.False(result.Success);
        Assert.Equal(LicenceState.Trial, result.Status.State);
        Assert.Null(result.Status.Licence);
        Assert.Equal(CheckOutcome.Unreachable, (await Licensing.Client.RefreshAsync(force: true)).Outcome);
    }
}
