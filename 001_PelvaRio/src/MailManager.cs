/*
 * Runs one mail-sending job and keeps job settings on disk. MailManager opens the group's address
 * table, builds the recipient work list, and hands it to either a domain mailer or an SMTP mailer,
 * chosen by the SmtpUse setting. The mailer calls back once per recipient, and the callbacks
 * record each outcome in the table, in three counters and in the group's success and error log
 * files. Stop or EndJob then detaches the callbacks and closes the logs and the table. JobInfo
 * reads and writes a job file made of bracketed section headers, each followed by value lines,
 * with the message source last.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Windows.Forms;
using FileDatabase;

namespace PelvaRio
{
	/// <summary>
	/// Callback for one recipient's outcome; the handlers below read the address row and, for
	/// failures, the response text from the event.
	/// </summary>
	public delegate void Log(object logger, LogEvent evt);
	public delegate void ProgressDel();
	public delegate void ProgressView(object progressor, ProgressEvent ev);

	public class MailManager 
	{
		/// <summary>
		/// Only one of the two mailers is created, chosen by SmtpUse in the constructor (0 selects
		/// domainMailer); the other stays null.
		/// </summary>
		public	SmtpMailer		smtpMailer;
		public	DomainMailer	domainMailer;

		/// <summary>
		/// Outcome counters, incremented only inside lock(this) by the result callbacks.
		/// </summary>
		public	int		m_Success;
		public	int		m_Muko;
		public	int		m_Fail;
		
		private	AddressWorkMaker	addressWorkMaker;
		private	FileDataSet	table;
		private	Log			OnSuccess;
		private	Log			OnFail;
		private	ProgressView		OnEnd;
		private	DateTime	StartTime = DateTime.Now;
		private	StreamWriter	logWriter;
		private	StreamWriter	sucWriter;
		private	JobInfo	Job;
		
		/// <summary>
		/// Opens the table for job.m_Group and the two log files under WORK_DIR\LOG, named after
		/// the group. Both files are overwritten, not appended, so each run starts with empty logs,
		/// and the writers stay open until Stop or EndJob.
		/// </summary>
		public MailManager(JobInfo job)
		{
			Job = job;
			this.table = new FileDataSet();
			this.table.Connect(job.m_Group);
			this.addressWorkMaker = new AddressWorkMaker(table);
			if( MainForm.pSys.m_config.m_SmtpUse == 0 ) {
				this.domainMailer = new DomainMailer(this, job); 
			} else {
				this.smtpMailer = new SmtpMailer(this, job);
			}
			string d = DEF.WORK_DIR + "\\LOG\\";
			string logf = d + job.m_Group + ".err.txt";
			string sucf = d + job.m_Group + ".suc.txt";
			LIB.CheckFolder(d);
			this.logWriter = new StreamWriter( logf, false, System.Text.Encoding.Default );
			this.sucWriter = new StreamWriter( sucf, false, System.Text.Encoding.Default );
		}

		/// <summary>
		/// Checks preconditions in order and returns before anything is sent if one fails, showing
		/// an error dialog. It needs at least one DNS server, an address count within ADDR_COUNT
		/// (checked only when that limit is positive and the job has a source), and at least one
		/// address. Example: with ADDR_COUNT 100, building 150 addresses aborts; with ADDR_COUNT 0
		/// there is no limit.
		/// </summary>
		public void SendMail()
		{
			if( (DEF.DNS==null) || (DEF.DNS.Count<=0) ) {
				MessageBox.Show("DNS Server を指定しなければ作業を進めることが出来ません.\n環境設定で DNS Server を指定して下さい", "エラー");
				return;
			}
			MSG.post_message( 1227, Job.m_Group);
			this.addressWorkMaker.Make(Job.m_Filter, false, Job.m_SubGrp);
			if( (DEF.ADDR_COUNT>0) && (addressWorkMaker.TotalCount > DEF.ADDR_COUNT) && (Job.m_Source!=null) ) {
				MessageBox.Show("このバージョンでは " + DEF.ADDR_COUNT + "通を超えるメールを送信することが出来ません", "エラー");
				return;
			}
			if( addressWorkMaker.TotalCount <= 0 ) {
				MessageBox.Show("送信対象のメールアドレスが一つもありません", "エラー");
				return;
			}
			// The delegate instances are kept in fields so Stop and EndJob can remove the same
			// instances later.
			this.OnEnd = new ProgressView(EndJob);
			this.OnSuccess = new Log(SuccessCount);
			this.OnFail = new Log(FailCount);
			if( MainForm.pSys.m_config.m_SmtpUse == 0 ) {
				// totalCount is set before Start, so the mailer knows the job size from the first
				// callback on.
				domainMailer.totalCount = addressWorkMaker.TotalCount;
				domainMailer.OnEnd += OnEnd;
				domainMailer.OnSuccess += OnSuccess;
				domainMailer.OnFail += OnFail;
				domainMailer.Start( addressWorkMaker );
			} else {
				smtpMailer.totalCount = addressWorkMaker.TotalCount;
				smtpMailer.OnEnd += OnEnd;
				smtpMailer.OnSuccess += OnSuccess;
				smtpMailer.OnFail += OnFail;
				smtpMailer.Start( addressWorkMaker );
			}
		}

		/// <summary>
		/// Cancels a running job by detaching the callbacks before stopping the mailer, so later
		/// results are not routed to logs that are about to close. Close errors are swallowed,
		/// which also covers writers that EndJob has already closed.
		/// </summary>
		public void Stop()
		{
			if( MainForm.pSys.m_config.m_SmtpUse == 0 ) {
				if( domainMailer != null ) {
					domainMailer.OnSuccess -= OnSuccess;
					domainMailer.OnFail -= OnFail;
					domainMailer.OnEnd -= OnEnd;
					domainMailer.Stop();
				}
			} else {
				if( smtpMailer != null ) {
					smtpMailer.OnSuccess -= OnSuccess;
					smtpMailer.OnFail -= OnFail;
					smtpMailer.OnEnd -= OnEnd;
					smtpMailer.Stop();
				}
			}
            try {
				logWriter.Flush();
				logWriter.Close();
				sucWriter.Flush();
				sucWriter.Close();
            } catch( Exception ) {
            }
            table.Close();
		}

		/// <summary>
		/// Marks the row's Success column as 1 and appends "ID@Domain" to the success log.
		/// lock(this) keeps the table update and the counter from interleaving with other result
		/// callbacks.
		/// </summary>
		public void SuccessCount( object obj, LogEvent evt )
		{
			lock(this) {
				table.Update( evt.Row.Number, "Success", 1 );
				this.m_Success++;
				WriteSuc( evt.Row.ID + "@" + evt.Row.Domain );
			}
		}

		public void FailCount( object obj, LogEvent evt )
		{
			lock(this) {
				// A reply code of 550 (after the "[n] " step prefix, or leading), or the no-MX
				// text, marks the row 2 and counts it in m_Muko; any other failure marks 0 and
				// counts in m_Fail.
				if( (evt.Log.IndexOf("] 550")>=0) || evt.Log.StartsWith("550") || (evt.Log.IndexOf("554 Cannot find MX Server")>=0) ) {
					// Example: "[2] 550 User unknown" contains "] 550" and counts in m_Muko; "421
					// Try later" matches nothing and counts in m_Fail.
					table.Update( evt.Row.Number, "Success", 2 );
					this.m_Muko++;
				} else {
					table.Update( evt.Row.Number, "Success", 0 );
					this.m_Fail++;
				}
				// Both kinds of failure write the address and the failure text to the error log,
				// separated by a tab.
				WriteLog( evt.Row.ID + "@" + evt.Row.Domain, evt.Log );
			}
		}

		/// <summary>
		/// Called by the mailer when the job finishes. It does the same cleanup as Stop but does
		/// not stop the mailer, then posts message 1228 with the job ID, where SendMail posted 1227
		/// with the group name.
		/// </summary>
		public void EndJob( object sender, ProgressEvent evt )
		{
			if( MainForm.pSys.m_config.m_SmtpUse == 0 ) {
				if( domainMailer != null ) {
					domainMailer.OnSuccess -= OnSuccess;
					domainMailer.OnFail -= OnFail;
					domainMailer.OnEnd -= OnEnd;
				}
			} else {
				if( smtpMailer != null ) {
					smtpMailer.OnSuccess -= OnSuccess;
					smtpMailer.OnFail -= OnFail;
					smtpMailer.OnEnd -= OnEnd;
				}
			}
			
            try {
				logWriter.Flush();
				logWriter.Close();
				sucWriter.Flush();
				sucWriter.Close();
            } catch( Exception ) {
            }
			table.Close();
			MSG.post_message( 1228, Job.jobID);
		}
		
		private void WriteLog( string address, string log )
		{
			// Locking on the writer serializes its lines; both callers already hold lock(this).
			lock( logWriter ) {
				logWriter.WriteLine( address + "\t" + log );
			}
		}

		private void WriteSuc( string address )
		{
			lock( sucWriter ) {
				sucWriter.WriteLine( address );
			}
		}
		
	}

	/// <summary>
	/// Settings of one job, stored in WORK_DIR\JOB\&lt;jobID&gt;.JOB; any field the file lacks
	/// keeps the default shown here.
	/// </summary>
	public class JobInfo
	{
		public	string	m_MailKind;
		public	string	m_FromMail;
		public	string	m_FromName;
		public	string  m_ReplyTo;
		public	string	m_RcptName;
		public	string	m_Group;
		public	string	m_SubGrp;
		public	int		m_Encode	= 0;
		public	int		m_Kind		= 1;
		public	int		m_Type		= 1;
		public	int		m_NoSend	= 0;
		public	int		m_Filter;
		public	string	m_Date;
		public	string	m_Subject;
		public	string	m_Source;

		public	string	jobID;
		
		/// <summary>
		/// A null job ID skips reading, so every field keeps its default.
		/// </summary>
		public JobInfo( string job ) 
		{
			jobID = job;
			if( job != null ) Read();
		}

		public void Read()
		{
			// Lines before the first header match no section and are dropped.
			string w_Section = null;
			string w_Path = DEF.WORK_DIR + "\\JOB\\" + jobID + ".JOB";
			FileInfo f = new FileInfo(w_Path);
			// A missing file leaves every field unchanged and raises no error.
			if( f.Exists == false ) {
				return;
			}
			
			StreamReader inp = new StreamReader( w_Path, System.Text.Encoding.GetEncoding("UTF-8") );
			while( inp.Peek() != -1 ) {
				string ss = inp.ReadLine() ;
				// A line is a section header only if it starts with one "[" and has at least two
				// characters; a line starting "[[" is kept as data. [SOURCE] is the last section:
				// every line after it is body text, even one starting with "[".
				if( (w_Section != "[SOURCE]") && (ss != null) && (ss.Length > 1) && (ss.Substring(0,1) == "[") && (ss.Substring(1,1) != "[") ) {
					w_Section = ss.Trim();
				} else {
					// Each value line overwrites its field, so in a single-value section the last
					// line wins. In a string section, an empty line (too short to be a header)
					// sets the field to "".
					if( w_Section == "[MAIL_KIND]" ) {
						this.m_MailKind = ss ;
					}
					if( w_Section == "[FROM_MAIL]" ) {
						this.m_FromMail = ss ;
					}
					if( w_Section == "[FROM_NAME]" ) {
						this.m_FromName = ss ;
					}
					if( w_Section == "[REPLY_TO]" ) {
						this.m_ReplyTo = ss ;
					}
					if( w_Section == "[RCPT_NAME]" ) {
						this.m_RcptName = ss;
					}
					if( w_Section == "[GROUP]" ) {
						this.m_Group = ss;
					}
					if( w_Section == "[SUBGRP]" ) {
						this.m_SubGrp = ss;
					}
					if( w_Section == "[ENCODE]" ) {
						this.m_Encode = LIB.ToInt(ss);
					}
					if( w_Section == "[KIND]" ) {
						this.m_Kind = LIB.ToInt(ss);
					}
					if( w_Section == "[TYPE]" ) {
						this.m_Type = LIB.ToInt(ss);
					}
					if( w_Section == "[NOSEND]" ) {
						this.m_NoSend = LIB.ToInt(ss);
					}
					if( w_Section == "[FILTER]" ) {
						this.m_Filter = LIB.ToInt(ss);
					}
					if( w_Section == "[DATE]" ) {
						this.m_Date = ss;
					}
					if( w_Section == "[SUBJECT]" ) {
						this.m_Subject = ss;
					}
					if( w_Section == "[SOURCE]" ) {
						// Source lines accumulate with CRLF appended; Write writes them back as they are.
						this.m_Source = m_Source + ss + "\r\n";
					}
				}	
			}
			inp.Close() ;
		}

		/// <summary>
		/// Rewrites the whole file in the fixed section order that Read expects, with [SOURCE]
		/// last. The kind argument, not m_MailKind, is saved under [MAIL_KIND]. A null string field
		/// becomes an empty line and reads back as "". File.CreateText writes UTF-8, matching the
		/// encoding Read uses.
		/// </summary>
		public void Write( string kind )
		{
			string w_Path = DEF.WORK_DIR + "\\JOB\\" + jobID + ".JOB";
			StreamWriter outp = File.CreateText( w_Path );
			outp.WriteLine( "[MAIL_KIND]" );   
			outp.WriteLine( kind );   
			outp.WriteLine( "[FROM_MAIL]" );   
			outp.WriteLine( this.m_FromMail );	 
			outp.WriteLine( "[FROM_NAME]" );   
			outp.WriteLine( this.m_FromName );	 
			outp.WriteLine( "[REPLY_TO]" );   
			outp.WriteLine( this.m_ReplyTo );	 
			outp.WriteLine( "[RCPT_NAME]" );   
			outp.WriteLine( this.m_RcptName );	 
			outp.WriteLine( "[GROUP]" );   
			outp.WriteLine( this.m_Group ); 	 
			outp.WriteLine( "[SUBGRP]" );   
			outp.WriteLine( this.m_SubGrp ); 	 
			outp.WriteLine( "[ENCODE]" );   
			outp.WriteLine( this.m_Encode.ToString() );  
			outp.WriteLine( "[KIND]" );   
			outp.WriteLine( this.m_Kind.ToString() );	 
			outp.WriteLine( "[TYPE]" );   
			outp.WriteLine( this.m_Type.ToString() );	 
			outp.WriteLine( "[NOSEND]" );   
			outp.WriteLine( this.m_NoSend.ToString() );	 
			outp.WriteLine( "[FILTER]" );   
			outp.WriteLine( this.m_Filter.ToString() );	 
			outp.WriteLine( "[DATE]" );   
			outp.WriteLine( this.m_Date );	 
			outp.WriteLine( "[SUBJECT]" );   
			outp.WriteLine( this.m_Subject );	 
			outp.WriteLine( "[SOURCE]" );   
			// Write, not WriteLine, because text built by Read already ends each line with CRLF;
			// WriteLine would add one more empty source line on every load-and-save cycle.
			outp.Write( this.m_Source );	 
			outp.Close() ;
		}
	}
	/// <summary>
	/// A value type, so assigning one or reading it from a collection copies it, and changes made
	/// to a copy must be stored back.
	/// </summary>
	internal struct myJobMgr
	{
		public string	jobID;
		public MailManager	mailer;
		public DateTime	order;
		public	DateTime	begin;
		public DateTime	end;
		public string	group;
		public	int		flag;
		public int	cnt_total;
		public	int	cnt_success;
		public	int	cnt_fail;
		public	int cnt_muko;
	}
}
