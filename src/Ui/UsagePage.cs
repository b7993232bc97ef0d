/*
 * Shows launch statistics and a learning switch. PageBase.Shown calls Build, which clears _body
 * and rebuilds the whole page from App.Data and the settings on App.Index, so the figures are
 * current each time the page opens. Build runs again after usage is cleared, so the emptied
 * figures appear at once. The switch writes into the shared settings object and hands it to
 * App.Apply.
 */
using System.Windows;
using System.Windows.Controls;
using Summon.Core;

namespace Summon.Ui;

/// <summary>What Summon has learned from the launches, and the switch and button to stop or forget it.</summary>
public sealed class UsagePage : PageBase
{
    public override string Title => "Usage";

    private readonly StackPanel _body = new();

    public UsagePage() => Content = _body;
    public override void Shown() => Build();

    private void Build()
    {
        var s = App.Index.S;
        var db = App.Data;
        Form.Clear(_body);

        var count = db.LaunchCount();
        // The cutoff is Fmt.Now minus 604800 seconds, which is seven days counted in seconds.
        var week = db.LaunchCount(Fmt.Now - 7 * 86400);
        // Saved time is the launch total times the per-launch seconds setting. For example, 300
        // launches at 12 seconds give 3600 seconds, shown as "1 hours"; 200 launches give 2400
        // seconds, shown as "40 minutes".
        var saved = TimeSpan.FromSeconds(count * s.SecondsSaved);
        var figures = count == 0 ? "Nothing opened from the bar yet." :
            $"{count:N0} launches since {Fmt.When(db.FirstLaunch())}  ·  {week:N0} in the last 7 days  ·  about " +
            (saved.TotalHours >= 1 ? $"{saved.TotalHours:0.#} hours" : $"{saved.TotalMinutes:0} minutes") + " saved";

        var days = new Table(("Day", 2, false), ("Launches", 1, true));
        // This gives one row for each of the last 14 days, oldest first, and days without a launch
        // appear as zero.
        days.SetRows(db.LaunchesPerDay(14).Select(d => new[] { d.Day.ToString("ddd d MMM"), d.Count.ToString("N0") }).ToList());
        var top = new Table(("Name", 3, false), ("Kind", 1, false), ("Uses", 1, true), ("Last used", 2, false));
        top.SetRows(db.TopUsed(10).Select(t => new[] { t.Name, Item.Label(t.Kind), t.Uses.ToString("N0"), Fmt.When(t.Last) }).ToList());
        var kinds = new Table(("Kind", 2, false), ("Launches", 1, true));
        kinds.SetRows(db.LaunchesByKind().Select(k => new[] { Item.Label(k.Kind), k.Count.ToString("N0") }).ToList());

        _body.Children.Add(Kit.Stack(24,
            Kit.Titled("Learning", Kit.Stack(10,
                Form.Check("Learn from what I open", s.Learning, on => { s.Learning = on; App.Apply(s); }),
                Form.Help("Summon ranks what you open often higher, and remembers which result you chose for what you typed. " +
                    "Launches are counted either way."))),
            Kit.Titled("Launches", Kit.T(figures, 13, wrap: true)),
            Kit.Titled("The last 14 days", days),
            Kit.Titled("Most used", top),
            Kit.Titled("Launches by kind", kinds),
            Kit.Line2(Kit.Btn("Clear what Summon has learned", () =>
            {
                var sure = MessageBox.Show(
                    Window.GetWindow(this)!,
                    "Forget every launch, use count and learned choice? Your own items stay.",
                    "Summon",
                    MessageBoxButton.OKCancel);
                // Any answer but OK, including closing the box, leaves usage untouched.
                if (sure != MessageBoxResult.OK) return;
                App.Index.ClearUsage();
                Build();
            }, true))));
    }
}
