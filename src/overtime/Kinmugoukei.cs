/*
 * Defines an entity row that EF Core maps through the Kinmugoukei set of OtContext. It reuses most
 * of the string column names of Kinmu, but besides its key it has only Uid and yyyymm to tell rows
 * apart.
 */
namespace overtime
{
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    class Kinmugoukei
    {
        /// <summary>
        /// kgno is the only key, so nothing here stops two rows from sharing the same Uid and
        /// yyyymm.
        /// </summary>
        [Key]
        public int kgno { get; set; }
        public string Uid { get; set; }
        public string yyyymm { get; set; }
        public string kkhhmm { get; set; }
        public string synkyuuhhmm { get; set; }     // 合計深夜休憩時間
        public string trhhmm { get; set; }          // 合計遅刻時間
        public string kyuflg { get; set; }          // 休日フラグ
        public string jgaihhmm { get; set; }        // 会社指定時間外日数
        public string hnaizanhhmm { get; set; }     // 就業規則休日日数
        public string rdhhmm { get; set; }          // 合計法定休日労働時間
        public string syrdhhmm { get; set; }        // 合計所定休日労働時間
        public string kjrdhhmm { get; set; }        // 合計法定日労働時間
        public string kshhmm { get; set; }          // 合計深夜労働時間
        /// <summary>
        /// Every value here is a string, including the minute and day counts, so any arithmetic
        /// must parse them first.
        /// </summary>
        public string bunk1 { get; set; }           // 分 給与計算：有休加算時
        public string bunk2 { get; set; }           // 分 給与計算：欠勤時
        public string feri1 { get; set; }           // 分 給与計算ｻﾏ-ﾀ-ｲﾑ勤務時の振替労働日数
        public string feri2 { get; set; }           // 分 給与計算:法定休日時の振替労働日数
    }
}
