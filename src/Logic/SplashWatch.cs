namespace Overtime.Logic;

/// <summary>
/// Decides whether the cutscene video plays, the clip plays on its own, or the game goes
/// on without the video. Pure, so it is asserted at the desk.
/// </summary>
public sealed class SplashWatch
{
    /// <summary>How long to wait for the video before falling back to the clip, measured from the start.</summary>
    public const float ClipFallbackSeconds = 4f;

    /// <summary>How long to wait before going on without the video at all.</summary>
    public const float GiveUpSeconds = 10f;

    private float _startedAt;
    private bool _swapped;
    private bool _fellBack;
    private bool _running;

    /// <summary>Whether a cutscene has started and not finished deciding what to play.</summary>
    public bool Running => _running;

    /// <summary>Start deciding, measured from now. <paramref name="swapped"/> is whether the video was already there at the cue.</summary>
    public void Begin(float now, bool swapped)
    {
        // Beginning again resets the fallback, so each cutscene may fall back to the clip once.
        _startedAt = now;
        _swapped = swapped;
        _fellBack = false;
        _running = true;
    }

    /// <summary>What to do for the moment.</summary>
    public SplashStep Check(float now, bool prepared)
    {
        if (!_running)
            return SplashStep.Done;
        // A prepared video ends the decision at any moment, even after falling back to the clip.
        if (prepared)
        {
            _running = false;  // The video got here. It is what plays, and all there is of this to do
            return SplashStep.Done;
        }
        float elapsed = now - _startedAt;
        // Giving up is checked before the clip fallback, so a check first made at 10 seconds or
        // later goes straight on without the video.
        if (elapsed >= GiveUpSeconds)
        {
            _running = false;
            return SplashStep.GoOnWithoutVideo;
        }
        // The clip fallback only applies when the video was already swapped in at the cue, and
        // only once; after it the watch keeps waiting until prepared or given up.
        if (_swapped && !_fellBack && elapsed >= ClipFallbackSeconds)
        {
            _fellBack = true;
            return SplashStep.FallBackToClip;
        }
        return SplashStep.Wait;
    }
}
