/*
 * Migrates settings from the older single-file configuration into the current InfoSystem store.
 * Convert first calls Read, which parses CONFIG.INI under DEF.WORK_DIR into this object's public
 * fields and into two private lists of SMTP and POP3 entries. Convert then copies those values
 * into InfoSystem's config, SMTP, POP3, registration and miscellaneous records and passes each one
 * to the matching Put method. Read and Convert share the fields, so values stay on the instance
 * between calls, and Read changes nothing when the file is absent.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace PelvaRio
{
	/// <summary>
	/// 旧バージョンサポート
	/// </summary>
	public class LibOld
	{
		public bool		m_HostAuto;
		public string	m_HostName;
		public int		m_WaitTime;
		public bool		m_SlowSend;
		public int		m_SlowTime;

		// ノード[ SlowSend ]
		public int	m_JobCount1		= 10;				// 行操作DM
		/// <summary>
		/// Each of these counters defaults to 10, which stays in place whenever CONFIG.INI has no
		/// matching JOB_COUNT section; Convert then writes the 10 onward.
		/// </summary>
		public int	m_JobCount2		= 10;				// 行操作NE
		public int	m_JobCount3		= 10;				// 行操作RM

		public string	m_FromMail;
		public string	m_FromName;
		public string	m_RetnMail;
		public bool		m_RetnSame;
		public int		m_SmtpUse;

		public int			m_PopInterval;
		public bool			m_RegAddr;
		public bool			m_DelAddr;
		public bool			m_SndServer;
		public string		m_RegDoc;
		public string		m_DelDoc;

		public bool			m_RegName;
		public bool			m_RegId;				// DBＩＤ追加
		public bool			m_RegId1;				// DBＩＤ追加
		public bool			m_RegId2;				// DBＩＤ追加
		public bool			m_RegId3;				// DBＩＤ追加
		/// <summary>
		/// Read replaces this default of 4 only when a REG_IDLEN section supplies a line.
		/// </summary>
		public int			m_RegIdLen		= 4;	// DBＩＤ追加

		public bool			m_PassUse;
		public string		m_Password;

		public bool			m_StartIcon;
		public string		m_SyomeiDoc;

		/// <summary>
		/// Runs Read and maps its results into five InfoSystem records. If CONFIG.INI is missing,
		/// Read returns early and the records are filled from whatever the fields already hold,
		/// such as the defaults above.
		/// </summary>
		public void Convert()
		{
			this.Read();

			// [ Config ]
			InfoSystem.myConfig mConfig = new InfoSystem.myConfig();
			
			mConfig.m_FromMail		= this.m_FromMail;
			mConfig.m_FromName		= this.m_FromName;
			mConfig.m_HostAuto		= this.m_HostAuto;
			mConfig.m_HostName		= this.m_HostName;
			mConfig.m_JobCount1		= this.m_JobCount1;
			mConfig.m_JobCount2		= this.m_JobCount2;
			mConfig.m_JobCount3		= this.m_JobCount3;
			mConfig.m_RetnMail		= this.m_RetnMail;
			mConfig.m_RetnSame		= this.m_RetnSame;
			mConfig.m_SlowSend		= this.m_SlowSend;
			mConfig.m_SlowTime		= this.m_SlowTime;
			mConfig.m_SmtpUse		= this.m_SmtpUse;
			// The version field is set to a fixed string, not to anything read from the file.
			mConfig.m_Version		= "3.3.6";
			mConfig.m_WaitTime		= this.m_WaitTime;

			// [ Smtp ]
			InfoSystem.mySmtp mSmtp = new InfoSystem.mySmtp();
			
			// The array length equals the number of [SMTP] lines that parsed without error, so an
			// empty or missing section gives a zero-length array rather than null.
			mSmtp.m_SmtpCount		= this.arr_smtp.Count;
			mSmtp.m_smtp_list		= new InfoSystem.SmtpList[ mSmtp.m_SmtpCount ];

			for( int i = 0; i < mSmtp.m_SmtpCount; i++ )
			{
				// The ArrayList holds each struct boxed, so it is cast back by type; Read adds
				// only LibOld.mySmtp values to this list.
				LibOld.mySmtp lSmtp		= (LibOld.mySmtp)this.arr_smtp[ i ];

				mSmtp.m_smtp_list[ i ].m_server		= lSmtp.m_server;
				mSmtp.m_smtp_list[ i ].m_from		= lSmtp.m_from;
				mSmtp.m_smtp_list[ i ].m_auth		= lSmtp.m_auth;
				mSmtp.m_smtp_list[ i ].m_user		= lSmtp.m_user;
				mSmtp.m_smtp_list[ i ].m_pass		= lSmtp.m_pass;
				mSmtp.m_smtp_list[ i ].m_success	= lSmtp.m_success;
				mSmtp.m_smtp_list[ i ].m_port		= lSmtp.m_port;
				mSmtp.m_smtp_list[ i ].m_popflg		= lSmtp.m_popflg;
				mSmtp.m_smtp_list[ i ].m_popsvr		= lSmtp.m_popsvr;
				mSmtp.m_smtp_list[ i ].m_popid		= lSmtp.m_popid;
				mSmtp.m_smtp_list[ i ].m_poppw		= lSmtp.m_poppw;
				mSmtp.m_smtp_list[ i ].m_muko		= lSmtp.m_muko;
			}

			// [ Pop3 ]
			InfoSystem.myPop3 mPop3 = new InfoSystem.myPop3();
			
			mPop3.m_PopInterval		= this.m_PopInterval;
			mPop3.m_RegAddr			= this.m_RegAddr;
			mPop3.m_DelAddr			= this.m_DelAddr;
			mPop3.m_SndServer		= this.m_SndServer;
			mPop3.m_PopCount		= this.arr_pop3.Count;
			mPop3.m_pop3_list		= new InfoSystem.Pop3List[ mPop3.m_PopCount ];

			for( int i = 0; i < mPop3.m_PopCount; i++ )
			{
				LibOld.myPop3 lPop3			= (LibOld.myPop3)this.arr_pop3[ i ];

				mPop3.m_pop3_list[ i ].m_server		= lPop3.m_server;
				mPop3.m_pop3_list[ i ].m_user		= lPop3.m_user;
				mPop3.m_pop3_list[ i ].m_pass		= lPop3.m_pass;
				mPop3.m_pop3_list[ i ].m_group		= lPop3.m_group;
				mPop3.m_pop3_list[ i ].m_kind		= lPop3.m_kind;
				mPop3.m_pop3_list[ i ].m_secadr		= lPop3.m_secadr;
				mPop3.m_pop3_list[ i ].m_secadr2	= lPop3.m_secadr2;
			}
			
			// [ Regist ]
			InfoSystem.myRegist mRegist = new InfoSystem.myRegist();
			
			mRegist.m_DelDoc		= this.m_DelDoc;
			mRegist.m_RegDoc		= this.m_RegDoc;
			mRegist.m_RegId			= this.m_RegId;
			// The three REG_ID1..3 flags collapse into a single kind number here; regid_kind sets
			// the precedence.
			mRegist.m_RegIdKind		= regid_kind();
			mRegist.m_RegIdLen		= this.m_RegIdLen;
			mRegist.m_RegName		= this.m_RegName;
			// Read has no section for these two titles, so both are set to fixed text.
			mRegist.m_DelTitle		= "削除されました";
			mRegist.m_RegTitle		= "登録されました";

			// [ Etc ]
			InfoSystem.myEtc mEtc = new InfoSystem.myEtc();
			
			mEtc.m_PassUse			= this.m_PassUse;
			mEtc.m_Password			= this.m_Password;
			mEtc.m_StartIcon		= this.m_StartIcon;

			// The five Put calls run in this order on one InfoSystem instance.
			InfoSystem sys = new InfoSystem();
			
			sys.PutConfig( mConfig );
			sys.PutSmtp( mSmtp );
			sys.PutPop3( mPop3 );
			sys.PutRegist( mRegist );
			sys.PutEtc( mEtc );


		}//public void Convert()
		
		/// <summary>
		/// Turns the three flags into one number with fixed precedence: 1 beats 2, 2 beats 3, and 0
		/// means none is set. For example, m_RegId1 false, m_RegId2 true and m_RegId3 true returns
		/// 2.
		/// </summary>
		private int regid_kind()
		{
				if( this.m_RegId1 )	return 1;
				if( this.m_RegId2 )	return 2;
				if( this.m_RegId3 )	return 3;
				return 0;
		}
		
		/// <summary>
		/// INI読込
		/// </summary>
		public void Read()
		{
			// Parses CONFIG.INI line by line. A header line sets the current section, and each
			// following data line is applied to that section's field until the next header.
			// Single-value sections keep the last line seen, document sections join their lines
			// with CRLF, and SMTP and POP3 lines each add one list entry.
			string section = null;
            string path = null;
			string s = null;

			// 設定ファイル取得
			path = DEF.WORK_DIR + "\\" + "CONFIG.INI";

			FileInfo info = new FileInfo(path);
			// Because this return comes before the clears below, a missing file keeps every value
			// from any earlier Read.
			if(!info.Exists) return;

			this.arr_pop3.Clear();
			this.arr_smtp.Clear();

			// The three document sections append, so they must start from null; without this reset
			// a second Read would add the file's text onto the text from the first.
			this.m_RegDoc = null;
			this.m_DelDoc = null;
			this.m_SyomeiDoc = null;

            StreamReader reader = new StreamReader(path, Encoding.GetEncoding("UTF-8"));

            while (reader.Peek() != -1)
            {	//１行取り出し
				s = reader.ReadLine();
				// Empty lines are skipped before indexing.
				if( s == null || s.Length == 0 ) continue;
							
				// A line starting with "[[", or a lone "[", is treated as data, not as a section header.
				if( s.Length > 1 && s.Substring(0, 1) == "[" && s.Substring(1, 1) != "[" )
				{
					//項目取り出し
					section = s.Trim();
				}
				else
				{
					//データ取り出し
					// コメント除去
					int pos = s.IndexOf("//");
					// Everything from the first // onward is removed, including inside REG_DOC,
					// DEL_DOC and SYOMEI_DOC text. Only lines that contain // are trimmed, so a
					// value such as True followed by spaces and no comment stays untrimmed and
					// reads as false.
					if(pos > -1)
					{
						s = s.Substring(0, pos).Trim();
					}

					//[ START_ICON ]
					if(section == "[START_ICON]")
					{
						// Boolean sections accept exactly the text True; any other text, including
						// lower-case true, gives false.
						this.m_StartIcon = s == "True" ? true : false;
					}
					
					//[ SYOMEI_DOC ]
					if(section == "[SYOMEI_DOC]")
					{
						// The first line sets the document and each later line is appended after a
						// CRLF, so lines A and B give A, CRLF, B. Empty lines were skipped above,
						// so blank lines inside a document are lost.
						if(!(this.m_SyomeiDoc == null))
						{
							this.m_SyomeiDoc = this.m_SyomeiDoc + "\r\n" + s;
						}
						else
						{
							this.m_SyomeiDoc = s;
						}
					}
					
					//[ PASS_USE ]
					if(section == "[PASS_USE]")
					{
						this.m_PassUse = s == "True" ? true : false;
					}
					
					//[ PASSWORD ]
					if(section == "[PASSWORD]")
					{
						this.m_Password = s;
					}
					
					//[ HOST_AUTO ]
					if(section == "[HOST_AUTO]")
					{
						this.m_HostAuto = s == "True" ? true : false;
					}

					//[ HOST_NAME ]
					if(section == "[HOST_NAME]")
					{
						this.m_HostName = s;
					}

					//[ WAIT_TIME ]
					if(section == "[WAIT_TIME]")
					{
						// LIB.ToInt is used for every number read from the section.
						this.m_WaitTime = LIB.ToInt(s);
					}
					
					//[ SLOW_SEND ]
					if(section == "[SLOW_SEND]")
					{
						this.m_SlowSend = s == "True" ? true : false;
					}
					
					//[ SLOW_TIME ]
					if(section == "[SLOW_TIME]")
					{
						this.m_SlowTime = LIB.ToInt(s);
					}

					// 行操作 DM
					if(section == "[JOB_COUNT1]")
					{
						this.m_JobCount1 = LIB.ToInt(s);
					}
					
					// 行操作 NE
					if(section == "[JOB_COUNT2]")
					{
						this.m_JobCount2 = LIB.ToInt(s);
					}

					// 行操作 RM
					if(section == "[JOB_COUNT3]")
					{
						this.m_JobCount3 = LIB.ToInt(s);
					}

					//[ FROM_MAIL ]
					if(section == "[FROM_MAIL]")
					{
						this.m_FromMail = s;
					}
					
					//[ FROM_NAME ]
					if(section == "[FROM_NAME]")
					{
						this.m_FromName = s;
					}

					//[ RETN_MAIL ]
					if(section == "[RETN_MAIL]")
					{
						this.m_RetnMail = s;
					}
					
					//[ RETN_SAME ]
					if(section == "[RETN_SAME]")
					{
						this.m_RetnSame = s == "True" ? true : false;
					}

					//[ SMTP_USE ]
					if(section == "[SMTP_USE]")
					{
						this.m_SmtpUse = LIB.ToInt(s);
					}
										
					//[ SMTP ]
					if(section == "[SMTP]")
					{
						try
						{
							// An entry needs twelve comma-separated fields. A shorter line throws
							// on indexing, the catch drops it, and no entry is added. Fields are
							// not trimmed, so any spaces after commas stay in the values.
							string[] wk = s.Split(new char[] {','});

							LibOld.mySmtp smtp = new LibOld.mySmtp ();
							smtp.m_server	= wk[0];
							smtp.m_from		= wk[1];
							smtp.m_auth		= (wk[2] == "True" ? true : false);
							smtp.m_user		= wk[3];
							smtp.m_pass		= wk[4];
							smtp.m_success	= LIB.ToInt(wk[5]);
							smtp.m_port		= LIB.ToInt(wk[6]);
							smtp.m_popflg	= (wk[7] == "True" ? true : false);
							smtp.m_popsvr	= wk[8];
							smtp.m_popid	= wk[9];
							smtp.m_poppw	= wk[10];
							smtp.m_muko		= (wk[11] == "True" ? true : false);

							arr_smtp.Add( smtp );
							
						}
						catch(Exception)
						{
						}
					}//if(section == "[SMTP]")

					//[ POP3 ]
					if(section == "[POP3]")
					{
						try
						{
							// The same scheme with seven fields: server, user, password, group, a
							// numeric kind and two more text fields. A line with fewer fields is
							// dropped by the catch.
							string[] wk = s.Split(new char[] {','});

							LibOld.myPop3 pop = new LibOld.myPop3 ();
							pop.m_server	= wk[0];
							pop.m_user		= wk[1];
							pop.m_pass		= wk[2];
							pop.m_group		= wk[3];
							pop.m_kind		= LIB.ToInt(wk[4]);
							pop.m_secadr	= wk[5];
							pop.m_secadr2	= wk[6];

							arr_pop3.Add( pop );
						}
						catch(Exception)
						{
						}

					}//if(section == "[POP3]")
					
					//[ POP_INTERVAL ]
					if(section == "[POP_INTERVAL]")
					{
						this.m_PopInterval = LIB.ToInt(s);
					}
					
					//[ REG_ADDR ]
					if(section == "[REG_ADDR]")
					{
						this.m_RegAddr = s == "True" ? true : false;
					}
					
					//[ DEL_ADDR ]
					if(section == "[DEL_ADDR]")
					{
						this.m_DelAddr = s == "True" ? true : false;
					}
					
					//[ SND_SERVER ]
					if(section == "[SND_SERVER]")
					{
						this.m_SndServer = s == "True" ? true : false;
					}	
					
					//[ REG_DOC ]
					if(section == "[REG_DOC]")
					{
						if(!(this.m_RegDoc == null))
						{
							this.m_RegDoc = this.m_RegDoc + "\r\n" + s;
						}
						else
						{
							this.m_RegDoc = s;
						}
					}
					
					//[ DEL_DOC ]
					if(section == "[DEL_DOC]")
					{
						if(!(this.m_DelDoc == null))
						{
							this.m_DelDoc = this.m_DelDoc + "\r\n" + s;
						}
						else
						{
							this.m_DelDoc = s;
						}
					}					

					//[ REG_NAME ]
					if(section == "[REG_NAME]")
					{
						this.m_RegName = s == "True" ? true : false;
					}

					//[ REG_ID ]
					if(section == "[REG_ID]")
					{
						this.m_RegId = s == "True" ? true : false;
					}

					//[ REG_ID1 ]
					if(section == "[REG_ID1]")
					{
						this.m_RegId1 = s == "True" ? true : false;
					}

					//[ REG_ID2 ]
					if(section == "[REG_ID2]")
					{
						this.m_RegId2 = s == "True" ? true : false;
					}

					//[ REG_ID3 ]
					if(section == "[REG_ID3]")
					{
						this.m_RegId3 = s == "True" ? true : false;
					}

					//[ REG_IDLEN ]
					if(section == "[REG_IDLEN]")
					{
						this.m_RegIdLen = LIB.ToInt(s);
					}

				}//if( s.Length > 1 && s.Substring(0, 1) == "[" && s.Substring(1, 1) != "[" )
			}//while (reader.Peek() != -1)

            reader.Close();
            reader.Dispose();
		}//public void Read()
		
		#region >>構造体<<

		/// <summary>
		/// Read fills these lists and Convert consumes them; each holds boxed structs of the
		/// matching private type below, in file order.
		/// </summary>
		private System.Collections.ArrayList arr_pop3 = new System.Collections.ArrayList();
		private System.Collections.ArrayList arr_smtp = new System.Collections.ArrayList();
		
		private struct myPop3
		{
			public string m_server;
			public string m_user;
			public string m_pass;
			public string m_group;
			public int m_kind;
			public string m_secadr;
			public string m_secadr2;
		}
	
		private struct mySmtp
		{
			public string m_server;
			public string m_from;
			public bool m_auth;
			public string m_user;
			public string m_pass;
			public int m_success;
			public int m_port;
			public bool m_popflg;
			public string m_popsvr;
			public string m_popid;
			public string m_poppw;
			public bool m_muko;
		}

		#endregion (構造体)

	}
}
