/*
 * Holds a fixed, in-code table of customer specs and answers three questions about it: the spec
 * for a dialogue id, the distinct donor ids, and the specs with card art. Each spec is built from
 * a dialogue id, a donor dialogue id, a photo number and a person. Every query walks the one
 * static array in declaration order, so row order decides which spec Find returns and the order of
 * the lists the other methods build. The public string arrays are plain id lists kept beside the
 * table. No method here changes the table, and each list-returning query builds a fresh list per
 * call.
 */
using System;
using System.Collections.Generic;

namespace Overtime.Logic {
    public static class CustomerRoster {
        /// <summary>
        /// Takes photo before person, the same order as the CustomerSpec constructor it forwards
        /// to.
        /// </summary>
        private static CustomerSpec New(string id, string donor, int photo, string person) {
            return new CustomerSpec(id, donor, photo, person);
        }

        /// <summary>
        /// Builds the same spec as New with the last two arguments swapped: person comes before
        /// photo here. So CardFromBody("206", "161", name, 121) equals New("206", "161", 121,
        /// name). A swapped call fails to compile because one argument is an int and the other a
        /// string.
        /// </summary>
        private static CustomerSpec CardFromBody(string id, string donor, string person, int photo) { return new CustomerSpec(id, donor, photo, person); }

        public static readonly string[] Copies = { "56", "207", "209", "211", "213", "215", "217", "218", "219", "221", "222", "224", "226", "230", "232", "235", "238", "241", "244", "245", "312", "314", "318", "323", "325", "327", "330", "337", "339", "341", "342", "343", "344", "345", "346", "347", "348", "349", "351", "352", "353", "365", "366", "367", "368", "369", "370", "371", "372", "373", "510", "516" };
        public static readonly string[] HaroldBrant = { "55", "56" };

        public static readonly string[] StoryBodies = { "95", "185" };

