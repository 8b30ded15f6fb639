namespace Overtime.Logic;

public enum HintMoment
{
    IdScanned,
    RecordOpened,
    TokenFound,
    TokenPickedUp,
    TrashAppeared,
    EmotiScopePickedUp,
    EmotiScopeTaken,
    EntityAnnoyed,
    LowReviewRepeated,
    StockPenaltyRose,
}
