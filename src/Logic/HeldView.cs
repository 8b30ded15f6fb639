/*
 * The close-up view InteractionInput.Held picks, Computer before IdCard, each with its own action
 * map.
 */
namespace Overtime.Logic;

public enum HeldView
{
    Computer,
    IdCard,
}
