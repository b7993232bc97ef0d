/*
 * Builds browser profile folders and a small file tree in temporary folders and points the
 * SUMMON_DEV_ variables at them. It then checks which bookmarks Sources.Bookmarks reads, and which
 * files and folders Sources.Crawl and Exclusions keep or leave out.
 */
using Microsoft.Data.Sqlite;
using Summon.Core;
using Xunit;

namespace Summon.Tests;

public class SourcesTests
{
    static string Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// The $$ prefix keeps single braces as literal JSON, while {{ }} marks the interpolated
    /// values.
    /// </summary>
    static string Url(string name, string url) => $$"""{ "type": "url", "name": "{{name}}", "url": "{{url}}" }""";

    [Fact]
    public void Bookmarks_from_Chrome_profiles_and_Firefox_places()
    {
        var chrome = Fresh.Folder();
        var firefox = Fresh.Folder();
        Environment.SetEnvironmentVariable("SUMMON_DEV_CHROME", chrome);
        // Edge gets an empty folder, so it adds nothing to the results.
        Environment.SetEnvironmentVariable("SUMMON_DEV_EDGE", Fresh.Folder());
        Environment.SetEnvironmentVariable("SUMMON_DEV_FIREFOX", firefox);
        Write(Path.Combine(chrome, "Default", "Bookmarks"), $$"""
            { "roots": { "bookmark_bar": { "type": "folder", "children": [
                {{Url("Cats", "https://www.cats.example/")}},
                { "type": "folder", "children": [ {{Url("Deep", "https://deep.example/a")}}, {{Url("Tool", "javascript:alert(1)")}} ] } ] } } }
            """);
        // The second profile repeats the Cats address, which appears only once in the results. Its
        // unnamed bookmark takes its address as its name.
        Write(Path.Combine(chrome, "Profile 2", "Bookmarks"), $$"""{ "roots": { "other": { "children": [ {{Url("Cats again", "https://www.cats.example/")}}, {{Url("", "https://two.example/")}} ] } } }""");
        // This profile's bookmark is absent from the results, so the "System Profile" folder is
        // skipped.
        Write(Path.Combine(chrome, "System Profile", "Bookmarks"), $$"""{ "roots": { "other": { "children": [ {{Url("System", "https://system.example/")}} ] } } }""");

        var places = Path.Combine(firefox, "abc.default", "places.sqlite");
        Directory.CreateDirectory(Path.GetDirectoryName(places)!);
        // Pooling=False lets the connection really close on dispose, so the file is not held open
        // when the bookmarks are read.
        using (var con = new SqliteConnection($"Data Source={places};Pooling=False"))
        {
            con.Open();
            using var cmd = con.CreateCommand();
            // Only the type 1 row pointing at a web address comes through; the place: entry and
            // the type 2 folder are absent from the results.
            cmd.CommandText = """
                CREATE TABLE moz_places (id INTEGER PRIMARY KEY, url TEXT, title TEXT);
                CREATE TABLE moz_bookmarks (id INTEGER PRIMARY KEY, type INTEGER, fk INTEGER, title TEXT);
                INSERT INTO moz_places VALUES (1, 'https://fox.example/', NULL), (2, 'place:sort=8', NULL);
                INSERT INTO moz_bookmarks VALUES (1, 1, 1, 'Fox'), (2, 1, 2, 'Recent'), (3, 2, NULL, 'A folder');
                """;
            cmd.ExecuteNonQuery();
        }

        var found = Sources.Bookmarks(new Settings());
        Assert.Equal(
            [("Cats", "https://www.cats.example/", "Chrome", "cats.example"), ("Deep", "https://deep.example/a", "Chrome", "deep.example"),
             ("https://two.example/", "https://two.example/", "Chrome", "two.example"), ("Fox", "https://fox.example/", "Firefox", "fox.example")],
            found.Select(b => (b.Name, b.Target, b.Tag, b.Keywords)));
        // With both browser switches off the result is empty, even though the folders are still
        // set.
        Assert.Empty(Sources.Bookmarks(new Settings { Chrome = false, Firefox = false }));
    }

    [Fact]
    public void Crawl_leaves_out_excluded_folders_types_and_hidden_files()
    {
        var root = Fresh.Folder();
        Write(Path.Combine(root, "notes.txt"), "");
        Write(Path.Combine(root, "Work", "plan.md"), "");
        Write(Path.Combine(root, "Work", "scratch.tmp"), "");
        Write(Path.Combine(root, "Work", "node_modules", "lib.js"), "");
        Write(Path.Combine(root, ".secret"), "");

        var into = new Dictionary<string, Item>();
        var s = new Settings();
        // The excluded path lies outside root; it serves the direct Exclusions checks at the end.
        s.ExcludeFolders.Add("C:/Archive");
        var ex = new Sources.Exclusions(s);
        // Crawl fills the dictionary keyed by full path, folders included. The .tmp file,
        // node_modules and the dot-file stay out.
        Sources.Crawl(root, ex, into, CancellationToken.None);

        Assert.Equal(["Work", "notes.txt", "plan.md"], into.Values.Select(i => i.Name).Order(StringComparer.Ordinal));
        Assert.Equal(Kind.Folder, into[Path.Combine(root, "Work")].Kind);
        // A file's Sub is the folder that holds it.
        Assert.Equal(Path.Combine(root, "Work"), into[Path.Combine(root, "Work", "plan.md")].Sub);
        // File types match regardless of case.
        Assert.True(ex.Type("BACKUP.TMP"));
        // A folder name must match whole, so node_modules2 is not excluded.
        Assert.False(ex.Folder("node_modules2", null));
        // A path excludes that folder and what is under it, not a folder whose name only starts the same.
        Assert.True(ex.Folder("Archive", @"C:\Archive") && ex.Folder("x", @"C:\Archive\x"));
        Assert.False(ex.Folder("Archive2", @"C:\Archive2"));
    }
}
