/*
 * Lists six decode errors, with None as 0 and so the default.
 */
namespace Overtime.Logic;

public enum WireDecodeError
{
    None,
    TooShort,
    UnsupportedVersion,
    UnknownMessageId,
    LengthMismatch,
    Foreign,
}
