namespace Overtime.Logic;

/// <summary>One save slot as the game's save files show it: the day it is on (0 when unreadable) and its game mode (0 story).</summary>
public readonly struct SlotDay
{
    public SlotDay(int slot, int day, int gameMode)
    {
        Day = day;
        GameMode = gameMode;
    }

    public int Day { get; }

    public int GameMode { get; }
}
