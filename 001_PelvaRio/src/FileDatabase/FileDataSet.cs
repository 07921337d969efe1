using System;
using System.Collections;

namespace FileDatabase
{
	public delegate void FileProgress();

	public class Table
	{
		public static int[] FieldLength = new int[7];
		public static int Length = 0;
	}

	public class FileDataSet
	{
		public static void CreateTable(string name) { throw new NotImplementedException(); }
		public void Connect(string name) { throw new NotImplementedException(); }
		public void Close() { throw new NotImplementedException(); }
		public int RowCount { get { throw new NotImplementedException(); } }
		public void Move(int row) { throw new NotImplementedException(); }
		public bool Next() { throw new NotImplementedException(); }
		public int GetRowCheck() { throw new NotImplementedException(); }
		public string GetRowID() { throw new NotImplementedException(); }
		public string GetRowDomain() { throw new NotImplementedException(); }
		public int GetRowSuccess() { throw new NotImplementedException(); }
		public int GetRowDeny() { throw new NotImplementedException(); }
		public string GetRowMemberName() { throw new NotImplementedException(); }
		public string GetRowMemberID() { throw new NotImplementedException(); }
		public int GetInteger(string field) { throw new NotImplementedException(); }
		public string GetString(string field) { throw new NotImplementedException(); }
		public void Update(int row, string field, object value) { throw new NotImplementedException(); }
		public void Update(int row, int column, object value) { throw new NotImplementedException(); }
		public void Insert(ArrayList list, FileProgress progress) { throw new NotImplementedException(); }
		public void Delete(ArrayList list) { throw new NotImplementedException(); }
	}
}
