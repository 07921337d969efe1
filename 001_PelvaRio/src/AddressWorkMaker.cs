/*
 * Scans every row of a FileDataSet and collects the rows a filter picks as Row objects. When
 * m_SmtpUse is 0 they are grouped by domain in a Hashtable; otherwise they go into one flat list.
 * The mode is read in the constructor and again for each row in Make, and only the matching
 * collection exists. Make also marks each picked row in the table by moving its Success value into
 * the tens. Afterwards TotalCount holds the number of picked rows instead of the table's row
 * count.
 */
using System;
using System.Collections;
using FileDatabase;
using SysLog;

namespace PelvaRio
{
	public class AddressWorkMaker
	{
		FileDataSet table;
		/// <summary>
		/// Only one of domains and address is created and the other stays null, so callers must
		/// read the one that matches the mode.
		/// </summary>
		Hashtable domains = null;  /* get for SmtpUse == 0 */
		private ArrayList address = null;
		/// <summary>
		/// Starts as the table's row count and bounds the loop in Make, then is overwritten with
		/// the picked count, or with 0 when reading fails.
		/// </summary>
		private int totalCount = -1;
		
		public AddressWorkMaker(FileDataSet tbl)
		{
			table = tbl;
			totalCount = tbl.RowCount;

			if(MainForm.pSys.m_config.m_SmtpUse == 0)
				domains = new Hashtable();
			else
				address = new ArrayList();
		}
		public Hashtable Domains {
			get { return domains; }
		}
		public ArrayList Address {
			get { return address; }
		}
		public int TotalCount {
			get { return totalCount; }
		}
		/*
		 * filter = 0x01: deny
		 *          0x02: success % 10 == 0
		 *          0x04: success % 10 == 1
		 *          0x08: check > 0
		 *          0x10: success % 10 == 2
		 */
		public void Make(int filter, bool testSend, string subGrp)
		{
			int i=0;

			try {
				table.Move(1);
				for(int rowno=1;rowno<=TotalCount;rowno++) {
					if(! table.Next()) break;
					Row row = new Row();

					row.Number = rowno;
					row.Check = table.GetRowCheck();
					row.ID = table.GetRowID();
					row.Domain = table.GetRowDomain();
					row.Success = table.GetRowSuccess();
					row.Deny = table.GetRowDeny();
					row.MemberName = table.GetRowMemberName();
					row.MemberID = table.GetRowMemberID();

					// The last digit of Success is the status tested below; C# % keeps the sign,
					// so -12 gives k = -2, which matches none of the k tests.
					int k = row.Success % 10;

					// A filter of 100 or more ignores the bit flags and testSend and keeps only
					// rows whose Success is already 10 or more in either direction.
					if(filter >= 100) {
						if(Math.Abs(row.Success) < 10) continue;
					}
					else if(! testSend) {
						bool f1 = ((filter&0x10) == 0x10 && k == 2 && row.Deny == 0);
						bool f2 = ((filter&0x08) == 0x08 && row.Check > 0 && row.Deny == 0);
						bool f3 = ((filter&0x04) == 0x04 && k == 1 && row.Deny == 0);
						bool f4 = ((filter&0x02) == 0x02 && k == 0 && row.Deny == 0);
						bool f5 = ((filter&0x01) == 0x01 && row.Deny > 0);
						// A row passes if any set bit matches; filter 0x06 with Success 21 and
						// Deny 0 gives k = 1, so f3 is true and the row is kept.
						if(! f1 && !f2 && !f3 && !f4 && !f5) continue;

						if(subGrp != null && subGrp != "") {
							string grp = "";
							// The row's groups are the text between a leading "[" and the first
							// "]"; "[a b]x" gives "a b", while "[]" leaves grp empty because
							// nBracket must be above 1.
							if(row.MemberName != null && row.MemberName != "" && row.MemberName.StartsWith("[")) {
								int nBracket = row.MemberName.IndexOf("]");
								if(nBracket > 1)
									grp = row.MemberName.Substring(1,nBracket-1);
							}
							int cnt = 0;
							string[] searchSubGrp = subGrp.Split(' ');
							for(int n=0;n<searchSubGrp.Length;n++) {
								string[] grps = grp.Split(' ');
								for(int m=0;m<grps.Length;m++) {
									if(searchSubGrp[n] == grps[m]) {
										cnt++;
										break;
									}
								}
							}
							// Every space-separated word of subGrp must be one of the row's group
							// words; subGrp "a c" against group "a b" gives cnt 1 of 2, so the row
							// is skipped.
							if(cnt < searchSubGrp.Length) continue;
						}
					}

					// A picked row gets 10 added away from zero so its sign is kept: 3 becomes 13,
					// -2 becomes -12 and 0 becomes 10; values already at 10 or more are left as
					// they are.
					if(Math.Abs(row.Success) < 10) {					
						int t = 1;
						if(row.Success < 0) t = -1;
						table.Update(rowno, "Success", (t*10) + row.Success);
					}

					if(MainForm.pSys.m_config.m_SmtpUse == 0) {
						ArrayList rows = null;
						if(domains[row.Domain] == null)
							domains[row.Domain] = rows = new ArrayList();
						else
							rows = (ArrayList)domains[row.Domain];
						rows.Add(row);
					}
					else
						address.Add(row);

					i++;
				}

				totalCount = i;

				SysLog.LOG.syslog("送信対象アドレス数 = {0}", totalCount);
			}
			catch(Exception e)
			{
				// A partial list is not sent: no row counts as picked.
				totalCount = 0;
				SysLog.LOG.syslog("送信対象アドレスの読み込みエラー : {0}", e.Message);
			}
		}
	}
}
