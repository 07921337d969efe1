/*
 * Shows a small progress dialog while addresses are read from a text file and added to a
 * FileDataSet table. Load counts the file's lines to size the progress bar, then starts the
 * background worker. The worker parses each line, keeps valid addresses as rows in list and
 * reports one step per line. When the worker finishes, the completed handler inserts all rows into
 * the table, closes the form and warns if the address limit was passed.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

namespace PelvaRio
{
	/// <summary>
	/// アドレスをファイルより読み込み、現在グループへ追加します。
	/// </summary>
	public class WaitAddFile : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;

		private Label label2;
		private ProgressBar progressBar1;
		private BackgroundWorker backgroundWorker1;

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を 
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			label2 = new System.Windows.Forms.Label();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
			this.SuspendLayout();
			// 
			// label2
			// 
			this.label2.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.label2.Location = new System.Drawing.Point(7, 7);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(305, 20);
			this.label2.TabIndex = 4;
			this.label2.Text = "ファイルを現在グループへ追加しています、しばらくお待ち下さい。";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// progressBar1
			// 
			this.progressBar1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.progressBar1.Location = new System.Drawing.Point(7, 27);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(305, 20);
			this.progressBar1.TabIndex = 3;
			// 
			// backgroundWorker1
			// 
			this.backgroundWorker1.WorkerReportsProgress = true;
			this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
			this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
			this.backgroundWorker1.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorker1_ProgressChanged);
			// 
			// WaitAddFile
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(322, 54);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.progressBar1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "WaitAddFile";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "ファイル追加中";
			this.Load += new System.EventHandler(this.WaitAddFile_Load);
			this.ResumeLayout(false);

		}
		#endregion

		ArrayList list = new ArrayList();

		/// <summary>追加先のテーブル</summary>
		private FileDatabase.FileDataSet table;
		/// <summary>追加するファイル名称</summary>
		private string addFile;
		/// <summary>読み込んだアドレス数</summary>
		private int addrCount = 0;

		/// <summary>
		/// アドレスをファイルより読み込みます。
		/// </summary>
		/// <param name="tbl">追加先のテーブル</param>
		/// <param name="addFile">追加するファイル名称</param>
		public WaitAddFile(FileDatabase.FileDataSet tbl, string addFile)
		{
			InitializeComponent();

			this.table = tbl;
			this.addFile = addFile;
		}

		private void WaitAddFile_Load(object sender, System.EventArgs e)
		{
			string work = null;

			StreamReader reader = new StreamReader(addFile, Encoding.Default);

			work = reader.ReadLine();
			// cnt ends equal to the number of lines in the file, so three lines give 3 and an
			// empty file gives 0; this matches the single ReportProgress call per line in DoWork.
			int cnt = 0;
			while (work != null) 
			{
				work = reader.ReadLine();
				cnt++;
			}
			reader.Close();
			reader.Dispose();

			progressBar1.Minimum = 0;
			progressBar1.Maximum = cnt;
			progressBar1.Value = 0;

			this.backgroundWorker1.RunWorkerAsync();
		}

		/// <summary>
		/// バックグラウンド処理
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
		{
			string work = null;

			StreamReader reader = new StreamReader(addFile, System.Text.Encoding.Default);

			string wkAddr = null;
			string wkDomain = null;
			string wkMemberName = null;
			string wkMemberID = null;

			while ((work = reader.ReadLine()) != null) 
			{
				// メールアドレスをチェック
				LibGui.ParseEmail(work, out wkAddr, out wkDomain, out wkMemberName, out wkMemberID);

				if( wkAddr != null && wkDomain != null )
				{
					// The limit is ADDR_COUNT minus ACTIVE_COUNT, and an ADDR_COUNT of 0 or less
					// turns it off. With 100 and 95, five addresses are kept; the sixth valid one
					// raises addrCount to 6, and reading stops before that address is added.
					this.addrCount ++;

					// アドレスの追加件数を超えた場合は処理終了
					if (	addrCount > DEF.ADDR_COUNT - DEF.ACTIVE_COUNT 
						&& DEF.ADDR_COUNT > 0)
					{
						break;
					}

					// 会員IDが空白ならアドレスを入れる
					if( wkMemberID == null || wkMemberID.Trim().Length <= 0 )
					{
						wkMemberID = wkAddr;
					}

					// 追加データを作成
					object[] obj = new object[] 
							{	0						// リスト管理
								, wkAddr					// メールアドレス
								, wkDomain					// ドメイン
								, -1					// 送信結果
								, 0					// 拒否
								, wkMemberName					// 名前
								, wkMemberID					// 会員ID
							};
					list.Add(obj);
				}
				this.backgroundWorker1.ReportProgress(1);
			}
			reader.Close();
			reader.Dispose();
		}

		private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			progressBar1.Increment(1);
		}

		private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// The bar is reset and reused by Insert, which steps it through the Progress callback
			// while rows are written. list is read here only after DoWork has finished.
			this.progressBar1.Value = 0;

			// データベースに追加
			table.Insert(list, new FileDatabase.FileProgress(this.Progress));

			this.Close();

			// メッセージ表示
			if( this.addrCount > DEF.ADDR_COUNT - DEF.ACTIVE_COUNT 
				&& DEF.ADDR_COUNT > 0)
			{
				MessageBox.Show(
					this, "このバージョンでは "
						+ DEF.ADDR_COUNT.ToString() + " を超えるアドレスを登録出来ません"
						, "エラー");
			}
		}

		private void Progress()
		{
			this.progressBar1.Increment(1);
		}

	}//public class WaitAddFile : System.Windows.Forms.Form
}//namespace PelvaRio
