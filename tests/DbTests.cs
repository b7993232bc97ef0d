/*
 * Checks the database layer on a new data folder per test. It covers settings round-trips and
 * clamping, replacing a source's items, usage and pick recording with the statistics built on
 * them, the user's own entries, and export and import. Each test starts with Fresh.Db, which
 * points SUMMON_DATA at an empty folder before constructing Db.
 */
using Summon.Core;
using Xunit;

namespace Summon.Tests;

public class DbTests
{
    [Fact]
    public void Settings_are_saved_clamped_and_a_corrupt_row_reads_as_defaults()
    {
        var db = Fresh.Db();
        Assert.Equal(Settings.DefaultFolders(), db.LoadSettings().Folders);
        // Width 5000 and MaxResults 1 are out of range and read back as 1200 and 4. The hotkey and
        // the folder list pass through unchanged.
        db.SaveSettings(new Settings { Hotkey = "Alt+Space", BarWidth = 5000, MaxResults = 1, Folders = ["C:/Work"] });
        var s = db.LoadSettings();
        Assert.Equal(("Alt+Space", 1200, 4), (s.Hotkey, s.BarWidth, s.MaxResults));
        Assert.Equal(["C:/Work"], s.Folders);

        // Text that is not JSON in the settings row must not throw; loading falls back to the
        // defaults, whose hotkey is Ctrl+Space.
        db.SetState("settings", "{ not json");
        Assert.Equal("Ctrl+Space", db.LoadSettings().Hotkey);
    }

    [Fact]
    public void A_source_is_saved_replaced_and_loaded()
    {
        var db = Fresh.Db();
        db.SaveSource("apps", [new Item { Kind = Kind.App, Key = "app:a", Name = "Alpha", Target = "a.lnk" }, new Item { Kind = Kind.App, Key = "app:b", Name = "Beta" }]);
        db.SaveSource("files", [new Item { Kind = Kind.Folder, Key = "C:/x", Name = "x", Sub = "C:", Target = "C:/x" }]);
        // Saving "apps" again replaces both earlier app items rather than adding to them. Only
        // app:c and the untouched "files" item remain, each tagged with the source it was saved
        // under.
        db.SaveSource("apps", [new Item { Kind = Kind.App, Key = "app:c", Name = "Gamma", Tag = "Shortcut" }]);
        var items = db.LoadItems().OrderBy(i => i.Key, StringComparer.Ordinal).ToList();
        Assert.Equal(["C:/x", "app:c"], items.Select(i => i.Key));
        Assert.Equal((Kind.Folder, "files"), (items[0].Kind, items[0].Source));
        Assert.Equal(("Gamma", "Shortcut"), (items[1].Name, items[1].Tag));
    }

    [Fact]
    public void Launches_are_recorded_as_usage_and_picks_only_for_learned_kinds()
    {
        var db = Fresh.Db();
        var now = Fmt.Now;
        var app = new Item { Kind = Kind.App, Key = "app:code", Name = "Code" };
        db.RecordUse(app, "co", now, learn: true);
        db.RecordUse(app, "co", now, learn: true);
        db.RecordUse(new Item { Kind = Kind.Calc, Key = "", Name = "= 4" }, "2+2", now, learn: true);
        // With learn false, this launch from two days ago still adds to the launch count. The use
        // count stays at 2 and "cod" never becomes a pick.
        db.RecordUse(app, "cod", now - 2 * 86400, learn: false);

        // Usage is keyed by the upper-cased item key.
        Assert.Equal((2, now), db.LoadUsage()["APP:CODE"]);
        Assert.Equal([("co", "app:code", 2)], db.LoadPicks());
        Assert.Equal([("Code", Kind.App, 2, now)], db.TopUsed(5));
        Assert.Equal(4, db.LaunchCount());
        Assert.Equal(3, db.LaunchCount(now - 60));
        Assert.Contains((Kind.Calc, 1), db.LaunchesByKind());

        // These are four days ending today. The launch from two days back lands in the second row,
        // and today's three launches land in the last.
        var days = db.LaunchesPerDay(4);
        Assert.Equal(DateTime.Today.AddDays(-3), days[0].Day);
        // One row a day, the days without a launch as zero.
        Assert.Equal([0, 1, 0, 3], days.Select(d => d.Count));

        db.ClearUsage();
        Assert.Empty(db.LoadUsage());
        Assert.Empty(db.LoadPicks());
        Assert.Equal(0, db.LaunchCount());
    }

