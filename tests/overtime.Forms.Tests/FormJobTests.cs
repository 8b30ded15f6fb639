/*
 * Drives the real program through its forms under Xvfb. Each test gets a fresh database folder
 * from FormTest and usually registers organisation 1 and driver 001 first. It then opens the April
 * 2024 period on the main form, types into day cells and clicks buttons. Results are checked in
 * grid cells, labels, saved database rows and the Excel reports written to Downloads. Modal
 * dialogs are answered by Dialogs, which records the message texts.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ClosedXML.Excel;
using Xunit;

namespace overtime.Forms.Tests {
  /// <summary>The program's jobs, driven through its own forms under Xvfb.</summary>
  public class FormJobTests : FormTest {
    [Fact]
    public void First_start_registers_the_organisation_and_a_driver_through_the_settings_screen() {
      OverTime main;
      // The settings screen opens twice, first with the organisation fields shown and then with
      // the driver fields, so the handler chooses which set to fill by whether the comboBoxSono
      // panel is visible.
      using (var dialogs = new Dialogs(f => {
        if (Find<ComboBox>(f, "comboBoxSono").Parent.Visible) FillSoshiki(f); else FillUntensya(f);
        f.Close();
      })) {
        main = Program.CreateMainForm();
        main.Show();
        // Both notices must appear in this order, which shows the organisation is asked for before
        // the driver.
        Assert.Equal(new[] { "管理設定が未登録です。設定画面を表示します。", "運転者が未登録です。運転者登録画面を表示します。" }, dialogs.Messages);
      }
      Assert.Equal("001 山田 太郎", Find<ComboBox>(main, "comboBoxUid").GetItemText(Find<ComboBox>(main, "comboBoxUid").Items[0]));
      using (var ent = new OtContext()) {
        Soshiki s = ent.Soshiki.Single();
        // The start day typed as "0421" is stored as "04/21", and bunkyu stays blank because the
        // split-rest box was left unchecked.
        Assert.Equal(new[] { "1", "08:00", "07:30", "04/21", "" }, new[] { s.sono.ToString(), s.htrd_hhmm, s.strd_hhmm, s.kisanbi, s.bunkyu });
        Assert.Equal("1", ent.Untensya.Single(u => u.Uid == "001").Sono);
      }
    }

    [Fact]
    public void Choosing_a_driver_loads_the_period_from_the_start_day() {
      Register();
      OverTime main = OpenMonth("202404");
      var grid = Find<DataGridView>(main, "dataGridViewKimu");
      // The period runs from the start day 04/21 to 05/20, giving 30 rows, with 05/20 in the last
      // row.
      Assert.Equal(30, grid.Rows.Count);
      Assert.Equal(new[] { "04/21", "日", "1" }, Cells(main, "04/21", 4, 5, 6));
      Assert.Equal("05/20", grid.Rows[29].Cells[4].Value);
      Assert.Equal(new[] { "08:00", "07:30", "04/21" }, new[] { "labelhtrd_hhmm", "labelstrd_hhmm", "labelKisanbi" }.Select(n => Find<Label>(main, n).Text));
      // Clearing the selection and typing a code that was never registered makes the read button
      // answer with a prompt for a driver code instead of loading rows.
      Find<ComboBox>(main, "comboBoxUid").SelectedIndex = -1;
      Type(main, "comboBoxUid", "999");
      using (var dialogs = new Dialogs()) {
        Click(main, "buttonKinmuRead");
        Assert.Equal(new[] { "運転者コードを入力して下さい。" }, dialogs.Messages);
      }
    }

    [Fact]
    public void Editing_days_recalculates_their_rows_and_the_total() {
      Register();
      OverTime main = OpenMonth("202404");
      Enter(main, "04/22", 7, "800");
      Enter(main, "04/22", 8, "1930");
      Enter(main, "04/22", 9, "100");
      Enter(main, "04/23", 7, "2000");
      Enter(main, "04/23", 8, "0600");
      // The night break is typed in full-width digits, which must be accepted like ASCII.
      Enter(main, "04/23", 10, "１００");
      // 開始 終業 休憩 深夜休憩 | 時間外 法内残 労働 深夜 拘束
      int[] cols = { 7, 8, 9, 10, 17, 18, 19, 20, 22 };
      // For 04/22, the 11:30 duty minus a 1:00 break gives 10:30 of work. Work beyond the
      // statutory 08:00 is 02:30, and the 00:30 between 07:30 and 08:00 is the in-law overtime.
      Assert.Equal(new[] { "08:00", "19:30", "01:00", "", "02:30", "00:30", "10:30", "", "11:30" }, Cells(main, "04/22", cols));
      // For 04/23, 20:00 to 06:00 spans midnight for 10:00 of duty. The night hours from 22:00 to
      // 05:00 are 7:00, and the 01:00 night break leaves 06:00.
      Assert.Equal(new[] { "20:00", "06:00", "", "01:00", "01:00", "00:30", "09:00", "06:00", "10:00" }, Cells(main, "04/23", cols));
      // Totals use the unpadded H:MM form: 2:30 + 1:00 = 3:30 and 11:30 + 10:00 = 21:30.
      Assert.Equal(new[] { "3:30", "1:00", "19:30", "6:00", "21:30" }, Cells(main, "合計", 17, 18, 19, 20, 22));
    }

    [Fact]
    public void A_break_beyond_the_day_hours_is_refused() {
      Register();
      OverTime main = OpenMonth("202404");
      Enter(main, "04/22", 7, "2200");
      // "2900" means 05:00 the next day, so the whole 7-hour duty is night time. Any daytime break
      // is refused, reset to 00:00, and work stays at 07:00.
      Enter(main, "04/22", 8, "2900");
      Enter(main, "04/22", 9, "030");
      Assert.Equal(new[] { "00:00", "07:00", "07:00" }, Cells(main, "04/22", 9, 19, 20));
      Assert.Contains("日中の勤務時間を超える休憩は入力できません", Find<Label>(main, "labelMsg").Text);
    }

    [Fact]
    public void Split_rest_shortens_the_duty_and_gives_way_to_ferry_time() {
      Register(bunkyu: true, ferry: true);
      OverTime main = OpenMonth("202404");
      Enter(main, "04/22", 7, "600");
      Enter(main, "04/22", 8, "3000");
      Enter(main, "04/22", 11, "300");
      // A 3-hour first split rest is rejected with a message because each piece must be at least 4
      // hours.
      Assert.Contains("分割休息1は4時間以上取得して下さい", Find<Label>(main, "labelMsg").Text);
      Enter(main, "04/22", 11, "400");
      Enter(main, "04/22", 12, "500");
      // 分割休息1 2 フェリー1 | 特例 拘束
      int[] cols = { 11, 12, 13, 15, 22 };
      // The split rests 4:00 + 5:00 make 09:00 of 特例, cutting the 24:00 duty to 15:00.
      Assert.Equal(new[] { "04:00", "05:00", "", "09:00", "15:00" }, Cells(main, "04/22", cols));
      Enter(main, "04/22", 13, "200");
      // Entering ferry time clears both split rests, and 特例 becomes the 02:00 of ferry time, so
      // duty is 22:00.
      Assert.Equal(new[] { "", "", "02:00", "02:00", "22:00" }, Cells(main, "04/22", cols));
    }

    [Fact]
    public void Saving_stores_the_month_and_saving_again_updates_it() {
      Register();
      OverTime main = OpenMonth("202404");
      Enter(main, "04/22", 7, "800");
      Enter(main, "04/22", 8, "1930");
      Click(main, "buttonKimuSave");
      // Saving twice must update the month in place: the count stays at 30 rows, not 60.
      Click(main, "buttonKimuSave");
      using (var ent = new OtContext()) {
        Assert.Equal(30, ent.Kinmu.Count(k => k.Uid == "001" && k.yyyymm == "202404"));
        Kinmu day = ent.Kinmu.Single(k => k.hi == new DateTime(2024, 4, 22));
        Assert.Equal(new[] { "08:00", "19:30", "03:30", "11:30" }, new[] { day.sthhmm, day.edhhmm, day.jgaihhmm, day.kshhmm });
        Assert.Equal("3:30", ent.Kinmugoukei.Single().jgaihhmm);
      }
      Click(main, "buttonKinmuRead");
      // After reading back from the database the first cell is filled, and the computed values
      // survive the round trip.
      Assert.NotEqual("", Cells(main, "04/22", 0)[0]);
      Assert.Equal(new[] { "03:30", "3:30" }, new[] { Cells(main, "04/22", 17)[0], Cells(main, "合計", 17)[0] });
    }

    [Fact]
    public void The_three_reports_are_written_to_Downloads() {
      Register();
      OverTime main = OpenMonth("202404");
      Enter(main, "04/22", 7, "800");
      Enter(main, "04/22", 8, "1930");
      Click(main, "buttonKimuSave");
      // The folder is removed first so the files checked below can only come from this run.
      if (Directory.Exists(Downloads)) Directory.Delete(Downloads, true);
      using (var dialogs = new Dialogs(f => {
        foreach (string b in new[] { "buttonTsuki", "buttonTsukiGou", "buttonNen" }) Click(f, b);
        f.Close();
      })) {
        Click(main, "button1");
        // The handler clicks all three report buttons, and each save produces one confirmation.
        Assert.Equal(3, dialogs.Messages.Count(m => m.StartsWith("ダウンロードフォルダーに保存しました。")));
      }
      string today = DateTime.Now.ToString("yyyyMMdd");
      using (var wb = new XLWorkbook(Path.Combine(Downloads, "月報_" + today + "_001_山田太郎.xlsx"))) {
        IXLWorksheet ws = wb.Worksheet("202404");
        Assert.Equal(new[] { "04/22", "03:30" }, new[] { ws.Cell(6, 1).GetString(), ws.Cell(6, 3).GetString() });
        Assert.Equal(new[] { "合計", "3:30" }, new[] { ws.Cell(35, 1).GetString(), ws.Cell(35, 3).GetString() });
      }
      using (var wb = new XLWorkbook(Path.Combine(Downloads, "月報一覧_" + today + ".xlsx"))) {
        Assert.Equal(new[] { "001", "山田 太郎", "3:30" }, new[] { "A5", "B5", "C5" }.Select(c => wb.Worksheet("1").Cell(c).GetString()));
      }
      using (var wb = new XLWorkbook(Path.Combine(Downloads, "年報一覧_" + today + ".xlsx"))) {
        // The annual sheet covers the twelve months 202404 to 202503. Its average is 3:30 / 12 =
        // 17.5 minutes, which rounds to 0:18.
        Assert.Equal(new[] { "202404", "202503", "3:30", "3:30", "0:18" }, new[] { "C4", "N4", "C5", "O5", "P5" }.Select(c => wb.Worksheet("1").Cell(c).GetString()));
      }
    }

    [Fact]
    public void The_help_button_opens_the_usage_text() {
      Register();
      OverTime main = OpenMonth("202404");
      Click(main, "buttonTop");
      // Help is not modal, so it is looked up among the open forms rather than caught by Dialogs.
      Help help = Application.OpenForms.OfType<Help>().Single();
      Assert.Contains("【使い方】", Find<TextBox>(help, "textBoxHelp").Text);
    }
  }
}
