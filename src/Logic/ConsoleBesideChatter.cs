namespace Overtime.Logic;

/// <summary>
/// The console and the game's spoken lines, sharing the one dialogue box.
///
/// The box is allowed open at the same time; what must not happen is the console typing a command line into
/// somebody mid-sentence. So the question lives here, where it can be asked without a screen.
/// </summary>
public static class ConsoleBesideChatter
{
    /// <summary>
    /// Whether the chatter is run against the box this frame. While a line is showing it always runs, so its
    /// response is read and typing plays out. With nothing showing it does not run on the frame the box is
    /// closed, so the key that closed it—whatever it is bound to—cannot open the next line still.
    /// </summary>
    public static bool ChatterMayTick(bool chatterOpen, bool boxOpen, int frame, int boxClosedFrame)
    {
        // A line already showing always ticks so its typing and reply finish.
        if (chatterOpen)
        {
            return true;
        }

        // Not ticking on the closing frame stops one key press from both closing the box and
        // opening the next line.
        return !boxOpen && frame != boxClosedFrame;
    }

    /// <summary>Whether the console may open a line now. One open line of dialogue at a time.</summary>
    public static bool ConsoleMayOpen(bool chatterOpen) => !chatterOpen;
}
