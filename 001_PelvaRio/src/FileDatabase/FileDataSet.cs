/*
 * Stores an address book as two files. The .INF file holds 36-byte field entries: a 20-byte ASCII
 * name, a 10-byte type, a 2-byte zero and a 4-byte length. The .FDB file holds fixed-length
 * records that are read and written at computed byte offsets. CreateTable writes the entries from
 * Table, and Connect reads them back, works out each field's offset and the record length, and
 * opens the data file for shared read and write. After Connect, Move and Next load one record for
 * the getters to decode, while Update, Insert and Delete write straight to the file under a lock
 * on the instance.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using PelvaRio;

namespace FileDatabase
{
	/// <summary>
	/// 1行登録するたびに呼ばれる進捗通知です。
	/// </summary>
	public delegate void FileProgress();

	/// <summary>
	/// アドレス帳テーブルの定義です。
	/// </summary>
	public class Table
	{
		// フィールド名・型 (順番はレコードの並び)
		public static string[] FieldName = { "Checked", "ID", "Domain", "Success", "Deny", "Name", "MemberID" };
		public static string[] FieldType = { "INTEGER", "STRING", "STRING", "INTEGER", "INTEGER", "STRING", "STRING" };
		// フィールド長 (バイト)。LibGui.SetFieldLength が 1, 2, 5, 6 を変更します。
		public static int[] FieldLength = { 4, 64, 64, 4, 4, 64, 64 };

		/// <summary>
		/// レコード長 (定義ファイルに長さが無い時に使います)
		/// </summary>
		public static int Length {
			get {
				// With the default lengths this sums 4+64+64+4+4+64+64, which is 268 bytes.
				int len = 0;
				foreach(int l in FieldLength) len += l;
				return len;
			}
		}
	}

	/// <summary>
	/// アドレス帳ファイルです。DATA_DIR\名前.INF にフィールド定義 (1フィールド36バイト)、
	/// DATA_DIR\名前.FDB に固定長レコードを持ちます。行番号は1からです。
	/// </summary>
	public class FileDataSet
	{
		/// <summary>
		/// Strings are stored as Shift_JIS bytes, so a field length counts bytes, not characters.
		/// </summary>
		private static Encoding enc = Encoding.GetEncoding("Shift_JIS");

		private FileStream fs = null;
		private string[] names;
		private string[] types;
		private int[] lengths;
		private int[] offsets;
		private int recLen;
		private int cursor = 1;			// 次に Next で読む行
		private byte[] record;			// Next で読んだ行

		/// <summary>
		/// 空のアドレス帳を作成します。同名のものは作り直します。
		/// </summary>
		public static void CreateTable(string name)
		{
			// File.Create truncates an existing .INF, so reusing a name wipes its field entries,
			// and the .FDB below loses its records.
			using(BinaryWriter bw = new BinaryWriter(File.Create(DEF.DATA_DIR + "\\" + name + ".INF"))) {
				for(int i = 0; i < Table.FieldName.Length; i++) {
					bw.Write(Pad(Encoding.ASCII.GetBytes(Table.FieldName[i]), 20));
					bw.Write(Pad(Encoding.ASCII.GetBytes(Table.FieldType[i]), 10));
					// This two-byte zero sits between type and length; Connect reads it and
					// discards it.
					bw.Write((short)0);
					bw.Write(Table.FieldLength[i]);
				}
			}
			File.Create(DEF.DATA_DIR + "\\" + name + ".FDB").Close();
		}

		private static byte[] Pad(byte[] data, int len)
		{
			byte[] res = new byte[len];
			// At most len bytes are copied, so shorter data is left zero-padded and longer data is
			// cut.
			Array.Copy(data, res, Math.Min(data.Length, len));
			return res;
		}

		public void Connect(string name)
		{
			// フィールド定義の読込
			ArrayList n = new ArrayList(), t = new ArrayList(), l = new ArrayList();
			using(BinaryReader br = new BinaryReader(File.OpenRead(DEF.DATA_DIR + "\\" + name + ".INF"))) {
				// Only whole 36-byte entries are read; a trailing partial entry is ignored.
				while(br.BaseStream.Position + 36 <= br.BaseStream.Length) {
					n.Add(Encoding.ASCII.GetString(br.ReadBytes(20)).TrimEnd('\0'));
					t.Add(Encoding.ASCII.GetString(br.ReadBytes(10)).TrimEnd('\0'));
					br.ReadInt16();
					l.Add(br.ReadInt32());
				}
			}
			names = (string[])n.ToArray(typeof(string));
			types = (string[])t.ToArray(typeof(string));
			lengths = (int[])l.ToArray(typeof(int));
			offsets = new int[lengths.Length];
			recLen = 0;
			for(int i = 0; i < lengths.Length; i++) {
				// With the default lengths the offsets come out as 0, 4, 68, 132, 136, 140 and
				// 204, and recLen as 268.
				offsets[i] = recLen;
				recLen += lengths[i];
			}
			// The main window and a send may have the same book open at once.
			fs = new FileStream(DEF.DATA_DIR + "\\" + name + ".FDB", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
			cursor = 1;
		}

		public void Close()
		{
			if(fs != null) fs.Close();
			fs = null;
		}

		public int RowCount {
			get {
				lock(this) {
					// Integer division ignores a trailing partial record. fs is null before
					// Connect and after Close.
					return (int)(fs.Length / recLen);
				}
			}
		}

		/// <summary>
		/// 次の Next で row 行目を読むようにします。
		/// </summary>
		public void Move(int row)
		{
			cursor = row;
		}

		public bool Next()
		{
			lock(this) {
				// RowCount takes the same lock again, which is allowed because Monitor locks are
				// reentrant.
				if(cursor < 1 || cursor > RowCount) return false;
				byte[] buf = new byte[recLen];
				fs.Seek((long)(cursor - 1) * recLen, SeekOrigin.Begin);
				fs.Read(buf, 0, recLen);
				record = buf;
				// Advancing the cursor lets repeated Next calls walk the rows in order until one
				// returns false past the last row.
				cursor++;
				return true;
			}
		}

		public int GetRowCheck()		{ return GetInteger(0); }
		public string GetRowID()		{ return GetString(1); }
		public string GetRowDomain()	{ return GetString(2); }
		public int GetRowSuccess()		{ return GetInteger(3); }
		public int GetRowDeny()			{ return GetInteger(4); }
		public string GetRowMemberName(){ return GetString(5); }
		public string GetRowMemberID()	{ return GetString(6); }

		public int GetInteger(string field)
		{
			return GetInteger(Index(field));
		}

		public string GetString(string field)
		{
			return GetString(Index(field));
		}

		private int Index(string field)
		{
			int i = Array.IndexOf(names, field);
			if(i < 0) throw new ArgumentException("フィールドがありません : " + field);
			return i;
		}

		private int GetInteger(int i)
		{
			// Decodes the record loaded by the most recent successful Next.
			return BitConverter.ToInt32(record, offsets[i]);
		}

		private string GetString(int i)
		{
			// TrimEnd drops the zero padding that Pad added on write.
			return enc.GetString(record, offsets[i], lengths[i]).TrimEnd('\0');
		}

		public void Update(int row, string field, object value)
		{
			// Index is zero-based while Update's column is one-based, hence the +1.
			Update(row, Index(field) + 1, value);
		}

		/// <summary>
		/// row 行目の column 番目 (1から) のフィールドを書き換えます。読込位置は変わりません。
		/// </summary>
		public void Update(int row, int column, object value)
		{
			int i = column - 1;
			lock(this) {
				// Seeks straight to the field's bytes, so only that field is written and cursor is
				// untouched.
				fs.Seek((long)(row - 1) * recLen + offsets[i], SeekOrigin.Begin);
				fs.Write(ToBytes(i, value), 0, lengths[i]);
				fs.Flush();
			}
		}

		private byte[] ToBytes(int i, object value)
		{
			// An integer field takes the 4 bytes of the Int32, padded or cut to the field length.
			if(types[i] == "INTEGER") return Pad(BitConverter.GetBytes(Convert.ToInt32(value)), lengths[i]);
			// A text longer than the field is cut at a whole character.
			string s = value == null ? "" : value.ToString();
			while(enc.GetByteCount(s) > lengths[i]) s = s.Substring(0, s.Length - 1);
			// For example, in a 4-byte field, three 2-byte Shift_JIS characters are trimmed to two
			// before padding.
			return Pad(enc.GetBytes(s), lengths[i]);
		}

		/// <summary>
		/// 行 (フィールド順の object[]) を末尾に追加します。1行ごとに progress を呼びます。
		/// </summary>
		public void Insert(ArrayList list, FileProgress progress)
		{
			foreach(object[] data in list) {
				byte[] buf = new byte[recLen];
				for(int i = 0; i < lengths.Length; i++) {
					// The row is built before locking, so the lock covers only the append. data
					// needs one value per field, in field order.
					ToBytes(i, data[i]).CopyTo(buf, offsets[i]);
				}
				lock(this) {
					// Seeks to the end for each row because other methods move the shared stream
					// position.
					fs.Seek(0, SeekOrigin.End);
					fs.Write(buf, 0, recLen);
					fs.Flush();
				}
				if(progress != null) progress();
			}
		}

		/// <summary>
		/// 行を削除します。list は {先頭行, 行数} の int[] です。
		/// </summary>
		public void Delete(ArrayList list)
		{
			lock(this) {
				int rows = RowCount;
				// Indexed by one-based row number, so slot 0 is unused.
				bool[] del = new bool[rows + 1];
				foreach(int[] range in list) {
					// For example, {3, 2} marks rows 3 and 4. A range past the last row stops at
					// rows, and overlapping ranges simply mark a row twice.
					for(int r = range[0]; r < range[0] + range[1] && r <= rows; r++) del[r] = true;
				}
				// Rows that stay are moved up in place, so other open handles see the change.
				byte[] buf = new byte[recLen];
				int dest = 1;
				for(int r = 1; r <= rows; r++) {
					if(del[r]) continue;
					if(dest != r) {
						fs.Seek((long)(r - 1) * recLen, SeekOrigin.Begin);
						fs.Read(buf, 0, recLen);
						fs.Seek((long)(dest - 1) * recLen, SeekOrigin.Begin);
						fs.Write(buf, 0, recLen);
					}
					dest++;
				}
				// For example, 5 rows with rows 3 and 4 deleted leave dest at 4, so the file is
				// cut to 3 records.
				fs.SetLength((long)(dest - 1) * recLen);
				fs.Flush();
			}
		}
	}
}
