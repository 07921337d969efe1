/*
 * Displays the product number returned by LicenseCheck.GetProductNo in a read-only, centred text
 * box on a fixed dialog without a control box; its button closes the dialog with DialogResult.OK.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace PelvaRio{
	public class DispPid : System.Windows.Forms.Form{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.TextBox ProductID;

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

			this.button1 = new System.Windows.Forms.Button();

			this.ProductID = new System.Windows.Forms.TextBox();

			this.SuspendLayout();

			// button1

			this.button1.DialogResult = System.Windows.Forms.DialogResult.OK;

			this.button1.ImeMode = System.Windows.Forms.ImeMode.NoControl;

			this.button1.Location = new System.Drawing.Point(80, 48);

			this.button1.Name = "button1";

			this.button1.Size = new System.Drawing.Size(63, 20);

			this.button1.TabIndex = 3;

			this.button1.Text = "確認";

			// ProductID

			this.ProductID.Location = new System.Drawing.Point(16, 16);

			this.ProductID.Name = "ProductID";

			this.ProductID.ReadOnly = true;

			this.ProductID.Size = new System.Drawing.Size(192, 19);

			this.ProductID.TabIndex = 4;

			this.ProductID.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;

			// DispPid

			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);

			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;

			this.ClientSize = new System.Drawing.Size(226, 80);

			this.ControlBox = false;

			this.Controls.Add(this.button1);

			this.Controls.Add(this.ProductID);

			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;

			this.Name = "DispPid";

			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;

			this.Text = "プロダクトID参照";

			this.ResumeLayout(false);

			this.PerformLayout();

		}



		public DispPid()
		{
			InitializeComponent();
			ProductID.Text = LicenseCheck.GetProductNo();
		}
	}
}
