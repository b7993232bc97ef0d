using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Summon.Ui;

/// <summary>
/// A dull records table: column headers, hairline, rows that only tint on hover. Used where a
/// whole column of daily numbers is the information and a column-chart would say less.
/// </summary>
public sealed class Table : Grid
{
    private readonly (string Header, double Star, bool Right)[] _cols;

    /// <param name="cols">header, width weight, right-align</param>
    public Table(params (string Header, double Star, bool Right)[] cols)
    {
        _cols = cols;
        foreach (var c in cols) ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(c.Star, GridUnitType.Star) });
        // Starts in the empty state so a fresh table shows the message until rows arrive.
        SetRows([], empty: "Nothing to show yet.");
    }

    /// <summary>Replace the body. <paramref name="click"/> row index and <paramref name="color"/> per-cell brush are optional.</summary>
    public void SetRows(IReadOnlyList<string[]> rows, Func<int, int, Brush?>? color = null, string empty = "Nothing to show yet.", Action<int>? click = null, bool wrap = false)
    {
        // Clears everything, so each call rebuilds the table from scratch and old row handlers are
        // dropped with their borders.
        Children.Clear(); RowDefinitions.Clear();
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // header
        // Header row 0 is always reserved. When every header is empty it stays as a zero-height
        // Auto row, so body rows still start at row 1.
        if (_cols.Any(c => c.Header != ""))
        {
            for (int i = 0; i < _cols.Length; i++) Add(Kit.T(_cols[i].Header, 11.5, Kit.Dim, bold: true), 0, i, 0, 8);
            var line = new Border { Height = 1, Background = Kit.Line, VerticalAlignment = VerticalAlignment.Bottom };
            SetColumnSpan(line, _cols.Length); Children.Add(line);
        }

        if (rows.Count == 0)
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var e = Kit.T(empty, 12.5, Kit.Faint, wrap: true); e.Margin = new Thickness(0, 10, 0, 4);
            SetRow(e, 1); SetColumnSpan(e, _cols.Length); Children.Add(e);
            return;
        }

        // Text blocks carry IsHitTestVisible=false when the row is clickable so the
        // hover brush behind them actually fires – otherwise a click passes through
        // the text and lands on page background (looks like a dead click).
        for (int r = 0; r < rows.Count; r++)
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            if (click is { } onClick)
            {
                // Negative side margins let the hover tint reach past the text edges. The border
                // is added before the cells so it sits behind them in z-order.
                var hit = new Border { Background = Brushes.Transparent, CornerRadius = new CornerRadius(4), Margin = new Thickness(-6, 3, -6, -4), Cursor = Cursors.Hand };
                // Copies the loop variable so each handler reports its own row index, not the
                // final value of r.
                var row = r;
                hit.MouseEnter += (_, _) => hit.Background = Kit.Panel2;
                hit.MouseLeave += (_, _) => hit.Background = Brushes.Transparent;
                hit.MouseLeftButtonUp += (_, _) => onClick(row);
                SetRow(hit, r + 1); SetColumnSpan(hit, _cols.Length); Children.Add(hit);
            }
            // Short rows leave trailing cells empty, and extra values beyond the column count are
            // ignored.
            for (int c = 0; c < _cols.Length && c < rows[r].Length; c++)
            {
                // The colour callback returning null falls back to the default: the first column
                // uses the foreground brush, the others the dim one.
                var brush = color?.Invoke(r, c) ?? (c == 0 ? Kit.Fg : Kit.Dim);
                var cell = Kit.T(rows[r][c], 12.5, brush, wrap: wrap);
                // Text must not take hits on clickable rows, or hover and click would miss the hit
                // border behind it.
                cell.IsHitTestVisible = click == null;
                Add(cell, r + 1, c, 7, 0);
            }
        }
    }

    private void Add(TextBlock t, int row, int col, double top, double bottom)
    {
        // Every column except the first gets an 8-unit left gap. Top and bottom set the vertical
        // spacing: headers 0/8, cells 7/0.
        t.Margin = new Thickness(col == 0 ? 0 : 8, top, 0, bottom);
        t.HorizontalAlignment = _cols[col].Right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        SetRow(t, row); SetColumn(t, col);
        Children.Add(t);
    }
}

/// <summary>Base of every page.</summary>
public abstract class PageBase : UserControl
{
    public abstract string Title { get; }

    public virtual void Shown() { }
}
