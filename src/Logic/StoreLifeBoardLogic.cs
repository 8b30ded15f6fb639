using System;
using System.Collections.Generic;

namespace Overtime.Logic
{
    /// <summary>
    /// The geometry of the corkboard, as pure arithmetic: a slot is a rectangle on the board,
    /// and a thing is on it only if it fits.
    /// </summary>
    public readonly struct BoardRect
    {
        public BoardRect(float centreZ, float centreY, float width, float height)
        {
            CentreZ = centreZ;
            CentreY = centreY;
            Width = width;
            Height = height;
        }

        public float CentreZ { get; }
        public float CentreY { get; }
        public float Width { get; }
        public float Height { get; }

        public float Left => CentreZ - Width / 2;
        public float Right => CentreZ + Width / 2;
        public float Bottom => CentreY - Height / 2;
        public float Top => CentreY + Height / 2;

        /// <summary>
        /// Edges that touch count as inside; a slot exactly the board's size fits.
        /// </summary>
        public bool Inside(BoardRect outer) =>
            Left >= outer.Left && Right <= outer.Right && Bottom >= outer.Bottom && Top <= outer.Top;

        /// <summary>
        /// Strict comparisons mean that rectangles sharing only an edge do not overlap.
        /// </summary>
        public bool Overlaps(BoardRect other) =>
            Left < other.Right && other.Left < Right && Bottom < other.Top && other.Bottom < Top;

        public override string ToString() =>
            $"z {Left:0.00}..{Right:0.00}, y {Bottom:0.00}..{Top:0.00}";
    }

    public static class StoreLifeBoard
    {
        /// <summary>
        /// The quota note's sheet of paper, the size every slot on the board is.
        /// </summary>
        public const float QuotaPaperWidth = 0.336f;
        public const float QuotaPaperHeight = 0.335f;

        /// <summary>Between two pieces of paper, and between paper and anything the board already has on it.</summary>
        public const float Breathing = 0.15f;

        /// <summary>The size everything drawn on the board is drawn at.</summary>
        public const float PaperScale = 1f;

        /// <summary>The gap between the edges of two rectangles; zero when they touch or overlap.</summary>
        public static float Gap(BoardRect a, BoardRect b)
        {
            // Only one of the two differences can be positive; when they overlap on an axis both
            // are negative and it gives zero.
            float h = Math.Max(0, Math.Max(a.Left - b.Right, b.Left - a.Right));
            float v = Math.Max(0, Math.Max(a.Bottom - b.Top, b.Bottom - a.Top));
            // The larger axis gap is taken rather than the diagonal distance, so a piece
            // diagonally off another is judged by its wider separation.
            return Math.Max(h, v);
        }

        /// <summary>
        /// The board as the game laid it out, in the cabinet room's coordinates: centred on
        /// (1.718, 0.337), 2.348 wide and 0.956 tall.
        /// </summary>
        public static readonly BoardRect Cork = new BoardRect(1.718f, 0.337f, 2.348f, 0.956f);

        public static readonly BoardRect FrontPage = new BoardRect(1.874f, 0.274f, 0.382f, 0.452f);
        public static readonly BoardRect ManagerNote = new BoardRect(2.032f, 0.367f, 0.382f, 0.452f);
        public static readonly BoardRect QuotaNote = new BoardRect(1.167f, 0.585f, 0.336f, 0.335f);

        /// <summary>Everything already on the board.</summary>
        public static readonly IReadOnlyList<BoardRect> Taken = new[] { QuotaNote, FrontPage, ManagerNote };

        /// <summary>
        /// Where a page's centre sits for a slot: the left column top to bottom, then the
        /// right column, then the lower middle.
        /// </summary>
        private static readonly (float z, float y)[] Centres =
        {
            (0.74f, 0.6f), (0.74f, 0.12f),          // left column
            (2.6f, 0.6f),  (2.6f, 0.12f),           // right column
            (1.3f, 0.12f),                          // middle
        };

        public static int SlotCount => Centres.Length;

        public static BoardRect Slot(int slot)
        {
            (float z, float y) = Centres[((slot % Centres.Length) + Centres.Length) % Centres.Length];
            return new BoardRect(z, y, QuotaPaperWidth, QuotaPaperHeight);
        }

        /// <summary>
        /// A label whose glyph mesh buffer cannot grow must be sized by its parent instead. This
        /// is deliberately a pure layout calculation: the game object decides which text buffer
        /// has that limit, while the logic owns the answer that keeps the fill inside the page.
        /// </summary>
        public static (float width, float height) LabelSize(
            float parentWidth,
            float parentHeight,
            float labelScaleX,
            float labelScaleY,
            float fill)
        {
            // A scale near zero is taken as 1 so that the division cannot blow up.
            float x = Math.Abs(labelScaleX) < 0.0001f ? 1 : Math.Abs(labelScaleX);
            float y = Math.Abs(labelScaleY) < 0.0001f ? 1 : Math.Abs(labelScaleY);
            // A 0.3 wide page with fill 0.9 and label scale 0.01 gives a label width of 27 in its
            // own units.
            return (parentWidth * fill / x, parentHeight * fill / y);
        }

        /// <summary>
        /// A piece of paper held against the board: shrunk if it is larger than the cork, and
        /// moved so no part of it is past the cork's edge.
        /// </summary>
        public static BoardRect Clamp(BoardRect paper)
        {
            var board = Cork;
            // The floor of 1e-4 keeps a zero-sized paper from dividing by zero; the fit never
            // exceeds 1, so paper only shrinks.
            float fit = Math.Min(1, Math.Min(board.Width / Math.Max(paper.Width, 1e-4f), board.Height / Math.Max(paper.Height, 1e-4f)));
            float width = paper.Width * fit, height = paper.Height * fit;
            // After fitting, the low bound is never above the high one, so Clamp cannot throw.
            float z = Math.Clamp(paper.CentreZ, board.Left + width / 2, board.Right - width / 2);
            float y = Math.Clamp(paper.CentreY, board.Bottom + height / 2, board.Top - height / 2);
            return new BoardRect(z, y, width, height);
        }
    }
}
