using System.Globalization;

namespace Overtime.Logic
{
    /// <summary>
    /// A loaded table's measured shape: display name, id kind, and length (-1 when it did not load).
    /// </summary>
    public sealed class IdTable
    {
        public IdTable(string name, IdKind kind, int length, bool grows = false)
        {
            Name = name;
            Kind = kind;
            Length = length;
            CanGrow = grows;
        }

        public string Name { get; }

        public IdKind Kind { get; }

        public int Length { get; }

        public bool CanGrow { get; }

        public bool Measured
        {
            // A length of -1 marks a table that did not load; zero is still measured.
            get { return Length >= 0; }
        }

        public override string ToString()
        {
            return Name + " " + (Measured ? Length.ToString(CultureInfo.InvariantCulture) : "not loaded");
        }
    }
}
