/*
 * Tests the error-mail check end to end against a dovecot POP3 server on a loopback address,
 * reached through the SMTP entry written into System.INI. RunErrorCheck builds a four-address book
 * and drives the main window's error-mail command and its dialog through Ui. Results are read back
 * from the address list, the .ERM file under LOG, the message boxes shown and the day's log. The
 * last test calls the receive loop directly to check header and body decoding.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PelvaRio;
using Xunit;

namespace PelvaRio.Tests
{
	public class ErrorMailTests
	{
		/// <summary>
		/// Used both as the POP3 server's listen address and as SVER000, so the program connects to
		/// the test server.
		/// </summary>
		const string Ip = "127.0.0.45";
		static readonly string LogDir = Path.Combine(Path.GetTempPath(), "pelvario-log-" + Guid.NewGuid().ToString("N"));

		/// <summary>
		/// SysLog.LOG.Init runs at most once per test process, and LogDir is fixed for the whole
		/// run.
		/// </summary>
		static bool logStarted;

		// A bounce (its text part in ISO-2022-JP, base64) naming two addresses of the book.
		static readonly string Bounce = "From: MAILER-DAEMON@pelvario.example\nTo: bob@pelvario.example\nSubject: Returned mail\n"
			+ "Content-Type: multipart/report; report-type=delivery-status; boundary=\"B1\"\n\nThis is a MIME message.\n--B1\n"
			+ "Content-Type: text/plain; charset=ISO-2022-JP\nContent-Transfer-Encoding: base64\n\n"
			+ Jis("次の宛先に配信できませんでした。\n\n  taro@a.example\n  jiro@a.example\n") + "\n--B1\n"
			+ "Content-Type: message/delivery-status\n\nFinal-Recipient: rfc822; taro@a.example\nStatus: 5.1.1\n--B1--\n";

		static string Ini(string pass)
		{
			// A single server entry; a password other than the server's makes the login fail while
			// mail is still waiting.
			return "[SMTP]\nSMTP_COUNT=1\nSVER000=" + Ip + "\nUSER000=bob\nPASS000=" + pass + "\nFROM000=bob@pelvario.example\n";
		}

		// The book, then the main window's error-mail entry, its OK button, and the message box at the end.
		static MainForm RunErrorCheck(TestEnv env)
		{
			MainForm main = new MainForm();
			main.CreateBook(new[] { env.Write("club.txt", "taro@a.example\tTaro\tM1\nhanako@b.example\tHanako\tM2\n"
				+ "jiro@a.example\tJiro\tM3\nsaburo@c.example\tSaburo\tM4\n") });
			// Registered before the click because the dialog is modal; the Ui timer finds it once
			// visible and presses OK.
			Ui.OnOpen<ErrorCheck>(f => Ui.Click(f, "ok_Click"));
			Ui.While(() => Ui.Click(main, "mnuErrorCheck_Click"));
			return main;
		}

		static string[] Refused(MainForm main)
		{
			// A row counts as refused if column 5 reads "Yes" or it is drawn red, and both marks
			// are reported together as "address flag colour".
			return main.lvAddress.Items.Cast<ListViewItem>().Where(r => r.SubItems[5].Text == "Yes" || r.ForeColor == Color.Red)
				.Select(r => r.SubItems[1].Text + " " + r.SubItems[5].Text + " " + r.ForeColor.Name).ToArray();
		}

		[Fact]
		public void BouncedAddressesAreRefused()
		{
			using (Pop3Server pop = new Pop3Server(Ip, "bob", "secret"))
			using (TestEnv env = new TestEnv(Ini("secret")))
			{
				pop.AddMessage(Bounce);
				// This mail names hanako's address only in its body, and her row must stay
				// unrefused.
				pop.AddMessage("From: hanako@b.example\nTo: bob@pelvario.example\nSubject: hello\n\nSee you soon. hanako@b.example\n");
				MainForm main = RunErrorCheck(env);
				Assert.Equal(new[] { "2 個のエラーメールを処理しました　" }, Ui.Messages);
				Assert.Equal(new[] { "taro@a.example Yes Red", "jiro@a.example Yes Red" }, Refused(main));
				string[] erm = Directory.GetFiles(Path.Combine(env.Dir, "LOG"), "*.ERM");
				Assert.Single(erm);
				// The .ERM file must hold both bounced addresses; other lines are allowed.
				Assert.Subset(new HashSet<string>(File.ReadAllLines(erm[0])), new HashSet<string> { "taro@a.example", "jiro@a.example" });

				// The .ERM file cannot be written: the user is told so, not that the mail was handled.
				Directory.Delete(Path.Combine(env.Dir, "LOG"), true);
				Ui.OnOpen<ErrorCheck>(f => Ui.Click(f, "ok_Click"));
				Ui.While(() => Ui.Click(main, "mnuErrorCheck_Click"));
				Assert.Contains(".ERM", Assert.Single(Ui.Messages));
				main.Close();
			}
		}

		[Fact]
		public void FailedLoginFindsNoErrorMailAndIsLogged()
		{
			if (!logStarted) SysLog.LOG.Init(1, LogDir, LogDir + "/");
			logStarted = true;
			Directory.CreateDirectory(LogDir);
			using (Pop3Server pop = new Pop3Server(Ip, "bob", "secret"))
			using (TestEnv env = new TestEnv(Ini("wrong")))
			{
				pop.AddMessage(Bounce);
				MainForm main = RunErrorCheck(env);
				Assert.Equal(new[] { "エラーメールは有りません" }, Ui.Messages);
				Assert.Empty(Refused(main));
				Assert.Empty(Directory.GetFiles(Path.Combine(env.Dir, "LOG"), "*.ERM"));
				string log = Path.Combine(LogDir, DateTime.Now.ToString("yyyy-MM-dd") + ".log");
				// Waits up to 3 seconds (30 × 100 ms) for the day's log to appear, then 700 ms
				// more before reading it.
				for (int i = 0; i < 30 && !File.Exists(log); i++) Thread.Sleep(100);
				Thread.Sleep(700);
				Assert.Contains("[RcvMain] POPサーバに接続できません　Server = 127.0.0.45, User = bob",
					File.ReadAllText(log, Encoding.GetEncoding("Shift_JIS")));
				main.Close();
			}
		}

		static string Jis(string s)
		{
			// Base64 of ISO-2022-JP bytes, the form used in the encoded words and base64 bodies
			// below.
			return Convert.ToBase64String(Encoding.GetEncoding("iso-2022-jp").GetBytes(s));
		}

		[Fact]
		public void ReceiveLoopDecodesMessages()
		{
			using (Pop3Server pop = new Pop3Server(Ip, "bob", "secret"))
			{
				pop.AddMessage("From: =?ISO-2022-JP?B?" + Jis("山田") + "?= <yamada@a.example>\nTo: bob@b.example\n"
					+ "Subject: =?iso-2022-jp?B?" + Jis("お知らせ") + "?=\n =?UTF-8?Q?=E3=81=A7=E3=81=99_!?=\nMessage-ID: <m1@a.example>\n"
					+ "Content-Type: text/plain; charset=\"ISO-2022-JP\"\nContent-Transfer-Encoding: base64\n\n" + Jis("本文です") + "\n");
				pop.AddMessage("From: c@a.example\nContent-Type: text/plain; charset=utf-8\nContent-Transfer-Encoding: quoted-printable\n\n"
					+ "caf=C3=A9 =\nau lait\n.dot\n");
				ArrayList mails = new RcvMail.rcvMain().MailReceive(Ip, "bob", "secret");
				Assert.Equal(2, mails.Count);
				// The order of received mails is not relied on; the one whose element 0 is
				// "ISO-2022-JP" is the Japanese mail.
				string[] jp = ((string[])mails[0])[0] == "ISO-2022-JP" ? (string[])mails[0] : (string[])mails[1];
				string[] qp = jp == mails[0] ? (string[])mails[1] : (string[])mails[0];
				Assert.Equal("山田 <yamada@a.example>", jp[1]);
				// The two encoded words on folded lines join with no space between them, and "_"
				// in the Q word decodes to a space.
				Assert.Equal("お知らせです !", jp[3]);
				Assert.Equal("本文です", jp[7]);
				Assert.Equal("<m1@a.example>", jp[8]);
				// "=C3=A9" decodes as UTF-8 é, the soft break "=\n" joins two lines, line ends
				// become CRLF and the leading dot is kept.
				Assert.Equal("café au lait\r\n.dot\r\n", qp[7]);
			}
		}
	}
}
