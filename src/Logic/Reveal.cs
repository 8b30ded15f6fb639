namespace Overtime.Logic;

/// <summary>
/// What the audit learned about a resident ID, in the only form the plugin needs to act on it.
/// </summary>
public sealed class Reveal(bool isCopy, RevealSource source, string? reason)
{
    /// <summary>
    /// The flag is fixed at construction, and nothing after that can switch a resident between copy
    /// and not-copy.
    /// </summary>
    public bool IsCopy { get; } = isCopy;
    public RevealSource Source { get; } = source;
    /// <summary>
    /// A reason only survives when isCopy is true. A non-copy always reports an empty string, even
    /// if a reason was passed in. A copy given a null reason also gets an empty string, so Reason
    /// is never null. For example, Reveal(false, s, "moustache") has Reason "", while Reveal(true,
    /// s, null) also has Reason "".
    /// </summary>
    public string Reason { get; } = isCopy ? reason ?? string.Empty : string.Empty;
}
