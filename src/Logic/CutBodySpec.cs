namespace Overtime.Logic {
    /// <summary>
    /// An unused slot placed on an existing donor. It becomes possible from FromNight and can carry
    /// an optional plate.
    /// </summary>
    public sealed class CutBodySpec {
        public CutBodySpec(string dialogueId, CutBodyKind kind, string donorDialogueId, int fromNight, string plate = null) {
            DialogueId = dialogueId;
            Kind = kind;
            DonorDialogueId = donorDialogueId;
            FromNight = fromNight;
            Plate = plate;
        }

        public string DialogueId { get; }

        public CutBodyKind Kind { get; }

        // The person whose photo, name and asset the slot carries.
        public string DonorDialogueId { get; }

        // First night the slot can exist.
        public int FromNight { get; }

        // The plate number, or null when there is none.
        public string Plate { get; }

        public override string ToString() {
            return DialogueId + " on " + DonorDialogueId + (Plate == null ? string.Empty : " as " + Plate);
        }
    }
}
