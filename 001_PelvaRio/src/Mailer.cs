/*
 * Row, LogEvent and ProgressEvent only carry values; ProgressEvent keeps none. Mailer drives one
 * SMTP session over a TcpClient. Connect expects a 220 greeting, and then Helo, optionally
 * AuthLogin, MailFrom, RcptTo and Data follow. Each sends a line through Command and checks the
 * reply's leading code. A wrong code or a closed connection throws an IOException whose message is
 * the reply text.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace PelvaRio
{
	public class Row
	{
		public int Number;
		public int Check;
		public string ID;
		public string Domain;
		public int Success;
		public int Deny;
		public string MemberName;
		public string MemberID;
		public string Log;
	}

	public class LogEvent
	{
		public Row Row;
		public string Log;
		public LogEvent(Row row) { Row = row; Log = row.Log; }
	}

	public class ProgressEvent
	{
		public ProgressEvent(object target, int percent) { }
	}

	/// <summary>
	/// 一つの接続で SMTP のコマンドを送ります。期待と違う応答はサーバの応答文で例外になります。
	/// </summary>
	public class Mailer
	{
		public static int smtpCount;

		private TcpClient client;
		private NetworkStream stream;
		// 応答はバイトのまま文字にします
		private static Encoding enc = Encoding.GetEncoding("iso-8859-1");

		public void Connect(string host, int port)
		{
			// Closes any earlier session first, so one instance can be reused for several
			// connections.
			Close();
			client = new TcpClient();
			client.SendTimeout = 60000;
			client.ReceiveTimeout = 60000;
			client.Connect(host, port);
			stream = client.GetStream();
			Check(ReadReply(), "220");
		}

		// AUTH のため EHLO を送り、通じなければ HELO を送ります
		public void Helo(string name)
		{
			Write("EHLO " + name);
			// A rejected EHLO is followed by HELO, which must then receive 250.
			if(ReadReply().StartsWith("250")) return;
			Command("HELO " + name, "250");
		}

		public void AuthLogin(string user, string password)
		{
			// ユーザが無ければ認証しません
			if(user == null || user == "") return;
			Command("AUTH LOGIN", "334");
			Command(Convert.ToBase64String(Encoding.UTF8.GetBytes(user)), "334");
			// For example, user "a" is sent as "YQ=="; a 235 reply means authentication succeeded.
			Command(Convert.ToBase64String(Encoding.UTF8.GetBytes(password == null ? "" : password)), "235");
		}

		public void MailFrom(string address)
		{
			Command("MAIL FROM:<" + address + ">", "250");
		}

		public void RcptTo(string name, string address, int encode)
		{
			// The prefix "25" accepts both 250 and 251.
			Command("RCPT TO:<" + address + ">", "25");
		}

		public void Data(string text)
		{
			Command("DATA", "354");
			// 行頭の "." は二重にして、最後に "." だけの行を送ります
			string[] lines = text.Replace("\r\n", "\n").Split('\n');
			StringBuilder sb = new StringBuilder();
			int n = lines.Length;
			// Text ending in a newline splits into an empty last element; dropping it avoids a
			// blank line before the terminator.
			if(n > 0 && lines[n - 1] == "") n--;
			for(int i = 0; i < n; i++) {
				if(lines[i].StartsWith(".")) sb.Append(".");
				sb.Append(lines[i]).Append("\r\n");
			}
			// Write appends CRLF, so the message ends with the lone "." line.
			sb.Append(".");
			Command(sb.ToString(), "250");
		}

		public void Rset()
		{
			Command("RSET", "250");
		}

		public void Close()
		{
			if(client == null) return;
			try {
				Write("QUIT");
				ReadReply();
			} catch(Exception) {
			}
			try {
				client.Close();
			} catch(Exception) {
			}
			client = null;
			stream = null;
		}

		private void Command(string line, string code)
		{
			if(stream == null) throw new IOException("554 Not connected");
			Write(line);
			Check(ReadReply(), code);
		}

		private void Check(string reply, string code)
		{
			if(!reply.StartsWith(code)) throw new IOException(reply);
		}

		private void Write(string line)
		{
			byte[] data = enc.GetBytes(line + "\r\n");
			stream.Write(data, 0, data.Length);
			stream.Flush();
		}

		// 複数行の応答 ("250-...") は最後の行まで読んで、空白でつなぎます
		private string ReadReply()
		{
			string reply = null;
			while(true) {
				string line = ReadLine();
				reply = reply == null ? line : reply + " " + line;
				// For example, "250-SIZE" means more lines follow and "250 OK" ends the reply; a
				// line shorter than four characters also ends it.
				if(line.Length < 4 || line[3] != '-') return reply;
			}
		}

		private string ReadLine()
		{
			MemoryStream ms = new MemoryStream();
			while(true) {
				int b = stream.ReadByte();
				if(b < 0) throw new IOException("554 Connection closed");
				if(b == '\n') break;
				if(b != '\r') ms.WriteByte((byte)b);
			}
			return enc.GetString(ms.ToArray());
		}
	}
}
