/*
 * Sends one job's mail to the recipients of a single domain, by looking up the domain's MX hosts
 * and talking SMTP to them through Mailer. Work runs the send loop on the calling thread and, when
 * slow sending is off, starts up to MAX_SUB_THREAD helper threads that take rows from the same
 * shared list through GetNext. subCount tracks live helpers, and Work polls until it falls to zero
 * before raising OnEnd from its finally block. Rows are reported through OnSuccess or OnFail.
 * Job.m_Type 1 sends one merged message per recipient, while other types put up to 10 recipients
 * on one shared message.
 */
using System;
using System.Collections;
using System.Text;
using System.Threading;

using System.IO;
using System.Timers;

namespace PelvaRio{
	
	/// <summary>
	/// Summary description for DomainArrayMailer.
	/// </summary>
	public class DomainArrayMailer{
		
		//ContainTemplate-s_Start
		private const string START_TAG = "[[";
		/// <summary>
		/// Merge tags are written between START_TAG and this marker. MergeContext compares the
		/// trimmed inner text, ignoring case, with the EMAIL, ID and NAME keys.
		/// </summary>
		private const string END_TAG = "]]";
		private const string EMAIL = "EMAIL";
		private const string ID = "ID";
		private const string NAME = "NAME";
		//ContainTemplate-s_End
		
		
		public string		domain;
		DomainMailer		listMailer;
		
		/// <summary>
		/// Queue of Row recipients shared by the main and helper threads. GetNext removes rows from
		/// the front while holding a lock on this list.
		/// </summary>
		private ArrayList array;
		
		
		private JobInfo	Job;
		
		private Log onSuccess;
		private Log onFail;
		private ProgressView onEnd;
		
        public event Log OnSuccess
        {
            add { lock (this) { onSuccess += value; } }
            remove { lock (this) { onSuccess -= value; } }
        }
		
        public event Log OnFail
        {
            add { lock (this) { onFail += value; } }
            remove { lock (this) { onFail -= value; } }
        }
		
        public event ProgressView OnEnd
        {
            add { lock (this) { onEnd += value; } }
            remove { lock (this) { onEnd -= value; } }
        }
		
		private ArrayList				connectionList;
		/// <summary>
		/// Host names that ConnectAndHelo tries in order. LookupMX fills it once in Work before any
		/// helper thread exists, and afterwards it is only read.
		/// </summary>
		private ArrayList				mx;
		
		
		string heloName;
		
		/// <summary>
		/// Helpers only, because Work's own thread also sends: an m_JobCount2 of 4 allows 3
		/// helpers.
		/// </summary>
		int MAX_SUB_THREAD;
		int subCount;
		/// <summary>
		/// In slow-send mode, the timer ticks still to wait before the next recipient. permit_set
		/// sets it and OnTimer counts it down.
		/// </summary>
		int permit;
		
		private int totalCount = -1;
		/// <summary>
		/// Timer interval in milliseconds, and also the sleep step used while waiting for permit to
		/// reach zero.
		/// </summary>
		private int mytic = 100;
		
		
		public DomainArrayMailer(DomainMailer listMailer,ArrayList array,string domain,JobInfo job){
			
			this.listMailer	= listMailer;
			this.array		= array;
			this.domain		= domain;
			this.Job		= job;
			
			MAX_SUB_THREAD = MainForm.pSys.m_config.m_JobCount2 - 1;//subthread count, main thread not included
			
			totalCount = array.Count;
			
			
			// With automatic host naming, the HELO name is the second output of ParseEmail applied
			// to the From address.
			if( MainForm.pSys.m_config.m_HostAuto ){
				String from_name;
				LibGui.ParseEmail( Job.m_FromMail, out from_name, out heloName);
			}else{
				heloName = MainForm.pSys.m_config.m_HostName;
			}
			
			connectionList	= new ArrayList();
		}
		
