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
    /// The main form, with the two host settings it was laid out for: the sheet's day names (曜日)
    /// and dates follow the thread culture, which is Japanese; and kinmu_read reads the grid's font
    /// size as a whole number of points, as on .NET 6 (9 pt), where .NET Framework and Mono start at
    /// 8.25 pt.
    /// </summary>
    internal static OverTime CreateMainForm() {
      Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo("ja-JP");
      var form = new OverTime();
      form.Font = new Font(form.Font.FontFamily, 9F);
      return form;
    }
  }
}
