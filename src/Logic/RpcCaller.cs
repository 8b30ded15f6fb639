/*
 * Lists five caller rules, with Free as 0 and so the default.
 */
namespace Overtime.Logic;

public enum RpcCaller
{
    Free,
    HostOnly,
    OwnerOnly,
    RateLimited,
    PriceFromHost,
}
