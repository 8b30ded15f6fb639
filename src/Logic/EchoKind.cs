/*
 * Fourteen echo kinds; unlike EchoChannel they are not flags, so each value is exactly one kind.
 */
namespace Overtime.Logic;

public enum EchoKind
{
    WarmRegular,
    CleanReview,
    GunReview,
    NervousNight,
    FamilyCall,
    LookalikeCall,
    RelativeVisit,
    TurnedAwayCall,
    TurnedAwayReturn,
    TurnedAwayReview,
    CopyBack,
    CopyReturn,
    Deputy,
    Finale,
}
