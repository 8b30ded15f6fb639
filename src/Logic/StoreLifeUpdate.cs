/*
 * Lists four update kinds, with Ignore as 0 and so the default.
 */
namespace Overtime.Logic;

public enum StoreLifeUpdate
{
    Ignore,
    Nothing,
    Orders,
    Rebuild,
}
