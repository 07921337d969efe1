/*
 * Reads error-mail keywords from a UTF-8 text file beside the executable, one per line. Each is
 * trimmed and blank lines are skipped, and they are returned in a myError whose m_count equals the
 * array length.
 */
using System;
using System.IO;
using System.Text;

namespace PelvaRio
{
	/// <summary>
	/// プログラムに付属するデータファイルの情報です。
	/// </summary>
	public class InfoProgram
	{
		// エラーメール判定キーワード (プログラムと同じフォルダ、1 行に 1 つ)
		private string fname = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ErrorKeywords.txt");

		public struct myError
		{
			public int m_count;
			public string[] m_keywd;
		}

		/// <summary>
		/// エラーメール判定キーワードを読み込みます。空行は読み飛ばします。
		/// </summary>
		public myError GetError()
		{
			System.Collections.ArrayList list = new System.Collections.ArrayList();
			// File.ReadAllLines throws if the file does not exist.
			foreach(string line in File.ReadAllLines(fname, Encoding.UTF8)) {
				if(line.Trim().Length > 0) list.Add(line.Trim());
			}
			myError tWork = new myError();
			tWork.m_keywd = (string[])list.ToArray(typeof(string));
			tWork.m_count = tWork.m_keywd.Length;
			return tWork;
		}
	}
}
