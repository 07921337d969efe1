using System;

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

	public class Mailer
	{
		public static int smtpCount;
		public void Connect(string host, int port) { throw new NotImplementedException(); }
		public void Helo(string name) { throw new NotImplementedException(); }
		public void AuthLogin(string user, string password) { throw new NotImplementedException(); }
		public void MailFrom(string address) { throw new NotImplementedException(); }
		public void RcptTo(string name, string address, int encode) { throw new NotImplementedException(); }
		public void Data(string text) { throw new NotImplementedException(); }
		public void Rset() { throw new NotImplementedException(); }
		public void Close() { throw new NotImplementedException(); }
	}
}