		public void Work(){
			System.Timers.Timer aTimer = new System.Timers.Timer();
			try{
				
				// The timer starts before the MX lookup, so permit is already counting down when
				// the first row is taken.
				if( MainForm.pSys.m_config.m_SlowSend){
					permit_set();
					aTimer.Elapsed+=new ElapsedEventHandler(OnTimer);
					aTimer.Interval = mytic;
					aTimer.Enabled=true;
				}
				
				LookupMX();
				
				
				// The main thread does not stop when a connection fails, so this loop repeats
				// until every row has been taken, with each of them sent or failed.
				while( array.Count>0 ){
					if( Job.m_Type== 1 ){//one to one
						SendMailOneToOne(true);
					}else{
						SendMailOneToN(true);
					}
				}
				
				// Helpers may still hold rows in flight, so OnEnd waits for them by polling every
				// 500 ms.
				while(subCount>0){
					System.Threading.Thread.Sleep(500);
				}
				
				if( MainForm.pSys.m_config.m_SlowSend){
					aTimer.Enabled=false;
				}
				
				
			}catch(Exception e){
				// An MX lookup failure ends up here, and every row still queued is failed with the
				// same message.
				FailAll(e.Message);
			}finally{
				aTimer.Dispose();
				if( onEnd != null){
					ProgressEvent pe=new ProgressEvent(this.domain,100);
					onEnd(this,pe);
				}
			}
		}
		
		private bool NewThreadStart(){
			Thread	thread;
			lock(this){
				thread			= new Thread(new ThreadStart(NewThread));
				thread.Priority	= ThreadPriority.BelowNormal;
				thread.IsBackground = true;
				thread.Name = "S," + domain;
				// The thread is registered in the owner's thread list before it starts.
				listMailer.threads.Add(thread);//registered
				this.subCount++;	// counted before it runs, so the main thread sees it at once
				thread.Start();
				return true;
			}
		}
		
		
		//subcall
		private void NewThread(){
			// A helper runs the same loop with isMainThread false, so it exits at its first
			// connection failure instead of moving on.
			if( Job.m_Type== 1 ){//one to one
				SendMailOneToOne( false );
			}else{
				SendMailOneToN( false );
			}
			
			//decrease
			lock(this){
				this.subCount--;
			}
		}
		
