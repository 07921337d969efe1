using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using PelvaRio;
using Xunit;

namespace PelvaRio.Tests
{
	public class LicenseTests
	{
		/// <summary>
		/// Runs Program.Main in a domain that reads PelvaRio.exe.config, as the program does. The
		/// driver answers each window that opens with the next input (closes it when none is left)
		/// and logs its title, whether the licence dialog shows this install's product ID, and each
		/// message box's text.
		/// </summary>
		public class Start : MarshalByRefObject
		{
			public List<string> Run(string ini, string[] inputs)
			{
				List<string> log = new List<string>();
				Queue<string> todo = new Queue<string>(inputs);
				HashSet<Form> seen = new HashSet<Form>();
				using(TestEnv env = new TestEnv(ini))
				using(Timer timer = new Timer()) {
					timer.Interval = 100;
					timer.Tick += delegate {
						foreach(Form f in Application.OpenForms.Cast<Form>().ToList()) {
							if(!seen.Add(f)) continue;
							FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
							if(text != null) { log.Add((string)text.GetValue(f)); f.Close(); continue; }
							log.Add(f.Text);
							if(todo.Count == 0) { f.Close(); continue; }
							string[] a = todo.Dequeue().Split(' ');
							if(f is Password) {
								f.Controls["txPassword"].Text = a[0];
								((Button)f.Controls["btnOK"]).PerformClick();
							} else {
								log.Add(f.Controls["txProductNo"].Text == LicenseCheck.GetProductNo() ? "pid shown" : "pid wrong");
								if(a.Length > 1) f.Controls["txProductNo"].Text = a[1];
								if(a.Length > 2) f.Controls["txSerial"].Text = a[2];
								((Button)f.Controls[a[0]]).PerformClick();
							}
						}
					};
					timer.Start();
					Program.Main();
				}
				return log;
			}
		}

		static List<string> RunStart(string ini, params string[] inputs)
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			AppDomainSetup setup = new AppDomainSetup { ApplicationBase = dir, ConfigurationFile = Path.Combine(dir, "PelvaRio.exe.config") };
			AppDomain domain = AppDomain.CreateDomain("PelvaRio", null, setup);
			try {
				Start start = (Start)domain.CreateInstanceAndUnwrap(typeof(Start).Assembly.FullName, typeof(Start).FullName);
				return start.Run(ini, inputs);
			}
			finally {
				AppDomain.Unload(domain);
			}
		}

		/// <summary>The stand-in licence service on the port of the program's .config.</summary>
		static Process StartStandIn()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			XmlDocument config = new XmlDocument();
			config.Load(Path.Combine(dir, "PelvaRio.exe.config"));
			int port = new Uri(config.SelectSingleNode("//add[@key='LicenseServiceUrl']/@value").Value).Port;
			while(!File.Exists(Path.Combine(dir, "stubs/licence_service.py"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
			Process p = Process.Start(new ProcessStartInfo("/usr/bin/python3", Path.Combine(dir, "stubs/licence_service.py") + " " + port) { UseShellExecute = false, RedirectStandardOutput = true });
			for(int i = 0; ; i++) {
				try { new TcpClient("127.0.0.1", port).Close(); return p; }
				catch(SocketException) { if(i == 50) throw; System.Threading.Thread.Sleep(100); }
			}
		}

		/// <summary>The next request the stand-in refused.</summary>
		static string Asked(Process standIn)
		{
			System.Threading.Tasks.Task<string> line = standIn.StandardOutput.ReadLineAsync();
			return line.Wait(5000) ? line.Result : "nothing asked";
		}

		[Fact]
		public void StartEndsAtLicenceCheckWhenServiceRefuses()
		{
			// No registration is left from earlier runs: the refusing service can make none.
			RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\PelvaRio");
			key.DeleteValue("SerialNo", false);
			key.DeleteValue("RegNo", false);
			key.Close();
			Process standIn = StartStandIn();
			try {
				string pw = "[ETC]\nPASS_USE=1\nPASSWORD=himitsu\n";
				// A wrong password stops before the licence check.
				Assert.Equal(new[] { "パスワード入力" }, RunStart(pw, "nanika"));
				// The right one leads to the licence dialog; the trial asks the server's date, is refused.
				Assert.Equal(new[] { "パスワード入力", "ライセンス登録", "pid shown", "プログラム起動エラーです" },
					RunStart(pw, "himitsu", "btnTrial"));
				Assert.Equal("refused http://tempuri.org/GetDateNow", Asked(standIn));
				// Registering: a wrong product ID, then this install's ID with a serial the service refuses.
				Assert.Equal(new[] { "ライセンス登録", "pid shown", "正しくない'プロダクトID'です", "プロダクトIDまたは認証キーのエラーです" },
					RunStart("", "btnRegist 0000-0000-0000-0000 ABCD-EFGH-1234"));
				Assert.Equal(new[] { "ライセンス登録", "pid shown", "正しくない'認証キー'です", "プロダクトIDまたは認証キーのエラーです" },
					RunStart("", "btnRegist " + LicenseCheck.GetProductNo() + " ABCD-EFGH-1234"));
				Assert.Equal("refused http://tempuri.org/GetInfo", Asked(standIn));
				Assert.Equal(0, LicenseCheck.CheckLicense());
				Assert.Equal(new[] { "ライセンス登録", "pid shown" }, RunStart("", "btnCancel"));

				// A serial put in the registry by hand does not pass: the start asks the server's
				// command for it, and the refusal ends the start.
				key = Registry.CurrentUser.CreateSubKey("Software\\PelvaRio");
				key.SetValue("SerialNo", "ABCD-EFGH-" + DEF.ASPKEY);
				key.Close();
				Assert.Equal(new[] { "プログラム起動エラーです" }, RunStart(""));
				Assert.Equal("refused http://tempuri.org/GetInfo", Asked(standIn));
			}
			finally {
				Registry.CurrentUser.CreateSubKey("Software\\PelvaRio").DeleteValue("SerialNo", false);
				standIn.Kill();
			}
		}

		[Fact]
		public void MainWindowShowsProductId()
		{
			using(TestEnv env = new TestEnv()) {
				MainForm main = new MainForm();
				string shown = null;
				Ui.OnOpen<DispPid>(f => { shown = f.Controls["ProductID"].Text; ((Button)f.Controls["button1"]).PerformClick(); });
				ToolStripMenuItem help = (ToolStripMenuItem)main.MainMenuStrip.Items[main.MainMenuStrip.Items.Count - 1];
				Ui.While(() => help.DropDownItems[0].PerformClick());
				main.Close();
				// Made once and kept: the same ID on each call, in the form "XXXX-XXXX-XXXX-XXXX".
				Assert.Equal(LicenseCheck.GetProductNo(), shown);
				Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$", shown);
			}
		}
	}
}
