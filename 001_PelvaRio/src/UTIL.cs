using System;

namespace PelvaRio
{
	public class UTIL
	{
		public static string ToEncoding(string text, int encode) { throw new NotImplementedException(); }
		public static string MakeTextPart(string body, int encode, int kind) { throw new NotImplementedException(); }
		public static bool pop_check(string server, string id, string pw) { throw new NotImplementedException(); }
		/// <summary>
		/// ライセンスサービスから、このインストールのサーバコマンドを取得します。
		/// </summary>
		public static string[] get_svr_command()
		{
			string[] svr = new PelvaRio.jp.co.pelvario.asp.LicenseService().GetInfo(LicenseCheck.GetProductNo(), LicenseCheck.GetSerialNO());
			if(svr == null || svr.Length < 7 || svr[0] != "OK") throw new ApplicationException("サーバコマンドを取得できません");
			return svr;
		}

		/// <summary>
		/// ライセンスサービスから日付を取得します。
		/// </summary>
		public static DateTime get_svr_datetime()
		{
			return new PelvaRio.jp.co.pelvario.asp.LicenseService().GetDateNow();
		}
	}
}
