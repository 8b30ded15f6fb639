/*
 * Pairs an act kind with a numeric offset as an immutable value.
 */
namespace Overtime.Logic;

public readonly record struct ChaosAct(ChaosActKind Kind, double Offset) {
    /// <summary>
    /// Constructor values seed these; init permits changes only through with-expressions.
    /// </summary>
    public ChaosActKind Kind { get; init; } = Kind;
    public double Offset { get; init; } = Offset;
}
