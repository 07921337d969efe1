using System.IO;
using System.Windows.Forms;
using PelvaRio;
using Xunit;

namespace PelvaRio.Tests
{
	public class MainFormTests
	{
		[Fact]
		public void MainWindowListsBooksAndAddresses()
		{
			using (TestEnv env = new TestEnv())
			{
				// The book is made through the program's own screens, then a new window lists it.
				MainForm first = new MainForm();
				first.CreateBook(new[] { env.Write("members.txt", "taro@a.example\tTaro\tM1\nhanako@b.example,Hanako,M2\n") });
				first.Close();

				MainForm main = new MainForm();
				Assert.Equal("members", main.lvGroup.Items[0].Text);
				Assert.Equal("2", main.lvGroup.Items[0].SubItems[1].Text);
				Assert.Equal(2, DEF.ACTIVE_COUNT);
				main.SelectGroup("members");
				Assert.Equal(2, main.lvAddress.Items.Count);
				Assert.Equal("taro@a.example", main.lvAddress.Items[0].SubItems[1].Text);
				Assert.Equal("Hanako", main.lvAddress.Items[1].SubItems[2].Text);
				main.Close();
			}
		}

		[Fact]
		public void OldConfigIsConvertedToSystemIni()
		{
			using (TestEnv env = new TestEnv())
			{
				// A lone "[" in the signature text is data, and the sections after it still count.
				env.Write("CONFIG.INI", "[HOST_NAME]\nmail.shop.test\n[SYOMEI_DOC]\n--\n[\nShop\n[FROM_MAIL]\ninfo@shop.test\n");
				new LibOld().Convert();
				MainForm.pSys.LoadData();
				Assert.Equal("mail.shop.test", MainForm.pSys.m_config.m_HostName);
				Assert.Equal("info@shop.test", MainForm.pSys.m_config.m_FromMail);
			}
		}
	}
}
