/*
 * Lists three tell kinds, with BirthYear as 0 and so the default.
 */
namespace Overtime.Logic;

public enum TellKind
{
    BirthYear,
    Occupation,
    DeniedFeature,
}
