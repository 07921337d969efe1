/*
 * Builds a new address table named by the caller from the text files listed in items, showing
 * progress while a BackgroundWorker does the reading. For each file the worker counts lines,
 * parses every line into a row array in list, then asks the UI thread to insert that list and
 * polls act_cnt until the Progress callback has counted every row. ReportProgress values are
 * command codes, not percentages; ProgressChanged maps each to a label, a bar update or the
 * insert. fileCount, fileName, cnt_max, list and act_cnt pass between the two threads through
 * those codes, and the dialog closes itself when the worker finishes.
 */
namespace PelvaRio
{
	using System;
	using System.Drawing;
	using System.Collections;
	using System.Windows.Forms;
	using System.IO;
	using System.Text;
	using FileDatabase;

	/// <summary>
	/// 他のメーラーから抽出したアドレス帳を作成する時のProgressバーを表示するためのウィンドウです。
	/// </summary>
	public class WaitCreateDB : System.Windows.Forms.Form
	{
		/// <summary>
		/// ドラッグアンドドロップで指定されたアドレス帳のアイテムコレクションです。
		/// </summary>
		private ListView.ListViewItemCollection items;
	
		/// <summary>
		/// アドレス帳のファイル名です。
		/// </summary>
		private string name;

		/// <summary>
		/// 処理するファイルの行数です。
		/// </summary>
		private int cnt_max;
		/// <summary>
		/// Rows inserted so far for the current file; incremented on the UI thread by Progress and
		/// polled by the worker.
		/// </summary>
		private int act_cnt;

		/// <summary>
		/// Text of the form current/total, copied to the FileCount box when code 50 is reported.
		/// </summary>
		private string fileCount;
		/// <summary>
		/// アドレス帳ファイルのファイル名です。
		/// </summary>
		private string fileName;

		/// <summary>
		/// テーブルオブジェクト。
		/// </summary>
		private FileDataSet table;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label label3;
		/// <summary>
		///  現在状態を表すテキストボックスです。
		/// </summary>
		internal System.Windows.Forms.TextBox Status;

		/// <summary>
		/// 現在の処理しているファイル名です。
		/// </summary>
		internal System.Windows.Forms.TextBox CurrentFile;

		/// <summary>
		/// 現在のファイルのカウントフィールドです。
		/// </summary>
		internal System.Windows.Forms.TextBox FileCount;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label1;
		/// <summary>
		/// プログレスバーコントロールです。
		/// </summary>
		internal System.Windows.Forms.ProgressBar progressBar;

		/// <summary>
		/// 作成されたアドレス帳ファイルです。
		/// </summary>
		public string DBFile {
			get {
				return(name);
			}
		}

		/// <summary>
		/// データを保存するアレーリストです。
		/// </summary>
		private ArrayList list = new ArrayList();
		private System.ComponentModel.BackgroundWorker backgroundWorker1;

		/// <summary>
		///アドレス帳ウィンドウを作成するメソッドです。
		/// </summary>
		public WaitCreateDB(string name,ListView.ListViewItemCollection items)
		{
			InitializeComponent();
			this.items = items;
			this.name = name;
		}

		/// <summary>
		/// フォームを読み込む時の動作を定義するメソッドです。
		/// </summary>
		private void WaitCreateDB_Load(object sender, System.EventArgs e)
		{
			// Starting the worker from Load means the dialog is already up to receive progress
			// reports when work begins.
			this.backgroundWorker1.RunWorkerAsync();
		}

