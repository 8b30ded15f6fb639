/*
 * Edits organisation records (Soshiki) and driver records (Untensya) held in the database through
 * OtContext. The constructor builds both groups, shows the ones the mode asks for, wires the
 * handlers and fills the lists. Picking an item in 組織No or 運転者ID runs a load that finds the record
 * by the item's key and copies it into the fields. 登録 checks the fields, then finds or adds the
 * record, saves it, refills every list and puts the key back in its box. Results and input errors
 * go to labelMsg.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace overtime {
  /// <summary>
  /// 設定: "ADD" registers the organisation and its rules (Soshiki), "ADD_U" registers drivers
  /// (Untensya), "EDIT" shows both. Choosing an existing 組織No or 運転者ID in its box loads it for
  /// editing; 登録 stores the entry, adding it when the key is new.
  /// </summary>
  public class FormSettei : Form {
    private GroupBox groupSoshiki;
    private ComboBox comboBoxSono;
    private TextBox textBoxKid, textBoxKnm, textBoxJid, textBoxJnm, textBoxBid, textBoxBnm;
    private TextBox textBoxHtrd, textBoxStrd, textBoxKisanbi;
    private CheckBox checkBoxBunkyu, checkBoxFerry;
    private Button buttonSoshikiSave;
    private GroupBox groupUntensya;
    private ComboBox comboBoxUid, comboBoxUSono;
    private TextBox textBoxUnm;
    private Button buttonUntensyaSave;
    private Label labelMsg;
    private Button buttonClose;

    /// <summary>
    /// Any mode other than "ADD" and "ADD_U" shows both groups.
    /// </summary>
    public FormSettei(string mode) {
      Text = "設定";
      FormBorderStyle = FormBorderStyle.FixedDialog;
      StartPosition = FormStartPosition.CenterParent;
      MaximizeBox = false;
      MinimizeBox = false;
      ClientSize = new Size(560, 470);

      groupSoshiki = new GroupBox { Text = "組織・管理設定", Location = new Point(10, 8), Size = new Size(540, 250) };
      comboBoxSono = Combo(groupSoshiki, "comboBoxSono", "組織No", 0, 0, ComboBoxStyle.DropDown);
      textBoxKid = Box(groupSoshiki, "textBoxKid", "会社ID", 1, 0);
      textBoxKnm = Box(groupSoshiki, "textBoxKnm", "会社名", 1, 1);
      textBoxJid = Box(groupSoshiki, "textBoxJid", "事業所ID", 2, 0);
      textBoxJnm = Box(groupSoshiki, "textBoxJnm", "事業所名", 2, 1);
      textBoxBid = Box(groupSoshiki, "textBoxBid", "部署ID", 3, 0);
      textBoxBnm = Box(groupSoshiki, "textBoxBnm", "部署名", 3, 1);
      textBoxHtrd = Box(groupSoshiki, "textBoxHtrd", "法定労働時間", 4, 0);
      textBoxStrd = Box(groupSoshiki, "textBoxStrd", "所定労働時間", 4, 1);
      textBoxKisanbi = Box(groupSoshiki, "textBoxKisanbi", "起算日(MM/DD)", 5, 0);
      checkBoxBunkyu = new CheckBox { Name = "checkBoxBunkyu", Text = "分休あり", Location = new Point(280, 200), AutoSize = true };
      checkBoxFerry = new CheckBox { Name = "checkBoxFerry", Text = "フェリーあり", Location = new Point(380, 200), AutoSize = true };
      groupSoshiki.Controls.Add(checkBoxBunkyu);
      groupSoshiki.Controls.Add(checkBoxFerry);
      buttonSoshikiSave = new Button { Name = "buttonSoshikiSave", Text = "登録", Location = new Point(450, 20), Size = new Size(75, 27) };
      groupSoshiki.Controls.Add(buttonSoshikiSave);
      textBoxHtrd.Text = "08:00";
      textBoxStrd.Text = "08:00";

      groupUntensya = new GroupBox { Text = "運転者", Location = new Point(10, 265), Size = new Size(540, 120) };
      comboBoxUid = Combo(groupUntensya, "comboBoxUid", "運転者ID", 0, 0, ComboBoxStyle.DropDown);
      textBoxUnm = Box(groupUntensya, "textBoxUnm", "運転者名", 0, 1);
      comboBoxUSono = Combo(groupUntensya, "comboBoxUSono", "組織", 1, 0, ComboBoxStyle.DropDownList);
      comboBoxUSono.Width = 330;
      buttonUntensyaSave = new Button { Name = "buttonUntensyaSave", Text = "登録", Location = new Point(450, 80), Size = new Size(75, 27) };
      groupUntensya.Controls.Add(buttonUntensyaSave);

      labelMsg = new Label { Name = "labelMsg", Location = new Point(12, 400), Size = new Size(430, 40), ForeColor = Color.Red };
      buttonClose = new Button { Name = "buttonClose", Text = "閉じる", Location = new Point(465, 430), Size = new Size(85, 30) };
      buttonClose.Click += (s, e) => Close();
      Controls.AddRange(new Control[] { groupSoshiki, groupUntensya, labelMsg, buttonClose });
      CancelButton = buttonClose;

      groupSoshiki.Visible = mode != "ADD_U";
      groupUntensya.Visible = mode != "ADD";
      // With the organisation group hidden, the driver group moves up into its place.
      if (mode == "ADD_U") groupUntensya.Top = groupSoshiki.Top;
      // The handlers are attached before the lists are filled, so selecting index 0 below already
      // loads the first organisation.
      comboBoxSono.SelectedIndexChanged += (s, e) => LoadSoshiki();
      comboBoxUid.SelectedIndexChanged += (s, e) => LoadUntensya();
      buttonSoshikiSave.Click += (s, e) => SaveSoshiki();
      buttonUntensyaSave.Click += (s, e) => SaveUntensya();
      FillLists();
      // NextSono is the highest 組織No plus one, or 1 for an empty table, so 登録 in this case adds a
      // new record rather than editing one.
      if (mode == "ADD" || comboBoxSono.Items.Count == 0) comboBoxSono.Text = new Otlib().NextSono().ToString();
      else comboBoxSono.SelectedIndex = 0;
    }

    // One labelled field of a group: row r (0 at the top), column c (0 left, 1 right).
    private static Point At(int r, int c) => new Point(10 + c * 265, 22 + r * 36);

    /// <summary>
    /// The label sits 3 px lower at the cell's origin and the box 95 px to its right; for example,
    /// row 2, column 1 gives At = (275, 94), so the box sits at (370, 94).
    /// </summary>
    private static TextBox Box(GroupBox g, string name, string label, int r, int c) {
      var b = new TextBox { Name = name, Location = At(r, c) + new Size(95, 0), Size = new Size(140, 23) };
      g.Controls.Add(new Label { Text = label, Location = At(r, c) + new Size(0, 3), Size = new Size(95, 20) });
      g.Controls.Add(b);
      return b;
    }

    /// <summary>
    /// DropDown lets a new key be typed into the box, while DropDownList allows only an item from
    /// the list.
    /// </summary>
    private static ComboBox Combo(GroupBox g, string name, string label, int r, int c, ComboBoxStyle style) {
      var b = new ComboBox { Name = name, Location = At(r, c) + new Size(95, 0), Size = new Size(140, 23), DropDownStyle = style };
      g.Controls.Add(new Label { Text = label, Location = At(r, c) + new Size(0, 3), Size = new Size(95, 20) });
      g.Controls.Add(b);
      return b;
    }

    // Each list item starts with its key, then a space and the name.
    private static string Key(string item) => (item ?? "").Trim().Split(' ')[0];

    private void FillLists() {
      using (var ent = new OtContext()) {
        // ToList runs the query first, so the item text is built in memory; an item reads "sono
        // knm bnm", and Key takes back only sono even when the names contain spaces.
        string[] soshiki = ent.Soshiki.OrderBy(s => s.sono).ToList().Select(s => s.sono + " " + s.knm + " " + s.bnm).ToArray();
        string[] drivers = ent.Untensya.OrderBy(u => u.Uid).ToList().Select(u => u.Uid + " " + u.Unm).ToArray();
        comboBoxSono.Items.Clear();
        comboBoxSono.Items.AddRange(soshiki);
        comboBoxUSono.Items.Clear();
        comboBoxUSono.Items.AddRange(soshiki);
        // Without a selection the driver's organisation stays at -1, and SaveUntensya refuses to
        // save.
        if (soshiki.Length > 0) comboBoxUSono.SelectedIndex = 0;
        comboBoxUid.Items.Clear();
        comboBoxUid.Items.AddRange(drivers);
      }
    }

    private void LoadSoshiki() {
      // Text that is not a number, or a number with no record, leaves the fields as they are, so a
      // new key keeps whatever was typed.
      if (!int.TryParse(Key(comboBoxSono.Text), out int sono)) return;
      using (var ent = new OtContext()) {
        Soshiki s = ent.Soshiki.Find(sono);
        if (s == null) return;
        textBoxKid.Text = s.kid;
        textBoxKnm.Text = s.knm;
        textBoxJid.Text = s.jid;
        textBoxJnm.Text = s.jnm;
        textBoxBid.Text = s.bid;
        textBoxBnm.Text = s.bnm;
        textBoxHtrd.Text = s.htrd_hhmm;
        textBoxStrd.Text = s.strd_hhmm;
        textBoxKisanbi.Text = s.kisanbi;
        // "○" means true and "" means false, which is the same encoding SaveSoshiki writes.
        checkBoxBunkyu.Checked = s.bunkyu == "○";
        checkBoxFerry.Checked = s.ferry == "○";
      }
    }

    private void LoadUntensya() {
      string uid = Key(comboBoxUid.Text);
      using (var ent = new OtContext()) {
        Untensya u = ent.Untensya.Find(uid);
        if (u == null) return;
        // This swaps the picked item's "ID name" text for the bare ID, because SaveUntensya reads
        // the box whole and refuses text containing a space.
        comboBoxUid.Text = u.Uid;
        textBoxUnm.Text = u.Unm;
        // FindIndex gives -1 when the driver's organisation is not in the list, which clears the
        // selection until one is picked.
        comboBoxUSono.SelectedIndex = comboBoxUSono.Items.Cast<string>().ToList().FindIndex(i => Key(i) == u.Sono);
      }
    }

    private void SaveSoshiki() {
      var otlib = new Otlib();
      // SetHHMM reads these as lengths of time that may reach 24:00; "8" or "800" gives "08:00",
      // and unreadable input gives "".
      string htrd = otlib.SetHHMM(textBoxHtrd.Text, 0, 1);
      string strd = otlib.SetHHMM(textBoxStrd.Text, 0, 1);
      // Input such as "4/1" or "0401" comes back as { "OK", "04", "01" } and is stored as "04/01".
      string[] kisanbi = otlib.setKisanbi(textBoxKisanbi.Text);
      // Only the first failing check sets the message, and nothing is saved.
      if (!int.TryParse(Key(comboBoxSono.Text), out int sono) || sono < 1) {
        labelMsg.Text = "組織Noを数字で入力して下さい。";
      } else if (htrd == "" || strd == "") {
        labelMsg.Text = "法定・所定労働時間を 08:00 のように入力して下さい。";
      } else if (kisanbi[0] == "ERROR") {
        labelMsg.Text = "起算日を MM/DD（日は1〜28）で入力して下さい。";
      } else {
        using (var ent = new OtContext()) {
          // Looking up by key makes 登録 edit an existing organisation and add one only for a new
          // key.
          Soshiki s = ent.Soshiki.Find(sono);
          if (s == null) {
            s = new Soshiki { sono = sono };
            ent.Soshiki.Add(s);
          }
          s.kid = textBoxKid.Text.Trim();
          s.knm = textBoxKnm.Text.Trim();
          s.jid = textBoxJid.Text.Trim();
          s.jnm = textBoxJnm.Text.Trim();
          s.bid = textBoxBid.Text.Trim();
          s.bnm = textBoxBnm.Text.Trim();
          s.htrd_hhmm = htrd;
          s.strd_hhmm = strd;
          s.kisanbi = kisanbi[1] + "/" + kisanbi[2];
          s.bunkyu = checkBoxBunkyu.Checked ? "○" : "";
          s.ferry = checkBoxFerry.Checked ? "○" : "";
          ent.SaveChanges();
        }
        // FillLists clears the combo, so the saved key is typed back in afterwards.
        FillLists();
        comboBoxSono.Text = sono.ToString();
        labelMsg.Text = "組織No " + sono + " を登録しました。";
      }
    }

    private void SaveUntensya() {
      string uid = comboBoxUid.Text.Trim();
      string unm = textBoxUnm.Text.Trim();
      // The ID is taken as typed, not through Key.
      if (uid == "" || uid.Contains(" ")) {
        // The main form's driver list shows "ID name" and splits it on spaces.
        labelMsg.Text = "運転者IDを空白なしで入力して下さい。";
      } else if (unm == "") {
        labelMsg.Text = "運転者名を入力して下さい。";
      } else if (comboBoxUSono.SelectedIndex < 0) {
        // The combo can only be empty here when no organisation has been registered.
        labelMsg.Text = "組織を先に登録して下さい。";
      } else {
        using (var ent = new OtContext()) {
          Untensya u = ent.Untensya.Find(uid);
          if (u == null) {
            u = new Untensya { Uid = uid };
            ent.Untensya.Add(u);
          }
          u.Unm = unm;
          // Only the organisation's key is stored, taken from the front of the picked "sono knm
          // bnm" item.
          u.Sono = Key((string)comboBoxUSono.SelectedItem);
          ent.SaveChanges();
        }
        FillLists();
        // After the refresh the box holds the bare ID, so pressing 登録 again edits the same driver.
        comboBoxUid.Text = uid;
        labelMsg.Text = "運転者 " + uid + " を登録しました。";
      }
    }
  }
}
