/*
 * Lets a user pick a driver and a year-month, view and edit that driver's working times in a grid,
 * and store them through the OtContext data context. kinmu_read builds a 23-column DataTable of
 * stored daily rows, adds blank rows for any missing day of the period that begins on the
 * labelKisanbi start day, appends the stored monthly total row, and binds it to dataGridViewKimu.
 * Editing a cell runs dataGridViewKimu_CellValueChanged, which recomputes that row's derived times
 * through Otlib and then has sumDataGrid rebuild the one total row. buttonKimuSave_Click reads the
 * same fixed column positions back to insert, update or delete records and then reloads. Other
 * handlers write ClosedXML workbooks into the user's Downloads folder. The labels filled from the
 * driver lookup (statutory and scheduled hours, period start day, split-rest and ferry flags)
 * decide column visibility and feed the calculations, so a driver must be chosen before reading.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ClosedXML.Excel;

namespace overtime {
  public partial class OverTime : Form {
    /// <summary>
    /// Daily work records for the selected driver and month. kinmu_read and the monthly export fill
    /// it with a query, and the save handler refills it with a one-record lookup, so what it holds
    /// depends on whichever of these ran last.
    /// </summary>
    private List<Kinmu> Kinmus { get; set; }
    /// <summary>
    /// Monthly total records. Each caller queries it by driver and year-month, or by key while
    /// saving. kinmu_read and the export turn each element into a row whose date column reads "合計".
    /// </summary>
    private List<Kinmugoukei> Kinmugoukeis { get; set; }
    /// <summary>
    /// One Kinmu instance is shared by every insert in buttonKimuSave_Click. Each new daily row
    /// overwrites all of its fields, and the instance is then added to a freshly created context.
    /// </summary>
    private Kinmu KinmuN { get; set; } = new();
    /// <summary>
    /// Shared the same way as KinmuN, for inserting a new monthly total row when the save loop
    /// meets a "合計" row whose key column is empty.
    /// </summary>
    private Kinmugoukei KinmugoukeiN { get; set; } = new();
    /// <summary>
    /// Rows of the Vkinmugoukei view used by the two list exports. Both sort it by Sono and then
    /// Uid, so the rows for one Sono value arrive together.
    /// </summary>
    private List<Vkinmugoukei> Vkinmugoukeis { get; set; }

    /// <summary>
    /// Driver list read on form load and ordered by Uid. Its count decides whether the form offers
    /// to open driver registration.
    /// </summary>
    private List<Vuntensya> Vuntensyas { get; set; }

    /// <summary>
    /// Every database operation in the form assigns a new OtContext here and disposes it before
    /// returning. No context stays open between handler calls.
    /// </summary>
    private OtContext ent;
    /// <summary>
    /// Warning text built up while cells are edited and shown in labelMsg. Each warning is first
    /// removed and then appended, so it appears at most once. dataGridViewKimu_SelectionChanged
    /// clears it.
    /// </summary>
    private string strMsg = "";
    /// <summary>
    /// The nine strCopy fields form a one-row clipboard. Ctrl+C fills them from the input columns 7
    /// to 14 and 16 of the current row, and Ctrl+V writes them back. They start empty, so pasting
    /// before any copy blanks those cells.
    /// </summary>
    private string strCopySt = "";
    private string strCopyEd = "";
    private string strCopyKyu = "";
    private string strCopysynkyuuhhmm = "";
    private string strCopybunk1 = "";
    private string strCopybunk2 = "";
    private string strCopyferi1 = "";
    private string strCopyferi2 = "";
    private string strCopykyuflg = "";

    public OverTime() {
      InitializeComponent();
      var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
      var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
      this.Text = "時間外労働時間管理表　Ver " + version.Major.ToString() + "." + version.Minor.ToString() + "." + version.Build.ToString();
    }

    /// <summary>
    /// Resets the header to an empty state, binds the driver combo and checks that setup exists.
    /// The settings handlers call it again after their dialogs close, so it also acts as a full
    /// refresh of the driver list and labels.
    /// </summary>
    private void FormMain_Load(object sender, EventArgs e) {
      Otlib otlib = new Otlib();
      int intY = 0;
      // Defaults the year-month box to the current month in the six-digit YYYYMM form that
      // kinmu_read and the month buttons parse by position.
      textBoxYM.Text = DateTime.Now.ToString("yyyyMM");
      DataTable dt = new DataTable();
      ent = new OtContext();
      // Uses a short-lived context only to read the driver list. The context is disposed right
      // after the DataTable is filled.
      Vuntensyas = ent.Vuntensya.OrderBy(o => o.Uid).ToList();
      dt.Columns.Add("運転者ID", typeof(string));
      dt.Columns.Add("運転者名", typeof(string));
      foreach (Vuntensya v in Vuntensyas) {
        DataRow row;
        row = dt.NewRow();
        row["運転者ID"] = v.Uid;
        // The display text is the Uid, a space, then the name. buttonTsukiExcel_Click later splits
        // this text on spaces to get the name back, so the format matters.
        row["運転者名"] = v.Uid + " " + v.Unm;
        dt.Rows.Add(row);
      }
      intY = Vuntensyas.Count;
      ent.Dispose();
      // While DataSource is being assigned, before DisplayMember and ValueMember are set, WinForms
      // can report a DataRowView as the combo's text or value. This is why several handlers return
      // early on the string "System.Data.DataRowView".
      comboBoxUid.DataSource = dt;
      comboBoxUid.DisplayMember = "運転者名";
      comboBoxUid.ValueMember = "運転者ID";
      // Blanking the text leaves no driver chosen, so nothing is read until the user picks one.
      // The grid is unbound at the same time.
      comboBoxUid.Text = "";
      dataGridViewKimu.DataSource = null;
      labelhtrd_hhmm.Text = "";
      labelstrd_hhmm.Text = "";
      labelKisanbi.Text = "";
      labelSoshiki.Text = "";
      labelbunkyu.Text = "";
      labelferry.Text = "";
      labelMsg.Text = "";
      // When NextSono returns 1, the form treats the management settings as not yet registered. It
      // offers the settings form in "ADD" mode and then reruns this method to pick up the new
      // data. If the user answers No, the form stays empty.
      if (otlib.NextSono() == 1) {
        if (MessageBox.Show("管理設定が未登録です。設定画面を表示します。", "初期設定して下さい", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes) {
          ent.Dispose();
          FormSettei SubForm = new FormSettei("ADD");
          SubForm.ShowDialog();
          FormMain_Load(this, EventArgs.Empty);
        }
      } else {
        // This check runs only when the settings exist. With zero drivers loaded it offers the
        // driver registration form ("ADD_U") and then reloads through this method again.
        if (intY == 0) {
          if (MessageBox.Show("運転者が未登録です。運転者登録画面を表示します。", "初期設定して下さい", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes) {
            ent.Dispose();
            FormSettei SubForm = new FormSettei("ADD_U");
            SubForm.ShowDialog();
            FormMain_Load(this, EventArgs.Empty);
          }
        }
      }
    }

    private void splitContainerBase_Panel1_Paint(object sender, PaintEventArgs e) {
    }

    /// <summary>
    /// Opens the settings form for editing and reloads afterwards. The reload clears the driver
    /// selection and unbinds the grid, so the user has to choose the driver again.
    /// </summary>
    private void buttonSettei_Click(object sender, EventArgs e) {
      FormSettei SubForm = new FormSettei("EDIT");
      SubForm.ShowDialog();
      FormMain_Load(this, EventArgs.Empty);
    }

    private void buttonEnd_Click(object sender, EventArgs e) {
      Close();
    }

    /// <summary>
    /// Each of the three guards below shows the same prompt. They cover an empty combo, the
    /// DataRowView text seen during binding, and typed text that matches no list item. A read then
    /// happens with a font-size change of 0.
    /// </summary>
    private void buttonKinmuRead_Click(object sender, EventArgs e) {
      labelMsg.Text = "";
      if (comboBoxUid.Text == "" || comboBoxUid.Text == null) {
        MessageBox.Show("運転者コードを入力して下さい。");
        return;
      }
      if (comboBoxUid.Text == "System.Data.DataRowView") {
        MessageBox.Show("運転者コードを入力して下さい。");
        return;
      }
      // SelectedValue is null when the typed text matches no item in the bound table. The
      // null-conditional call turns that into a null string, which the next check rejects.
      string strUid = comboBoxUid.SelectedValue?.ToString();
      if (strUid == null || strUid == "") {
        MessageBox.Show("運転者コードを入力して下さい。");
        return;
      }
      kinmu_read(0);
    }

    /// <summary>
    /// Saves the bound table row by row. Rows whose date column reads "合計" go to Kinmugoukei and
    /// all other rows go to Kinmu. An empty key column means the row is new. Each write uses its
    /// own context and SaveChanges call, so rows written before a failure stay stored. The final
    /// reload brings back the keys created by the inserts.
    /// </summary>
    private void buttonKimuSave_Click(object sender, EventArgs e) {
      int intNo = 0;
      if (comboBoxUid.Text == "" || comboBoxUid.Text == null) {
        MessageBox.Show("運転者コードを入力して下さい。");
        return;
      }
      if (comboBoxUid.Text == "System.Data.DataRowView") {
        MessageBox.Show("運転者コードを入力して下さい。");
        return;
      }
      string strUid = comboBoxUid.SelectedValue?.ToString();
      if (strUid == null || strUid == "") {
        MessageBox.Show("運転者コードを入力して下さい。");
        return;
      }
      Otlib otlib = new Otlib();
      // addf is 1 when a daily row should be kept (inserted or updated) and 0 when it should be
      // skipped if new or deleted if already stored.
      int addf = 0;
      // DataGridViewからDataTableを取得
      var dtk = (DataTable)dataGridViewKimu.DataSource;
      // 行ごとにINSERT or UPDATE
      for (int i = 0; i < dtk.Rows.Count; i++) {
        // 日付に「合計」の時は合計テーブルにUPDATE、INSERT
        if (dtk.Rows[i][4].ToString() == "合計") {
          // 「合計」の上書き
          if (dtk.Rows[i][0].ToString() == "") {
            // INSERT
            ent = new OtContext();
            // New total row: the key comes from NextKgno, and columns 9 to 22 of the row are
            // copied into the record. In a total row produced by sumDataGrid, column 16 holds the
            // count of marked holidays rather than a mark.
            KinmugoukeiN.kgno = otlib.NextKgno();
            KinmugoukeiN.Uid = dtk.Rows[i][1].ToString();
            KinmugoukeiN.yyyymm = dtk.Rows[i][2].ToString();
            KinmugoukeiN.kkhhmm = dtk.Rows[i][9].ToString();          // 拘束時間
            KinmugoukeiN.synkyuuhhmm = dtk.Rows[i][10].ToString();    // 深夜休憩時間
            KinmugoukeiN.bunk1 = dtk.Rows[i][11].ToString();          // 分割休息1
            KinmugoukeiN.bunk2 = dtk.Rows[i][12].ToString();          // 分割休息2
            KinmugoukeiN.feri1 = dtk.Rows[i][13].ToString();          // ﾌｪﾘｰ乗船1
            KinmugoukeiN.feri2 = dtk.Rows[i][14].ToString();          // ﾌｪﾘｰ乗船2
            KinmugoukeiN.trhhmm = dtk.Rows[i][15].ToString();         // 特定運転
            // 休日指定
            if (dtk.Rows[i][16].ToString() == null || dtk.Rows[i][16].ToString() == "") {
              KinmugoukeiN.kyuflg = "";
            } else {
              KinmugoukeiN.kyuflg = dtk.Rows[i][16].ToString();
            }
            KinmugoukeiN.jgaihhmm = dtk.Rows[i][17].ToString();       // 時間外
            KinmugoukeiN.hnaizanhhmm = dtk.Rows[i][18].ToString();    // 法内残
            KinmugoukeiN.rdhhmm = dtk.Rows[i][19].ToString();         // 労働
            KinmugoukeiN.syrdhhmm = dtk.Rows[i][20].ToString();       // 深夜
            KinmugoukeiN.kjrdhhmm = dtk.Rows[i][21].ToString();       // 休日
            KinmugoukeiN.kshhmm = dtk.Rows[i][22].ToString();         // 拘束
            ent.Kinmugoukei.Add(KinmugoukeiN);
            ent.SaveChanges();
            ent.Dispose();
          } else {
            // Existing total row: column 0 holds the kgno. The query returns at most one record,
            // and its fields are overwritten from the same columns as an insert. A non-numeric key
            // makes int.Parse throw.
            intNo = int.Parse(dtk.Rows[i][0].ToString());
            ent = new OtContext();
            Kinmugoukeis = ent.Kinmugoukei.Where(t => t.kgno.Equals(intNo)).ToList().Take(1).ToList();
            foreach (Kinmugoukei r in Kinmugoukeis) {
              r.kkhhmm = dtk.Rows[i][9].ToString();          // 拘束時間
              r.synkyuuhhmm = dtk.Rows[i][10].ToString();     // 深夜休憩時間
              r.bunk1 = dtk.Rows[i][11].ToString();          // 分割休息1
              r.bunk2 = dtk.Rows[i][12].ToString();          // 分割休息2
              r.feri1 = dtk.Rows[i][13].ToString();          // ﾌｪﾘｰ乗船1
              r.feri2 = dtk.Rows[i][14].ToString();          // ﾌｪﾘｰ乗船2
              r.trhhmm = dtk.Rows[i][15].ToString();         // 特定運転
              // 休日指定
              if (dtk.Rows[i][16].ToString() == null || dtk.Rows[i][16].ToString() == "") {
                r.kyuflg = "";
              } else {
                r.kyuflg = dtk.Rows[i][16].ToString();
              }
              r.jgaihhmm = dtk.Rows[i][17].ToString();       // 時間外
              r.hnaizanhhmm = dtk.Rows[i][18].ToString();    // 法内残
              r.rdhhmm = dtk.Rows[i][19].ToString();         // 労働
              r.syrdhhmm = dtk.Rows[i][20].ToString();       // 深夜
              r.kjrdhhmm = dtk.Rows[i][21].ToString();       // 休日
              r.kshhmm = dtk.Rows[i][22].ToString();         // 拘束
            }
            ent.SaveChanges();
            ent.Dispose();
          }
        } else {
          // 日付に「合計」以外の時は勤務TBLにUPDATE、INSERT
          addf = 0;
          // Column 6 is the run count for the day. A row with count above 1 (an extra run added by
          // addUnkou) is kept only if column 7, the start time, is filled. A count of 1 is always
          // kept. For example, count "2" with an empty start gives addf 0: the row is not inserted
          // if new and is deleted if stored.
          if (int.Parse(dtk.Rows[i][6].ToString()) > 1) {
            if (dtk.Rows[i][7].ToString() == "" || dtk.Rows[i][7].ToString() == null) {
              addf = 0;
            } else {
              addf = 1;
            }
          } else {
            addf = 1;
          }
          // A row that has never been stored carries "" in column 0. kinmu_read and addUnkou both
          // create blank rows this way.
          if (dtk.Rows[i][0].ToString() == "") {
            if (addf != 0) {
              // INSERT
              ent = new OtContext();
              // The key comes from NextKno. Column 3 holds the yyyy/MM/dd text that kinmu_read
              // wrote, and it is parsed back into the hi date. The daily start and end times are
              // stored only for these non-total rows.
              KinmuN.kno = otlib.NextKno();
              KinmuN.Uid = dtk.Rows[i][1].ToString();
              KinmuN.yyyymm = dtk.Rows[i][2].ToString();
              KinmuN.hi = DateTime.Parse(dtk.Rows[i][3].ToString());
              KinmuN.hino = int.Parse(dtk.Rows[i][6].ToString());
              KinmuN.sthhmm = dtk.Rows[i][7].ToString();       // 始業
              KinmuN.edhhmm = dtk.Rows[i][8].ToString();       // 終業
              KinmuN.kkhhmm = dtk.Rows[i][9].ToString();       // 休憩
              KinmuN.synkyuuhhmm = dtk.Rows[i][10].ToString(); // 深夜休憩
              KinmuN.bunk1 = dtk.Rows[i][11].ToString();       // 分割休息1
              KinmuN.bunk2 = dtk.Rows[i][12].ToString();       // 分割休息2
              KinmuN.feri1 = dtk.Rows[i][13].ToString();       // ﾌｪﾘｰ乗船1
              KinmuN.feri2 = dtk.Rows[i][14].ToString();       // ﾌｪﾘｰ乗船2
              KinmuN.trhhmm = dtk.Rows[i][15].ToString();      // 特定運転
              // 休日指定
              if (dtk.Rows[i][16].ToString() == null || dtk.Rows[i][16].ToString() == "") {
                KinmuN.kyuflg = "";
              } else {
                KinmuN.kyuflg = dtk.Rows[i][16].ToString();
              }
              KinmuN.jgaihhmm = dtk.Rows[i][17].ToString();    // 時間外
              KinmuN.hnaizanhhmm = dtk.Rows[i][18].ToString(); // 法内残
              KinmuN.rdhhmm = dtk.Rows[i][19].ToString();      // 労働
              KinmuN.syrdhhmm = dtk.Rows[i][20].ToString();    // 深夜
              KinmuN.kjrdhhmm = dtk.Rows[i][21].ToString();    // 休日
              KinmuN.kshhmm = dtk.Rows[i][22].ToString();      // 拘束
              ent.Kinmu.Add(KinmuN);
              ent.SaveChanges();
              ent.Dispose();
            }
          } else {
            // An existing daily row keeps its kno in column 0, and addf then chooses between
            // deleting and updating it.
            intNo = int.Parse(dtk.Rows[i][0].ToString());
            if (addf == 0) {
              // DELETE
              ent = new OtContext();
              // Single requires exactly one Kinmu with that key. It throws when none or more than
              // one is found, and the loop stops at that row.
              Kinmu kinmu = ent.Kinmu.Single(x => x.kno == intNo);
              ent.Kinmu.Remove(kinmu);
              ent.SaveChanges();
              ent.Dispose();
            } else {
              // UPDATE
              ent = new OtContext();
              // Update path: at most one record is fetched. The count in column 6 is rewritten
              // along with every time column, so a row whose count changed keeps its key.
              Kinmus = ent.Kinmu.Where(t => t.kno.Equals(intNo)).ToList().Take(1).ToList();
              foreach (Kinmu r in Kinmus) {
                r.hino = int.Parse(dtk.Rows[i][6].ToString());
                r.sthhmm = dtk.Rows[i][7].ToString();       // 始業
                r.edhhmm = dtk.Rows[i][8].ToString();       // 終業
                r.kkhhmm = dtk.Rows[i][9].ToString();       // 休憩
                r.synkyuuhhmm = dtk.Rows[i][10].ToString(); // 深夜休憩
                r.bunk1 = dtk.Rows[i][11].ToString();       // 分割休息1
                r.bunk2 = dtk.Rows[i][12].ToString();       // 分割休息2
                r.feri1 = dtk.Rows[i][13].ToString();       // ﾌｪﾘｰ乗船1
                r.feri2 = dtk.Rows[i][14].ToString();       // ﾌｪﾘｰ乗船2
                r.trhhmm = dtk.Rows[i][15].ToString();      // 特定運転
                // 休日指定
                if (dtk.Rows[i][16].ToString() == null || dtk.Rows[i][16].ToString() == "") {
                  r.kyuflg = "";
                } else {
                  r.kyuflg = dtk.Rows[i][16].ToString();
                }
                r.jgaihhmm = dtk.Rows[i][17].ToString();    // 時間外
                r.hnaizanhhmm = dtk.Rows[i][18].ToString(); // 法内残
                r.rdhhmm = dtk.Rows[i][19].ToString();      // 労働
                r.syrdhhmm = dtk.Rows[i][20].ToString();    // 深夜
                r.kjrdhhmm = dtk.Rows[i][21].ToString();    // 休日
                r.kshhmm = dtk.Rows[i][22].ToString();      // 拘束
              }
              ent.SaveChanges();
              ent.Dispose();
            }
          }
        }
      }
      // The reload rebuilds the grid from the database, so keys created by inserts appear and
      // removed rows disappear.
      kinmu_read(0);
    }

    /// <summary>
    /// Writes a one-sheet monthly report for the selected driver. It reads the same Kinmu and
    /// Kinmugoukei rows as kinmu_read, then writes the sheet directly from those lists: header
    /// lines, one line per daily record, then the total lines. Which columns appear depends on the
    /// current header labels.
    /// </summary>
    private void buttonTsukiExcel_Click(object sender, EventArgs e) {
      string strYM = textBoxYM.Text.ToString();
      if (strYM == null || strYM == "") {
        MessageBox.Show("年月を入力して下さい。");
        return;
      }
      string strUid = comboBoxUid.SelectedValue?.ToString();
      // The driver name is recovered from the combo text "Uid name". With two parts the second is
      // the name. With three parts the second and third are joined without a space, e.g. "12 A B"
      // gives "AB". With one part, or four or more parts, the name stays "".
      string[] strUn = comboBoxUid.Text.ToString().Split(" ");
      string strUnm = "";

      #region "運転者名取得 long.Text.Split(" ")"
      if (strUn.Length == 0 || strUn.Length == 1) {
        strUnm = "";
      }
      if (strUn.Length == 2) {
        strUnm = strUn[1].ToString();
      }
      if (strUn.Length == 3) {
        strUnm = strUn[1].ToString() + strUn[2].ToString();
      }
      #endregion

      // The driver check runs after the name has been taken from the text. A DataRowView text
      // returns silently, without a prompt.
      if (strUid == null || strUid == "") {
        MessageBox.Show("運転者コードを入力して下さい。");
        return;
      }
      if (comboBoxUid.Text == "System.Data.DataRowView") {
        return;
      }
      // The header values and column choices come from the labels filled by the driver lookup, so
      // they describe the driver currently selected.
      string strhtrdhhmm = labelhtrd_hhmm.Text;
      string strstrdhhmm = labelstrd_hhmm.Text;
      string strsoshiki = labelSoshiki.Text;

      DataTable dt = new DataTable();
      // Excel保存
      try {
        // The whole build runs inside try, so any failure while querying, writing or saving ends
        // in a message box showing the exception text.
        ent = new OtContext();
        // 勤務データ取得
        Kinmus = ent.Kinmu.Where(t => t.yyyymm.Equals(strYM) && t.Uid.Equals(strUid)).ToList().OrderBy(t => t.hi).ToList();
        // 合計データ取得
        Kinmugoukeis = ent.Kinmugoukei.Where(t => t.yyyymm.Equals(strYM) && t.Uid.Equals(strUid)).ToList();


        dt.Columns.Add("勤務No", typeof(int));
        dt.Columns.Add("運転者ID", typeof(string));
        dt.Columns.Add("年月", typeof(string));
        dt.Columns.Add("年月日", typeof(string));
        dt.Columns.Add("日付", typeof(string));
        dt.Columns.Add("曜日", typeof(string));
        dt.Columns.Add("回数", typeof(string));
        dt.Columns.Add("開始時刻", typeof(string));
        dt.Columns.Add("終業時刻", typeof(string));
        dt.Columns.Add("休憩時間", typeof(string));
        dt.Columns.Add("深夜休憩時間", typeof(string));
        dt.Columns.Add("分割休息１", typeof(string));
        dt.Columns.Add("分割休息２", typeof(string));
        dt.Columns.Add("フェリー乗船１", typeof(string));
        dt.Columns.Add("フェリー乗船２", typeof(string));
        dt.Columns.Add("特例時間", typeof(string));
        dt.Columns.Add("休日労働", typeof(string));
        dt.Columns.Add("時間外労働時間", typeof(string));
        dt.Columns.Add("法定時間内残業", typeof(string));
        dt.Columns.Add("労働時間全て", typeof(string));
        dt.Columns.Add("深夜労働時間", typeof(string));
        dt.Columns.Add("休日労働時間", typeof(string));
        dt.Columns.Add("拘束時間", typeof(string));
        foreach (Kinmu row in Kinmus) {
          dt.Rows.Add(
            row.kno,
            row.Uid,
            row.yyyymm,
            row.hi.ToString("yyyy/MM/dd"),
            row.hi.ToString("MM/dd"),
            row.hi.ToString("ddd"),
            row.hino,
            row.sthhmm,
            row.edhhmm,
            row.kkhhmm,
            row.synkyuuhhmm,
            row.bunk1,
            row.bunk2,
            row.feri1,
            row.feri2,
            row.trhhmm,
            row.kyuflg,
            row.jgaihhmm,
            row.hnaizanhhmm,
            row.rdhhmm,
            row.syrdhhmm,
            row.kjrdhhmm,
            row.kshhmm
          );
        }
        // 月合計追加
        foreach (Kinmugoukei row in Kinmugoukeis) {
          dt.Rows.Add(
            row.kgno,
            row.Uid,
            row.yyyymm,
            "",
            "合計",
            "",
            "",
            "",
            "",
            row.kkhhmm,      // 拘束時間
            row.synkyuuhhmm, // 深夜休憩時間
            row.bunk1,      // 分割休息1
            row.bunk2,      // 分割休息2
            row.feri1,      // ﾌｪﾘｰ乗船1
            row.feri2,      // ﾌｪﾘｰ乗船2
            row.trhhmm,     // 特定運転
            row.kyuflg,
            row.jgaihhmm,   // 時間外
            row.hnaizanhhmm,// 法内残
            row.rdhhmm,     // 労働
            row.syrdhhmm,   // 深夜
            row.kjrdhhmm,   // 休日        
            row.kshhmm      // 拘束
          );
        }
        ent.Dispose();

        // The only sheet is named after the year-month text. Row 1 holds the title, period, Uid,
        // name and statutory hours. Row 2 holds the organization and scheduled hours. Row 4 holds
        // the column headers.
        var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add(strYM.ToString());
        // Excel作成
        int i = 0;
        // x is the running column number and i the running row number. Each header or value is
        // placed with x++, so skipping an optional column moves every later column one place left.
        int x = 0;
        i++;
        ws.PageSetup.PaperSize = XLPaperSize.A4Paper;  // 用紙サイズの設定
        ws.PageSetup.PageOrientation = XLPageOrientation.Landscape; // 用紙の向きを変える
        ws.PageSetup.Margins.Left = 0.5;                    // 左余白
        ws.PageSetup.Margins.Right = 0.5;                   // 右余白
        ws.PageSetup.Header.Center.AddText("月報", XLHFOccurrence.AllPages);  // 中央ヘッダ
        ws.PageSetup.Header.Left.AddText("&P/&N", XLHFOccurrence.AllPages);   // 左側ヘッダページ番号
        ws.PageSetup.Header.Right.AddText("&D &T", XLHFOccurrence.AllPages);  // 右側ヘッダ日時
        ws.ShowGridLines = false;                           // 枠線非表示
        ws.Cell("A" + i.ToString()).Value = "時間外労働時間　月報";
        ws.Cell("A" + i.ToString()).Style.Font.SetBold().Font.FontSize = 16;
        // The year-month text is split by position into year and month. For "YYYYMM" this prints
        // "YYYY年 MM月". Text shorter than six characters makes Substring throw.
        ws.Cell("F" + i.ToString()).Value = strYM.ToString().Substring(0, 4) + "年 " + strYM.ToString().Substring(4, 2) + "月";
        ws.Cell("F" + i.ToString()).Style.Font.SetBold().Font.FontSize = 16;
        ws.Cell("H" + i.ToString()).Value = strUid;
        ws.Cell("H" + i.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
        ws.Cell("I" + i.ToString()).Value = strUnm;
        ws.Cell("I" + i.ToString()).Style.Font.SetBold().Font.FontSize = 16;
        ws.Cell("L" + i.ToString()).Value = "法定労働時間 " + strhtrdhhmm;
        i++;
        ws.Cell("B" + i.ToString()).Value = strsoshiki;
        ws.Cell("L" + i.ToString()).Value = "所定労働時間 " + strstrdhhmm;
        i++;
        i++;
        x++; ws.Cell(i, x).Value = "日付";
        ws.Columns(x.ToString()).Width = 5;
        ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        ws.Cell(i, x).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
        ws.Cell(i, x).Style.Alignment.SetWrapText();
        ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
        ws.Cell(i, x).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
        x++; ws.Cell(i, x).Value = "曜日";
        ws.Columns(x.ToString()).Width = 5;
        ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        ws.Cell(i, x).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
        ws.Cell(i, x).Style.Alignment.SetWrapText();
        ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
        ws.Cell(i, x).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
        x++; ws.Cell(i, x).Value = "時間外労働時間";
        ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        ws.Cell(i, x).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
        ws.Cell(i, x).Style.Alignment.SetWrapText();
        ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
        ws.Cell(i, x).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
        // Scheduled hours of exactly "08:00" omit the within-statutory overtime column. The grid
        // in kinmu_read hides column 18 under the same test.
        if (strstrdhhmm != "08:00") {
          x++; ws.Cell(i, x).Value = "法定時間内残業";
          ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell(i, x).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
          ws.Cell(i, x).Style.Alignment.SetWrapText();
          ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
          ws.Cell(i, x).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
        }
        x++; ws.Cell(i, x).Value = "労働時間全て";
        ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        ws.Cell(i, x).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
        ws.Cell(i, x).Style.Alignment.SetWrapText();
        ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
        ws.Cell(i, x).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
        x++; ws.Cell(i, x).Value = "深夜労働時間\r\n22:00-5:00";
        ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        ws.Cell(i, x).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
        ws.Cell(i, x).Style.Alignment.SetWrapText();
        ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
        ws.Cell(i, x).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
        x++; ws.Cell(i, x).Value = "休憩時間\r\n5:00-22:00";
        ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        ws.Cell(i, x).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
        ws.Cell(i, x).Style.Alignment.SetWrapText();
        ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
        ws.Cell(i, x).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
        x++; ws.Cell(i, x).Value = "深夜休憩時間\r\n22:00-5:00";
        ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        ws.Cell(i, x).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
        ws.Cell(i, x).Style.Alignment.SetWrapText();
        ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
        ws.Cell(i, x).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
        // The special-time column appears when either the split-rest or the ferry label reads "○".
        // The grid uses the same rule for column 15.
        if (labelbunkyu.Text == "○" || labelferry.Text == "○") {
          x++; ws.Cell(i, x).Value = "特例時間(分休/フェリー)";
          ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell(i, x).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
          ws.Cell(i, x).Style.Alignment.SetWrapText();
          ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
          ws.Cell(i, x).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
        }
        x++; ws.Cell(i, x).Value = "始業時刻";
        ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        ws.Cell(i, x).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
        ws.Cell(i, x).Style.Alignment.SetWrapText();
        ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
        ws.Cell(i, x).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
        x++; ws.Cell(i, x).Value = "終業時刻";
        ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        ws.Cell(i, x).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
        ws.Cell(i, x).Style.Alignment.SetWrapText();
        ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
        ws.Cell(i, x).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
        x++; ws.Cell(i, x).Value = "休日指定";
        ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        ws.Cell(i, x).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
        ws.Cell(i, x).Style.Alignment.SetWrapText();
        ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
        ws.Cell(i, x).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
        x++; ws.Cell(i, x).Value = "休日労働時間";
        ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        ws.Cell(i, x).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
        ws.Cell(i, x).Style.Alignment.SetWrapText();
        ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
        ws.Cell(i, x).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
        x++; ws.Cell(i, x).Value = "拘束時間";
        ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        ws.Cell(i, x).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
        ws.Cell(i, x).Style.Alignment.SetWrapText();
        ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
        ws.Cell(i, x).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
        // One sheet line per daily record. Resetting x to 0 before each x++ starts the line at
        // column 1. The data lines repeat the two header conditions so their cells line up with
        // the headers.
        foreach (Kinmu row in Kinmus) {
          i++;
          x = 0;
          x++; ws.Cell(i, x).Value = row.hi.ToString("MM/dd");
          ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
          x++; ws.Cell(i, x).Value = row.hi.ToString("ddd");
          ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
          x++; ws.Cell(i, x).Value = row.jgaihhmm;                        // 時間外労働時間
          ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
          if (strstrdhhmm != "08:00") {
            x++; ws.Cell(i, x).Value = row.hnaizanhhmm;                   // 法定時間内残業
            ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          }
          x++; ws.Cell(i, x).Value = row.rdhhmm;                          // 労働時間
          ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          x++; ws.Cell(i, x).Value = row.syrdhhmm;                        // 深夜労働
          ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          x++; ws.Cell(i, x).Value = row.kkhhmm;                          // 休憩時間
          ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          x++; ws.Cell(i, x).Value = row.synkyuuhhmm;                     // 深夜休憩
          ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          if (labelbunkyu.Text == "○" || labelferry.Text == "○") {
            x++; ws.Cell(i, x).Value = row.trhhmm;                          // 特例時間(分休・フェリー)
            ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          }
          x++; ws.Cell(i, x).Value = row.sthhmm;                          // 始業
          ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          x++; ws.Cell(i, x).Value = row.edhhmm;                          // 終業
          ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          x++; ws.Cell(i, x).Value = row.kyuflg;                          // 休日指定
          ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
          x++; ws.Cell(i, x).Value = row.kjrdhhmm;                        // 休日労働
          ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          x++; ws.Cell(i, x).Value = row.kshhmm;                          // 拘束時間
          ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
        }
        // Total lines use the same column order, with blank day-of-week, start and end cells.
        foreach (Kinmugoukei row in Kinmugoukeis) {
          i++;
          x = 0;
          x++; ws.Cell(i, x).Value = "合計";
          ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
          x++; ws.Cell(i, x).Value = "";
          ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
          x++; ws.Cell(i, x).Value = row.jgaihhmm;                        // 時間外労働時間
          ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
          if (strstrdhhmm != "08:00") {
            x++; ws.Cell(i, x).Value = row.hnaizanhhmm;                   // 法定時間内残業
            ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          }
          x++; ws.Cell(i, x).Value = row.rdhhmm;                          // 労働時間
          ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          x++; ws.Cell(i, x).Value = row.syrdhhmm;                        // 深夜労働
          ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          x++; ws.Cell(i, x).Value = row.kkhhmm;                          // 休憩時間
          ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          x++; ws.Cell(i, x).Value = row.synkyuuhhmm;                     // 深夜休憩
          ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          if (labelbunkyu.Text == "○" || labelferry.Text == "○") {
            x++; ws.Cell(i, x).Value = row.trhhmm;                          // 特例時間(分休・フェリー)
            ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          }
          x++; ws.Cell(i, x).Value = "";
          ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          x++; ws.Cell(i, x).Value = "";
          ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          x++; ws.Cell(i, x).Value = row.kyuflg;                          // 休日指定
          ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
          x++; ws.Cell(i, x).Value = row.kjrdhhmm;                        // 休日労働
          ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          x++; ws.Cell(i, x).Value = row.kshhmm;                          // 拘束時間
          ws.Cell(i, x).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell(i, x).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
        }

        // The workbook is written to a MemoryStream and then to the file.
        // Directory.CreateDirectory returns the existing Downloads folder or creates it. The file
        // name is "月報_" plus today's yyyyMMdd, the Uid and the name.
        var ms = new MemoryStream();
        try {
          wb.SaveAs(ms);
          string fileName = "月報_" + DateTime.Now.ToString("yyyyMMdd") + "_" + strUid.ToString() + "_" + strUnm.ToString() + ".xlsx";
          string path = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")).FullName + Path.DirectorySeparatorChar;
          wb.SaveAs(path + fileName);
          MessageBox.Show("ダウンロードフォルダーに保存しました。 " + fileName);
        } finally {
          ms?.Dispose();
        }
      } catch (Exception ex) {
        MessageBox.Show(ex.Message);
      }
    }

    /// <summary>
    /// Writes an all-driver monthly list for the year-month in the text box. Vkinmugoukei rows for
    /// that month, ordered by Sono then Uid, become one sheet per Sono value, with one line per
    /// total row.
    /// </summary>
    private void buttonTsukiGouExcel_Click(object sender, EventArgs e) {
      string strYM = textBoxYM.Text.ToString();
      if (strYM == null || strYM == "") {
        MessageBox.Show("年月を入力して下さい。");
        return;
      }

      // The DataTable gets the same 23 columns as the other tables and is filled from the view
      // rows. The sheet itself is written from Vkinmugoukeis in the loop that follows.
      DataTable dt = new DataTable();
      // Excel保存
      try {
        ent = new OtContext();
        // 合計データ取得
        Vkinmugoukeis = ent.Vkinmugoukei.Where(t => t.yyyymm.Equals(strYM)).OrderBy(t => t.Sono).ThenBy(x => x.Uid).ToList();
        dt.Columns.Add("勤務No", typeof(int));
        dt.Columns.Add("運転者ID", typeof(string));
        dt.Columns.Add("年月", typeof(string));
        dt.Columns.Add("年月日", typeof(string));
        dt.Columns.Add("日付", typeof(string));
        dt.Columns.Add("曜日", typeof(string));
        dt.Columns.Add("回数", typeof(string));
        dt.Columns.Add("開始時刻", typeof(string));
        dt.Columns.Add("終業時刻", typeof(string));
        dt.Columns.Add("休憩時間", typeof(string));
        dt.Columns.Add("深夜休憩時間", typeof(string));
        dt.Columns.Add("分割休息１", typeof(string));
        dt.Columns.Add("分割休息２", typeof(string));
        dt.Columns.Add("フェリー乗船１", typeof(string));
        dt.Columns.Add("フェリー乗船２", typeof(string));
        dt.Columns.Add("特例時間", typeof(string));
        dt.Columns.Add("休日指定", typeof(string));
        dt.Columns.Add("時間外労働時間", typeof(string));
        dt.Columns.Add("法定時間内残業", typeof(string));
        dt.Columns.Add("労働時間全て", typeof(string));
        dt.Columns.Add("深夜労働時間", typeof(string));
        dt.Columns.Add("休日労働時間", typeof(string));
        dt.Columns.Add("拘束時間", typeof(string));
        // 月合計追加
        foreach (Vkinmugoukei row in Vkinmugoukeis) {
          dt.Rows.Add(
            row.kgno,
            row.Uid,
            row.yyyymm,
            "",
            "合計",
            "",
            "",
            "",
            "",
            row.kkhhmm,      // 拘束時間
            row.synkyuuhhmm, // 深夜休憩時間
            row.bunk1,       // 分割休息1
            row.bunk2,       // 分割休息2
            row.feri1,       // ﾌｪﾘｰ乗船1
            row.feri2,       // ﾌｪﾘｰ乗船2
            row.trhhmm,      // 特例時間
            row.kyuflg,      // 休日指定
            row.jgaihhmm,    // 時間外
            row.hnaizanhhmm, // 法内残
            row.rdhhmm,      // 労働
            row.syrdhhmm,    // 深夜
            row.kjrdhhmm,    // 休日        
            row.kshhmm       // 拘束
          );
        }
        ent.Dispose();

        var wb = new XLWorkbook();
        string sBaseyyyymm = "";
        int iNo = 0;
        // A placeholder sheet gives ws a value before the loop. It is deleted once all real sheets
        // exist.
        var ws = wb.Worksheets.Add("dummy");
        // Excel作成
        foreach (Vkinmugoukei r in Vkinmugoukeis) {
          // Because rows are sorted by Sono, a change in Sono means a new group. A new sheet named
          // after that Sono is started, and its header block is written once.
          if (sBaseyyyymm != r.Sono) {
            ws = wb.Worksheets.Add(r.Sono);
            iNo = 0;
            iNo++;
            ws.PageSetup.PaperSize = XLPaperSize.A4Paper;  // 用紙サイズの設定
            ws.PageSetup.PageOrientation = XLPageOrientation.Landscape; // 用紙の向きを変える
            ws.PageSetup.Margins.Left = 0.5;                    // 左余白
            ws.PageSetup.Margins.Right = 0.5;                   // 右余白
            ws.PageSetup.Header.Center.AddText("月報", XLHFOccurrence.AllPages);  // 中央ヘッダ
            ws.PageSetup.Header.Left.AddText("&P/&N", XLHFOccurrence.AllPages);   // 左側ヘッダページ番号
            ws.PageSetup.Header.Right.AddText("&D &T", XLHFOccurrence.AllPages);  // 右側ヘッダ日時
            ws.ShowGridLines = false;                           // 枠線非表示
            ws.Cell("A" + iNo.ToString()).Value = "時間外労働時間　月報一覧";
            ws.Cell("A" + iNo.ToString()).Style.Font.SetBold().Font.FontSize = 16;
            iNo++;
            // The group line joins the kid/knm, jid/jnm and bid/bnm pairs of the first row of the
            // group, separated by spaces.
            ws.Cell("B" + iNo.ToString()).Value = r.kid + " " + r.knm + "  " + r.jid + " " + r.jnm + "  " + r.bid + " " + r.bnm;
            iNo++;
            iNo++;
            ws.Cell("A" + iNo.ToString()).Value = "ID";
            ws.Cell("A" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            ws.Cell("A" + iNo.ToString()).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
            ws.Cell("A" + iNo.ToString()).Style.Alignment.SetWrapText();
            ws.Cell("A" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            ws.Cell("A" + iNo.ToString()).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
            // Column A is narrowed to width 5 because it only holds the Uid.
            ws.Columns("1").Width = 5;
            ws.Cell("B" + iNo.ToString()).Value = "運転者";
            ws.Cell("B" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            ws.Cell("B" + iNo.ToString()).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
            ws.Cell("B" + iNo.ToString()).Style.Alignment.SetWrapText();
            ws.Cell("B" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            ws.Cell("B" + iNo.ToString()).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
            ws.Cell("C" + iNo.ToString()).Value = "時間外労働時間";
            ws.Cell("C" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            ws.Cell("C" + iNo.ToString()).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
            ws.Cell("C" + iNo.ToString()).Style.Alignment.SetWrapText();
            ws.Cell("C" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            ws.Cell("C" + iNo.ToString()).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
            ws.Cell("D" + iNo.ToString()).Value = "法定時間内残業";
            ws.Cell("D" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            ws.Cell("D" + iNo.ToString()).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
            ws.Cell("D" + iNo.ToString()).Style.Alignment.SetWrapText();
            ws.Cell("D" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            ws.Cell("D" + iNo.ToString()).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
            ws.Cell("E" + iNo.ToString()).Value = "労働時間全て";
            ws.Cell("E" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            ws.Cell("E" + iNo.ToString()).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
            ws.Cell("E" + iNo.ToString()).Style.Alignment.SetWrapText();
            ws.Cell("E" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            ws.Cell("E" + iNo.ToString()).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
            ws.Cell("F" + iNo.ToString()).Value = "深夜労働時間\r\n22:00-5:00";
            ws.Cell("F" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            ws.Cell("F" + iNo.ToString()).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
            ws.Cell("F" + iNo.ToString()).Style.Alignment.SetWrapText();
            ws.Cell("F" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            ws.Cell("F" + iNo.ToString()).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
            ws.Cell("G" + iNo.ToString()).Value = "休憩時間\r\n5:00-22:00";
            ws.Cell("G" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            ws.Cell("G" + iNo.ToString()).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
            ws.Cell("G" + iNo.ToString()).Style.Alignment.SetWrapText();
            ws.Cell("G" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            ws.Cell("G" + iNo.ToString()).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
            ws.Cell("H" + iNo.ToString()).Value = "深夜休憩時間\r\n22:00-5:00";
            ws.Cell("H" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            ws.Cell("H" + iNo.ToString()).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
            ws.Cell("H" + iNo.ToString()).Style.Alignment.SetWrapText();
            ws.Cell("H" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            ws.Cell("H" + iNo.ToString()).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
            ws.Cell("I" + iNo.ToString()).Value = "特例時間(分休/フェリー)";
            ws.Cell("I" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            ws.Cell("I" + iNo.ToString()).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
            ws.Cell("I" + iNo.ToString()).Style.Alignment.SetWrapText();
            ws.Cell("I" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            ws.Cell("I" + iNo.ToString()).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
            ws.Cell("J" + iNo.ToString()).Value = "休日指定";
            ws.Cell("J" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            ws.Cell("J" + iNo.ToString()).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
            ws.Cell("J" + iNo.ToString()).Style.Alignment.SetWrapText();
            ws.Cell("J" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            ws.Cell("J" + iNo.ToString()).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
            ws.Cell("K" + iNo.ToString()).Value = "休日労働時間";
            ws.Cell("K" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            ws.Cell("K" + iNo.ToString()).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
            ws.Cell("K" + iNo.ToString()).Style.Alignment.SetWrapText();
            ws.Cell("K" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            ws.Cell("K" + iNo.ToString()).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
            ws.Cell("L" + iNo.ToString()).Value = "拘束時間";
            ws.Cell("L" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            ws.Cell("L" + iNo.ToString()).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
            ws.Cell("L" + iNo.ToString()).Style.Alignment.SetWrapText();
            ws.Cell("L" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            ws.Cell("L" + iNo.ToString()).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
            sBaseyyyymm = r.Sono;
          }

          // One line per total row. Unlike the single-driver report, all twelve columns A to L are
          // always written, whatever the driver's settings.
          iNo++;
          ws.Cell("A" + iNo.ToString()).Value = r.Uid;
          ws.Cell("A" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("A" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
          ws.Cell("B" + iNo.ToString()).Value = r.Unm;
          ws.Cell("B" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("B" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
          ws.Cell("C" + iNo.ToString()).Value = r.jgaihhmm;                        // 時間外労働時間
          ws.Cell("C" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("C" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          ws.Cell("D" + iNo.ToString()).Value = r.hnaizanhhmm;                     // 法定時間内残業
          ws.Cell("D" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("D" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          ws.Cell("E" + iNo.ToString()).Value = r.rdhhmm;                          // 労働時間
          ws.Cell("E" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("E" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          ws.Cell("F" + iNo.ToString()).Value = r.syrdhhmm;                        // 深夜労働
          ws.Cell("F" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("F" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          ws.Cell("G" + iNo.ToString()).Value = r.kkhhmm;                          // 休憩時間
          ws.Cell("G" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("G" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          ws.Cell("H" + iNo.ToString()).Value = r.synkyuuhhmm;                     // 深夜休憩
          ws.Cell("H" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("H" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          ws.Cell("I" + iNo.ToString()).Value = r.trhhmm;                          // 特例時間(分休・フェリー)
          ws.Cell("I" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("I" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          ws.Cell("J" + iNo.ToString()).Value = r.kyuflg;                          // 休日指定
          ws.Cell("J" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("J" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          ws.Cell("K" + iNo.ToString()).Value = r.kjrdhhmm;                        // 休日労働
          ws.Cell("K" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("K" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          ws.Cell("L" + iNo.ToString()).Value = r.kshhmm;                          // 拘束時間
          ws.Cell("L" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("L" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
        }

        // ダミーシート削除
        wb.Worksheets.Delete("dummy");
        var ms = new MemoryStream();
        try {
          wb.SaveAs(ms);
          // The file name carries only today's date in yyyyMMdd form. A second export on the same
          // day uses the same name.
          string fileName = "月報一覧_" + DateTime.Now.ToString("yyyyMMdd") + ".xlsx";
          string path = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")).FullName + Path.DirectorySeparatorChar;
          wb.SaveAs(path + fileName);
          MessageBox.Show("ダウンロードフォルダーに保存しました。 " + fileName);
        } finally {
          ms?.Dispose();
        }
      } catch (Exception ex) {
        MessageBox.Show(ex.Message);
      }
    }

    /// <summary>
    /// Writes a yearly overtime list. Every Vkinmugoukei row is read, and rows are grouped into one
    /// sheet per Sono and one line per driver. Twelve month columns C to N show the overtime, O the
    /// yearly sum and P the value from CalcTimeAve. Only months inside the window built from the
    /// text-box year and the group's start month are placed.
    /// </summary>
    private void buttonNenExcel_Click(object sender, EventArgs e) {
      Otlib otlib = new Otlib();
      string strYM = textBoxYM.Text.ToString();
      if (strYM == null || strYM == "") {
        MessageBox.Show("年を入力して下さい。");
        return;
      }
      // Excel保存
      ent = new OtContext();
      // 年合計データ取得
      Vkinmugoukeis = ent.Vkinmugoukei.OrderBy(t => t.Sono).ThenBy(x => x.Uid).ToList();
      // intY is the four-digit year from the text box. intA is the start month taken from kisanbi.
      // yyyymm1 to yyyymm3 hold a row's month and the window bounds as integers.
      int intY = 0;
      int intA = 0;
      int yyyymm1, yyyymm2, yyyymm3;
      // Filled by setNenYYYYMM for each sheet. Indices 1 to 12 hold the month labels used as
      // headers and matched against row months. Index 13 is the lower bound and index 14 the upper
      // bound of the window.
      string[] Arrayf = new String[15];
      ent.Dispose();
      var wb = new XLWorkbook();
      var ws = wb.Worksheets.Add("dummy");
      string sBaseyyyymm = "";
      int iNo = 0;
      string sBaseuid = "";
      string sNenSumTime = "";
      // Excel作成
      foreach (Vkinmugoukei r in Vkinmugoukeis) {
        if (sBaseyyyymm != r.Sono) {
          // 年計UPDATE
          if (sNenSumTime != "") {
            // When a new sheet starts, the previous driver's running sum is written to that
            // driver's line, on the old sheet, before iNo is reset. The variable is then emptied
            // so the later driver check does not write it again.
            ws.Cell("O" + iNo.ToString()).Value = sNenSumTime;
            ws.Cell("P" + iNo.ToString()).Value = otlib.CalcTimeAve(sNenSumTime, "12");
            sNenSumTime = "";          // 年計初期化
          }
          // The first two characters of kisanbi are read as the start month. They are joined to
          // the four-digit year from the text box to form the YYYYMM that setNenYYYYMM expands.
          // For example, kisanbi starting "04" with year Y gives Y followed by "04".
          intA = int.Parse(r.kisanbi.ToString().Substring(0, 2));
          intY = int.Parse(strYM.ToString().Substring(0, 4));
          Arrayf = otlib.setNenYYYYMM(intY.ToString("0000") + intA.ToString("00"));
          // Sheets are named by Sono and created in sorted order, so each Sono value gets exactly
          // one sheet.
          ws = wb.Worksheets.Add(r.Sono);
          iNo = 0;
          iNo++;
          ws.PageSetup.PaperSize = XLPaperSize.A4Paper;  // 用紙サイズの設定
          ws.PageSetup.PageOrientation = XLPageOrientation.Landscape; // 用紙の向きを変える
          ws.PageSetup.Margins.Left = 0.5;                    // 左余白
          ws.PageSetup.Margins.Right = 0.5;                   // 右余白
          ws.PageSetup.Header.Center.AddText("月報", XLHFOccurrence.AllPages);  // 中央ヘッダ
          ws.PageSetup.Header.Left.AddText("&P/&N", XLHFOccurrence.AllPages);   // 左側ヘッダページ番号
          ws.PageSetup.Header.Right.AddText("&D &T", XLHFOccurrence.AllPages);  // 右側ヘッダ日時
          ws.ShowGridLines = false;                           // 枠線非表示
          ws.Cell("A" + iNo.ToString()).Value = "時間外労働時間一覧表（年報）";
          ws.Cell("A" + iNo.ToString()).Style.Font.SetBold().Font.FontSize = 16;
          iNo++;
          ws.Cell("B" + iNo.ToString()).Value = r.kid + " " + r.knm + "  " + r.jid + " " + r.jnm + "  " + r.bid + " " + r.bnm;
          iNo++;
          iNo++;
          ws.Cell("A" + iNo.ToString()).Value = "ID";
          ws.Cell("A" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("A" + iNo.ToString()).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
          ws.Cell("A" + iNo.ToString()).Style.Alignment.SetWrapText();
          ws.Cell("A" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
          ws.Cell("A" + iNo.ToString()).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
          ws.Columns("1").Width = 5;
          ws.Cell("B" + iNo.ToString()).Value = "運転者";
          ws.Cell("B" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("B" + iNo.ToString()).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
          ws.Cell("B" + iNo.ToString()).Style.Alignment.SetWrapText();
          ws.Cell("B" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
          ws.Cell("B" + iNo.ToString()).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
          ws.Columns("2").Width = 10;
          // The month headers C to N come straight from Arrayf[1] to Arrayf[12], so column order
          // follows the order setNenYYYYMM returns.
          ws.Cell("C" + iNo.ToString()).Value = Arrayf[1].ToString();
          ws.Cell("C" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("C" + iNo.ToString()).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
          ws.Cell("C" + iNo.ToString()).Style.Alignment.SetWrapText();
          ws.Cell("C" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
          ws.Cell("C" + iNo.ToString()).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
          ws.Cell("D" + iNo.ToString()).Value = Arrayf[2].ToString();
          ws.Cell("D" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("D" + iNo.ToString()).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
          ws.Cell("D" + iNo.ToString()).Style.Alignment.SetWrapText();
          ws.Cell("D" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
          ws.Cell("D" + iNo.ToString()).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
          ws.Cell("E" + iNo.ToString()).Value = Arrayf[3].ToString();
          ws.Cell("E" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("E" + iNo.ToString()).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
          ws.Cell("E" + iNo.ToString()).Style.Alignment.SetWrapText();
          ws.Cell("E" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
          ws.Cell("E" + iNo.ToString()).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
          ws.Cell("F" + iNo.ToString()).Value = Arrayf[4].ToString();
          ws.Cell("F" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("F" + iNo.ToString()).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
          ws.Cell("F" + iNo.ToString()).Style.Alignment.SetWrapText();
          ws.Cell("F" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
          ws.Cell("F" + iNo.ToString()).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
          ws.Cell("G" + iNo.ToString()).Value = Arrayf[5].ToString();
          ws.Cell("G" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("G" + iNo.ToString()).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
          ws.Cell("G" + iNo.ToString()).Style.Alignment.SetWrapText();
          ws.Cell("G" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
          ws.Cell("G" + iNo.ToString()).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
          ws.Cell("H" + iNo.ToString()).Value = Arrayf[6].ToString();
          ws.Cell("H" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("H" + iNo.ToString()).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
          ws.Cell("H" + iNo.ToString()).Style.Alignment.SetWrapText();
          ws.Cell("H" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
          ws.Cell("H" + iNo.ToString()).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
          ws.Cell("I" + iNo.ToString()).Value = Arrayf[7].ToString();
          ws.Cell("I" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("I" + iNo.ToString()).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
          ws.Cell("I" + iNo.ToString()).Style.Alignment.SetWrapText();
          ws.Cell("I" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
          ws.Cell("I" + iNo.ToString()).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
          ws.Cell("J" + iNo.ToString()).Value = Arrayf[8].ToString();
          ws.Cell("J" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("J" + iNo.ToString()).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
          ws.Cell("J" + iNo.ToString()).Style.Alignment.SetWrapText();
          ws.Cell("J" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
          ws.Cell("J" + iNo.ToString()).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
          ws.Cell("K" + iNo.ToString()).Value = Arrayf[9].ToString();
          ws.Cell("K" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("K" + iNo.ToString()).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
          ws.Cell("K" + iNo.ToString()).Style.Alignment.SetWrapText();
          ws.Cell("K" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
          ws.Cell("K" + iNo.ToString()).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
          ws.Cell("L" + iNo.ToString()).Value = Arrayf[10].ToString();
          ws.Cell("L" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("L" + iNo.ToString()).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
          ws.Cell("L" + iNo.ToString()).Style.Alignment.SetWrapText();
          ws.Cell("L" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
          ws.Cell("L" + iNo.ToString()).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
          ws.Cell("M" + iNo.ToString()).Value = Arrayf[11].ToString();
          ws.Cell("M" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("M" + iNo.ToString()).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
          ws.Cell("M" + iNo.ToString()).Style.Alignment.SetWrapText();
          ws.Cell("M" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
          ws.Cell("M" + iNo.ToString()).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
          ws.Cell("N" + iNo.ToString()).Value = Arrayf[12].ToString();
          ws.Cell("N" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("N" + iNo.ToString()).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
          ws.Cell("N" + iNo.ToString()).Style.Alignment.SetWrapText();
          ws.Cell("N" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
          ws.Cell("N" + iNo.ToString()).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
          // Column O heads the yearly sum and column P heads the value CalcTimeAve derives from
          // that sum.
          ws.Cell("O" + iNo.ToString()).Value = "年合計";
          ws.Cell("O" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("O" + iNo.ToString()).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
          ws.Cell("O" + iNo.ToString()).Style.Alignment.SetWrapText();
          ws.Cell("O" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
          ws.Cell("O" + iNo.ToString()).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;
          ws.Cell("P" + iNo.ToString()).Value = "平均";
          ws.Cell("P" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("P" + iNo.ToString()).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
          ws.Cell("P" + iNo.ToString()).Style.Alignment.SetWrapText();
          ws.Cell("P" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
          ws.Cell("P" + iNo.ToString()).Style.Fill.BackgroundColor = XLColor.WhiteSmoke;

          // Remembering the Sono is what keeps later rows of the same group on this sheet.
          sBaseyyyymm = r.Sono;
        }
        // A new Uid means a new line. The previous driver's sum, still pointed to by iNo, is
        // written first. Then iNo moves down and an empty bordered line is prepared, in which the
        // month cells are filled as rows arrive.
        if (sBaseuid != r.Uid) {
          // ユーザー名
          // 年時合計設定
          if (sNenSumTime != "") {
            // CalcTimeAve receives the sum and the fixed string "12", whatever number of months
            // actually have values.
            ws.Cell("O" + iNo.ToString()).Value = sNenSumTime;
            ws.Cell("P" + iNo.ToString()).Value = otlib.CalcTimeAve(sNenSumTime, "12");
          }
          iNo++;
          ws.Cell("A" + iNo.ToString()).Value = r.Uid;
          ws.Cell("A" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("A" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
          ws.Cell("B" + iNo.ToString()).Value = r.Unm;
          ws.Cell("B" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("B" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
          // Borders and right alignment are set on C to P now, so months with no data still show
          // as empty framed cells.
          ws.Cell("C" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("D" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("E" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("F" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("G" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("H" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("I" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("J" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("K" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("L" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("M" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("N" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("O" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("P" + iNo.ToString()).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
          ws.Cell("C" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          ws.Cell("D" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          ws.Cell("E" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          ws.Cell("F" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          ws.Cell("G" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          ws.Cell("H" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          ws.Cell("I" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          ws.Cell("J" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          ws.Cell("K" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          ws.Cell("L" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          ws.Cell("M" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          ws.Cell("N" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          ws.Cell("O" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          ws.Cell("P" + iNo.ToString()).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
          sBaseuid = r.Uid;
          // The sum starts empty for each driver. CalcTimeSum builds it up from the overtime
          // values of matching months.
          sNenSumTime = "";
        }
        // Six-digit YYYYMM values compare in calendar order as integers because the year comes
        // first. A row outside the window is skipped entirely.
        yyyymm1 = int.Parse(r.yyyymm);
        yyyymm2 = int.Parse(Arrayf[13]);
        yyyymm3 = int.Parse(Arrayf[14]);
        if (yyyymm1 >= yyyymm2 && yyyymm1 <= yyyymm3) {
          // Each of the twelve tests compares the row's month with one label. The matching column
          // receives the overtime, and the value is also added to the running sum.
          if (r.yyyymm == Arrayf[1]) {
            ws.Cell("C" + iNo.ToString()).Value = r.jgaihhmm;
            sNenSumTime = otlib.CalcTimeSum(r.jgaihhmm, sNenSumTime);
          }
          if (r.yyyymm == Arrayf[2]) {
            ws.Cell("D" + iNo.ToString()).Value = r.jgaihhmm;
            sNenSumTime = otlib.CalcTimeSum(r.jgaihhmm, sNenSumTime);
          }
          if (r.yyyymm == Arrayf[3]) {
            ws.Cell("E" + iNo.ToString()).Value = r.jgaihhmm;
            sNenSumTime = otlib.CalcTimeSum(r.jgaihhmm, sNenSumTime);
          }
          if (r.yyyymm == Arrayf[4]) {
            ws.Cell("F" + iNo.ToString()).Value = r.jgaihhmm;
            sNenSumTime = otlib.CalcTimeSum(r.jgaihhmm, sNenSumTime);
          }
          if (r.yyyymm == Arrayf[5]) {
            ws.Cell("G" + iNo.ToString()).Value = r.jgaihhmm;
            sNenSumTime = otlib.CalcTimeSum(r.jgaihhmm, sNenSumTime);
          }
          if (r.yyyymm == Arrayf[6]) {
            ws.Cell("H" + iNo.ToString()).Value = r.jgaihhmm;
            sNenSumTime = otlib.CalcTimeSum(r.jgaihhmm, sNenSumTime);
          }
          if (r.yyyymm == Arrayf[7]) {
            ws.Cell("I" + iNo.ToString()).Value = r.jgaihhmm;
            sNenSumTime = otlib.CalcTimeSum(r.jgaihhmm, sNenSumTime);
          }
          if (r.yyyymm == Arrayf[8]) {
            ws.Cell("J" + iNo.ToString()).Value = r.jgaihhmm;
            sNenSumTime = otlib.CalcTimeSum(r.jgaihhmm, sNenSumTime);
          }
          if (r.yyyymm == Arrayf[9]) {
            ws.Cell("K" + iNo.ToString()).Value = r.jgaihhmm;
            sNenSumTime = otlib.CalcTimeSum(r.jgaihhmm, sNenSumTime);
          }
          if (r.yyyymm == Arrayf[10]) {
            ws.Cell("L" + iNo.ToString()).Value = r.jgaihhmm;
            sNenSumTime = otlib.CalcTimeSum(r.jgaihhmm, sNenSumTime);
          }
          if (r.yyyymm == Arrayf[11]) {
            ws.Cell("M" + iNo.ToString()).Value = r.jgaihhmm;
            sNenSumTime = otlib.CalcTimeSum(r.jgaihhmm, sNenSumTime);
          }
          if (r.yyyymm == Arrayf[12]) {
            ws.Cell("N" + iNo.ToString()).Value = r.jgaihhmm;
            sNenSumTime = otlib.CalcTimeSum(r.jgaihhmm, sNenSumTime);
          }
        }
      }
      //１人年計対応、リスト最終人物
      if (sNenSumTime != "") {
        // The last driver of the last sheet never meets a following row that would trigger the
        // flush, so the flush is done here after the loop.
        ws.Cell("O" + iNo.ToString()).Value = sNenSumTime;
        ws.Cell("P" + iNo.ToString()).Value = otlib.CalcTimeAve(sNenSumTime, "12");
      }

      // ダミーシート削除
      wb.Worksheets.Delete("dummy");
      // The file is saved as "年報一覧_" plus today's yyyyMMdd in the Downloads folder, which is
      // created if absent. This method has no catch block, so failures are not turned into message
      // boxes.
      var ms = new MemoryStream();
      try {
        wb.SaveAs(ms);
        string fileName = "年報一覧_" + DateTime.Now.ToString("yyyyMMdd") + ".xlsx";
        string path = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")).FullName + Path.DirectorySeparatorChar;
        wb.SaveAs(path + fileName);
        MessageBox.Show("ダウンロードフォルダーに保存しました。 " + fileName);
      } finally {
        ms?.Dispose();
      }
    }

    /// <summary>
    /// Steps the YYYYMM text back one month. Month 01 becomes 12 of the previous year. The text is
    /// read by position, so non-numeric or shorter text makes int.Parse or Substring throw.
    /// </summary>
    private void buttonMMmae_Click(object sender, EventArgs e) {
      if (textBoxYM.Text != null && textBoxYM.Text != "") {
        int intY = int.Parse(textBoxYM.Text.Substring(0, 4));
        int intM = int.Parse(textBoxYM.Text.Substring(4, 2));
        intM--;
        if (intM == 0) {
          intY--;
          intM = 12;
        }
        textBoxYM.Text = intY.ToString("0000") + intM.ToString("00");

        // The grid is reloaded only when some driver text is present. kinmu_read still checks that
        // the text matches a list item.
        if (comboBoxUid.Text != null && comboBoxUid.Text != "") {
          kinmu_read(0);
        }
      }
    }

    /// <summary>
    /// Steps forward one month. Month 12 wraps to 01 of the next year, using the same positional
    /// parsing as the previous-month button.
    /// </summary>
    private void buttonMMtsugi_Click(object sender, EventArgs e) {
      if (textBoxYM.Text != null && textBoxYM.Text != "") {
        int intY = int.Parse(textBoxYM.Text.Substring(0, 4));
        int intM = int.Parse(textBoxYM.Text.Substring(4, 2));
        intM++;
        if (intM > 12) {
          intY++;
          intM = 1;
        }
        textBoxYM.Text = intY.ToString("0000") + intM.ToString("00");

        if (comboBoxUid.Text != null && comboBoxUid.Text != "") {
          kinmu_read(0);
        }
      }
    }

    private void buttonClear_Click(object sender, EventArgs e) {
      clearDataGrid();
    }

    /// <summary>
    /// Adds another run for the day of the current cell's row. Columns 1 to 6 (Uid, year-month,
    /// full date, MM/dd, weekday, count) are passed unchanged to addUnkou, which raises the count.
    /// </summary>
    private void buttonHiadd_Click(object sender, EventArgs e) {
      int rn = 0;
      rn = dataGridViewKimu.CurrentCell.RowIndex;
      string strIn01 = dataGridViewKimu.Rows[rn].Cells[1].Value.ToString();
      string strIn02 = dataGridViewKimu.Rows[rn].Cells[2].Value.ToString();
      string strIn03 = dataGridViewKimu.Rows[rn].Cells[3].Value.ToString();
      string strIn04 = dataGridViewKimu.Rows[rn].Cells[4].Value.ToString();
      string strIn05 = dataGridViewKimu.Rows[rn].Cells[5].Value.ToString();
      string strIn06 = dataGridViewKimu.Rows[rn].Cells[6].Value.ToString();
      addUnkou(strIn01, strIn02, strIn03, strIn04, strIn05, strIn06);
    }

    /// <summary>
    /// intF is added to the grid font size after binding: 0 keeps it, -1 shrinks it and 1 enlarges
    /// it. Every read rebuilds the table from the database, so unsaved edits are discarded.
    /// </summary>
    private void kinmu_read(int intF) {
      labelMsg.Text = "";
      string strYM = textBoxYM.Text.ToString();
      if (strYM == null || strYM == "") {
        MessageBox.Show("年月を入力して下さい。", "注意", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return;
      }
      // A negative SelectedIndex means the combo text matches no driver. That check comes before
      // SelectedValue is dereferenced on the next line.
      if (comboBoxUid.SelectedIndex < 0) {
        MessageBox.Show("正しい運転者を選択して下さい。", "注意", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return;
      }
      string strUid = comboBoxUid.SelectedValue.ToString();
      if (strUid == null || strUid == "") {
        MessageBox.Show("運転者コードを入力して下さい。", "注意", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return;
      }
      if (comboBoxUid.Text == "System.Data.DataRowView") {
        return;
      }
      DataTable dt = new DataTable();
      ent = new OtContext();
      // Rows are sorted by hi in memory after the query. The totals are loaded as they come, since
      // normally only one exists per driver and month.
      Kinmus = ent.Kinmu.Where(t => t.yyyymm.Equals(strYM) && t.Uid.Equals(strUid)).ToList().OrderBy(t => t.hi).ToList();
      Kinmugoukeis = ent.Kinmugoukei.Where(t => t.yyyymm.Equals(strYM) && t.Uid.Equals(strUid)).ToList();
      // Here column 0 is typed as string, unlike the int key column in the export tables, so blank
      // new rows can carry "" as their key.
      dt.Columns.Add("勤務No", typeof(string));
      dt.Columns.Add("運転者ID", typeof(string));
      dt.Columns.Add("年月", typeof(string));
      dt.Columns.Add("年月日", typeof(string));
      dt.Columns.Add("日付", typeof(string));
      dt.Columns.Add("曜日", typeof(string));
      dt.Columns.Add("回数", typeof(string));
      dt.Columns.Add("開始時刻", typeof(string));
      dt.Columns.Add("終業時刻", typeof(string));
      dt.Columns.Add("休憩時間", typeof(string));
      dt.Columns.Add("深夜休憩時間", typeof(string));
      dt.Columns.Add("分割休息１", typeof(string));
      dt.Columns.Add("分割休息２", typeof(string));
      dt.Columns.Add("フェリー乗船１", typeof(string));
      dt.Columns.Add("フェリー乗船２", typeof(string));
      dt.Columns.Add("特例時間", typeof(string));
      dt.Columns.Add("休日労働", typeof(string));
      dt.Columns.Add("時間外労働時間", typeof(string));
      dt.Columns.Add("法定時間内残業", typeof(string));
      dt.Columns.Add("労働時間全て", typeof(string));
      dt.Columns.Add("深夜労働時間", typeof(string));
      dt.Columns.Add("休日労働時間", typeof(string));
      dt.Columns.Add("拘束時間", typeof(string));
      foreach (Kinmu row in Kinmus) {
        dt.Rows.Add(
          row.kno,
          row.Uid,
          row.yyyymm,
          row.hi.ToString("yyyy/MM/dd"),
          row.hi.ToString("MM/dd"),
          row.hi.ToString("ddd"),
          row.hino,
          row.sthhmm,
          row.edhhmm,
          row.kkhhmm,
          row.synkyuuhhmm,
          row.bunk1,
          row.bunk2,
          row.feri1,
          row.feri2,
          row.trhhmm,
          row.kyuflg,
          row.jgaihhmm,
          row.hnaizanhhmm,
          row.rdhhmm,
          row.syrdhhmm,
          row.kjrdhhmm,
          row.kshhmm
        );
      }
      int intY = 0;
      int intM = 1;
      Otlib otlib = new Otlib();
      // setKisanbi parses the start-day label. "ERROR" in element 0 means no start day is set.
      // Element 2 holds the day of month on which the period begins.
      string[] Arrayf = otlib.setKisanbi(labelKisanbi.Text);
      if (Arrayf[0].ToString() != "ERROR") {
        intM = int.Parse(Arrayf[2].ToString()); ;
      } else {
        MessageBox.Show("起算日が設定されていません");
        return;
      }
      // The period runs from day intM of the selected month up to the same day of the next month,
      // exclusive. A start day beyond the length of the selected month makes DateTime.Parse throw.
      DateTime dtkisan = DateTime.Parse(strYM.Substring(0, 4) + @"/" + strYM.Substring(4, 2) + @"/" + intM.ToString());
      DateTime dtkisan02 = DateTime.Parse(strYM.Substring(0, 4) + @"/" + strYM.Substring(4, 2) + @"/" + intM.ToString());
      int intNo = 0;
      // dt01 is the first day after the period, and it is where the day loop stops.
      DateTime dt01 = dtkisan.AddMonths(1);
      // The loop bound allows up to 32 passes, one more than the longest month. For example, a
      // start day of 1 produces days 1 to 31, and the 32nd pass hits dt01 and breaks.
      intY = 31 + intM;
      // The cursor starts one day before the start date, so the first pass, with intNo 1, lands on
      // the start date itself.
      dtkisan02 = dtkisan02.AddDays(-1);
      for (int i = intM; i <= intY; i++) {
        intNo++;
        dtkisan = dtkisan02.AddDays(intNo);
        if (dtkisan == dt01) break;
        int intA = 0;
        // A day counts as present if any stored row already has its yyyy/MM/dd in column 3. Days
        // with several runs therefore get no extra blank row.
        for (int y = 0; y < dt.Rows.Count; y++) {
          if (dtkisan.ToString("yyyy/MM/dd") == dt.Rows[y][3].ToString()) {
            intA = 1;
            break;
          }
        }
        // A missing day gets a blank row with an empty key, run count 1 and empty time columns.
        // The save rules insert it only if it is a count-1 row.
        if (intA == 0) {
          dt.Rows.Add(
            "",
            strUid,
            strYM,
            dtkisan.ToString("yyyy/MM/dd"),
            dtkisan.ToString("MM/dd"),
            dtkisan.ToString("ddd"),
            1, "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", ""
          );
        }
      }

      // 勤務合計データセット
      foreach (Kinmugoukei row in Kinmugoukeis) {
        // The stored total is appended with "合計" in the date column. sumDataGrid and the save loop
        // both recognise total rows by that text.
        dt.Rows.Add(
          row.kgno,
          row.Uid,
          row.yyyymm,
          "",
          "合計",
          "",
          "",
          "",
          "",
          row.kkhhmm,      // 拘束時間
          row.synkyuuhhmm, // 深夜休憩時間
          row.bunk1,      // 分割休息1
          row.bunk2,      // 分割休息2
          row.feri1,      // ﾌｪﾘｰ乗船1
          row.feri2,      // ﾌｪﾘｰ乗船2
          row.trhhmm,     // 特定運転
          row.kyuflg,
          row.jgaihhmm,   // 時間外
          row.hnaizanhhmm,// 法内残
          row.rdhhmm,     // 労働
          row.syrdhhmm,   // 深夜
          row.kjrdhhmm,   // 休日        
          row.kshhmm      // 拘束
        );
      }
      ent.Dispose();
      // The rows are re-sorted by copying the table, emptying the original, and selecting all rows
      // ordered by the 日付 column. This orders them by the MM/dd text. The day loop guarantees at
      // least one row, which CopyToDataTable needs.
      DataTable dtm = dt.Copy();
      // まっさらのデータテーブルにする
      dt.Clear();
      dt.Columns.Clear();
      dt.Rows.Clear();
      dt.Reset();
      dt = dtm.Select("", "日付").CopyToDataTable();
      dataGridViewKimu.DataSource = dt;
      // Stops a shrink once the font is below size 2. The new Font is built from the integer text
      // of the current size plus intF, e.g. size 9 with intF 1 gives 10.
      if (dataGridViewKimu.Font.Size < 2 && intF == -1) intF = 0;
      dataGridViewKimu.Font = new Font(dataGridViewKimu.Font.FontFamily, int.Parse(dataGridViewKimu.Font.Size.ToString()) + intF);
      dataGridViewKimu.EnableHeadersVisualStyles = false;
      dataGridViewKimu.RowHeadersWidth = 30; // 行ヘッダーの幅

      // Key, Uid, year-month and full date are hidden but stay in the table, because save and
      // addUnkou read them by index.
      dataGridViewKimu.Columns[0].Visible = false; // ID
      dataGridViewKimu.Columns[1].Visible = false; // UID
      dataGridViewKimu.Columns[2].Visible = false; // 年月
      dataGridViewKimu.Columns[3].Visible = false; // 年月日

      // Date, weekday and run count are read-only. The count changes only through addUnkou.
      dataGridViewKimu.Columns[4].ReadOnly = true; // 日付
      dataGridViewKimu.Columns[4].Width = 60;
      dataGridViewKimu.Columns[5].ReadOnly = true; // 曜日
      dataGridViewKimu.Columns[5].Width = 40;
      dataGridViewKimu.Columns[6].ReadOnly = true; // 回数
      dataGridViewKimu.Columns[6].Width = 40;

      // Columns 7 to 14 are the inputs. They get fixed widths and the OldLace background that
      // marks them as editable.
      dataGridViewKimu.Columns[7].Width = 70;  // 開始時刻
      dataGridViewKimu.Columns[8].Width = 70;  // 終業時刻
      dataGridViewKimu.Columns[9].Width = 70;  // 休憩時間
      dataGridViewKimu.Columns[10].Width = 70; // 深夜休憩時間
      dataGridViewKimu.Columns[11].Width = 70; // 分割休息1
      dataGridViewKimu.Columns[12].Width = 70; // 分割休息2
      dataGridViewKimu.Columns[13].Width = 70; // フェリー乗船1
      dataGridViewKimu.Columns[14].Width = 70; // フェリー乗船2

      dataGridViewKimu.Columns[7].DefaultCellStyle.BackColor = Color.OldLace;  // 開始時刻
      dataGridViewKimu.Columns[8].DefaultCellStyle.BackColor = Color.OldLace;  // 終業時刻
      dataGridViewKimu.Columns[9].DefaultCellStyle.BackColor = Color.OldLace;  // 休憩時間
      dataGridViewKimu.Columns[10].DefaultCellStyle.BackColor = Color.OldLace; // 深夜休憩時間
      dataGridViewKimu.Columns[11].DefaultCellStyle.BackColor = Color.OldLace; // 分割休息1
      dataGridViewKimu.Columns[12].DefaultCellStyle.BackColor = Color.OldLace; // 分割休息2
      dataGridViewKimu.Columns[13].DefaultCellStyle.BackColor = Color.OldLace; // フェリー乗船1
      dataGridViewKimu.Columns[14].DefaultCellStyle.BackColor = Color.OldLace; // フェリー乗船2
      // The holiday column accepts free input. CellValueChanged turns any non-blank entry into "○"
      // and a space into "", as the tooltip says.
      dataGridViewKimu.Columns[16].DefaultCellStyle.BackColor = Color.SeaShell; // 休日指定Flg
      dataGridViewKimu.Columns[16].ToolTipText = "1入力で○　スペースで空白";

      // The split-rest pair 11 and 12 and the ferry pair 13 and 14 are shown only when the
      // driver's flag label reads "○". The special-time column 15 is shown when either flag is
      // set.
      if (labelbunkyu.Text == "○") {
        dataGridViewKimu.Columns[11].Visible = true;
        dataGridViewKimu.Columns[12].Visible = true;
      } else {
        dataGridViewKimu.Columns[11].Visible = false;
        dataGridViewKimu.Columns[12].Visible = false;
      }

      if (labelferry.Text == "○") {
        dataGridViewKimu.Columns[13].Visible = true;
        dataGridViewKimu.Columns[14].Visible = true;
      } else {
        dataGridViewKimu.Columns[13].Visible = false;
        dataGridViewKimu.Columns[14].Visible = false;
      }
      if (labelbunkyu.Text != "○" && labelferry.Text != "○") {
        dataGridViewKimu.Columns[15].Visible = false; // 特定運転
      } else {
        dataGridViewKimu.Columns[15].Visible = true; // 特定運転
      }

      // Column 15 is computed by CalcBunkuTM, and columns 17 to 22 are computed as well. All of
      // them are read-only whether visible or not.
      dataGridViewKimu.Columns[15].ReadOnly = true; // 特定運転
      dataGridViewKimu.Columns[15].Width = 70;
      dataGridViewKimu.Columns[16].Width = 70;  // 休日指定
      dataGridViewKimu.Columns[17].ReadOnly = true; // 時間外労働時間
      dataGridViewKimu.Columns[17].Width = 80;
      // With scheduled hours of "08:00", column 18 is hidden. It stays read-only in both branches.
      if (labelstrd_hhmm.Text == "08:00") {
        dataGridViewKimu.Columns[18].ReadOnly = true; // 法内残業
        dataGridViewKimu.Columns[18].Width = 80;
        dataGridViewKimu.Columns[18].Visible = false; // 法内残業
      } else {
        dataGridViewKimu.Columns[18].ReadOnly = true; // 法内残業
        dataGridViewKimu.Columns[18].Width = 80;
        dataGridViewKimu.Columns[18].Visible = true; // 法内残業
      }
      dataGridViewKimu.Columns[19].ReadOnly = true; // 労働
      dataGridViewKimu.Columns[19].Width = 70;
      dataGridViewKimu.Columns[20].ReadOnly = true; // 深夜
      dataGridViewKimu.Columns[20].Width = 70;
      dataGridViewKimu.Columns[21].ReadOnly = true; // 休日
      dataGridViewKimu.Columns[21].Width = 70;
      dataGridViewKimu.Columns[22].ReadOnly = true; // 拘束
      dataGridViewKimu.Columns[22].Width = 70;
      // Cell and header text are centred after every reload, since the bound table is replaced
      // each time.
      dataGridViewKimu.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
      dataGridViewKimu.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
    }

    /// <summary>
    /// Rebuilds the single total row. Any existing "合計" row is removed from the table, and if it
    /// has a key it is also deleted from Kinmugoukei at once. Columns 9, 10, 15 and 17 to 22 are
    /// summed, "○" marks in column 16 are counted, and a new total row with an empty key is
    /// appended, to be inserted on the next save.
    /// </summary>
    private void sumDataGrid() {
      // k holds the value of the cell being added. Each ts_ field accumulates one column, and the
      // matching st_ string holds its formatted total ("" when the total is zero).
      TimeSpan k = new TimeSpan(0, 0, 0, 0);
      TimeSpan ts_jgai = new TimeSpan(0, 0, 0, 0);
      TimeSpan ts_synkyuu = new TimeSpan(0, 0, 0, 0);
      TimeSpan ts_trh = new TimeSpan(0, 0, 0, 0);
      // intkyu counts rows whose holiday column holds exactly "○".
      int intkyu = 0;
      TimeSpan ts_kkhhmm = new TimeSpan(0, 0, 0, 0);
      TimeSpan ts_hnzan = new TimeSpan(0, 0, 0, 0);
      TimeSpan ts_rd = new TimeSpan(0, 0, 0, 0);
      TimeSpan ts_sinya = new TimeSpan(0, 0, 0, 0);
      TimeSpan ts_kjrd = new TimeSpan(0, 0, 0, 0);
      TimeSpan ts_ksjk = new TimeSpan(0, 0, 0, 0);
      string st_jgai = "";
      string st_synkyuu = "";
      string st_trh = "";
      string st_kyu = "";
      string st_kkhhmm = "";
      string st_hnzan = "";
      string st_rd = "";
      string st_sinya = "";
      string st_kjrd = "";
      string st_ksjk = "";
      // DataGridViewからDataTableを取得
      var dtk = (DataTable)dataGridViewKimu.DataSource;
      // 時間外〜勤務時間累計
      for (int i = 0; i < dtk.Rows.Count;) {
        // Total rows are identified by the text in column 4, the same way the save loop does it.
        if (dtk.Rows[i][4].ToString() == "合計") {
          if (dtk.Rows[i][0].ToString() != "") {
            // DELETE 合計行
            ent = new OtContext();
            // Single finds the stored total by the key in column 0. It throws if no record or
            // several records have that key.
            Kinmugoukei kinmugoukei = ent.Kinmugoukei.Single(x => x.kgno == int.Parse(dtk.Rows[i][0].ToString()));
            ent.Kinmugoukei.Remove(kinmugoukei);
            ent.SaveChanges();
            ent.Dispose();
          }
          dtk.Rows.RemoveAt(i);
        } else {
          // Break-time cell. Empty cells add nothing. The same parse, add and format steps repeat
          // below for every summed column.
          if (dtk.Rows[i][9].ToString() != "" && dtk.Rows[i][9].ToString() != null) {          // 休憩時間
            int j1 = 0;
            int j2 = 0;
            int j3 = 0;
            // Values are read as "HH:MM". The first two characters are hours and characters 4 and
            // 5 are minutes. Hours of 24 or more move 24 into the day part, e.g. "25:30" becomes 1
            // day 1:30.
            j1 = int.Parse(dtk.Rows[i][9].ToString().Substring(0, 2));
            if (j1 >= 24) {
              j1 -= 24;
              k = new TimeSpan(1, j1, int.Parse(dtk.Rows[i][9].ToString().Substring(3, 2)), 0);
            } else {
              k = new TimeSpan(0, j1, int.Parse(dtk.Rows[i][9].ToString().Substring(3, 2)), 0);
            }
            ts_kkhhmm += k;
            // The total is shown in hours, with days folded in as 24 hours each. For example, a
            // running sum of 1 day 2:30 is shown as "26:30", and 0:45 as "0:45".
            j3 = ts_kkhhmm.Days;
            j1 = ts_kkhhmm.Hours;
            DateTime dt_rd = DateTime.Parse(j1.ToString() + ":" + ts_kkhhmm.Minutes.ToString());
            if (j3 > 0) {
              j3 *= 24;
            }
            j1 = j3 + ts_kkhhmm.Hours;
            j2 = ts_kkhhmm.Minutes;
            st_kkhhmm = j1.ToString("0") + ":" + j2.ToString("00");
            // A zero total is blanked, so an all-empty column leaves its total cell empty rather
            // than "0:00".
            if (st_kkhhmm == "0:00") st_kkhhmm = "";
          }
          if (dtk.Rows[i][10].ToString() != "" && dtk.Rows[i][10].ToString() != null) {         // 深夜休憩時間
            int j1 = 0;
            int j2 = 0;
            int j3 = 0;
            j1 = int.Parse(dtk.Rows[i][10].ToString().Substring(0, 2));
            if (j1 >= 24) {
              j1 -= 24;
              k = new TimeSpan(1, j1, int.Parse(dtk.Rows[i][10].ToString().Substring(3, 2)), 0);
            } else {
              k = new TimeSpan(0, j1, int.Parse(dtk.Rows[i][10].ToString().Substring(3, 2)), 0);
            }
            ts_synkyuu += k;
            j3 = ts_synkyuu.Days;
            j1 = ts_synkyuu.Hours;
            DateTime dt_rd = DateTime.Parse(j1.ToString() + ":" + ts_synkyuu.Minutes.ToString());
            if (j3 > 0) {
              j3 *= 24;
            }
            j1 = j3 + ts_synkyuu.Hours;
            j2 = ts_synkyuu.Minutes;
            st_synkyuu = j1.ToString("0") + ":" + j2.ToString("00");
            if (st_synkyuu == "0:00") st_synkyuu = "";
          }
          if (dtk.Rows[i][15].ToString() != "" && dtk.Rows[i][15].ToString() != null) {         // 特定運転
            int j1 = 0;
            int j2 = 0;
            int j3 = 0;
            j1 = int.Parse(dtk.Rows[i][15].ToString().Substring(0, 2));
            if (j1 >= 24) {
              j1 -= 24;
              k = new TimeSpan(1, j1, int.Parse(dtk.Rows[i][15].ToString().Substring(3, 2)), 0);
            } else {
              k = new TimeSpan(0, j1, int.Parse(dtk.Rows[i][15].ToString().Substring(3, 2)), 0);
            }
            ts_trh += k;
            j3 = ts_trh.Days;
            j1 = ts_trh.Hours;
            DateTime dt_rd = DateTime.Parse(j1.ToString() + ":" + ts_trh.Minutes.ToString());
            if (j3 > 0) {
              j3 *= 24;
            }
            j1 = j3 + ts_trh.Hours;
            j2 = ts_trh.Minutes;
            st_trh = j1.ToString("0") + ":" + j2.ToString("00");
            if (st_trh == "0:00") st_trh = "";
          }
          // Any non-empty holiday cell refreshes the count string, but only "○" raises the count.
          // A count of 0 is shown as "".
          if (dtk.Rows[i][16].ToString() != "" && dtk.Rows[i][16].ToString() != null) {          // 休日指定
            if (dtk.Rows[i][16].ToString() == "○") {
              intkyu += 1;
            }
            st_kyu = intkyu.ToString("0");
            if (st_kyu == "0") st_kyu = "";
          }
          if (dtk.Rows[i][17].ToString() != "" && dtk.Rows[i][17].ToString() != null) {          // 時間外
            int j1 = 0;
            int j2 = 0;
            int j3 = 0;
            j1 = int.Parse(dtk.Rows[i][17].ToString().Substring(0, 2));
            if (j1 >= 24) {
              j1 -= 24;
              k = new TimeSpan(1, j1, int.Parse(dtk.Rows[i][17].ToString().Substring(3, 2)), 0);
            } else {
              k = new TimeSpan(0, j1, int.Parse(dtk.Rows[i][17].ToString().Substring(3, 2)), 0);
            }
            ts_jgai += k;
            j3 = ts_jgai.Days;
            j1 = ts_jgai.Hours;
            DateTime dt_rd = DateTime.Parse(j1.ToString() + ":" + ts_jgai.Minutes.ToString());
            if (j3 > 0) {
              j3 *= 24;
            }
            j1 = j3 + ts_jgai.Hours;
            j2 = ts_jgai.Minutes;
            st_jgai = j1.ToString("0") + ":" + j2.ToString("00");
            if (st_jgai == "0:00") st_jgai = "";
          }
          if (dtk.Rows[i][18].ToString() != "" && dtk.Rows[i][18].ToString() != null) {          // 法内残
            int j1 = 0;
            int j2 = 0;
            int j3 = 0;
            j1 = int.Parse(dtk.Rows[i][18].ToString().Substring(0, 2));
            if (j1 >= 24) {
              j1 -= 24;
              k = new TimeSpan(1, j1, int.Parse(dtk.Rows[i][18].ToString().Substring(3, 2)), 0);
            } else {
              k = new TimeSpan(0, j1, int.Parse(dtk.Rows[i][18].ToString().Substring(3, 2)), 0);
            }
            ts_hnzan += k;
            j3 = ts_hnzan.Days;
            j1 = ts_hnzan.Hours;
            DateTime dt_rd = DateTime.Parse(j1.ToString() + ":" + ts_hnzan.Minutes.ToString());
            if (j3 > 0) {
              j3 *= 24;
            }
            j1 = j3 + ts_hnzan.Hours;
            j2 = ts_hnzan.Minutes;
            st_hnzan = j1.ToString("0") + ":" + j2.ToString("00");
            if (st_hnzan == "0:00") st_hnzan = "";
          }
          if (dtk.Rows[i][19].ToString() != "" && dtk.Rows[i][19].ToString() != null) {          // 労働時間
            int j1 = 0;
            int j2 = 0;
            int j3 = 0;
            j1 = int.Parse(dtk.Rows[i][19].ToString().Substring(0, 2));
            if (j1 >= 24) {
              j1 -= 24;
              k = new TimeSpan(1, j1, int.Parse(dtk.Rows[i][19].ToString().Substring(3, 2)), 0);
            } else {
              k = new TimeSpan(0, j1, int.Parse(dtk.Rows[i][19].ToString().Substring(3, 2)), 0);
            }
            ts_rd += k;
            j3 = ts_rd.Days;
            j1 = ts_rd.Hours;
            DateTime dt_rd = DateTime.Parse(j1.ToString() + ":" + ts_rd.Minutes.ToString());
            if (j3 > 0) {
              j3 *= 24;
            }
            j1 = j3 + ts_rd.Hours;
            j2 = ts_rd.Minutes;
            st_rd = j1.ToString("0") + ":" + j2.ToString("00");
            if (st_rd == "0:00") st_rd = "";
          }
          if (dtk.Rows[i][20].ToString() != "" && dtk.Rows[i][20].ToString() != null) {          // 深夜
            int j1 = 0;
            int j2 = 0;
            int j3 = 0;
            j1 = int.Parse(dtk.Rows[i][20].ToString().Substring(0, 2));
            if (j1 >= 24) {
              j1 -= 24;
              k = new TimeSpan(1, j1, int.Parse(dtk.Rows[i][20].ToString().Substring(3, 2)), 0);
            } else {
              k = new TimeSpan(0, j1, int.Parse(dtk.Rows[i][20].ToString().Substring(3, 2)), 0);
            }
            ts_sinya += k;
            j3 = ts_sinya.Days;
            j1 = ts_sinya.Hours;
            DateTime dt_rd = DateTime.Parse(j1.ToString() + ":" + ts_sinya.Minutes.ToString());
            if (j3 > 0) {
              j3 *= 24;
            }
            j1 = j3 + ts_sinya.Hours;
            j2 = ts_sinya.Minutes;
            st_sinya = j1.ToString("0") + ":" + j2.ToString("00");
            if (st_sinya == "0:00") st_sinya = "";
          }
          if (dtk.Rows[i][21].ToString() != "" && dtk.Rows[i][21].ToString() != null) {          // 休日
            int j1 = 0;
            int j2 = 0;
            int j3 = 0;
            j1 = int.Parse(dtk.Rows[i][21].ToString().Substring(0, 2));
            if (j1 >= 24) {
              j1 -= 24;
              k = new TimeSpan(1, j1, int.Parse(dtk.Rows[i][21].ToString().Substring(3, 2)), 0);
            } else {
              k = new TimeSpan(0, j1, int.Parse(dtk.Rows[i][21].ToString().Substring(3, 2)), 0);
            }
            ts_kjrd += k;
            j3 = ts_kjrd.Days;
            j1 = ts_kjrd.Hours;
            DateTime dt_rd = DateTime.Parse(j1.ToString() + ":" + ts_kjrd.Minutes.ToString());
            if (j3 > 0) {
              j3 *= 24;
            }
            j1 = j3 + ts_kjrd.Hours;
            j2 = ts_kjrd.Minutes;
            st_kjrd = j1.ToString("0") + ":" + j2.ToString("00");
            if (st_kjrd == "0:00") st_kjrd = "";
          }
          if (dtk.Rows[i][22].ToString() != "" && dtk.Rows[i][22].ToString() != null) {          // 拘束
            int j1 = 0;
            int j2 = 0;
            int j3 = 0;
            j1 = int.Parse(dtk.Rows[i][22].ToString().Substring(0, 2));
            if (j1 >= 24) {
              j1 -= 24;
              k = new TimeSpan(1, j1, int.Parse(dtk.Rows[i][22].ToString().Substring(3, 2)), 0);
            } else {
              k = new TimeSpan(0, j1, int.Parse(dtk.Rows[i][22].ToString().Substring(3, 2)), 0);
            }
            ts_ksjk += k;
            j3 = ts_ksjk.Days;
            j1 = ts_ksjk.Hours;
            DateTime dt_rd = DateTime.Parse(j1.ToString() + ":" + ts_ksjk.Minutes.ToString());
            if (j3 > 0) {
              j3 *= 24;
            }
            j1 = j3 + ts_ksjk.Hours;
            j2 = ts_ksjk.Minutes;
            st_ksjk = j1.ToString("0") + ":" + j2.ToString("00");
            if (st_ksjk == "0:00") st_ksjk = "";
          }
        }
        // The row index is advanced at the end of every pass, including passes that removed a
        // total row.
        i += 1;
      }
      // The new total row keeps the driver and month from the combo and text box and blanks the
      // four split and ferry columns. The holiday column carries the count of marked days.
      dtk.Rows.Add(
       "",
       comboBoxUid.SelectedValue.ToString(),
       textBoxYM.Text,
       "",
       "合計",
       "",
       "",
       "",
       "",
       st_kkhhmm,
       st_synkyuu,
       "",
       "",
       "",
       "",
       st_trh,
       st_kyu,
       st_jgai,
       st_hnzan,
       st_rd,
       st_sinya,
       st_kjrd,
       st_ksjk
      );
      dtk.Dispose();
    }

    /// <summary>
    /// Blanks columns 7 to 22 of every selected row except total rows, covering inputs and computed
    /// values alike, and then rebuilds the total. The cleared rows are only written back to the
    /// database on the next save.
    /// </summary>
    private void clearDataGrid() {
      foreach (DataGridViewRow r in dataGridViewKimu.SelectedRows) {
        if (dataGridViewKimu.Rows[r.Index].Cells[4].Value != "合計") {
          dataGridViewKimu.Rows[r.Index].Cells[7].Value = ""; // 開始時刻
          dataGridViewKimu.Rows[r.Index].Cells[8].Value = ""; // 終業時刻
          dataGridViewKimu.Rows[r.Index].Cells[9].Value = ""; // 休憩時間
          dataGridViewKimu.Rows[r.Index].Cells[10].Value = ""; // 深夜休憩時間
          dataGridViewKimu.Rows[r.Index].Cells[11].Value = ""; // 分割休息
          dataGridViewKimu.Rows[r.Index].Cells[12].Value = ""; // 分割休息
          dataGridViewKimu.Rows[r.Index].Cells[13].Value = ""; // フェリー乗船
          dataGridViewKimu.Rows[r.Index].Cells[14].Value = ""; // フェリー乗船
          dataGridViewKimu.Rows[r.Index].Cells[15].Value = ""; // 特定運転
          dataGridViewKimu.Rows[r.Index].Cells[16].Value = ""; // 休日指定
          dataGridViewKimu.Rows[r.Index].Cells[17].Value = ""; // 時間外
          dataGridViewKimu.Rows[r.Index].Cells[18].Value = ""; // 法内残
          dataGridViewKimu.Rows[r.Index].Cells[19].Value = ""; // 労働
          dataGridViewKimu.Rows[r.Index].Cells[20].Value = ""; // 深夜
          dataGridViewKimu.Rows[r.Index].Cells[21].Value = ""; // 休日
          dataGridViewKimu.Rows[r.Index].Cells[22].Value = ""; // 拘束
        }
      }
      sumDataGrid();
    }

    /// <summary>
    /// Recomputes one row after a cell edit. All the row's values are read first. The edited cell
    /// is normalised through SetHHMM. Then restraint (22), labor (19), within-statutory overtime
    /// (18) and overtime (17) are recomputed in that order, because each step uses the previous
    /// result. Holiday labor, night labor and the split-rest and ferry rules are applied next, then
    /// the total is rebuilt and warnings shown.
    /// </summary>
    private void dataGridViewKimu_CellValueChanged(object sender, DataGridViewCellEventArgs e) {
      Otlib otlib = new Otlib();
      string val = dataGridViewKimu.Rows[e.RowIndex].Cells[e.ColumnIndex].Value.ToString();
      // The statutory and scheduled hours come from the header labels. They feed CalcHTZanTM and
      // CalcSTZanTM in every branch.
      string strSTtrdt = labelhtrd_hhmm.Text;
      string strSTzlt = labelstrd_hhmm.Text;
      string strSTtime = dataGridViewKimu.Rows[e.RowIndex].Cells[7].Value.ToString();
      string strEDtime = dataGridViewKimu.Rows[e.RowIndex].Cells[8].Value.ToString();
      string strKSTime = dataGridViewKimu.Rows[e.RowIndex].Cells[9].Value.ToString();
      string strSWTime = dataGridViewKimu.Rows[e.RowIndex].Cells[10].Value.ToString();
      string strBKStime1 = dataGridViewKimu.Rows[e.RowIndex].Cells[11].Value.ToString();
      string strBKStime2 = dataGridViewKimu.Rows[e.RowIndex].Cells[12].Value.ToString();
      string strFerry1 = dataGridViewKimu.Rows[e.RowIndex].Cells[13].Value.ToString();
      string strFerry2 = dataGridViewKimu.Rows[e.RowIndex].Cells[14].Value.ToString();
      string strTrnstm = dataGridViewKimu.Rows[e.RowIndex].Cells[15].Value.ToString();
      string strStrad = dataGridViewKimu.Rows[e.RowIndex].Cells[19].Value.ToString();
      string strYNGtime = dataGridViewKimu.Rows[e.RowIndex].Cells[20].Value.ToString();
      string strKSTtime = dataGridViewKimu.Rows[e.RowIndex].Cells[22].Value.ToString();
      switch (e.ColumnIndex) {
        // Start time is normalised with SetHHMM arguments (0, 0). Restraint comes from start, end
        // and special time, and labor comes from restraint minus the two breaks.
        case 7: // GridView7列目[開始時刻]が変更された
          dataGridViewKimu.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = otlib.SetHHMM(val, 0, 0);
          strSTtime = dataGridViewKimu.Rows[e.RowIndex].Cells[7].Value.ToString();
          strKSTtime = otlib.CalcKousokuTM(strSTtime, strEDtime, strTrnstm);
          dataGridViewKimu.Rows[e.RowIndex].Cells[22].Value = strKSTtime;
          strStrad = otlib.CalcRdTM(strKSTtime, strKSTime, strSWTime);
          dataGridViewKimu.Rows[e.RowIndex].Cells[19].Value = strStrad;
          dataGridViewKimu.Rows[e.RowIndex].Cells[18].Value = otlib.CalcHTZanTM(strSTzlt, strStrad, strSTtrdt); // 法内残
          dataGridViewKimu.Rows[e.RowIndex].Cells[17].Value = otlib.CalcSTZanTM(strSTtrdt, strStrad);           // 時間外
          break;
        case 8: // GridView8列目[終業時刻]が変更された
          // End time uses SetHHMM arguments (24, 0), unlike the (0, 0) used for start and the (0,
          // 1) used for the duration columns. After that the chain is the same as for the start
          // time.
          dataGridViewKimu.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = otlib.SetHHMM(val, 24, 0);
          strEDtime = dataGridViewKimu.Rows[e.RowIndex].Cells[8].Value.ToString();
          strKSTtime = otlib.CalcKousokuTM(strSTtime, strEDtime, strTrnstm);
          dataGridViewKimu.Rows[e.RowIndex].Cells[22].Value = strKSTtime;
          strStrad = otlib.CalcRdTM(strKSTtime, strKSTime, strSWTime);
          dataGridViewKimu.Rows[e.RowIndex].Cells[19].Value = strStrad;
          dataGridViewKimu.Rows[e.RowIndex].Cells[18].Value = otlib.CalcHTZanTM(strSTzlt, strStrad, strSTtrdt); // 法内残
          dataGridViewKimu.Rows[e.RowIndex].Cells[17].Value = otlib.CalcSTZanTM(strSTtrdt, strStrad);           // 時間外
          break;
        case 9: // GridView9列目[休憩時間]が変更された
          // The break is normalised before it is checked. When CalcKyukei returns "OVER" for this
          // start, end and break, the break is forced to "00:00" and a warning is added.
          strKSTime = otlib.SetHHMM(val, 0, 1);
          if (otlib.CalcKyukei(strSTtime, strEDtime, strKSTime) == "OVER") {
            strKSTime = "00:00";
            // The warning is removed and then appended, so repeated edits leave only one copy of
            // it in strMsg.
            strMsg = strMsg.Replace(" 日中の勤務時間を超える休憩は入力できません", "");
            strMsg += " 日中の勤務時間を超える休憩は入力できません";
          }
          dataGridViewKimu.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = strKSTime;
          // Only labor and the two overtime values depend on the breaks. Restraint (22) is left
          // unchanged.
          dataGridViewKimu.Rows[e.RowIndex].Cells[19].Value = otlib.CalcRdTM(strKSTtime, strKSTime, strSWTime);
          strStrad = dataGridViewKimu.Rows[e.RowIndex].Cells[19].Value.ToString(); // 労働

          dataGridViewKimu.Rows[e.RowIndex].Cells[18].Value = otlib.CalcHTZanTM(strSTzlt, strStrad, strSTtrdt); // 法内残
          dataGridViewKimu.Rows[e.RowIndex].Cells[17].Value = otlib.CalcSTZanTM(strSTtrdt, strStrad);           // 時間外
          break;
        case 10: // GridView10列目[深夜休憩時間]が変更された
          // The night break is normalised like the day break, and labor and overtime are
          // recomputed from it. CalcSinya further down can clear this cell again.
          dataGridViewKimu.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = otlib.SetHHMM(val, 0, 1);
          strSWTime = dataGridViewKimu.Rows[e.RowIndex].Cells[10].Value.ToString();
          dataGridViewKimu.Rows[e.RowIndex].Cells[19].Value = otlib.CalcRdTM(strKSTtime, strKSTime, strSWTime);
          strStrad = dataGridViewKimu.Rows[e.RowIndex].Cells[19].Value.ToString(); // 労働

          dataGridViewKimu.Rows[e.RowIndex].Cells[18].Value = otlib.CalcHTZanTM(strSTzlt, strStrad, strSTtrdt); // 法内残
          dataGridViewKimu.Rows[e.RowIndex].Cells[17].Value = otlib.CalcSTZanTM(strSTtrdt, strStrad);           // 時間外
          break;
        case 11: // GridView11列目[分割休息1]が変更された
          strBKStime1 = otlib.SetHHMM(val, 0, 1);
          // The split-rest branch computes everything in local variables before writing any cell:
          // special time from both split values and both ferry values, then restraint from the new
          // special time, then labor.
          strTrnstm = otlib.CalcBunkuTM(strBKStime1, strBKStime2, strFerry1, strFerry2);
          strKSTtime = otlib.CalcKousokuTM(strSTtime, strEDtime, strTrnstm);
          strStrad = otlib.CalcRdTM(strKSTtime, strKSTime, strSWTime);
          dataGridViewKimu.Rows[e.RowIndex].Cells[11].Value = strBKStime1;
          dataGridViewKimu.Rows[e.RowIndex].Cells[15].Value = strTrnstm;
          dataGridViewKimu.Rows[e.RowIndex].Cells[19].Value = strStrad;
          dataGridViewKimu.Rows[e.RowIndex].Cells[22].Value = strKSTtime;
          dataGridViewKimu.Rows[e.RowIndex].Cells[18].Value = otlib.CalcHTZanTM(strSTzlt, strStrad, strSTtrdt); // 法内残
          dataGridViewKimu.Rows[e.RowIndex].Cells[17].Value = otlib.CalcSTZanTM(strSTtrdt, strStrad);           // 時間外
          break;
        case 12: // GridView12列目[分割休息2]が変更された
          // The second split value and the two ferry columns follow the same chain: special time,
          // then restraint, then labor, then the two overtime values.
          dataGridViewKimu.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = otlib.SetHHMM(val, 0, 1);
          strBKStime2 = dataGridViewKimu.Rows[e.RowIndex].Cells[12].Value.ToString();
          dataGridViewKimu.Rows[e.RowIndex].Cells[15].Value = otlib.CalcBunkuTM(strBKStime1, strBKStime2, strFerry1, strFerry2);
          strTrnstm = dataGridViewKimu.Rows[e.RowIndex].Cells[15].Value.ToString();
          strKSTtime = otlib.CalcKousokuTM(strSTtime, strEDtime, strTrnstm);
          dataGridViewKimu.Rows[e.RowIndex].Cells[22].Value = strKSTtime;
          strStrad = otlib.CalcRdTM(strKSTtime, strKSTime, strSWTime);
          dataGridViewKimu.Rows[e.RowIndex].Cells[19].Value = strStrad;
          dataGridViewKimu.Rows[e.RowIndex].Cells[18].Value = otlib.CalcHTZanTM(strSTzlt, strStrad, strSTtrdt); // 法内残
          dataGridViewKimu.Rows[e.RowIndex].Cells[17].Value = otlib.CalcSTZanTM(strSTtrdt, strStrad);           // 時間外
          break;
        case 13: // GridView13列目[フェリー乗船1]が変更された
          dataGridViewKimu.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = otlib.SetHHMM(val, 0, 1);
          strFerry1 = dataGridViewKimu.Rows[e.RowIndex].Cells[13].Value.ToString();
          dataGridViewKimu.Rows[e.RowIndex].Cells[15].Value = otlib.CalcBunkuTM(strBKStime1, strBKStime2, strFerry1, strFerry2);
          strTrnstm = dataGridViewKimu.Rows[e.RowIndex].Cells[15].Value.ToString();
          dataGridViewKimu.Rows[e.RowIndex].Cells[22].Value = otlib.CalcKousokuTM(strSTtime, strEDtime, strTrnstm);
          strKSTtime = otlib.CalcKousokuTM(strSTtime, strEDtime, strTrnstm);
          dataGridViewKimu.Rows[e.RowIndex].Cells[22].Value = strKSTtime;
          strStrad = otlib.CalcRdTM(strKSTtime, strKSTime, strSWTime);
          dataGridViewKimu.Rows[e.RowIndex].Cells[19].Value = strStrad;
          dataGridViewKimu.Rows[e.RowIndex].Cells[18].Value = otlib.CalcHTZanTM(strSTzlt, strStrad, strSTtrdt); // 法内残
          dataGridViewKimu.Rows[e.RowIndex].Cells[17].Value = otlib.CalcSTZanTM(strSTtrdt, strStrad);           // 時間外
          break;
        case 14: // GridView14列目[フェリー乗船2]が変更された
          dataGridViewKimu.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = otlib.SetHHMM(val, 0, 1);
          strFerry2 = dataGridViewKimu.Rows[e.RowIndex].Cells[14].Value.ToString();
          dataGridViewKimu.Rows[e.RowIndex].Cells[15].Value = otlib.CalcBunkuTM(strBKStime1, strBKStime2, strFerry1, strFerry2);
          strTrnstm = dataGridViewKimu.Rows[e.RowIndex].Cells[15].Value.ToString();
          strKSTtime = otlib.CalcKousokuTM(strSTtime, strEDtime, strTrnstm);
          dataGridViewKimu.Rows[e.RowIndex].Cells[22].Value = strKSTtime;
          strStrad = otlib.CalcRdTM(strKSTtime, strKSTime, strSWTime);
          dataGridViewKimu.Rows[e.RowIndex].Cells[19].Value = strStrad;
          dataGridViewKimu.Rows[e.RowIndex].Cells[18].Value = otlib.CalcHTZanTM(strSTzlt, strStrad, strSTtrdt); // 法内残
          dataGridViewKimu.Rows[e.RowIndex].Cells[17].Value = otlib.CalcSTZanTM(strSTtrdt, strStrad);           // 時間外
          break;
        // Any holiday entry other than blank, a half-width space or a full-width space becomes
        // "○", and those blank forms become "".
        case 16: // 休日指定
          if (val == " " || val == "　" || val == "" || val == null) {
            dataGridViewKimu.Rows[e.RowIndex].Cells[16].Value = "";
          } else {
            dataGridViewKimu.Rows[e.RowIndex].Cells[16].Value = "○";
          }
          break;
      }
      // This runs for every edited column. When the holiday mark is set, holiday labor (21) copies
      // labor (19). Otherwise it is cleared.
      if (dataGridViewKimu.Rows[e.RowIndex].Cells[16].Value.ToString() == "" || dataGridViewKimu.Rows[e.RowIndex].Cells[16].Value.ToString() == null) {
        dataGridViewKimu.Rows[e.RowIndex].Cells[21].Value = "";  // 休日時間クリア
      } else {
        dataGridViewKimu.Rows[e.RowIndex].Cells[21].Value = dataGridViewKimu.Rows[e.RowIndex].Cells[19].Value;
      }
      // CalcSinya computes night labor from start, end and night break. "" means no night work, so
      // an entered night break is cleared. "ZERO" means a zero result, which is shown as an empty
      // cell.
      strYNGtime = otlib.CalcSinya(strSTtime, strEDtime, strSWTime);
      if (strYNGtime == "" || strYNGtime == null) {
        if (strSWTime != "" && strSWTime != null) {
          dataGridViewKimu.Rows[e.RowIndex].Cells[10].Value = "";
        }
      } else {
        if (strYNGtime == "ZERO") {    // 結果0時の特別処理用にセット
          strYNGtime = "";
        }
      }
      dataGridViewKimu.Rows[e.RowIndex].Cells[20].Value = strYNGtime;
      // Split rest and ferry boarding are exclusive. If any split value and any ferry value are
      // present, both split cells are cleared and only ferry time counts. The test uses the values
      // read at the start of this handler, updated only for the edited column.
      if (strBKStime1 != null && strBKStime1 != "" || strBKStime2 != null && strBKStime2 != "") {
        if (strFerry1 != null && strFerry1 != "" || strFerry2 != null && strFerry2 != "") {
          dataGridViewKimu.Rows[e.RowIndex].Cells[11].Value = "";
          dataGridViewKimu.Rows[e.RowIndex].Cells[12].Value = "";
          strMsg = strMsg.Replace(" 分割休息とフェリー乗船は同時入力できません! フェリー乗船時間のみ計算します", "");
          strMsg += " 分割休息とフェリー乗船は同時入力できません! フェリー乗船時間のみ計算します";
        }
      }
      // A split rest must be at least 4 hours. The cell is parsed as HH:MM and cleared with a
      // warning when its hour part is below 4, e.g. "03:30" is cleared and "04:00" is kept.
      if (dataGridViewKimu.Rows[e.RowIndex].Cells[11].Value != null && dataGridViewKimu.Rows[e.RowIndex].Cells[11].Value != "") {
        TimeSpan ts0;
        int j1 = int.Parse(dataGridViewKimu.Rows[e.RowIndex].Cells[11].Value.ToString().Substring(0, 2));
        if (j1 >= 24) {
          j1 -= 24;
          ts0 = new TimeSpan(1, j1, int.Parse(dataGridViewKimu.Rows[e.RowIndex].Cells[11].Value.ToString().Substring(3, 2)), 0);
        } else {
          ts0 = TimeSpan.Parse(dataGridViewKimu.Rows[e.RowIndex].Cells[11].Value.ToString());
        }
        if (ts0.Hours < 4) {
          dataGridViewKimu.Rows[e.RowIndex].Cells[11].Value = "";
          strMsg = strMsg.Replace(" 分割休息1は4時間以上取得して下さい", "");
          strMsg += " 分割休息1は4時間以上取得して下さい";
        }

      }
      // The same minimum-hours rule is applied to the second split rest.
      if (dataGridViewKimu.Rows[e.RowIndex].Cells[12].Value != null && dataGridViewKimu.Rows[e.RowIndex].Cells[12].Value != "") {
        TimeSpan ts0;
        int j1 = int.Parse(dataGridViewKimu.Rows[e.RowIndex].Cells[12].Value.ToString().Substring(0, 2));
        if (j1 >= 24) {
          j1 -= 24;
          ts0 = new TimeSpan(1, j1, int.Parse(dataGridViewKimu.Rows[e.RowIndex].Cells[12].Value.ToString().Substring(3, 2)), 0);
        } else {
          ts0 = TimeSpan.Parse(dataGridViewKimu.Rows[e.RowIndex].Cells[12].Value.ToString());
        }
        if (ts0.Hours < 4) {
          dataGridViewKimu.Rows[e.RowIndex].Cells[12].Value = "";
          strMsg = strMsg.Replace(" 分割休息2は4時間以上取得して下さい", "");
          strMsg += " 分割休息2は4時間以上取得して下さい";
        }

      }
      // The total is rebuilt after every edit, so the "合計" row always reflects the current grid.
      // Warnings collected so far are then shown.
      sumDataGrid();
      labelMsg.Text = strMsg;
    }

    /// <summary>
    /// Double-clicking the run-count column adds another run for that day. Double-clicking the
    /// holiday column toggles its "○" mark. Header clicks, which have a negative index, are
    /// ignored.
    /// </summary>
    private void dataGridViewKimu_CellMouseDoubleClick(object sender, DataGridViewCellMouseEventArgs e) {
      if (e.ColumnIndex < 0 || e.RowIndex < 0) return;
      Otlib otlib = new Otlib();
      string strCellValue = dataGridViewKimu.Rows[e.RowIndex].Cells[e.ColumnIndex].Value.ToString();
      string strKinmuNo = dataGridViewKimu.Rows[e.RowIndex].Cells[0].Value.ToString();
      string strIn01 = dataGridViewKimu.Rows[e.RowIndex].Cells[1].Value.ToString();
      string strIn02 = dataGridViewKimu.Rows[e.RowIndex].Cells[2].Value.ToString();
      string strIn03 = dataGridViewKimu.Rows[e.RowIndex].Cells[3].Value.ToString();
      string strIn04 = dataGridViewKimu.Rows[e.RowIndex].Cells[4].Value.ToString();
      string strIn05 = dataGridViewKimu.Rows[e.RowIndex].Cells[5].Value.ToString();
      string strIn06 = dataGridViewKimu.Rows[e.RowIndex].Cells[6].Value.ToString();
      string stST = dataGridViewKimu.Rows[e.RowIndex].Cells[7].Value.ToString();
      string stED = dataGridViewKimu.Rows[e.RowIndex].Cells[8].Value.ToString();
      string stKH = dataGridViewKimu.Rows[e.RowIndex].Cells[9].Value.ToString();
      string stSK = dataGridViewKimu.Rows[e.RowIndex].Cells[10].Value.ToString();
      string stTR = dataGridViewKimu.Rows[e.RowIndex].Cells[15].Value.ToString();
      string stRD = dataGridViewKimu.Rows[e.RowIndex].Cells[19].Value.ToString();
      string stKS = dataGridViewKimu.Rows[e.RowIndex].Cells[22].Value.ToString();
      switch (e.ColumnIndex) {
        case 6:  // 回数列
          addUnkou(strIn01, strIn02, strIn03, strIn04, strIn05, strIn06);
          break;
        case 16:  // 休日指定
          // Blank, a half-width space, a full-width space and null all count as unmarked and
          // become "○". Anything else is cleared.
          if (strCellValue == " " || strCellValue == "　" || strCellValue == ""|| strCellValue==null) {
            dataGridViewKimu.Rows[e.RowIndex].Cells[16].Value = "○";
          } else {
            dataGridViewKimu.Rows[e.RowIndex].Cells[16].Value = "";
          }
          break;
      }
    }

    /// <summary>
    /// The add-run button is enabled only while the current cell is in the run-count column 6.
    /// Entering any other cell disables it.
    /// </summary>
    private void dataGridViewKimu_CellEnter(object sender, DataGridViewCellEventArgs e) {
      // 運行の行追加ボタンを有効・無効に
      buttonHiadd.Enabled = false;

      switch (e.ColumnIndex) {
        case 6:  // 回数列
          buttonHiadd.Enabled = true;
          break;
      }
    }

    /// <summary>
    /// Clicking a row header (column index -1) enables clear, add-run and holiday for the current
    /// row. Clicking a cell disables all three.
    /// </summary>
    private void dataGridViewKimu_CellMouseClick(object sender, DataGridViewCellMouseEventArgs e) {
      // データグリッドビューの行クリアー、行追加、休日ボタンを有効・無効に
      if (e.ColumnIndex < 0) {
        buttonClear.Enabled = true;
        buttonHiadd.Enabled = true;
        buttonYasumi.Enabled = true;
      } else {
        buttonClear.Enabled = false;
        buttonHiadd.Enabled = false;
        buttonYasumi.Enabled = false;
      }
    }

    /// <summary>
    /// Warnings are reset whenever the selection moves, so each edit session on a row starts
    /// without earlier messages.
    /// </summary>
    private void dataGridViewKimu_SelectionChanged(object sender, EventArgs e) {
      strMsg = "";
    }

    /// <summary>
    /// Fills the header labels from LookupUntensya or blanks them when the combo is empty. It uses
    /// the same result positions as comboBoxUid_SelectedIndexChanged.
    /// </summary>
    private void textBoxUid_TextChanged(object sender, EventArgs e) {
      Otlib otlib = new Otlib();
      if (comboBoxUid.Text == "" || comboBoxUid.Text == null) {
        labelhtrd_hhmm.Text = "";
        labelstrd_hhmm.Text = "";
        labelKisanbi.Text = "";
        labelSoshiki.Text = "";
        labelbunkyu.Text = "";
        labelferry.Text = "";
        return;
      }
      string[] strArryf = otlib.LookupUntensya(comboBoxUid.ValueMember);
      // LookupUntensya result positions: 8 statutory hours, 9 scheduled hours, 12 start day, 2 to
      // 7 three code-and-name pairs for the organization line, 10 split-rest flag, 11 ferry flag.
      labelhtrd_hhmm.Text = strArryf[8].ToString();
      labelstrd_hhmm.Text = strArryf[9].ToString();
      labelKisanbi.Text = strArryf[12].ToString();
      labelSoshiki.Text = strArryf[2].ToString() + " " + strArryf[3].ToString()
                        + "　　 " + strArryf[4].ToString()
                        + " " + strArryf[5].ToString()
                        + " 　　" + strArryf[6].ToString()
                        + " " + strArryf[7].ToString() + " ";
      labelbunkyu.Text = strArryf[10].ToString();
      labelferry.Text = strArryf[11].ToString();
    }

    /// <summary>
    /// Resets the year-month to the current month. The reload happens later, when the box loses
    /// focus.
    /// </summary>
    private void textBoxYM_DoubleClick(object sender, EventArgs e) {
      textBoxYM.Text = DateTime.Now.ToString("yyyyMM");
    }

    /// <summary>
    /// Leaving the box reloads the grid. With no driver selected, kinmu_read shows its own prompt.
    /// </summary>
    private void textBoxYM_Leave(object sender, EventArgs e) {
      if (textBoxYM.Text != null && textBoxYM.Text != "") {
        kinmu_read(0);
      }
    }

    /// <summary>
    /// Appends a blank row for the same day with the run count raised by one, unless that day
    /// already has a row with that count. For example, from a count-1 row it adds count 2, and a
    /// second request does nothing while count 2 exists.
    /// </summary>
    private void addUnkou(string strIn01, string strIn02, string strIn03, string strIn04, string strIn05, string strIn06) {
      if (strIn06 != "" && strIn06 != null) {
        DataTable dt = (DataTable)dataGridViewKimu.DataSource;
        // strIn06 becomes the new count. A non-numeric count makes int.Parse throw.
        strIn06 = (int.Parse(strIn06.ToString()) + 1).ToString();
        // 同じ日付・回数の行があれば追加しない
        for (int i = 0; i < dt.Rows.Count; i++) {
          // Duplicates are matched on the MM/dd column 4 together with the count column 6.
          if (dt.Rows[i][4].ToString() == strIn04) { // 日付
            if (dt.Rows[i][6].ToString() == strIn06) { // 回数
              dt.Dispose();
              return;
            }
          }
        }
        // The new row has an empty key and empty times. Save inserts it only once a start time is
        // entered, because its count is above 1.
        dt.Rows.Add(
         "",
         strIn01,
         strIn02,
         strIn03,
         strIn04,
         strIn05,
         strIn06,
         "",
         "",
         "",
         "",
         "",
         "",
         "",
         "",
         "",
         "",
         "",
         "",
         "",
         "",
         "",
         ""
        );
        dt.Dispose();
        // The total is rebuilt first. The grid is then sorted on the date column so the extra run
        // sits next to its day.
        sumDataGrid();
        // sort
        dataGridViewKimu.Sort(this.dataGridViewKimu.Columns[4], ListSortDirection.Ascending);
      }
    }

    /// <summary>
    /// On a real selection, fills the header labels from LookupUntensya and reloads the grid when a
    /// year-month is set. Placeholder DataRowView values seen during binding return early, and an
    /// empty selection blanks the labels.
    /// </summary>
    private void comboBoxUid_SelectedIndexChanged(object sender, EventArgs e) {
      Otlib otlib = new Otlib();
      if (comboBoxUid.Text == "System.Data.DataRowView") {
        return;
      }
      if (comboBoxUid.SelectedValue?.ToString() == "System.Data.DataRowView") {
        return;
      }
      // A null SelectedValue, for example after the text is cleared, blanks the labels that
      // kinmu_read and the exports read.
      if (comboBoxUid.Text == "" || comboBoxUid.Text == null || comboBoxUid.SelectedValue == null) {
        labelhtrd_hhmm.Text = "";
        labelstrd_hhmm.Text = "";
        labelKisanbi.Text = "";
        labelSoshiki.Text = "";
        labelbunkyu.Text = "";
        labelferry.Text = "";
        return;
      }
      // The lookup uses the selected Uid. The labels must be filled before kinmu_read runs,
      // because it reads the start day, flags and hours from them.
      string[] strArryf = otlib.LookupUntensya(comboBoxUid.SelectedValue.ToString());
      labelhtrd_hhmm.Text = strArryf[8].ToString();
      labelstrd_hhmm.Text = strArryf[9].ToString();
      labelKisanbi.Text = strArryf[12].ToString();
      labelSoshiki.Text = strArryf[2].ToString() + " " + strArryf[3].ToString()
                        + "　　 " + strArryf[4].ToString()
                        + " " + strArryf[5].ToString()
                        + " 　　" + strArryf[6].ToString()
                        + " " + strArryf[7].ToString() + " ";
      labelbunkyu.Text = strArryf[10].ToString();
      labelferry.Text = strArryf[11].ToString();

      if (textBoxYM.Text != "" && textBoxYM.Text != null) {
        kinmu_read(0);
      }
    }

    /// <summary>
    /// Reloads with a font-size change of -1. kinmu_read refuses to shrink below size 2, and
    /// because it reloads from the database, unsaved edits are dropped.
    /// </summary>
    private void buttonFdown_Click(object sender, EventArgs e) {
      kinmu_read(-1);
    }

    /// <summary>
    /// Reloads with a font-size change of +1, also dropping unsaved edits.
    /// </summary>
    private void buttonFup_Click(object sender, EventArgs e) {
      kinmu_read(1);
    }

    /// <summary>
    /// Toggles the holiday mark of the current row. Only an exact "○" counts as marked, so any
    /// other content becomes "○".
    /// </summary>
    private void buttonYasumi_Click(object sender, EventArgs e) {
      int rn = 0;
      rn = dataGridViewKimu.CurrentCell.RowIndex;
      if (dataGridViewKimu.Rows[rn].Cells[16].Value.ToString() == "○") {
        dataGridViewKimu.Rows[rn].Cells[16].Value = "";
      } else {
        dataGridViewKimu.Rows[rn].Cells[16].Value = "○";
      }
    }

    /// <summary>
    /// Opens the help window without blocking the form.
    /// </summary>
    private void buttonTop_Click(object sender, EventArgs e) {
      Help cHelp = new Help("");
      cHelp.Show();
    }

    /// <summary>
    /// Ctrl+C copies the input columns 7 to 14 and the holiday column 16 of the current row into
    /// the strCopy fields. Ctrl+V writes them into the current row. Computed columns are not
    /// copied. The Delete key clears the selected rows through clearDataGrid.
    /// </summary>
    private void dataGridViewKimu_KeyDown(object sender, KeyEventArgs e) {
      // ctl-C と ctl-V
      int rn = 0;
      if (e.KeyData == (Keys.C | Keys.Control)) {
        rn = dataGridViewKimu.CurrentCell.RowIndex;
        strCopySt = dataGridViewKimu.Rows[rn].Cells[7].Value.ToString();
        strCopyEd = dataGridViewKimu.Rows[rn].Cells[8].Value.ToString();
        strCopyKyu = dataGridViewKimu.Rows[rn].Cells[9].Value.ToString();
        strCopysynkyuuhhmm = dataGridViewKimu.Rows[rn].Cells[10].Value.ToString();
        strCopybunk1 = dataGridViewKimu.Rows[rn].Cells[11].Value.ToString();
        strCopybunk2 = dataGridViewKimu.Rows[rn].Cells[12].Value.ToString();
        strCopyferi1 = dataGridViewKimu.Rows[rn].Cells[13].Value.ToString();
        strCopyferi2 = dataGridViewKimu.Rows[rn].Cells[14].Value.ToString();
        strCopykyuflg = dataGridViewKimu.Rows[rn].Cells[16].Value.ToString();
      } else if (e.KeyData == (Keys.V | Keys.Control)) {
        rn = dataGridViewKimu.CurrentCell.RowIndex;
        dataGridViewKimu.Rows[rn].Cells[7].Value = strCopySt;
        dataGridViewKimu.Rows[rn].Cells[8].Value = strCopyEd;
        dataGridViewKimu.Rows[rn].Cells[9].Value = strCopyKyu;
        dataGridViewKimu.Rows[rn].Cells[10].Value = strCopysynkyuuhhmm;
        dataGridViewKimu.Rows[rn].Cells[11].Value = strCopybunk1;
        dataGridViewKimu.Rows[rn].Cells[12].Value = strCopybunk2;
        dataGridViewKimu.Rows[rn].Cells[13].Value = strCopyferi1;
        dataGridViewKimu.Rows[rn].Cells[14].Value = strCopyferi2;
        dataGridViewKimu.Rows[rn].Cells[16].Value = strCopykyuflg;
      }
      if (e.KeyData == Keys.Delete) {
        clearDataGrid();
      }

    }

    /// <summary>
    /// The "結果出力" button opens FormExcel as a modal dialog. The main form is blocked until that
    /// dialog closes.
    /// </summary>
    private void button1_Click(object sender, EventArgs e) {
      FormExcel subForm = new FormExcel();
      subForm.ShowDialog();
    }
  }
}
