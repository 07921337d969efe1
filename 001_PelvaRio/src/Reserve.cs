/*
 * Dialog that lists reserved jobs from the main form's shared arr_jobmgr list. Entries with flag 0
 * are shown, with subject and sender read through a JobInfo built from each job ID. Remove deletes
 * the selected job by ID from the shared list, and both Remove and refresh rebuild the list from
 * scratch.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace PelvaRio
{
	public class Reserve : System.Windows.Forms.Form 
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button refresh;
		private System.Windows.Forms.Button Remove;
		private System.Windows.Forms.Button Cancel;
		private System.Windows.Forms.ListView listView1;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.ColumnHeader columnHeader4;
		private System.Windows.Forms.ColumnHeader columnHeader5;
		private System.Windows.Forms.ColumnHeader columnHeader7;

		/// <summary>
		/// Owner of arr_jobmgr. The list is read and changed directly through this reference.
		/// </summary>
		private MainForm main;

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

		
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.refresh = new System.Windows.Forms.Button();
			this.Remove = new System.Windows.Forms.Button();
			this.Cancel = new System.Windows.Forms.Button();
			this.listView1 = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader7 = new System.Windows.Forms.ColumnHeader();
			this.SuspendLayout();
			// 
			// refresh
			// 
			this.refresh.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.refresh.Location = new System.Drawing.Point(518, 465);
			this.refresh.Name = "refresh";
			this.refresh.Size = new System.Drawing.Size(62, 20);
			this.refresh.TabIndex = 7;
			this.refresh.Text = "内容更新";
			this.refresh.Click += new System.EventHandler(this.refresh_Click);
			// 
			// Remove
			// 
			this.Remove.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.Remove.Location = new System.Drawing.Point(449, 465);
			this.Remove.Name = "Remove";
			this.Remove.Size = new System.Drawing.Size(63, 20);
			this.Remove.TabIndex = 6;
			this.Remove.Text = "予約取消";
			this.Remove.Click += new System.EventHandler(this.Remove_Click);
			// 
			// Cancel
			// 
			this.Cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.Cancel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.Cancel.Location = new System.Drawing.Point(586, 465);
			this.Cancel.Name = "Cancel";
			this.Cancel.Size = new System.Drawing.Size(62, 20);
			this.Cancel.TabIndex = 5;
			this.Cancel.Text = "閉じる";
			// 
			// listView1
			// 
			this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						this.columnHeader1,
																						this.columnHeader2,
																						this.columnHeader4,
																						this.columnHeader5,
																						this.columnHeader7});
			this.listView1.FullRowSelect = true;
			this.listView1.GridLines = true;
			this.listView1.Location = new System.Drawing.Point(7, 7);
			this.listView1.MultiSelect = false;
			this.listView1.Name = "listView1";
			this.listView1.Size = new System.Drawing.Size(646, 452);
			this.listView1.TabIndex = 4;
			this.listView1.UseCompatibleStateImageBehavior = false;
			this.listView1.View = System.Windows.Forms.View.Details;
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "ID";
			this.columnHeader1.Width = 130;
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "題目";
			this.columnHeader2.Width = 195;
			// 
			// columnHeader4
			// 
			this.columnHeader4.Text = "送信者Email";
			this.columnHeader4.Width = 100;
			// 
			// columnHeader5
			// 
			this.columnHeader5.Text = "受信グループ";
			this.columnHeader5.Width = 80;
			// 
			// columnHeader7
			// 
			this.columnHeader7.Text = "予約時間";
			this.columnHeader7.Width = 120;
			// 
			// Reserve
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(657, 489);
			this.ControlBox = false;
			this.Controls.Add(this.refresh);
			this.Controls.Add(this.Remove);
			this.Controls.Add(this.Cancel);
			this.Controls.Add(this.listView1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "Reserve";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "予約管理";
			this.Load += new System.EventHandler(this.Reserve_Load);
			this.ResumeLayout(false);

		}
		#endregion

		public Reserve(MainForm parent)
		{
			InitializeComponent();
			this.main = parent;
		}

		private void Reserve_Load(object sender, System.EventArgs e)
		{
			ViewSetup();
		}

		/// <summary>
		/// The first column of the selected item holds the job ID. Only the first manager with that
		/// ID is removed.
		/// </summary>
		private void Remove_Click(object sender, System.EventArgs e){
			if(listView1.SelectedItems.Count == 0){
				return;
			}
			
			string jobID = listView1.SelectedItems[0].Text;
			for(int i=0;i < main.arr_jobmgr.Count;i++){
				if(((myJobMgr)main.arr_jobmgr[i]).jobID == jobID){
					lock(main.arr_jobmgr){
						main.arr_jobmgr.RemoveAt(i);
					}
					break;
				}
			}
			ViewSetup();
		}
		
		private void refresh_Click(object sender, System.EventArgs e)
		{
			ViewSetup();
		}
		/// <summary>
		/// Clears the list and rebuilds it each time. A manager whose flag is not 0 is skipped, and
		/// its reservation time is shown in the yyyy/MM/dd HH:mm:ss format.
		/// </summary>
		private void ViewSetup(){
			listView1.Items.Clear();
			for(int i=0;i < main.arr_jobmgr.Count;i++){
				myJobMgr mgr = (myJobMgr)main.arr_jobmgr[i];
				JobInfo jobInfo = new JobInfo(mgr.jobID);
				
				if(mgr.flag == 0 ){
					string[] data = { 
						                mgr.jobID,
					                 	jobInfo.m_Subject,
					                 	jobInfo.m_FromMail,
					                 	mgr.group,
					                 	mgr.order.ToString("yyyy/MM/dd HH:mm:ss")
					                };
					// Each row is created with image index 5.
					ListViewItem item1 = new ListViewItem( data, 5);
					listView1.Items.Add(item1);
				}
			}
		}
		
	}
}
