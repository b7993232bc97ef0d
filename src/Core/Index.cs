/*
 * Keeps an in-memory search index of apps, settings pages, files, recent items, bookmarks and
 * locally made entries, and answers queries against it. Start launches one low-priority worker
 * thread that runs queued jobs in order: loading the saved lists, a full refresh, and debounced
 * updates triggered by file system watchers. Each change ends in Snapshot, which merges the
 * enabled lists into one array and a key lookup, copies learned usage onto each item and swaps
 * both in whole. Search and Query only read whichever snapshot is current. Used records picks
 * under a lock, and Search ranks matches by those picks, kind weights and aliases.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime;

namespace Summon.Core;

/// <summary>Everything Summon can find, held in memory and kept up to date in the
/// background. Nothing here touches the UI thread, and nothing here ever blocks a
/// keystroke: the window asks for an answer and this class gives back the best one
/// it has right now.</summary>
public sealed class Index : IDisposable
{
    /// <summary>
    /// Passed to SetThreadPriority on the worker's own handle; it is a mode flag rather than a
    /// priority level, so the thread's Priority property is set separately when it is created.
    /// </summary>
    private const int ThreadModeBackgroundBegin = 0x00010000;

    /// <summary>
    /// Persistent store for settings, each source list, usage, picks, quick links, commands, web
    /// searches, aliases and pins.
    /// </summary>
    private readonly Db _db;

    /// <summary>Volatile and swapped whole, so a search that is already running keeps
    /// the snapshot it started with and never sees a half written list. The
    /// dictionary built with it makes reading what was used before for a given entry
    /// a single lookup.</summary>
    private volatile Item[] _all = Array.Empty<Item>();
    /// <summary>
    /// Keys compare ignoring case; when two items share a key, Snapshot keeps the first added,
    /// following the list order apps, settings, own entries, files, recent, bookmarks.
    /// </summary>
    private volatile Dictionary<string, Item> _byKey = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-source lists, each replaced whole on the worker and merged only in Snapshot, which also
    /// applies the on and off settings.
    /// </summary>
    private Item[] _apps = Array.Empty<Item>();
    private Item[] _settings = Array.Empty<Item>();
    private Item[] _bookmarks = Array.Empty<Item>();
    private Item[] _recent = Array.Empty<Item>();
    private Item[] _mine = Array.Empty<Item>();
    /// <summary>
    /// Crawled files and folders by full path, ignoring case. Only worker jobs change it, and
    /// _fileArr is rebuilt from it after each change so Snapshot can copy a plain array.
    /// </summary>
    private readonly Dictionary<string, Item> _files = new(StringComparer.OrdinalIgnoreCase);
    private Item[] _fileArr = Array.Empty<Item>();

    /// <summary>
    /// Guards _usage, _picks and _picksLonger, which Used changes from the caller's thread while
    /// Snapshot and Search read them on others; LoadUsage and ClearUsage replace all three together
    /// inside it.
    /// </summary>
    private readonly object _usageLock = new();
    /// <summary>
    /// Per item key, how many times it was opened and when it was last opened; Home sorts by the
    /// latter.
    /// </summary>
    private Dictionary<string, (int Uses, long Last)> _usage = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Query text, then item key, then how often that item was opened right after typing exactly
    /// that text.
    /// </summary>
    private Dictionary<string, Dictionary<string, int>> _picks = new();
    /// <summary>
    /// Prefix, then item key, then count summed over every picked query that is longer and starts
    /// with that prefix; see AddPick.
    /// </summary>
    private Dictionary<string, Dictionary<string, int>> _picksLonger = new();
    /// <summary>
    /// Replaced whole by ReloadMine, so a reader that copies the reference first sees one
    /// consistent set.
    /// </summary>
    private volatile Dictionary<string, Alias> _aliases = new();
    private volatile List<WebSearch> _web = new();
    private volatile List<CustomCommand> _cmds = new();
    private volatile List<string> _pins = new();

    private Thread? _worker;
    /// <summary>
    /// Created fresh on each Start; each worker captures its own collection and token, so an old
    /// worker and a new one never share a queue.
    /// </summary>
    private BlockingCollection<Action>? _jobs;
    private CancellationTokenSource _stop = new();
    private readonly List<FileSystemWatcher> _watchers = new();
    /// <summary>
    /// Filled on watcher threads and drained on the worker by ApplyFileChanges. C is created, D
    /// deleted, R renamed with B the old path, X a watcher error that needs Root crawled again.
    /// </summary>
    private readonly ConcurrentQueue<(char Kind, string A, string B, string Root)> _changes = new();
    /// <summary>
    /// Debounce timers by job name, created once by Later and afterwards only reset; Stop disposes
    /// all of them.
    /// </summary>
    private readonly Dictionary<string, System.Threading.Timer> _timers = new();

    public IndexStatus Status { get; } = new();
    public Settings S { get; private set; }
    public bool Running { get; private set; }
    public event Action? Changed;

    /// <summary>
    /// Settings are read here so S is usable before Start.
    /// </summary>
    public Index(Db db) { _db = db; S = db.LoadSettings(); }

    public void Start()
    {
        // A second Start while running does nothing.
        if (Running) return;
        Running = true;
        _stop = new CancellationTokenSource();
        _jobs = new();
        var jobs = _jobs;
        var stop = _stop.Token;
        // Done on the calling thread before the worker exists, so local entries and usage tables
        // are in place for the first Snapshot, which LoadSaved runs.
        ReloadMine(snapshot: false);
        LoadUsage();

        // The learned order is applied with the first snapshot of the saved
        // lists, so launching and rebuilding while the user is already searching
        // use the same ranking quickly. Quick links must be loaded before that
        // snapshot, or their learned order would wait for the full refresh.
        var previous = _worker;
        // Jobs run one at a time in posting order, so no two of them touch the per-source lists
        // together. A failing job is logged and the loop continues; cancelling the token ends the
        // loop, and a completed collection ends it once the queue is empty.
        _worker = new Thread(() =>
        {
            // A worker from before a Stop may still be finishing a refresh. It ends first, so the
            // two never change the same lists at once.
            previous?.Join();
            // Background mode lowers this thread's I/O and memory priority as well,
            // so crawling stays behind what the user is doing on a busy machine.
            Native.SetThreadPriority(Native.GetCurrentThread(), ThreadModeBackgroundBegin);
            try
            {
                foreach (var action in jobs.GetConsumingEnumerable(stop))
                    try { action(); }
                    catch (OperationCanceledException) { }
                    catch (Exception ex) { Log.Write("Index: " + ex.Message); }
            }
            catch (OperationCanceledException) { }
        })
        { IsBackground = true, Name = "Summon index", Priority = ThreadPriority.Lowest };
        // Apartment state can only be set before the thread starts.
        _worker.SetApartmentState(ApartmentState.STA);
        _worker.Start();

        // Saved lists come first so search works from the stored index at once; the refresh queued
        // after replaces them source by source. In demo mode only the saved lists are used.
        Post(LoadSaved);
        if (!Paths.Demo) Post(() => Refresh(stop));
    }

    public void Stop()
    {
        // Stop cancels the token a running refresh checks and closes the queue, but does not wait
        // for the worker; the next Start's worker joins it instead.
        if (!Running) return;
        Running = false;
        _stop.Cancel();
        _jobs?.CompleteAdding();
        lock (_watchers) { foreach (var w in _watchers) w.Dispose(); _watchers.Clear(); }
        lock (_timers) { foreach (var t in _timers.Values) t.Dispose(); _timers.Clear(); }
        // With the published arrays empty, Search, Home and Find return nothing until a new Start
        // loads them.
        _all = Array.Empty<Item>();
        _byKey = new(StringComparer.OrdinalIgnoreCase);
        _apps = _settings = _bookmarks = _recent = _mine = _fileArr = Array.Empty<Item>();
        Status.Busy = false; Status.Doing = "";
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Add throws InvalidOperationException once CompleteAdding has run, which can happen when Stop
    /// races a caller; such a job is dropped.
    /// </summary>
    private void Post(Action job) { try { if (Running) _jobs?.Add(job); } catch (InvalidOperationException) { } }

    /// <summary>Runs later on the worker, resetting the wait each time it is asked
    /// for, so a burst of file changes becomes one refresh.</summary>
    private void Later(string name, int ms, Action job)
    {
        // Timers fire on the thread pool, but the callback only posts the job, so the job still
        // runs on the worker. Example: events at 0, 300 and 600 ms with a 700 ms wait push the
        // timer to 1300 ms, and all three are handled in one run.
        lock (_timers)
        {
            // Checked under the lock Stop takes to dispose timers, so no timer is created after
            // Stop has cleared them.
            if (!Running) return;
            if (_timers.TryGetValue(name, out var t)) t.Change(ms, Timeout.Infinite);
            else _timers[name] = new System.Threading.Timer(_ => Post(job), null, ms, Timeout.Infinite);
        }
    }

    /// <summary>Starts a refresh from the interface without closing the window.</summary>
    public void Rebuild()
    {
        if (Paths.Demo) return;
        // The token is read now, so a Stop before the job runs cancels it.
        var stop = _stop.Token;
        Post(() => Refresh(stop));
    }

    public void Apply(Settings s, bool sourcesChanged)
    {
        // Settings are saved even when not running. A change of sources costs a full refresh; any
        // other change only needs a new Snapshot that re-filters the lists already in memory.
        S = s;
        _db.SaveSettings(s);
        if (!Running) return;
        if (sourcesChanged) Rebuild();
        else Post(Snapshot);
    }

    // ---- the index ------------------------------------------------------------

    private void LoadSaved()
    {
        // Each saved row goes into the list named by its Source; rows of any other source are
        // ignored. Settings pages are not stored, so they are rebuilt here each time.
        var rows = _db.LoadItems();
        foreach (var it in rows) it.Prep();
        _apps = rows.Where(i => i.Source == "apps").ToArray();
        _bookmarks = rows.Where(i => i.Source == "bookmarks").ToArray();
        _recent = rows.Where(i => i.Source == "recent").ToArray();
        _files.Clear();
        foreach (var it in rows.Where(i => i.Source == "files")) _files[it.Key] = it;
        _fileArr = _files.Values.ToArray();
        _settings = Sources.SettingsPages().Select(i => i.Prep()).ToArray();
        // A missing or unreadable value counts as never refreshed, that is 0.
        Status.LastRefreshed = long.TryParse(_db.GetState("refreshed"), out var t) ? t : 0;
        Snapshot();
    }

    private void Refresh(CancellationToken stop)
    {
        // Rebuilds every source on the worker, saving and publishing after each. Cancellation
        // between steps leaves what was published so far; the exception goes up to the worker
        // loop, which swallows it, and the finally block still clears the status and raises
        // Changed.
        var watch = System.Diagnostics.Stopwatch.StartNew();
        Status.Busy = true;
        try
        {
            var s = S;
            // The order is deliberate: what people reach for first is fixed first,
            // so the window has something useful long before a walk of every
            // folder on a fresh machine finishes.

            Status.Doing = "apps";
            // With apps turned off the list becomes empty rather than keeping old entries.
            _apps = s.Apps ? Sources.Apps().Select(i => i.Prep()).ToArray() : Array.Empty<Item>();
            _db.SaveSource("apps", _apps);
            _settings = Sources.SettingsPages().Select(i => i.Prep()).ToArray();
            Snapshot();
            stop.ThrowIfCancellationRequested();

            Status.Doing = "bookmarks";
            _bookmarks = Sources.Bookmarks(s).Select(i => i.Prep()).ToArray();
            _db.SaveSource("bookmarks", _bookmarks);
            Snapshot();
            stop.ThrowIfCancellationRequested();

            Status.Doing = "files";
            var excl = new Sources.Exclusions(s);
            var byPath = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
            // Blank folders are skipped and duplicates removed ignoring case, so a root is not
            // crawled twice; all crawls fill one dictionary keyed by path, so overlapping roots
            // still give one entry per path.
            if (s.Files)
                foreach (var folder in s.Folders.Where(f => f.Trim().Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    Sources.Crawl(Path.TrimEndingDirectorySeparator(folder.Trim()), excl, byPath, stop);
                    stop.ThrowIfCancellationRequested();
                }

            // The live dictionary is only cleared after all crawls have finished, so a cancelled
            // crawl leaves the earlier file list in place.
            _files.Clear();
            foreach (var (k, v) in byPath) _files[k] = v.Prep();
            _fileArr = _files.Values.ToArray();
            // Recent items are capped at 150 and filtered by the same exclusions as the crawl.
            _recent = s.Recent ? Sources.Recent(excl, 150).Select(i => i.Prep()).ToArray() : Array.Empty<Item>();
            Snapshot();                            // the file names are searchable before they reach disk
            var searchable = watch.ElapsedMilliseconds;

            _db.SaveSource("files", _fileArr);
            _db.SaveSource("recent", _recent);
            // The whole file list was just saved, so a pending delayed save has nothing more to
            // write.
            _filesDirty = false;
            Status.LastRefreshed = Fmt.Now;
            _db.SetState("refreshed", Status.LastRefreshed.ToString());

            // Watchers are rebuilt for the current settings after each full refresh, replacing the
            // previous set.
            Watch(s);
            // The crawl leaves large temporary tables behind; give their memory back now.
            byPath.Clear();
            // CompactOnce applies to the next blocking full collection, which the following call
            // forces with compaction.
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(2, GCCollectionMode.Aggressive, true, true);
            // searchable is taken before the disk writes, so the log shows both how long until
            // results appeared and how long until they were saved.
            Log.Write($"Index refreshed: searchable after {searchable} ms, saved after {watch.ElapsedMilliseconds} ms: " +
                      $"{_apps.Length} apps, {_settings.Length} settings, {_fileArr.Length} files and folders, " +
                      $"{_recent.Length} recent, {_bookmarks.Length} bookmarks.");
        }
        finally
        {
            Status.Busy = false; Status.Doing = "";
            Changed?.Invoke();
        }
    }

    private void Snapshot()
    {
        var s = S;
        // Capacity covers every list even though some may be filtered out.
        var list = new List<Item>(_apps.Length + _settings.Length + _fileArr.Length + _bookmarks.Length + _recent.Length + _mine.Length);
        if (s.Apps) list.AddRange(_apps);
        if (s.SettingsPages) list.AddRange(_settings);
        // Own entries are always included; system commands only when that setting is on.
        list.AddRange(_mine.Where(m => m.Kind != Kind.System || s.SystemCommands));
        if (s.Files) list.AddRange(_fileArr);
        // Recent entries whose key is already among the crawled files are left out, so one path
        // shows once.
        if (s.Recent) list.AddRange(_recent.Where(r => !_files.ContainsKey(r.Key)));
        // Bookmarks are kept by browser tag; any other tag always passes.
        list.AddRange(_bookmarks.Where(b => b.Tag switch
        {
            "Chrome" => s.Chrome, "Edge" => s.Edge, "Firefox" => s.Firefox, _ => true
        }));

        // Each item's learned order is read from the saved table once, here,
        // rather than once per search keystroke.
        var byKey = new Dictionary<string, Item>(list.Count, StringComparer.OrdinalIgnoreCase);
        lock (_usageLock)
        {
            foreach (var it in list)
            {
                // Uses and LastUsed are written onto the shared Item objects; items with no record
                // are reset to zero, which is how ClearUsage reaches them.
                if (_usage.TryGetValue(it.Key, out var u)) { it.Uses = u.Uses; it.LastUsed = u.Last; }
                else { it.Uses = 0; it.LastUsed = 0; }
                byKey.TryAdd(it.Key, it);
            }
        }
        // The lookup is published before the array; both are volatile and read by other threads
        // without a lock.
        _byKey = byKey;
        _all = list.ToArray();
        Status.Apps = s.Apps ? _apps.Length : 0;
        Status.Settings = s.SettingsPages ? _settings.Length : 0;
        Status.Files = (s.Files ? _fileArr.Length : 0) + (s.Recent ? _recent.Length : 0);
        // Counted from the final list, so bookmarks of a disabled browser are not included.
        Status.Bookmarks = list.Count(i => i.Kind == Kind.Bookmark);
        Status.Mine = _mine.Length;
        Status.Total = list.Count;
        Changed?.Invoke();
    }

    /// <summary>The entries made locally (commands, quick links, aliases and pins),
    /// which are small and change instantly. Kept apart from the crawled index so
    /// that adding one never has to wait for a crawl of the whole drive to finish.</summary>
    public void ReloadMine(bool snapshot = true)
    {
        // Starts from the built-in system commands, then adds quick links and custom commands with
        // Source mine and keys made from a prefix and their stored id.
        var list = Launcher.SystemCommands();
        foreach (var q in _db.QuickLinks())
        {
            // A target starting with http, in any case, counts as a web address and gets no icon
            // source; other targets have environment variables expanded so the icon comes from the
            // real path.
            var web = q.Target.StartsWith("http", StringComparison.OrdinalIgnoreCase);
            list.Add(new Item
            {
                Kind = Kind.QuickLink, Source = "mine", Key = "ql:" + q.Id,
                Name = q.Name, Target = q.Target, Args = q.Args,
                Sub = (q.Target + " " + q.Args).Trim(),
                IconRef = web ? "" : Environment.ExpandEnvironmentVariables(q.Target),
                Glyph = "\uE71B"
            });
        }
        // The {query} placeholder is removed for the plain entry; Query fills it in when words
        // follow the command name.
        var commands = _db.Commands();
        foreach (var c in commands)
            list.Add(new Item
            {
                Kind = Kind.Custom, Source = "mine", Key = "cmd:" + c.Id,
                Name = c.Name, Target = c.Program, Args = c.Args.Replace("{query}", "").Trim(),
                Sub = (c.Program + " " + c.Args).Trim(), Glyph = "\uE756"
            });
        _mine = list.Select(i => i.Prep()).ToArray();
        // Each is swapped in whole for readers on other threads.
        _cmds = commands;
        _web = _db.WebSearches();
        // Alias words are compared ordinally and case-sensitively, here and in Search.
        _aliases = _db.Aliases().ToDictionary(a => a.Word, StringComparer.Ordinal);
        _pins = _db.Pins();
        // Start passes false because LoadSaved will take the snapshot.
        if (snapshot && Running) Post(Snapshot);
    }

    // ---- learning their order ---------------------------------------------------

    private void LoadUsage()
    {
        // The tables are built outside the lock and swapped in together, so a reader never mixes
        // usage from one load with picks from another.
        var u = _db.LoadUsage();
        var p = new Dictionary<string, Dictionary<string, int>>();
        var l = new Dictionary<string, Dictionary<string, int>>();
        foreach (var (q, key, count) in _db.LoadPicks()) AddPick(p, l, q, key, count);
        lock (_usageLock) { _usage = u; _picks = p; _picksLonger = l; }
    }

    private static void AddPick(Dictionary<string, Dictionary<string, int>> picks,
        Dictionary<string, Dictionary<string, int>> longer, string query, string key, int count)
    {
        // Adds the count under the full query and under every shorter leading part of it, from one
        // character up. Example: opening K after typing "note" adds 1 to picks["note"][K] and to
        // longer["n"], longer["no"] and longer["not"] for K, so typing "no" later finds K among
        // picks made with longer words.
        if (!picks.TryGetValue(query, out var m)) picks[query] = m = new(StringComparer.OrdinalIgnoreCase);
        m[key] = m.GetValueOrDefault(key) + count;
        for (var i = 1; i < query.Length; i++)
        {
            var p = query[..i];
            if (!longer.TryGetValue(p, out var n)) longer[p] = n = new(StringComparer.OrdinalIgnoreCase);
            n[key] = n.GetValueOrDefault(key) + count;
        }
    }

    // ---- watching the file system -----------------------------------------------

    private void Watch(Settings s)
    {
        // Stop takes the same lock, so no watcher is added after Stop disposed them; the Running
        // check after disposal covers a refresh that ends just after Stop.
        lock (_watchers)
        {
            foreach (var w in _watchers) w.Dispose();
            _watchers.Clear();
            if (!Running) return;

            if (s.Files)
                foreach (var root in s.Folders.Select(f => Path.TrimEndingDirectorySeparator(f.Trim())).Where(f => f.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
                    Watch(root, "*", true, NotifyFilters.FileName | NotifyFilters.DirectoryName, e =>
                    {
                        // Null means the watcher reported an error, such as an overflowed buffer,
                        // so the whole root is queued for a rescan.
                        if (e == null) _changes.Enqueue(('X', root, "", root));
                        else if (e is RenamedEventArgs r) _changes.Enqueue(('R', r.FullPath, r.OldFullPath, root));
                        else _changes.Enqueue((e.ChangeType == WatcherChangeTypes.Deleted ? 'D' : 'C', e.FullPath, "", root));
                        // Every event resets one 700 ms timer, so the queue is applied once events
                        // pause.
                        Later("files", 700, ApplyFileChanges);
                    });

            // Only shortcut files directly in the Recent folder are watched; any change reloads
            // the whole recent list after 4 s of quiet.
            if (s.Recent)
                Watch(Environment.GetFolderPath(Environment.SpecialFolder.Recent), "*.lnk", false,
                    NotifyFilters.FileName | NotifyFilters.LastWrite, _ => Later("recent", 4000, RefreshRecent));

            if (s.Apps)
                foreach (var folder in Sources.AppFolders())
                    Watch(folder, "*", folder.Contains("Start Menu", StringComparison.OrdinalIgnoreCase),
                        NotifyFilters.FileName | NotifyFilters.DirectoryName, e =>
                        {
                            if (e == null || Path.GetExtension(e.FullPath).ToLowerInvariant() is ".lnk" or ".url" or ".appref-ms" or "")
                                Later("apps", 5000, RefreshApps);
                        });

            var books = new List<(string Dir, string File)>();
            // Each Chromium profile's Bookmarks file and each Firefox places.sqlite is watched in
            // its own folder; Chromium files reload 3 s after the last change, Firefox databases
            // after 30 s.
            if (s.Chrome) books.AddRange(Sources.ChromiumBookmarkFiles(Sources.ChromeDir).Select(f => (Path.GetDirectoryName(f)!, "Bookmarks")));
            if (s.Edge) books.AddRange(Sources.ChromiumBookmarkFiles(Sources.EdgeDir).Select(f => (Path.GetDirectoryName(f)!, "Bookmarks")));
            if (s.Firefox) books.AddRange(Sources.FirefoxPlaces().Select(f => (Path.GetDirectoryName(f)!, "places.sqlite")));
            foreach (var (dir, file) in books)
                Watch(dir, file, false, NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    _ => Later("bookmarks", file == "Bookmarks" ? 3000 : 30000, RefreshBookmarks));
        }
    }

    /// <summary>
    /// True while a delayed save of the file list is scheduled, so later change bursts do not
    /// schedule another.
    /// </summary>
    private bool _filesDirty;

    private void RefreshApps()
    {
        // This and the next two methods each reload one source in full, save it and publish a
        // snapshot; they run on the worker through Later.
        _apps = S.Apps ? Sources.Apps().Select(i => i.Prep()).ToArray() : Array.Empty<Item>();
        _db.SaveSource("apps", _apps);
        Snapshot();
    }

    private void RefreshBookmarks()
    {
        _bookmarks = Sources.Bookmarks(S).Select(i => i.Prep()).ToArray();
        _db.SaveSource("bookmarks", _bookmarks);
        Snapshot();
    }

    private void RefreshRecent()
    {
        _recent = S.Recent ? Sources.Recent(new Sources.Exclusions(S), 150).Select(i => i.Prep()).ToArray() : Array.Empty<Item>();
        _db.SaveSource("recent", _recent);
        Snapshot();
    }

    /// <summary>Applies the recorded file system changes to the in-memory list, so a
    /// burst of them costs one snapshot. After a watcher error its whole folder is
    /// read again.</summary>
    private void ApplyFileChanges()
    {
        // Exclusions and token are read once for the whole batch.
        var excl = new Sources.Exclusions(S);
        var stop = _stop.Token;
        var any = false;
        // Changes are applied in arrival order, so a create followed by a delete of the same path
        // ends removed.
        while (_changes.TryDequeue(out var c))
        {
            switch (c.Kind)
            {
                case 'C': Add(c.A, c.Root); break;
                case 'D': Remove(c.A); break;
                // The old path is removed, with everything under it if it was a folder, then the
                // new one is added and crawled if it is a folder.
                case 'R': Remove(c.B); Add(c.A, c.Root); break;
                case 'X':
                    // The root's entry and everything under it are dropped and the root is crawled
                    // again, so paths deleted while events were lost disappear.
                    Remove(c.Root);
                    var again = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
                    Sources.Crawl(c.Root, excl, again, stop);
                    foreach (var (k, v) in again) _files[k] = v.Prep();
                    any = true;
                    break;
            }
        }
        // Nothing changed in memory, so no snapshot and no save.
        if (!any) return;
        _fileArr = _files.Values.ToArray();
        Snapshot();
        // The save waits 30 s and writes whatever _fileArr holds then, so one disk write covers
        // many bursts.
        if (!_filesDirty) { _filesDirty = true; Later("save-files", 30000, () => { _filesDirty = false; _db.SaveSource("files", _fileArr); }); }

        void Remove(string path)
        {
            // A file entry is removed alone. A folder, or a path with no entry at all, also
            // removes each key that starts with the path plus a backslash: removing C:\a drops
            // C:\a\b.txt but not C:\ab.txt.
            var wasFolder = _files.Remove(path, out var it) && it.Kind == Kind.Folder;
            any |= it != null;
            if (it != null && !wasFolder) return;

            var prefix = path + "\\";
            var below = _files.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var k in below) _files.Remove(k);
            any |= below.Count > 0;
        }

        void Add(string path, string root)
        {
            try
            {
                // Reading attributes throws when the path is already gone or unreadable; the catch
                // below then skips this change.
                var attr = File.GetAttributes(path);
                // Hidden and system items are skipped, as are paths inside an excluded folder
                // under this root.
                if ((attr & (FileAttributes.Hidden | FileAttributes.System)) != 0 || excl.Inside(root, path)) return;
                var isFolder = (attr & FileAttributes.Directory) != 0;
                var name = Path.GetFileName(path.AsSpan());
                if (isFolder ? excl.Folder(name, path) : excl.Type(name)) return;
                // Once the dictionary holds Sources.MaxFiles entries nothing is added here, not
                // even a replacement for an existing path.
                if (_files.Count >= Sources.MaxFiles) return;
                _files[path] = Sources.FileItem(path, isFolder).Prep();
                any = true;
                // A new folder, such as one moved in, is crawled so its contents become searchable
                // too.
                if (isFolder)
                {
                    var more = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
                    Sources.Crawl(path, excl, more, stop);
                    foreach (var (k, v) in more) _files[k] = v.Prep();
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Remembers that something was opened, and under which typed words,
    /// so it ranks higher the next time.</summary>
    public void Used(Item it, string typed)
    {
        // Usage is kept in memory only when learning is on and the item is Learned; the use is
        // passed to RecordUse either way, together with the learn flag.
        var now = Fmt.Now;
        var learn = S.Learning;
        var q = new Matcher.Query(typed).Text;
        // Queries over 40 characters become empty, which makes AddPick skip them.
        if (q.Length > 40) q = "";
        if (learn && it.Learned)
        {
            lock (_usageLock)
            {
                var u = _usage.GetValueOrDefault(it.Key);
                _usage[it.Key] = (u.Uses + 1, now);
                if (q.Length > 0) AddPick(_picks, _picksLonger, q, it.Key, 1);
            }
            // Updates the object in the current snapshot at once, so the next search ranks it
            // higher without a new snapshot.
            if (_byKey.TryGetValue(it.Key, out var live)) { live.Uses++; live.LastUsed = now; }
        }
        // Written on the thread pool so opening an item never waits on the database; failures are
        // only logged.
        _ = Task.Run(() => { try { _db.RecordUse(it, q, now, learn); } catch (Exception ex) { Log.Write("Usage: " + ex.Message); } });
    }

    public void ClearUsage()
    {
        _db.ClearUsage();
        // The snapshot posted after this resets Uses and LastUsed on every item to zero.
        lock (_usageLock) { _usage = new(StringComparer.OrdinalIgnoreCase); _picks = new(); _picksLonger = new(); }
        if (Running) Post(Snapshot);
    }

    public bool IsPinned(string key) => _pins.Contains(key);

    public void TogglePin(Item it)
    {
        _db.SetPin(it.Key, !IsPinned(it.Key));
        // Pins are read back from the database after the change rather than edited in memory.
        _pins = _db.Pins();
    }

    public Item? Find(string key) => _byKey.GetValueOrDefault(key);
    public int Count => _all.Length;

    // ---- searching -----------------------------------------------------------

    /// <summary>Pinned entries first, then what was used most recently.</summary>
    public List<Item> Home(int max)
    {
        // The lookup is read once so the whole list comes from one snapshot; pinned keys missing
        // from it are skipped.
        var all = _byKey;
        var list = new List<Item>();
        foreach (var key in _pins)
            if (all.TryGetValue(key, out var it)) list.Add(it);

        if (S.Learning)
        {
            List<string> used;
            lock (_usageLock)
                used = _usage.OrderByDescending(u => u.Value.Last)
                             .Take(max + list.Count + 20).Select(u => u.Key).ToList();
            foreach (var key in used)
            {
                // The limit never falls below the pin count, so every pin shows and recent items
                // fill the remaining room. Example: max 8 with 3 pins adds up to 5 recent items.
                if (list.Count >= Math.Max(max, _pins.Count)) break;
                if (all.TryGetValue(key, out var it) && !list.Contains(it)) list.Add(it);
            }
        }
        return list;
    }

    /// <summary>
    /// Added to each match score, so at equal match quality quick links and commands rank above
    /// apps, apps above windows, and so on down; other kinds get 0, or 20 when their source is
    /// recent.
    /// </summary>
    private static int KindWeight(Item it) => it.Kind switch
    {
        Kind.QuickLink or Kind.Custom => 70,
        Kind.App => 60,
        Kind.Window => 50,
        Kind.System => 45,
        Kind.Setting => 30,
        Kind.Folder => 15,
        Kind.Bookmark => 10,
        _ => it.Source == "recent" ? 20 : 0
    };

    public List<(Item It, int Score)> Search(string typed, IReadOnlyList<Item> windows)
    {
        var q = new Matcher.Query(typed);
        var hits = new List<(Item It, int Score)>(256);
        if (q.Text.Length == 0) return hits;           // home screen, handled by Home()

        var all = _all;
        var learn = S.Learning;
        var now = Fmt.Now;
        Dictionary<string, int>? exact;
        Dictionary<string, int>? longer;
        List<(Dictionary<string, int> Picks, int Len)> shorter;
        // Copies are made under the lock, so scoring, possibly on several threads, reads them
        // without locking while Used keeps adding picks.
        lock (_usageLock)
        {
            _picks.TryGetValue(q.Text, out exact);
            _picksLonger.TryGetValue(q.Text, out longer);
            shorter = new();
            // Prefixes are collected longest first, down to two characters; Score takes the first
            // that holds the item, so the longest matching prefix wins.
            for (var n = q.Text.Length - 1; n >= 2; n--)
                if (_picks.TryGetValue(q.Text[..n], out var m)) shorter.Add((m, n));
            exact = exact == null ? null : new(exact, StringComparer.OrdinalIgnoreCase);
            longer = longer == null ? null : new(longer, StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < shorter.Count; i++) shorter[i] = (new(shorter[i].Picks, StringComparer.OrdinalIgnoreCase), shorter[i].Len);
        }
        var anyPicks = learn && (exact != null || longer != null || shorter.Count > 0);

        // Two passes: the exact pass decides whether anything here is good enough to
        // trust. Only when it finds nothing strong do we spend the typo allowance.
        int strong = 0;
        int Score(Item it, bool typos)
        {
            // Zero means no match. Otherwise the kind weight is added, then with learning on a use
            // bonus capped at 140, a recency bonus of up to 90 that falls off exponentially with
            // age, and one pick bonus. Example: 3 uses give 35 times log2 of 4, that is 70, and
            // use at this very moment adds 90.
            var s = Matcher.Score(q, it, typos);
            if (s == 0) return 0;
            // Interlocked because in the parallel branch Score runs on several threads at once.
            if (s >= Matcher.Strong) Interlocked.Increment(ref strong);
            s += KindWeight(it);
            if (!learn) return s;
            if (it.Uses > 0)
            {
                s += Math.Min(140, (int)(35 * Math.Log2(1 + it.Uses)));
                s += (int)(90 * Math.Exp(-(now - it.LastUsed) / 864000.0));
            }
            if (anyPicks)
            {
                // With 2 exact picks the bonus is 1500 plus 300. A shorter prefix scales by how
                // much of the query it covers: typing "note" with 1 pick under "no" adds 250 times
                // 2 over 4, that is 125, plus 40.
                if (exact != null && exact.TryGetValue(it.Key, out var pe)) s += 1500 + 150 * Math.Min(pe, 6);
                else if (longer != null && longer.TryGetValue(it.Key, out var pl)) s += 350 + 60 * Math.Min(pl, 5);
                else
                    foreach (var (picks, len) in shorter)
                        if (picks.TryGetValue(it.Key, out var p)) { s += 250 * len / q.Text.Length + 40 * Math.Min(p, 5); break; }
            }
            return s;
        }
        void Pass(bool typos)
        {
            hits.Clear();
            strong = 0;
            void Add(List<(Item It, int Score)> list, ref int floor, Item it, int s)
            {
                if (s <= floor) return;
                list.Add((it, s));
                if (list.Count < 384) return;
                // Only the best hundred can ever be shown; the rest is discarded as it
                // is made instead of being sorted with everything else. The floor rises
                // as the list fills, so a weak item is refused by one comparison.
                list.Sort((a, b) => b.Score.CompareTo(a.Score));
                // Example: at 384 entries the list is sorted, cut to its best 96, and the floor
                // becomes the 96th score, so a later item must beat it to enter.
                list.RemoveRange(96, list.Count - 96);
                floor = list[^1].Score;
            }

            // Small indexes stay on the calling thread; spreading the work across cores
            // costs more than it saves below a few thousand entries.
            if (all.Length < 6000)
            {
                var floor = 0;
                foreach (var it in all) { var s = Score(it, typos); if (s > 0) Add(hits, ref floor, it, s); }
            }
            else
            {
                // Two to eight slices of equal size, rounded up; with 10000 entries and 4 slices
                // each scores 2500, and the last stops at the array's end. Each slice keeps its
                // own list and floor, merged after all finish.
                var n = Math.Clamp(Environment.ProcessorCount, 2, 8);
                var size = (all.Length + n - 1) / n;
                var found = new List<(Item It, int Score)>[n];
                Parallel.For(0, n, p =>
                {
                    var local = new List<(Item It, int Score)>(384);
                    var floor = 0;
                    for (var i = p * size; i < Math.Min(all.Length, (p + 1) * size); i++)
                    {
                        var s = Score(all[i], typos);
                        if (s > 0) Add(local, ref floor, all[i], s);
                    }
                    found[p] = local;
                });
                foreach (var c in found) hits.AddRange(c);
            }

            // Open windows are scored in both passes, outside the index, and are never trimmed.
            if (S.Windows)
                foreach (var w in windows)
                {
                    var s = Score(w, typos);
                    if (s > 0) hits.Add((w, s));
                }
        }

        // The second pass rescans with typos allowed and replaces the first pass's hits, only when
        // fewer than six strong matches turned up and at least four characters were typed.
        Pass(typos: false);
        if (strong < 6 && q.Text.Length >= 4) Pass(typos: true);

        // An alias is the direct route to one specific thing, so it is worth seeing
        // even when the rest of the index would rank it below other matches.
        var aliases = _aliases;
        if (aliases.Count > 0)
        {
            var byKey = _byKey;
            foreach (var a in aliases.Values)
            {
                // An exact alias word adds 6000, a word that only starts with the query adds 1000;
                // an alias whose target is not in the current index is skipped, and a target the
                // passes missed is added with its bonus plus 500.
                var bonus = a.Word == q.Text ? 6000 : a.Word.StartsWith(q.Text, StringComparison.Ordinal) ? 1000 : 0;
                if (bonus == 0 || !byKey.TryGetValue(a.Key, out var target)) continue;
                var at = hits.FindIndex(h => ReferenceEquals(h.It, target));
                if (at >= 0) hits[at] = (target, hits[at].Score + bonus);
                else hits.Add((target, bonus + 500));
            }
        }

        // Highest score first; ties go to the shorter name, then to ordinal order of the
        // lower-case name, so equal results keep one order between keystrokes.
        hits.Sort((a, b) => b.Score == a.Score
            ? (a.It.Name.Length == b.It.Name.Length ? string.CompareOrdinal(a.It.Lower, b.It.Lower) : a.It.Name.Length.CompareTo(b.It.Name.Length))
            : b.Score.CompareTo(a.Score));
        return hits;
    }

    /// <summary>A whole query, including the things that are not searches of the index.</summary>
    public List<Item> Query(string raw, IReadOnlyList<Item> windows, int limit = 40)
    {
        var q = raw.Trim();
        // An empty query shows the home list instead.
        if (q.Length == 0) return Home(S.MaxResults);

        var s = S;
        // A leading > makes the rest a command line to run and skips everything else; with nothing
        // after it the single entry is marked Refused.
        if (q[0] == '>')
        {
            var cmd = q[1..].Trim();
            return new List<Item> { new() { Kind = Kind.Run, Name = cmd.Length > 0 ? cmd : "Type a command to run",
                Sub = "Run this command line  ·  Ctrl+Shift+Enter runs it as administrator",
                Target = cmd, Glyph = "\uE756", Refused = cmd.Length == 0 } };
        }

        var closing = Launcher.CloseRequest(q);
        // A close request that matches at least one window returns only those; otherwise the query
        // is handled normally.
        if (closing != null)
        {
            var closed = Launcher.CloseCandidates(closing.Value.Verb, closing.Value.Name, windows);
            if (closed.Count > 0) return closed;
        }

        var results = new List<Item>();

        // A unit conversion is tried only when calculator evaluation fails, so at most one of them
        // is shown.
        if (s.Calculator && Calc.TryEval(q) is { } value)
            results.Add(new Item { Kind = Kind.Calc, Name = "= " + Calc.Format(value, true), Sub = "Enter copies the answer", Target = Calc.Format(value, false), Glyph = "\uE8EF" });
        else if (s.Calculator && Units.TryConvert(q) is { } conv)
            results.Add(new Item { Kind = Kind.Unit, Name = conv.Line, Sub = "Enter copies the answer", Target = Calc.Format(conv.Value, false), Glyph = "\uE8EF" });

        // A keyword followed by words searches the web with them, and a custom
        // command's name followed by words runs that command with them.
        var space = q.IndexOf(' ');
        if (space > 0)
        {
            var word = q[..space];
            var words = q[(space + 1)..].Trim();
            if (words.Length > 0)
            {
                // Only the first word is checked as a web keyword, and only when words follow it.
                if (s.WebSearches && _web.FirstOrDefault(w => w.Keyword.Equals(word, StringComparison.OrdinalIgnoreCase)) is { } ws)
                    results.Add(WebItem(ws, words));

                // Every command whose name plus a space starts the query matches, so names may
                // contain spaces. {query} in the arguments is replaced by the words; without it
                // they are appended. Example: a command "go" with arguments "-x" and query "go
                // home" gets "-x home".
                foreach (var c in _cmds)
                    if (q.StartsWith(c.Name + " ", StringComparison.OrdinalIgnoreCase))
                    {
                        var t = q[(c.Name.Length + 1)..].Trim();
                        var args = c.Args.Contains("{query}") ? c.Args.Replace("{query}", t) : (c.Args + " " + t).Trim();
                        results.Add(new Item
                        {
                            Kind = Kind.Custom, Key = "cmd:" + c.Id, Name = c.Name + " " + t,
                            Sub = (c.Program + " " + args).Trim(), Target = c.Program, Args = args, Glyph = "\uE756"
                        });
                    }
            }
        }

        if (Launcher.AsUrl(q) is { } url)
            results.Add(new Item { Kind = Kind.Url, Name = url, Sub = "Open this address in the default browser", Target = url, Glyph = "\uE774" });

        if (Launcher.LooksLikePath(q))
            results.AddRange(Launcher.PathItems(q));

        var hits = Search(q, windows);
        var list = new List<Item>(Math.Min(limit, results.Count + hits.Count + 1));
        // Special results come first and are cut to the limit themselves; index hits fill the
        // remaining room.
        list.AddRange(results.Take(limit));
        foreach (var (it, _) in hits)
        {
            if (list.Count >= limit) break;
            // A hit with the same key as a special result is skipped, so a command run with words
            // does not also show as the plain command.
            if (results.Count > 0 && it.Key.Length > 0 && results.Any(t => t.Key == it.Key)) continue;
            list.Add(it);
        }

        // The first web search is offered last when there is room and no special result already
        // opens an address, runs something or searches the web.
        if (s.WebSearches && s.WebFallback && _web.Count > 0 && list.Count < limit
            && !results.Any(t => t.Kind is Kind.Url or Kind.Web or Kind.Run or Kind.Custom))
            list.Add(WebItem(_web[0], q));

        return list;
    }

    private static Item WebItem(WebSearch w, string words) => new()
    {
        Kind = Kind.Web, Name = $"Search {w.Name} for “{words}”", Sub = "Opens in the default browser",
        Glyph = "\uE721", Target = w.Url.Replace("{query}", Uri.EscapeDataString(words))
    };

    private void Watch(string folder, string filter, bool deep, NotifyFilters what, Action<FileSystemEventArgs?> on)
    {
        // A folder that doesn't exist is skipped silently; any other setup failure is logged and
        // that watcher is left out. Deep watchers get a larger buffer, since a whole tree reports
        // more events than one folder.
        try
        {
            if (!Directory.Exists(folder)) return;
            var w = new FileSystemWatcher(folder, filter)
            {
                IncludeSubdirectories = deep, NotifyFilter = what,
                InternalBufferSize = deep ? 65536 : 8192
            };
            w.Created += (_, e) => on(e);
            w.Deleted += (_, e) => on(e);
            w.Renamed += (_, e) => on(e);
            // Changed events are wired only when last-write changes are asked for, as the recent
            // and bookmark watchers do.
            if ((what & NotifyFilters.LastWrite) != 0) w.Changed += (_, e) => on(e);
            // Errors call the handler with null, which each caller treats as needing a full reload
            // of what it watches.
            w.Error += (_, _) => on(null);
            w.EnableRaisingEvents = true;
            // Called only from Watch(Settings), which holds the watcher lock.
            _watchers.Add(w);
        }
        catch (Exception ex) { Log.Write("Watch: " + ex.Message); }
    }
}
