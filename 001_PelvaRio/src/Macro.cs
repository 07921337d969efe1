using System;

namespace PelvaRio
{
	public class Macro
	{
		public Macro(MainForm main, string group, string column, int match, string find, int action, string newValue) { throw new NotImplementedException(); }
	}

	public class SaveMacro : System.Windows.Forms.Form
	{
		public SaveMacro(Macro macro) { throw new NotImplementedException(); }
	}
}
