/*
 * Defines an entity shape that EF Core maps through the Kinmu set of OtContext into the SQLite
 * database, with no logic of its own.
 */
namespace overtime
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    class Kinmu
    {
        /// <summary>
        /// As an int marked [Key], kno is the primary key, and EF Core treats it as store-generated
        /// by convention because OnModelCreating adds no configuration.
        /// </summary>
        [Key]
        public int kno { get; set; }
        public string Uid { get; set; }
        public DateTime hi { get; set; }
        /// <summary>
        /// Neither hi nor yyyymm is derived from the other, so this class does not keep them
        /// consistent.
        /// </summary>
        public string yyyymm { get; set; }
        public int hino { get; set; }
        public string sthhmm { get; set; }
        public string edhhmm { get; set; }
        public string kkhhmm { get; set; }
        public string synkyuuhhmm { get; set; }
        public string trhhmm { get; set; }
        public string kyuflg { get; set; }
        public string jgaihhmm { get; set; }
        public string hnaizanhhmm { get; set; }
        public string rdhhmm { get; set; }
        public string syrdhhmm { get; set; }
        public string kjrdhhmm { get; set; }
        public string kshhmm { get; set; }
        public string bunk1 { get; set; }
        public string bunk2 { get; set; }
        public string feri1 { get; set; }
        public string feri2 { get; set; }
    }
}
