/*
 * Three channel kinds; None is first, so it is the zero default.
 */
namespace Overtime.Logic;

public enum ChannelKind
{
    None,
    Reliable,
    RpcPiggyback,
}
