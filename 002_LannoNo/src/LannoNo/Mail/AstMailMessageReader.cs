/*
 * Parses raw message text by splitting the header from the body at the first blank line and
 * decoding the main header fields, including encoded-words. It then builds a display text from the
 * body. Multipart bodies are walked recursively, each part is split again into its own header and
 * body, and only text parts contribute. Base64 and quoted-printable are undone, and the part's
 * charset is applied, falling back to the system default when that charset is unknown.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace LannoNo.Mail
{
	/// <summary>
	/// 受信したメッセージをヘッダと本文に分け、本文を表示用の文字列に復号します。
	/// </summary>
	public class AstMailMessageReader
	{
		public string SrcMessage;
		public AstHeader Header;
		public AstBody Body;

		public AstMailMessageReader(string source)
		{
			string head, body;
			SrcMessage = source;
			Split(source, out head, out body);
			// Encoding.Default is the fallback for encoded-words whose charset cannot be resolved.
			Header = new AstHeader(head, Encoding.Default);
			Body = new AstBody();
			Body.SrcText = body;
			Body.DisplayText = PartText(head, body);
		}

		/// <summary>
		/// ヘッダ部 (文字セット、差出人、宛先、件名など)
		/// </summary>
		public class AstHeader
		{
			public string CharSet, From, To, Subject, Content_Type, Date, Message_Id;

			/// <param name="encoding">符号化ワードの文字セットが不明な場合に使用</param>
			public AstHeader(string headerText, Encoding encoding)
			{
				Content_Type = Field(headerText, "Content-Type");
				CharSet = Param(Content_Type, "charset");
				From = DecodeWords(Field(headerText, "From"), encoding);
				To = DecodeWords(Field(headerText, "To"), encoding);
				Subject = DecodeWords(Field(headerText, "Subject"), encoding);
				Date = Field(headerText, "Date");
				Message_Id = Field(headerText, "Message-ID");
			}
		}

		/// <summary>
		/// 本文 (SrcText: 受信したまま、DisplayText: 復号したテキスト)
		/// </summary>
		public class AstBody
		{
			public string SrcText, DisplayText;
		}

		// ヘッダと本文を最初の空行で分けます。
		private static void Split(string text, out string head, out string body)
		{
			// Blank lines made of CRLF, bare LF or a mix both match. Without any blank line the
			// whole text becomes the header and the body is empty.
			Match m = Regex.Match(text, "\r?\n\r?\n");
			if(!m.Success) {
				head = text;
				body = "";
				return;
			}
			head = text.Substring(0, m.Index);
			body = text.Substring(m.Index + m.Length);
		}

		// パートのテキストを復号します。マルチパートはテキストパートを順につなぎます。
		private static string PartText(string head, string body)
		{
			string type = Field(head, "Content-Type");
			// With no Content-Type, media is the empty string, which the check below treats as
			// text.
			string media = type.Split(';')[0].Trim().ToLower();
			if(media.StartsWith("multipart/")) {
				string delim = "--" + Param(type, "boundary");
				StringBuilder text = new StringBuilder();
				StringBuilder part = null;
				foreach(string line in Regex.Split(body, "\r?\n")) {
					string l = line.TrimEnd();
					// Lines are compared after TrimEnd, so a boundary followed by trailing spaces
					// still matches.
					if(l == delim || l == delim + "--") {
						// Each boundary closes the part before it. Text before the first boundary
						// is never collected, because part is still null at that point.
						if(part != null) {
							string h, b;
							Split(part.ToString(), out h, out b);
							text.Append(PartText(h, b));
						}
						// The closing boundary (delim + "--") ends the walk, so any text after it
						// is ignored.
						if(l != delim) break;
						part = new StringBuilder();
						continue;
					}
					// The untrimmed line is kept, and its CRLF is restored.
					if(part != null) part.Append(line).Append("\r\n");
				}
				return text.ToString();
			}
			// Non-text parts, such as images, add nothing to the display text.
			if(media != "" && !media.StartsWith("text/")) return "";
			return Decode(body, TransferEncoding(Field(head, "Content-Transfer-Encoding")),
				GetEncoding(Param(type, "charset"), Encoding.Default));
		}

		private static AstTransferEncodingType TransferEncoding(string value)
		{
			// A missing or unknown value is treated as 7bit, so the body is left as it is.
			switch(value.Trim().ToLower()) {
				case "base64":				return AstTransferEncodingType.base64;
				case "quoted-printable":	return AstTransferEncodingType.quoted_printable;
				case "8bit":				return AstTransferEncodingType._8bit;
				case "binary":				return AstTransferEncodingType.binary;
				default:					return AstTransferEncodingType._7bit;
			}
		}

		private static string Decode(string text, AstTransferEncodingType type, Encoding enc)
		{
			try {
				if(type == AstTransferEncodingType.base64) {
					// Line breaks and any other characters outside the base64 alphabet are removed
					// before decoding.
					return enc.GetString(Convert.FromBase64String(Regex.Replace(text, "[^A-Za-z0-9+/=]", "")));
				}
				if(type == AstTransferEncodingType.quoted_printable) {
					// Soft line breaks (an "=" at the end of a line, optionally followed by spaces
					// or tabs) are removed first, joining the wrapped lines.
					return enc.GetString(QDecode(Regex.Replace(text, "=[ \t]*\r?\n", ""), false, enc));
				}
			}
			catch(FormatException) {
				// Malformed base64 returns the undecoded text instead of throwing.
				return text;
			}
			// 受信時に復号済みでなければ (ASCII のみ: ISO-2022-JP など) パートの文字セットで読みます。
			if(Regex.IsMatch(text, "^[\x00-\x7f]*$")) {
				return enc.GetString(Encoding.ASCII.GetBytes(text));
			}
			return text;
		}

		// quoted-printable (Q 符号化) をバイト列に戻します。
		private static byte[] QDecode(string text, bool underscore, Encoding enc)
		{
			MemoryStream ms = new MemoryStream();
			for(int i = 0; i < text.Length; i++) {
				char c = text[i];
				// "=XY" is decoded only when two hex digits follow, so "=41" yields byte 0x41; any
				// other "=" is written as the character itself.
				int hex;
				if(c == '=' && i + 2 < text.Length &&
					int.TryParse(text.Substring(i + 1, 2), System.Globalization.NumberStyles.AllowHexSpecifier, null, out hex)) {
					ms.WriteByte((byte)hex);
					i += 2;
				}
				else if(c == '_' && underscore) {
					// The underscore is treated as a space only for Q encoded-words, whose callers
					// pass underscore as true.
					ms.WriteByte((byte)' ');
				}
				else {
					// Non-ASCII characters are re-encoded with the charset, so they sit correctly
					// beside the decoded bytes.
					byte[] b = c < 0x80 ? new byte[] { (byte)c } : enc.GetBytes(c.ToString());
					ms.Write(b, 0, b.Length);
				}
			}
			return ms.ToArray();
		}

		// 折り返しを戻したヘッダから、最初の該当フィールドの値を返します。無ければ ""
		private static string Field(string head, string name)
		{
			// Continuation lines (a line break followed by a space or tab) are unfolded first, so
			// a folded header is read as one line.
			string text = Regex.Replace(head, "\r?\n[ \t]+", " ");
			// The name is matched case-insensitively and only at the start of a line; only the
			// first match is used, and any trailing CR is left out of the value.
			Match m = Regex.Match(text, "^" + Regex.Escape(name) + ":[ \t]*(.*?)\r?$",
				RegexOptions.IgnoreCase | RegexOptions.Multiline);
			return m.Success ? m.Groups[1].Value.Trim() : "";
		}

		// "charset=..." など、フィールドのパラメータ値を返します。無ければ ""
		private static string Param(string value, string name)
		{
			// Quoted and unquoted values are both accepted. The name must start the value or
			// follow a ";", so "xcharset=" does not match "charset".
			Match m = Regex.Match(value, "(?:^|;)\\s*" + name + "\\s*=\\s*(?:\"([^\"]*)\"|([^;\\s]+))",
				RegexOptions.IgnoreCase);
			if(!m.Success) return "";
			return m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
		}

		// =?charset?B?...?= / =?charset?Q?...?= を復号します。
		private static string DecodeWords(string value, Encoding fallback)
		{
			// Whitespace between two adjacent encoded-words is dropped, so a word split across
			// several encoded-words joins back into one string.
			value = Regex.Replace(value, "(\\?=)\\s+(=\\?)", "$1$2");
			// The optional "*..." after the charset is a language tag, which is matched and
			// ignored.
			return Regex.Replace(value, "=\\?([^?*]+)(?:\\*[^?]*)?\\?([BbQq])\\?([^?]*)\\?=", delegate(Match m) {
				Encoding enc = GetEncoding(m.Groups[1].Value, fallback);
				try {
					if(m.Groups[2].Value.ToUpper() == "B") {
						return enc.GetString(Convert.FromBase64String(m.Groups[3].Value));
					}
					return enc.GetString(QDecode(m.Groups[3].Value, true, enc));
				}
				catch(FormatException) {
					// An encoded-word whose content cannot be decoded is kept exactly as it
					// appeared.
					return m.Value;
				}
			});
		}

		private static Encoding GetEncoding(string charset, Encoding fallback)
		{
			try {
				// An empty or unknown charset throws here, so, for example, a part with no charset
				// parameter is read with the fallback.
				return Encoding.GetEncoding(charset);
			}
			catch(Exception) {
				return fallback;
			}
		}
	}
}