		/// <summary>
		/// バックグラウンドでアドレス帳ファイルを読み込み、テーブルに登録するメソッドです。
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void backgroundWorker1_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
		{
			StreamReader s;
			string addr = null,domain = null,memberName = null,memberID = null;
			//一行分のデータ

			string line;
				
			//アドレス帳数
			int max_addr_cnt = 0;

			//テーブルを作成

			//アドレス帳生成中ウィンドウにて 現在生成されたファイル/総ファイル個数／現在進行中のファイルが表示される

			//メンバーに追加
			FileDataSet.CreateTable(this.name);
			// The connection stays open until the end of DoWork or, if DoWork throws, until
			// RunWorkerCompleted closes it.
			table = new FileDataSet();
			table.Connect(this.name);
				
			//items数分ループする。
			if(items.Count > 0) {

				for(int i=0;i<items.Count;i++) {

					fileCount = (i + 1) + "/" + items.Count;
					backgroundWorker1.ReportProgress(50);

					fileName = items[i].SubItems[0].Text;
					backgroundWorker1.ReportProgress(60);

					//レコードカウント

					//現在の状態を検索中にする。
					backgroundWorker1.ReportProgress(10);

					//１レコード読み込む
					s = new StreamReader(fileName,Encoding.Default);
					// Counts lines: a three-line file gives 3 and an empty file 0; code 40 makes
					// this the bar maximum for the reading pass.
					line = s.ReadLine();
				
					cnt_max = 0;
					while(line != null) {
						line = s.ReadLine();
						cnt_max++;
					}
					s.Close();
				
					backgroundWorker1.ReportProgress(40);
				
					//現在の状態を読み取り中にする。
					backgroundWorker1.ReportProgress(20);

					//１レコード読み込む

					s = new StreamReader(fileName,Encoding.Default);

					//リストをクリア
					list.Clear();

					line = s.ReadLine();
					while(line != null) {
						// Lines without an address are skipped but still advance the bar, which is
						// why the maximum is the line count rather than the address count.
						LibGui.ParseEmail(line,out addr,out domain,out memberName,out memberID);
						//アドレスが値がある時だけ
						if(addr != null && domain != null) {
							max_addr_cnt++;
							// max_addr_cnt runs across all files, so once the limit is passed
							// every later file stops at its first address; with DEF.ADDR_COUNT
							// 1000 and DEF.ACTIVE_COUNT 0 the 1001st address ends reading, and
							// there is no limit when DEF.ADDR_COUNT is 0 or less.
							if(max_addr_cnt > DEF.ADDR_COUNT - DEF.ACTIVE_COUNT && DEF.ADDR_COUNT > 0) {
								break;
							}

							//メンバーIDが空白ならアドレスを入れる
							if(memberID == null || memberID.Trim().Length <= 0)
								memberID = addr;
							// Row values in column order: Checked 0, ID, Domain, Success -1 (shown
							// as 未送信/完了 by LoadAddressList), Deny 0, Name and MemberID.
							object[] data =  {0,addr,domain,-1,0,memberName,memberID};
							list.Add(data);
						}
						backgroundWorker1.ReportProgress(1);
						line = s.ReadLine();
					}
					s.Close();
					s.Dispose();
					backgroundWorker1.ReportProgress(30);

					//テーブルに登録中にする。
					backgroundWorker1.ReportProgress(70);

					//ArrayListに追加したレコードを数分に分けてテーブルに流し込む。
					act_cnt = 0;
					// Insertion runs in the ProgressChanged handler on the UI thread, and the
					// worker waits until Progress has counted every row of the list.
					backgroundWorker1.ReportProgress(80);
					// Polls every 100 ms so list is not cleared for the next file while the UI
					// thread is still inserting it.
					while(act_cnt < list.Count) {
						System.Threading.Thread.Sleep(100);
					}
				}

				if(max_addr_cnt > DEF.ADDR_COUNT - DEF.ACTIVE_COUNT && DEF.ADDR_COUNT > 0) {
					// Invoke shows the message on the UI thread, since DoWork runs on a worker
					// thread.
					this.Invoke(new MethodInvoker(delegate { MessageBox.Show(this,"このバージョンではアドレス登録数が" + DEF.ADDR_COUNT + " に制限されます","エラー"); }));
				}
			}

			//テーブルとのコネクションを解除
			table.Close();
		}

