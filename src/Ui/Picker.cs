using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Summon.Ui;

/// <summary>
/// Per-page dropdown. A rounded field showing the current label plus a chevron;
/// clicking opens a custom popup listing the options.
/// Sizes itself to <see cref="Border.Width"/>; closes on the next click anywhere else
/// because <see cref="Popup.StaysOpen"/> is off.
/// </summary>
public sealed class Picker : Border
{
    private readonly TextBlock _text = Kit.T("", size: 13);
    private readonly Popup _popup = new()
    {
        StaysOpen = false, AllowsTransparency = true,
        Placement = PlacementMode.Bottom, VerticalOffset = 4,
    };
    private readonly StackPanel _list = new();
    private List<(string Label, long Value)> _options = [];

    /// <summary>The key of the selected option.</summary>
    public long Value { get; private set; }

    /// <summary>Raised after the user picks an option (not for programmatic <see cref="SetOptions"/>/<see cref="Select"/>).</summary>
    public event Action<long>? Picked;

    public Picker(double width = 220)
    {
        Width = width;
        HorizontalAlignment = HorizontalAlignment.Left;
        Background = Kit.Panel;
        BorderBrush = Kit.Line;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(6);
        Padding = new Thickness(10, 6, 8, 6);
        Cursor = Cursors.Hand;

        var chevron = new TextBlock
        {
            Text = "\uE70D", // Segoe MDL2 ChevronDown
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 10, Foreground = Kit.Dim, VerticalAlignment = VerticalAlignment.Center,
        };
        var row = new DockPanel();
        DockPanel.SetDock(chevron, Dock.Right);
        row.Children.Add(chevron);
        row.Children.Add(_text);
        Child = row;

        _popup.PlacementTarget = this;
        // MinWidth matches the field width, so the list is never narrower than the field but can
        // grow for long labels.
        _popup.Child = new Border
        {
            Background = Kit.Panel, BorderBrush = Kit.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(4), MinWidth = width,
            Child = new ScrollViewer { MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _list },
        };
        // Opens on button release. With StaysOpen off, a click elsewhere closes it, and a click on
        // an item closes it explicitly.
        MouseLeftButtonUp += (_, _) => _popup.IsOpen = true;
    }

    /// <summary>Replace the option list; <paramref name="select"/> wins over the current value if given.</summary>
    public void SetOptions(IEnumerable<(string Label, long Value)> options, long? select = null)
    {
        // Copies the sequence once, so the option list and the item handlers see the same snapshot
        // even if the caller's source changes.
        _options = [.. options];
        _list.Children.Clear();
        foreach (var (label, value) in _options)
        {
            var item = new Border
            {
                Padding = new Thickness(10, 6, 10, 6), CornerRadius = new CornerRadius(4),
                Background = Brushes.Transparent,
                Child = Kit.T(label, size: 13),
            };
            item.MouseEnter += (_, _) => item.Background = Kit.Panel2;
            item.MouseLeave += (_, _) => item.Background = Brushes.Transparent;
            // Handled stops the release from bubbling to the Picker's own MouseLeftButtonUp, which
            // would reopen the popup straight after closing it.
            item.MouseLeftButtonUp += (_, e) => { e.Handled = true; _popup.IsOpen = false; Select(value); Picked?.Invoke(value); };
            _list.Children.Add(item);
        }
        // An explicit select wins. Otherwise the current Value is kept if it is still among the
        // new options.
        var want = select ?? Value;
        // When the wanted value is absent, the first option is chosen; with no options the default
        // tuple gives 0 and Select shows an empty label.
        Select(_options.Any(o => o.Value == want) ? want : _options.FirstOrDefault().Value);
    }

    public void Select(long value)
    {
        Value = value;
        // The default tuple for an unknown value has a null Label, so the fallback shows blank
        // text instead of failing.
        _text.Text = _options.FirstOrDefault(o => o.Value == value).Label ?? "";
    }
}
