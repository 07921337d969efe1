/*
 * Static helpers for building mail. They encode header text as encoded-words and build body parts
 * in a chosen character set. They also test a POP3 login and call the license web service for the
 * server command array and its current date.
 */
using System;

namespace PelvaRio
{
	public class UTIL
	{
		/// <summary>
		/// ヘッダの文字列を encoded-word (=?charset?B?...?=) にします。ASCII だけならそのままです。
		/// encode 0: ISO-2022-JP, 1: Shift_JIS, 2: UTF-8 (ほかの番号は 0 と同じ)
		/// </summary>
		public static string ToEncoding(string text, int encode)
		{
			if(text == null) return "";
			// Any char at 0x80 or above marks the text as non-ASCII; ASCII-only text, including an
			// empty string, is returned unchanged.
			bool ascii = true;
			foreach(char c in text) {
				if(c >= 0x80) ascii = false;
			}
			if(ascii) return text;
			string cs = encode == 1 ? "Shift_JIS" : (encode == 2 ? "UTF-8" : "ISO-2022-JP");
			System.Text.Encoding enc = System.Text.Encoding.GetEncoding(cs);
			// 一語が長くならないよう 12 文字ずつに分けます。並んだ encoded-word の間の空白は読むときに消えます
			string ans = "";
			int i = 0;
			while(i < text.Length) {
				int n = Math.Min(12, text.Length - i);
				// A chunk is shortened to 11 chars when its last char is a high surrogate, so a
				// surrogate pair never spans two encoded-words. For example, 11 ordinary chars
				// followed by an emoji give a first word of 11 chars, and the pair starts the next
				// word.
				if(n == 12 && char.IsHighSurrogate(text[i + 11])) n--;
				if(ans != "") ans += " ";
				ans += "=?" + cs + "?B?" + Convert.ToBase64String(enc.GetBytes(text.Substring(i, n))) + "?=";
				i += n;
			}
			return ans;
		}

		/// <summary>
		/// 本文のパート (Content-Type, Content-Transfer-Encoding, 空行, 本文) を作ります。
		/// kind 0 は HTML、ほかはテキストです。ISO-2022-JP は 7bit、ほかは base64 です。
		/// </summary>
		public static string MakeTextPart(string body, int encode, int kind)
		{
			if(body == null) body = "";
			string cs = encode == 1 ? "Shift_JIS" : (encode == 2 ? "UTF-8" : "ISO-2022-JP");
			byte[] data = System.Text.Encoding.GetEncoding(cs).GetBytes(body);
			string h = "Content-Type: " + (kind == 0 ? "text/html" : "text/plain") + "; charset=" + cs + "\r\n";
			// ISO-2022-JP produces only 7-bit bytes, so they are read back as ASCII text and sent
			// without base64.
			if(cs == "ISO-2022-JP") {
				return h + "Content-Transfer-Encoding: 7bit\r\n\r\n" + System.Text.Encoding.ASCII.GetString(data);
			}
			// InsertLineBreaks wraps the base64 text at 76 characters per line.
			return h + "Content-Transfer-Encoding: base64\r\n\r\n" + Convert.ToBase64String(data, Base64FormattingOptions.InsertLineBreaks) + "\r\n";
		}

		/// <summary>
		/// POP3 サーバにログインできるかを調べます (POP before SMTP)。
		/// </summary>
		public static bool pop_check(string server, string id, string pw)
		{
			LannoNo.Mail.AstPOP pop = new LannoNo.Mail.AstPOP();
			pop.Server = server;
			pop.UserId = id;
			pop.Password = pw;
			try {
				bool ok = pop.Connect();
				// The login result is kept and returned only after the connection has been closed.
				pop.Close();
				return ok;
			} catch(Exception) {
				return false;
			}
		}

		/// <summary>
		/// ライセンスサービスから、このインストールのサーバコマンドを取得します。
		/// </summary>
		public static string[] get_svr_command()
		{
			string[] svr = new PelvaRio.jp.co.pelvario.asp.LicenseService().GetInfo(LicenseCheck.GetProductNo(), LicenseCheck.GetSerialNO());
			// Fewer than seven fields, or a first field other than "OK", raises an exception, so
			// callers receive either a full array or an exception.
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
