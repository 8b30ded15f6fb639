using System;
using System.Linq;

namespace overtime {
  /// <summary>
  /// The rules of the month sheet. Day cells hold times as "HH:MM" (two hour digits, or "" when
  /// blank), because sumDataGrid reads the first two characters as hours; month and year totals
  /// are "H:MM" with as many hour digits as needed. Clock times may pass 24:00 for a duty that ends
  /// after midnight. The day part of the clock is 5:00 to 22:00, the night part 22:00 to 5:00.
  /// </summary>
  class Otlib {
    const int Day = 24 * 60;
    const int NightEnd = 5 * 60;     // 深夜 ends at 5:00
    const int NightStart = 22 * 60;  // 深夜 starts at 22:00
    const int SplitRestMin = 4 * 60; // each piece of 分割休息 must be 4 hours or more

    /// <summary>Next free Soshiki key; 1 means no management settings are registered yet.</summary>
    public int NextSono() {
      using (var ent = new OtContext()) return (ent.Soshiki.Max(s => (int?)s.sono) ?? 0) + 1;
    }

    /// <summary>Next free Kinmu key.</summary>
    public int NextKno() {
      using (var ent = new OtContext()) return (ent.Kinmu.Max(s => (int?)s.kno) ?? 0) + 1;
    }

    /// <summary>Next free Kinmugoukei key.</summary>
    public int NextKgno() {
      using (var ent = new OtContext()) return (ent.Kinmugoukei.Max(s => (int?)s.kgno) ?? 0) + 1;
    }

    /// <summary>
    /// The driver's row of Vuntensya: 0 Uid, 1 Unm, 2 kid, 3 knm, 4 jid, 5 jnm, 6 bid, 7 bnm,
    /// 8 法定労働時間, 9 所定労働時間, 10 分休, 11 フェリー, 12 起算日. Missing values, or an unknown driver,
    /// give "".
    /// </summary>
    public string[] LookupUntensya(string uid) {
      using (var ent = new OtContext()) {
        var v = ent.Vuntensya.FirstOrDefault(x => x.Uid == uid);
        if (v == null) return Enumerable.Repeat("", 13).ToArray();
        return new[] { v.Uid, v.Unm, v.kid, v.knm, v.jid, v.jnm, v.bid, v.bnm, v.htrd_hhmm, v.strd_hhmm, v.bunkyu, v.ferry, v.kisanbi }
          .Select(s => s ?? "").ToArray();
      }
    }

    /// <summary>
    /// Reads 起算日 given month first, "MM/DD" or "MMDD", into { "OK", MM, DD }. The day starts every
    /// monthly period, so it has to exist in every month (1 to 28). Anything else gives
    /// { "ERROR", "", "" }.
    /// </summary>
    public string[] setKisanbi(string kisanbi) {
      string s = Half(kisanbi);
      string[] p = s.Contains("/") ? s.Split('/') : s.Length == 4 ? new[] { s.Substring(0, 2), s.Substring(2) } : new string[0];
      if (p.Length == 2 && Number(p[0], 2, out int m) && Number(p[1], 2, out int d) && m >= 1 && m <= 12 && d >= 1 && d <= 28) {
        return new[] { "OK", m.ToString("00"), d.ToString("00") };
      }
      return new[] { "ERROR", "", "" };
    }

    /// <summary>
    /// The twelve months of a year that starts at yyyymm: [1] to [12] are the months in order as
    /// "yyyyMM", [13] the first and [14] the last; [0] is the argument, or "ERROR" when it is no
    /// month (the rest are then "").
    /// </summary>
    public string[] setNenYYYYMM(string yyyymm) {
      string[] a = Enumerable.Repeat("", 15).ToArray();
      string s = Half(yyyymm);
      if (s.Length != 6 || !Number(s, 6, out int n) || n % 100 < 1 || n % 100 > 12) {
        a[0] = "ERROR";
        return a;
      }
      a[0] = s;
      int first = n / 100 * 12 + n % 100 - 1;
      for (int k = 1; k <= 12; k++) {
        int at = first + k - 1;
        a[k] = (at / 12).ToString("0000") + (at % 12 + 1).ToString("00");
      }
      a[13] = a[1];
      a[14] = a[12];
      return a;
    }

    /// <summary>
    /// Turns typed input ("8", "800", "0800", "8:00", full-width digits) into "HH:MM", or "" when it
    /// is blank or no time. hoursPast24 is how many hours past 24:00 are allowed (24 for the end of a duty
    /// that runs into the next day). asLength = 0 reads a clock time, which must stay below 24+hoursPast24 hours;
    /// asLength = 1 reads a length of time, which may reach 24+hoursPast24 hours.
    /// </summary>
    public string SetHHMM(string val, int hoursPast24, int asLength) {
      string s = Half(val);
      int h, m;
      if (s.Contains(":")) {
        string[] p = s.Split(':');
        if (p.Length != 2 || !Number(p[0], 2, out h) || !Number(p[1], 2, out m)) return "";
      } else if (Number(s, 4, out int n)) {
        if (s.Length <= 2) {
          h = n;
          m = 0;
        } else {
          h = n / 100;
          m = n % 100;
        }
      } else {
        return "";
      }
      int t = h * 60 + m;
      int limit = (24 + hoursPast24) * 60;
      if (m > 59 || (asLength == 0 ? t >= limit : t > limit)) return "";
      return Cell(t);
    }

