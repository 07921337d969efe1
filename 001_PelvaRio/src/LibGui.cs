/*
 * Static helpers the address-book screens share for files in DEF.DATA_DIR, where each list is a
 * .FDB record file, a .INF field-layout file and an optional .EML sender file with the same base
 * name. The list-filling methods show only bases that have a .INF and do not start with TEMP_, and
 * derive record counts from the layout that GetFdbLength sums. LoadAddressList renders rows from
 * an open FileDataSet, decoding its packed status values into colours and text. The parsing
 * methods pull addresses out of single entries, tab- or comma-separated import lines, or free
 * text, and ParseDenyTag fills the opt-out placeholder in a message body through GetDenyTag.
 */
namespace PelvaRio
{
	using System;
	using System.Windows.Forms;
	using System.IO;
	using System.Drawing;
	using System.Collections;
	using System.Text;
	using FileDatabase;

	/// <summary>
	/// GUI用ライブラリです。
	/// </summary>
	public class LibGui
	{
		/// <summary>
		/// アドレスリストを更新するメソッドです。
		/// </summary>
		/// <param name="groupList"></param>
		public static void UpdateGroupList(ListView groupList)
		{
			//ディレクトリから、アドレス帳ファイルを抽出して、一覧に表示する
			DirectoryInfo dir = new DirectoryInfo(DEF.DATA_DIR);
			foreach(FileInfo info in dir.GetFiles("*.FDB"))
			{
				// Only the part before the first dot is kept as the list name, so a file named
				// a.b.FDB is listed, and its .INF looked up, as a.
				string[] temp = info.Name.Split('.');
				string fileName = temp[0];
				// Bases starting with TEMP_ are skipped, and a .FDB without its .INF layout file
				// is not shown.
				if(!fileName.StartsWith("TEMP_")) {
					FileInfo info2 = new FileInfo(DEF.DATA_DIR + "\\" + fileName + ".INF");

					if(info2.Exists) {
						ListViewItem item = groupList.Items.Add(fileName);
						// Record count is the file size divided by the record length summed from
						// the .INF, truncated by integer division: a 1,050-byte file with 100-byte
						// records shows 10.
						int cnt = (int)(info.Length / GetFdbLength(fileName));
						item.SubItems.Add(cnt.ToString());
					}
				}
			}
		}

		/// <summary>
		/// リストのアドレス一覧を更新するメソッドです。
		/// </summary>
		/// <param name="groupList"></param>
		public static void UpdateGroupList(ComboBox groupList)
		{
			//ディレクトリから、アドレス帳ファイルを抽出して、一覧に表示する
			DirectoryInfo dir = new DirectoryInfo(DEF.DATA_DIR);
			foreach(FileInfo info in dir.GetFiles("*.FDB"))
			{
				string[] temp = info.Name.Split('.');
				string fileName = temp[0];
				// Same filtering as the ListView overload, but only names are added, so no .INF is
				// opened to get a record length.
				if(!fileName.StartsWith("TEMP_")) {
					FileInfo info2 = new FileInfo(DEF.DATA_DIR + "\\" + fileName + ".INF");
					if(info2.Exists) {
						groupList.Items.Add(fileName);
					}
				}
			}
		}
	
		/// <summary>
		/// フィールドの長さを指定するメソッドです。
		/// </summary>
		/// <param name="adid"></param>
		/// <param name="addo"></param>
		/// <param name="name"></param>
		/// <param name="usid"></param>
		public static void SetFieldLength(int adid,int addo,int name,int usid)
		{
			// Overwrites the lengths at indexes 1, 2, 5 and 6 of the static Table.FieldLength
			// array; the other entries keep what they held, and every later user of the array sees
			// the change.
			Table.FieldLength[1] = adid;
			Table.FieldLength[2] = addo;
			Table.FieldLength[5] = name;
			Table.FieldLength[6] = usid;
		}

