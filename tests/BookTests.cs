/*
 * xUnit tests that drive MainForm and its dialogs against a temporary working folder created by
 * TestEnv. They cover creating an address book, appending up to the address limit, deleting a book
 * and searching by member ID. They also cover find-and-update with a saved macro, selecting rows
 * by send result, and per-book sender info and field lengths. Dialogs run through the Ui helpers,
 * and Ui.Messages holds the message texts that the tests look for.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using FileDatabase;
using PelvaRio;
using Xunit;

namespace PelvaRio.Tests
{
	public class BookTests
	{
		/// <summary>
		/// Four lines, one of which has no address. The tab-separated lines carry an address, a
		/// name and a member ID, while the comma line has no member ID.
		/// </summary>
		private const string Members =
			"taro@a.example\tTaro\tM100\n" +
			"no address here\n" +
			"hanako@b.example,Hanako\n" +
			"jiro@a.example\tJiro\tM200\n";

		/// <summary>
		/// Each test starts from a main form holding one book built from club.txt.
		/// </summary>
		private static MainForm Open(TestEnv env)
		{
			MainForm main = new MainForm();
			main.CreateBook(new[] { env.Write("club.txt", Members) });
			return main;
		}

		[Fact]
		public void CreateBookSkipsLinesWithoutAddressAndListsRows()
		{
			using (TestEnv env = new TestEnv())
			{
				MainForm main = Open(env);
				// The book lists 3 rows, because the line without an address is skipped.
				Assert.Equal("3", main.lvGroup.Items[0].SubItems[1].Text);
				ListViewItem row = main.lvAddress.Items[1];
				// The row number is right-aligned to six characters.
				Assert.Equal("     2", row.Text);
				Assert.Equal("hanako@b.example", row.SubItems[1].Text);
				Assert.Equal("Hanako", row.SubItems[2].Text);
				Assert.Equal("hanako", row.SubItems[3].Text);		// no member ID: the address's ID
				Assert.Equal("未送信/完了", row.SubItems[4].Text);
				Assert.Equal("No", row.SubItems[5].Text);
				Assert.Equal(Color.Gray, row.ForeColor);
				main.Close();
			}
		}

		[Fact]
		public void AddFileAppendsAndStopsAtTheAddressLimit()
		{
			using (TestEnv env = new TestEnv())
			{
				MainForm main = Open(env);
				main.AddFile(env.Write("more.txt", "saburo@c.example\tSaburo\tM300\n"));
				Assert.Equal(4, main.lvAddress.Items.Count);
				Assert.Equal("saburo@c.example", main.lvAddress.Items[3].SubItems[1].Text);

				// With a limit of 5 and 4 held, only one more address is taken, and the user is told.
				DEF.ADDR_COUNT = 5;
				Ui.While(() => main.AddFile(env.Write("many.txt", "a1@d.example\nA2@d.example\na3@d.example\n")));
				Assert.Equal(5, main.lvAddress.Items.Count);
				Assert.Contains("このバージョンでは 5 を超えるアドレスを登録出来ません", Ui.Messages);

				// A new book over the limit says so too; a file that is gone is reported.
				Ui.While(() => main.CreateBook(new[] { env.Write("six.txt", "a1@d.example\na2@d.example\na3@d.example\na4@d.example\na5@d.example\na6@d.example\n") }));
				Assert.Contains("このバージョンではアドレス登録数が5 に制限されます", Ui.Messages);
				Ui.While(() => main.CreateBook(new[] { Path.Combine(env.Dir, "gone.txt") }));
				Assert.Contains(Ui.Messages, m => m.Contains("gone.txt"));
				main.Close();
			}
		}

		[Fact]
		public void DeleteBookRemovesItsFiles()
		{
			using (TestEnv env = new TestEnv())
			{
				MainForm main = Open(env);
				LibGui.set_origin_info("club", "Club", "club@a.example", "");
				main.DeleteBook();
				Assert.Empty(main.lvGroup.Items);
				Assert.Empty(Directory.GetFiles(Path.Combine(env.Dir, "DATA")));
				main.Close();
			}
		}

		[Fact]
		public void MemberIdSearchSelectsHitsAndWarns()
		{
			using (TestEnv env = new TestEnv())
			{
				MainForm main = Open(env);
				main.Show();
				ConditionSelect empty = new ConditionSelect(main.ds_current);
				Ui.Show(empty, d => { Ui.Click(d, "findAll_Click"); d.Close(); }, main);
				Assert.Contains("検索語を入力して下さい", Ui.Messages);

				ConditionSelect search = new ConditionSelect(main.ds_current);
				Ui.Show(search, d => { Ui.Field<TextBox>(d, "findString").Text = "M"; Ui.Click(d, "findAll_Click"); }, main);
				Application.DoEvents();
				// The search "M" hits member IDs M100 and M200 in rows 1 and 3. The hanako row has
				// no member ID, so it stays unchecked.
				Assert.True(main.lvAddress.Items[0].Checked);
				Assert.False(main.lvAddress.Items[1].Checked);
				Assert.True(main.lvAddress.Items[2].Checked);

				ConditionSelect none = new ConditionSelect(main.ds_current);
				Ui.Show(none, d => { Ui.Field<TextBox>(d, "findString").Text = "zzz"; Ui.Click(d, "findAll_Click"); }, main);
				// A search that hits no row reports that there is nothing further to find.
				Assert.Contains("これ以上は検索する文字列がありません", Ui.Messages);
				main.Close();
			}
		}

		[Fact]
		public void FindAndUpdateChangesDeletesAndSavesMacro()
		{
			using (TestEnv env = new TestEnv())
			{
				MainForm main = Open(env);
				// Change the domain a.example to z.example
				FindAndUpdate change = new FindAndUpdate(main, main.ds_current);
				Ui.OnOpen<SaveMacro>(m => { m.MacroName.Text = "toZ"; Ui.Click(m, "btnOK_Click"); });
				Ui.Show(change, d => {
					change.FindString.Text = "a.example";
					change.NewValue.Text = "z.example";
					Ui.Click(d, "macroButton_Click");
					Ui.Click(d, "okButton_Click");
				}, main);
				// The list is reloaded from the data set before its rows are checked.
				main.LoadAddresses();
				Assert.Equal("taro@z.example", main.lvAddress.Items[0].SubItems[1].Text);
				Assert.Equal("jiro@z.example", main.lvAddress.Items[2].SubItems[1].Text);
				string macro = File.ReadAllText(Path.Combine(env.Dir, "Macro.INI"));
				Assert.Contains("[toZ]", macro);
				Assert.Contains("COLUMN=Domain", macro);
				Assert.Contains("FIND=a.example", macro);
				Assert.Contains("NEWVALUE=z.example", macro);

				// Delete every ID equal to "ro" (none), then every ID holding "ro": taro and jiro, rows 1 and 3
				foreach (int match in new[] { 0, 1 })
				{
					FindAndUpdate delete = new FindAndUpdate(main, main.ds_current);
					Ui.Show(delete, d => {
						delete.IsDelete.Checked = true;
						delete.FindString.Text = "ro";
						Ui.Field<ComboBox>(d, "IDDomainCombo").SelectedIndex = 0;
						Ui.Field<ComboBox>(d, "IncludeEqualCombo").SelectedIndex = match;
						Ui.Click(d, "okButton_Click");
					}, main);
					main.LoadAddresses();
					// The second pass runs on the rows left by the first, so the expected count
					// goes from 3 to 1.
					Assert.Equal(match == 0 ? 3 : 1, main.lvAddress.Items.Count);
				}
				Assert.Equal("hanako@b.example", main.lvAddress.Items[0].SubItems[1].Text);
				main.Close();
			}
		}

		[Fact]
		public void SelectByResultChecksRowsWithThatResult()
		{
			using (TestEnv env = new TestEnv())
			{
				MainForm main = Open(env);
				// Rows 1 and 3 get different result codes. Afterwards only the first row is
				// expected to be checked, and row 3 stays unchecked even though it also has a
				// result.
				main.ds_current.Update(1, "Success", 11);		// sent
				main.ds_current.Update(3, "Success", 2);		// invalid
				Ui.Show(new WaitForUpdate(main.ds_current, 1, 1), null, main);
				main.LoadAddresses();
				Assert.Equal("成功/中断", main.lvAddress.Items[0].SubItems[4].Text);
				Assert.True(main.lvAddress.Items[0].Checked);
				Assert.False(main.lvAddress.Items[1].Checked);
				Assert.False(main.lvAddress.Items[2].Checked);
				main.Close();
			}
		}

		[Fact]
		public void SenderAndFieldLengthsPerBook()
		{
			using (TestEnv env = new TestEnv("[CONFIG]\nFROM_NAME=Office\nFROM_MAIL=office@a.example\n"))
			{
				// With no per-book data, the name and address come from [CONFIG] and the reply
				// address is empty.
				Assert.Equal(new[] { "Office", "office@a.example", "" }, LibGui.get_origin_info("club"));
				LibGui.set_origin_info("club", "倶楽部", "club@a.example", "reply@a.example");
				Assert.Equal(new[] { "倶楽部", "club@a.example", "reply@a.example" }, LibGui.get_origin_info("club"));

				// Table.FieldLength is static, so it is copied here and restored in finally for
				// other tests.
				int[] saved = (int[])Table.FieldLength.Clone();
				try
				{
					LibGui.SetFieldLength(10, 20, 30, 8);
					FileDataSet.CreateTable("short");
					// The four values set land at indexes 1, 2, 5 and 6 of the seven lengths.
					Assert.Equal(new[] { 4, 10, 20, 4, 4, 30, 8 }, LibGui.GetFieldLength("short"));
					FileDataSet db = new FileDataSet();
					db.Connect("short");
					db.Insert(new System.Collections.ArrayList { new object[] { 0, "averyveryverylongid", "d.example", -1, 0, "N", "12345678901" } }, null);
					db.Move(1);
					Assert.True(db.Next());
					// Stored values are cut to the field lengths: the 19-character ID keeps its
					// first 10 characters and the 11-digit member ID keeps its first 8.
					Assert.Equal("averyveryv", db.GetRowID());
					Assert.Equal("12345678", db.GetRowMemberID());
					Assert.False(db.Next());
					db.Close();
				}
				finally { Table.FieldLength = saved; }
			}
		}
	}
}
