/*
 * Holds the settings of a find-then-change-or-delete action, plus a dialog that saves them under a
 * name the user gives. They go into a section of Macro.INI in the work folder. The dialog keeps
 * the Macro passed to its constructor. When saved, it writes the six values as keys through
 * IniFile and closes with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelvaRio
{
	/// <summary>
	/// 「検索して 変更／削除」の設定値です。
	/// </summary>
	public class Macro
	{
		public MainForm	m_main;
		public string	m_Group;		// 対象アドレス帳 (null は選択中のもの)
		public string	m_Column;		// "ID" / "Domain"
		public int		m_Match;		// 1:一致する 2:含まれる
		public string	m_Find;			// 検索文字列
		public int		m_Action;		// 1:削除 2:変更
		public string	m_NewValue;		// 代替文字列

		public Macro(MainForm main, string group, string column, int match, string find, int action, string newValue)
		{
			m_main = main;
			m_Group = group;
			m_Column = column;
			m_Match = match;
			m_Find = find;
			m_Action = action;
			m_NewValue = newValue;
		}
	}

	/// <summary>
	/// マクロに名前を付けて、WORK_DIR\Macro.INI のその名前のセクションに保存します。
	/// </summary>
	public class SaveMacro : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label label1;
		internal System.Windows.Forms.TextBox MacroName;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;

		private Macro macro;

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
			this.MacroName = new System.Windows.Forms.TextBox();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(60, 19);
			this.label1.Text = "マクロ名";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// MacroName
			// 
			this.MacroName.Location = new System.Drawing.Point(72, 16);
			this.MacroName.Name = "MacroName";
			this.MacroName.Size = new System.Drawing.Size(180, 19);
			this.MacroName.TabIndex = 0;
			// 
			// btnOK
			// 
			this.btnOK.Location = new System.Drawing.Point(118, 48);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(63, 20);
			this.btnOK.TabIndex = 1;
			this.btnOK.Text = "保存";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(189, 48);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(63, 20);
			this.btnCancel.TabIndex = 2;
			this.btnCancel.Text = "キャンセル";
			// 
			// SaveMacro
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(264, 80);
			this.ControlBox = false;
			this.Controls.Add(this.label1);
			this.Controls.Add(this.MacroName);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "SaveMacro";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "マクロ保存";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		public SaveMacro(Macro macro)
		{
			InitializeComponent();
			this.macro = macro;
		}

		private void btnOK_Click(object sender, System.EventArgs e)
		{
			string name = MacroName.Text.Trim();
			// An empty or blank name keeps the dialog open and writes nothing.
			if(name.Length <= 0) {
				MessageBox.Show(this, "マクロ名を入力して下さい", "エラー");
				return;
			}
			string file = DEF.WORK_DIR + "\\Macro.INI";
			// A null string value, such as a null m_Group, deletes that key instead of writing it,
			// because WritePrivateProfileString removes keys on null.
			IniFile.WritePrivateProfileString(name, "GROUP",    macro.m_Group,              file);
			IniFile.WritePrivateProfileString(name, "COLUMN",   macro.m_Column,             file);
			IniFile.WritePrivateProfileString(name, "MATCH",    macro.m_Match.ToString(),   file);
			IniFile.WritePrivateProfileString(name, "FIND",     macro.m_Find,               file);
			IniFile.WritePrivateProfileString(name, "ACTION",   macro.m_Action.ToString(),  file);
			IniFile.WritePrivateProfileString(name, "NEWVALUE", macro.m_NewValue,           file);
			// Set in code because the save button has no DialogResult of its own.
			this.DialogResult = DialogResult.OK;
			this.Close();
		}
	}
}
