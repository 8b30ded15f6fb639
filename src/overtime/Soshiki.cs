/*
 * Entity keyed by the int sono with string columns; jid, jnm and the five after bnm may be null,
 * while kid, knm, bid and bnm may not.
 */
using System.ComponentModel.DataAnnotations;

namespace overtime
{
    public class Soshiki
    {
        [Key]
        public int sono { set; get; }
        public string kid { set; get; }
        public string knm { set; get; }
        public string? jid { set; get; }
        public string? jnm { set; get; }
        public string bid { set; get; }
        public string bnm { set; get; }
        public string? htrd_hhmm { set; get; }
        public string? strd_hhmm { set; get; }
        public string? bunkyu { set; get; }
        public string? ferry { set; get; }
        public string? kisanbi { set; get; }
    }
}
