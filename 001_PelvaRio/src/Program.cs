/*
 * Starts the application. It converts old settings on the first run, loads the system settings
 * into the static MainForm.pSys and starts the log. It then requires the password check and the
 * license check to pass before the main form runs. The log is stopped in the finally block however
 * the code inside the try ends, including the early returns.
 */
using System;
using System.IO;
using System.Windows.Forms;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("PelvaRio.Tests")]

namespace PelvaRio
{
	/// <summary>
	/// プログラムの開始です。
	/// </summary>
	public class Program
	{
		[STAThread]
		public static void Main()
		{
			Application.EnableVisualStyles();

			// 旧バージョンの設定を変換 (System.INI が無い初回のみ)
			if(!File.Exists(DEF.WORK_DIR + "\\System.INI")) {
				new LibOld().Convert();
			}
			// pSys has to be loaded here, before the password check that reads m_etc from it.
			MainForm.pSys = new InfoSystem();
			MainForm.pSys.LoadData();

			LIB.CheckFolder(DEF.WORK_DIR + "\\LOG");
			SysLog.LOG.Init(1, DEF.WORK_DIR + "\\LOG", DEF.WORK_DIR + "\\LOG\\");
			try {
				// パスワード確認
				if(MainForm.pSys.m_etc.m_PassUse) {
					Password pw = new Password();
					// Cancelling the dialog or entering a wrong password ends the program without
					// showing the main form.
					if(pw.ShowDialog() != DialogResult.OK || pw.m_pass != MainForm.pSys.m_etc.m_Password) return;
				}

				// ライセンス確認
				try {
					// A failed check or isLimit ends startup silently; only an exception shows a
					// message.
					if(!ServerChecker.LicCheck() || ServerChecker.isLimit) return;
				}
				catch(Exception) {
					MessageBox.Show("プログラム起動エラーです", "エラー");
					return;
				}

				Application.Run(new MainForm());
			}
			finally {
				SysLog.LOG.Stop();
			}
		}
	}
}
