/*
 * Entity keyed by the int kgno whose rows hold a Uid and a yyyymm with further string columns,
 * followed by the same thirteen columns that Vuntensya declares besides Uid.
 */
namespace overtime
{
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    internal class Vkinmugoukei
    {
        /// <summary>
        /// By EF Core convention an int key like this is generated by the database on insert, so
        /// callers need not set kgno.
        /// </summary>
        [Key]
        public int kgno { set; get; }
        public string Uid { set; get; }
        public string yyyymm { set; get; }
        public string kkhhmm { set; get; }
        public string synkyuuhhmm { set; get; }
        public string trhhmm { set; get; }
        public string kyuflg { set; get; }
        public string jgaihhmm { set; get; }
        public string hnaizanhhmm { set; get; }
        public string rdhhmm { set; get; }
        public string syrdhhmm { set; get; }
        public string kjrdhhmm { set; get; }
        public string kshhmm { set; get; }
        public string bunk1 { set; get; }
        public string bunk2 { set; get; }
        public string feri1 { set; get; }
        public string feri2 { set; get; }

        /// <summary>
        /// None of these is marked nullable here, whereas Soshiki allows null for jid, jnm and its
        /// last five.
        /// </summary>
        public string Unm { set; get; }
        public string Sono { set; get; }
        public string kid { set; get; }
        public string knm { set; get; }
        public string jid { set; get; }
        public string jnm { set; get; }
        public string bid { set; get; }
        public string bnm { set; get; }
        public string htrd_hhmm { set; get; }
        public string strd_hhmm { set; get; }
        public string bunkyu { set; get; }
        public string ferry { set; get; }
        public string kisanbi { set; get; }
    }
}
