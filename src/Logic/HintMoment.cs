/*
 * Eight hint moments, and IdScanned is zero, the value an unset field holds.
 */
namespace Overtime.Logic;

public enum HintMoment
{
    IdScanned,
    RecordOpened,
    TokenPickedUp,
    TrashAppeared,
    EmotiScopePickedUp,
    EntityAnnoyed,
    LowReviewRepeated,
    StockPenaltyRose,
}
