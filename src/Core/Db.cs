/*
 * Stores everything the launcher keeps in one SQLite file: the indexed items, usage and launch
 * history, the user's aliases, quick links, commands and web searches, pins, and key/value state
 * that includes the settings JSON. The constructor opens the file, creates any missing tables and
 * seeds the web searches once. Every public method goes through four helpers: Cmd, Exec, Rows and
 * Scalar. Those helpers share one connection, the _gate lock and the _tx field. Because C# locks
 * are reentrant, code running inside Batch can call Exec, Rows or the public methods while Batch
 * still holds _gate. Those calls join the open transaction through _tx.
 */
using Microsoft.Data.Sqlite;

namespace Summon.Core;

/// <summary>
/// The only place that touches SQL. Everything else asks for the finished list.
///
/// <para>One connection, lock-guarded, WAL. <see cref="Batch"/> is how the indexer and the
/// interpreters write: without a transaction every SQLite insert is its own disk sync, and
/// a 150k-file drive takes minutes instead of seconds.</para>
/// </summary>
public sealed class Db : IDisposable
{
    public static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        IncludeFields = true,
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly SqliteConnection _c;
    private readonly object _gate = new();
    /// <summary>
    /// Set only while Batch runs. Cmd copies it onto each command, because Microsoft.Data.Sqlite
    /// rejects a command on a connection with a pending transaction unless the command carries that
    /// transaction.
    /// </summary>
    private SqliteTransaction? _tx;

