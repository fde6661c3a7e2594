using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Melrizo.Controls;

namespace Melrizo.Views;

/// <summary>
/// A page of sections with a row of chips, one per titled section. The chip of the section in
/// view is lit, and clicking a chip glides the page to its section.
/// </summary>
public partial class SettingsView : UserControl
{
    private ToggleButton? _currentChip;

    private readonly List<ToggleButton> _chips = new();

    public SettingsView()
    {
        InitializeComponent();

        // Loaded can fire more than once. BuildChips' count check stops duplicate chips.
        Loaded += (_, _) => BuildChips();

        // One source of truth — the scroll — so a held arrow, focus moving under the view and
        // a mouse wheel all agree.
        Scroller.ScrollChanged += (_, e) =>
        {
            // Only vertical movement or a change in content height re-marks.
            if (e.VerticalChange != 0 || e.ExtentHeightChange != 0)
            {
                MarkCurrentChip();
            }
        };
    }

    /// <summary>
    /// A new list on each read, in child order. Only Border children count as sections.
    /// </summary>
    public IReadOnlyList<Border> SectionPanels =>
        Sections.Children.OfType<Border>().ToList();

    private void BuildChips()
    {
        if (_chips.Count > 0)
        {
            return;
        }

        foreach (Border section in SectionPanels)
        {
            if (section.Tag is not string label || string.IsNullOrEmpty(label))
            {
                continue;   // untitled sections get no chip
            }

            var chip = new ToggleButton
            {
                Content = label,
                Style = (Style)FindResource("SectionChip"),
                Tag = section,
            };
            chip.Click += (_, _) => GoTo(chip);
            _chips.Add(chip);
            Chips.Children.Add(chip);
        }

        // Lights the first chip before any scrolling.
        MarkCurrentChip();
    }

    /// <summary>Brings the section to the top of the view, and lights its chip.</summary>
    private void GoTo(ToggleButton chip)
    {
        if (chip.Tag is not Border section)
        {
            return;
        }

        if (Top(section) is not double top)
        {
            return;   // a section that is not laid out yet stays put
        }

        // The chip is lit at once. ScrollChanged during the glide re-marks from the moving offset.
        ScrollGlide.To(Scroller, top);
        Light(chip);
    }

    /// <summary>
    /// The chip of the LAST section whose top has reached the view's top edge — so the
    /// settled offset names exactly one chip, and sitting at the very bottom names the LAST one,
    /// because no section can reach the top of a scroll the content does not fill.
    /// </summary>
    private void MarkCurrentChip()
    {
        if (_chips.Count == 0 || !Sections.IsLoaded)
        {
            return;
        }

        // The first chip is the default when no section has reached the edge.
        ToggleButton current = _chips[0];
        // Within 2 px of the bottom, the last chip. ScrollableHeight > 0 keeps a page that fits
        // from lighting it.
        if (Scroller.ScrollableHeight > 0 && Scroller.VerticalOffset >= Scroller.ScrollableHeight - 2)
        {
            current = _chips[^1];
        }
        else
        {
            const double Slack = 24;   // a section this close to the top reads as the one you are in
            double edge = Scroller.VerticalOffset + Slack;
            // Relies on the chips being in section order. With offset 300 the edge is 324, so
            // sections at 0, 200, 320 and 700 light the third. Hidden sections never win.
            foreach (ToggleButton chip in _chips)
            {
                if (chip.Tag is Border section && section.IsVisible &&
                    Top(section) is double top && top <= edge)
                {
                    current = chip;
                }
            }
        }

        Light(current);
    }

    /// <summary>Lights one chip, and moves IT into view — a chip nobody has scrolled onto reads as absent.</summary>
    private void Light(ToggleButton chip)
    {
        foreach (ToggleButton other in _chips)
        {
            other.IsChecked = ReferenceEquals(other, chip);
        }

        // An unchanged chip isn't brought into view again, so each ScrollChanged doesn't keep
        // nudging the chip row.
        if (ReferenceEquals(_currentChip, chip))
        {
            return;
        }

        _currentChip = chip;
        chip.BringIntoView();
    }

    /// <summary>Where a section really starts, in THIS view's space — its position in the list plus the list's top margin.</summary>
    private double? Top(Border section)
    {
        try
        {
            double local = section.TransformToAncestor(Sections).Transform(new Point(0, 0)).Y;
            // The transform measures from the panel's own origin, which excludes its margin.
            return local + Sections.Margin.Top;
        }
        catch (InvalidOperationException)
        {
            // Not yet connected to the view: callers treat null as no position.
            return null;
        }
    }
}
