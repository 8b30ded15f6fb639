using System;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace overtime {
  static class Program {
    [STAThread]
    static void Main() {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      Application.Run(CreateMainForm());
    }

    /// <summary>
    /// The main form, with the host settings it was made for: the sheet's day names (曜日) and dates
    /// follow the thread culture, which is Japanese; kinmu_read reads the grid's font size as a whole
    /// number of points, as on .NET 6 (9 pt), where .NET Framework and Mono start at 8.25 pt; and the
    /// driver combo shows the picked driver before SelectedIndexChanged, which Mono leaves blank when
    /// the driver picked is the one already selected (FormMain_Load blanks the text, not the index).
    /// </summary>
    internal static OverTime CreateMainForm() {
      Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo("ja-JP");
      var form = new OverTime();
      form.Font = new Font(form.Font.FontFamily, 9F);
      var combo = (ComboBox)form.Controls.Find("comboBoxUid", true)[0];
      combo.SelectionChangeCommitted += (s, e) => combo.Text = combo.GetItemText(combo.SelectedItem);
      return form;
    }
  }
}
