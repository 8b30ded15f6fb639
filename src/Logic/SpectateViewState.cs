namespace Overtime.Logic;

/// <summary>
/// Whether this player is playing or watching, as the host last said, and what changed.
/// </summary>
public sealed class SpectateViewState
{
    /// <summary>What the player is doing now.</summary>
    public SpectateView Current { get; private set; }

    /// <summary>Takes what the host said and returns how the view changes, if at all.</summary>
    public SpectateTransition Apply(HuntPresentation message)
    {
        // The host's message is taken whole each time; only a change from the current view is
        // reported, so repeating a message does nothing.
        SpectateView next = message.Spectating ? SpectateView.Watching : SpectateView.Playing;
        if (next == Current)
            return SpectateTransition.None;

        Current = next;
        return next == SpectateView.Watching ? SpectateTransition.Begin : SpectateTransition.End;
    }

    /// <summary>Back to playing, ending any watching.</summary>
    public SpectateTransition Reset()
    {
        // Resetting while already playing reports nothing, so a caller never ends a watch that
        // never began.
        if (Current == SpectateView.Playing)
            return SpectateTransition.None;

        Current = SpectateView.Playing;
        return SpectateTransition.End;
    }
}