		/// <summary>
		/// テーブルのフィールドの長さを取得するメソッドです。
		/// </summary>
		/// <param name="tableName"></param>
		/// <returns></returns>
		public static int[] GetFieldLength(string tableName)
		{
			// Each .INF entry is 36 bytes: a 20-byte name, a 10-byte type, two skipped single
			// bytes and a 4-byte length. FileMode.Open throws if the list has no .INF.
			FileStream fs = new FileStream(DEF.DATA_DIR + "\\" + tableName + ".INF",FileMode.Open);
			BinaryReader br = new BinaryReader(fs);

			int[] res = new int[7];
			// At most seven entries are read; reading past the end makes ReadByte or ReadInt32
			// throw, which ends the loop and leaves the unread slots at 0.
			for(int i=0;i<7;i++) {
				try {

					byte[] fName = new byte[20];
					br.Read(fName,0,fName.Length);

					byte[] fType = new byte[10];
					br.Read(fType,0,fType.Length);

					br.ReadByte();
					br.ReadByte();
					res[i] = br.ReadInt32();
				}
				catch (Exception e) 
				{
					break;
				}
			}
			fs.Close();
			return(res);
		}

		/// <summary>
		/// アドレス一覧表を表示するメソッドです。
		/// </summary>
		/// <param name="rs"></param>
		/// <param name="startRow"></param>
		/// <param name="endRow"></param>
		/// <param name="addressListView"></param>
		public static void LoadAddressList(FileDataSet rs,int startRow,int endRow,ListView addressListView)
		{
			// Moves the set to startRow before the first Next; the loop calls Next before reading
			// each row and stops early when the set runs out before endRow, which is inclusive.
			rs.Move(startRow);

			for(int i=startRow;i<=endRow;i++) {
				if(!rs.Next()) {
					break;
				}
					
				int Checked = rs.GetInteger("Checked");
				string id = rs.GetString("ID");
				string domain = rs.GetString("Domain");
				int Success = rs.GetInteger("Success");
				// Success packs two values: the ones digit is the send result and the tens digit
				// marks a stopped delivery, so 11 gives success 1 and stop 1, shown as 成功/中断. C#
				// division truncates toward zero, so -1 gives success -1 and stop 0, shown as
				// 未送信/完了.
				int success = Success % 10;
				int stop = Success / 10;
				int deny = rs.GetInteger("Deny");
						
				//送信に成功したアドレスは色塗りで区別する。
				Color color = Color.Black;
				// A denial overrides the send result: denied rows are red, delivered rows black,
				// and every other result gray.
				if(deny > 0) {
					color = Color.Red;
				}
				else if(success == 1) {
					color = Color.Black;
				}
				else {
					color = Color.Gray;
				}

				string address = id + "@" + domain;
				// Row number right-aligned in six characters, so row 42 gets four leading spaces.
				string no =  String.Format("{0,6:0}",i);
				addressListView.AutoArrange = false;
				addressListView.AllowColumnReorder = true;
				ListViewItem item = new ListViewItem(no);
				if(Checked > 0) {
					item.Checked = true;
				}
				else {
					item.Checked = false;
				}
				addressListView.Items.Add(item);
				// Columns after the number are address, Name, MemberID, the status text and the
				// denial flag, in that order.
				ListViewItem.ListViewSubItem subitem = new ListViewItem.ListViewSubItem(item,address);
				ListViewItem.ListViewSubItem subitem1 = new ListViewItem.ListViewSubItem(item,rs.GetString("Name"));
				ListViewItem.ListViewSubItem subitem2 = new ListViewItem.ListViewSubItem(item,rs.GetString("MemberID"));
				item.SubItems.Add(subitem);
				item.SubItems.Add(subitem1);
				item.SubItems.Add(subitem2);
				item.ForeColor = color;
				
				//送信に成功したか・失敗したか状況を取得して表示する
				string s1 = null;
				// A result outside -1 to 2 leaves s1 null, which concatenates as empty text, so
				// the column shows only /完了 or /中断.
				switch(success) {
					case -1 :
						s1 =  "未送信";
						break;
					case 0 :
						s1 =  "失敗";
						break;
					case 1 :
						s1 =  "成功";
						break;
					case 2 :
						s1 =  "無効";
						break;
				}

				//配信完了・または配信中止 ? 
				string s2 = null;
				// Any nonzero tens digit counts as stopped.
				switch(stop) {
					case 0 :
						s2 ="完了";
						break;
					default :
						s2="中断";
						break;
				}

				ListViewItem.ListViewSubItem subitem3 = new ListViewItem.ListViewSubItem(item,s1 + "/" + s2);
				ListViewItem.ListViewSubItem subitem4 = new ListViewItem.ListViewSubItem(item,deny == 0? "No" : "Yes");
				item.SubItems.Add(subitem3);
				item.SubItems.Add(subitem4);
			}
		}

