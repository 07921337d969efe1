/*
 * A dialog that lists the configured SMTP accounts with checkboxes. On confirm it reads mail from
 * each checked account in a BackgroundWorker, spots error mail by keyword and marks matching
 * addresses in the current data set. ok_Click copies the chosen server, user and password triples
 * into arr_server before starting the worker, and that list is all the worker reads from the UI.
 * The worker gathers addresses from flagged bodies and removes duplicates with a Hashtable. It
 * updates each table row whose ID@Domain is in that set, then writes the set to a timestamped .ERM
 * file under the LOG folder. On completion the form reports the count or the error and closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelvaRio
{
	public class ErrorCheck : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		#region 変数
		private System.Windows.Forms.ProgressBar progressBar1;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Button btnOK;
		private System.ComponentModel.BackgroundWorker backgroundWorker1;
		private System.Windows.Forms.ListView lvAddress;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		#endregion 変数

		FileDatabase.FileDataSet ds_current;

		/// <summary>
		/// Filled on the UI thread before RunWorkerAsync and only read by the worker after that.
		/// </summary>
		private System.Collections.ArrayList arr_server = new System.Collections.ArrayList();
		/// <summary>
		/// Counts matched table rows, not distinct addresses, so two rows with the same address add
		/// 2.
		/// </summary>
		private int denyCount = 0;
		#region 定数
		#endregion 定数

		#region メソッド<デザイナ用>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.btnCancel = new System.Windows.Forms.Button();
			this.btnOK = new System.Windows.Forms.Button();
			this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
			this.lvAddress = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.SuspendLayout();
			// 
			// progressBar1
			// 
			this.progressBar1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.progressBar1.Location = new System.Drawing.Point(12, 161);
			this.progressBar1.Maximum = 1000;
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(270, 20);
			this.progressBar1.TabIndex = 21;
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.btnCancel.Location = new System.Drawing.Point(151, 191);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(62, 20);
			this.btnCancel.TabIndex = 19;
			this.btnCancel.Text = "キャンセル";
			// 
			// btnOK
			// 
			this.btnOK.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.btnOK.Location = new System.Drawing.Point(82, 191);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(63, 20);
			this.btnOK.TabIndex = 18;
			this.btnOK.Text = "確認";
			this.btnOK.Click += new System.EventHandler(this.ok_Click);
			// 
			// backgroundWorker1
			// 
			this.backgroundWorker1.WorkerReportsProgress = true;
			this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
			this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
			this.backgroundWorker1.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorker1_ProgressChanged);
			// 
			// lvAddress
			// 
			this.lvAddress.AutoArrange = false;
			this.lvAddress.CheckBoxes = true;
			this.lvAddress.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2});
			this.lvAddress.FullRowSelect = true;
			this.lvAddress.Location = new System.Drawing.Point(12, 11);
			this.lvAddress.Name = "lvAddress";
			this.lvAddress.Size = new System.Drawing.Size(270, 140);
			this.lvAddress.TabIndex = 22;
			this.lvAddress.UseCompatibleStateImageBehavior = false;
			this.lvAddress.View = System.Windows.Forms.View.Details;
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "エラー処理対象アドレス";
			this.columnHeader1.Width = 200;
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "状態";
			this.columnHeader2.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.columnHeader2.Width = 45;
			// 
			// ErrorCheck
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(294, 223);
			this.ControlBox = false;
			this.Controls.Add(this.lvAddress);
			this.Controls.Add(this.progressBar1);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOK);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "ErrorCheck";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "エラーメール処理";
			this.Load += new System.EventHandler(this.ErrorCheck_Load);
			this.ResumeLayout(false);

		}
		#endregion メソッド<デザイナ用>

		public ErrorCheck( FileDatabase.FileDataSet current)
		{
			InitializeComponent();
			ds_current = current;
		}
		
		private void ErrorCheck_Load(object sender, System.EventArgs e)
		{
			// サーバ情報をリストに
			int cnt = MainForm.pSys.m_smtp.m_SmtpCount;
			for(int i=0;i<cnt;i++) {
				bool muko = MainForm.pSys.m_smtp.m_smtp_list[i].m_muko;
				string[] items ={ MainForm.pSys.m_smtp.m_smtp_list[i].m_from,
									muko ? "無効" : "有効"	};
				System.Windows.Forms.ListViewItem li = new System.Windows.Forms.ListViewItem(items);
				// Disabled accounts start unchecked; items are added in m_smtp_list order, so
				// ok_Click can use the same index i for both.
				li.Checked = muko ? false : true;
				lvAddress.Items.Add(li);
			}
		}

		private void ok_Click(object sender, System.EventArgs e)
		{
			btnOK.Enabled = false;
			btnCancel.Enabled = false;

			int cnt = MainForm.pSys.m_smtp.m_SmtpCount;			
			arr_server.Clear();

			for(int i=0;i<cnt;i++) {
				// Assumes the list still holds m_SmtpCount items in the order ErrorCheck_Load
				// added them.
				if(lvAddress.Items[i].Checked) {
					string[] items ={ MainForm.pSys.m_smtp.m_smtp_list[i].m_server,
										MainForm.pSys.m_smtp.m_smtp_list[i].m_user,
										MainForm.pSys.m_smtp.m_smtp_list[i].m_pass	};
					arr_server.Add(items);
				}
			}

			// One step per checked server, matching the single ReportProgress(1) made after each
			// mailbox is read.
			progressBar1.Maximum = arr_server.Count;
			this.backgroundWorker1.RunWorkerAsync();
			Application.UseWaitCursor = true;
		}

		private void backgroundWorker1_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
		{
			System.Collections.ArrayList w_error = new System.Collections.ArrayList();
			RcvMail.rcvMain receive = new RcvMail.rcvMain();

			// エラー判定処理ライブラリ取得
			InfoProgram prog = new InfoProgram();
			InfoProgram.myError err = prog.GetError();

			// サーバ情報取得
			for(int i=0;i<arr_server.Count;i++) {
				string[] items = (string[])arr_server[i];

				// メール受信
				System.Collections.ArrayList recv_buff = 
					receive.MailReceive(items[0],items[1],items[2]);
			
				this.backgroundWorker1.ReportProgress(1);

				for(int j=0;j<recv_buff.Count;j++) {
					string[] result = (string[])recv_buff[j];

					// Reply fields are read by position: 4 is the raw body, 7 the decoded body, 9 the
					// whole message.
					string SrcText = result[4];
					string Body = result[7];
					string SrcMessage = result[9];

					bool error_flg = false;
					// A body is flagged if it contains any keyword; the loop keeps scanning after
					// a hit, but the result stays true.
					for(int no=0;no<err.m_count;no++) {
						int pos = Body.IndexOf(err.m_keywd[no]);
						if(pos >= 0) {
							error_flg = true;
						}
					}
					if(error_flg) {
						// Every address parsed from a flagged body is collected, including ones
						// not in the table; only those found in ds_current are updated below.
						System.Collections.ArrayList addrBuf = LibGui.EmailParser(Body);
						for(int n=0;n<addrBuf.Count;n++) {
							string eaddr = (string)addrBuf[n];
							w_error.Add(eaddr);
						}
					}
				}
			}

			// hash化
			System.Collections.Hashtable hash = new System.Collections.Hashtable();
			// Key and value are the same string, so each distinct address is kept once; an entry
			// that fails is skipped.
			for(int i=0;i<w_error.Count;i++) {
				try {
					string addr = (string)w_error[i];
					hash[addr] = addr;
				}
				catch(Exception) {
				}
			}

			// エラーアドレスをデータベースから展開
			this.ds_current.Move(1);
			int ct = 0;
			while(this.ds_current.Next()) {
				ct++;
				// ct is the 1-based number of the row just read after Move(1), and Update uses it
				// to pick the row.
				string addr = this.ds_current.GetRowID()+"@"+this.ds_current.GetRowDomain();
				if(hash[addr] != null) {
					this.denyCount++; 
					// 拒否に設定
					this.ds_current.Update(ct,5,1);
				}
			}

			if(hash.Count>0) {
				this.Write(hash);
			}
		}

		private void backgroundWorker1_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
		{
			int val = e.ProgressPercentage;

			// Wraps to 0 when full, so the bar keeps moving for any number of steps.
			if( this.progressBar1.Value >= this.progressBar1.Maximum )
				this.progressBar1.Value = 0;
			this.progressBar1.Increment(val);
		}

		private void backgroundWorker1_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
		{
			// カーソルを元の矢印カーソルに戻す
			Application.UseWaitCursor = false;

			// ボタンの表示を戻す
			btnOK.Enabled = true;
			btnCancel.Enabled = true;

			// エラーの有無のメッセージを表示する (処理の失敗はその内容を表示する)
			if(e.Error != null) {
				System.Windows.Forms.MessageBox.Show(this, e.Error.Message, "エラー");
			} else if(this.denyCount>0) {
				System.Windows.Forms.MessageBox.Show(this,this.denyCount+" 個のエラーメールを処理しました　",
					"確認");
			} else {
				System.Windows.Forms.MessageBox.Show(this,"エラーメールは有りません",
					"確認");
			}

			this.backgroundWorker1.Dispose();
			this.Close();
		}

		private void Write(System.Collections.Hashtable hash)
		{
			// ファイル名生成(YYYYMMDD-HHMMSS.ERM)
			string dt = DateTime.Now.ToString("yyyyMMdd-HHmmss");
			string file = DEF.WORK_DIR+"\\LOG\\"+dt+".ERM";
			System.IO.StreamWriter w = System.IO.File.CreateText(file);

			System.Collections.ICollection keys = hash.Keys;
			System.Collections.IEnumerator keysEnumerator = keys.GetEnumerator();
			while(keysEnumerator.MoveNext()) {
				// Writes the stored value, which is the address string itself, one address per
				// line.
				string addr = ((string)keysEnumerator.Current).Trim();
				string msg = (string)hash[addr];
				w.WriteLine(msg);
			}

			w.Close();
			w.Dispose();
		}
	}
}
