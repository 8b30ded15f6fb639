namespace Overtime.Logic;

/// <summary>The Veteran Moments switches, each already and-ed with what it needs to be staged.</summary>
public sealed class VeteranSwitches
{
    public VeteranSwitches(bool returnVisits, bool uncopiedCopies, bool secondTells, bool familyOfTheDead, bool karenReturns, bool reviewEchoes)
    {
        ReturnVisits = returnVisits;
        UncopiedCopies = uncopiedCopies;
        SecondTells = secondTells;
        FamilyOfTheDead = familyOfTheDead;
        KarenReturns = karenReturns;
        ReviewEchoes = reviewEchoes;
    }

    public bool ReturnVisits { get; }

    /// <summary>A face the game only ever wrote as human may come back as a copy.</summary>
    public bool UncopiedCopies { get; }

    public bool SecondTells { get; }

    public bool FamilyOfTheDead { get; }

    /// <summary>The cut second visit comes in.</summary>
    public bool KarenReturns { get; }

    public bool ReviewEchoes { get; }

    /// <summary>Whether moments of this kind may be drawn at all.</summary>
    public bool Allows(VeteranKind kind) => kind switch
    {
        VeteranKind.ReturnVisit => ReturnVisits,
        VeteranKind.SecondTell => SecondTells,
        VeteranKind.FamilyOfTheDead => FamilyOfTheDead,
        VeteranKind.CutReturn => KarenReturns,
        VeteranKind.ReviewEcho => ReviewEchoes,
        _ => false,
    };
}
