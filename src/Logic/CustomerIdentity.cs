/*
 * Declares two enums whose members number from zero in declaration order, so inserting a member
 * shifts every later value.
 */
namespace Overtime.Logic;

public enum Register
{
    Casual,
    Blunt,
    Formal,
    Elderly,
    Nervous,
    Flirty,
    Young,
    Friendly,
    Broken,
    Official,
}

public enum Quirk
{
    None,
    Hic,
    Stammer,
    StammerCapital,
    Shout,
    Lisp,
    Ahem,
    Purr,
    Giggle,
}
