using System;
using System.Collections.Generic;
using System.Globalization;

namespace Overtime.Logic
{
    /// <summary>
    /// One on-shift night's board.
    /// </summary>
    public sealed class BoardNight
    {
        /// <summary>The game's per-night save stream.</summary>
        public ulong SaveStream { get; init; }

        public bool EmotiScopeInTheStore { get; init; }

        public bool OrdersOnTheNote { get; init; }

        /// <summary>Tonight's due arc has a note.</summary>
        public bool ArcNoteDue { get; init; }

        public IReadOnlyList<BoardPaperKind> Pool { get; init; } = Array.Empty<BoardPaperKind>();

        public IReadOnlyList<int> SpawnedBefore { get; init; } = Array.Empty<int>();
    }

    /// <summary>
    /// One static deal draw.
    /// </summary>
    public sealed class BoardDeal
    {
        public BoardDeal(int index, BoardDealReason reason, int dryNight, int dealt)
        {
            Index = index;
            Reason = reason;
            DryNight = dryNight;
            Dealt = dealt;
        }

        /// <summary>The day-object slot, or -1 when the game drew its own.</summary>
        public int Index { get; }

        public BoardDealReason Reason { get; }

        /// <summary>The dry night the draw arrived on.</summary>
        public int DryNight { get; }

        /// <summary>
        /// How many prints the dry board had already handed over this play.
        /// </summary>
        public int Dealt { get; }

        /// <summary>True when the game's own draw was left alone.</summary>
        public bool Untouched => Reason == BoardDealReason.GamesOwn;

        public override string ToString()
        {
            return Untouched
                ? "the game's own draw"
                : "day object " + Index.ToString(CultureInfo.InvariantCulture)
                    + " (" + Reason + ", dry night " + DryNight.ToString(CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>
        /// A shared instance with -1 for index, dry night and dealt count, meaning no slot was
        /// forced.
        /// </summary>
        public static BoardDeal GamesOwn { get; } = new BoardDeal(
            -1,
            BoardDealReason.GamesOwn,
            -1,
            -1);
    }
}
