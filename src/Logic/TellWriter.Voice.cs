namespace Overtime.Logic;

/// <summary>How a guard is said to talk: how carefully, what he calls the player, and
/// whether a pronoun is known for him.</summary>
public sealed class Voice
{
    public Voice(Register register, string address, Quirk quirk, bool? female)
    {
        Register = register;
        // Null becomes empty, so callers test Address.Length without a null check.
        Address = address ?? string.Empty;
        Quirk = quirk;
        Female = female;
    }

    public Register Register { get; }

    /// <summary>What he calls the player, such as "sweetheart"; empty for nothing.</summary>
    public string Address { get; }

    public Quirk Quirk { get; }

    /// <summary>Null when not known: he is spoken of as "he" and gets the plain reports.</summary>
    public bool? Female { get; }

    /// <summary>
    /// Casual, no address, no quirk, and no known pronoun, so the plain reports.
    /// </summary>
    public static readonly Voice Default = new(Register.Casual, string.Empty, Quirk.None, null);
}
