using System.Windows;
using System.Windows.Controls;

namespace Summon.Ui;

/// <summary>
/// The widgets a settings page uses: two-column lists of commands, the same row layout everywhere,
/// and freeing those lists again so an open form does not keep objects bound to a store forever.
/// </summary>
internal static class Form
{
    /// <summary>A grid with equal columns and one row of labels and actions per entry.</summary>
    public static Grid List(double[] weights, IEnumerable<(string[] Columns, string Action, Action Run)> rows, string empty)
    {
        var grid = new Grid();
        // Each weight becomes a star column sized in proportion, so weights {2, 1} make the first
        // column twice the second; an extra auto column holds the action.
        foreach (var w in weights) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        int r = 0;
        foreach (var (columns, action, run) in rows)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Labels beyond the number of weights are dropped, and rows with fewer labels leave
            // their cells empty.
            for (int c = 0; c < columns.Length && c < weights.Length; c++)
            {
                var t = Kit.T(columns[c], 12.5, c == 0 ? Kit.Fg : Kit.Dim);
                t.Margin = new Thickness(c == 0 ? 0 : 10, 5, 0, 5);
                t.ToolTip = columns[c];  // long commands and paths run past the column's width
                Grid.SetRow(t, r);
                Grid.SetColumn(t, c);
                grid.Children.Add(t);
            }
            var btn = Kit.Link(action, run, 12.5);
            btn.Margin = new Thickness(14, 5, 0, 5);
            Grid.SetRow(btn, r);
            // The action always sits in the auto column at index weights.Length.
            Grid.SetColumn(btn, weights.Length);
            grid.Children.Add(btn);
            r++;
        }

        // With no rows, the empty text goes in row 0 and spans every column, including the action
        // column.
        if (r == 0)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var t = Kit.T(empty, 12.5, Kit.Faint, wrap: true);
            Grid.SetColumnSpan(t, weights.Length + 1);
            grid.Children.Add(t);
        }
        return grid;
    }

    /// <summary>Drops children of a form so the controls in it detach from things they are bound to.</summary>
    public static void Clear(Panel panel)
    {
        // The children are detached before the panel itself is cleared, so nested controls are
        // released too.
        foreach (var child in panel.Children) Loosen(child);
        panel.Children.Clear();
    }

    /// <summary>
    /// WPF will not give one element two parents, so the elements a form edits would otherwise stay
    /// bound to its store for as long as anything references them.
    /// </summary>
    private static void Loosen(object node)
    {
        switch (node)
        {
            // Depth first: each child's subtree is emptied before the child is removed from its
            // parent.
            case Panel p:
                foreach (var child in p.Children) Loosen(child);
                p.Children.Clear();
                break;
            case Decorator d when d.Child is not null:
                Loosen(d.Child);
                d.Child = null;
                break;
            // Only UIElement content is walked; other kinds of content are left in place.
            case ContentControl { Content: UIElement c } cc:
                Loosen(c);
                cc.Content = null;
                break;
        }
    }

    /// <summary>A checkbox wired to a callback, the way each page uses them.</summary>
    public static CheckBox Check(string text, bool on, Action<bool> changed)
    {
        var box = Kit.Check(text);
        box.IsChecked = on;
        box.Margin = new Thickness(0, 3, 18, 3);
        // Click fires only on user clicks, so setting IsChecked above does not call changed; an
        // indeterminate box counts as false.
        box.Click += (_, _) => changed(box.IsChecked == true);
        return box;
    }

    /// <summary>A grey note under a control, for the settings a person has to look twice at.</summary>
    public static TextBlock Help(string text) => Kit.T(text, 12, Kit.Faint, wrap: true);

    /// <summary>A labelled control in the same layout every settings page uses.</summary>
    public static DockPanel Labelled(string label, UIElement control, double labelWidth = 190)
    {
        var caption = Kit.T(label, 13, Kit.Dim);
        caption.Width = labelWidth;
        caption.VerticalAlignment = VerticalAlignment.Center;
        // With LastChildFill off, the control keeps its own width instead of stretching to the
        // edge.
        var row = new DockPanel { LastChildFill = false };
        row.Margin = new Thickness(0, 4, 0, 4);
        DockPanel.SetDock(caption, Dock.Left);
        row.Children.Add(caption);
        row.Children.Add(control);
        return row;
    }
}
