/*
 * Reads and writes the program's settings in System.INI under DEF.WORK_DIR through IniFile's
 * profile-string calls, with one INI section per settings struct. Each Get method builds a fresh
 * struct from its section, and each Put method writes a struct back key by key. LoadData runs the
 * five getters and stores their results in the public fields. The Put methods never touch those
 * fields, so a caller that saves changes must assign the fields itself or call LoadData again. The
 * SMTP and POP3 sections hold lists whose count key decides how many numbered entries are read and
 * written.
 */
using System.Windows.Forms;
using System.Text;
using System.Web;

namespace PelvaRio
{
	public class InfoSystem
	{
	    /// <summary>
	    /// Holds the CONFIG section; its bool fields are stored in the file as "1" or "0", and any
	    /// nonzero integer is read back as true.
	    /// </summary>
	    public struct myConfig
	    {
            public string  m_Version;
            public bool    m_HostAuto;
            public string  m_HostName;
            public int     m_WaitTime;
            public bool    m_SlowSend;
            public int     m_SlowTime;
            public int     m_JobCount1;
            public int     m_JobCount2;
            public int     m_JobCount3;
            public string  m_FromMail;
            public string  m_FromName;
            public string  m_RetnMail;
            public bool    m_RetnSame;
            public int     m_SmtpUse;
	    }
	    /// <summary>
	    /// m_SmtpCount mirrors SMTP_COUNT. GetSmtp sizes m_smtp_list to it, and PutSmtp writes that
	    /// many entries, so when saving the array must hold at least m_SmtpCount elements.
	    /// </summary>
	    public struct mySmtp
	    {
	        public int     m_SmtpCount;
	        public SmtpList[] m_smtp_list;	
	    }
        /// <summary>
        /// Holds one SMTP entry, kept under the keys SVER, FROM, AUTH, USER, PASS, SUCC, PORT,
        /// POPFLG, POPSV, POPID, POPPW and MUKO, each followed by the entry's three-digit index.
        /// </summary>
        public struct SmtpList										//------ Smtp情報
        {
            public string m_server;
            public string m_from;
            public bool   m_auth;
            public string m_user;
            public string m_pass;
            public int    m_success;
            public int    m_port;
            public bool   m_popflg;
            public string m_popsvr;
            public string m_popid;
            public string m_poppw;
            public bool   m_muko;
        }
	    /// <summary>
	    /// m_PopCount mirrors POP_COUNT and plays the same role for m_pop3_list that m_SmtpCount
	    /// plays for the SMTP list.
	    /// </summary>
	    public struct myPop3
	    {
            public int    m_PopCount;
            public int    m_PopInterval;
            public bool    m_RegAddr;
            public bool    m_DelAddr;
            public bool    m_SndServer;
	        public Pop3List[] m_pop3_list;	
	    }
        /// <summary>
        /// Holds one POP3 entry, kept under the keys SVER, USER, PASS, GROUP, KIND, SADR1 and
        /// SADR2, each followed by the entry's three-digit index.
        /// </summary>
        public struct Pop3List										//------ Pop3情報
        {
            public string m_server;
            public string m_user;
            public string m_pass;
            public string m_group;
            public int    m_kind;
            public string m_secadr;
            public string m_secadr2;
        }
	    /// <summary>
	    /// Holds the ETC section, stored under the keys PASS_USE, PASSWORD, START_ICON and SYOMEI.
	    /// </summary>
	    public struct myEtc
	    {
	        public bool    m_PassUse;
	        public string  m_Password;
	        public bool    m_StartIcon;
	        public string  m_SyomeiFile;
	    }
        /// <summary>
        /// Holds the REGIST section, stored under the keys REG_NAME, REG_ID, ID_KIND, ID_LEN,
        /// REG_TITLE, DEL_TITLE, REG_DOC and DEL_DOC.
        /// </summary>
        public struct myRegist
        {
            public bool    m_RegName;
            public bool    m_RegId;
            public int     m_RegIdKind;
            public int     m_RegIdLen;
            public string  m_RegTitle;
            public string  m_DelTitle;
            public string  m_RegDoc;
            public string  m_DelDoc;
        }
		/// <summary>
		/// These fields are filled by LoadData, and changing them alters nothing on disk until the
		/// struct is passed to the matching Put method.
		/// </summary>
		public myConfig m_config;                               //========== 基本情報
		public mySmtp   m_smtp;                                 //========== Smtp情報
		public myPop3   m_pop3;                                 //========== Pop3情報
		public myRegist m_regist;                               //========== 登録情報
		public myEtc    m_etc;                                  //========== その他情報
		
