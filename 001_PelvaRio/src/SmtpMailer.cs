/*
 * Starts one background sender thread for each enabled SMTP server, and all of them work through
 * the same address list taken from the AddressWorkMaker. Each sender's success, fail and end
 * events pass through this object's own delegates. OnSuccess and OnFail are forwarded directly,
 * while OnEnd is raised once, after every sender has ended. Stop aborts the threads and unhooks
 * the handlers, so later events from the senders no longer reach listeners.
 */
using System;
using System.Collections;
using System.Threading;

namespace PelvaRio
{
	/// <summary>
	/// 設定したSMTPサーバごとに SmtpArrayMailer を一つずつ動かします。
	/// 送信先は全サーバで一つの一覧 (address) を分け合います。
	/// </summary>
	public class SmtpMailer
	{
		private JobInfo Job;
		public ArrayList address;
		public ArrayList threads;
		private ArrayList mailers;
		private ProgressView endCount;
		private Log succLog;
		private Log failLog;
		/// <summary>
		/// Counts the senders that have ended and is compared with mailers.Count.
		/// </summary>
		private int endMailerCount;
		public int totalCount;
		public event Log OnSuccess;
		public event Log OnFail;
		public event ProgressView OnEnd;

		public SmtpMailer(MailManager manager, JobInfo job)
		{
			Job = job;
			threads = ArrayList.Synchronized(new ArrayList());
			mailers = new ArrayList();
			// The delegates are kept in fields so that Stop can remove the same instances that
			// Start added.
			endCount = new ProgressView(EndCount);
			succLog = new Log(WriteSuccessLog);
			failLog = new Log(WriteFailLog);
		}

		public void Start(AddressWorkMaker addrWork)
		{
			address = addrWork.Address;
			InfoSystem.mySmtp smtp = MainForm.pSys.m_smtp;
			for(int i = 0; i < smtp.m_SmtpCount; i++) {
				InfoSystem.SmtpList s = smtp.m_smtp_list[i];
				// 無効にしたサーバは使いません
				if(s.m_muko) continue;
				SmtpArrayMailer aMailer = new SmtpArrayMailer(this, Job);
				aMailer.SmtpServer = s.m_server;
				// A null or empty sender address on the server falls back to the job's From
				// address.
				aMailer.SmtpFrom = (s.m_from != null && s.m_from != "") ? s.m_from : Job.m_FromMail;
				// 認証しないサーバはユーザを渡しません
				aMailer.SmtpID = s.m_auth ? s.m_user : null;
				aMailer.SmtpPW = s.m_pass;
				// A port of zero or less means the default SMTP port 25.
				aMailer.PortNo = s.m_port > 0 ? s.m_port : 25;
				aMailer.PopFlg = s.m_popflg;
				aMailer.PopServer = s.m_popsvr;
				aMailer.PopID = s.m_popid;
				aMailer.PopPW = s.m_poppw;
				aMailer.MukoFlg = s.m_muko;
				aMailer.OnSuccess += succLog;
				aMailer.OnFail += failLog;
				aMailer.OnEnd += endCount;
				mailers.Add(aMailer);
			}
			// 使えるサーバが無ければ、そのまま終了します
			if(mailers.Count == 0) {
				// With no enabled server, the count becomes 1, and 1 >= 0 raises OnEnd at once, so
				// listeners still see the job end.
				EndCount(null, null);
				return;
			}
			for(int i = 0; i < mailers.Count; i++) {
				SmtpArrayMailer aMailer = (SmtpArrayMailer)mailers[i];
				Thread thread = new Thread(new ThreadStart(aMailer.Work));
				thread.Priority = ThreadPriority.BelowNormal;
				// Background threads do not keep the process alive once the foreground threads
				// have exited.
				thread.IsBackground = true;
				thread.Name = "M," + aMailer.SmtpServer;
				threads.Add(thread);
				thread.Start();
			}
		}

		public void Stop()
		{
			for(int i = 0; i < threads.Count; i++) {
				try {
					((Thread)threads[i]).Abort();
				}
				catch(Exception) {
				}
			}
			for(int i = 0; i < mailers.Count; i++) {
				SmtpArrayMailer aMailer = (SmtpArrayMailer)mailers[i];
				aMailer.OnSuccess -= succLog;
				aMailer.OnFail -= failLog;
				aMailer.OnEnd -= endCount;
			}
		}

		public void EndCount(object obj, ProgressEvent ev)
		{
			// Locking on endCount serialises end events that arrive from several sender threads at
			// once.
			lock(endCount) {
				endMailerCount++;
				// 全サーバが終わったときに一度だけ知らせます
				if(endMailerCount >= mailers.Count && OnEnd != null) {
					OnEnd(this, new ProgressEvent(null, 0));
					// Clearing OnEnd turns later calls into no-ops. For example, with 2 servers
					// the second end raises it, and any further end does nothing.
					OnEnd = null;
				}
			}
		}

		public void WriteSuccessLog(object obj, LogEvent evt)
		{
			if(OnSuccess != null) OnSuccess(obj, evt);
		}

		public void WriteFailLog(object obj, LogEvent evt)
		{
			if(OnFail != null) OnFail(obj, evt);
		}
	}
}
