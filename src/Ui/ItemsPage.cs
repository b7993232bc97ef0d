using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Summon.Core;

namespace Summon.Ui;

/// <summary>What the user made: aliases, quick links, custom commands and web searches, and their export file.</summary>
public sealed class ItemsPage : PageBase
{
    public override string Title => "Your items";

    private readonly StackPanel _body = new();
    // Kept across Build, so an import's count is still shown on the rebuilt page.
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Good);

    public ItemsPage() => Content = _body;
    public override void Shown() => Build();

    /// <summary>The export button; the trial-ended screen shows this same one.</summary>
    public static Button ExportButton(TextBlock note) => Kit.Btn("Export my items…", () =>
    {
        var dlg = new SaveFileDialog { FileName = "Summon export.json", Filter = "Summon export (*.json)|*.json" };
        if (dlg.ShowDialog() == true) Say(note, $"{App.Data.WriteExport(dlg.FileName)} entries written.");
    });

    /// <summary>A confirmation in green, a refusal in red.</summary>
    private static void Say(TextBlock note, string text, bool problem = false)
    {
        note.Foreground = problem ? Kit.Bad : Kit.Good;
        Kit.Say(note, text);
    }

    /// <summary>The bar finds a new entry at once, and the lists show it.</summary>
    private void Changed()
    {
        App.Index.ReloadMine();
        Build();
    }

    private void Build()
    {
        var db = App.Data;
        Form.Clear(_body);

        static string? Empty(TextBox box, string what) => box.Text.Trim() == "" ? $"Type a {what} first; nothing was saved." : null;
        // A refused entry is only said: nothing is saved and the boxes keep what was typed.
        UIElement Add(TextBlock note, Func<string?> problem, Action save) => Kit.Line2(Kit.Btn("Add", () =>
        {
            if (problem() is { } why) Say(note, why, true);
            else { save(); Changed(); }
        }), note);
        Grid Rows<T>(IEnumerable<T> all, Func<T, string[]> columns, Action<T> remove, string empty, params double[] weights)
            => Form.List(weights, all.Select(x => (columns(x), "Remove", (Action)(() => { remove(x); Changed(); }))), empty);

        var (qName, qTarget, qArgs, qNote) = (Kit.Box(), Kit.Box(), Kit.Box(), Kit.T("", 12.5));
        var (cName, cProgram, cArgs, cNote) = (Kit.Box(), Kit.Box(), Kit.Box(), Kit.T("", 12.5));
        var (wKeyword, wName, wUrl, wNote) = (Kit.Box(), Kit.Box(), Kit.Box(), Kit.T("", 12.5));

        _body.Children.Add(Kit.Stack(24,
            Kit.Titled("Aliases", Kit.Stack(10,
                Rows(db.Aliases(), a => [a.Word, a.Name], a => db.RemoveAlias(a.Word), "No aliases yet.", 1, 2),
                Form.Help("To give something an alias, find it in the bar and choose \"Give it an alias…\" from its actions."))),
            Kit.Titled("Quick links", Kit.Stack(10,
                Rows(db.QuickLinks(), q => [q.Name, (q.Target + " " + q.Args).Trim()], q => db.RemoveQuickLink(q.Id), "No quick links yet.", 1, 2),
                Kit.Row(14, [1, 2, 1],
                    Kit.Field("Name", qName, "What you type in the bar"),
                    Kit.Field("Target", qTarget, "A path or a web address"),
                    Kit.Field("Arguments", qArgs, "Optional")),
                Add(qNote, () => Empty(qName, "name") ?? Empty(qTarget, "target"),
                    () => db.SaveQuickLink(new QuickLink { Name = qName.Text.Trim(), Target = qTarget.Text.Trim(), Args = qArgs.Text.Trim() })))),
            Kit.Titled("Custom commands", Kit.Stack(10,
                Rows(db.Commands(), c => [c.Name, (c.Program + " " + c.Args).Trim()], c => db.RemoveCommand(c.Id), "No custom commands yet.", 1, 2),
                Kit.Row(14, [1, 2, 1],
                    Kit.Field("Name", cName, "What you type in the bar"),
                    Kit.Field("Program", cProgram, "The program to run"),
                    Kit.Field("Arguments", cArgs, "{query} stands for the words typed after the name")),
                Add(cNote, () => Empty(cName, "name") ?? Empty(cProgram, "program"),
                    () => db.SaveCommand(new CustomCommand { Name = cName.Text.Trim(), Program = cProgram.Text.Trim(), Args = cArgs.Text.Trim() })))),
            Kit.Titled("Web searches", Kit.Stack(10,
                Rows(db.WebSearches(), w => [w.Keyword, w.Name, w.Url], w => db.RemoveWebSearch(w.Keyword), "No web searches yet.", 1, 1, 3),
                Kit.Row(14, [1, 1, 3],
                    Kit.Field("Keyword", wKeyword, "Typed before the search words"),
                    Kit.Field("Name", wName, "Shown in the bar"),
                    Kit.Field("Address", wUrl, "{query} stands for the search words")),
                // The same rule as Db.Import: an address without {query} could not carry the typed words.
                Add(wNote, () => Empty(wKeyword, "keyword") ?? (wUrl.Text.Contains("{query}") ? null : "The address needs {query} where the search words go; nothing was saved."),
                    () => db.SaveWebSearch(new WebSearch { Keyword = wKeyword.Text.Trim(), Name = wName.Text.Trim(), Url = wUrl.Text.Trim() })))),
            Kit.Titled("Export and import", Kit.Stack(10,
                Kit.Line2(ExportButton(_note), Kit.Btn("Import…", Import, true), _note),
                Form.Help("An export file holds your aliases, quick links, custom commands and web searches. Importing one " +
                    "adds its entries to yours; an entry with the same name or keyword takes the place of yours.")))));
    }

    private void Import()
    {
        var dlg = new OpenFileDialog { Filter = "Summon export (*.json)|*.json" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var n = App.Data.Import(dlg.FileName);
            Changed();
            Say(_note, $"{n} entries applied.");
        }
        // Both are thrown before anything is written.
        catch (Exception e) when (e is InvalidDataException or JsonException)
        {
            Say(_note, "That file is not a Summon export, so nothing changed.", true);
        }
    }
}