		/// <summary>
		/// Built from DEF.WORK_DIR when the object is created, and used as the file path by every
		/// getter and setter.
		/// </summary>
		private string fname = DEF.WORK_DIR + "\\System.INI";

        //==========================================================================
        //   情報取得
        //==========================================================================
        public void LoadData()
        {
            // Each getter reads only its own section, so the order of these calls does not change
            // the results.
            m_config = GetConfig();
            m_smtp   = GetSmtp();
            m_pop3   = GetPop3();
            m_regist = GetRegist();
            m_etc    = GetEtc();
        }
        public myConfig GetConfig()
        {
			// One 512-character buffer serves every string key, and its capacity is passed as the
			// size limit. Each read reuses the buffer, so the value is copied out with ToString
			// straight after each call.
			StringBuilder retval = new StringBuilder(512);
            string sec_name = "CONFIG";
            int workval;
            myConfig tWork = new myConfig();
			
			IniFile.GetPrivateProfileString(sec_name,"VERSION",    "0000", retval, (uint)retval.Capacity, fname);
			tWork.m_Version = retval.ToString();
			
            // Flags are read as integers and any nonzero value counts as true; for example,
            // HOST_AUTO=2 gives true. The default argument here is 1, unlike the other flags.
            workval = (int)IniFile.GetPrivateProfileInt(sec_name,"HOST_AUTO",  1,   fname);
            tWork.m_HostAuto = workval == 0 ? false : true;
			
			IniFile.GetPrivateProfileString(sec_name,"HOST_NAME",  "", retval, (uint)retval.Capacity, fname);
			tWork.m_HostName = retval.ToString();
			
			// Numeric keys are cast to int as they come back, with no range check; the default
			// argument for WAIT_TIME is 60000.
			tWork.m_WaitTime = (int)IniFile.GetPrivateProfileInt(sec_name,"WAIT_TIME", 60000, fname);
			
            workval = (int)IniFile.GetPrivateProfileInt(sec_name,"SLOW_SEND",  0, fname);
            tWork.m_SlowSend = workval == 0 ? false : true;
            
			tWork.m_SlowTime = (int)IniFile.GetPrivateProfileInt(sec_name,"SLOW_TIME",   1000, fname);
			tWork.m_JobCount1 = (int)IniFile.GetPrivateProfileInt(sec_name,"JOB_COUNT1",   10, fname);
			tWork.m_JobCount2 = (int)IniFile.GetPrivateProfileInt(sec_name,"JOB_COUNT2",    5, fname);
			tWork.m_JobCount3 = (int)IniFile.GetPrivateProfileInt(sec_name,"JOB_COUNT3",    5, fname);
			
			// The default arguments for the sender address and name are placeholder text, not an
			// empty string.
			IniFile.GetPrivateProfileString(sec_name,"FROM_MAIL",  "your@address", retval, (uint)retval.Capacity, fname);
			tWork.m_FromMail = retval.ToString();
			
			IniFile.GetPrivateProfileString(sec_name,"FROM_NAME",  "Your Name", retval, (uint)retval.Capacity, fname);
			tWork.m_FromName = retval.ToString();
			
			IniFile.GetPrivateProfileString(sec_name,"RETN_MAIL",  "", retval, (uint)retval.Capacity, fname);
			tWork.m_RetnMail = retval.ToString();
			
            workval = (int)IniFile.GetPrivateProfileInt(sec_name,"RETN_SAME",  1, fname);
            tWork.m_RetnSame = workval == 0 ? false : true;
			
            // SMTP_USE is kept as an integer rather than a flag, so values other than 0 and 1
            // survive a load and save unchanged.
            tWork.m_SmtpUse = (int)IniFile.GetPrivateProfileInt(sec_name,"SMTP_USE",   0, fname);

			return tWork;
        }
        /// <summary>
        /// Writes every CONFIG key: flags as "1" or "0" and numbers through ToString, so GetConfig
        /// reads back what was saved. For example, m_SlowSend true becomes SLOW_SEND=1.
        /// </summary>
        public void PutConfig(myConfig pt)
        {
            string sec_name = "CONFIG";
            string val;
			
			IniFile.WritePrivateProfileString(sec_name, "VERSION",    pt.m_Version,     fname);
			
			val = pt.m_HostAuto==true ? "1":"0";
			IniFile.WritePrivateProfileString(sec_name, "HOST_AUTO",  val, fname);
			
			IniFile.WritePrivateProfileString(sec_name, "HOST_NAME",  pt.m_HostName,    fname);

			val = pt.m_WaitTime.ToString();
			IniFile.WritePrivateProfileString(sec_name, "WAIT_TIME",  val, fname);
			
			val = pt.m_SlowSend == true ? "1" : "0";
			IniFile.WritePrivateProfileString(sec_name, "SLOW_SEND",  val, fname);
			
			val = pt.m_SlowTime.ToString();
			IniFile.WritePrivateProfileString(sec_name, "SLOW_TIME",  val, fname);
			
			val = pt.m_JobCount1.ToString();
			IniFile.WritePrivateProfileString(sec_name, "JOB_COUNT1", val, fname);
			
			val = pt.m_JobCount2.ToString();
			IniFile.WritePrivateProfileString(sec_name, "JOB_COUNT2", val, fname);
			
			val = pt.m_JobCount3.ToString();
			IniFile.WritePrivateProfileString(sec_name, "JOB_COUNT3", val, fname);
			
			IniFile.WritePrivateProfileString(sec_name, "FROM_MAIL",  pt.m_FromMail,    fname);
			IniFile.WritePrivateProfileString(sec_name, "FROM_NAME",  pt.m_FromName,    fname);
			IniFile.WritePrivateProfileString(sec_name, "RETN_MAIL",  pt.m_RetnMail,    fname);
			
			val = pt.m_RetnSame == true ? "1" : "0";
			IniFile.WritePrivateProfileString(sec_name, "RETN_SAME",  val, fname);
			
			val = pt.m_SmtpUse.ToString();
			IniFile.WritePrivateProfileString(sec_name, "SMTP_USE",   val, fname);

        }
        /// <summary>
        /// Reads the list settings first, then exactly POP_COUNT numbered entries; the array length
        /// always equals that count.
        /// </summary>
        public myPop3 GetPop3()
        {
			StringBuilder retval = new StringBuilder(512);
            string sec_name = "POP3";
            int workval;
            myPop3 tWork = new myPop3();
			
			// With POP_COUNT at its default of 0, the list is an empty array and the loop below
			// does not run.
			tWork.m_PopCount    = (int)IniFile.GetPrivateProfileInt(sec_name,"POP_COUNT",  0, fname);
			tWork.m_PopInterval = (int)IniFile.GetPrivateProfileInt(sec_name,"POP_INTERVAL",  0, fname);
			
            workval = (int)IniFile.GetPrivateProfileInt(sec_name,"REG_ADDR",   0,   fname);
            tWork.m_RegAddr = workval == 0 ? false : true;

            workval = (int)IniFile.GetPrivateProfileInt(sec_name,"DEL_ADDR",   0,   fname);
            tWork.m_DelAddr = workval == 0 ? false : true;

			workval = (int)IniFile.GetPrivateProfileInt(sec_name,"SND_SERVER",   0,   fname);
			tWork.m_SndServer = workval == 0 ? false : true;

			int count = tWork.m_PopCount;
			tWork.m_pop3_list = new Pop3List[count];
			
			for( int i = 0; i < count; i++){

				// Entry keys end in the index padded to three digits: i = 7 gives SVER007 and
				// KIND007. An index of 1000 or more would give four digits.
				string no = i.ToString("000");

				IniFile.GetPrivateProfileString(sec_name,"SVER"+no,      "", retval, (uint)retval.Capacity, fname);
				tWork.m_pop3_list[i].m_server = retval.ToString();
				
				IniFile.GetPrivateProfileString(sec_name,"USER"+no,      "", retval, (uint)retval.Capacity, fname);
				tWork.m_pop3_list[i].m_user = retval.ToString();
				
				IniFile.GetPrivateProfileString(sec_name,"PASS"+no,      "", retval, (uint)retval.Capacity, fname);
				tWork.m_pop3_list[i].m_pass = retval.ToString();
				
				IniFile.GetPrivateProfileString(sec_name,"GROUP"+no,     "", retval, (uint)retval.Capacity, fname);
				tWork.m_pop3_list[i].m_group = retval.ToString();
				
				// KIND is stored as a plain integer with a default argument of 0 and is not
				// converted to a flag.
				tWork.m_pop3_list[i].m_kind       = (int)IniFile.GetPrivateProfileInt(sec_name,"KIND"+no,      0, fname);
				
				IniFile.GetPrivateProfileString(sec_name,"SADR1"+no,     "", retval, (uint)retval.Capacity, fname);
				tWork.m_pop3_list[i].m_secadr = retval.ToString();
				
				IniFile.GetPrivateProfileString(sec_name,"SADR2"+no,     "", retval, (uint)retval.Capacity, fname);
				tWork.m_pop3_list[i].m_secadr2 = retval.ToString();
			
			}

			return tWork;
        }
        /// <summary>
        /// Writes the count and flags first, then one group of numbered keys per entry. m_pop3_list
        /// must hold at least m_PopCount elements.
        /// </summary>
        public void PutPop3(myPop3 pt)
        {
            string sec_name = "POP3";
            string val;
				
			val = pt.m_PopCount.ToString();
			IniFile.WritePrivateProfileString(sec_name, "POP_COUNT", val, fname);

			val = pt.m_PopInterval.ToString();
			IniFile.WritePrivateProfileString(sec_name, "POP_INTERVAL", val, fname);
			
            val = pt.m_RegAddr==true ? "1" : "0";
			IniFile.WritePrivateProfileString(sec_name, "REG_ADDR",  val, fname);
 
            val = pt.m_DelAddr==true ? "1" : "0";
			IniFile.WritePrivateProfileString(sec_name, "DEL_ADDR",  val, fname);
			
			val = pt.m_SndServer==true ? "1" : "0";
			IniFile.WritePrivateProfileString(sec_name, "SND_SERVER",  val, fname);
			
			// Only indexes below m_PopCount are written. Keys left from an earlier, larger count
			// stay in the file, but GetPop3 stops at POP_COUNT and never reads them.
			for( int i = 0; i < pt.m_PopCount; i++){

				string no = i.ToString("000");

				IniFile.WritePrivateProfileString(sec_name, "SVER"+no, pt.m_pop3_list[i].m_server,    fname);
				IniFile.WritePrivateProfileString(sec_name, "USER"+no, pt.m_pop3_list[i].m_user,      fname);
				IniFile.WritePrivateProfileString(sec_name, "PASS"+no, pt.m_pop3_list[i].m_pass,      fname);
				IniFile.WritePrivateProfileString(sec_name, "GROUP"+no, pt.m_pop3_list[i].m_group,     fname);
				
				val = pt.m_pop3_list[i].m_kind.ToString();
				IniFile.WritePrivateProfileString(sec_name, "KIND"+no, val, fname);
				
				IniFile.WritePrivateProfileString(sec_name, "SADR1"+no, pt.m_pop3_list[i].m_secadr, fname);
				IniFile.WritePrivateProfileString(sec_name, "SADR2"+no, pt.m_pop3_list[i].m_secadr2, fname);
			}
        }
        /// <summary>
        /// Uses the same three-digit suffix scheme as GetPop3. SVER, USER and PASS do not clash
        /// with the POP3 keys of the same name because they live in the SMTP section.
        /// </summary>
        public mySmtp GetSmtp()
        {
			StringBuilder retval = new StringBuilder(512);
            string sec_name = "SMTP";
            int workval;
            mySmtp tWork = new mySmtp();

			tWork.m_SmtpCount = (int)IniFile.GetPrivateProfileInt(sec_name,"SMTP_COUNT",  0, fname);

			int count = tWork.m_SmtpCount;
			tWork.m_smtp_list = new SmtpList[count];
			
			for( int i = 0; i < count; i++){

				string no = i.ToString("000");

				IniFile.GetPrivateProfileString(sec_name,"SVER"+no,      "", retval, (uint)retval.Capacity, fname);
				tWork.m_smtp_list[i].m_server = retval.ToString();
				
				IniFile.GetPrivateProfileString(sec_name,"USER"+no,      "", retval, (uint)retval.Capacity, fname);
				tWork.m_smtp_list[i].m_user = retval.ToString();
				
				IniFile.GetPrivateProfileString(sec_name,"PASS"+no,      "", retval, (uint)retval.Capacity, fname);
				tWork.m_smtp_list[i].m_pass = retval.ToString();
				
				IniFile.GetPrivateProfileString(sec_name,"FROM"+no,      "", retval, (uint)retval.Capacity, fname);
				tWork.m_smtp_list[i].m_from = retval.ToString();

	            workval = (int)IniFile.GetPrivateProfileInt(sec_name,"AUTH"+no,      0,   fname);
	            tWork.m_smtp_list[i].m_auth = workval == 0 ? false : true;
	            
				// SUCC and PORT are read as integers with a default argument of 0, so a missing
				// PORT key leaves m_port at 0.
				tWork.m_smtp_list[i].m_success    = (int)IniFile.GetPrivateProfileInt(sec_name,"SUCC"+no,      0, fname);

				tWork.m_smtp_list[i].m_port       = (int)IniFile.GetPrivateProfileInt(sec_name,"PORT"+no,      0, fname);

	            // POPFLG and MUKO become true for any nonzero value, just like AUTH.
	            workval = (int)IniFile.GetPrivateProfileInt(sec_name,"POPFLG"+no,      0,   fname);
	            tWork.m_smtp_list[i].m_popflg = workval == 0 ? false : true;

				IniFile.GetPrivateProfileString(sec_name,"POPSV"+no,      "", retval, (uint)retval.Capacity, fname);
				tWork.m_smtp_list[i].m_popsvr = retval.ToString();
				
				IniFile.GetPrivateProfileString(sec_name,"POPID"+no,      "", retval, (uint)retval.Capacity, fname);
				tWork.m_smtp_list[i].m_popid = retval.ToString();
				
				IniFile.GetPrivateProfileString(sec_name,"POPPW"+no,      "", retval, (uint)retval.Capacity, fname);
				tWork.m_smtp_list[i].m_poppw = retval.ToString();

	            workval = (int)IniFile.GetPrivateProfileInt(sec_name,"MUKO"+no,      0,   fname);
	            tWork.m_smtp_list[i].m_muko = workval == 0 ? false : true;
			}

			return tWork;
        }
        /// <summary>
        /// Writes SMTP_COUNT and then entries 0 to m_SmtpCount-1. As in PutPop3, the array must
        /// hold that many elements, and keys of higher indexes from older saves remain but are not
        /// read back.
        /// </summary>
        public void PutSmtp(mySmtp pt)
        {
            string sec_name = "SMTP";
            string val;
				
			val = pt.m_SmtpCount.ToString();
			IniFile.WritePrivateProfileString(sec_name, "SMTP_COUNT", val, fname);
			
			for( int i = 0; i < pt.m_SmtpCount; i++){

				string no = i.ToString("000");

				IniFile.WritePrivateProfileString(sec_name, "SVER"+no, pt.m_smtp_list[i].m_server,    fname);
				IniFile.WritePrivateProfileString(sec_name, "USER"+no, pt.m_smtp_list[i].m_user,      fname);
				IniFile.WritePrivateProfileString(sec_name, "PASS"+no, pt.m_smtp_list[i].m_pass,      fname);
				IniFile.WritePrivateProfileString(sec_name, "FROM"+no, pt.m_smtp_list[i].m_from,      fname);

	            // Flags are written as "1" or "0", which GetSmtp turns back into the same bool.
	            val = pt.m_smtp_list[i].m_auth == true ? "1" : "0";
				IniFile.WritePrivateProfileString(sec_name, "AUTH"+no,  val, fname);

				val = pt.m_smtp_list[i].m_success.ToString();
				IniFile.WritePrivateProfileString(sec_name, "SUCC"+no,  val, fname);
				
				val = pt.m_smtp_list[i].m_port.ToString();
				IniFile.WritePrivateProfileString(sec_name, "PORT"+no,  val, fname);
				
				val = pt.m_smtp_list[i].m_popflg == true ? "1" : "0";
				IniFile.WritePrivateProfileString(sec_name, "POPFLG"+no,  val, fname);

				IniFile.WritePrivateProfileString(sec_name, "POPSV"+no, pt.m_smtp_list[i].m_popsvr,    fname);
				IniFile.WritePrivateProfileString(sec_name, "POPID"+no, pt.m_smtp_list[i].m_popid,    fname);
				IniFile.WritePrivateProfileString(sec_name, "POPPW"+no, pt.m_smtp_list[i].m_poppw,    fname);

				val = pt.m_smtp_list[i].m_muko == true ? "1" : "0";
				IniFile.WritePrivateProfileString(sec_name, "MUKO"+no,  val, fname);
			}
        }

