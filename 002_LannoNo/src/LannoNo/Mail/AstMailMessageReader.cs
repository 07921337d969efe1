using System;

namespace LannoNo.Mail
{
	public class AstMailMessageReader
	{
		public string SrcMessage;
		public AstHeader Header;
		public AstBody Body;
		public AstMailMessageReader(string source) { throw new NotImplementedException(); }

		public class AstHeader
		{
			public string CharSet, From, To, Subject, Content_Type, Date, Message_Id;
			public AstHeader(string headerText, System.Text.Encoding encoding) { throw new NotImplementedException(); }
		}

		public class AstBody
		{
			public string SrcText, DisplayText;
		}
	}
}
