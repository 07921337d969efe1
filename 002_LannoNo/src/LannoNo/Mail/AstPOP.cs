using System;

namespace LannoNo.Mail
{
	public class AstPOP
	{
		public string Server;
		public string UserId;
		public string Password;
		public bool Connect() { throw new NotImplementedException(); }
		public string[] GetMessageList() { throw new NotImplementedException(); }
		public string ReceiveMessageHeader(int id, System.Text.Encoding encoding) { throw new NotImplementedException(); }
		public string ReceiveMessage(int id, System.Text.Encoding encoding) { throw new NotImplementedException(); }
		public void Close() { throw new NotImplementedException(); }
	}
}
