using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace PelvaRio.Tests
{
	/// <summary>
	/// A POP3 server for tests: Debian's dovecot (dovecot-pop3d) with a config of its own, listening on
	/// address:110 (a loopback address), one user with a plain password, a maildir filled by AddMessage.
	/// Dispose stops it. Mail is stored as uid/gid 65534 (nobody), so the run must be as root.
	///   using (Pop3Server pop = new Pop3Server("127.0.0.45", "bob", "secret")) { pop.AddMessage(text); ... }
	/// </summary>
	public class Pop3Server : IDisposable
	{
		public readonly string Address;
		readonly string dir, conf, maildir;
		int count = 0;

		public Pop3Server(string address, string user, string password)
		{
			Address = address;
			dir = Path.Combine(Path.GetTempPath(), "dovecot-" + Guid.NewGuid().ToString("N"));
			maildir = Path.Combine(dir, "home", "Maildir");
			foreach (string sub in new[] { "new", "cur", "tmp" }) Directory.CreateDirectory(Path.Combine(maildir, sub));
			File.WriteAllText(Path.Combine(dir, "passwd"), user + ":{PLAIN}" + password + "\n");
			conf = Path.Combine(dir, "dovecot.conf");
			File.WriteAllText(conf, string.Join("\n", new[] {
				"protocols = pop3", "listen = " + address, "ssl = no",
				"disable_plaintext_auth = no", "auth_mechanisms = plain",
				"base_dir = " + dir + "/run", "state_dir = " + dir + "/run",
				"log_path = " + dir + "/dovecot.log", "mail_location = maildir:~/Maildir",
				"passdb {", "  driver = passwd-file", "  args = scheme=PLAIN " + dir + "/passwd", "}",
				"userdb {", "  driver = static", "  args = uid=65534 gid=65534 home=" + dir + "/home", "}",
				"service pop3-login {", "  inet_listener pop3 {", "    port = 110", "  }", "}", "" }));
			Run("/bin/chown", "-R 65534:65534 " + dir + "/home");
			Run("/usr/sbin/dovecot", "-c " + conf);
			if (!WaitListening(true)) throw new Exception("dovecot did not start: " + Log());
		}

		/// <summary>Puts one message (RFC 822 text) into the user's maildir.</summary>
		public void AddMessage(string text)
		{
			string name = (++count) + ".M" + count + "P1.test";
			File.WriteAllText(Path.Combine(maildir, "tmp", name), text);
			File.Move(Path.Combine(maildir, "tmp", name), Path.Combine(maildir, "new", name));
		}

		public string Log()
		{
			string file = Path.Combine(dir, "dovecot.log");
			return File.Exists(file) ? File.ReadAllText(file) : "";
		}

		public void Dispose()
		{
			Run("/usr/sbin/dovecot", "-c " + conf + " stop");
			WaitListening(false);
			try { Directory.Delete(dir, true); } catch (Exception) { }
		}

		static void Run(string file, string args)
		{
			ProcessStartInfo psi = new ProcessStartInfo(file, args) { UseShellExecute = false };
			using (Process p = Process.Start(psi)) p.WaitForExit();
		}

		bool WaitListening(bool up)
		{
			for (int i = 0; i < 50; i++)
			{
				bool open;
				try { using (TcpClient c = new TcpClient(Address, 110)) open = true; }
				catch (SocketException) { open = false; }
				if (open == up) return true;
				Thread.Sleep(100);
			}
			return false;
		}
	}
}