    /// <summary>特例時間: the ferry time when any is given, else the split rest pieces of 4 hours or more.</summary>
    public string CalcBunkuTM(string bunk1, string bunk2, string feri1, string feri2) {
      int? f1 = Minutes(feri1), f2 = Minutes(feri2);
      int t = f1 != null || f2 != null
        ? (f1 ?? 0) + (f2 ?? 0)
        : new[] { Minutes(bunk1) ?? 0, Minutes(bunk2) ?? 0 }.Where(x => x >= SplitRestMin).Sum();
      return t > 0 ? Cell(t) : "";
    }

    /// <summary>拘束時間: start to end (past midnight when the end is earlier) less 特例時間; "" without both times.</summary>
    public string CalcKousokuTM(string st, string ed, string tokurei) {
      if (!Span(st, ed, out int s, out int e)) return "";
      return Cell(Math.Max(0, e - s - (Minutes(tokurei) ?? 0)));
    }

    /// <summary>労働時間: 拘束時間 less the day and the night break; "" without 拘束時間.</summary>
    public string CalcRdTM(string kousoku, string kyukei, string sinyaKyukei) {
      int? k = Minutes(kousoku);
      if (k == null) return "";
      return Cell(Math.Max(0, k.Value - (Minutes(kyukei) ?? 0) - (Minutes(sinyaKyukei) ?? 0)));
    }

    /// <summary>法定時間内残業: work above the scheduled hours (所定) up to the statutory hours (法定); "" when none.</summary>
    public string CalcHTZanTM(string shotei, string rodo, string hotei) {
      int? s = Minutes(shotei), r = Minutes(rodo), h = Minutes(hotei);
      if (s == null || r == null || h == null) return "";
      int z = Math.Min(r.Value, h.Value) - s.Value;
      return z > 0 ? Cell(z) : "";
    }

    /// <summary>時間外労働時間: work beyond the statutory hours (法定); "" when none.</summary>
    public string CalcSTZanTM(string hotei, string rodo) {
      int? h = Minutes(hotei), r = Minutes(rodo);
      if (h == null || r == null) return "";
      int z = r.Value - h.Value;
      return z > 0 ? Cell(z) : "";
    }

    /// <summary>
    /// "OVER" when the break is longer than the part of the duty that lies in the day hours
    /// 5:00 to 22:00, "OK" when it fits, "" when there is nothing to judge.
    /// </summary>
    public string CalcKyukei(string st, string ed, string kyukei) {
      int? k = Minutes(kyukei);
      if (k == null || !Span(st, ed, out int s, out int e)) return "";
      return k.Value > e - s - Night(s, e) ? "OVER" : "OK";
    }

    /// <summary>
    /// 深夜労働時間: the duty's hours in 22:00 to 5:00 less the night break. "" when the duty has no
    /// night hours (or no times), "ZERO" when the break takes them all.
    /// </summary>
    public string CalcSinya(string st, string ed, string sinyaKyukei) {
      if (!Span(st, ed, out int s, out int e)) return "";
      int n = Night(s, e);
      if (n == 0) return "";
      n -= Minutes(sinyaKyukei) ?? 0;
      return n > 0 ? Cell(n) : "ZERO";
    }

    /// <summary>Adds two totals ("H:MM", any number of hour digits; "" counts as 0); "" when the sum is 0.</summary>
    public string CalcTimeSum(string add, string sum) {
      int t = (Minutes(add) ?? 0) + (Minutes(sum) ?? 0);
      return t > 0 ? Total(t) : "";
    }

    /// <summary>The total divided by n (given as text), to the nearest minute, as "H:MM"; "" when it comes to 0.</summary>
    public string CalcTimeAve(string total, string n) {
      int ave = (int)Math.Round((Minutes(total) ?? 0) / double.Parse(n), MidpointRounding.AwayFromZero);
      return ave > 0 ? Total(ave) : "";
    }

    // Minutes of [s, e) that fall in the night part (22:00 to 5:00) of any day.
    static int Night(int s, int e) {
      int n = 0;
      for (int d = 0; d - Day + NightStart < e; d += Day) {
        n += Math.Max(0, Math.Min(e, d + NightEnd) - Math.Max(s, d - Day + NightStart));
      }
      return n;
    }

    // Start and end of a duty in minutes; an end earlier than the start is on the next day.
    static bool Span(string st, string ed, out int s, out int e) {
      int? a = Minutes(st), b = Minutes(ed);
      s = a ?? 0;
      e = b ?? 0;
      if (a == null || b == null) return false;
      if (e < s) e += Day;
      return true;
    }

    // "H:MM", "HH:MM" or "HHH:MM" in minutes; null when blank or no time.
    static int? Minutes(string hhmm) {
      string[] p = Half(hhmm).Split(':');
      if (p.Length != 2 || p[1].Length != 2 || !Number(p[0], 6, out int h) || !Number(p[1], 2, out int m) || m > 59) return null;
      return h * 60 + m;
    }

    static string Cell(int t) => (t / 60).ToString("00") + ":" + (t % 60).ToString("00");

    static string Total(int t) => (t / 60).ToString("0") + ":" + (t % 60).ToString("00");

    // Trimmed, with full-width digits, colon and slash made half-width.
    static string Half(string s) =>
      new string((s ?? "").Trim().Select(c => c >= '０' && c <= '９' ? (char)(c - '０' + '0') : c == '：' ? ':' : c == '／' ? '/' : c).ToArray());

    // 1 to max ASCII digits.
    static bool Number(string s, int max, out int n) {
      n = 0;
      if (s.Length == 0 || s.Length > max || !s.All(c => c >= '0' && c <= '9')) return false;
      n = int.Parse(s);
      return true;
    }
  }
}
