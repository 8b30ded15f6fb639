/*
 * Contract that receives shift state in separate calls: revenue, store figures with seconds left
 * and counters, flashlight count, day-phase position and flags, and a read-only occurrence list.
 */
using System.Collections.Generic;

namespace Overtime.Logic;

public interface IShiftStateSink
{
    void SetRevenue(float total);
    void SetStoreNumbers(float hygiene, float stock, float storeRating, int secondsLeft, int doppelsLetThrough, int diffusersActivated, int completions);
    void SetFlashlightsOn(int count);
    void SetDayPhase(int curDay, int curOccurrence, int occurrencesCompleted, int npcIndex, bool startedDay, bool endless);
    void SetOccurrences(IReadOnlyList<string> occurrences);
}
