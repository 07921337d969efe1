/*
 * Sends mail per domain: each domain's rows from an AddressWorkMaker are wrapped in a
 * DomainArrayMailer and run on a thread of its own, with at most m_JobCount1 running at once.
 * Start builds the queue and launches a background loop that hands mailers to StartArrayMailer,
 * putting a refused one back at the end of the queue. Each mailer's events are routed through this
 * object: logs are forwarded to OnSuccess and OnFail, and EndCount counts finished domains and
 * raises OnEnd once all have ended. Stop sets a flag, aborts the threads and unhooks the handlers.
 */
using System;
using System.Collections;
using System.Threading;

namespace PelvaRio
{

	public class DomainMailer
	{
		private JobInfo Job;
		public ArrayList threads;
		private ArrayList arrayMailerTable;
		private ArrayList mailers;
		private ProgressView endCount;
		private Log succLog;
		private Log failLog;
		private bool stop;
		private int totalDomainCount;
		private int endDomainCount;
		public int totalCount = 1;
		/// <summary>
		/// The default of 10 is replaced in the constructor by the configured job count.
		/// </summary>
		private int MAX_MAIN_THREAD = 10;

		private ProgressView onEnd = null;
		public event ProgressView OnEnd {
			add {
				onEnd += value;
			}
			remove {
				onEnd -= value;
			}
		}

		private Log onSuccess = null;
		public event Log OnSuccess {
			add {
				onSuccess += value;
			}
			remove {
				onSuccess -= value;
			}
		}
		private Log onFail = null;
		public event Log OnFail {
			add {
				onFail += value;
			}
			remove {
				onFail -= value;
			}
		}

		public DomainMailer(MailManager mcMailer, JobInfo job)
		{
			Job = job;
			stop = false;
			threads = new ArrayList();
			mailers = new ArrayList();
			MAX_MAIN_THREAD = MainForm.pSys.m_config.m_JobCount1;
			endCount = new ProgressView(EndCount);
			succLog = new Log(WriteSuccessLog);
			failLog = new Log(WriteFailLog);
		}

		public void Stop()
		{
			// Set before taking the lock so that loop and StartArrayMailer refuse new mailers from
			// this point on.
			stop = true;
			// The same lock as StartArrayMailer, so no mailer is started during or after the abort pass.
			lock(this) {
				for(int i=0;i<threads.Count;i++) {
					try {
						Thread thread = (Thread)threads[i];
						thread.Abort();
					}
					catch(Exception) {
					}
				}
			}
			for(int i=0;i<mailers.Count;i++) {
				try {
					DomainArrayMailer aMailer = (DomainArrayMailer)mailers[i];
					aMailer.OnSuccess -= succLog;
					aMailer.OnFail -= failLog;
					aMailer.OnEnd -= endCount;
				}
				catch(Exception) {
				}
			}
		}

		public void Start(AddressWorkMaker addrWork)
		{
			arrayMailerTable = new ArrayList();
			Hashtable domains = addrWork.Domains;
			// Fixed here; EndCount compares the number of finished domains against it.
			totalDomainCount = domains.Count;

			IEnumerator keysEnumerator = domains.Keys.GetEnumerator();
			while(keysEnumerator.MoveNext()) {
				string domain = (string)keysEnumerator.Current;
				ArrayList rows = (ArrayList)domains[domain];
				DomainArrayMailer aMailer = new DomainArrayMailer(this, rows, domain, Job);
				arrayMailerTable.Add(aMailer);
			}
			// Domains returns the AddressWorkMaker's own Hashtable, so this empties that object
			// too, and a second Start on the same maker finds no domains.
			domains.Clear();
			domains = null;

			Thread thread = new Thread(new ThreadStart(loop));
			thread.IsBackground = true;
			thread.Start();
		}

		private void loop()
		{
			// The inner loop ends when the queue is empty: reading index 0 throws and the catch
			// breaks out. The outer test then compares against the emptied table and exits.
			while(endDomainCount < arrayMailerTable.Count) {
				while(! stop) {
					lock(arrayMailerTable) {
						try {
							DomainArrayMailer aMailer = (DomainArrayMailer)arrayMailerTable[0];
							arrayMailerTable.Remove(aMailer);
							if(! StartArrayMailer(aMailer)) {
								arrayMailerTable.Add(aMailer);
								Thread.Sleep(500);
							}
						}
						catch(Exception) {
							break;
						}
					}
					Thread.Sleep(100);
				}
				if(stop) return;
				Thread.Sleep(500);
			}
		}

		/// <summary>
		/// Returns false, and the caller requeues the mailer, when stopped or when the live threads
		/// named with "M" reach the limit. Handlers are attached before the thread starts, so every
		/// event it raises reaches this object.
		/// </summary>
		private bool StartArrayMailer(DomainArrayMailer aMailer)
		{
			lock(this) {
				if(stop || RunningCount("M") >= MAX_MAIN_THREAD) return false;

				aMailer.OnSuccess += succLog;
				aMailer.OnFail += failLog;
				aMailer.OnEnd += endCount;
				mailers.Add(aMailer);

				Thread thread = new Thread(new ThreadStart(aMailer.Work));
				thread.Priority = ThreadPriority.BelowNormal;
				thread.IsBackground = true;
				thread.Name = "M," + aMailer.domain;
				threads.Add(thread);
				thread.Start();
				return true;
			}
		}

		/// <summary>
		/// Counts live threads whose name starts with key and drops finished ones while scanning;
		/// i-- keeps the element after a removed one from being skipped.
		/// </summary>
		private int RunningCount(string key)
		{
			int cnt = 0;
			for(int i=0;i<threads.Count;i++) {
				Thread thread = (Thread)threads[i];
				if(thread.IsAlive) {
					if(thread.Name.Substring(0,1).Equals(key)) cnt++;
				}
				else {
					threads.Remove(thread);
					i--;
				}
			}
			return cnt;
		}

		public void EndCount(object obj, ProgressEvent ev)
		{
			// The lock on the shared endCount delegate serializes ends reported from different
			// mailer threads.
			lock(endCount) {
				endDomainCount++;
				if(obj != null) {
					DomainArrayMailer aMailer = (DomainArrayMailer)obj;
					aMailer.OnEnd -= endCount;
					aMailer.OnSuccess -= succLog;
					aMailer.OnFail -= failLog;
				}
				// With 3 domains, the third end raises OnEnd with a null source and 0; clearing
				// onEnd keeps any later call from raising it again.
				if(endDomainCount >= totalDomainCount && onEnd != null) {
					onEnd(this, new ProgressEvent(null, 0));
					onEnd = null;
				}
			}
		}

		public void WriteSuccessLog(object obj, LogEvent evt)
		{
			if(onSuccess != null) onSuccess(obj, evt);
		}

		public void WriteFailLog(object obj, LogEvent evt)
		{
			if(onFail != null) onFail(obj, evt);
		}
	}
}
