/*
 * Six arc outcomes; Unseen is first, so it is the zero default.
 */
namespace Overtime.Logic;

public enum ArcOutcome
{
    Unseen,
    Served,
    WalkedOut,
    LetThrough,
    Shot,
    CopyShot,
}
