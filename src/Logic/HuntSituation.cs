namespace Overtime.Logic;

/// <summary>What a story hunt is up against when it starts: the night, the mode, the crew and what came before.</summary>
public readonly struct HuntSituation
{
    public HuntSituation(int night, bool endless, bool solo, int huntsDone, bool dementedShown, bool jackShown, int queued)
    {
        Night = night;
        Endless = endless;
        Solo = solo;
        HuntsDone = huntsDone;
        DementedShown = dementedShown;
        JackShown = jackShown;
        Queued = queued;
    }

    public int Night { get; }
    public bool Endless { get; }
    public bool Solo { get; }
    public int HuntsDone { get; }
    public bool DementedShown { get; }
    public bool JackShown { get; }

    /// <summary>Monsters already in the game's force queue, put there by something else.</summary>
    public int Queued { get; }
}