		/// <summary>
		///  backgroundWorkerのProgressChangedイベントハンドラです。
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void backgroundWorker1_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
		{
			int value = e.ProgressPercentage;

			// Code 1 advances the bar by one line during reading.
			if(value == 1) {
				progressBar.Increment(1);
			}

			if(value == 10) {
				Status.Text = "検索中";
			}
			if(value == 20) {
				Status.Text = "読込中";
			}
			if(value == 30) {
				Status.Text = "登録中";
			}
			if(value == 40) {
				progressBar.Minimum = 0;
				progressBar.Maximum = cnt_max;
				progressBar.Value = 0;
			}
			if(value == 50) {
				FileCount.Text = fileCount;
			}
			if(value == 60) {
				CurrentFile.Text = fileName;
			}
			if(value == 70) {
				progressBar.Value = 0;
			}
			if(value == 80) {
				// Runs the insert on the UI thread with Progress as the callback whose count the
				// worker waits on.
				table.Insert(list,new FileProgress(Progress));
			}
		}

		/// <summary>
		/// backgroundWoekerの処理が終了した時に呼ばれるイベントハンドラです。
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void backgroundWorker1_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
		{
			// A failed import is reported, and the table the worker left open is closed.
			if(e.Error != null) {
				if(table != null) table.Close();
				MessageBox.Show(this, e.Error.Message, "エラー");
			}
			// The form closes after success and failure alike.
			this.Close();
		} 

		/// <summary>
		///  プログレスバーを進めるメソッドです。
		/// </summary>
		private void Progress()
		{
			// Advances the bar and the counter that the worker loop compares with list.Count.
			this.progressBar.Increment(1);
			act_cnt++;
		}
		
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
            this.label3 = new System.Windows.Forms.Label();
            this.Status = new System.Windows.Forms.TextBox();
            this.CurrentFile = new System.Windows.Forms.TextBox();
            this.FileCount = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.SuspendLayout();
            // 
            // label3
            // 
            this.label3.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label3.Location = new System.Drawing.Point(104, 56);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(72, 20);
            this.label3.TabIndex = 13;
            this.label3.Text = "現在の状態";
            this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // Status
            // 
            this.Status.BackColor = System.Drawing.SystemColors.HighlightText;
            this.Status.Enabled = false;
            this.Status.Location = new System.Drawing.Point(176, 56);
            this.Status.Name = "Status";
            this.Status.ReadOnly = true;
            this.Status.Size = new System.Drawing.Size(160, 19);
            this.Status.TabIndex = 12;
            this.Status.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // CurrentFile
            // 
            this.CurrentFile.BackColor = System.Drawing.SystemColors.HighlightText;
            this.CurrentFile.Enabled = false;
            this.CurrentFile.Location = new System.Drawing.Point(176, 32);
            this.CurrentFile.Name = "CurrentFile";
            this.CurrentFile.ReadOnly = true;
            this.CurrentFile.Size = new System.Drawing.Size(160, 19);
            this.CurrentFile.TabIndex = 11;
            this.CurrentFile.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // FileCount
            // 
            this.FileCount.BackColor = System.Drawing.SystemColors.HighlightText;
            this.FileCount.Enabled = false;
            this.FileCount.Location = new System.Drawing.Point(176, 8);
            this.FileCount.Name = "FileCount";
            this.FileCount.ReadOnly = true;
            this.FileCount.Size = new System.Drawing.Size(160, 19);
            this.FileCount.TabIndex = 10;
            this.FileCount.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // label2
            // 
            this.label2.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label2.Location = new System.Drawing.Point(64, 32);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(112, 20);
            this.label2.TabIndex = 9;
            this.label2.Text = "現在進行中のファイル";
            this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // label1
            // 
            this.label1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label1.Location = new System.Drawing.Point(0, 8);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(176, 20);
            this.label1.TabIndex = 8;
            this.label1.Text = "生成されたファイル/総ファイル個数";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // progressBar
            // 
            this.progressBar.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.progressBar.Location = new System.Drawing.Point(7, 88);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(329, 20);
            this.progressBar.TabIndex = 7;
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.WorkerReportsProgress = true;
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
            this.backgroundWorker1.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorker1_ProgressChanged);
            // 
            // WaitCreateDB
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(346, 120);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.Status);
            this.Controls.Add(this.CurrentFile);
            this.Controls.Add(this.FileCount);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.progressBar);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "WaitCreateDB";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "アドレス帳生成中";
            this.Load += new System.EventHandler(this.WaitCreateDB_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
		}
	}
}
