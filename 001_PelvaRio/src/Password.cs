/*
 * Modal password prompt that copies the typed text into m_pass when OK is clicked or Enter is
 * pressed; Cancel closes with DialogResult.Cancel without copying it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelvaRio
{
	/// <summary>
	/// パスワード入力ウィンドウです。
	/// </summary>
	public class Password : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.TextBox txPassword;
		private System.Windows.Forms.Button btnCancel;
		public string m_pass;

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
			this.btnOK = new System.Windows.Forms.Button();
			this.txPassword = new System.Windows.Forms.TextBox();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// btnOK
			// 
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.btnOK.Location = new System.Drawing.Point(50, 48);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(60, 20);
			this.btnOK.TabIndex = 1;
			this.btnOK.Text = "OK";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// txPassword
			// 
			this.txPassword.ImeMode = System.Windows.Forms.ImeMode.Disable;
			this.txPassword.Location = new System.Drawing.Point(16, 16);
			this.txPassword.MaxLength = 30;
			this.txPassword.Name = "txPassword";
			this.txPassword.PasswordChar = '*';
			this.txPassword.Size = new System.Drawing.Size(192, 19);
			this.txPassword.TabIndex = 0;
			this.txPassword.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.btnCancel.Location = new System.Drawing.Point(116, 48);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(60, 20);
			this.btnCancel.TabIndex = 2;
			this.btnCancel.Text = "Cancel";
			// 
			// Password
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(226, 80);
			this.ControlBox = false;
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.txPassword);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.KeyPreview = true;
			this.Name = "Password";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "パスワード入力";
			this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.Password_KeyPress);
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Password_KeyDown);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		public Password()
		{
			InitializeComponent();
		}

		private void btnOK_Click(object sender, System.EventArgs e)
		{
			m_pass = txPassword.Text;
		}

		private void Password_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			// KeyPreview lets the form see Enter before the text box, so Enter accepts exactly
			// like OK.
			if(e.KeyCode == Keys.Enter)
			{
				m_pass = txPassword.Text;
				this.DialogResult = DialogResult.OK;
				this.Close();
			}
		}

		private void Password_KeyPress(object sender, KeyPressEventArgs e)
		{
			// Marks the Enter character handled so the single-line text box does not act on it.
			if(e.KeyChar == '\r')
			{
				e.Handled = true;
			}
		}
	}
}