        /// <summary>
        /// Reads the REGIST section. Its flags, ID_KIND and ID_LEN all have default arguments of 0,
        /// and its texts default to empty.
        /// </summary>
        public myRegist GetRegist()
        {
			StringBuilder retval = new StringBuilder(512);
            string sec_name = "REGIST";
            int workval;
            myRegist tWork = new myRegist();
			
            workval = (int)IniFile.GetPrivateProfileInt(sec_name,"REG_NAME",   0,   fname);
            tWork.m_RegName = workval == 0 ? false : true;
			
            workval = (int)IniFile.GetPrivateProfileInt(sec_name,"REG_ID",   0,   fname);
            tWork.m_RegId = workval == 0 ? false : true;

			// ID_KIND and ID_LEN stay integers, so their meaning rests with the code that uses
			// m_RegIdKind and m_RegIdLen.
			tWork.m_RegIdKind = (int)IniFile.GetPrivateProfileInt(sec_name,"ID_KIND",   0, fname);
			tWork.m_RegIdLen  = (int)IniFile.GetPrivateProfileInt(sec_name,"ID_LEN",    0, fname);
			
			IniFile.GetPrivateProfileString(sec_name,"REG_TITLE",  "", retval, (uint)retval.Capacity, fname);
			tWork.m_RegTitle = retval.ToString();
			
			IniFile.GetPrivateProfileString(sec_name,"DEL_TITLE",  "", retval, (uint)retval.Capacity, fname);
			tWork.m_DelTitle = retval.ToString();
			
			IniFile.GetPrivateProfileString(sec_name,"REG_DOC",    "", retval, (uint)retval.Capacity, fname);
			tWork.m_RegDoc = retval.ToString();
			
			IniFile.GetPrivateProfileString(sec_name,"DEL_DOC",    "", retval, (uint)retval.Capacity, fname);
			tWork.m_DelDoc = retval.ToString();

			return tWork;
        }
        /// <summary>
        /// Writes every REGIST key in the same forms GetRegist reads: flags as "1" or "0" and
        /// integers through ToString.
        /// </summary>
        public void PutRegist(myRegist pt)
        {
            string sec_name = "REGIST";
            string val;
			
			val = pt.m_RegName==true ? "1":"0";
			IniFile.WritePrivateProfileString(sec_name, "REG_NAME",  val, fname);
			
			val = pt.m_RegId==true ? "1":"0";
			IniFile.WritePrivateProfileString(sec_name, "REG_ID",    val, fname);

			val = pt.m_RegIdKind.ToString();
			IniFile.WritePrivateProfileString(sec_name, "ID_KIND",   val, fname);
			
			val = pt.m_RegIdLen.ToString();
			IniFile.WritePrivateProfileString(sec_name, "ID_LEN",    val, fname);
			
			IniFile.WritePrivateProfileString(sec_name, "REG_TITLE", pt.m_RegTitle,    fname);
			IniFile.WritePrivateProfileString(sec_name, "DEL_TITLE", pt.m_DelTitle,    fname);
			IniFile.WritePrivateProfileString(sec_name, "REG_DOC",   pt.m_RegDoc,      fname);
			IniFile.WritePrivateProfileString(sec_name, "DEL_DOC",   pt.m_DelDoc,      fname);
        }
		
