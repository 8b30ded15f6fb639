/*
 * Checks Otlib's time arithmetic directly, without forms, case by case. Each case follows the
 * string conventions the grid relies on: a blank input gives a blank result, and some checks
 * return a word such as OK, OVER, ERROR or ZERO in place of a time.
 */
using Xunit;

namespace overtime.Forms.Tests {
  /// <summary>The rules of Otlib: day cells are "HH:MM" or "", totals "H:MM".</summary>
  public class OtlibTests {
    readonly Otlib otlib = new Otlib();

    /// <summary>
    /// The second argument allows hours past 24 ("2630" becomes 26:30). With the third set, "2400"
    /// is kept as 24:00 instead of being blanked. Minutes of 60 or any non-digit text give a blank.
    /// </summary>
    [Theory]
    [InlineData("8:30", 0, 0, "08:30")]
    [InlineData("０８：３０", 0, 0, "08:30")]
    [InlineData("7", 0, 1, "07:00")]
    [InlineData("2630", 24, 0, "26:30")]
    [InlineData("2400", 0, 0, "")]
    [InlineData("2400", 0, 1, "24:00")]
    [InlineData("12:60", 0, 0, "")]
    [InlineData("8時", 0, 0, "")]
    public void Typed_times_become_HH_MM_or_blank(string typed, int hoursPast24, int asLength, string cell) =>
      Assert.Equal(cell, otlib.SetHHMM(typed, hoursPast24, asLength));

    [Theory]
    // start, end, 特例, 休憩, 深夜休憩 → 拘束, 労働, 深夜
    [InlineData("03:00", "10:00", "", "", "", "07:00", "07:00", "02:00")]
    [InlineData("21:00", "23:00", "", "", "01:00", "02:00", "01:00", "ZERO")]
    [InlineData("08:00", "", "", "01:00", "", "", "", "")]
    public void Duty_work_and_night_hours(string st, string ed, string tokurei, string kyukei, string sinyaKyukei, string kousoku, string rodo, string sinya) {
      Assert.Equal(kousoku, otlib.CalcKousokuTM(st, ed, tokurei));
      Assert.Equal(rodo, otlib.CalcRdTM(kousoku, kyukei, sinyaKyukei));
      Assert.Equal(sinya, otlib.CalcSinya(st, ed, sinyaKyukei));
    }

    [Theory]
    [InlineData("20:00", "06:00", "03:00", "OK")]
    [InlineData("20:00", "06:00", "03:01", "OVER")]
    [InlineData("", "17:00", "01:00", "")]
    public void A_break_may_not_exceed_the_day_part_of_the_duty(string st, string ed, string kyukei, string verdict) =>
      Assert.Equal(verdict, otlib.CalcKyukei(st, ed, kyukei));

    [Theory]
    [InlineData("03:59", "05:00", "", "", "05:00")]
    [InlineData("04:00", "", "02:00", "01:30", "03:30")]
    [InlineData("", "", "", "", "")]
    public void Split_rest_pieces_of_four_hours_count_unless_ferry_time_is_given(string b1, string b2, string f1, string f2, string tokurei) =>
      Assert.Equal(tokurei, otlib.CalcBunkuTM(b1, b2, f1, f2));

    [Theory]
    // 所定, 労働, 法定 → 法定時間内残業, 時間外
    [InlineData("07:30", "07:45", "08:00", "00:15", "")]
    [InlineData("07:30", "07:00", "08:00", "", "")]
    [InlineData("07:30", "", "08:00", "", "")]
    public void Overtime_splits_at_the_scheduled_and_the_statutory_hours(string shotei, string rodo, string hotei, string hoteinai, string jikangai) {
      Assert.Equal(hoteinai, otlib.CalcHTZanTM(shotei, rodo, hotei));
      Assert.Equal(jikangai, otlib.CalcSTZanTM(hotei, rodo));
    }

    [Theory]
    [InlineData("45:30", "60:45", "106:15")]
    [InlineData("", "1:05", "1:05")]
    [InlineData("", "", "")]
    public void Totals_add_past_a_hundred_hours(string add, string sum, string total) =>
      Assert.Equal(total, otlib.CalcTimeSum(add, sum));

    [Theory]
    [InlineData("0:18", "12", "0:02")]
    [InlineData("", "12", "")]
    public void Averages_round_to_the_minute(string total, string n, string average) =>
      Assert.Equal(average, otlib.CalcTimeAve(total, n));

    [Theory]
    [InlineData("0421", "OK,04,21")]
    [InlineData("04/29", "ERROR,,")]
    [InlineData("", "ERROR,,")]
    public void The_start_day_is_read_month_first(string kisanbi, string parts) =>
      Assert.Equal(parts, string.Join(",", otlib.setKisanbi(kisanbi)));

    [Fact]
    public void A_month_past_twelve_gives_no_year() =>
      Assert.Equal("ERROR", otlib.setNenYYYYMM("202413")[0]);
  }
}
