/*
 * Entity keyed by the string Uid; its Sono is a string, unlike Soshiki's int key sono.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace overtime
{
    internal class Untensya
    {
        [Key]
        public string Uid { set; get; }
        public string Unm { set; get; }
        public string Sono { set; get; }
    }
}
