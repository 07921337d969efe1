using System;

namespace PelvaRio
{
	public class UTIL
	{
		public static string ToEncoding(string text, int encode) { throw new NotImplementedException(); }
		public static string MakeTextPart(string body, int encode, int kind) { throw new NotImplementedException(); }
		public static bool pop_check(string server, string id, string pw) { throw new NotImplementedException(); }
		public static string[] get_svr_command() { throw new NotImplementedException(); }
		public static DateTime get_svr_datetime() { throw new NotImplementedException(); }
	}
}
