/*
 * Loads 48-pixel icons for items on one background STA thread and caches them under shared keys.
 * Load queues a request; the worker checks the cache, fetches on a miss, stores even a null result
 * and posts the callback to the application dispatcher, so results arrive on the UI thread. TryGet
 * lets a caller use a cached icon at once instead of queueing. Fetching tries the shell image
 * factory, falls back to SHGetFileInfo, and for .lnk files first tries the shortcut's own icon,
 * its .ico file or its target. Clear empties the cache, and the worker also empties it once it
 * passes 3000 entries.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Summon.Core;
using static Summon.Core.Native;

namespace Summon.Ui;

public static class Icons
{
    /// <summary>
    /// Case-insensitive keys let paths differing only in case share an entry; a stored null marks a
    /// fetch that failed, so TryGet can return true with a null icon.
    /// </summary>
    static readonly ConcurrentDictionary<string, ImageSource> Cache = new(StringComparer.OrdinalIgnoreCase);
    static readonly BlockingCollection<(string Key, string Ref, Action<ImageSource?> Done)> Queue = new();
    static Thread? _thread;
    // Extensions whose files carry their own icon rather than the one of their file type
    static readonly HashSet<string> OwnIcon = new(StringComparer.OrdinalIgnoreCase)
        { ".exe", ".lnk", ".ico", ".url", ".appref-ms", ".msi", ".scr", ".cur", ".ani", ".msc", ".cpl" };
    // Most rows share the icon of their file type, so they share one entry
    static string KeyOf(Item it) => it.IconRef.Length == 0
        ? ""
        : it.Kind == Kind.Folder && it.Source != "path" ? "folder:"
        : it.Kind == Kind.File && Path.GetExtension(it.IconRef) is { Length: > 0 } x && !OwnIcon.Contains(x) ? "ext:" + x
        : it.IconRef;

    public static bool Has(Item it) => it.IconRef.Length > 0;
    /// <summary>
    /// Through KeyOf, "C:\docs\a.pdf" maps to "ext:.pdf", a folder not from the "path" source to
    /// "folder:", an .exe to its own path, and an empty IconRef to "".
    /// </summary>
    public static bool TryGet(Item it, out ImageSource? icon) => Cache.TryGetValue(KeyOf(it), out icon);

    public static void Load(Item it, Action<ImageSource?> done)
    {
        var key = KeyOf(it);
        // Items with no icon reference are dropped without ever calling done.
        if (key.Length == 0) return;
        // STA because fetching uses shell COM objects; below-normal priority so icon work yields
        // to the UI.
        if (_thread is null) { _thread = new Thread(Work) { IsBackground = true, Name = "Summon icons", Priority = ThreadPriority.BelowNormal }; _thread.SetApartmentState(ApartmentState.STA); _thread.Start(); }
        Queue.Add((key, it.IconRef, done));
    }

    public static void Clear() => Cache.Clear();

    static void Work()
    {
        // Blocks while the queue is empty and handles requests one at a time in order.
        foreach (var (key, path, done) in Queue.GetConsumingEnumerable())
        {
            // Duplicate requests queued before the first was served hit the cache here, yet each
            // callback is still called.
            if (!Cache.TryGetValue(key, out var icon))
            {
                // Any failure becomes null, and that null is cached, so the item is not retried
                // until the cache is cleared.
                try { icon = Fetch(path, key == "folder:"); } catch { icon = null; }
                // Bounds memory by wiping everything rather than evicting single entries.
                if (Cache.Count > 3000) Cache.Clear();
                Cache[key] = icon;
            }
            // With no running Application the callback is never called.
            Application.Current?.Dispatcher.BeginInvoke(() => done(icon));
        }
    }

    static ImageSource? Fetch(string path, bool folder)
    {
        if (path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
        {
            var (target, _, icon) = Sources.ReadLnk(path);
            // A non-.ico icon location usually names a resource inside a module, so the shortcut's
            // own index is extracted; an .ico file goes to the shell directly below.
            if (icon.Length > 0 && File.Exists(icon) && !icon.EndsWith(".ico", StringComparison.OrdinalIgnoreCase) && FromLnkIcon(path) is { } own) return own;
            if (icon.EndsWith(".ico", StringComparison.OrdinalIgnoreCase) && File.Exists(icon) && FromShell(icon) is { } i) return i;
            if (target.Length > 0 && (File.Exists(target) || Directory.Exists(target)) && FromShell(target) is { } t) return t;
        }
        // The fallback works from the name's type and file attributes only, so it can still yield
        // an icon when the shell cannot parse the path.
        return FromShell(path) ?? FromFileInfo(path, folder);
    }

    // The icon the .lnk carries itself
    static ImageSource? FromLnkIcon(string lnk)
    {
        IShellLinkW? link = null;
        try
        {
            // The shell link object is filled from the .lnk file through IPersistFile before its
            // icon location is read.
            link = (IShellLinkW)new ShellLink();
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Load(lnk, 0);
            var buf = new System.Text.StringBuilder(1024);
            link.GetIconLocation(buf, buf.Capacity, out var index);
            // Expands variables such as %SystemRoot% that icon locations often hold.
            var src = Environment.ExpandEnvironmentVariables(buf.ToString());
            var large = new IntPtr[1];
            // Asks for one large icon at the stored index and none of the small ones.
            if (ExtractIconEx(src, index, large, null, 1) == 0 || large[0] == IntPtr.Zero) return null;
            // Frozen so the bitmap can be handed across to the UI thread; the icon handle is
            // destroyed once copied.
            try { var bmp = Imaging.CreateBitmapSourceFromHIcon(large[0], Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()); bmp.Freeze(); return bmp; }
            finally { DestroyIcon(large[0]); }
        }
        catch { return null; }
        finally { if (link is not null) Marshal.ReleaseComObject(link); }
    }

    const int Px = 48;

    static ImageSource? FromShell(string path)
    {
        var iid = typeof(IShellItemImageFactory).GUID;
        if (SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out var o) != 0) return null;
        var factory = (IShellItemImageFactory)o;
        try
        {
            // A failing HRESULT or a null bitmap handle both yield null, leaving FromFileInfo to
            // try.
            if (factory.GetImage(new SIZE { cx = Px, cy = Px }, 0x4, out var hbm) != 0 || hbm == IntPtr.Zero) return null;
            // The pixels are copied out before the bitmap handle is deleted.
            try { return FromBitmap(hbm); }
            finally { DeleteObject(hbm); }
        }
        finally { Marshal.ReleaseComObject(factory); }
    }

    static ImageSource? FromBitmap(IntPtr hbm)
    {
        DIBSECTION dib = default;
        // Only 32-bit DIB sections with readable bits are used; anything else returns null.
        if (GetObject(hbm, Marshal.SizeOf<DIBSECTION>(), ref dib) == 0 || dib.dsBm.bmBits == IntPtr.Zero || dib.dsBm.bmBitsPixel != 32) return null;
        var w = dib.dsBm.bmWidth;
        var h = dib.dsBm.bmHeight;
        // Four bytes per pixel keep 32-bit rows free of padding, so stride is exactly w * 4.
        var stride = w * 4;
        var px = new byte[stride * h];
        Marshal.Copy(dib.dsBm.bmBits, px, 0, px.Length);
        // A positive biHeight marks a bottom-up bitmap; rows are swapped into top-down order, 0
        // with 47 through 23 with 24 when h is 48, an odd middle row staying put.
        if (dib.dsBmih.biHeight > 0)
        {
            var tmp = new byte[stride];
            for (var y = 0; y < h / 2; y++)
            {
                Buffer.BlockCopy(px, y * stride, tmp, 0, stride);
                Buffer.BlockCopy(px, (h - 1 - y) * stride, px, y * stride, stride);
                Buffer.BlockCopy(tmp, 0, px, (h - 1 - y) * stride, stride);
            }
        }
        // A bitmap with no alpha channel has the alpha set to zero, which would print an invisible icon
        var opaque = false;
        // Checks the alpha byte at offset 3 of each four-byte pixel and stops at the first
        // non-zero one.
        for (var i = 3; i < px.Length && !opaque; i += 4) opaque = px[i] != 0;
        if (!opaque) for (var i = 3; i < px.Length; i += 4) px[i] = 255;
        // At 96 DPI the 48-pixel bitmap measures 48 device-independent units.
        var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Pbgra32, null, px, stride);
        bmp.Freeze();
        return bmp;
    }

    static ImageSource? FromFileInfo(string path, bool folder)
    {
        SHFILEINFO fi = default;
        // USEFILEATTRIBUTES lets the icon come from the name and the given attribute without
        // touching the disk, with folders asking as a directory.
        if (SHGetFileInfo(path, folder ? (uint)FILE.DIRECTORY : (uint)FILE.NORMAL,
            ref fi, Marshal.SizeOf(fi), (uint)(SHGFI.ICON | SHGFI.LARGEICON | SHGFI.USEFILEATTRIBUTES)) == IntPtr.Zero || fi.hIcon == IntPtr.Zero) return null;
        // The HICON is destroyed after conversion since the frozen bitmap holds its own copy.
        try { var bmp = Imaging.CreateBitmapSourceFromHIcon(fi.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()); bmp.Freeze(); return bmp; }
        finally { DestroyIcon(fi.hIcon); }
    }
}
