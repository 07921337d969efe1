/*
 * A small POP3 client. Connect opens TCP port 110 and logs in with USER and PASS, and the list,
 * header and message commands then run on the same stream. Close sends QUIT and releases the
 * socket. Each command writes one CRLF-terminated ASCII line and reads one status line. List and
 * retrieval replies are then read as dot-terminated blocks with the leading dots removed.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace LannoNo.Mail
{
	/// <summary>
	/// POP3 クライアント (ポート 110、USER/PASS 認証)
	/// </summary>
	public class AstPOP
	{
		public string Server;
		public string UserId;
		public string Password;

		private TcpClient client = null;
		private NetworkStream stream = null;

		/// <summary>
		/// サーバに接続してログインします。失敗時は false
		/// </summary>
		public bool Connect()
		{
			try {
				client = new TcpClient();
				// Reads and writes that stall for 30 seconds throw, which Connect turns into
				// false.
				client.ReceiveTimeout = 30000;
				client.SendTimeout = 30000;
				client.Connect(Server, 110);
				stream = client.GetStream();

				// The server greeting must be +OK before USER is sent.
				if(!ReadLine().StartsWith("+OK")) return false;
				if(!Command("USER " + UserId).StartsWith("+OK")) return false;
				if(!Command("PASS " + Password).StartsWith("+OK")) return false;
				return true;
			}
			catch(Exception) {
				return false;
			}
		}

		/// <summary>
		/// メッセージ一覧 ("番号 サイズ") を取得します。失敗時は null
		/// </summary>
		public string[] GetMessageList()
		{
			// Unlike the receive methods, this method has no try, so socket errors reach the
			// caller.
			if(!Command("LIST").StartsWith("+OK")) return null;
			string text = Encoding.ASCII.GetString(ReadMultiLine());
			if(text.Length == 0) return new string[0];
			// The final CRLF is dropped before splitting, so "1 120\r\n2 300\r\n" gives ["1 120",
			// "2 300"].
			return text.Substring(0, text.Length - 2).Split(new string[] { "\r\n" }, StringSplitOptions.None);
		}

		/// <summary>
		/// ヘッダを受信します。失敗時は ""
		/// </summary>
		public string ReceiveMessageHeader(int id, Encoding encoding)
		{
			try {
				// "TOP n 0" asks for the header with zero body lines.
				if(!Command("TOP " + id + " 0").StartsWith("+OK")) return "";
				return encoding.GetString(ReadMultiLine());
			}
			catch(Exception) {
				return "";
			}
		}

		/// <summary>
		/// メッセージ全体を受信します。失敗時は null
		/// </summary>
		public string ReceiveMessage(int id, Encoding encoding)
		{
			try {
				if(!Command("RETR " + id).StartsWith("+OK")) return null;
				return encoding.GetString(ReadMultiLine());
			}
			catch(Exception) {
				return null;
			}
		}

		/// <summary>
		/// QUIT を送って切断します。
		/// </summary>
		public void Close()
		{
			// Close does nothing when there is no connection, so calling it again has no effect.
			if(client == null) return;
			try {
				if(stream != null) Command("QUIT");
			}
			catch(Exception) {
			}
			client.Close();
			client = null;
			stream = null;
		}

		private string Command(string cmd)
		{
			byte[] buf = Encoding.ASCII.GetBytes(cmd + "\r\n");
			stream.Write(buf, 0, buf.Length);
			return ReadLine();
		}

		// 1 行 (CRLF を除く) を読みます。
		private string ReadLine()
		{
			byte[] line = ReadLineBytes();
			int len = line.Length;
			while(len > 0 && (line[len - 1] == '\n' || line[len - 1] == '\r')) len--;
			return Encoding.ASCII.GetString(line, 0, len);
		}

		private byte[] ReadLineBytes()
		{
			MemoryStream ms = new MemoryStream();
			int b;
			while((b = stream.ReadByte()) >= 0) {
				ms.WriteByte((byte)b);
				if(b == '\n') break;
			}
			// If the stream ends before a newline, an exception is thrown, so callers never see a
			// partial line.
			if(b < 0) throw new IOException("接続が切断されました");
			return ms.ToArray();
		}

		// "." で終わる複数行応答を読み、先頭のドットを外して返します。
		private byte[] ReadMultiLine()
		{
			MemoryStream ms = new MemoryStream();
			while(true) {
				byte[] line = ReadLineBytes();
				int start = 0;
				if(line.Length > 0 && line[0] == '.') {
					// A line that is just "." (followed by CRLF, LF or nothing) ends the block.
					// Any other line starting with "." loses its first dot, so "..x" becomes ".x".
					if(line.Length <= 3 && (line.Length == 1 || line[1] == '\r' || line[1] == '\n')) break;
					start = 1;
				}
				ms.Write(line, start, line.Length - start);
			}
			return ms.ToArray();
		}
	}
}