		/// <summary>
		/// リストを削除するメソッドです。
		/// </summary>
		/// <param name="group"></param>
		public static void DelGroup(string group)
		{
			// Removes the three files that make up a list; any that do not exist are skipped.
			string fname = DEF.DATA_DIR + "\\" + group + ".FDB";
			string iname = DEF.DATA_DIR + "\\" + group + ".INF";
			string ename = DEF.DATA_DIR + "\\" + group + ".EML";
			if(File.Exists(fname)) {
				File.Delete(fname);
			}
			if(File.Exists(iname)) {
				File.Delete(iname);
			}
			if(File.Exists(ename)) {
				File.Delete(ename);
			}
		}

		/// <summary>
		/// 配信元情報を取得するメソッドです。
		/// </summary>
		/// <param name="gname"></param>
		/// <returns></returns>
		public static string[] get_origin_info(string gname)
		{
			//送信者名,送信元メールアドレス,返信先アドレス
			string[] res = new string[3];

			string filename = DEF.DATA_DIR + "\\" + gname + ".EML";
			// Without a .EML file the sender name, sender address and reply address come from the
			// global configuration.
			if(!System.IO.File.Exists(filename)) {
				res[0] = MainForm.pSys.m_config.m_FromName;
				res[1] = MainForm.pSys.m_config.m_FromMail;
				res[2] = MainForm.pSys.m_config.m_RetnMail;
			}
			else {

				// The file holds one value per line in Shift_JIS, in the order set_origin_info
				// writes them; a missing or empty line gives an empty string, not the configured
				// default.
				StreamReader sr = new StreamReader(filename, Encoding.GetEncoding("Shift_JIS"));

				string line = null; //ファイルの続かない限りまで1行ずつ読み込む

				//送信者名前
				line = sr.ReadLine();
				if(line != null && line.Length > 0) {
					res[0] = line;
				}
				else {
					res[0] = "";
				}

				//送信者アドレス
				line = sr.ReadLine();
				if(line != null && line.Length > 0) {
					res[1] = line;
				}
				else {
					res[1] = "";
				}

				//返信先アドレス
				line = sr.ReadLine();
				if(line != null && line.Length > 0) {
					res[2] = line;
				}
				else {
					res[2] = "";
				}
				sr.Close();
			}
			return(res);
		}

		/// <summary>
		/// 配信元情報を設定するメソッドです。
		/// </summary>
		/// <param name="gname"></param>
		/// <param name="sname"></param>
		/// <param name="saddr"></param>
		/// <param name="raddr"></param>
		public static void set_origin_info(string gname,string sname,string saddr,string raddr)
		{
			string fname = DEF.DATA_DIR + "\\" + gname + ".EML";

			// File.OpenWrite opens without truncating, so the old file is deleted first; otherwise
			// shorter new values would leave bytes of the old content after them.
			FileInfo info = new FileInfo(fname);
		
			if(info.Exists) {
				info.Delete();
			}

			FileStream fs = System.IO.File.OpenWrite(fname);
			StreamWriter sr = new StreamWriter(fs,System.Text.Encoding.GetEncoding("Shift_JIS"));
			sr.BaseStream.Seek(0, System.IO.SeekOrigin.Begin);

			// A null argument writes an empty line, which get_origin_info reads back as an empty
			// string.
			sr.WriteLine(sname);
			sr.WriteLine(saddr);
			sr.WriteLine(raddr);
			sr.Close();
		}

		/// <summary>
		/// アドレスを&lt;&gt;からアドレス抽出するメソッドです。
		/// </summary>
		/// <param name="addr"></param>
		/// <param name="id"></param>
		/// <param name="domain"></param>
		public static void ParseEmail(string addr,out string id,out string domain)
		{

			// When both angle brackets exist the text between them is used, otherwise the whole
			// string; it is then split at the first '@' and both halves are trimmed.
			int start = addr.IndexOf('<') + 1;
			int end = addr.IndexOf('>');
			if(start == 0 || end == -1) {
				start = 0;
				end = addr.Length;
			}
			string tmp = addr.Substring(start,end - start);

			int pos;
			pos = tmp.IndexOf('@');
			if(pos != -1) {
				id = tmp.Substring(0,pos).Trim();
				domain = tmp.Substring(pos + 1).Trim();
				return;
			}
			// Input with no '@' yields null for both parts, which the import in WaitCreateDB tests
			// to skip the line.
			id = null;
			domain = null;
		}

