/*
 * Shows a fixed usage text in a read-only, scrollable text box that fills the window.
 */
using System.Drawing;
using System.Windows.Forms;

namespace overtime {
  /// <summary>使い方: how the sheet is used. The one caller passes "" (the top), so the string is not read.</summary>
  public class Help : Form {
    /// <summary>
    /// Line breaks are written as "\r\n" because a multiline TextBox breaks lines only on CR LF.
    /// </summary>
    private const string Usage =
      "【使い方】\r\n" +
      "時間外労働時間管理表は、運転者ごとに日々の勤務時間を入力し、拘束時間・労働時間・時間外労働時間を月ごとに集計します。\r\n\r\n" +
      "【初期設定】\r\n" +
      "設定ボタンで組織（会社・事業所・部署）と法定労働時間・所定労働時間・起算日（MM/DD）・分休・フェリーの有無を登録し、運転者を登録します。\r\n\r\n" +
      "【入力】\r\n" +
      "運転者と年月(YYYYMM)を選び、読込を押します。起算日から1か月分の行が表示されます。\r\n" +
      "開始時刻・終業時刻・休憩時間(5:00-22:00)・深夜休憩時間(22:00-5:00)を 800 や 8:00 のように入力します。" +
      "翌日にまたがる終業は 26:30 のように入力できます。\r\n" +
      "分割休息は1回4時間以上、分割休息とフェリー乗船は同時に入力できません。\r\n" +
      "休日指定は 1 で○、スペースで空白になります（ダブルクリックや休日ボタンでも切り替えます）。\r\n" +
      "同じ日の2運行目は、回数をダブルクリックするか運行追加ボタンで行を追加します。\r\n" +
      "行の入力は Ctrl+C / Ctrl+V で複写、Delete またはクリアーで消去できます。\r\n\r\n" +
      "【保存】\r\n" +
      "保存を押すと勤務と月合計が保存されます。\r\n\r\n" +
      "【結果出力】\r\n" +
      "月報・月報一覧・年報一覧の Excel ファイルをダウンロードフォルダーに作成します。\r\n";

    public Help(string topic) {
      Text = "使い方";
      ClientSize = new Size(640, 420);
      // Because the box is docked to fill the form and the form keeps its default sizable border,
      // the text follows the window as it is resized.
      Controls.Add(new TextBox {
        Name = "textBoxHelp", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
        Dock = DockStyle.Fill, Text = Usage
      });
    }
  }
}
