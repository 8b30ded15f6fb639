using System.Collections.Generic;

namespace Overtime.Logic
{
    /// <summary>
    /// A generated customer body and its tells.
    /// </summary>
    public sealed class GeneratedBody
    {
        public GeneratedBody(string body, string person, bool shippedCopy, IReadOnlyList<Tell> tells)
        {
            Body = body;
            Person = person;
            ShippedCopy = shippedCopy;
            Tells = tells;
        }

        public string Body { get; }
        public string Person { get; }

        /// <summary>
        /// True when `Body` is a body the game already ships a copy of; its
        /// tells' ids then start five places later.
        /// </summary>
        public bool ShippedCopy { get; }
        public IReadOnlyList<Tell> Tells { get; }

        /// <summary>The dialogue id of tell `tell` (zero based).</summary>
        public string IdFor(int tell)
        {
            // Copied bodies skip the first five ids, so tell 0 maps to id 5.
            return GeneratedCast.IdFor(Body, ShippedCopy ? 5 + tell : tell);
        }
    }

    /// <summary>
    /// Everything the generated cast asks the game to carry.
    /// </summary>
    public sealed class GeneratedTables
    {
        public List<GeneratedBody> Bodies { get; } = new List<GeneratedBody>();

        /// <summary>The generated dialogue.</summary>
        public ContentTable Dialogue { get; } = new ContentTable();

        /// <summary>speaker id, character, display name.</summary>
        public List<(string SpeakerId, string Character, string Name)> Rows { get; } =
            new List<(string, string, string)>();
    }
}
