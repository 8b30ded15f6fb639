namespace Overtime.Features.Waiting;

internal sealed partial class BusProbe
{
    /// <summary>
    /// A store other than the one the boardings were counted on is another evening, so the
    /// boardings start again from nobody.
    /// </summary>
    private static void Tonight(StoreManager store)
    {
        nint on = store == null ? 0 : store.Pointer;
        if (on == _boardedOn) return;
        Boarded.Clear();
        _boardedOn = on;
    }
}
