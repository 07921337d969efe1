/*
 * The main window lists address books on the left and the rows of the selected book on the right.
 * Its menus open dialogs that work on that book through ds_current. The constructor registers the
 * window with MSG, prepares the data and job folders and starts a one-second timer. QueueJob adds
 * sends to arr_jobmgr, and on each tick RunDueJobs marks due jobs as running and starts their
 * MailManager. OnMessage runs on this window's thread through MSG; on code 1228 it records a job's
 * results and reloads the rows.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using FileDatabase;

namespace PelvaRio
{
	/// <summary>
	/// メインウィンドウです。アドレス帳の一覧と、選択したアドレス帳のアドレスを表示します。
	/// </summary>
	public class MainForm : System.Windows.Forms.Form
	{
		public static InfoSystem pSys;								// 設定情報
		/// <summary>
		/// Every access in this class takes lock(arr_jobmgr).
		/// </summary>
		public ArrayList arr_jobmgr = new ArrayList();				// 送信ジョブ (myJobMgr)

		internal FileDataSet ds_current = null;						// 選択中のアドレス帳
		internal string m_group = null;								// 選択中のアドレス帳名

		public delegate void MessageHandler(int code, string arg);

		private System.ComponentModel.IContainer components;
		internal System.Windows.Forms.ListView lvGroup;
		internal System.Windows.Forms.ListView lvAddress;
		private System.Windows.Forms.StatusStrip statusStrip1;
		internal System.Windows.Forms.ToolStripStatusLabel lblStatus;
		private System.Windows.Forms.MenuStrip menuStrip1;
		private System.Windows.Forms.Timer timer1;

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

		private ToolStripMenuItem MenuItem(ToolStripMenuItem parent, string text, EventHandler click)
		{
			ToolStripMenuItem item = new ToolStripMenuItem(text, null, click);
			parent.DropDownItems.Add(item);
			return item;
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.lvGroup = new System.Windows.Forms.ListView();
			this.lvAddress = new System.Windows.Forms.ListView();
			this.statusStrip1 = new System.Windows.Forms.StatusStrip();
			this.lblStatus = new System.Windows.Forms.ToolStripStatusLabel();
			this.menuStrip1 = new System.Windows.Forms.MenuStrip();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// menuStrip1
			// 
			ToolStripMenuItem mnuFile = new ToolStripMenuItem("ファイル(&F)");
			MenuItem(mnuFile, "アドレス帳作成", new EventHandler(this.mnuCreate_Click));
			MenuItem(mnuFile, "ファイルから追加", new EventHandler(this.mnuAddFile_Click));
			MenuItem(mnuFile, "アドレス帳削除", new EventHandler(this.mnuDelete_Click));
			MenuItem(mnuFile, "終了", new EventHandler(this.mnuExit_Click));
			ToolStripMenuItem mnuEdit = new ToolStripMenuItem("編集(&E)");
			MenuItem(mnuEdit, "会員ID検索", new EventHandler(this.mnuCondition_Click));
			MenuItem(mnuEdit, "検索して 変更／削除", new EventHandler(this.mnuFindUpdate_Click));
			ToolStripMenuItem mnuResult = MenuItem(mnuEdit, "送信結果で選択", null);
			string[] results = { "未送信", "失敗", "成功", "無効" };
			for(int i = 0; i < results.Length; i++) {
				// The result codes that LoadAddressList shows: -1 to 2.
				MenuItem(mnuResult, results[i], new EventHandler(this.mnuResult_Click)).Tag = i - 1;
			}
			ToolStripMenuItem mnuSend = new ToolStripMenuItem("送信(&S)");
			MenuItem(mnuSend, "メール送信", new EventHandler(this.mnuSend_Click));
			MenuItem(mnuSend, "予約管理", new EventHandler(this.mnuReserve_Click));
			MenuItem(mnuSend, "エラーメール処理", new EventHandler(this.mnuErrorCheck_Click));
			ToolStripMenuItem mnuHelp = new ToolStripMenuItem("ヘルプ(&H)");
			MenuItem(mnuHelp, "プロダクトID参照", new EventHandler(this.mnuPid_Click));
			this.menuStrip1.Items.AddRange(new ToolStripItem[] { mnuFile, mnuEdit, mnuSend, mnuHelp });
			// 
			// lvGroup
			// 
			this.lvGroup.Columns.Add("アドレス帳", 120);
			this.lvGroup.Columns.Add("件数", 60, HorizontalAlignment.Right);
			this.lvGroup.Dock = System.Windows.Forms.DockStyle.Left;
			this.lvGroup.FullRowSelect = true;
			this.lvGroup.HideSelection = false;
			this.lvGroup.MultiSelect = false;
			this.lvGroup.Name = "lvGroup";
			this.lvGroup.Size = new System.Drawing.Size(190, 400);
			this.lvGroup.View = System.Windows.Forms.View.Details;
			this.lvGroup.SelectedIndexChanged += new System.EventHandler(this.lvGroup_SelectedIndexChanged);
			// 
			// lvAddress
			// 
			this.lvAddress.CheckBoxes = true;
			this.lvAddress.Columns.Add("No", 60);
			this.lvAddress.Columns.Add("アドレス", 200);
			this.lvAddress.Columns.Add("名前", 120);
			this.lvAddress.Columns.Add("会員ID", 100);
			this.lvAddress.Columns.Add("状態", 90);
			this.lvAddress.Columns.Add("拒否", 50);
			this.lvAddress.Dock = System.Windows.Forms.DockStyle.Fill;
			this.lvAddress.FullRowSelect = true;
			this.lvAddress.Name = "lvAddress";
			this.lvAddress.View = System.Windows.Forms.View.Details;
			// 
			// statusStrip1
			// 
			this.statusStrip1.Items.Add(this.lblStatus);
			// 
			// timer1
			// 
			this.timer1.Interval = 1000;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// MainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(820, 480);
			this.Controls.Add(this.lvAddress);
			this.Controls.Add(this.lvGroup);
			this.Controls.Add(this.statusStrip1);
			this.Controls.Add(this.menuStrip1);
			this.MainMenuStrip = this.menuStrip1;
			this.Name = "MainForm";
			this.Text = "PelvaRio";
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion メソッド<デザイナ用>

		public MainForm()
		{
			InitializeComponent();

			// Set first so MSG.post_message from any thread can reach this window;
			// MainForm_FormClosed clears it again.
			MSG.main = this;
			// The name servers are fetched once here and shared through DEF.DNS.
			DEF.DNS = SelfDNS.SelfDNS.GetNameServers();
			LIB.CheckFolder(DEF.DATA_DIR);
			LIB.CheckFolder(DEF.WORK_DIR + "\\JOB");
			UpdateGroups();
			this.timer1.Enabled = true;
		}

		/// <summary>
		/// アドレス帳一覧を読み直し、登録済みアドレス数を数えます。
		/// </summary>
		internal void UpdateGroups()
		{
			lvGroup.Items.Clear();
			LibGui.UpdateGroupList(lvGroup);
			int total = 0;
			foreach(ListViewItem item in lvGroup.Items) {
				// Sums each book's second column. For example, books of 120 and 80 give
				// ACTIVE_COUNT 200.
				total += LIB.ToInt(item.SubItems[1].Text);
				// The rebuilt list reselects the open book by matching its name against m_group.
				if(item.Text == m_group) item.Selected = true;
			}
			DEF.ACTIVE_COUNT = total;
		}

		/// <summary>
		/// アドレス帳を開いて、そのアドレスを表示します。
		/// </summary>
		internal void SelectGroup(string name)
		{
			// The previous book's file is closed before the next one opens.
			if(ds_current != null) ds_current.Close();
			ds_current = new FileDataSet();
			ds_current.Connect(name);
			m_group = name;
			LoadAddresses();
		}

		internal void LoadAddresses()
		{
			lvAddress.BeginUpdate();
			lvAddress.Items.Clear();
			if(ds_current != null) {
				// Loads rows 1 to RowCount, which is the whole book.
				LibGui.LoadAddressList(ds_current, 1, ds_current.RowCount, lvAddress);
			}
			lvAddress.EndUpdate();
		}

		/// <summary>
		/// ファイルからアドレス帳を作成します。名前は最初のファイルの名前です。
		/// </summary>
		internal void CreateBook(string[] files)
		{
			// This ListView is never shown; it only supplies the item collection that WaitCreateDB
			// takes.
			ListView list = new ListView();
			foreach(string file in files) {
				list.Items.Add(file);
			}
			// files must not be empty; the book takes the first file's name without its extension.
			string name = Path.GetFileNameWithoutExtension(files[0]);
			new WaitCreateDB(name, list.Items).ShowDialog(this);
			// m_group is set before UpdateGroups, so the new book is selected in the rebuilt list.
			SelectGroup(name);
			UpdateGroups();
		}

		internal void AddFile(string file)
		{
			new WaitAddFile(ds_current, file).ShowDialog(this);
			UpdateGroups();
			LoadAddresses();
		}

		internal void DeleteBook()
		{
			// ds_current must not be null; callers check it through HasGroup. The file is closed
			// before the book is deleted.
			ds_current.Close();
			ds_current = null;
			LibGui.DelGroup(m_group);
			m_group = null;
			UpdateGroups();
			LoadAddresses();
		}

		/// <summary>
		/// 送信ジョブを予約します。[DATE] が無ければすぐに送信します。
		/// </summary>
		internal void QueueJob(string jobID)
		{
			JobInfo job = new JobInfo(jobID);
			myJobMgr mgr = new myJobMgr();
			mgr.jobID = jobID;
			mgr.group = job.m_Group;
			mgr.flag = 0;
			// A missing or unparsable date makes the job due at once; flag 0 marks it as waiting.
			if(!DateTime.TryParse(job.m_Date, out mgr.order)) mgr.order = DateTime.Now;
			lock(arr_jobmgr) {
				arr_jobmgr.Add(mgr);
			}
		}

		/// <summary>
		/// 予約時間になったジョブを送信します。
		/// </summary>
		internal void RunDueJobs()
		{
			ArrayList due = new ArrayList();
			lock(arr_jobmgr) {
				for(int i = 0; i < arr_jobmgr.Count; i++) {
					myJobMgr mgr = (myJobMgr)arr_jobmgr[i];
					// For example, a job ordered for 10:00 is picked up by the first tick at or
					// after 10:00; flag 1 stops it being picked up again.
					if(mgr.flag == 0 && mgr.order <= DateTime.Now) {
						mgr.flag = 1;
						mgr.begin = DateTime.Now;
						mgr.mailer = new MailManager(new JobInfo(mgr.jobID));
						arr_jobmgr[i] = mgr;
						due.Add(mgr.mailer);
					}
				}
			}
			// SendMail is called after the lock is released, so sending does not hold arr_jobmgr.
			foreach(MailManager mailer in due) {
				mailer.SendMail();
			}
		}

		/// <summary>
		/// MSG.post_message の受け取りです。
		/// </summary>
		internal void OnMessage(int code, string arg)
		{
			switch(code) {
				case 1224:		// アドレス一覧の更新
					LoadAddresses();
					break;
				case 1227:		// 送信開始
					lblStatus.Text = arg + " : 送信開始";
					break;
				case 1228:		// 送信終了
					lock(arr_jobmgr) {
						for(int i = 0; i < arr_jobmgr.Count; i++) {
							myJobMgr mgr = (myJobMgr)arr_jobmgr[i];
							// Matches by job ID, without stopping at the first match, so every
							// entry with that ID is updated.
							if(mgr.jobID != arg) continue;
							mgr.flag = 2;
							mgr.end = DateTime.Now;
							mgr.cnt_success = mgr.mailer.m_Success;
							mgr.cnt_fail = mgr.mailer.m_Fail;
							mgr.cnt_muko = mgr.mailer.m_Muko;
							mgr.cnt_total = mgr.cnt_success + mgr.cnt_fail + mgr.cnt_muko;
							arr_jobmgr[i] = mgr;
							lblStatus.Text = mgr.group + " : 送信終了 成功 " + mgr.cnt_success
								+ " / 失敗 " + mgr.cnt_fail + " / 無効 " + mgr.cnt_muko;
						}
					}
					LoadAddresses();
					break;
			}
		}

		private void timer1_Tick(object sender, System.EventArgs e)
		{
			RunDueJobs();
		}

		private void lvGroup_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// Ignores an empty selection and a reselection of the open book, so the file is not
			// reopened.
			if(lvGroup.SelectedItems.Count == 0 || lvGroup.SelectedItems[0].Text == m_group) return;
			SelectGroup(lvGroup.SelectedItems[0].Text);
		}

		/// <summary>
		/// アドレス帳が選択されていなければ、メッセージを出して false を返します。
		/// </summary>
		private bool HasGroup()
		{
			if(ds_current == null) {
				MessageBox.Show(this, "アドレス帳を選択して下さい", "エラー");
				return false;
			}
			return true;
		}

		private string[] OpenFiles(string title, string dir, string filter, bool multi)
		{
			OpenFileDialog dlg = new OpenFileDialog();
			dlg.Title = title;
			dlg.InitialDirectory = dir;
			dlg.Filter = filter;
			dlg.Multiselect = multi;
			// Returns null on cancel; each caller checks for it.
			if(dlg.ShowDialog(this) != DialogResult.OK) return null;
			return dlg.FileNames;
		}

		private void mnuCreate_Click(object sender, System.EventArgs e)
		{
			string[] files = OpenFiles("アドレス帳作成", DEF.WORK_DIR, "テキスト|*.txt;*.csv;*.TXT;*.CSV|すべて|*.*", true);
			if(files != null) CreateBook(files);
		}

		private void mnuAddFile_Click(object sender, System.EventArgs e)
		{
			if(!HasGroup()) return;
			string[] files = OpenFiles("ファイルから追加", DEF.WORK_DIR, "テキスト|*.txt;*.csv;*.TXT;*.CSV|すべて|*.*", false);
			if(files != null) AddFile(files[0]);
		}

		private void mnuDelete_Click(object sender, System.EventArgs e)
		{
			if(!HasGroup()) return;
			if(MessageBox.Show(this, m_group + " を削除しますか？", "確認", MessageBoxButtons.YesNo) == DialogResult.Yes) {
				DeleteBook();
			}
		}

		private void mnuExit_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		private void mnuCondition_Click(object sender, System.EventArgs e)
		{
			if(!HasGroup()) return;
			new ConditionSelect(ds_current).ShowDialog(this);
		}

		private void mnuFindUpdate_Click(object sender, System.EventArgs e)
		{
			if(!HasGroup()) return;
			new FindAndUpdate(this, ds_current).ShowDialog(this);
			UpdateGroups();
			LoadAddresses();
		}

		private void mnuResult_Click(object sender, System.EventArgs e)
		{
			if(!HasGroup()) return;
			// Tag holds the result code set in InitializeComponent, from -1 to 2.
			new WaitForUpdate(ds_current, (int)((ToolStripMenuItem)sender).Tag, 1).ShowDialog(this);
			LoadAddresses();
		}

		private void mnuSend_Click(object sender, System.EventArgs e)
		{
			string[] files = OpenFiles("メール送信", DEF.WORK_DIR + "\\JOB", "ジョブ|*.JOB;*.job", false);
			// The job ID is the chosen .JOB file's name without its extension.
			if(files != null) QueueJob(Path.GetFileNameWithoutExtension(files[0]));
		}

		private void mnuReserve_Click(object sender, System.EventArgs e)
		{
			new Reserve(this).ShowDialog(this);
		}

		private void mnuErrorCheck_Click(object sender, System.EventArgs e)
		{
			if(!HasGroup()) return;
			new ErrorCheck(ds_current).ShowDialog(this);
			LoadAddresses();
		}

		private void mnuPid_Click(object sender, System.EventArgs e)
		{
			new DispPid().ShowDialog(this);
		}

		private void MainForm_FormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
		{
			// Stops the timer and unregisters from MSG before closing the book, so no job starts
			// and no message is queued to this window.
			timer1.Enabled = false;
			MSG.main = null;
			if(ds_current != null) ds_current.Close();
		}
	}
}
