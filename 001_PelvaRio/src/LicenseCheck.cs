/*
 * Keeps licence state as string values under one current-user registry key. It asks a SOAP licence
 * service before storing an authentication key or a registration number. GetProductNo creates and
 * stores an ID on first use, and Ask sends that ID with the key. Ask accepts only answers whose
 * first field is "OK" and that hold at least seven fields. CheckLicense reads back what
 * SetSerialNO and GetInfo stored, so without a stored key a registration number never counts.
 */
using System;
using System.Globalization;
using System.Web.Services.Protocols;
using Microsoft.Win32;
using PelvaRio.jp.co.pelvario.asp;

namespace PelvaRio
{
	/// <summary>
	/// ライセンスの状態 (レジストリ HKCU\Software\PelvaRio) です。
	/// 認証キーはライセンスサービスが受け付けたときだけ記録します。
	/// </summary>
	public class LicenseCheck
	{
		public static int out_reg_no;	// 登録番号 (DEF.license_cnt の添字)

		private const string REG_KEY = "Software\\PelvaRio";

		/// <summary>
		/// 1 登録済み, 2 レンタル, 0 未登録です。
		/// </summary>
		public static int CheckLicense()
		{
			string serial = GetValue("SerialNo");
			if(serial == null) return 0;
			// A key ending in DEF.ASPKEY counts as rental without any registration number.
			if(serial.Length >= 4 && serial.Substring(serial.Length-4,4).CompareTo(DEF.ASPKEY)==0) return 2;

			string reg_no = GetValue("RegNo");
			if(reg_no == null) return 0;
			out_reg_no = LIB.ToInt(reg_no);
			return 1;
		}

		/// <summary>
		/// このインストールのプロダクトIDです。初回に作って記録します。
		/// </summary>
		public static string GetProductNo()
		{
			string pid = GetValue("ProductNo");
			if(pid == null) {
				string s = Guid.NewGuid().ToString("N").ToUpper();
				// Builds the ID from the first 16 upper-case hex digits of a new GUID, in four
				// dash-separated groups of four.
				pid = s.Substring(0,4) + "-" + s.Substring(4,4) + "-" + s.Substring(8,4) + "-" + s.Substring(12,4);
				SetValue("ProductNo", pid);
			}
			return pid;
		}

		public static bool CheckProductNo(string id)
		{
			// The input is trimmed and upper-cased before comparing with the stored ID, which
			// GetProductNo creates if it is missing.
			return id != null && id.Trim().ToUpper() == GetProductNo();
		}

		/// <summary>
		/// ライセンスサービスが受け付けた認証キーだけを記録します。
		/// </summary>
		public static bool SetSerialNO(string productNo, string serial)
		{
			if(Ask(productNo, serial) == null) return false;
			SetValue("SerialNo", serial);
			return true;
		}

		/// <summary>
		/// 登録中の認証キーです。
		/// </summary>
		public static string GetSerialNO()
		{
			return GetValue("SerialNo");
		}

		/// <summary>
		/// シリアル解析: サービスに問い合わせ、登録番号と OEM を記録します。失敗は 0 です。
		/// </summary>
		public static int GetInfo(string serial)
		{
			string[] ans = Ask(GetProductNo(), serial);
			if(ans == null) return 0;
			// ans[1] holds the registration number; a non-numeric value becomes 0 through
			// LIB.ToInt.
			out_reg_no = LIB.ToInt(ans[1]);
			SetValue("RegNo", out_reg_no.ToString());
			// "1" is stored only when ans[4] is exactly "1"; anything else stores "0".
			SetValue("OEM", ans[4] == "1" ? "1" : "0");
			return 1;
		}

		public static bool CheckOEM(string id)
		{
			return id == GetValue("ProductNo") && GetValue("OEM") == "1";
		}

		/// <summary>
		/// インストール日です。初回の呼び出しで今日を記録します。
		/// </summary>
		public static DateTime GetInstDate()
		{
			string dt = GetValue("InstDate");
			if(dt == null) {
				// Written in an invariant format, so ParseExact below reads it back under any
				// culture.
				dt = DateTime.Today.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
				SetValue("InstDate", dt);
			}
			return DateTime.ParseExact(dt, "yyyy/MM/dd", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// サービスの答えです。拒否されたときは null です。
		/// </summary>
		private static string[] Ask(string productNo, string serial)
		{
			try {
				string[] ans = new LicenseService().GetInfo(productNo, serial);
				if(ans != null && ans.Length >= 7 && ans[0] == "OK") return ans;
			}
			catch(SoapException) {
			}
			return null;
		}

		private static string GetValue(string name)
		{
			RegistryKey key = Registry.CurrentUser.OpenSubKey(REG_KEY);
			if(key == null) return null;
			object val = key.GetValue(name);
			key.Close();
			return val == null ? null : val.ToString();
		}

		private static void SetValue(string name, string val)
		{
			RegistryKey key = Registry.CurrentUser.CreateSubKey(REG_KEY);
			key.SetValue(name, val);
			key.Close();
		}
	}
}
