/*
 * Feeds typed text through Index.Query and checks the first, last or only row for each kind of
 * answer. It passes either no open windows or a small list of them. Each index comes from
 * Fresh.Index, which loads the user's own items as the app does at start.
 */
using Summon.Core;
using Xunit;

namespace Summon.Tests;

/// <summary>One test a job, through Index.Query as the bar asks it.</summary>
public class JobTests
{
    static readonly Item[] NoWindows = [];

    [Fact]
    public void Calculator_answers_first_with_the_value_to_copy()
    {
        // Multiplication binds tighter: 3*4 is 12, plus 2 gives 14. Name shows "= 14" while Target
        // keeps the bare number for copying.
        var rows = Fresh.Index(Fresh.Db()).Query("2+3*4", NoWindows);
        Assert.Equal(Kind.Calc, rows[0].Kind);
        Assert.Equal("= 14", rows[0].Name);
        Assert.Equal("14", rows[0].Target);
    }

    [Fact]
    public void Unit_conversion_shows_the_converted_line()
    {
        var row = Fresh.Index(Fresh.Db()).Query("10 cm in inches", NoWindows)[0];
        Assert.Equal(Kind.Unit, row.Kind);
        Assert.Equal("10 cm = 3.937007874 in", row.Name);
        Assert.Equal("3.937007874", row.Target);
    }

    [Fact]
    public void Web_search_by_keyword_and_the_fallback_row()
    {
        var index = Fresh.Index(Fresh.Db());
        var row = index.Query("g cats and dogs", NoWindows)[0];
        Assert.Equal(Kind.Web, row.Kind);
        // The keyword "g" picks the search, and the rest of the text becomes the query, with
        // spaces encoded as %20.
        Assert.Equal("https://www.google.com/search?q=cats%20and%20dogs", row.Target);

        // Text that matches nothing still ends with a web search row for the whole text.
        var last = index.Query("zqxjv", NoWindows)[^1];
        Assert.Equal(Kind.Web, last.Kind);
        Assert.Equal("https://www.google.com/search?q=zqxjv", last.Target);
    }

    [Fact]
    public void Custom_command_takes_the_typed_words()
    {
        var db = Fresh.Db();
        db.SaveCommand(new CustomCommand { Name = "grep", Program = "rg.exe", Args = "--smart-case {query} C:/src" });
        var index = Fresh.Index(db);
        var row = Assert.Single(index.Query("grep todo later", NoWindows), r => r.Kind == Kind.Custom);
        Assert.Equal("rg.exe", row.Target);
        // The words typed after the command name fill {query} inside the argument template, and
        // the program stays in Target.
        Assert.Equal("--smart-case todo later C:/src", row.Args);
    }

    [Fact]
    public void Web_address_gets_https_or_http_for_a_local_host()
    {
        var index = Fresh.Index(Fresh.Db());
        Assert.Equal("https://example.com", index.Query("example.com", NoWindows).First(r => r.Kind == Kind.Url).Target);
        // A localhost address gets http, while an ordinary host name gets https.
        Assert.Equal("http://localhost:3000", index.Query("localhost:3000", NoWindows).First(r => r.Kind == Kind.Url).Target);
    }

    [Fact]
    public void Command_line_is_the_one_row_and_an_empty_one_is_refused()
    {
        var index = Fresh.Index(Fresh.Db());
        // A leading ">" turns the rest into a command line that is the only row; ">" alone gives a
        // single refused row.
        var run = Assert.Single(index.Query(">ping -n 3 host", NoWindows));
        Assert.Equal((Kind.Run, "ping -n 3 host", false), (run.Kind, run.Target, run.Refused));
        Assert.True(Assert.Single(index.Query(">", NoWindows)).Refused);
    }

    [Fact]
    public void Close_request_lists_the_window_refuses_what_Windows_needs_and_falls_through()
    {
        var index = Fresh.Index(Fresh.Db());
        Item[] windows = [Fresh.Window("Untitled - Notepad", "C:/Windows/notepad.exe"), Fresh.Window("Service Host", "C:/Windows/System32/svchost.exe")];

        var close = Assert.Single(index.Query("close note", windows));
        Assert.Equal((Kind.Close, "Close Untitled - Notepad", false), (close.Kind, close.Name, close.Refused));
        // The svchost window is matched, but its close row is refused. Words that match no window
        // give no close row, and the query falls through to the usual rows ending in a web search.
        Assert.True(Assert.Single(index.Query("close service", windows)).Refused);

        var none = index.Query("close zebra", windows);
        Assert.DoesNotContain(none, r => r.Kind == Kind.Close);
        Assert.Equal(Kind.Web, none[^1].Kind);
    }

    [Fact]
    public void Open_window_is_found_by_name()
    {
        var window = Fresh.Window("Quarterly report - Excel", "C:/Office/excel.exe");
        // A window whose title matches comes first, as the same Item instance that was passed in.
        Assert.Same(window, Fresh.Index(Fresh.Db()).Query("quarterly", [window])[0]);
    }
}
