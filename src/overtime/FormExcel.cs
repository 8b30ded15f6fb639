using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace overtime {
  /// <summary>
  /// 結果出力: runs the main form's report handlers for the month (and driver) chosen there. Each
  /// writes its workbook to the Downloads folder.
  /// </summary>
  public class FormExcel : Form {
    public FormExcel() {
      Text = "結果出力";
      FormBorderStyle = FormBorderStyle.FixedDialog;
      StartPosition = FormStartPosition.CenterParent;
      MaximizeBox = false;
      MinimizeBox = false;
      ClientSize = new Size(300, 180);
      NewButton("buttonTsuki", "月報（運転者）", 15, (s, e) => Run(m => m.ExportTsuki()));
      NewButton("buttonTsukiGou", "月報一覧", 55, (s, e) => Run(m => m.ExportTsukiGou()));
      NewButton("buttonNen", "年報一覧", 95, (s, e) => Run(m => m.ExportNen()));
      CancelButton = NewButton("buttonClose", "閉じる", 135, (s, e) => Close());
    }

    private Button NewButton(string name, string text, int top, EventHandler click) {
      var b = new Button { Name = name, Text = text, Location = new Point(20, top), Size = new Size(260, 32) };
      b.Click += click;
      Controls.Add(b);
      return b;
    }

    private void Run(Action<OverTime> export) {
      export(Application.OpenForms.OfType<OverTime>().First());
    }
  }
}
