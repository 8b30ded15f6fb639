namespace Overtime.Logic;

/// <summary>The Veteran Moments choices, in <see cref="VeteranRarity"/> order.</summary>
public static class VeteranRarities
{
    public static readonly IReadOnlyList<string> Choices = new[] { "Off", "Rare", "Often" };

    /// <summary>Case does not matter; unknown text is Rare, the default.</summary>
    public static VeteranRarity Parse(string? choice)
    {
        var chosen = choice?.Trim();
        for (var i = 0; i < Choices.Count; i++)
        {
            if (string.Equals(Choices[i], chosen, StringComparison.OrdinalIgnoreCase)) return (VeteranRarity)i;
        }
        return VeteranRarity.Rare;
    }

    public static string ChoiceFor(VeteranRarity rarity)
    {
        var index = (int)rarity;
        return index < 0 || index >= Choices.Count ? Choices[(int)VeteranRarity.Rare] : Choices[index];
    }
}
