using System;
using System.Collections;

namespace PelvaRio
{
	/// <summary>
	/// プログラム全体の定数と共有値です。
	/// </summary>
	public class DEF
	{
		// Statics, so that tests can point the program at a folder of their own.
		public static string	WORK_DIR		= AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
		public static string	DATA_DIR		= WORK_DIR + "\\DATA";

		public static ArrayList	DNS				= null;		// DNSサーバ一覧
		public static int		ADDR_COUNT		= 0;		// 利用可能アドレス数 (0以下は無制限)
		public static int		ACTIVE_COUNT	= 0;		// 登録済みアドレス数

		public static string	ASPKEY			= "RNTL";	// サービスプロバイダライセンスの末尾4文字
		// 登録番号ごとの利用可能アドレス数
		public static int[]		license_cnt		= { 100, 1000, 3000, 5000, 10000, 30000, 50000, 100000, 0 };
	}

	/// <summary>
	/// 共通ライブラリです。
	/// </summary>
	public class LIB
	{
		/// <summary>
		/// 数値に変換します。数値でなければ 0 です。
		/// </summary>
		public static int ToInt(string s)
		{
			int val;
			if(s == null || !int.TryParse(s.Trim(), out val)) return 0;
			return val;
		}

		/// <summary>
		/// フォルダが無ければ作成します。
		/// </summary>
		public static void CheckFolder(string path)
		{
			if(!System.IO.Directory.Exists(path)) System.IO.Directory.CreateDirectory(path);
		}
	}
}
