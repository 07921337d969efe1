using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace PelvaRio.Tests
{
	/// <summary>
	/// Loopback SMTP server (Debian's aiosmtpd) on ip:25. It keeps each message as a file, headed by
	/// the envelope (X-From, X-Rcpt), and refuses recipients whose name starts with "deny" with 550.
	/// With a user, AUTH LOGIN is required before MAIL.
	/// </summary>
	public class SmtpServer : IDisposable
	{
		const string Script = @"
import sys, os, signal
from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult, LoginPassword
ip, folder, user, pw = sys.argv[1], sys.argv[2], sys.argv[3], sys.argv[4]
class Handler:
    n = 0
    async def handle_RCPT(self, server, session, envelope, address, options):
        if address.startswith('deny'):
            return '550 5.1.1 <%s>: Recipient address rejected' % address
        envelope.rcpt_tos.append(address)
        return '250 OK'
    async def handle_DATA(self, server, session, envelope):
        Handler.n += 1
        name = os.path.join(folder, '%04d.eml' % Handler.n)
        head = 'X-From: %s\r\nX-Rcpt: %s\r\n' % (envelope.mail_from, ','.join(envelope.rcpt_tos))
        with open(name + '.tmp', 'wb') as f:
            f.write(head.encode() + envelope.content)
        os.rename(name + '.tmp', name)
        return '250 OK'
def auth(server, session, envelope, mechanism, data):
    ok = isinstance(data, LoginPassword) and data.login.decode() == user and data.password.decode() == pw
    return AuthResult(success=ok, handled=False)
c = Controller(Handler(), hostname=ip, port=25, authenticator=auth if user else None,
               auth_required=bool(user), auth_require_tls=False)
c.start()
print('ready', flush=True)
signal.pause()
";
		public readonly string Folder;
		Process proc;

		public SmtpServer(string ip, string user = "", string password = "")
		{
			Folder = Path.Combine(Path.GetTempPath(), "smtp-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Folder);
			File.WriteAllText(Path.Combine(Folder, "server.py"), Script);
			ProcessStartInfo si = new ProcessStartInfo("/usr/bin/python3",
				string.Format("\"{0}\" {1} \"{2}\" \"{3}\" \"{4}\"", Path.Combine(Folder, "server.py"), ip, Folder, user, password));
			si.UseShellExecute = false;
			si.RedirectStandardOutput = true;
			si.RedirectStandardError = true;
			proc = Process.Start(si);
			if (proc.StandardOutput.ReadLine() != "ready")
				throw new Exception("SMTP server did not start: " + proc.StandardError.ReadToEnd());
		}

		/// <summary>The kept messages in arrival order, each as its bytes read one char per byte.</summary>
		public string[] Messages
		{
			get
			{
				return Directory.GetFiles(Folder, "*.eml").OrderBy(f => f)
					.Select(f => Encoding.GetEncoding("iso-8859-1").GetString(File.ReadAllBytes(f))).ToArray();
			}
		}

		public void Dispose()
		{
			try { proc.Kill(); proc.WaitForExit(5000); } catch (Exception) { }
			try { Directory.Delete(Folder, true); } catch (Exception) { }
		}
	}
}
