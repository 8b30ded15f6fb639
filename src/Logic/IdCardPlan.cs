using System.Globalization;

namespace Overtime.Logic
{
    /// <summary>
    /// Decides how a recorded id card photo id is handled. Parsing is culture-invariant: the id crossed the wire
    /// as text.
    /// </summary>
    public static class IdCardPlan
    {
        /// <summary>The string for "no photo on file".</summary>
        public const string NoCardPhotoId = "-1";

        /// <summary>
        /// A missing or unparsable id, or one at or above the catalog's count, means no card; a negative id or one
        /// inside the catalog is kept as recorded.
        /// </summary>
        public static IdCardOutcome For(string photoId, int cards)
        {
            // Blank ids and anything MissingText treats as missing both mean no card.
            if(string.IsNullOrWhiteSpace(photoId) || MissingText.IsMissing(photoId))
                return IdCardOutcome.NoCard;
            int parsed;
            if(!int.TryParse(photoId, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                return IdCardOutcome.NoCard;
            // Negative ids are kept as recorded regardless of the catalog size.
            if(parsed < 0)
                return IdCardOutcome.AsRecorded;
            // A catalog count of zero or less falls back to 115.
            int catalog = cards > 0 ? cards : 115;
            return parsed >= catalog ? IdCardOutcome.NoCard : IdCardOutcome.AsRecorded;
        }

        /// <summary>The value itself, ready to cross the wire: the recorded id as sent, the plain -1 otherwise.</summary>
        public static string PhotoIdToUse(string photoId, int cards)
        {
            // A kept id is passed through as the original text, not reformatted from the parsed
            // number.
            return For(photoId, cards) != IdCardOutcome.NoCard ? photoId : NoCardPhotoId;
        }
    }
}