        /// <summary>
        /// Reads the ETC section. PASS_USE and START_ICON have default arguments of 0, so they are
        /// false unless set.
        /// </summary>
        public myEtc GetEtc()
        {
			StringBuilder retval = new StringBuilder(512);
            string sec_name = "ETC";
            int workval;
            myEtc tWork = new myEtc();
			
            workval = (int)IniFile.GetPrivateProfileInt(sec_name,"PASS_USE",   0,   fname);
            tWork.m_PassUse = workval == 0 ? false : true;
			
			IniFile.GetPrivateProfileString(sec_name,"PASSWORD",  "", retval, (uint)retval.Capacity, fname);
			tWork.m_Password = retval.ToString();
			
            workval = (int)IniFile.GetPrivateProfileInt(sec_name,"START_ICON",   0,   fname);
            tWork.m_StartIcon = workval == 0 ? false : true;
			
			IniFile.GetPrivateProfileString(sec_name,"SYOMEI",  "", retval, (uint)retval.Capacity, fname);
			tWork.m_SyomeiFile = retval.ToString();
			
			return tWork;        	
        }

        /// <summary>
        /// Writes every ETC key, with PASSWORD and SYOMEI stored as the strings given.
        /// </summary>
        public void PutEtc(myEtc pt)
        {
            string sec_name = "ETC";
            string val;
			
			val = pt.m_PassUse==true ? "1":"0";
			IniFile.WritePrivateProfileString(sec_name, "PASS_USE",   val, fname);
			
			IniFile.WritePrivateProfileString(sec_name, "PASSWORD",   pt.m_Password,      fname);
			
			val = pt.m_StartIcon==true ? "1":"0";
			IniFile.WritePrivateProfileString(sec_name, "START_ICON",   val, fname);
			
			IniFile.WritePrivateProfileString(sec_name, "SYOMEI",   pt.m_SyomeiFile,      fname);
		}
	}
}
