using System;
using System.Collections;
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
		const string Ip = "127.0.0.45";
		static readonly string LogDir = Path.Combine(Path.GetTempPath(), "pelvario-log-" + Guid.NewGuid().ToString("N"));

		static string Jis(string s)
		{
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
				string[] jp = ((string[])mails[0])[0] == "ISO-2022-JP" ? (string[])mails[0] : (string[])mails[1];
				string[] qp = jp == mails[0] ? (string[])mails[1] : (string[])mails[0];
				Assert.Equal("山田 <yamada@a.example>", jp[1]);
				Assert.Equal("お知らせです !", jp[3]);
				Assert.Equal("本文です", jp[7]);
				Assert.Equal("<m1@a.example>", jp[8]);
				Assert.Equal("café au lait\r\n.dot\r\n", qp[7]);
			}
		}
	}
}
