using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;

namespace PelvaRio.Tests
{
	/// <summary>
	/// Loopback name server (Debian's dnsmasq) on ip:53 answering only the given MX records
	/// ("domain,target,preference") and TXT records ("--txt-record=..."). It also points the
	/// name-server registry setting, which SelfDNS reads, at ip.
	/// </summary>
	public class DnsServer : IDisposable
	{
		Process proc;

		public static void SetNameServer(string ip)
		{
			Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\VxD\MSTCP").SetValue("NameServer", ip);
		}

		public DnsServer(string ip, params string[] mx)
		{
			SetNameServer(ip);
			string args = "-k -C /dev/null --no-resolv --no-hosts --bind-interfaces --port=53 --pid-file= --listen-address=" + ip;
			foreach (string m in mx) args += m.StartsWith("--") ? " " + m : " --mx-host=" + m;
			ProcessStartInfo si = new ProcessStartInfo("/usr/sbin/dnsmasq", args);
			si.UseShellExecute = false;
			si.RedirectStandardError = true;
			proc = Process.Start(si);
			Thread.Sleep(500);
			if (proc.HasExited) throw new Exception("dnsmasq did not start: " + proc.StandardError.ReadToEnd());
		}

		public void Dispose()
		{
			try { proc.Kill(); proc.WaitForExit(5000); } catch (Exception) { }
		}
	}
}
