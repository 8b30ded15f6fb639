using Overtime.Logic;

namespace Overtime.Features.StoreLife;

internal sealed partial class BoardPapersModule
{
    /// <summary>
    /// Once the game has set up the day without the manager's note, the note goes back on the
    /// day, so the set-ups after this one see the day as the game has it; it stays held for the
    /// deal.
    /// </summary>
    private void PutBack(CurrentDayManager day)
    {
        if (_pendingDay == null || _heldNote == null || day == null || day.Pointer != _pendingDay.Pointer)
        {
            return;
        }

        if (day.noDayObjsLeft == null)
        {
            day.noDayObjsLeft = _heldNote;
        }
    }

    /// <summary>
    /// After every other set-up: decides tonight's paper for a day whose note was held, and puts
    /// it up on the board.
    /// </summary>
    private void Deal(CurrentDayManager day)
    {
        if (_pendingDay == null || day == null || day.Pointer != _pendingDay.Pointer)
        {
            return;
        }

        Decide(day);
        _pendingDay = null;
        _heldNote = null;
        if (_dealtPaper == null)
        {
            Log.Info(_dealtWhy ?? "nothing to put on the board tonight");
            return;
        }

        Spawn(_dealtPaper, _dealtWhy ?? "the board gets " + _dealtPaper.name);
    }
}
