/*
 * A dialog that searches the rows of the current FileDatabase.FileDataSet by ID or by domain,
 * using exact or substring matching, and then either rewrites each matched value or deletes the
 * matching rows. The run button checks the search text and starts UpdateStart on a background
 * thread. UpdateStart copies the control values through Invoke, walks the rows, updates matches in
 * place or collects their numbers, deletes collected rows in contiguous runs, and closes the form
 * on the UI thread. The macro button instead packs the same settings into a Macro and shows
 * SaveMacro.
 */
namespace PelvaRio {
    using System;
    using System.Drawing;
    using System.Collections;
    using System.ComponentModel;
    using System.Windows.Forms;

    /// <summary>
    /// FindAndUpdate の概要の説明です。
    /// </summary>
    public class FindAndUpdate : System.Windows.Forms.Form {
        // とりあえずインスタンス取得
        private MainForm m_main;
        // カレントFileDataSet
        private FileDatabase.FileDataSet ds_current;
        private  System.ComponentModel.IContainer components;
        private  System.Windows.Forms.GroupBox groupBox2;
        private  System.Windows.Forms.Button macroButton;
        internal  System.Windows.Forms.TextBox FindString;
        internal  System.Windows.Forms.TextBox NewValue;
        private  System.Windows.Forms.Button cancelButton;
        private  System.Windows.Forms.Label label1;
        private  System.Windows.Forms.Label label2;
        private  System.Windows.Forms.ComboBox IDDomainCombo;
        private  System.Windows.Forms.Label label3;
        private  System.Windows.Forms.Label label4;
        private  System.Windows.Forms.Button okButton;
        private  System.Windows.Forms.GroupBox groupBox1;
        internal  System.Windows.Forms.RadioButton IsUpdate;
        internal  System.Windows.Forms.RadioButton IsDelete;
        private  System.Windows.Forms.ComboBox IncludeEqualCombo;
        private  System.Windows.Forms.ProgressBar progressBar;

        public FindAndUpdate(MainForm main,FileDatabase.FileDataSet current) {
            //
            // Windows フォーム デザイナ サポートに必要です。
            //
            InitializeComponent();

            // m_main goes into each Macro built by the macro button; ds_current is the data set
            // that UpdateStart searches and changes.
            m_main = main;
            ds_current = current;
		}

        private  void FindAndUpdate_Load(object sender, EventArgs e) {
            // Items are refilled in index order because other code reads SelectedIndex: in
            // IDDomainCombo, 0 is ID and 1 is domain; in IncludeEqualCombo, 0 is exact and 1 is
            // contains. The defaults are domain and exact.
            string[] columnNameStr = new string[] {"ＩＤに（と）", "ドメインに（と）"};
            string[] columnValueStr = new string[] { "一致する", "含まれる" };
            IDDomainCombo.Items.Clear();
            IncludeEqualCombo.Items.Clear();
            for (int i = 0; i < 2; i++) {
                IDDomainCombo.Items.Add(columnNameStr[i]);
                IncludeEqualCombo.Items.Add(columnValueStr[i]);
            }
            IDDomainCombo.SelectedIndex = 1;
            IncludeEqualCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// クリーンアップ処理
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (components != null) {
                    components.Dispose();
                }
            }

            base.Dispose(disposing);
        }

