using System;

namespace PelvaRio
{
	public class DispLicense : System.Windows.Forms.Form
	{
		public string ProductNO;
		public string SerialNumber;
		public DispLicense(string productNo) { throw new NotImplementedException(); }
	}
}
