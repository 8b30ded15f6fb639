namespace overtime {
  partial class OverTime {
    private System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing) {
      if (disposing && (components != null)) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent() {
      System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(OverTime));
      this.splitContainer1 = new System.Windows.Forms.SplitContainer();
      this.button1 = new System.Windows.Forms.Button();
      this.buttonEnd = new System.Windows.Forms.Button();
      this.buttonTop = new System.Windows.Forms.Button();
      this.buttonSettei = new System.Windows.Forms.Button();
      this.panelHead = new System.Windows.Forms.Panel();
      this.buttonYasumi = new System.Windows.Forms.Button();
      this.buttonFup = new System.Windows.Forms.Button();
      this.buttonFdown = new System.Windows.Forms.Button();
      this.labelMsg = new System.Windows.Forms.Label();
      this.comboBoxUid = new System.Windows.Forms.ComboBox();
      this.buttonHiadd = new System.Windows.Forms.Button();
      this.buttonClear = new System.Windows.Forms.Button();
      this.buttonMMtsugi = new System.Windows.Forms.Button();
      this.buttonMMmae = new System.Windows.Forms.Button();
      this.label6 = new System.Windows.Forms.Label();
      this.label2 = new System.Windows.Forms.Label();
      this.labelferry = new System.Windows.Forms.Label();
      this.labelbunkyu = new System.Windows.Forms.Label();
      this.labelSoshiki = new System.Windows.Forms.Label();
      this.labelKisanbi = new System.Windows.Forms.Label();
      this.label8 = new System.Windows.Forms.Label();
      this.buttonKimuSave = new System.Windows.Forms.Button();
      this.buttonKinmuRead = new System.Windows.Forms.Button();
      this.labelstrd_hhmm = new System.Windows.Forms.Label();
      this.labelhtrd_hhmm = new System.Windows.Forms.Label();
      this.label5 = new System.Windows.Forms.Label();
      this.label4 = new System.Windows.Forms.Label();
      this.textBoxYM = new System.Windows.Forms.TextBox();
      this.label3 = new System.Windows.Forms.Label();
      this.label1 = new System.Windows.Forms.Label();
      this.dataGridViewKimu = new overtime.ValueChangeFilteringGrid();
      ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
      this.splitContainer1.SuspendLayout();
      this.panelHead.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.dataGridViewKimu)).BeginInit();
      this.SuspendLayout();
      // 
      // splitContainer1
      // 
      this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
      this.splitContainer1.Location = new System.Drawing.Point(0, 0);
      this.splitContainer1.Name = "splitContainer1";
      this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
      this.splitContainer1.Size = new System.Drawing.Size(191, 450);
      this.splitContainer1.SplitterDistance = 63;
      this.splitContainer1.TabIndex = 0;
      // 
      // button1
      // 
      this.button1.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.button1.Location = new System.Drawing.Point(0, 53);
      this.button1.Margin = new System.Windows.Forms.Padding(3, 0, 3, 0);
      this.button1.Name = "button1";
      this.button1.Size = new System.Drawing.Size(97, 30);
      this.button1.TabIndex = 7;
      this.button1.Text = "結果出力";
      this.button1.UseVisualStyleBackColor = true;
      this.button1.Click += new System.EventHandler(this.button1_Click);
      // 
      // buttonEnd
      // 
      this.buttonEnd.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.buttonEnd.ForeColor = System.Drawing.Color.Red;
      this.buttonEnd.Location = new System.Drawing.Point(0, 25);
      this.buttonEnd.Margin = new System.Windows.Forms.Padding(3, 0, 3, 0);
      this.buttonEnd.Name = "buttonEnd";
      this.buttonEnd.Size = new System.Drawing.Size(97, 27);
      this.buttonEnd.TabIndex = 2;
      this.buttonEnd.Text = "終了";
      this.buttonEnd.UseVisualStyleBackColor = true;
      this.buttonEnd.Click += new System.EventHandler(this.buttonEnd_Click);
      // 
      // buttonTop
      // 
      this.buttonTop.BackColor = System.Drawing.Color.DarkSlateBlue;
      this.buttonTop.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.buttonTop.Font = new System.Drawing.Font("Yu Gothic UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
      this.buttonTop.ForeColor = System.Drawing.Color.Beige;
      this.buttonTop.Location = new System.Drawing.Point(0, 1);
      this.buttonTop.Margin = new System.Windows.Forms.Padding(3, 0, 3, 0);
      this.buttonTop.Name = "buttonTop";
      this.buttonTop.Size = new System.Drawing.Size(99, 24);
      this.buttonTop.TabIndex = 0;
      this.buttonTop.Text = "使い方";
      this.buttonTop.UseVisualStyleBackColor = false;
      this.buttonTop.Click += new System.EventHandler(this.buttonTop_Click);
      // 
      // buttonSettei
      // 
      this.buttonSettei.Location = new System.Drawing.Point(807, 0);
      this.buttonSettei.Margin = new System.Windows.Forms.Padding(0);
      this.buttonSettei.Name = "buttonSettei";
      this.buttonSettei.Size = new System.Drawing.Size(57, 24);
      this.buttonSettei.TabIndex = 7;
      this.buttonSettei.Text = "設定";
      this.buttonSettei.UseVisualStyleBackColor = true;
      this.buttonSettei.Click += new System.EventHandler(this.buttonSettei_Click);
      // 
      // panelHead
      // 
      this.panelHead.BackColor = System.Drawing.SystemColors.MenuBar;
      this.panelHead.Controls.Add(this.buttonTop);
      this.panelHead.Controls.Add(this.button1);
      this.panelHead.Controls.Add(this.buttonYasumi);
      this.panelHead.Controls.Add(this.buttonEnd);
      this.panelHead.Controls.Add(this.buttonFup);
      this.panelHead.Controls.Add(this.buttonFdown);
      this.panelHead.Controls.Add(this.labelMsg);
      this.panelHead.Controls.Add(this.comboBoxUid);
      this.panelHead.Controls.Add(this.buttonHiadd);
      this.panelHead.Controls.Add(this.buttonClear);
      this.panelHead.Controls.Add(this.buttonMMtsugi);
      this.panelHead.Controls.Add(this.buttonMMmae);
      this.panelHead.Controls.Add(this.label6);
      this.panelHead.Controls.Add(this.buttonSettei);
      this.panelHead.Controls.Add(this.label2);
      this.panelHead.Controls.Add(this.labelferry);
      this.panelHead.Controls.Add(this.labelbunkyu);
      this.panelHead.Controls.Add(this.labelSoshiki);
      this.panelHead.Controls.Add(this.labelKisanbi);
      this.panelHead.Controls.Add(this.label8);
      this.panelHead.Controls.Add(this.buttonKimuSave);
      this.panelHead.Controls.Add(this.buttonKinmuRead);
      this.panelHead.Controls.Add(this.labelstrd_hhmm);
      this.panelHead.Controls.Add(this.labelhtrd_hhmm);
      this.panelHead.Controls.Add(this.label5);
      this.panelHead.Controls.Add(this.label4);
      this.panelHead.Controls.Add(this.textBoxYM);
      this.panelHead.Controls.Add(this.label3);
      this.panelHead.Controls.Add(this.label1);
      this.panelHead.Dock = System.Windows.Forms.DockStyle.Top;
      this.panelHead.Location = new System.Drawing.Point(0, 0);
      this.panelHead.Name = "panelHead";
      this.panelHead.Size = new System.Drawing.Size(868, 84);
      this.panelHead.TabIndex = 1;
      // 
      // buttonYasumi
      // 
      this.buttonYasumi.Enabled = false;
      this.buttonYasumi.ForeColor = System.Drawing.Color.IndianRed;
      this.buttonYasumi.Location = new System.Drawing.Point(386, 1);
      this.buttonYasumi.Margin = new System.Windows.Forms.Padding(0);
      this.buttonYasumi.Name = "buttonYasumi";
      this.buttonYasumi.Size = new System.Drawing.Size(49, 23);
      this.buttonYasumi.TabIndex = 27;
      this.buttonYasumi.Text = "休日";
      this.buttonYasumi.UseVisualStyleBackColor = true;
      this.buttonYasumi.Click += new System.EventHandler(this.buttonYasumi_Click);
      // 
      // buttonFup
      // 
      this.buttonFup.Location = new System.Drawing.Point(784, 0);
      this.buttonFup.Name = "buttonFup";
      this.buttonFup.Size = new System.Drawing.Size(27, 23);
      this.buttonFup.TabIndex = 26;
      this.buttonFup.Text = "大";
      this.buttonFup.UseVisualStyleBackColor = true;
      this.buttonFup.Click += new System.EventHandler(this.buttonFup_Click);
      // 
      // buttonFdown
      // 
      this.buttonFdown.Location = new System.Drawing.Point(765, 0);
      this.buttonFdown.Name = "buttonFdown";
      this.buttonFdown.Size = new System.Drawing.Size(21, 23);
      this.buttonFdown.TabIndex = 25;
      this.buttonFdown.Text = "小";
      this.buttonFdown.UseVisualStyleBackColor = true;
      this.buttonFdown.Click += new System.EventHandler(this.buttonFdown_Click);
      // 
      // labelMsg
      // 
      this.labelMsg.AutoSize = true;
      this.labelMsg.ForeColor = System.Drawing.Color.Red;
      this.labelMsg.Location = new System.Drawing.Point(100, 24);
      this.labelMsg.Name = "labelMsg";
      this.labelMsg.Size = new System.Drawing.Size(0, 15);
      this.labelMsg.TabIndex = 24;
      // 
      // comboBoxUid
      // 
      this.comboBoxUid.FormattingEnabled = true;
      this.comboBoxUid.Location = new System.Drawing.Point(393, 40);
      this.comboBoxUid.Name = "comboBoxUid";
      this.comboBoxUid.Size = new System.Drawing.Size(149, 23);
      this.comboBoxUid.TabIndex = 23;
      this.comboBoxUid.SelectedIndexChanged += new System.EventHandler(this.comboBoxUid_SelectedIndexChanged);
      // 
      // buttonHiadd
      // 
      this.buttonHiadd.Enabled = false;
      this.buttonHiadd.ForeColor = System.Drawing.Color.IndianRed;
      this.buttonHiadd.Location = new System.Drawing.Point(309, 1);
      this.buttonHiadd.Margin = new System.Windows.Forms.Padding(0);
      this.buttonHiadd.Name = "buttonHiadd";
      this.buttonHiadd.Size = new System.Drawing.Size(77, 23);
      this.buttonHiadd.TabIndex = 22;
      this.buttonHiadd.Text = "運行追加";
      this.buttonHiadd.UseVisualStyleBackColor = true;
      this.buttonHiadd.Click += new System.EventHandler(this.buttonHiadd_Click);
      // 
      // buttonClear
      // 
      this.buttonClear.Enabled = false;
      this.buttonClear.ForeColor = System.Drawing.Color.IndianRed;
      this.buttonClear.Location = new System.Drawing.Point(249, 1);
      this.buttonClear.Margin = new System.Windows.Forms.Padding(0);
      this.buttonClear.Name = "buttonClear";
      this.buttonClear.Size = new System.Drawing.Size(60, 23);
      this.buttonClear.TabIndex = 21;
      this.buttonClear.Text = "クリアー";
      this.buttonClear.UseVisualStyleBackColor = true;
      this.buttonClear.Click += new System.EventHandler(this.buttonClear_Click);
      // 
      // buttonMMtsugi
      // 
      this.buttonMMtsugi.Location = new System.Drawing.Point(306, 40);
      this.buttonMMtsugi.Margin = new System.Windows.Forms.Padding(0);
      this.buttonMMtsugi.Name = "buttonMMtsugi";
      this.buttonMMtsugi.Size = new System.Drawing.Size(29, 24);
      this.buttonMMtsugi.TabIndex = 20;
      this.buttonMMtsugi.Text = ">";
      this.buttonMMtsugi.UseVisualStyleBackColor = true;
      this.buttonMMtsugi.Click += new System.EventHandler(this.buttonMMtsugi_Click);
      // 
      // buttonMMmae
      // 
      this.buttonMMmae.Location = new System.Drawing.Point(277, 40);
      this.buttonMMmae.Margin = new System.Windows.Forms.Padding(0);
      this.buttonMMmae.Name = "buttonMMmae";
      this.buttonMMmae.Size = new System.Drawing.Size(29, 24);
      this.buttonMMmae.TabIndex = 19;
      this.buttonMMmae.Text = "<";
      this.buttonMMmae.UseVisualStyleBackColor = true;
      this.buttonMMmae.Click += new System.EventHandler(this.buttonMMmae_Click);
      // 
      // label6
      // 
      this.label6.AutoSize = true;
      this.label6.Location = new System.Drawing.Point(697, 61);
      this.label6.Name = "label6";
      this.label6.Size = new System.Drawing.Size(38, 15);
      this.label6.TabIndex = 18;
      this.label6.Text = "フェリー";
      this.label6.Visible = false;
      // 
      // label2
      // 
      this.label2.AutoSize = true;
      this.label2.Location = new System.Drawing.Point(617, 61);
      this.label2.Name = "label2";
      this.label2.Size = new System.Drawing.Size(31, 15);
      this.label2.TabIndex = 17;
      this.label2.Text = "分休";
      this.label2.Visible = false;
      // 
      // labelferry
      // 
      this.labelferry.AutoSize = true;
      this.labelferry.Location = new System.Drawing.Point(741, 61);
      this.labelferry.Name = "labelferry";
      this.labelferry.Size = new System.Drawing.Size(57, 15);
      this.labelferry.TabIndex = 16;
      this.labelferry.Text = "----------";
      this.labelferry.Visible = false;
      // 
      // labelbunkyu
      // 
      this.labelbunkyu.AutoSize = true;
      this.labelbunkyu.Location = new System.Drawing.Point(654, 61);
      this.labelbunkyu.Name = "labelbunkyu";
      this.labelbunkyu.Size = new System.Drawing.Size(37, 15);
      this.labelbunkyu.TabIndex = 15;
      this.labelbunkyu.Text = "------";
      this.labelbunkyu.Visible = false;
      // 
      // labelSoshiki
      // 
      this.labelSoshiki.AutoSize = true;
      this.labelSoshiki.Location = new System.Drawing.Point(127, 66);
      this.labelSoshiki.Name = "labelSoshiki";
      this.labelSoshiki.Size = new System.Drawing.Size(92, 15);
      this.labelSoshiki.TabIndex = 14;
      this.labelSoshiki.Text = "-----------------";
      // 
      // labelKisanbi
      // 
      this.labelKisanbi.AutoSize = true;
      this.labelKisanbi.Location = new System.Drawing.Point(702, 9);
      this.labelKisanbi.Name = "labelKisanbi";
      this.labelKisanbi.Size = new System.Drawing.Size(57, 15);
      this.labelKisanbi.TabIndex = 13;
      this.labelKisanbi.Text = "----------";
      // 
      // label8
      // 
      this.label8.AutoSize = true;
      this.label8.Location = new System.Drawing.Point(617, 9);
      this.label8.Name = "label8";
      this.label8.Size = new System.Drawing.Size(43, 15);
      this.label8.TabIndex = 12;
      this.label8.Text = "起算日";
      // 
      // buttonKimuSave
      // 
      this.buttonKimuSave.ForeColor = System.Drawing.Color.IndianRed;
      this.buttonKimuSave.Location = new System.Drawing.Point(174, 1);
      this.buttonKimuSave.Margin = new System.Windows.Forms.Padding(0);
      this.buttonKimuSave.Name = "buttonKimuSave";
      this.buttonKimuSave.Size = new System.Drawing.Size(75, 23);
      this.buttonKimuSave.TabIndex = 10;
      this.buttonKimuSave.Text = "保存";
      this.buttonKimuSave.UseVisualStyleBackColor = true;
      this.buttonKimuSave.Click += new System.EventHandler(this.buttonKimuSave_Click);
      // 
      // buttonKinmuRead
      // 
      this.buttonKinmuRead.Location = new System.Drawing.Point(99, 1);
      this.buttonKinmuRead.Margin = new System.Windows.Forms.Padding(0);
      this.buttonKinmuRead.Name = "buttonKinmuRead";
      this.buttonKinmuRead.Size = new System.Drawing.Size(75, 23);
      this.buttonKinmuRead.TabIndex = 9;
      this.buttonKinmuRead.Text = "読込";
      this.buttonKinmuRead.UseVisualStyleBackColor = true;
      this.buttonKinmuRead.Click += new System.EventHandler(this.buttonKinmuRead_Click);
      // 
      // labelstrd_hhmm
      // 
      this.labelstrd_hhmm.AutoSize = true;
      this.labelstrd_hhmm.Location = new System.Drawing.Point(702, 42);
      this.labelstrd_hhmm.Name = "labelstrd_hhmm";
      this.labelstrd_hhmm.Size = new System.Drawing.Size(57, 15);
      this.labelstrd_hhmm.TabIndex = 8;
      this.labelstrd_hhmm.Text = "----------";
      // 
      // labelhtrd_hhmm
      // 
      this.labelhtrd_hhmm.AutoSize = true;
      this.labelhtrd_hhmm.Location = new System.Drawing.Point(702, 25);
      this.labelhtrd_hhmm.Name = "labelhtrd_hhmm";
      this.labelhtrd_hhmm.Size = new System.Drawing.Size(57, 15);
      this.labelhtrd_hhmm.TabIndex = 7;
      this.labelhtrd_hhmm.Text = "----------";
      // 
      // label5
      // 
      this.label5.AutoSize = true;
      this.label5.Location = new System.Drawing.Point(617, 42);
      this.label5.Name = "label5";
      this.label5.Size = new System.Drawing.Size(79, 15);
      this.label5.TabIndex = 6;
      this.label5.Text = "所定労働時間";
      // 
      // label4
      // 
      this.label4.AutoSize = true;
      this.label4.Location = new System.Drawing.Point(617, 25);
      this.label4.Name = "label4";
      this.label4.Size = new System.Drawing.Size(79, 15);
      this.label4.TabIndex = 5;
      this.label4.Text = "法定労働時間";
      // 
      // textBoxYM
      // 
      this.textBoxYM.Location = new System.Drawing.Point(203, 40);
      this.textBoxYM.Margin = new System.Windows.Forms.Padding(0);
      this.textBoxYM.Name = "textBoxYM";
      this.textBoxYM.Size = new System.Drawing.Size(74, 23);
      this.textBoxYM.TabIndex = 4;
      this.textBoxYM.DoubleClick += new System.EventHandler(this.textBoxYM_DoubleClick);
      this.textBoxYM.Leave += new System.EventHandler(this.textBoxYM_Leave);
      // 
      // label3
      // 
      this.label3.AutoSize = true;
      this.label3.Location = new System.Drawing.Point(108, 44);
      this.label3.Name = "label3";
      this.label3.Size = new System.Drawing.Size(89, 15);
      this.label3.TabIndex = 3;
      this.label3.Text = "年月(YYYYMM)";
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Location = new System.Drawing.Point(347, 44);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(43, 15);
      this.label1.TabIndex = 0;
      this.label1.Text = "運転者";
      // 
      // dataGridViewKimu
      // 
      this.dataGridViewKimu.AllowUserToAddRows = false;
      this.dataGridViewKimu.AllowUserToDeleteRows = false;
      this.dataGridViewKimu.AllowUserToOrderColumns = true;
      this.dataGridViewKimu.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
      this.dataGridViewKimu.Dock = System.Windows.Forms.DockStyle.Fill;
      this.dataGridViewKimu.Location = new System.Drawing.Point(0, 84);
      this.dataGridViewKimu.Name = "dataGridViewKimu";
      dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
      dataGridViewCellStyle1.BackColor = System.Drawing.SystemColors.Control;
      dataGridViewCellStyle1.Font = new System.Drawing.Font("Yu Gothic UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
      dataGridViewCellStyle1.ForeColor = System.Drawing.SystemColors.WindowText;
      dataGridViewCellStyle1.SelectionBackColor = System.Drawing.SystemColors.Highlight;
      dataGridViewCellStyle1.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
      dataGridViewCellStyle1.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
      this.dataGridViewKimu.RowHeadersDefaultCellStyle = dataGridViewCellStyle1;
      this.dataGridViewKimu.RowTemplate.Height = 25;
      this.dataGridViewKimu.Size = new System.Drawing.Size(868, 330);
      this.dataGridViewKimu.TabIndex = 2;
      this.dataGridViewKimu.CellEnter += new System.Windows.Forms.DataGridViewCellEventHandler(this.dataGridViewKimu_CellEnter);
      this.dataGridViewKimu.CellMouseClick += new System.Windows.Forms.DataGridViewCellMouseEventHandler(this.dataGridViewKimu_CellMouseClick);
      this.dataGridViewKimu.CellMouseDoubleClick += new System.Windows.Forms.DataGridViewCellMouseEventHandler(this.dataGridViewKimu_CellMouseDoubleClick);
      this.dataGridViewKimu.CellValueChanged += new System.Windows.Forms.DataGridViewCellEventHandler(this.dataGridViewKimu_CellValueChanged);
      this.dataGridViewKimu.SelectionChanged += new System.EventHandler(this.dataGridViewKimu_SelectionChanged);
      this.dataGridViewKimu.KeyDown += new System.Windows.Forms.KeyEventHandler(this.dataGridViewKimu_KeyDown);
      // 
      // OverTime
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.BackColor = System.Drawing.SystemColors.ControlLightLight;
      this.ClientSize = new System.Drawing.Size(868, 414);
      this.Controls.Add(this.dataGridViewKimu);
      this.Controls.Add(this.panelHead);
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.Name = "OverTime";
      this.Text = "時間外労働時間管理表";
      this.Load += new System.EventHandler(this.FormMain_Load);
      ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
      this.splitContainer1.ResumeLayout(false);
      this.panelHead.ResumeLayout(false);
      this.panelHead.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.dataGridViewKimu)).EndInit();
      this.ResumeLayout(false);
    }

    private System.Windows.Forms.SplitContainer splitContainer1;
    private System.Windows.Forms.Panel panelHead;
    private System.Windows.Forms.Button buttonTop;
    private System.Windows.Forms.Button buttonEnd;
    private System.Windows.Forms.Button buttonSettei;
    private System.Windows.Forms.DataGridView dataGridViewKimu;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.TextBox textBoxYM;
    private System.Windows.Forms.Label label3;
    private System.Windows.Forms.Label labelstrd_hhmm;
    private System.Windows.Forms.Label labelhtrd_hhmm;
    private System.Windows.Forms.Label label5;
    private System.Windows.Forms.Label label4;
    private System.Windows.Forms.Button buttonKinmuRead;
    private System.Windows.Forms.Button buttonKimuSave;
    private System.Windows.Forms.Label labelKisanbi;
    private System.Windows.Forms.Label label8;
    private System.Windows.Forms.Label labelSoshiki;
    private System.Windows.Forms.Label labelferry;
    private System.Windows.Forms.Label labelbunkyu;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.Label label6;
    private System.Windows.Forms.Button buttonMMtsugi;
    private System.Windows.Forms.Button buttonMMmae;
    private System.Windows.Forms.Button buttonClear;
    private System.Windows.Forms.Button buttonHiadd;
    private System.Windows.Forms.ComboBox comboBoxUid;
    private System.Windows.Forms.Label labelMsg;
    private System.Windows.Forms.Button buttonFup;
    private System.Windows.Forms.Button buttonFdown;
    private System.Windows.Forms.Button buttonYasumi;
    private System.Windows.Forms.Button button1;
  }
}
