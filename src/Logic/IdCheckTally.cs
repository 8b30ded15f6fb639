using System;
using System.Collections.Generic;

namespace Overtime.Logic
{
    /// <summary>
    /// The tally of awaited players at an id check. Pure; no game types.
    /// </summary>
    public static class IdCheckTally
    {
        /// <summary>
        /// Every awaited actor's row: an actor is shown when credited or holding a full share of ticks; unknown
        /// actors fill the remaining shares, those not away first, then those away.
        /// </summary>
        /// <param name="players">The night's awaited players.</param>
        /// <param name="ticksByKnown">Known actor to ticks.</param>
        /// <param name="totalTicks">The crew's whole stake.</param>
        /// <param name="credited">Who has earned a credit mark.</param>
        /// <param name="away">Whether an actor is away.</param>
        public static List<WaitSeat> Seats(IReadOnlyList<int> players, IReadOnlyDictionary<int, int> ticksByKnown, int totalTicks, ICollection<int> credited, Func<int, bool> away)
        {
            List<WaitSeat> seats = new List<WaitSeat>(players != null ? players.Count : 0);
            if(players == null)
                return seats;
            int knownTicks = 0;
            List<int> unknown = new List<int>();
            foreach(int actor in players)
            {
                int ticks;
                if(ticksByKnown != null && ticksByKnown.TryGetValue(actor, out ticks))
                    knownTicks += Math.Min(Math.Max(ticks, 0), 3);
                else
                    unknown.Add(actor);
            }
            // Whole shares left for the unknown actors: e.g. a stake of 10 with 4 known ticks
            // leaves 6, so 2 unknown actors may be shown.
            int allowed = Math.Max(0, totalTicks - knownTicks) / 3;
            HashSet<int> display = new HashSet<int>();
            foreach(int actor in players)
            {
                int ticks;
                // Credited actors are shown even without ticks; a known actor needs at least 3
                // ticks.
                if((credited != null && credited.Contains(actor)) || (ticksByKnown != null && ticksByKnown.TryGetValue(actor, out ticks) && ticks >= 3))
                    display.Add(actor);
            }
            foreach(int actor in unknown)
            {
                // Unknown actors already shown because they are credited use up a share first.
                if(display.Contains(actor))
                    allowed--;
            }
            // Pass 0 fills shares with actors not away, pass 1 with those away, each in the
            // players' order.
            for(int pass = 0; pass < 2 && allowed > 0; pass++)
            {
                foreach(int actor in unknown)
                {
                    if(allowed <= 0)
                        break;
                    bool physicallyAway = away != null && away(actor);
                    if(!display.Contains(actor) && physicallyAway == (pass == 1))
                    {
                        display.Add(actor);
                        allowed--;
                    }
                }
            }
            foreach(int actor in players)
                seats.Add(new WaitSeat(actor, display.Contains(actor), away != null && away(actor)));
            return seats;
        }
    }
}
