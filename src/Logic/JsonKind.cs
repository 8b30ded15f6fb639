/*
 * Names the six JSON value kinds, with Null as 0 and so the default.
 */
using System;

namespace Overtime.Logic;

public enum JsonKind
{
    Null,
    Bool,
    Number,
    Text,
    Array,
    Object,
}
