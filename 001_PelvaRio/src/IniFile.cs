using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PelvaRio
{
	/// <summary>
	/// INIファイルの読み書きです。Windows の Private Profile API と同じ意味を、マネージコードで持ちます。
	/// </summary>
	public class IniFile
	{
		public static uint GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, uint size, string file)
		{
			string val = Find(ReadLines(file), section, key);
			if(val == null) val = def == null ? "" : def;
			// As in Windows, the value is cut to the buffer size less the terminator.
			if(size > 0 && val.Length > size - 1) val = val.Substring(0, (int)size - 1);
			retVal.Length = 0;
			retVal.Append(val);
			return (uint)val.Length;
		}

		public static uint GetPrivateProfileInt(string section, string key, int def, string file)
		{
			string val = Find(ReadLines(file), section, key);
			if(val == null) return (uint)def;
			// Leading digits only, as Windows reads them; a value without any gives 0.
			int i = 0, n = 0, sign = 1;
			if(val.StartsWith("-")) { sign = -1; i = 1; }
			for(; i < val.Length && char.IsDigit(val[i]); i++) n = n * 10 + (val[i] - '0');
			return (uint)(sign * n);
		}

		/// <summary>
		/// Writes one key, keeping every other section and key. A null value deletes the key.
		/// </summary>
		public static bool WritePrivateProfileString(string section, string key, string val, string file)
		{
			List<string> lines = ReadLines(file);
			int sec = -1, end = lines.Count, pos = -1;
			for(int i = 0; i < lines.Count; i++) {
				string t = lines[i].Trim();
				if(t.StartsWith("[")) {
					if(sec >= 0) { end = i; break; }
					if(string.Compare(t, "[" + section + "]", true) == 0) sec = i;
				} else if(sec >= 0 && KeyOf(t) != null && string.Compare(KeyOf(t), key, true) == 0) {
					pos = i;
				}
			}
			string line = key + "=" + val;
			if(sec < 0) {
				if(val == null) return true;
				lines.Add("[" + section + "]");
				lines.Add(line);
			} else if(pos >= 0) {
				if(val == null) lines.RemoveAt(pos);
				else lines[pos] = line;
			} else if(val != null) {
				// Before any blank lines that close the section.
				while(end > sec + 1 && lines[end - 1].Trim().Length == 0) end--;
				lines.Insert(end, line);
			}
			File.WriteAllLines(file, lines.ToArray(), Encoding.Default);
			return true;
		}

		private static List<string> ReadLines(string file)
		{
			if(!File.Exists(file)) return new List<string>();
			return new List<string>(File.ReadAllLines(file, Encoding.Default));
		}

		private static string KeyOf(string line)
		{
			int eq = line.IndexOf('=');
			return eq < 0 ? null : line.Substring(0, eq).Trim();
		}

		private static string Find(List<string> lines, string section, string key)
		{
			bool inSec = false;
			foreach(string l in lines) {
				string t = l.Trim();
				if(t.StartsWith("[")) {
					inSec = string.Compare(t, "[" + section + "]", true) == 0;
				} else if(inSec && KeyOf(t) != null && string.Compare(KeyOf(t), key, true) == 0) {
					return t.Substring(t.IndexOf('=') + 1).Trim();
				}
			}
			return null;
		}
	}
}
