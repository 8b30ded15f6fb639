namespace Overtime.Logic;

/// <summary>Whether work entry claims the shelf.</summary>
public static class ShelfRelease
{
    /// <param name="enteredHere">Work entry just happened on this path.</param>
    /// <param name="shelfNamesLocal">The shelf's native owner already names a local player.</param>
    public static bool ShouldClaim(bool enteredHere, bool shelfNamesLocal) =>
        enteredHere && !shelfNamesLocal;
}
