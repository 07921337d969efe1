using System;

namespace PelvaRio
{
	public class InfoProgram
	{
		public struct myError
		{
			public int m_count;
			public string[] m_keywd;
		}
		public myError GetError() { throw new NotImplementedException(); }
	}
}