 #region Windows フォーム デザイナで生成されたコード 
        /// <summary>
        /// デザイナ サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent() {
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.macroButton = new System.Windows.Forms.Button();
            this.FindString = new System.Windows.Forms.TextBox();
            this.NewValue = new System.Windows.Forms.TextBox();
            this.cancelButton = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.IDDomainCombo = new System.Windows.Forms.ComboBox();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.okButton = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.IsUpdate = new System.Windows.Forms.RadioButton();
            this.IsDelete = new System.Windows.Forms.RadioButton();
            this.IncludeEqualCombo = new System.Windows.Forms.ComboBox();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.groupBox2.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                    this.macroButton,
                                                                                    this.FindString,
                                                                                    this.NewValue,
                                                                                    this.cancelButton,
                                                                                    this.label1,
                                                                                    this.label2,
                                                                                    this.IDDomainCombo,
                                                                                    this.label3,
                                                                                    this.label4,
                                                                                    this.okButton,
                                                                                    this.groupBox1,
                                                                                    this.IncludeEqualCombo});
            this.groupBox2.Location = new System.Drawing.Point(7, 7);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(393, 171);
            this.groupBox2.TabIndex = 16;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "オプション";
            // 
            // macroButton
            // 
            this.macroButton.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.macroButton.Location = new System.Drawing.Point(80, 144);
            this.macroButton.Name = "macroButton";
            this.macroButton.Size = new System.Drawing.Size(80, 20);
            this.macroButton.TabIndex = 6;
            this.macroButton.Text = "マクロ保存";
            this.macroButton.Click += new System.EventHandler(this.macroButton_Click);
            // 
            // FindString
            // 
            this.FindString.Location = new System.Drawing.Point(80, 21);
            this.FindString.Name = "FindString";
            this.FindString.Size = new System.Drawing.Size(88, 19);
            this.FindString.TabIndex = 0;
            // 
            // NewValue
            // 
            this.NewValue.Location = new System.Drawing.Point(80, 117);
            this.NewValue.Name = "NewValue";
            this.NewValue.Size = new System.Drawing.Size(280, 19);
            this.NewValue.TabIndex = 4;
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.cancelButton.Location = new System.Drawing.Point(240, 144);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(62, 20);
            this.cancelButton.TabIndex = 8;
            this.cancelButton.Text = "閉じる";
            // 
            // label1
            // 
            this.label1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label1.Location = new System.Drawing.Point(7, 21);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(73, 19);
            this.label1.TabIndex = 1;
            this.label1.Text = "検索文字列";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // label2
            // 
            this.label2.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label2.Location = new System.Drawing.Point(7, 117);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(73, 19);
            this.label2.TabIndex = 5;
            this.label2.Text = "代替文字列";
            this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // IDDomainCombo
            // 
            this.IDDomainCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.IDDomainCombo.ItemHeight = 12;
            this.IDDomainCombo.Items.AddRange(new object[] {
                                                               "ＩＤに（と）",
                                                               "ドメインに（と）"});
            this.IDDomainCombo.Location = new System.Drawing.Point(190, 21);
            this.IDDomainCombo.Name = "IDDomainCombo";
            this.IDDomainCombo.Size = new System.Drawing.Size(96, 20);
            this.IDDomainCombo.TabIndex = 10;
            // 
            // label3
            // 
            this.label3.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label3.Location = new System.Drawing.Point(172, 21);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(13, 19);
            this.label3.TabIndex = 9;
            this.label3.Text = "が";
            this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // label4
            // 
            this.label4.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label4.Location = new System.Drawing.Point(367, 21);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(13, 19);
            this.label4.TabIndex = 12;
            this.label4.Text = "時";
            this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // okButton
            // 
            this.okButton.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.okButton.Location = new System.Drawing.Point(173, 144);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(63, 20);
            this.okButton.TabIndex = 7;
            this.okButton.Text = "直ぐ実行";
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                    this.IsUpdate,
                                                                                    this.IsDelete});
            this.groupBox1.Location = new System.Drawing.Point(80, 48);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(280, 62);
            this.groupBox1.TabIndex = 2;
            this.groupBox1.TabStop = false;
            // 
            // IsUpdate
            // 
            this.IsUpdate.Checked = true;
            this.IsUpdate.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.IsUpdate.Location = new System.Drawing.Point(16, 34);
            this.IsUpdate.Name = "IsUpdate";
            this.IsUpdate.Size = new System.Drawing.Size(86, 21);
            this.IsUpdate.TabIndex = 1;
            this.IsUpdate.TabStop = true;
            this.IsUpdate.Text = "Eメール変更";
            // 
            // IsDelete
            // 
            this.IsDelete.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.IsDelete.Location = new System.Drawing.Point(16, 14);
            this.IsDelete.Name = "IsDelete";
            this.IsDelete.Size = new System.Drawing.Size(86, 20);
            this.IsDelete.TabIndex = 2;
            this.IsDelete.Text = "Eメール削除";
            this.IsDelete.CheckedChanged += new System.EventHandler(this.IsDelete_CheckedChanged);
            // 
            // IncludeEqualCombo
            // 
            this.IncludeEqualCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.IncludeEqualCombo.ItemHeight = 12;
            this.IncludeEqualCombo.Items.AddRange(new object[] {
                                                                   "一致する",
                                                                   "含まれる"});
            this.IncludeEqualCombo.Location = new System.Drawing.Point(288, 21);
            this.IncludeEqualCombo.Name = "IncludeEqualCombo";
            this.IncludeEqualCombo.Size = new System.Drawing.Size(72, 20);
            this.IncludeEqualCombo.TabIndex = 11;
            // 
            // progressBar
            // 
            this.progressBar.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.progressBar.Location = new System.Drawing.Point(8, 185);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(392, 20);
            this.progressBar.TabIndex = 15;
            // 
            // FindAndUpdate
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(408, 211);
            this.ControlBox = false;
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                          this.groupBox2,
                                                                          this.progressBar});
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "FindAndUpdate";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "検索して 変更／削除";
            this.Load += new System.EventHandler(this.FindAndUpdate_Load);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
