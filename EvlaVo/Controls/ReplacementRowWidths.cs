namespace EvlaVo.Controls;

internal static class ReplacementRowWidths
{
    /// <summary>
    /// Splits the row's width beside the divider: both cells keep their needs when they fit, else a
    /// cell needing less than half keeps it and the other gets the rest, else each gets half.
    /// </summary>
    internal static (double Heard, double Replacement) Split(double available, double divider, double heardNeeds, double replacementNeeds)
    {
        var space = Math.Max(0, available - divider);
        var half = space / 2;
        return heardNeeds + replacementNeeds <= space ? (heardNeeds, replacementNeeds)
            : heardNeeds <= half ? (heardNeeds, space - heardNeeds)
            : replacementNeeds <= half ? (space - replacementNeeds, replacementNeeds)
            : (half, half);
    }
}
