using System;
using System.Collections.Generic;

namespace Overtime.Logic
{
    /// <summary>One story page the game itself lays before the player (the day's mail, the paper, the shelf's note).</summary>
    public sealed class ArcText
    {
        private ArcText(string id, ArcSurface surface)
        {
            Id = id;
            Surface = surface;
        }

        /// <summary>The document id.</summary>
        public string Id { get; }

        public ArcSurface Surface { get; }

        /// <summary>The dlg bank the keys live in.</summary>
        public string Category => Surface == ArcSurface.Email ? ArcTexts.MailCategory : ArcTexts.PaperCategory;

        public string SenderKey { get; private set; }
        public string FromKey { get; private set; }
        public string SubjectKey { get; private set; }
        public string SubjectLineKey { get; private set; }
        public string BodyKey { get; private set; }
        public string TitleKey { get; private set; }
        public string BriefKey { get; private set; }

        /// <summary>The translation keys the page reads, empty ones skipped.</summary>
        public IEnumerable<string> Keys()
        {
            // The order here fixes the order of the returned keys; title comes before body.
            foreach (var key in new[] { SenderKey, FromKey, SubjectKey, SubjectLineKey, TitleKey, BodyKey, BriefKey })
            {
                if (!string.IsNullOrEmpty(key))
                {
                    yield return key;
                }
            }
        }

        /// <summary>Some lines name the dead: the wording carries <NAMES>, filled from the recorded set.</summary>
        public bool NamesTheDead { get; private set; }

        /// <summary>
        /// The subject, subject line and body keys are built from the id, so renaming an id renames
        /// its translation keys.
        /// </summary>
        internal static ArcText Mail(string id, string sender, string from)
        {
            return new ArcText(id, ArcSurface.Email)
            {
                SenderKey = sender,
                FromKey = from,
                SubjectKey = id + " Subject",
                SubjectLineKey = id + " Subject Line",
                BodyKey = id + " Body",
            };
        }

        internal static ArcText Paper(string id)
        {
            return new ArcText(id, ArcSurface.Paper)
            {
                TitleKey = id + " Title",
                BodyKey = id + " Paragraph",
                BriefKey = id + " Brief",
            };
        }

        /// <summary>
        /// A note's only key is its id itself.
        /// </summary>
        internal static ArcText Note(string id)
        {
            return new ArcText(id, ArcSurface.Note)
            {
                BodyKey = id,
            };
        }

        /// <summary>
        /// Mutates and returns the same instance; it is only used while building the static
        /// catalogue.
        /// </summary>
        internal ArcText WithNames()
        {
            NamesTheDead = true;
            return this;
        }

        public override string ToString()
        {
            return Id;
        }
    }

    /// <summary>
    /// The catalogue of the story's own pages. The arc mails reuse the game's senders and
    /// signatures where they can.
    /// </summary>
    public static class ArcTexts
    {
        public const string MailCategory = "UI Text 5";
        public const string PaperCategory = "Diagetic Text";

        /// <summary>"the recorded missing, in the order they were found" — one substitution.</summary>
        public const string NamesToken = "<NAMES>";

        public const string ManagerSender = "Store Manager";
        public const string ManagerFrom = "FROM: Store Manager";
        public const string SheriffSender = "Arc Sender Sheriff";
        public const string SheriffFrom = "Arc From Sheriff";
        public const string FreightSender = "Arc Sender Freight";
        public const string FreightFrom = "Arc From Freight";
        public const string PowerSender = "Arc Sender Power";
        public const string PowerFrom = "Arc From Power";

        /// <summary>
        /// The pair of PARKSIDEPLAZA pages are one narration split across two pages, so they
        /// seat a quiet note of their own.
        /// </summary>
        public static bool NeedsAQuietPage(string key)
        {
            // Ordinal match, so casing must be exact.
            return string.Equals(key, "PARKSIDEPLAZA1", StringComparison.Ordinal)
                || string.Equals(key, "PARKSIDEPLAZA2", StringComparison.Ordinal);
        }
        public const string QuietNoteKey = "Enjoy your shift!";

        /// <summary>The body or brief key a page should actually show, or null for a headline-only slot.</summary>
        public static string KeyFor(ArcText text, PaperSlot slot)
        {
            if (text == null)
            {
                return null;
            }

            switch (slot)
            {
                case PaperSlot.Headline:
                    return text.TitleKey;
                case PaperSlot.Paragraph:
                    return text.BodyKey;
                case PaperSlot.Brief:
                    return text.BriefKey;
                default:
                    return null;
            }
        }