		//one to one
		private void SendMailOneToOne(bool isMainThread){
			
			// A single connection is reused from row to row. After any SMTP error it is closed,
			// and the next row reconnects.
			if( array.Count <= 0 ){
				return;
			}
			
			bool cont = MainForm.pSys.m_config.m_SlowSend;
			Row toAddress = null;
			
			bool connected = false;
			Mailer mailer = new Mailer();
			
			while ((toAddress = GetNext()) != null){
			
				// Helpers are never started in slow-send mode, so only the main thread waits here.
				while(cont && permit>0){
					Thread.Sleep(mytic);
				}
				if( cont){
					permit_set();
				}
				
				string rcptTo = toAddress.ID + "@" + toAddress.Domain;
				
				// If the connection fails, the row is logged with [1]. The main thread goes on to
				// the next row, which tries to reconnect.
				if( connected == false){
					try{
						ConnectAndHelo(mailer,mx);
						connected = true;
					}catch(Exception e){
						connected = false;
						Fail(toAddress, "[1] " + e.Message);
						mailer.Close();
						Thread.Sleep(500);
						if(isMainThread == false){
							break;
						}
					}
				}
				 
				if (connected){
				
					// Only the main thread spawns helpers, at most one for each connected row,
					// until subCount reaches MAX_SUB_THREAD.
					if(cont==false){
						//if NO slow send, new thread starts.
						//two conditon must be sactified
						if( isMainThread && this.subCount<MAX_SUB_THREAD ){
							NewThreadStart();
						}
					}
				
					// The codes [2], [3] and [4] mark the SMTP stage that failed: MAIL FROM, RCPT
					// TO and DATA.
					try{
						String fromAddress = Job.m_FromMail;
						mailer.MailFrom(fromAddress);
					}catch(Exception e){
						Fail(toAddress, "[2] " + e.Message);
						mailer.Close();
						connected = false;
						Thread.Sleep(500);
						continue;
					}
				
					try{
						mailer.RcptTo( toAddress.MemberName, rcptTo, Job.m_Encode);
					}catch(Exception e){
						Fail(toAddress, "[3] " + e.Message);
						mailer.Close();
						connected = false;
						Thread.Sleep(500);
						continue;
					}
					
					try{
						// When m_NoSend is 1, the recipient is accepted and then reset, so no body
						// is sent, yet the row is still reported as a success.
						if ( Job.m_NoSend != 1 ){
							SendBody(mailer, toAddress);
						}else{
							mailer.Rset();
						}
						Success(toAddress);
					}catch(Exception e){
						Fail(toAddress, "[4] " + e.Message);
						mailer.Close();
						connected = false;
						Thread.Sleep(500);
					}
				}
			}
			
			mailer.Close();
		}
		
		
		//one to N
		private void SendMailOneToN(bool isMainThread){
			if( array.Count <= 0 ){
				return;
			}
			
			
			bool cont = MainForm.pSys.m_config.m_SlowSend;
			
			// One MAIL FROM is sent per transaction. The flag is cleared after each batch is sent
			// and on every reconnect.
			bool mailFromSent = false;
			Row toAddress = null;
			bool connected = false;
			
			
			Mailer mailer = new Mailer();
			
			// Rows accepted by RCPT TO in the open transaction, waiting for a shared DATA.
			ArrayList successList	= new ArrayList();
			
			while ((toAddress = GetNext()) != null){
			
				while(cont && permit>0){
					Thread.Sleep(mytic);
				}
				if( cont){
					permit_set();
				}
				
				string rcptTo = toAddress.ID + "@" + toAddress.Domain;
				
				if( connected == false){
					try{
						ConnectAndHelo(mailer,mx);
						connected	= true;
						mailFromSent= false;
					}catch(Exception e){
						connected = false;
						Fail(toAddress, "[1] " + e.Message);
						mailer.Close();
						Thread.Sleep(500);
						if(isMainThread == false){
							break;
						} 
					}
				}
				
				if (connected){
					if(cont==false){
						//if NO slow send, new thread starts.
						//two conditon must be sactified
						if( isMainThread && this.subCount<MAX_SUB_THREAD ){
							NewThreadStart();
						}
					}
					if(mailFromSent == false){//only once
						try{
							String fromAddress = Job.m_FromMail;
							mailer.MailFrom(fromAddress);
							mailFromSent = true;
						}catch(Exception e){
							Fail(toAddress, "[2] " + e.Message);
							mailer.Close();
							connected = false;
							Thread.Sleep(500);
							continue;
						}
					}
				
					try{
						mailer.RcptTo( toAddress.MemberName, rcptTo, Job.m_Encode);
					}catch(Exception e){
						// A refused recipient leaves the transaction open for the batch already accepted.
						Fail(toAddress, "[3] " + e.Message);
						continue;
					}
					
					successList.Add(toAddress);
					
					// The tenth accepted recipient triggers a single DATA built without a row. For
					// example, 23 accepted rows go out as 10, 10, then 3 at the tail.
					if(successList.Count >= 10){//10以上になったので、送る
									
						try{
							if ( Job.m_NoSend != 1){
								SendBody(mailer, null);
							}else{
								mailer.Rset();
							}
							
							for(int i=0;i<successList.Count;i++){
								Row row = (Row)successList[i];
								this.Success(row);
							}
							
							successList.Clear();
							mailFromSent = false;
							
						}catch(Exception e){
							
							// A DATA failure fails every row in the batch with [4], and then
							// forces a reconnect.
							for(int i=0;i<successList.Count;i++){
								Row row = (Row)successList[i];
								this.Fail(row,"[4] "+e.Message);
							}
							successList.Clear();
							mailer.Close();
							connected = false;
							Thread.Sleep(500);
						}
					}
				}
			}
			
			// The tail batch is sent here with fewer than 10 recipients, or reset when m_NoSend is 1.
			// If the connection dropped earlier, this fails and every row left is logged with code [5].
			if( successList.Count>0 ){
			
				try{
					if ( Job.m_NoSend == 1 ){
						mailer.Rset();
					}else if(Job.m_Source != null){
						SendBody(mailer, null);
					}
					for(int i=0;i<successList.Count;i++){
						Row row = (Row)successList[i];
						this.Success( row );
					}
				}catch(Exception e){
					for(int i=0;i<successList.Count;i++){
						Row row = (Row)successList[i];
						this.Fail(row,"[5] " + e.Message);
					}
				}
			}
			mailer.Close();
		}
		
		
		/// <summary>
		/// Builds the whole header block and body as one string and hands it to mailer.Data. For
		/// type 1 the row must be non-null and its values fill the merge hash. Other types are
		/// called with null and use the job-wide fields.
		/// </summary>
		private void SendBody(Mailer mailer,Row toAddress){
			
			//ContainTemplate-s_Start
			string toEMail = null, body = null, fromAddress, fromName, subject;
			Hashtable hash = new Hashtable();
			if( Job.m_Type== 1 ){
				toEMail = toAddress.ID + "@" + toAddress.Domain;
				hash[EMAIL] = toEMail;
				hash[NAME] = toAddress.MemberName;
				hash[ID] = toAddress.MemberID;
			}
			//ContainTemplate-s_End

			string h;

			if( Job.m_Type == 1){
				string nongroup;
				// A leading bracketed prefix is dropped from the member name before encoding.
				purge_subgroup(toAddress.MemberName,out nongroup);

				h = UTIL.ToEncoding(nongroup, Job.m_Encode);
				h = "To: "+ h + "<" + toEMail + ">\r\n";  
			}else{
				// Without m_RcptName, no To header is written at all.
				if( Job.m_RcptName!=null && Job.m_RcptName.Length>0 ){
					h = UTIL.ToEncoding(Job.m_RcptName, Job.m_Encode);
					h = "To: "+ h + "<>\r\n";
				} else {
					h = "";
				}
			}
				
			fromAddress = Job.m_FromMail;
			fromName= UTIL.ToEncoding(Job.m_FromName, Job.m_Encode);
				
			h = h + "From: " + fromName + "<" + fromAddress + ">\r\n"; 
				
				
			//Subject
			if( Job.m_Type==1 ){				
				// Only type 1 subjects go through MergeContext, with the recipient's values.
				subject = UTIL.ToEncoding(MergeContext(this.Job.m_Subject, hash), Job.m_Encode);
			}else{
				subject = UTIL.ToEncoding(Job.m_Subject, Job.m_Encode); 
			}
			h = h + "Subject: " + subject + "\r\n";
			
			//MIME
			h = h + "MIME-Version: 1.0\r\n";
			
			//Mail 返信アドレス
			if( Job.m_ReplyTo!=null && Job.m_ReplyTo.Length>0 ){
				h = h + "Reply-To: <" + Job.m_ReplyTo  + ">\r\n"; 
			}
			
			
			//送信日時の挿入
			DateTime time = DateTime.Now;
			string strTime = time.ToString("r",System.Globalization.DateTimeFormatInfo.CurrentInfo);
			// The "r" pattern prints the local time unchanged, with a literal GMT suffix. That
			// suffix is swapped here for a fixed +0900 offset.
			strTime = strTime.Replace("GMT", "+0900");
			h = h + "Date: " + strTime + "\r\n";
			
			//Message Body
			string bd;
			
			if( Job.m_Type==1){
				string denytag = LibGui.ParseDenyTag( Job.m_Source, Job.m_FromMail, Job.m_Type, Job.m_Kind );
				// The [[DENY_EMAIL]] placeholder gets the recipient address before merging.
				// ContainsMergeTag skips the one literal tag it compares at that line.
				string actdeny = denytag.Replace("[[DENY_EMAIL]]", toEMail);
				bd = UTIL.MakeTextPart(MergeContext(actdeny,hash), Job.m_Encode, Job.m_Kind );
			}else{
				string denytag = LibGui.ParseDenyTag( Job.m_Source, Job.m_FromMail, Job.m_Type, Job.m_Kind );
				bd = UTIL.MakeTextPart( denytag, Job.m_Encode, Job.m_Kind );
			}
			
			h = h + bd;	//body
			mailer.Data(h);
			
		}
		
