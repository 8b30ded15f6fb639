namespace Overtime.Logic
{
    /// <summary>
    /// One random event the roller may pick: its id, the schedule slot it replays, whether it
    /// happens once per save, the nights between which it fits (both bounds left out) and its
    /// weight.
    /// </summary>
    public sealed class RandomEventSpec
    {
        private readonly int _afterDay;
        private readonly int _beforeDay;

        public RandomEventSpec(string id, int eventIndex, bool oneTimeEvent, int afterDay, int beforeDay, int weight)
        {
            Id = id;
            EventIndex = eventIndex;
            OneTimeEvent = oneTimeEvent;
            _afterDay = afterDay;
            _beforeDay = beforeDay;
            Weight = weight;
        }

        public string Id { get; }
        public int EventIndex { get; }
        public bool OneTimeEvent { get; }
        public int Weight { get; }

        public bool FitsDay(int day) => day > _afterDay && day < _beforeDay;
    }
}
