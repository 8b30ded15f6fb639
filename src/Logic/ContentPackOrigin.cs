/*
 * Two pack origins numbered by order: LoadedNow is zero, Preloaded one.
 */
namespace Overtime.Logic;

public enum ContentPackOrigin
{
    LoadedNow,
    Preloaded,
}
