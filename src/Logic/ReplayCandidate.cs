namespace Overtime.Logic;

/// <summary>
/// One behaviour of a pressed object that a held press could be played back to: its place among
/// the object's networked behaviours, what kind of press it takes (null for none), and whether it
/// sits on the object's own GameObject rather than a child.
/// </summary>
public sealed record ReplayCandidate(int Index, InteractKind? Kind, bool OnRoot);
