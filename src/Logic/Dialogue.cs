namespace Overtime.Logic
{
    /// <summary>A piece of text, and whether it was said rather than written.</summary>
    public sealed class Written
    {
        public Written(string text, bool said = false)
        {
            Text = text;
            Said = said;
        }

        public string Text { get; }

        /// <summary>Whether this was said rather than written.</summary>
        public bool Said { get; }
    }

    /// <summary>
    /// A denial: the words it echoes, what is said to deny them, and the fact
    /// it concerns.
    /// </summary>
    public sealed class Denial
    {
        /// <summary>
        /// With no fact given, a denial concerns Fact.Seen.
        /// </summary>
        public Denial(string echo, string deny, Fact fact = Fact.Seen)
        {
            Echo = echo;
            Deny = deny;
            Fact = fact;
        }

        public Fact Fact { get; }
        public string Echo { get; }
        public string Deny { get; }
    }
}
