/*
 * Lists four verdicts, with Open as 0 and so the default value.
 */
using System.Diagnostics.CodeAnalysis;

namespace Overtime.Logic;

public enum OpenVerdict
{
    Open,
    NotInGame,
    Paused,
    Busy,
}