    public Db()
    {
        Paths.EnsureDataDir();
        _c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Paths.DbFile }.ToString());
        _c.Open();
        // busy_timeout makes SQLite wait up to 5000 ms for a lock held by another connection to
        // this file before it reports the database as busy.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;");
        // Every statement is IF NOT EXISTS, so opening an existing file leaves its tables and rows
        // untouched. Keys are TEXT primary keys, so a second write with the same key must be an
        // upsert or it fails.
        Exec("""
            CREATE TABLE IF NOT EXISTS items (key TEXT PRIMARY KEY, source TEXT NOT NULL, kind INTEGER NOT NULL, name TEXT NOT NULL, sub TEXT NOT NULL,
                target TEXT NOT NULL, args TEXT NOT NULL DEFAULT '', icon TEXT NOT NULL DEFAULT '', keywords TEXT NOT NULL DEFAULT '', tag TEXT NOT NULL DEFAULT '');
            CREATE INDEX IF NOT EXISTS items_source ON items (source);
            CREATE TABLE IF NOT EXISTS usage (key TEXT PRIMARY KEY, name TEXT NOT NULL, kind INTEGER NOT NULL, uses INTEGER NOT NULL, last INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS picks (query TEXT NOT NULL, key TEXT NOT NULL, count INTEGER NOT NULL, last INTEGER NOT NULL, PRIMARY KEY (query, key));
            CREATE TABLE IF NOT EXISTS launches (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, key TEXT NOT NULL, kind INTEGER NOT NULL);
            CREATE INDEX IF NOT EXISTS launches_ts ON launches (ts);
            CREATE TABLE IF NOT EXISTS aliases (word TEXT PRIMARY KEY, key TEXT NOT NULL, name TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS quicklinks (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, target TEXT NOT NULL, args TEXT NOT NULL DEFAULT '');
            CREATE TABLE IF NOT EXISTS commands (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, program TEXT NOT NULL, args TEXT NOT NULL DEFAULT '');
            CREATE TABLE IF NOT EXISTS websearch (keyword TEXT PRIMARY KEY, name TEXT NOT NULL, url TEXT NOT NULL, pos INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS pins (key TEXT PRIMARY KEY, pos INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            """);
        // The flag row, not the websearch table's contents, decides whether seeding runs. A
        // default that the user removes later stays removed.
        if (GetState("seeded") is null)
        {
            Batch(() =>
            {
                // Seeded rows get pos 0 to 11 in list order. SaveWebSearch appends after the
                // largest pos, so user additions sort after these.
                var pos = 0;
                foreach (var (k, n, u) in new[]
                {
                    ("g", "Google", "https://www.google.com/search?q={query}"),
                    ("yt", "YouTube", "https://www.youtube.com/results?search_query={query}"),
                    ("w", "Wikipedia", "https://en.wikipedia.org/wiki/Special:Search?search={query}"),
                    ("maps", "Google Maps", "https://www.google.com/maps/search/{query}"),
                    ("ddg", "DuckDuckGo", "https://duckduckgo.com/?q={query}"),
                    ("bing", "Bing", "https://www.bing.com/search?q={query}"),
                    ("img", "Google Images", "https://www.google.com/search?tbm=isch&q={query}"),
                    ("gh", "GitHub", "https://github.com/search?q={query}"),
                    ("so", "Stack Overflow", "https://stackoverflow.com/search?q={query}"),
                    ("amz", "Amazon", "https://www.amazon.in/s?k={query}"),
                    ("tr", "Google Translate", "https://translate.google.com/?sl=auto&text={query}"),
                    ("imdb", "IMDb", "https://www.imdb.com/find?q={query}"),
                })
                    Exec("INSERT OR IGNORE INTO websearch (keyword, name, url, pos) VALUES ($k, $n, $u, $p)",
                        ("$k", k), ("$n", n), ("$u", u), ("$p", pos++));
            });
            // Written after the Batch commits. If seeding throws, the transaction rolls back, no
            // flag is stored, and the next start tries again.
            SetState("seeded", "1");
        }
    }

    public void Dispose() => _c.Dispose();

    // ---- plumbing -------------------------------------------------------------------

    private SqliteCommand Cmd(string sql, params (string, object?)[] args)
    {
        var c = _c.CreateCommand();
        c.CommandText = sql;
        // Null outside Batch, which gives each statement SQLite's own implicit transaction.
        c.Transaction = _tx;
        foreach (var (n, v) in args)
            c.Parameters.AddWithValue(n, v ?? DBNull.Value);
        return c;
    }

    private void Exec(string sql, params (string, object?)[] args)
    {
        lock (_gate)
        {
            using var c = Cmd(sql, args);
            c.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Run everything inside one transaction. Hold it across whole-table rewrites and the
    /// file drops from minutes to seconds. Any SQL with a loop in managed code runs here.
    /// </summary>
    public void Batch(Action work)
    {
        lock (_gate)
        {
            // If work throws, Commit is skipped. Disposing the uncommitted transaction rolls back
            // every write made inside work, then the exception reaches the caller.
            using var tx = _c.BeginTransaction();
            _tx = tx;
            try
            {
                work();
                tx.Commit();
            }
            finally
            {
                // Cleared in finally so later commands outside the batch don't carry a transaction
                // that has already been disposed.
                _tx = null;
            }
        }
    }

    /// <summary>
    /// Reads every row into a list before releasing the lock, so no reader stays open when another
    /// thread takes _gate.
    /// </summary>
    private List<T> Rows<T>(string sql, Func<SqliteDataReader, T> read, params (string, object?)[] args)
    {
        lock (_gate)
        {
            var list = new List<T>();
            using var c = Cmd(sql, args);
            using var r = c.ExecuteReader();
            while (r.Read())
                list.Add(read(r));
            return list;
        }
    }

    private long Scalar(string sql, params (string, object?)[] args)
    {
        lock (_gate)
        {
            using var c = Cmd(sql, args);
            // COUNT and the COALESCE in FirstLaunch return an integer, which Microsoft.Data.Sqlite
            // hands back as long. Any other result, such as no row, becomes 0.
            return c.ExecuteScalar() is long v ? v : 0;
        }
    }

    // ---- state / settings -----------------------------------------------------------

    public string? GetState(string key) =>
        Rows(
            "SELECT value FROM state WHERE key = $k",
            r => r.GetString(0),
            ("$k", key)
        ).FirstOrDefault();

    /// <summary>
    /// Upsert: a new key inserts, an existing key only has its value replaced.
    /// </summary>
    public void SetState(string key, string value) =>
        Exec(
            "INSERT INTO state (key, value) VALUES ($k, $v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
            ("$k", key),
            ("$v", value)
        );

    /// <summary>
    /// Reads the settings row, fills in defaults and clamps the sizes, so callers never get a width
    /// or a result count outside the ranges below.
    /// </summary>
    public Settings LoadSettings()
    {
        Settings s;
        try
        {
            s = GetState("settings") is { } raw ? System.Text.Json.JsonSerializer.Deserialize<Settings>(raw, Json) ?? new() : new();
        }
        catch (System.Text.Json.JsonException)
        {
            // Stored JSON that doesn't parse falls back to a fresh Settings. The row still exists,
            // so the default-folders step below doesn't apply to it.
            s = new();
        }

        // A missing `settings` row is a first run and gets the default folders; a present row
        // keeps whatever folders it was saved with.
        if (GetState("settings") is null)
            s.Folders = Settings.DefaultFolders();
        // Example: a stored width of 2000 becomes 1200, and a MaxResults of 0 becomes 4.
        s.BarWidth = Math.Clamp(s.BarWidth, 480, 1200);
        s.MaxResults = Math.Clamp(s.MaxResults, 4, 14);
        return s;
    }

    /// <summary>
    /// Saves the whole object as one JSON string under the settings key. Each save replaces the
    /// previous one.
    /// </summary>
    public void SaveSettings(Settings s) => SetState("settings", System.Text.Json.JsonSerializer.Serialize(s, Json));

    // ---- index ----------------------------------------------------------------------

    public List<Item> LoadItems()
    {
        // The source's sub-folders come out equal over and over; hand back one shared string for all of them.
        var folders = new Dictionary<string, string>();
        // The folders map is local to this call, so sharing only happens within one load.
        return Rows("SELECT key, kind, name, sub, target, args, icon, keywords, tag, source FROM items", r =>
        {
            // Tag and Source come from small fixed sets, so interning makes every row point at one
            // string per distinct value.
            var it = new Item
            {
                Key = r.GetString(0),
                Kind = (Kind)r.GetInt32(1),
                Name = r.GetString(2),
                Sub = r.GetString(3),
                Target = r.GetString(4),
                Args = r.GetString(5),
                IconRef = r.GetString(6),
                Keywords = r.GetString(7),
                Tag = string.Intern(r.GetString(8)),
                Source = string.Intern(r.GetString(9)),
            };
            // The strings that repeat across a 150k-row load dominate memory here.
            if (it.Target == it.Key) it.Target = it.Key;
            // These assignments don't change any value. They swap an equal string for an instance
            // the item already holds, so the duplicate read from the row can be collected.
            if (it.IconRef == it.Target) it.IconRef = it.Target;
            // Only File and Folder kinds share Sub. Example: the first file whose Sub is some
            // folder path stores that string in the map, and each later file in the same folder
            // swaps its own copy for the stored one.
            if (it.Kind is Kind.File or Kind.Folder && folders.TryGetValue(it.Sub, out var f)) it.Sub = f;
            else if (it.Kind is Kind.File or Kind.Folder) folders[it.Sub] = it.Sub;
            return it;
        });
    }

    /// <summary>
    /// Replaces every row of one source with the given items in a single transaction, so readers
    /// see either the old set or the new one.
    /// </summary>
    public void SaveSource(string source, IReadOnlyCollection<Item> items)
    {
        Batch(() =>
        {
            // Deletes this source's rows first, so items that are no longer in the collection
            // disappear.
            Exec("DELETE FROM items WHERE source = $s", ("$s", source));
            // Takes _gate again, which is allowed because Batch already holds it. One prepared
            // command is reused for every item, and only its parameter values change between rows.
            lock (_gate)
            {
                // key is the table's primary key across all sources. OR REPLACE means an item
                // whose key is already stored under another source takes over that row and moves
                // it to this source.
                using var cmd = Cmd("INSERT OR REPLACE INTO items (key, source, kind, name, sub, target, args, icon, keywords, tag) VALUES ($k, $s, $kind, $n, $sub, $t, $a, $i, $kw, $tag)");
                // The order of this array sets the prm indices used below. Index 2 is the kind,
                // which is switched to Integer.
                var prm = new[] { "$k", "$s", "$kind", "$n", "$sub", "$t", "$a", "$i", "$kw", "$tag" }
                    .Select(n => cmd.Parameters.Add(n, SqliteType.Text)).ToArray();
                prm[2].SqliteType = SqliteType.Integer;
                foreach (var it in items)
                {
                    prm[0].Value = it.Key;
                    prm[1].Value = source;
                    prm[2].Value = (int)it.Kind;
                    prm[3].Value = it.Name;
                    prm[4].Value = it.Sub;
                    prm[5].Value = it.Target;
                    prm[6].Value = it.Args;
                    prm[7].Value = it.IconRef;
                    prm[8].Value = it.Keywords;
                    prm[9].Value = it.Tag;
                    cmd.ExecuteNonQuery();
                }
            }
        });
    }

    /// <summary>
    /// Empties the index for every source. Usage, picks and pins keep their keys.
    /// </summary>
    public void ClearItems() => Exec("DELETE FROM items");

    // ---- usage ----------------------------------------------------------------------

    public Dictionary<string, (int Uses, long Last)> LoadUsage() =>
        Rows("SELECT key, uses, last FROM usage", r => (Key: r.GetString(0), Uses: r.GetInt32(1), Last: r.GetInt64(2)))
            .GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => (Uses: g.Sum(x => x.Uses), Last: g.Max(x => x.Last)), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each tuple says how many times one key was chosen after typing one exact query string.
    /// </summary>
    public List<(string Query, string Key, int Count)> LoadPicks() =>
        Rows("SELECT query, key, count FROM picks", r => (r.GetString(0), r.GetString(1), r.GetInt32(2)));

    /// <summary>
    /// Writes one launch record and, when learning applies, bumps the item's usage count and its
    /// query pick, all in one transaction.
    /// </summary>
    public void RecordUse(Item it, string query, long now, bool learn)
    {
        Batch(() =>
        {
            // A launch is always recorded so the counts and graphs include every launch. The key
            // is left empty for items that aren't Learned, so they leave no identifying row.
            Exec(
                "INSERT INTO launches (ts, key, kind) VALUES ($t, $k, $kind)",
                ("$t", now),
                ("$k", it.Learned ? it.Key : ""),
                ("$kind", (int)it.Kind)
            );
            // Usage and picks are skipped when the caller turns learning off or the item isn't
            // Learned. Only the launch row remains.
            if (!learn || !it.Learned)
                return;
            // An existing row adds one use, takes the new time and updates name to the item's
            // current name. kind keeps its first value.
            Exec(
                "INSERT INTO usage (key, name, kind, uses, last) VALUES ($k, $n, $kind, 1, $t) ON CONFLICT(key) DO UPDATE SET uses = uses + 1, last = $t, name = $n",
                ("$k", it.Key),
                ("$n", it.Name),
                ("$kind", (int)it.Kind),
                ("$t", now)
            );
            // An empty query records no pick, so launches made without typing don't shape
            // query-based ranking.
            if (query.Length > 0)
                Exec(
                    "INSERT INTO picks (query, key, count, last) VALUES ($q, $k, 1, $t) ON CONFLICT(query, key) DO UPDATE SET count = count + 1, last = $t",
                    ("$q", query),
                    ("$k", it.Key),
                    ("$t", now)
                );
        });
    }

    /// <summary>
    /// Clears all three history tables in one Exec. Pins and aliases are kept.
    /// </summary>
    public void ClearUsage() => Exec("DELETE FROM usage; DELETE FROM picks; DELETE FROM launches;");

    /// <summary>
    /// Ties on uses go to the most recently used.
    /// </summary>
    public List<(string Name, Kind Kind, int Uses, long Last)> TopUsed(int n) =>
        Rows("SELECT name, kind, uses, last FROM usage ORDER BY uses DESC, last DESC LIMIT $n",
            r => (r.GetString(0), (Kind)r.GetInt32(1), r.GetInt32(2), r.GetInt64(3)), ("$n", n));

    /// <summary>
    /// Ordered by last use, newest first, regardless of how many times each key was used.
    /// </summary>
    public List<string> RecentKeys(int n) => Rows("SELECT key FROM usage ORDER BY last DESC LIMIT $n", r => r.GetString(0), ("$n", n));

    /// <summary>
    /// The default of 0 counts every launch, since timestamps are Unix seconds.
    /// </summary>
    public long LaunchCount(long since = 0) => Scalar("SELECT COUNT(*) FROM launches WHERE ts >= $t", ("$t", since));

    /// <summary>The time of the oldest recorded launch, or 0 when there is none.</summary>
    public long FirstLaunch() => Scalar("SELECT COALESCE(MIN(ts), 0) FROM launches");

    /// <summary>
    /// One row per day for the last <paramref name="days"/>, oldest first, filled in
    /// where nothing happened — the graphs stay monotonic in time and a gap reads as zero.
    /// </summary>
    public List<(DateTime Day, int Count)> LaunchesPerDay(int days)
    {
        var today = DateTime.Today;
        // Midnight, local time, of the first day in the window. Example: days = 7 and today is the
        // 10th, so the query starts at the 4th's midnight and the list covers the 4th through the
        // 10th.
        var since = new DateTimeOffset(today.AddDays(1 - days)).ToUnixTimeSeconds();
        var counts = new Dictionary<DateTime, int>();
        foreach (var ts in Rows("SELECT ts FROM launches WHERE ts >= $t", r => r.GetInt64(0), ("$t", since)))
        {
            // Groups launches by the local date of their timestamp, so they line up with the
            // DateTime.Today-based days below.
            var day = Fmt.Local(ts).Date;
            counts[day] = counts.GetValueOrDefault(day) + 1;
        }
        // Days with no launches get 0 from GetValueOrDefault. A days value of 0 returns an empty
        // list.
        return Enumerable.Range(0, days).Select(i => today.AddDays(i + 1 - days)).Select(d => (d, counts.GetValueOrDefault(d))).ToList();
    }

    /// <summary>
    /// ORDER BY 2 sorts on the count column, so the most-used kind comes first.
    /// </summary>
    public List<(Kind Kind, int Count)> LaunchesByKind() =>
        Rows("SELECT kind, COUNT(*) FROM launches GROUP BY kind ORDER BY 2 DESC", r => ((Kind)r.GetInt32(0), r.GetInt32(1)));

    // ---- interpreters ---------------------------------------------------------------

    public List<Alias> Aliases() => Rows("SELECT word, key, name FROM aliases ORDER BY word", r => new Alias { Word = r.GetString(0), Key = r.GetString(1), Name = r.GetString(2) });

    /// <summary>
    /// The word is trimmed and lower-cased before storing, so a later save of the same word in
    /// different case replaces the existing row instead of adding another.
    /// </summary>
    public void SetAlias(Alias a) =>
        Exec(
            "INSERT INTO aliases (word, key, name) VALUES ($w, $k, $n) ON CONFLICT(word) DO UPDATE SET key = $k, name = $n",
            ("$w", a.Word.Trim().ToLowerInvariant()),
            ("$k", a.Key),
            ("$n", a.Name)
        );

    public void RemoveAlias(string word) => Exec("DELETE FROM aliases WHERE word = $w", ("$w", word));

    public List<QuickLink> QuickLinks() => Rows("SELECT id, name, target, args FROM quicklinks ORDER BY name", r => new QuickLink { Id = r.GetInt64(0), Name = r.GetString(1), Target = r.GetString(2), Args = r.GetString(3) });

    public void SaveQuickLink(QuickLink q)
    {
        // An Id of 0 or less means a new link, and SQLite assigns the id. An Id that matches no
        // row updates nothing.
        if (q.Id > 0)
            Exec("UPDATE quicklinks SET name = $n, target = $t, args = $a WHERE id = $id", ("$n", q.Name), ("$t", q.Target), ("$a", q.Args), ("$id", q.Id));
        else
            Exec("INSERT INTO quicklinks (name, target, args) VALUES ($n, $t, $a)", ("$n", q.Name), ("$t", q.Target), ("$a", q.Args));
    }

    public void RemoveQuickLink(long id) => Exec("DELETE FROM quicklinks WHERE id = $id", ("$id", id));

    public List<CustomCommand> Commands() => Rows("SELECT id, name, program, args FROM commands ORDER BY name", r => new CustomCommand { Id = r.GetInt64(0), Name = r.GetString(1), Program = r.GetString(2), Args = r.GetString(3) });

    public void SaveCommand(CustomCommand c)
    {
        if (c.Id > 0)
            Exec("UPDATE commands SET name = $n, program = $p, args = $a WHERE id = $id", ("$n", c.Name), ("$p", c.Program), ("$a", c.Args), ("$id", c.Id));
        else
            Exec("INSERT INTO commands (name, program, args) VALUES ($n, $p, $a)", ("$n", c.Name), ("$p", c.Program), ("$a", c.Args));
    }

    public void RemoveCommand(long id) => Exec("DELETE FROM commands WHERE id = $id", ("$id", id));

    public List<WebSearch> WebSearches() => Rows("SELECT keyword, name, url FROM websearch ORDER BY pos, keyword", r => new WebSearch { Keyword = r.GetString(0), Name = r.GetString(1), Url = r.GetString(2) });

    /// <summary>
    /// A new keyword is placed after the current largest pos, or at 1 on an empty table. Re-saving
    /// an existing keyword changes only its name and URL, so it keeps its place.
    /// </summary>
    public void SaveWebSearch(WebSearch w) =>
        Exec(
            "INSERT INTO websearch (keyword, name, url, pos) VALUES ($k, $n, $u, (SELECT COALESCE(MAX(pos), 0) + 1 FROM websearch)) ON CONFLICT(keyword) DO UPDATE SET name = $n, url = $u",
            ("$k", w.Keyword.Trim().ToLowerInvariant()),
            ("$n", w.Name),
            ("$u", w.Url)
        );

    public void RemoveWebSearch(string keyword) => Exec("DELETE FROM websearch WHERE keyword = $k", ("$k", keyword));

    public List<string> Pins() => Rows("SELECT key FROM pins ORDER BY pos", r => r.GetString(0));

    /// <summary>
    /// Turning on a pin that already exists does nothing, so it keeps its position. A new pin goes
    /// after the current last one.
    /// </summary>
    public void SetPin(string key, bool on)
    {
        if (on)
            Exec("INSERT OR IGNORE INTO pins (key, pos) VALUES ($k, (SELECT COALESCE(MAX(pos), 0) + 1 FROM pins))", ("$k", key));
        else
            Exec("DELETE FROM pins WHERE key = $k", ("$k", key));
    }

    // ---- import/export --------------------------------------------------------------

    /// <summary>The four interpreters' tables, as one document. Usage and pins are machine state and do not travel.</summary>
    public Export ReadExport() => new() { Exported = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), Aliases = Aliases(), QuickLinks = QuickLinks(), Commands = Commands(), WebSearches = WebSearches() };

    public int WriteExport(string file)
    {
        // The returned count is what was written: the sum of all four lists.
        var e = ReadExport();
        File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(e, Json));
        return e.Aliases.Count + e.QuickLinks.Count + e.Commands.Count + e.WebSearches.Count;
    }

    /// <summary>Merge an export in. An alias or keyword that is already here is the import's, not a conflict to ask about.</summary>
    public int Import(string file)
    {
        var e = System.Text.Json.JsonSerializer.Deserialize<Export>(File.ReadAllText(file), Json);
        // The App check rejects JSON that parses but isn't this program's export. A null result,
        // as from a file holding just null, is rejected too.
        if (e is null || e.App != "Summon")
            throw new InvalidDataException("This is not a Summon export file.");
        var n = 0;
        // All rows are applied in one transaction. One failing statement rolls back the whole
        // import, and n is then never returned.
        Batch(() =>
        {
            // Rows with a blank word or key are skipped and not counted. SetAlias normalizes the
            // word, so an imported alias overwrites a stored one that differs only in case.
            foreach (var a in e.Aliases.Where(a => a.Word.Trim() != "" && a.Key != ""))
            {
                SetAlias(a);
                n++;
            }
            // Read once before the loop. An imported link whose name matches a stored link
            // (ignoring case) reuses that id and overwrites it. Any other link is inserted as new.
            var have = QuickLinks();
            foreach (var q in e.QuickLinks.Where(o => o.Name.Trim() != "" && o.Target != ""))
            {
                q.Id = have.FirstOrDefault(x => x.Name.Equals(q.Name, StringComparison.OrdinalIgnoreCase))?.Id ?? 0;
                SaveQuickLink(q);
                n++;
            }
            // Commands are matched by name the same way as quick links.
            var haveCommands = Commands();
            foreach (var c in e.Commands.Where(p => p.Name.Trim() != "" && p.Program != ""))
            {
                c.Id = haveCommands.FirstOrDefault(x => x.Name.Equals(c.Name, StringComparison.OrdinalIgnoreCase))?.Id ?? 0;
                SaveCommand(c);
                n++;
            }
            // A web search is kept only if its keyword isn't blank and its URL contains the
            // {query} placeholder. Matching keywords overwrite the stored name and URL.
            foreach (var w in e.WebSearches.Where(w => w.Keyword.Trim() != "" && w.Url.Contains("{query}")))
            {
                SaveWebSearch(w);
                n++;
            }
        });
        return n;
    }
}
