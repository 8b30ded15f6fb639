using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace overtime.Forms.Tests {
  /// <summary>
  /// A fresh database folder for one test (OtContext reads OT_COMMON_DIR); HOME, and so the
  /// Downloads folder, is a temp folder set in forms.runsettings. Closes every form on the way out.
  /// </summary>
  public abstract class FormTest : IDisposable {
    protected readonly string Dir = Path.Combine(Path.GetTempPath(), "overtime.Forms.Tests", Guid.NewGuid().ToString("N"));
    protected static readonly string Downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    protected FormTest() {
      Environment.SetEnvironmentVariable("OT_COMMON_DIR", Dir);
    }

    public void Dispose() {
      foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
      Environment.SetEnvironmentVariable("OT_COMMON_DIR", null);
      Directory.Delete(Dir, true);
    }

    internal static T Find<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true).Single();

    internal static void Click(Control root, string name) => Find<Button>(root, name).PerformClick();

    internal static void Type(Control root, string name, string text) => Find<Control>(root, name).Text = text;

    /// <summary>Registers organisation 1 (法定 08:00, 所定 07:30, 起算日 04/21) and driver 001 through the settings screen.</summary>
    internal static void Register(bool bunkyu = false, bool ferry = false) {
      using (var f = new FormSettei("EDIT")) {
        f.Show();
        FillSoshiki(f, bunkyu, ferry);
        FillUntensya(f);
      }
    }

    internal static void FillSoshiki(Form f, bool bunkyu = false, bool ferry = false) {
      Type(f, "textBoxKid", "K01");
      Type(f, "textBoxKnm", "アルテ運送");
      Type(f, "textBoxBid", "B01");
      Type(f, "textBoxBnm", "第一運行課");
      Type(f, "textBoxHtrd", "0800");
      Type(f, "textBoxStrd", "730");
      Type(f, "textBoxKisanbi", "0421");
      Find<CheckBox>(f, "checkBoxBunkyu").Checked = bunkyu;
      Find<CheckBox>(f, "checkBoxFerry").Checked = ferry;
      Click(f, "buttonSoshikiSave");
    }

    internal static void FillUntensya(Form f) {
      Type(f, "comboBoxUid", "001");
      Type(f, "textBoxUnm", "山田 太郎");
      Click(f, "buttonUntensyaSave");
    }

    /// <summary>The main form as Main builds it, shown, with driver 001 chosen for the month.</summary>
    internal static OverTime OpenMonth(string yyyymm) {
      OverTime main = Program.CreateMainForm();
      main.Show();
      Type(main, "textBoxYM", yyyymm);
      Pick(Find<ComboBox>(main, "comboBoxUid"), 0);
      return main;
    }

    /// <summary>
    /// A pick from the drop-down list as Mono's list makes it: SelectionChangeCommitted, then
    /// SelectedIndexChanged, both raised even for the item already selected.
    /// </summary>
    internal static void Pick(ComboBox combo, int index) {
      bool same = combo.SelectedIndex == index;
      combo.SelectedIndex = index;
      foreach (string raise in same ? new[] { "OnSelectionChangeCommitted", "OnSelectedIndexChanged" } : new[] { "OnSelectionChangeCommitted" }) {
        typeof(ComboBox).GetMethod(raise, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(combo, new object[] { EventArgs.Empty });
      }
    }

    internal static DataGridViewRow Row(OverTime main, string day) =>
      Find<DataGridView>(main, "dataGridViewKimu").Rows.Cast<DataGridViewRow>().First(r => r.Cells[4].Value.ToString() == day);

    /// <summary>Types a value into a day cell, as the grid commits an edit.</summary>
    internal static void Enter(OverTime main, string day, int column, string value) => Row(main, day).Cells[column].Value = value;

    internal static string[] Cells(OverTime main, string day, params int[] columns) =>
      columns.Select(c => Row(main, day).Cells[c].Value.ToString()).ToArray();
  }

  /// <summary>
  /// Answers the modal dialogs the program opens while a test drives it: message boxes get Yes
  /// (their text is kept in Messages), and each other modal form is handed to the test's action.
  /// </summary>
  sealed class Dialogs : IDisposable {
    public readonly List<string> Messages = new List<string>();
    readonly Timer timer = new Timer { Interval = 50 };
    readonly HashSet<Form> seen = new HashSet<Form>();

    public Dialogs(Action<Form> onDialog = null) {
      timer.Tick += (s, e) => {
        foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && seen.Add(f)).ToList()) {
          if (f.GetType().Name == "MessageBoxForm") {
            Messages.Add(f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f) as string ?? f.Text);
            f.DialogResult = DialogResult.Yes;
          } else {
            // Run from the message loop, not inside this tick, so message boxes it opens are answered too.
            f.BeginInvoke((Action)(() => onDialog?.Invoke(f)));
          }
        }
      };
      timer.Start();
    }

    public void Dispose() => timer.Dispose();
  }
}