		/// <summary>
		/// 一行のデータからアドレス・名前・メンバーIDを抽出するメソッドです。
		/// </summary>
		/// <param name="line"></param>
		/// <param name="id"></param>
		/// <param name="domain"></param>
		/// <param name="memberName"></param>
		/// <param name="memberID"></param>
		public static void ParseEmail(string line,out string id,out string domain,out string memberName,out string memberID)
		{
			char[] sep = {'\t',','};
			// Tabs and commas both separate fields: the first is the address, the second the
			// member name, the third the member ID, so a comma inside a name splits it further.
			string[] list = line.Split(sep);

			ParseEmail(list[0],out id,out domain);

			// A line with fewer fields throws IndexOutOfRangeException here, caught to give null
			// for the missing field.
			try {
				memberName = list[1];
			}
			catch (Exception) {
				memberName = null;
			}

			try {
				memberID = list[2];
			}
			catch (Exception) {
				memberID = null;
			}
		}

		/// <summary>
		/// HTMLの受信拒否コードに、拒否アドレスIDを書き込むメソッドです。
		/// </summary>
		/// <param name="data"></param>
		/// <param name="mailFrom"></param>
		/// <param name="IsOneToOne"></param>
		/// <param name="kind"></param>
		/// <returns></returns>
		public static string ParseDenyTag(string data,string mailFrom,int IsOneToOne,int kind)
		{
            // A null body is returned unchanged.
            if (data != null)
            {
                string denyTag = "";
                // When the flag is not 1 the placeholder is still replaced, with an empty string,
                // so it never stays in the text.
                if (ServerChecker.flgKyohi == 1)
                {
                    denyTag = GetDenyTag(IsOneToOne, mailFrom, kind);
                }
                return data.Replace("[[受信拒否タグ]]", denyTag);
            }
            else
                return data;
		}

		/// <summary>
		/// メールのパースを行うメソッドです。
		/// </summary>
		/// <param name="source"></param>
		/// <returns></returns>
		public static ArrayList EmailParser(String source)
		{
			ArrayList list = new ArrayList();

			int pos = 0;
			string token = source;
			string tmp;
			string domain;
			// Matching runs on a lowercased copy, so every returned address is lowercase and only
			// ASCII letters, digits and the listed symbols are accepted.
			token = token.ToLower();

			pos = token.IndexOf("@");
			while((pos = token.IndexOf("@")) >= 0 && token.Length > 3) {

				//@の前の記号を見ていく

				//@の前の文字列をテスト
				tmp = null;
				// Walks backward from the '@' collecting letters, digits, '.', '_' and '-',
				// stopping at the first other character.
				for(int i=pos-1;i>=0;i--) {
					char c = token[i];
					if(c == '.' || c == '_' || c == '-' || ('0' <= c && c <= '9') ||
						('a' <= c && c <= 'z')) {
						tmp = c + tmp;
					}
					else {
						break;
					}
				}
				// A local part that is empty or starts or ends with '-' is rejected, and the text
				// through this '@' is dropped before the next search.
				if(tmp == null || tmp.Length <= 0 || tmp.Substring(0,1) == "-" || tmp.Substring(tmp.Length - 1,1) == "-") {
					token = token.Remove(0,pos + 1);
					continue;
				}

				//@の後の文字列をテスト
				tmp += '@';
				// An '@' at the very end of the text has no domain and adds nothing.
				if(token.Length > pos + 1) {
					domain = "";
					for(int i=pos+1;i<token.Length;i++) {
						char c = token[i];
						if(c != '.' && c != '-' && 
							('0' > c || c > '9') &&
							('a' > c || c > 'z') ) {
							break;
						}
						domain += c;
					}

					// The domain must contain a dot and may not start or end with '.' or '-'; a
					// match followed directly by a sentence-ending period takes that period into
					// the domain and is rejected.
					if(domain.Length <= 0 || domain.Substring(0,1) == "." || domain.Substring(0,1) == "-" ||  
						domain.Substring(domain.Length - 1,1) == "." || domain.Substring(domain.Length - 1,1) == "-" || 
						domain.IndexOf(".") == -1) {
						token = token.Remove(0,pos + 1);
						continue;
					}
					tmp += domain;

					// Addresses are added in order of appearance and duplicates are kept.
					list.Add(tmp);
				}
				// Only text up to and including the '@' is removed, so scanning resumes after it;
				// the loop also ends once three or fewer characters remain.
				token = token.Remove(0,pos + 1);
			}
			return(list);
		}

