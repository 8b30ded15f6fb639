namespace Overtime.Logic;

/// <summary>The ways a consequence can come back, as bits so one echo can use several.</summary>
[Flags]
public enum EchoChannel
{
    None = 0,
    Customer = 1,
    Call = 2,
    Review = 4,
    Night = 8,
}
