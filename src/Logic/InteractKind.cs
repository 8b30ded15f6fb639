/*
 * Lists four interaction kinds, numbered 0 to 3 in declaration order.
 */
namespace Overtime.Logic;

public enum InteractKind
{
    Vent,
    Trash,
    IdCard,
    GunCase,
}
