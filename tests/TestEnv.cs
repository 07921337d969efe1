using System;
using System.IO;
using PelvaRio;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PelvaRio.Tests
{
	/// <summary>
	/// A fresh WORK_DIR in a temporary folder, with System.INI from the given sections, and the
	/// program's settings loaded from it, as the program entry loads them.
	/// </summary>
	public class TestEnv : IDisposable
	{
		public readonly string Dir;

		public TestEnv(string ini = "")
		{
			Dir = Path.Combine(Path.GetTempPath(), "pelvario-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(Dir, "DATA"));
			Directory.CreateDirectory(Path.Combine(Dir, "JOB"));
			Directory.CreateDirectory(Path.Combine(Dir, "LOG"));
			File.WriteAllText(Path.Combine(Dir, "System.INI"), ini);
			DEF.WORK_DIR = Dir;
			DEF.DATA_DIR = Dir + "\\DATA";
			DEF.ADDR_COUNT = 0;
			MainForm.pSys = new InfoSystem();
			MainForm.pSys.LoadData();
		}

		public string Write(string name, string text)
		{
			string path = Path.Combine(Dir, name);
			File.WriteAllText(path, text);
			return path;
		}

		public void Dispose()
		{
			try { Directory.Delete(Dir, true); } catch (Exception) { }
		}
	}
}
