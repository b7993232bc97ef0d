namespace Summon.Core;

/// <summary>
/// What a row is. Stored as a byte in the database, so members keep their places; every kind up to
/// Custom is learned from use (see <see cref="Item.Learned"/>).
/// </summary>
public enum Kind : byte
{
    App, Setting, File, Folder, Bookmark, Window, System, QuickLink, Custom,
    Web, Calc, Unit, Url, Path, Run, Close,
    /// <summary>A row of the bar's action menu or confirm prompt.</summary>
    Action,
}