        /// <summary>
        /// Declaration order matters because Find returns the first row whose dialogue id matches,
        /// and Donors and WithCardArt list results in this order. Several persons appear on more
        /// than one row with the same donor and photo but different dialogue ids. The chained calls
        /// on some rows return the CustomerSpec that is stored, so each element is one finished
        /// spec.
        /// </summary>
        private static readonly CustomerSpec[] Roster = {
            New("55", "54", 28, "Harold Brant"),
            New("56", "57", 28, "Harold Brant"),
            CardFromBody("206", "161", "Craig Harrelson", 121),
            CardFromBody("207", "161", "Craig Harrelson", 121),
            CardFromBody("208", "168", "Crystal Compton", 122),
            CardFromBody("209", "168", "Crystal Compton", 122),
            CardFromBody("210", "101", "Grace Wong", 123),
            CardFromBody("211", "101", "Grace Wong", 123),
            CardFromBody("212", "87", "Greta Darling", 124),
            CardFromBody("213", "87", "Greta Darling", 124),
            New("214", "95", 46, "Rimple Urkel"),
            New("215", "95", 46, "Rimple Urkel"),
            New("216", "132", 74, "Dylan Pike"),
            New("217", "132", 74, "Dylan Pike"),
            New("218", "179", 98, "Frankie Bell"),
            New("219", "167", 88, "Kelechi Okafor"),
            New("220", "171", 92, "Oswald Snoot"),
            New("221", "195", 114, "Yvonne Johnson"),
            New("222", "190", 109, "Tiana King"),
            New("223", "160", 85, "Ren Takahashi").Until(8),
            New("224", "182", 101, "John Smith"),
            New("225", "117", 63, "Elise Hart"),
            New("226", "185", 104, "Molly Foster"),
            New("227", "187", 106, "Nolan Sterling"),
            New("228", "115", 115, "Dale Rusk"),
            New("229", "115", 115, "Dale Rusk"),
            New("230", "115", 115, "Dale Rusk"),
            New("231", "29", 116, "Marlene Ossey"),
            New("232", "29", 116, "Marlene Ossey"),
            New("233", "29", 116, "Marlene Ossey"),
            New("234", "99", 117, "Wendell Pike"),
            New("235", "99", 117, "Wendell Pike"),
            New("236", "99", 117, "Wendell Pike"),
            New("237", "37", 118, "Priya Raman"),
            New("238", "37", 118, "Priya Raman"),
            New("239", "37", 118, "Priya Raman"),
            New("240", "106", 119, "Gus Halloran"),
            New("241", "106", 119, "Gus Halloran"),
            New("242", "106", 119, "Gus Halloran"),
            New("243", "159", 120, "Corinne Vasquez").Until(8),
            New("244", "159", 120, "Corinne Vasquez"),
            New("245", "159", 120, "Corinne Vasquez"),
            New("310", "51", 125, "Lyle Budd").On(3),
            New("311", "51", 125, "Lyle Budd").On(6),
            New("373", "51", 125, "Lyle Budd").On(6),
            New("312", "51", 125, "Lyle Budd").On(9),
            New("313", "163", 126, "Linda Marsh").From(4),
            New("314", "21", 127, "Kyle Marsh").From(6).After("313", "LindaMarsh"),
            New("315", "174", 128, "Elmer Grady"),
            New("316", "61", 129, "Otis Weller").From(3),
            New("317", "177", 130, "Dean Tolliver"),
            New("318", "177", 130, "Dean Tolliver").From(5),
            New("319", "172", 131, "Tyrell Mack"),
            New("320", "78", 132, "Carla Ruiz").From(4),
            New("321", "66", 133, "Bev Harlan").From(4),
            New("322", "169", 134, "Earl Dobbs").From(3),
            New("323", "169", 134, "Earl Dobbs").From(5),
            New("324", "178", 135, "Harlan Voss").From(3),
            New("325", "121", 136, "Ernie Stamper").From(6).After("ManagerErnie"),
            New("326", "205", 137, "Chester Pike"),
            New("327", "205", 137, "Chester Pike").From(5),
            New("328", "191", 138, "Wes Colter").From(5),
            New("329", "25", 139, "Opal Vance"),
            New("330", "25", 139, "Opal Vance").From(5),
            New("331", "176", 140, "Bobbie Jo Kettle").From(8),
            New("332", "69", 141, "Gordon Shaw"),
            New("333", "67", 142, "Maureen Tate"),
            New("334", "80", -1, "Agnes Mulcahy"),
            New("335", "181", 144, "Hank Sorrell").From(6),
            New("336", "46", 145, "Wanda Pruitt"),
            New("337", "46", 145, "Wanda Pruitt").From(4),
            New("338", "29", 116, "Marlene Ossey").From(5).After("231|233"),
            New("339", "29", 116, "Marlene Ossey").From(5).After("231|233"),
            New("340", "192", 146, "Lionel Abernathy").From(3),
            New("341", "192", 146, "Lionel Abernathy").From(5),
            New("342", "38", 147, "Rosalind Hagen"),
            New("343", "47", 148, "Tammy Oakes"),
            New("344", "59", 149, "Curtis Lowe"),
            New("345", "9", 150, "Paula Greer"),
            New("346", "70", 151, "Marty Olsen"),
            New("347", "198", 152, "Minh Tran"),
            New("348", "122", 153, "Kiet Sombat"),
            New("349", "83", 154, "Glenn Sutter"),
            New("351", "157", 156, "Otto Reinholt").From(10),
            New("352", "152", 157, "Helen Faraday").From(10),
            New("353", "204", 158, "Keiko Mori").From(10),
            New("360", "5", 4, "Tommy Delgado"),
            New("362", "183", 102, "Labron Knight"),
            New("363", "91", 42, "Richard McCree"),
            New("364", "103", 56, "Tyler Brackett"),
            New("365", "33", 20, "Martha Collins"),
            New("366", "48", 25, "Amelia Kramer"),
            New("367", "76", 35, "Dmitri Volkov"),
            New("368", "98", 50, "Evan Walker"),
            New("369", "128", 70, "Victor Hale"),
            New("370", "126", 68, "Rolf Bush"),
            New("371", "127", 69, "Diane Hays"),
            New("372", "193", 112, "Trey Banks"),
            CardFromBody("374", "183", "Russell Crane", 175).From(3),
            New("500", "51", 125, "Lyle Budd"),
            New("501", "21", 127, "Kyle Marsh"),
            New("502", "163", 126, "Linda Marsh"),
            New("503", "163", 126, "Linda Marsh"),
            New("504", "169", 134, "Earl Dobbs"),
            New("505", "169", 134, "Earl Dobbs"),
            New("506", "99", 117, "Wendell Pike"),
            New("507", "99", 117, "Wendell Pike"),
            New("508", "78", 132, "Carla Ruiz"),
            New("509", "81", 159, "Hector Alvarez"),
            New("510", "81", 159, "Hector Alvarez"),
            New("511", "78", 132, "Carla Ruiz"),
            New("512", "78", 132, "Carla Ruiz"),
            New("513", "29", 116, "Marlene Ossey"),
            New("514", "29", 116, "Marlene Ossey"),
            New("515", "178", 135, "Harlan Voss"),
            New("516", "178", 135, "Harlan Voss"),
            New("517", "178", 135, "Harlan Voss"),
        };

        /// <summary>
        /// Exposes the backing array itself through the read-only interface, with no copy made per
        /// call.
        /// </summary>
        public static IReadOnlyList<CustomerSpec> All { get { return Roster; } }

        /// <summary>
        /// Linear ordinal search: returns the first row whose DialogueId equals the argument
        /// exactly (case-sensitive, no trimming), or null when none does. With the table as written
        /// no two rows share a dialogue id, so first-match never hides a row.
        /// </summary>
        public static CustomerSpec Find(string dialogueId) {
            foreach (CustomerSpec spec in Roster) {
                if (string.Equals(spec.DialogueId, dialogueId, StringComparison.Ordinal)) return spec;
            }

            return null;
        }

        /// <summary>
        /// Collects each distinct DonorDialogueId once, in order of first appearance. For example,
        /// rows "206" and "207" both name donor "161", so "161" is added once, at the position of
        /// row "206". Donor "29" first appears on row "231", and its later rows add nothing.
        /// </summary>
        public static IReadOnlyList<string> Donors() {
            List<string> donors = new List<string>();
            foreach (CustomerSpec spec in Roster) {
                // List.Contains uses ordinal string equality and keeps first-seen order, at the
                // cost of a scan of the result for each row.
                if (!donors.Contains(spec.DonorDialogueId)) donors.Add(spec.DonorDialogueId);
            }

            return donors;
        }

        /// <summary>
        /// Filters on HasCardArt into a new list in roster order; when no row qualifies the result
        /// is empty, not null.
        /// </summary>
        public static IReadOnlyList<CustomerSpec> WithCardArt() {
            List<CustomerSpec> cards = new List<CustomerSpec>();
            foreach (CustomerSpec spec in Roster) {
                if (spec.HasCardArt) cards.Add(spec);
            }

            return cards;
        }
    }
}