    [Fact]
    public void Own_entries_are_saved_updated_and_removed_and_pins_keep_their_order()
    {
        var db = Fresh.Db();
        // The word is trimmed and lowered, so the second SetAlias replaces the first.
        db.SetAlias(new Alias { Word = " VS ", Key = "app:code", Name = "Code" });
        db.SetAlias(new Alias { Word = "vs", Key = "app:studio", Name = "Studio" });
        Assert.Equal([("vs", "app:studio")], db.Aliases().Select(a => (a.Word, a.Key)));
        db.RemoveAlias("vs");
        Assert.Empty(db.Aliases());

        db.SaveQuickLink(new QuickLink { Name = "Hosts", Target = "C:/hosts" });
        var link = Assert.Single(db.QuickLinks());
        db.SaveQuickLink(new QuickLink { Id = link.Id, Name = "Hosts file", Target = "C:/hosts", Args = "-r" });
        Assert.Equal(("Hosts file", "-r"), (db.QuickLinks()[0].Name, db.QuickLinks()[0].Args));
        db.RemoveQuickLink(link.Id);
        Assert.Empty(db.QuickLinks());

        db.SaveCommand(new CustomCommand { Name = "b", Program = "b.exe" });
        db.SaveCommand(new CustomCommand { Name = "a", Program = "a.ps1" });
        Assert.Equal(["a", "b"], db.Commands().Select(c => c.Name));
        var b = db.Commands()[1];
        db.SaveCommand(new CustomCommand { Id = b.Id, Name = "b", Program = "c.exe" });
        Assert.Equal("c.exe", db.Commands()[1].Program);
        db.RemoveCommand(b.Id);
        Assert.Single(db.Commands());

        db.SaveWebSearch(new WebSearch { Keyword = " MDN ", Name = "MDN", Url = "https://developer.mozilla.org/search?q={query}" });
        // Keyword g already exists among the twelve built-in searches, so this save replaces it.
        // The count is twelve plus the new mdn.
        db.SaveWebSearch(new WebSearch { Keyword = "g", Name = "Google!", Url = "https://www.google.com/search?q={query}" });
        var web = db.WebSearches();
        Assert.Equal((12 + 1, "Google!", "mdn"), (web.Count, web[0].Name, web[^1].Keyword));
        db.RemoveWebSearch("mdn");
        Assert.DoesNotContain(db.WebSearches(), w => w.Keyword == "mdn");

        // Pins keep the order they were set in; unpinning "a" and pinning it again moves it to the
        // end.
        db.SetPin("b", true); db.SetPin("a", true); db.SetPin("c", true); db.SetPin("a", false); db.SetPin("a", true);
        Assert.Equal(["b", "c", "a"], db.Pins());
    }

    [Fact]
    public void Export_then_import_into_a_fresh_database()
    {
        var db = Fresh.Db();
        db.SetAlias(new Alias { Word = "vs", Key = "app:code", Name = "Code" });
        db.SaveQuickLink(new QuickLink { Name = "Hosts", Target = "C:/hosts" });
        db.SaveCommand(new CustomCommand { Name = "grep", Program = "rg.exe", Args = "{query}" });
        var file = Path.Combine(Fresh.Folder(), "export.json");
        // The count is one alias, one quick link, one command and the twelve built-in web
        // searches.
        Assert.Equal(1 + 1 + 1 + 12, db.WriteExport(file));

        // Blank entries and a web search that could not carry the typed words are skipped.
        var export = System.Text.Json.JsonSerializer.Deserialize<Export>(File.ReadAllText(file), Db.Json)!;
        export.Aliases.Add(new Alias { Word = " ", Key = "app:x" });
        export.QuickLinks.Add(new QuickLink { Name = "No target" });
        export.Commands.Add(new CustomCommand { Name = "", Program = "x.exe" });
        export.WebSearches.Add(new WebSearch { Keyword = "fixed", Name = "Fixed", Url = "https://example.com/" });
        File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(export, Db.Json));

        var other = Fresh.Db();
        // After import there is one quick link, with the imported name and target. The import
        // therefore replaces an existing entry whose name differs only in case.
        other.SaveQuickLink(new QuickLink { Name = "HOSTS", Target = "C:/old" });
        // Fifteen counts only the good entries; the four blank or unusable ones added above are
        // skipped.
        Assert.Equal(15, other.Import(file));
        Assert.Equal(("Hosts", "C:/hosts"), (Assert.Single(other.QuickLinks()).Name, other.QuickLinks()[0].Target));
        Assert.Equal("app:code", Assert.Single(other.Aliases()).Key);
        Assert.Equal("rg.exe", Assert.Single(other.Commands()).Program);
        Assert.DoesNotContain(other.WebSearches(), w => w.Keyword == "fixed");

        // A file whose App field names something else is rejected rather than imported.
        File.WriteAllText(file, "{\"App\": \"Other\"}");
        Assert.Throws<InvalidDataException>(() => other.Import(file));
    }
}