#endregion

        // 「直ぐ実行」クリック時呼び出し
        private  void okButton_Click(object sender, EventArgs e) {
            // The options group is re-enabled only when the search text is blank. After a real
            // run, the form closes once UpdateStart finishes.
            groupBox2.Enabled = false;
            if (FindString.Text.Trim().Length <= 0) {
                System.Windows.Forms.MessageBox.Show(this, "検索する文字列を入力して下さい", "エラー");
                groupBox2.Enabled = true;
                return;
            }
            // IsBackground lets the process exit without waiting for this thread.
            System.Threading.Thread th = new System.Threading.Thread(new System.Threading.ThreadStart(UpdateStart));
            th.IsBackground = true;
            th.Start();
        }

        // 「マクロ保存」クリック時呼び出し
        private  void macroButton_Click(object sender, EventArgs e) {
            string selectIndex = null;
            if (IDDomainCombo.SelectedIndex == 0) {
                selectIndex = "ID";
            } else {
                selectIndex = "Domain";
            }
            // Macro receives "ID" or "Domain", the match index shifted to 1 or 2, 1 for delete or
            // 2 for update, and the search and replacement text exactly as typed.
            SaveMacro sm = new SaveMacro(new Macro(m_main, null, selectIndex,
                IncludeEqualCombo.SelectedIndex + 1, FindString.Text, 
                IsDelete.Checked ? 1 : 2, NewValue.Text));
            sm.ShowDialog(this);
            sm.Dispose();
        }

        // 削除が選択されたら代替文字列Textboxを無効に
        private  void IsDelete_CheckedChanged(object sender, EventArgs e) {
            if (IsDelete.Checked) {
                NewValue.Enabled = false;
            } else {
                NewValue.Enabled = true;
            }
        }

        // 変更処理 (別スレッド: 画面の値は画面のスレッドで読む)
        internal void UpdateStart() {
            string oldWord = null, newValue = null;
            int column = 0, match = 0;
            bool isDelete = false;
            // The search word is lowercased, but row values are compared exactly as the data set
            // returns them.
            this.Invoke(new MethodInvoker(delegate {
                oldWord = FindString.Text.ToLower();
                newValue = NewValue.Text;
                column = IDDomainCombo.SelectedIndex;
                match = IncludeEqualCombo.SelectedIndex;
                isDelete = IsDelete.Checked;
                this.progressBar.Maximum = 100;
            }));
            ArrayList delRows = new ArrayList();
            ds_current.Move(1);
            int rowCount = ds_current.RowCount;
            // Progress moves by 10 every tenth of the rows, so 250 rows give a divider of 25 and
            // ten steps. Under 10 rows the divider would be 0, so 10 is used and the bar does not
            // move.
            int divider = rowCount * 10 / 100;
            if (divider == 0) {
                divider = 10;
            }
            for (int i = 1; i <= rowCount; i++) {
                if (i % divider == 0) {
                    this.Invoke(new MethodInvoker(delegate { this.progressBar.Increment(10); }));
                }
                // Row numbers i count from 1; Next advances the cursor before each row is read,
                // and the loop stops early when it returns false.
                if (!ds_current.Next()) {
                    break;
                }
                string data = null;
                if (column == 0) {
                    data = ds_current.GetRowID();
                } else {
                    data = ds_current.GetRowDomain();
                }
                // 0: 一致する 1: 含まれる
                if (match == 0 ? data == oldWord : data.IndexOf(oldWord) != -1) {
                    if (isDelete) {
                        // Row numbers are collected in ascending order, which the run grouping
                        // below relies on.
                        delRows.Add(i);
                    } else {
                        // Replace swaps every occurrence, so in exact mode the whole value becomes
                        // newValue; the result is written to column index column + 2 of row i.
                        string MailAddress = data.Replace(oldWord, newValue);
                        ds_current.Update(i, column + 2, MailAddress);
                    }
                }
            }
            if (isDelete) {
                int delStart = -1;
                int delEnd = -1;
                ArrayList multiDelRow = new ArrayList();
                // Groups ascending row numbers into {start, count} runs, and a run closes when a
                // number is not delEnd + 1. For example, rows 3, 4, 5 and 9 give {3,3} and {9,1}.
                for (int i = 0; i < delRows.Count; i++) {
                    int num = (int)delRows[i];
                    if ((num - 1) != delEnd) {
                        if (delStart != -1) {
                            int[] firstCouple = new int[]{delStart,delEnd - delStart + 1};
                            multiDelRow.Add(firstCouple);
                        }
                        delStart = num;
                    }
                    delEnd = num;
                }
                // Delete is called once with all runs, and not at all when nothing matched.
                if (delStart != -1) {
                    multiDelRow.Add(new int[] {delStart, delEnd - delStart + 1});
                    ds_current.Delete(multiDelRow);
                }
            }
            // Close goes through Invoke because the form belongs to the UI thread.
            this.Invoke(new MethodInvoker(this.Close));
        }
    }
}
