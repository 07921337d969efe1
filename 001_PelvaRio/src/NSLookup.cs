using System;
using System.Collections;

namespace PelvaRio
{
	public class NSLookup
	{
		public ArrayList getMX(string dnsServer, string domain) { throw new NotImplementedException(); }
	}
}
