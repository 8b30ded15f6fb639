/*
 * Bit-flag set of checks in which All combines the three bits to equal 7, and a mix such as Floors
 * with Line equals 5.
 */
using System;

namespace Overtime.Logic;

[Flags]
public enum InspectionChecks
{
    None = 0,
    Floors = 1 << 0,
    Shelves = 1 << 1,
    Line = 1 << 2,
    All = Floors | Shelves | Line,
}