		private void permit_set(){
			// Integer arithmetic. With mytic 100 and m_SlowTime 3600, the result is 10 × 3600 /
			// 3600 = 10 ticks, which is one second per recipient, or m_SlowTime recipients per
			// hour.
			this.permit = 1000 / mytic * 3600 / MainForm.pSys.m_config.m_SlowTime;
		}
		
		/// <summary>
		/// Runs on a timer thread and stops at zero.
		/// </summary>
		private void OnTimer(Object source, ElapsedEventArgs e){
			if( permit>0 )permit--;
		}
		
		//****************************************
		//接続してhelo
		//一つでもつながればＯＫとする。
		private void ConnectAndHelo(Mailer mailer, ArrayList mx){
			// Tries each MX host on port 25 and stops at the first one that accepts both the
			// connection and HELO. If every host fails, only the last error is rethrown, as an
			// IOException. An empty or null list throws a 554 message.
			if(mx != null && mx.Count>0){
				for(int i=0;i<mx.Count;i++){
					try{
						int port = 25;
						mailer.Connect( (String)mx[i],port);
						mailer.Helo( heloName );
						break;
					}catch(Exception es){
						if(i>=mx.Count-1){//一つもできない
							throw new System.IO.IOException(es.Message);
						}
					}
				}
			}
			else {
				throw new System.IO.IOException("554 Cannot connect to smtp");
			}
		}

