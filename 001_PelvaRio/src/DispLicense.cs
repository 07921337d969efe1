/*
 * Shows a fixed-size dialog for a product ID and an authentication key. The button pressed sets
 * the DialogResult: Yes for trial, OK for register and Cancel for cancel. Only the register button
 * copies the two text boxes into ProductNO and SerialNumber, so callers should read them only
 * after an OK result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelvaRio
{
	/// <summary>
	/// ライセンス登録ウィンドウです。試用は Yes, 登録は OK, 取消は Cancel で閉じます。
	/// </summary>
	public class DispLicense : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox txProductNo;
		private System.Windows.Forms.TextBox txSerial;
		private System.Windows.Forms.Button btnTrial;
		private System.Windows.Forms.Button btnRegist;
		private System.Windows.Forms.Button btnCancel;
		public string ProductNO;
		public string SerialNumber;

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
			this.label2 = new System.Windows.Forms.Label();
			this.txProductNo = new System.Windows.Forms.TextBox();
			this.txSerial = new System.Windows.Forms.TextBox();
			this.btnTrial = new System.Windows.Forms.Button();
			this.btnRegist = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(16, 19);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(72, 16);
			this.label1.Text = "プロダクトID";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(16, 47);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(72, 16);
			this.label2.Text = "認証キー";
			// 
			// txProductNo
			// 
			this.txProductNo.ImeMode = System.Windows.Forms.ImeMode.Disable;
			this.txProductNo.Location = new System.Drawing.Point(96, 16);
			this.txProductNo.Name = "txProductNo";
			this.txProductNo.Size = new System.Drawing.Size(192, 19);
			this.txProductNo.TabIndex = 0;
			// 
			// txSerial
			// 
			this.txSerial.ImeMode = System.Windows.Forms.ImeMode.Disable;
			this.txSerial.Location = new System.Drawing.Point(96, 44);
			this.txSerial.Name = "txSerial";
			this.txSerial.Size = new System.Drawing.Size(192, 19);
			this.txSerial.TabIndex = 1;
			// 
			// btnTrial
			// 
			this.btnTrial.DialogResult = System.Windows.Forms.DialogResult.Yes;
			this.btnTrial.Location = new System.Drawing.Point(40, 80);
			this.btnTrial.Name = "btnTrial";
			this.btnTrial.Size = new System.Drawing.Size(72, 20);
			this.btnTrial.TabIndex = 2;
			this.btnTrial.Text = "試用";
			// 
			// btnRegist
			// 
			this.btnRegist.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnRegist.Location = new System.Drawing.Point(120, 80);
			this.btnRegist.Name = "btnRegist";
			this.btnRegist.Size = new System.Drawing.Size(72, 20);
			this.btnRegist.TabIndex = 3;
			this.btnRegist.Text = "登録";
			this.btnRegist.Click += new System.EventHandler(this.btnRegist_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(200, 80);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(72, 20);
			this.btnCancel.TabIndex = 4;
			this.btnCancel.Text = "取消";
			// 
			// DispLicense
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(306, 116);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.txProductNo);
			this.Controls.Add(this.txSerial);
			this.Controls.Add(this.btnTrial);
			this.Controls.Add(this.btnRegist);
			this.Controls.Add(this.btnCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "DispLicense";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "ライセンス登録";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		public DispLicense(string productNo)
		{
			InitializeComponent();
			txProductNo.Text = productNo;
		}

		private void btnRegist_Click(object sender, System.EventArgs e)
		{
			ProductNO = txProductNo.Text;
			SerialNumber = txSerial.Text;
		}
	}
}
