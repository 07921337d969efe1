/*
 * Searches the member rows of a FileDataSet for IDs containing the typed text and marks each row
 * as selected or unselected. The button handler checks the input, locks the controls and starts a
 * background thread. That thread walks every row, steps the progress bar, then closes the dialog.
 * Window work from the thread goes through Invoke, because the search runs off the window's
 * thread.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using FileDatabase;

namespace PelvaRio
{
	/// <summary>
	/// ユーザー・フィルタ
	/// </summary>
	public class ConditionSelect : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ProgressBar progressBar1;
		private System.Windows.Forms.Button findAll;
		private System.Windows.Forms.Button cancel;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox findString;
		private System.ComponentModel.IContainer components;

		FileDatabase.FileDataSet ds_current; // 会員情報
		private int find_index = 1;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="current">会員情報</param>
		public ConditionSelect(FileDatabase.FileDataSet current)
		{
			InitializeComponent();

			this.ds_current = current;
			this.progressBar1.Visible = false;
		}

		/// <summary>
		/// 検索＆全選択
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void findAll_Click(object sender, System.EventArgs e)
		{
			// Blank or whitespace-only text stops here, before any thread is started.
			if (this.findString.Text.Trim().Length <= 0) {
				MessageBox.Show(this, "検索語を入力して下さい", "エラー");
				return;
			}

			this.progressBar1.Visible = true;
			this.progressBar1.Maximum = 100;
			this.findString.Enabled = false;
			this.findAll.Enabled = false;

			// A background thread does not keep the process alive if the application exits
			// mid-search.
			Thread findAll = new Thread(new ThreadStart(this.FindAll));
			findAll.IsBackground = true;
			findAll.Start();
		}

		/// <summary>
		/// 全検索＆全選択
		/// </summary>
		private void FindAll()
		{
			FindAll(new ProgressDel(this.Progress), this.findString.Text);
			// This runs after the search ends, hit or not, so the dialog always closes itself.
			this.Invoke(new MethodInvoker(this.Close));
		}

		/// <summary>
		/// プログレスバー更新
		/// </summary>
		private void Progress() 
		{
			// Called from the search thread: the bar is stepped on the window's own thread.
			this.Invoke(new MethodInvoker(delegate { this.progressBar1.Increment(10); }));
		}

		/// <summary>
		/// 会員ID検索
		/// </summary>
		/// <param name="progress">プログレスバー更新用デリゲート</param>
		/// <param name="str">検索文字列</param>
		private void FindAll(ProgressDel progress, string str) 
		{
			bool hit = false;
			int count = ds_current.RowCount;
			// There is one progress step per tenth of the rows: 250 rows gives 25, and ten steps
			// of 10 fill the bar's maximum of 100. Under 10 rows gives 0, which is replaced by 10
			// so the modulo below never divides by zero.
			int progress_num = count * 10 / 100;
			
			if (progress_num == 0) {
				progress_num = 10;
			}
			this.ds_current.Move(1); // 先頭移動

			// 全件ループ
			for (int i = 1; i <= count; i++) 
			{
				// プログレスバー更新
				if (progress != null)
				{
					if ((i % progress_num) == 0)
					{
						progress(); // プログレスバー更新
					}
				}

				// Next is called before each row is read, and a false result ends the scan early.
				if (!this.ds_current.Next()) // ポインタ移動
				{
					break; // 全件終了
				}

				string id = this.ds_current.GetRowMemberID();

				// 検索文字列で比較
				if (id.IndexOf(str) > -1)
				{
					// This holds the row after the latest hit and wraps to 1: a hit on row 250 of
					// 250 gives 1.
					this.find_index = i + 1;
					if (this.find_index > ds_current.RowCount) this.find_index = 1;
					hit = true;

					// 検出行全て選択
					this.ds_current.Update(i, 1, 1);
				}
				else // それ以外
				{
					// 選択解除
					this.ds_current.Update(i, 1, 0);
				}
			} // 会員ループ

			// With no match, the notice is shown on the window's thread and the message post is
			// skipped.
			if (!hit) 
			{
				this.Invoke(new MethodInvoker(delegate { MessageBox.Show(this, "これ以上は検索する文字列がありません", "お知らせ"); }));
				return;
			}
			
			MSG.post_message(1224);
		}

		/// <summary>
		/// ユーザ後始末
		/// </summary>
		/// <param name="disposing"> ユーザ後始末が必要ならtrue, それ以外はfalse</param>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
#region Windows フォーム デザイナで生成されたコード 
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.findAll = new System.Windows.Forms.Button();
			this.cancel = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.findString = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// progressBar1
			// 
			this.progressBar1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.progressBar1.Location = new System.Drawing.Point(7, 67);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(373, 14);
			this.progressBar1.TabIndex = 13;
			// 
			// findAll
			// 
			this.findAll.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.findAll.Location = new System.Drawing.Point(287, 12);
			this.findAll.Name = "findAll";
			this.findAll.Size = new System.Drawing.Size(93, 20);
			this.findAll.TabIndex = 12;
			this.findAll.Text = "検索し全て選択";
			this.findAll.Click += new System.EventHandler(this.findAll_Click);
			// 
			// cancel
			// 
			this.cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.cancel.Location = new System.Drawing.Point(287, 38);
			this.cancel.Name = "cancel";
			this.cancel.Size = new System.Drawing.Size(93, 20);
			this.cancel.TabIndex = 10;
			this.cancel.Text = "キャンセル";
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.label1.Location = new System.Drawing.Point(12, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(71, 12);
			this.label1.TabIndex = 8;
			this.label1.Text = "検索文字列：";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// findString
			// 
			this.findString.Location = new System.Drawing.Point(89, 13);
			this.findString.Name = "findString";
			this.findString.Size = new System.Drawing.Size(190, 19);
			this.findString.TabIndex = 7;
			// 
			// ConditionSelect
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(388, 93);
			this.ControlBox = false;
			this.Controls.Add(this.progressBar1);
			this.Controls.Add(this.findAll);
			this.Controls.Add(this.cancel);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.findString);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "ConditionSelect";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "会員ID検索フィルタ";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
#endregion
	}
}