		/// <summary>
		/// Returns null once the queue is empty, which ends every send loop. Any exception is also
		/// turned into null.
		/// </summary>
		private	Row GetNext(){
			Row row = null;
			try
			{
				lock(this.array)
				{
					if(array.Count > 0){
						row = (Row)array[0];
						array.RemoveAt(0);
					}
				}
				return(row);
			}
			catch(System.Exception)
			{
				return null;
			}
		}
		
		
		//************************************************************
		//DNSからMXを取得
		
		private void LookupMX()
		{
			NSLookup lkup = new NSLookup();
			// The DNS servers are asked in order until one returns MX records.
			for(int i=0;i<DEF.DNS.Count && (mx == null || mx.Count <= 0);i++){ 
				try{
					mx = lkup.getMX((string)DEF.DNS[i],domain);
				}
				catch(System.Exception)
				{
				}
			}
			
			// If no DNS server returns MX records but the domain resolves to an address, the
			// domain itself becomes the only host. Any failure here throws a 554 message, and Work
			// turns that into FailAll.
			if(mx == null || mx.Count <= 0){
				try{
					System.Net.IPHostEntry host = System.Net.Dns.Resolve(domain);
					if(host == null || host.AddressList == null || host.AddressList.Length <= 0){
						throw new System.Exception("554 Cannot find MX Server");
					}
					mx = new ArrayList();
					mx.Add(domain);
				}catch(System.Exception){
					throw new System.Exception("554 Cannot find MX Server");
				}
			}
		}
		
		
		private void Fail(Row row, string msg){
			
			// Handlers read the failure reason from row.Log, so it is set before OnFail is raised.
			row.Log = msg;
			try{
				int.Parse(row.Log.Substring(0,3));
			}
			catch(System.Exception){}
			if(onFail!=null)
			{
				onFail(this,new LogEvent(row));
			}
		}
		
		private void Success(Row row){
			
			LogEvent aLogEvent = new LogEvent(row);
			if(onSuccess!=null)
			{
				onSuccess(this,aLogEvent);
			}
		}
		
		/// <summary>
		/// Drains every remaining row and fails each one with the same message. Exceptions are
		/// swallowed.
		/// </summary>
		private void FailAll(string msg){
			try
			{
				Row row;
				lock(this)
				{
					while((row = GetNext()) != null)
						this.Fail(row, msg);
				}
			}
			catch (System.Exception){}
		}
		
		
		/// <summary>
		/// "[A]Taro" becomes "Taro". A name that does not start with "[" is kept as is. A "[" with
		/// no "]", a null name or an empty name gives "".
		/// </summary>
		private void purge_subgroup(string src, out string ans)
		{
			ans = "";
			if(src == null || src == "" ) return;
				
			if( src.Substring(0,1) != "[" ){
				ans = src;
				return;
			}
			int i = src.IndexOf(']');
			if( i<0 ){return;}
			ans = src.Substring(i+1);
		}


