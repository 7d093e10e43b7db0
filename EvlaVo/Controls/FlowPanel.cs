/*
 * Lays children out in rows. Measure gives each child the full available width and unlimited
 * height, then reports the size a shared Layout pass works out. Arrange runs the same pass again
 * and places each child at its desired size.
 */
using Windows.Foundation;
using Microsoft.UI.Xaml.Controls;

namespace EvlaVo.Controls;

/// <summary>Lays children out left to right at their desired sizes, wrapping to a new line when full.</summary>
internal sealed class FlowPanel : Panel
{
    public double HorizontalSpacing { get; set; }
    public double VerticalSpacing { get; set; }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Unlimited height lets each child report its natural height.
        foreach (var child in Children) child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
        return Layout(availableSize.Width, false);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Layout(finalSize.Width, true);
        return finalSize;
    }

    private Size Layout(double width, bool arrange)
    {
        double x = 0, y = 0, lineHeight = 0, usedWidth = 0;
        foreach (var child in Children)
        {
            var size = child.DesiredSize;
            // A wrap happens only when the line already holds something, so a child wider than the
            // panel sits alone on its own line.
            if (x > 0 && x + size.Width > width)
            {
                y += lineHeight + VerticalSpacing;
                x = lineHeight = 0;
            }
            if (arrange) child.Arrange(new Rect(x, y, size.Width, size.Height));
            // Spacing is added after each child but left out of the used width, so the trailing
            // gap is not counted.
            usedWidth = Math.Max(usedWidth, x + size.Width);
            x += size.Width + HorizontalSpacing;
            lineHeight = Math.Max(lineHeight, size.Height);
        }
        return new Size(usedWidth, y + lineHeight);
    }
}