        /// <summary>Which paper slot a full translation key stands in, if any.</summary>
        public static bool IsPaperSlot(string key, out PaperSlot slot)
        {
            // The out value defaults to Headline even on a miss; read it only when the method
            // returns true.
            slot = PaperSlot.Headline;
            return key != null && PaperSlots.TryGetValue(key, out slot);
        }

        /// <summary>The game's paper keys and the slot each one fills.</summary>
        public static readonly IReadOnlyDictionary<string, PaperSlot> PaperSlots =
            new Dictionary<string, PaperSlot>(StringComparer.Ordinal)
            {
                { "Missing Person Paragraph", PaperSlot.Brief },
                { "ROADWORK DELAYS EXPECTED", PaperSlot.Headline },
                { "PARKSIDEPLAZA1", PaperSlot.Headline },
                { "PARKSIDEPLAZA2", PaperSlot.Paragraph },
            };

        /// <summary>
        /// Linear, ordinal scan of the catalogue; an unknown or null id gives null.
        /// </summary>
        public static ArcText Find(string id)
        {
            foreach (var text in All)
            {
                if (string.Equals(text.Id, id, StringComparison.Ordinal))
                {
                    return text;
                }
            }

            return null;
        }

        /// <summary>"<NAMES>" filled, or emptied where nobody is missing.</summary>
        public static string Fill(string words, IReadOnlyList<string> names)
        {
            // Text without the token is returned as is, including null.
            if (string.IsNullOrEmpty(words) || words.IndexOf(NamesToken, StringComparison.Ordinal) < 0)
            {
                return words;
            }

            // No names turns the token into an empty string, e.g. "Missing: <NAMES>" becomes
            // "Missing: ", while two names join as "A, B".
            var joined = names == null || names.Count == 0 ? string.Empty : string.Join(", ", names);
            return words.Replace(NamesToken, joined);
        }

        /// <summary>
        /// Ids must stay unique; Find returns the first match, and the wire format refers to pages
        /// by id.
        /// </summary>
        public static readonly IReadOnlyList<ArcText> All = new[]
        {
            ArcText.Mail("Arc Email Freight", FreightSender, FreightFrom),
            ArcText.Mail("Arc Email Rota", ManagerSender, ManagerFrom),
            ArcText.Mail("Arc Email Rota 2", ManagerSender, ManagerFrom),
            ArcText.Mail("Arc Email Ernie Back", ManagerSender, ManagerFrom),
            ArcText.Mail("Arc Email Ernie Buried", ManagerSender, ManagerFrom),
            ArcText.Mail("Arc Email Sheriff Notice", SheriffSender, SheriffFrom),
            ArcText.Mail("Arc Email Sheriff Notice 2", SheriffSender, SheriffFrom),
            ArcText.Mail("Arc Email Sheriff Missing", SheriffSender, SheriffFrom).WithNames(),
            ArcText.Mail("Arc Email Sheriff Inquiry", SheriffSender, SheriffFrom),
            ArcText.Mail("Arc Email Sheriff Warrant", SheriffSender, SheriffFrom).WithNames(),
            ArcText.Mail("Arc Email Power", PowerSender, PowerFrom),
            ArcText.Paper("Arc Paper Budd"),
            ArcText.Paper("Arc Paper Marsh"),
            ArcText.Paper("Arc Paper Ernie"),
            ArcText.Paper("Arc Paper Dobbs"),
            ArcText.Paper("Arc Paper Stray"),
            ArcText.Paper("Arc Paper Ambulance"),
            ArcText.Paper("Arc Paper Store"),
            ArcText.Paper("Arc Paper East"),
            ArcText.Note("Arc Note Keys"),
            ArcText.Note("Arc Note Keys 2"),
            ArcText.Note("Arc Note Deputy"),
        };

        /// <summary>Sender and signature keys the arc mails share.</summary>
        public static readonly IReadOnlyList<string> SenderKeys = new[]
        {
            SheriffSender,
            SheriffFrom,
            FreightSender,
            FreightFrom,
            PowerSender,
            PowerFrom,
        };
    }
}
