namespace Overtime.Logic;

/// <summary>
/// One night's set piece as <see cref="SetPiecePlanner"/> drew it. Places are shares of the night,
/// 0 to 1; a place or token of -1 means it does not happen.
/// </summary>
public sealed class SetPiecePlan
{
    public SetPieceKind Kind { get; set; }
    public int Night { get; set; }

    /// <summary>The drawn levers in words, for the log.</summary>
    public string Style { get; set; } = string.Empty;

    public string? CallId { get; set; }
    public int CallBeat { get; set; }
    public string? EmailKey { get; set; }
    public bool EmailFromNet { get; set; }
    public int PerfectReview { get; set; }
    public int TierReview { get; set; }

    // Blackout
    public int LightsAt { get; set; } = -1;
    public double RefailPlace { get; set; } = -1;
    public bool CallAfterFix { get; set; }
    public bool ThiefAfterFix { get; set; }

    // Task force
    public bool ColinVisits { get; set; }
    public bool ColinIsACopy { get; set; }
    public double ColinPlace { get; set; } = -1;
    public List<string> NetPeople { get; set; } = new();

    // Robbery
    public int Thieves { get; set; }
    public double WavePlace { get; set; } = -1;
    public float WaveGap { get; set; }
    public int SecondWave { get; set; }
    public double SecondWavePlace { get; set; } = -1;

    // Inspection
    public InspectionChecks Checks { get; set; }
    public bool Strict { get; set; }
    public int Bonus { get; set; }
    public double GradeFrom { get; set; }
    public double PassBar { get; set; }

    // The crowd
    public int CustomerDelta { get; set; }
    public int CopyCap { get; set; }
    public bool CopiesFirst { get; set; }
    public bool CopiesLate { get; set; }
    public bool AllFromMet { get; set; }
    public bool ExtraThief { get; set; }
    public bool Nuisance { get; set; }
    public bool Pubert { get; set; }
    public bool FakeBus { get; set; }
    public int ScareBonus { get; set; }
    public int SurpriseBonus { get; set; }
    public double ArrivalFrom { get; set; }
    public double ArrivalWidth { get; set; }
    public bool ArrivalCopiesOnly { get; set; }

    public string Name => SetPieceCatalogue.Name(Kind);

    public string Describe() => Kind == SetPieceKind.None ? Name : Name + ": " + Style;
}
