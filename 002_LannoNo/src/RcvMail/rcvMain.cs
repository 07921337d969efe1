/*
 * Receives every message listed on a POP server and returns each one as a string array of header
 * and body fields. MailReceive puts the server and credentials on one shared AstPOP instance, then
 * ReceiveMessage connects and lists the messages. For each message it reads the header in ASCII to
 * learn the charset, then fetches the full message in that encoding. Errors are logged instead of
 * thrown, so the caller gets whatever was collected before a failure, and the connection is closed
 * in every case.
 */
using System;
using System.Collections;
using LannoNo.Mail;
using SysLog;

namespace RcvMail {
	public class rcvMain {
		// POP
		private AstPOP mclsPOP ;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public rcvMain() {
			mclsPOP =  new AstPOP();
		}

		/// <summary>
		/// メールを受信
		/// </summary>
		/// <param name="server">受信サーバ</param>
		/// <param name="userid">受信ユーザID</param>
		/// <param name="passwd">受信パスワード</param>
		/// <returns>受信したメール</returns>
		public ArrayList MailReceive(String server, String userid, string passwd) {
			ArrayList arr = new ArrayList();
			mclsPOP.Server = server;
			mclsPOP.UserId = userid;
			mclsPOP.Password = passwd;
			ReceiveMessage(arr);
			return arr;
		}

		/// <summary>
		/// POPサーバからメッセージを受信する。
		/// </summary>
		/// <param name="array">受信データ格納オブジェクト</param>
		private void ReceiveMessage(ArrayList array) {
			try{
				if ( !mclsPOP.Connect() ) {
					SysLog.LOG.syslog("[RcvMain] POPサーバに接続できません　Server = {0}, User = {1}"
								, mclsPOP.Server, mclsPOP.UserId);
					return;
				}

				// 一覧取得
				string[] messages = mclsPOP.GetMessageList();
				int	cnt = 0;
				if ( messages != null ) {
					cnt = messages.Length;
				}

				// 受信処理
				for ( int n = 0; n < cnt; n++ ) {
					// POP message numbers start at 1, so loop index 0 maps to message 1.
					int id = n + 1;

					// ヘッダ取得
					string strHeader = mclsPOP.ReceiveMessageHeader(id, System.Text.Encoding.ASCII);
					// An empty header ends the whole loop rather than skipping this message;
					// messages already added stay in the list.
					if ( strHeader == "" ) {
						LOG.syslog("[RcvMain] ヘッダの受信に失敗しました");
						break;
					}

					// ヘッダから文字コードを「文字セットの取得」
					AstMailMessageReader.AstHeader header;
					header = new AstMailMessageReader.AstHeader( strHeader, System.Text.Encoding.ASCII );

					// 文字コードのエンコードを取得
					System.Text.Encoding enc = null;
					// GetEncoding throws on an unknown or unsupported charset name, and the
					// platform default encoding is used instead.
					try {
						enc = System.Text.Encoding.GetEncoding(
									header.CharSet);
					} catch {
						enc = System.Text.Encoding.Default;
					}

					// メッセージ領域の取得
					string strMessage = mclsPOP.ReceiveMessage(id, enc);
					if ( strMessage == null ) {
						LOG.syslog("[RcvMain] メッセージの受信に失敗しました");
						break;
					}

					// リーダー作成
					AstMailMessageReader reader;
					reader = new AstMailMessageReader(strMessage);

					// メールリスト
					string[] maillist = {
									header.CharSet
								, header.From
								, header.To
								, header.Subject
								, reader.Body.SrcText
								, header.Content_Type
								, header.Date
								, reader.Body.DisplayText
								,reader.Header.Message_Id
								,reader.SrcMessage };
					// Each entry is a ten-element string array whose positions carry the meaning,
					// so reordering the initializer changes what callers read.
					array.Add(maillist);
				}

			} catch (Exception er) {
				LOG.syslog("[RcvMain] 受信処理中にエラーが発生しました code = {0}", er.Message);
			} finally {
				// Close runs even after a failed connect or an exception, and its own failure is
				// logged so it cannot escape the finally block.
				try{
					mclsPOP.Close();
				} catch {
					LOG.syslog("[RcvMain] 接続のクローズに失敗しました");
				}
			}
		}
	}
}
