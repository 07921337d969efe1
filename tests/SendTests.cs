/*
 * Runs the program's sending jobs end to end against loopback DNS, SMTP and POP3 servers that each
 * test starts, then checks row results, stored messages and log files. Open builds a main window
 * whose book comes from the Book text. Job writes a job file. Send queues the job and pumps the
 * message loop until that job's manager flag reaches 2, after which Results, Text and Log read
 * back the outcome. The tests share static state in DEF and MainForm.pSys, and the MX test calls
 * the DNS classes directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using PelvaRio;
using Xunit;

namespace PelvaRio.Tests
{
	/// <summary>
	/// Sending jobs from the main window against loopback servers: dnsmasq at 127.0.4.1 for the MX
	/// records, aiosmtpd at 127.0.4.2:25; nothing listens at 127.0.4.8.
	/// </summary>
	public class SendTests
	{
		/// <summary>
		/// The rows, in book order, are taro, deny and hanako, and the result strings such as "成功
		/// 無効 失敗" follow this order; SmtpServer refuses deny@ with 550.
		/// </summary>
		const string Book = "taro@a.test\t太郎\tM2\ndeny@a.test\tNo\tM1\nhanako@b.test\tHanako\tM3\n";
		/// <summary>
		/// Latin-1 maps each byte to one char and back, so Text can recover the raw bytes of the
		/// strings in SmtpServer.Messages.
		/// </summary>
		static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");

		/// <summary>
		/// Each section is a bracketed name line followed by its value; extra sections go before
		/// [DATE], and an empty date leaves the job unreserved.
		/// </summary>
		static string Job(string extra, string subject, string source, string date = "")
		{
			return "[FROM_MAIL]\r\ninfo@shop.test\r\n[FROM_NAME]\r\nショップ\r\n[GROUP]\r\nmembers\r\n[FILTER]\r\n8\r\n"
				+ extra + "[DATE]\r\n" + date + "\r\n[SUBJECT]\r\n" + subject + "\r\n[SOURCE]\r\n" + source + "\r\n";
		}

		// The main window with the book made from Book and every unsent row checked, as the
		// "送信結果で選択 / 未送信" entry does.
		static MainForm Open(TestEnv env)
		{
			MainForm main = new MainForm();
			main.Show();
			main.CreateBook(new[] { env.Write("members.txt", Book) });
			// The dialog is modal, so Open returns only after it closes.
			new WaitForUpdate(main.ds_current, -1, 1).ShowDialog(main);
			return main;
		}

		static int Flag(MainForm main, string jobID)
		{
			// The lock is the same one the program takes on arr_jobmgr; -1 means no manager has
			// that ID, as for R2 after Remove.
			lock (main.arr_jobmgr)
			{
				foreach (myJobMgr mgr in main.arr_jobmgr)
					if (mgr.jobID == jobID) return mgr.flag;
			}
			return -1;
		}

		/// <summary>
		/// The window's timer and BeginInvoke calls run only while the loop turns, so this calls
		/// DoEvents until done holds and fails with "timed out" after 60 seconds by default.
		/// </summary>
		static void Pump(Func<bool> done, int seconds = 60)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (!done())
			{
				Assert.True(DateTime.Now < end, "timed out");
				Application.DoEvents();
				Thread.Sleep(50);
			}
		}

		// Queues the job as the send entry does; the window's timer starts it, 1228 ends it.
		static void Send(MainForm main, string jobID)
		{
			main.QueueJob(jobID);
			Pump(() => Flag(main, jobID) == 2);
		}

		static string Results(MainForm main)
		{
			string s = "";
			// Keeps the first two chars of column 4 in each row, for example "成功", joined by
			// spaces.
			foreach (ListViewItem item in main.lvAddress.Items) s += item.SubItems[4].Text.Substring(0, 2) + " ";
			return s.Trim();
		}

		// The message as text: ISO-2022-JP decoded, encoded-words in the headers decoded.
		static string Text(string raw)
		{
			// Recovers the bytes and decodes them as ISO-2022-JP, which leaves ASCII such as
			// base64 bodies unchanged.
			string s = Encoding.GetEncoding("iso-2022-jp").GetString(Latin1.GetBytes(raw));
			// Replaces each =?charset?B?data?= word with its decoded text, and also removes a
			// space that comes right before another encoded word, so adjacent words join.
			return Regex.Replace(s, @"=\?([^?]+)\?B\?([^?]*)\?=( (?==\?))?",
				m => Encoding.GetEncoding(m.Groups[1].Value).GetString(Convert.FromBase64String(m.Groups[2].Value)));
		}

		static string Log(TestEnv env, string kind)
		{
			// Logs are named after the group, for example members.suc.txt for successes and
			// members.err.txt for errors.
			return File.ReadAllText(Path.Combine(env.Dir, "LOG", "members." + kind + ".txt"));
		}

		[Fact]
		public void SendDirectToEachDomainsMX()
		{
			using (TestEnv env = new TestEnv("[CONFIG]\r\nSMTP_USE=0\r\nJOB_COUNT2=1\r\n"))
			using (new DnsServer("127.0.4.1", "a.test,127.0.4.2,10", "b.test,127.0.4.8,10"))
			using (SmtpServer smtp = new SmtpServer("127.0.4.2"))
			{
				MainForm main = Open(env);
				Assert.Equal(new ArrayList { "127.0.4.1" }, DEF.DNS);

				// One-to-one, ISO-2022-JP text: deny is refused with 550 (invalid), b.test's MX
				// does not answer (failed).
				env.Write("JOB/D1.JOB", Job("[TYPE]\r\n1\r\n", "[[NAME]]様 お知らせ", "[[NAME]]様 ]] ([[ID]]) [[EMAIL]]\r\n[PR] sale\r\n.dot line"));
				Send(main, "D1");
				Assert.Equal("成功 無効 失敗", Results(main));
				Assert.Single(smtp.Messages);
				string m = Text(smtp.Messages[0]);
				Assert.Contains("X-From: info@shop.test\r\nX-Rcpt: taro@a.test\r\n", m);
				Assert.Contains("To: 太郎<taro@a.test>\r\nFrom: ショップ<info@shop.test>\r\nSubject: 太郎様 お知らせ\r\n", m);
				Assert.Contains("Content-Type: text/plain; charset=ISO-2022-JP\r\nContent-Transfer-Encoding: 7bit\r\n\r\n"
					+ "太郎様 ]] (M2) taro@a.test\r\n[PR] sale\r\n.dot line\r\n", m);
				Assert.Equal("taro@a.test", Log(env, "suc").Trim());
				// An error row holds the address, a tab, a bracketed code and the reply; [3] with
				// 550 goes with 無効, and [1] goes with 失敗.
				Assert.Matches(@"(?m)^deny@a.test\t\[3\] 550 ", Log(env, "err"));
				Assert.Matches(@"(?m)^hanako@b.test\t\[1\] ", Log(env, "err"));

				// One-to-N, UTF-8 HTML, one connection a domain: the refused recipient leaves the
				// transaction open, and one message goes to the recipient accepted before it.
				env.Write("JOB/D2.JOB", Job("[TYPE]\r\n2\r\n[ENCODE]\r\n2\r\n[KIND]\r\n0\r\n[RCPT_NAME]\r\n会員各位\r\n", "一斉のお知らせ", "<p>皆様へ</p>"));
				Send(main, "D2");
				Assert.Equal("成功 無効 失敗", Results(main));
				Assert.Equal(2, smtp.Messages.Length);
				m = Text(smtp.Messages[1]);
				Assert.Contains("X-Rcpt: taro@a.test\r\nTo: 会員各位<>\r\nFrom: ショップ<info@shop.test>\r\nSubject: 一斉のお知らせ\r\n", m);
				Assert.Contains("Content-Type: text/html; charset=UTF-8\r\nContent-Transfer-Encoding: base64\r\n\r\n", m);
				Assert.Equal("<p>皆様へ</p>\r\n", Encoding.UTF8.GetString(Convert.FromBase64String(m.Substring(m.IndexOf("\r\n\r\n") + 4))));

				// One-to-N with [NOSEND] 1: the rows are marked again, and no message is sent.
				File.Delete(Path.Combine(env.Dir, "LOG", "members.suc.txt"));
				env.Write("JOB/D3.JOB", Job("[TYPE]\r\n2\r\n[NOSEND]\r\n1\r\n", "check", "body"));
				Send(main, "D3");
				Assert.Equal("成功 無効 失敗", Results(main));
				// The success log was deleted before D3, so finding taro in it again shows that D3
				// rewrote it.
				Assert.Equal("taro@a.test", Log(env, "suc").Trim());
				Assert.Equal(2, smtp.Messages.Length);
				main.Close();
			}
		}

		/// <summary>
		/// {0} and {1} take the SMTP and POP passwords through string.Format; server 001 has
		/// MUKO001=1.
		/// </summary>
		const string Relay = "[CONFIG]\r\nSMTP_USE=1\r\n[SMTP]\r\nSMTP_COUNT=2\r\n"
			+ "SVER000=127.0.4.2\r\nPORT000=25\r\nAUTH000=1\r\nUSER000=user1\r\nPASS000={0}\r\nFROM000=sender@relay.test\r\n"
			+ "POPFLG000=1\r\nPOPSV000=127.0.4.3\r\nPOPID000=popuser\r\nPOPPW000={1}\r\n"
			+ "SVER001=127.0.4.8\r\nPORT001=25\r\nMUKO001=1\r\n";

		[Fact]
		public void SendViaServersWithAuthAndPopBeforeSmtp()
		{
			using (TestEnv env = new TestEnv())
			using (SmtpServer smtp = new SmtpServer("127.0.4.2", "user1", "secret"))
			using (Pop3Server pop = new Pop3Server("127.0.4.3", "popuser", "poppw"))
			{
				// No name server is started here because mail goes through the relays; only the
				// registry setting is fixed.
				DnsServer.SetNameServer("127.0.4.1");
				MainForm main = Open(env);
				Action<string, string, string> send = (smtpPw, popPw, jobID) => {
					env.Write("System.INI", string.Format(Relay, smtpPw, popPw));
					MainForm.pSys.LoadData();
					env.Write("JOB/" + jobID + ".JOB", Job("", "[[NAME]]様", "[[NAME]] ]] [[ID]]"));
					Send(main, jobID);
				};

				// POP login, then AUTH (the server refuses MAIL without it); the server marked
				// invalid (MUKO) is not used.
				send("secret", "poppw", "S1");
				// deny still gets 無効 because the relay answers it with 550, and the two messages
				// are for taro and hanako.
				Assert.Equal("成功 無効 成功", Results(main));
				Assert.Contains("Login: user=<popuser>", pop.Log());
				Assert.Equal(2, smtp.Messages.Length);
				foreach (string m in smtp.Messages)
					Assert.Contains("X-From: sender@relay.test\r\n", m);
				Assert.Contains("From: ショップ<sender@relay.test>\r\n", Text(smtp.Messages[0]));
				Assert.Contains("\r\n\r\n太郎 ]] M2\r\n", Text(smtp.Messages[0]));

				// A refused login fails every row without the "550" that would mark it invalid.
				send("wrong", "poppw", "S2");
				Assert.Equal("失敗 失敗 失敗", Results(main));
				// Both failures carry the code [1], so no row is marked invalid, and the message
				// count stays at 2.
				Assert.Contains("deny@a.test\t[1] 554 Cannot connect to smtp", Log(env, "err"));
				send("secret", "wrong", "S3");
				Assert.Equal("失敗 失敗 失敗", Results(main));
				Assert.Contains("deny@a.test\t[1] 001 Cannot login to pop3", Log(env, "err"));
				Assert.Equal(2, smtp.Messages.Length);
				main.Close();
			}
		}

		[Fact]
		public void ReservedJobWaitsAndCanBeCancelled()
		{
			using (TestEnv env = new TestEnv("[CONFIG]\r\nSMTP_USE=1\r\n[SMTP]\r\nSMTP_COUNT=1\r\nSVER000=127.0.4.2\r\nPORT000=25\r\n"))
			using (SmtpServer smtp = new SmtpServer("127.0.4.2"))
			{
				DnsServer.SetNameServer("127.0.4.1");
				MainForm main = Open(env);
				// R1 falls due in 4 seconds and R2 in an hour, so the Reserve list shows R1 first
				// and R2 second.
				DateTime at = DateTime.Now.AddSeconds(4);
				env.Write("JOB/R1.JOB", Job("", "soon", "body", at.ToString("yyyy/MM/dd HH:mm:ss")));
				env.Write("JOB/R2.JOB", Job("", "later", "body", DateTime.Now.AddHours(1).ToString("yyyy/MM/dd HH:mm:ss")));
				main.QueueJob("R1");
				main.QueueJob("R2");

				Reserve reserve = new Reserve(main);
				reserve.Show();
				ListView list = (ListView)reserve.Controls["listView1"];
				Assert.Equal(2, list.Items.Count);
				Assert.Equal("later", list.Items[1].SubItems[1].Text);
				list.Items[1].Selected = true;
				((Button)reserve.Controls["Remove"]).PerformClick();
				Assert.Single(list.Items);
				Assert.Equal(-1, Flag(main, "R2"));
				reserve.Close();

				Application.DoEvents();
				// Right after one DoEvents, R1 is still waiting at flag 0 because its time has not
				// come.
				Assert.Equal(0, Flag(main, "R1"));
				Pump(() => Flag(main, "R1") == 2);
				foreach (myJobMgr mgr in main.arr_jobmgr)
					Assert.True(mgr.begin >= mgr.order);
				Assert.Equal(2, smtp.Messages.Length);
				Assert.Equal("成功 無効 成功", Results(main));
				main.Close();
			}
		}

		[Fact]
		public void MXLookupFastestServerAndCache()
		{
			using (TestEnv env = new TestEnv())
			using (new DnsServer("127.0.4.1", "a.test,127.0.4.8,20", "a.test,127.0.4.2,10", "--txt-record=t.test,one,two", "--txt-record=t.test,three"))
			using (SmtpServer smtp = new SmtpServer("127.0.4.2"))
			{
				// MX hosts come in preference order; a server that never answers throws.
				DEF.DNS = new ArrayList { "127.0.4.1" };
				ArrayList mx = MXPing.LookupMX("a.test");
				// The host with preference 10 comes before the one with 20, whatever order dnsmasq
				// was given them in.
				Assert.Equal(new ArrayList { "127.0.4.2", "127.0.4.8" }, mx);

				// Each query has an ID of its own; each TXT record holds only its own strings.
				DNSQuery[] q = { new DNSQuery("t.test", DNS.TYPE_TXT, DNS.CLASS_IN), new DNSQuery("t.test", DNS.TYPE_TXT, DNS.CLASS_IN), new DNSQuery("t.test", DNS.TYPE_TXT, DNS.CLASS_IN) };
				// Three queries for the same name must not all share one ID.
				Assert.NotEqual(1, q.Select(x => x.getQueryID()).Distinct().Count());
				using (UdpClient udp = new UdpClient("127.0.4.1", 53))
				{
					udp.Client.ReceiveTimeout = 5000;
					// Sends the raw query bytes over UDP and feeds the reply back into the same
					// query object.
					byte[] query = q[0].extractQuery();
					udp.Send(query, query.Length);
					IPEndPoint from = null;
					byte[] reply = udp.Receive(ref from);
					q[0].receiveResponse(reply, reply.Length);
				}
				List<string> texts = new List<string>();
				// Each answer's strings are joined with commas, and the list is sorted because
				// record order is not fixed.
				for (IEnumerator e = q[0].getAnswers(); e.MoveNext(); ) texts.Add(string.Join(",", ((DNSRR)e.Current).texts.ToArray()));
				texts.Sort();
				Assert.Equal(new[] { "one,two", "three" }, texts);
				// The bound socket takes the query but never replies.
				using (new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.4.9"), 53)))
					Assert.Throws<SocketException>(() => new NSLookup().getMX("127.0.4.9", "a.test"));
				// Without an MX record the domain itself is the mail host.
				Assert.Equal(new ArrayList { "localhost" }, MXPing.LookupMX("localhost"));

				Assert.Equal("127.0.4.2", MXPing.GetFastServer(new ArrayList { "127.0.4.8", "127.0.4.2" }));

				string path = Path.Combine(env.Dir, "dns.xml");
				DNSCache cache = new DNSCache(path);
				cache.UpdateCache("a.test", mx);
				cache.Save();
				// A new instance reads the saved XML, so the hosts survive a reload; a domain
				// never cached gives null.
				Assert.Equal(mx, new DNSCache(path).GetMX("a.test"));
				Assert.Null(new DNSCache(path).GetMX("b.test"));
			}
		}
	}
}
