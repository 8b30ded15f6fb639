/*
 * Entity keyed by the string Uid that joins Untensya's three columns with every Soshiki column
 * except its key, one row per Uid.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace overtime
{
    internal class Vuntensya
    {  
        [Key]
        public string Uid { set; get; }
        public string Unm { set; get; }
        public string Sono { set; get; }
        /// <summary>
        /// Unlike in Soshiki, jid, jnm and the last five here are not marked nullable.
        /// </summary>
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
