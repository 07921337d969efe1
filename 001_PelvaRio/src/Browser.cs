/*
 * A form that fills its client area with a WebBrowser and opens the address passed to the
 * constructor when the form loads.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelvaRio
{
	public class Browser : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		#region 変数
		private System.Windows.Forms.WebBrowser webBrowser1;
		#endregion 変数

		private string startUrl;
		#region 定数
		#endregion 定数

		#region メソッド<デザイナ用>
		protected override void Dispose(bool disposing)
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
			this.webBrowser1 = new System.Windows.Forms.WebBrowser();
			this.SuspendLayout();
			// 
			// webBrowser1
			// 
			this.webBrowser1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.webBrowser1.Location = new System.Drawing.Point(0, 0);
			this.webBrowser1.MinimumSize = new System.Drawing.Size(20, 20);
			this.webBrowser1.Name = "webBrowser1";
			this.webBrowser1.Size = new System.Drawing.Size(659, 491);
			this.webBrowser1.TabIndex = 0;
			// 
			// Browser
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(659, 491);
			this.Controls.Add(this.webBrowser1);
			this.Name = "Browser";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Load += new System.EventHandler(this.Browser_Load);
			this.ResumeLayout(false);

		}
		#endregion メソッド<デザイナ用>


		public Browser(string startUrl)
		{
			InitializeComponent();

			this.startUrl = startUrl;
		}

		private void Browser_Load(object sender, System.EventArgs e)
		{
			// Runs on Load, so the address held in startUrl since construction is opened only once
			// the form is shown.
			this.webBrowser1.Navigate(this.startUrl);
		}
	}
}
