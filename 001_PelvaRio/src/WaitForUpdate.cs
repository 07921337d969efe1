/*
 * A wait dialog that runs UpdateCheckSuccessField on a background thread while a BackgroundWorker
 * ticks the progress bar every 100 ms. The ticking continues until the IsFinish flag is set, and
 * then the form closes. The constructor's check and val choose which rows are touched and the
 * value written to their column 1.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelvaRio
{
	public class WaitForUpdate : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		#region 変数
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ProgressBar progressBar1;
		private System.ComponentModel.BackgroundWorker backgroundWorker1;
		#endregion 変数

		private int check;
		private int val;
		private FileDatabase.FileDataSet ds_current;
		/// <summary>
		/// Written by the update thread and polled by the worker, which keeps the bar moving until
		/// it is set.
		/// </summary>
		private bool IsFinish = false;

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
			this.label1 = new System.Windows.Forms.Label();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.label1.Location = new System.Drawing.Point(9, 9);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(328, 16);
			this.label1.TabIndex = 3;
			this.label1.Text = "選択されたアドレスをアップデートしています、しばらくお待ち下さい。";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// progressBar1
			// 
			this.progressBar1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.progressBar1.Location = new System.Drawing.Point(9, 33);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(328, 20);
			this.progressBar1.TabIndex = 2;
			// 
			// backgroundWorker1
			// 
			this.backgroundWorker1.WorkerReportsProgress = true;
			this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
			this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
			this.backgroundWorker1.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorker1_ProgressChanged);
			// 
			// WaitForUpdate
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(346, 64);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.progressBar1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "WaitForUpdate";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "アップデート中";
			this.Load += new System.EventHandler(this.WaitForUpdate_Load);
			this.ResumeLayout(false);

		}
		#endregion メソッド<デザイナ用>

		public WaitForUpdate(FileDatabase.FileDataSet current, int check, int val)
		{
			InitializeComponent();
			ds_current = current;
			this.check = check;
			this.val = val;
		}

		private void WaitForUpdate_Load(object sender, System.EventArgs e)
		{
			// 更新処理を別スレッドで開始
			System.Threading.Thread thread = new System.Threading.Thread(new System.Threading.ThreadStart(Start));
			thread.IsBackground = true;
			thread.Start();

			// The worker only animates the bar; its do-while reports at least once and ends on the
			// first poll after IsFinish is set.
			this.backgroundWorker1.RunWorkerAsync();
		}

		private void Start()
		{
			UpdateCheckSuccessField(check, val);
			IsFinish = true;
		}

		private void backgroundWorker1_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
		{
			// 更新終了までプログレスを進める
			do {
				this.backgroundWorker1.ReportProgress(1);
				System.Threading.Thread.Sleep(100);
			} while(!IsFinish);
		}

		private void backgroundWorker1_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
		{
			// Wraps to 0 when full, so the bar cycles for as long as the update takes.
			if( this.progressBar1.Value >= this.progressBar1.Maximum )
				this.progressBar1.Value = 0;
			this.progressBar1.Increment(e.ProgressPercentage);
		}

		private void backgroundWorker1_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
		{
			this.backgroundWorker1.Dispose();
			this.Close();
		}

		private void UpdateCheckSuccessField(int ck, int val)
		{
			int cnt = ds_current.RowCount;
			ds_current.Move(1);
			for(int rowno=1;rowno<=cnt;rowno++) {
				// Stops early if the table yields fewer rows than RowCount; rowno stays the
				// 1-based number of the row just read.
				if(! ds_current.Next()) return;

				int success = ds_current.GetRowSuccess();
				// The sign of Success carries into k, so ck 1 matches Success 1, 11 and 21 but not
				// -1 or -11.
				int k = success % 10;
				if(k == ck) {
					// Column 1 is the Checked field, so every matching row is selected.
					ds_current.Update(rowno, 1, val);
				}
			}
		}
	}
}