		/// <summary>
		/// 定義ファイルからテーブルのレコード長を取得するメソッドです。
		/// </summary>
		/// <param name="tableName"></param>
		/// <returns></returns>
		private static int GetFdbLength(string tableName)
		{
			// Sums the length field of every 36-byte entry in the .INF, the layout GetFieldLength
			// reads, until a read past the end throws.
			FileStream fs = new FileStream(DEF.DATA_DIR + "\\" + tableName + ".INF",FileMode.Open);
			BinaryReader br = new BinaryReader(fs);

			bool flag = false;
			int len = 0;
			while(!flag) {
				try {

					byte[] fName = new byte[20];
					br.Read(fName,0,fName.Length);

					byte[] fType = new byte[10];
					br.Read(fType,0,fType.Length);

					br.ReadByte();
					br.ReadByte();
					len += br.ReadInt32();
				}
				catch (Exception e) {
					flag = true;
				}
			}
			fs.Close();
			// A .INF with no entries, or only zero lengths, falls back to Table.Length.
			if(len == 0)
				return(Table.Length);
			return(len);
		}

		/// <summary>
		/// 拒否タグを取得するメソッドです。
		/// </summary>
		/// <param name="IsOneToOne"></param>
		/// <param name="mailFrom"></param>
		/// <param name="kind"></param>
		/// <returns></returns>
		private static string GetDenyTag(int IsOneToOne,string mailFrom,int kind)
		{
			string denyTag = null;
			// A one-to-one send keeps the [[DENY_EMAIL]] placeholder in the recipient field,
			// otherwise that field is empty; kind 0 produces an HTML form and any other value a
			// plain link.
			if(IsOneToOne == 1) {
				if(kind == 0) {
					denyTag = "<form method=post action=\"http://svc.optout.example/ph.aspx\">\r\n" +
						"<input type=hidden name=\"pid\" value=\"[[CYDALOR_ID]]\">\r\n" + 
						"<input type=hidden name=\"frm\" value=\"[[MAIL_FROM]]\">\r\n" + 
						"<input type=hidden name=\"to\" value=\"[[DENY_EMAIL]]\">\r\n" + 
						"<input type=submit name=\"B1\" value=\"REMOVE\">\r\n" + 
						"</form>";
				}
				else {
					denyTag = "http://svc.optout.example/pt.aspx?pid=[[CYDALOR_ID]]&frm=[[MAIL_FROM]]&to=[[DENY_EMAIL]]";
				}
			}
			else {
				if(kind == 0) {
					denyTag = "<form method=post action=\"http://svc.optout.example/ph.aspx\">\r\n" +
						"<input type=hidden name=\"pid\" value=\"[[CYDALOR_ID]]\">\r\n" + 
						"<input type=hidden name=\"frm\" value=\"[[MAIL_FROM]]\">\r\n" + 
						"<input type=hidden name=\"to\" value=\"\">\r\n" + 
						"<input type=submit name=\"B1\" value=\"REMOVE\">\r\n" + 
						"</form>";
				}
				else {
					denyTag = "http://svc.optout.example/pt.aspx?pid=[[CYDALOR_ID]]&frm=[[MAIL_FROM]]&to=";
				}
			}
			
			// The sender and the lowercased product number from LicenseCheck are substituted here;
			// [[DENY_EMAIL]] is left in place by this method.
			denyTag = denyTag.Replace("[[MAIL_FROM]]",mailFrom);
			denyTag = denyTag.Replace("[[CYDALOR_ID]]",LicenseCheck.GetProductNo().ToLower());

			return(denyTag);
		}
	}
}
