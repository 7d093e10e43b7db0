/*
 * Lays out a row of three cells side by side: the outer cells are first measured at their natural
 * widths, and when the width is finite, ReplacementRowWidths.Split gives each one a share. A cell
 * is measured again only if its share is below its need. Arrange then places the cells left to
 * right at their desired widths. Any other child count is measured side by side without splitting.
 */
using System;
using Windows.Foundation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using EvlaVo.Helpers;

namespace EvlaVo.Controls;

/// <summary>Measures both outer cells to their words and splits leftover width between them.</summary>
public sealed class ReplacementRowPanel : Panel
{
    protected override Size MeasureOverride(Size availableSize)
    {
        // Without exactly three children, the row sums the natural widths and takes the tallest
        // height.
        if (Children.Count != 3)
        {
            double width = 0, height = 0;
            foreach (var child in Children)
            {
                child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
                width += child.DesiredSize.Width;
                height = Math.Max(height, child.DesiredSize.Height);
            }
            return new Size(Bound(width, availableSize.Width), height);
        }

        var heard = Children[0];
        var divider = Children[1];
        var replacement = Children[2];
        // An infinite width gives each cell its natural width.
        var measurement = new Size(double.PositiveInfinity, availableSize.Height);
        heard.Measure(measurement);
        divider.Measure(measurement);
        replacement.Measure(measurement);
        double dividerWidth = divider.DesiredSize.Width;
        double heardNeeds = heard.DesiredSize.Width;
        double replacementNeeds = replacement.DesiredSize.Width;
        // With an infinite width nothing is split, because every cell can take its natural width.
        if (!double.IsInfinity(availableSize.Width))
        {
            var (heardWidth, replacementWidth) = ReplacementRowWidths.Split(
                availableSize.Width, dividerWidth, heardNeeds, replacementNeeds);
            // A cell is measured again only when its share is smaller than its need, so its
            // desired size reflects the narrower width.
            if (heardWidth < heardNeeds)
                heard.Measure(new Size(heardWidth, availableSize.Height));
            if (replacementWidth < replacementNeeds)
                replacement.Measure(new Size(replacementWidth, availableSize.Height));
        }
        double rowWidth = heard.DesiredSize.Width + dividerWidth + replacement.DesiredSize.Width;
        double rowHeight = Math.Max(heard.DesiredSize.Height, Math.Max(
            divider.DesiredSize.Height, replacement.DesiredSize.Height));
        return new Size(Bound(rowWidth, availableSize.Width), rowHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double x = 0;
        // Cells are placed at their desired widths with no gaps, so arrange relies on the widths
        // settled during measure.
        foreach (var child in Children)
        {
            double width = child.DesiredSize.Width;
            child.Arrange(new Rect(x, 0, width, finalSize.Height));
            x += width;
        }
        return finalSize;
    }

    /// <summary>
    /// Caps the width at the space available unless that space is infinite; for example, 500 wanted
    /// with 300 available gives 300.
    /// </summary>
    private static double Bound(double width, double available)
        => double.IsInfinity(available) ? width : Math.Min(width, available);
}
