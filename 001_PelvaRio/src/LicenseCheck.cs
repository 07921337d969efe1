using System;

namespace PelvaRio
{
	public class LicenseCheck
	{
		public static int out_reg_no;
		public static int CheckLicense() { throw new NotImplementedException(); }
		public static string GetProductNo() { throw new NotImplementedException(); }
		public static bool CheckProductNo(string id) { throw new NotImplementedException(); }
		public static bool SetSerialNO(string productNo, string serial) { throw new NotImplementedException(); }
		public static int GetInfo(string serial) { throw new NotImplementedException(); }
		public static bool CheckOEM(string id) { throw new NotImplementedException(); }
		public static DateTime GetInstDate() { throw new NotImplementedException(); }
	}
}