		//ContainTemplate機能sub-s_Start
		private bool ContainsMergeTag(string data){
			
			// Checks the pairs from left to right and returns true at the first bracketed tag that
			// is not the excluded literal tag. In "]] [[X]]" the first end marker comes before the
			// first start marker, so the scan stops and returns false.
			string temp = data;
			
			while(true){
				int start = temp.IndexOf(START_TAG);
				int end = temp.IndexOf(END_TAG);
				
				if(start >= end || start < 0 || end < 0){
					break;
				}
				
				//拒否タグは置き換え処理に入らないように修正。
				bool retval = !temp.Substring(start, end - start + END_TAG.Length).Trim()
							 .Equals("[[受信拒否タグ]]");
				if(retval){
					return(retval);
				}
				temp = temp.Substring(end + END_TAG.Length);
			}
			return(false);
		}
		//ContainTemplate機能sub-e_Start

		//ContainTemplate機能_Start
		//メール本文のタグ置き換え**************************************
		//body

		private string MergeContext(string body, Hashtable hash){
			
			// Runs only when ContainsMergeTag finds a tag. Each tag is replaced by the value whose
			// trimmed key matches it, ignoring case. A tag with no matching key, including one
			// ContainsMergeTag skipped, is dropped. With NAME set to "Sato", "Dear [[name]]"
			// becomes "Dear Sato".
			string start_tag = START_TAG;
			string end_tag = END_TAG;
			
			
			StringBuilder replaced = new StringBuilder();
			string data = body;
			
			bool replace = false;
			
			//ContainTemplate機能sub-s_Start
			if(ContainsMergeTag(data))
			{
				//置き換え処理をはじめる
				while(true)
				{
					int start = data.IndexOf(start_tag);
					// The end marker is searched for from the start marker onward, so a stray "]]"
					// earlier in the text is never paired.
					int end = start < 0 ? -1 : data.IndexOf(end_tag, start);
					if(start != -1 && end != -1)
					{
						replace = true;
						//置換対象文字列の開始地点までの文字はそのまま生成対象文字列に代入し、
						replaced.Append(data.Substring(0,start));
						
						//生成対象文字列の生成
						//置換対象文字列を"[["タグ"]]"の形式で保持しているHashtableにあるか探す。
						
						//Hashtableのキーを列挙する
						ICollection keys = hash.Keys;
						
						//Hashtableのキー値でイテレートするIEnumerator
						IEnumerator e = keys.GetEnumerator();
						
						//[["]]を取り除いたタグ
						string tag =  data.Substring(start + start_tag.Length, 
							(end - (start + start_tag.Length))).Trim().ToUpper();
						
						//置き換え対象データ。
						while(e.MoveNext())
						{
							string key = ((string)e.Current).Trim();
							
							//タグと等しかったら、生成対象文字列に生成した文字列を加える。
							if(key.ToUpper().Equals(tag))
							{
								replaced.Append((string)hash[key]);
							}
						}
						//置き換えの終わった対象文字列に穴を開け、
						//残りの文字列について処理を繰り返し
						data = data.Substring(end + end_tag.Length);
					}
					else if(replace) 
					{
						//生成した文字列があったら、加入して、生成物を返す。
						break;
					}
				}
				// The text after the last tag is appended unchanged.
				replaced.Append(data);
			}
			
			//生成対象文字列があったら、生成物を返す。
			if(replace)
			{
				// If no tag was replaced, the original body is returned.
				return(replaced.ToString());
			}
			//なかったら置換対象文字列をそのまま返す。
			return(body);
			//ContainTemplate機能sub-e_End
			//ContainTemplate機能_End
		}
	}
}
