namespace Overtime.Features.Fixes;

internal sealed partial class RestockTopUp {
    /// True only for the very shelf Begin started following.
    private bool Following(ShelfManager shelf) {
        return this._shelf != System.IntPtr.Zero && shelf != null && shelf.Pointer == this._shelf;
    }
}
