using System;
using System.Collections;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Timers;
using System.IO;

namespace PelvaRio
{
    /// <summary>
    /// SmtpArrayMailer の概要の説明です。
    /// </summary>
    public class SmtpArrayMailer
    {
        //---------------------------------
        // Tag Field
        //---------------------------------
        private const string START_TAG = "[[";
        /// <summary>
        /// Merge tags are written as [[NAME]]. Key matching ignores case and surrounding spaces.
        /// </summary>
        private const string END_TAG = "]]";

        //---------------------------------
        // Tag Name
        //---------------------------------
        private const string EMAIL = "EMAIL";
        private const string ID = "ID";
        private const string NAME = "NAME";

        //---------------------------------
        // Server Setting
        //---------------------------------
        public string SmtpServer;
        public string SmtpFrom;
        public string SmtpID;
        public string SmtpPW;
        public int PortNo;
        public bool PopFlg;
        public string PopServer;
        public string PopID;
        public string PopPW;
        public bool MukoFlg;

        //---------------------------------
        // Field
        //---------------------------------
        private SmtpMailer listMailer;
        private JobInfo Job;
        private Log onSuccess, onFail;
        private ProgressView onEnd;

        private int totalCount = -1;

        private ArrayList connectionList;
        private ArrayList mx;
        private String heloName;
        private int mytic = 100;

        //---------------------------------
        // SubThread
        //---------------------------------
        private int MAX_SUB_THREAD;
        private int subCount;

        private int permit; // 次の送信までの待ちカウント

        //---------------------------------
        // Event
        //---------------------------------
        /// <summary>
        /// 送信成功イベント
        /// </summary>
        public event Log OnSuccess
        {
            add { onSuccess += value; }
            remove { onSuccess -= value; }
        }

        /// <summary>
        /// 送信失敗イベント
        /// </summary>
        public event Log OnFail
        {
            add { onFail += value; }
            remove { onFail -= value; }
        }

        /// <summary>
        /// 終了イベント
        /// </summary>
        public event ProgressView OnEnd
        {
            add { onEnd += value; }
            remove { onEnd -= value; }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="listMailer">ライブラリ</param>
        /// <param name="job">送信情報</param>
        public SmtpArrayMailer(SmtpMailer listMailer, JobInfo job)
        {
            this.listMailer = listMailer;
            this.Job = job;
            // The main thread counts as one of the m_JobCount3 senders, so the subthreads can make
            // up the rest.
            this.MAX_SUB_THREAD = MainForm.pSys.m_config.m_JobCount3 - 1; // サブスレッドに設定できる最大数は JobCount - 1

            // The count is taken before sending starts, because sending empties the list.
            totalCount = listMailer.address.Count;

            if (MainForm.pSys.m_config.m_HostAuto)
            {
                String email;
                String domain;
                LibGui.ParseEmail(Job.m_FromMail, out email, out domain);
                this.heloName = domain;
            }
            else
            {
                this.heloName = MainForm.pSys.m_config.m_HostName;
            }

            connectionList = new ArrayList();
        }

        /// <summary>
        /// メール送信処理
        /// </summary>
        public void Work()
        {
            System.Timers.Timer tm = new System.Timers.Timer();
            try
            {
                if (MainForm.pSys.m_config.m_SlowSend)
                {
                    permit_set();
                    tm.Elapsed += new ElapsedEventHandler(this.OnTimer);
                    tm.Interval = mytic;
                    tm.Enabled = true;
                }
                // SendMailOneToOne returns only when GetNext has nothing left. The loop also
                // covers the case where another thread was still taking addresses.
                while (listMailer.address.Count > 0)
                {
                    SendMailOneToOne(true);
                }
                // サブスレッドの終了を待ち合わせる
                while (subCount > 0)
                {
                    System.Threading.Thread.Sleep(500);
                }
                if (MainForm.pSys.m_config.m_SlowSend)
                {
                    tm.Enabled = false;
                }
            }
            catch (System.Exception e)
            {
                // Any exception that reaches here marks all addresses still queued as failed with
                // the same message.
                FailAll(e.Message);
            }
            finally
            {
                tm.Dispose();
                if (onEnd != null)
                {
                    // The end event reports 100 whether the run finished normally or failed.
                    ProgressEvent res = new ProgressEvent(SmtpServer, 100);
                    onEnd.Invoke(this, res);
                }
            }
        }

        /// <summary>
        /// サブスレッドを起動
        /// </summary>
        private bool NewThreadStart()
        {
            lock (this)
            {
                // The new thread is registered in listMailer.threads before it starts.
                Thread newThread = new Thread(new ThreadStart(this.NewThread));
                newThread.Priority = ThreadPriority.BelowNormal;
                newThread.IsBackground = true;
                newThread.Name = "S," + this.SmtpServer;
                this.listMailer.threads.Add(newThread);
                // Counted before it runs, so the main thread sees it at once.
                this.subCount++;
                newThread.Start();
                return true;
            }
        }

        /// <summary>
        /// 新スレッドの処理
        /// </summary>
        private void NewThread()
        {
            // NewThreadStart counted this thread; Work waits for subCount to drop back to zero.
            SendMailOneToOne( false );
            lock (this)
            {
                this.subCount--;
            }
        }

        /// <summary>
        /// メール送信処理
        /// </summary>
        private void SendMailOneToOne(bool isMainThread)
        {
            if (listMailer.address.Count <= 0)
            {
                return;
            }

            bool Slow = MainForm.pSys.m_config.m_SlowSend;
            Row address = null;
            bool connected = false;
            // Each thread owns its own Mailer. One connection is reused for many recipients until
            // a step fails and closes it.
            Mailer mailer = new Mailer();
            // Addresses are taken from a list shared with every subthread, so each address is sent
            // by exactly one thread.
            address = GetNext();
            while (address != null)
            {
                // Throttling gates every thread through the shared permit counter. Only subthreads
                // are never started in that mode.
                while(Slow && permit > 0)
                {
                    System.Threading.Thread.Sleep(mytic);
                }
                if (Slow)
                {
                    // Restarting the count right after passing the gate spaces sends evenly.
                    this.permit_set();
                }
                String sendTo = address.ID + "@" + address.Domain;
                // Reconnects only after a failure has cleared connected. The address in hand at that
                // time is failed with a "[1]" message and not retried.
                if (!connected)
                {
                    try
                    {
                        ConnectAndHelo(mailer, mx);
                        connected = true;
                    }
                    catch (System.Exception e)
                    {
                        connected = false;
                        Fail(address, "[1] " + e.Message);
                        mailer.Close();
                        System.Threading.Thread.Sleep(500);
                        // A subthread ends on a connect failure. The main thread goes on to the
                        // next address and tries to connect again.
                        if (!isMainThread) break;
                    }
                }

                if (connected)
                {
                    if (!Slow)
                    {
                        // Only the main thread starts subthreads, and only when not throttling.
                        // While subCount is below the limit, it starts at most one subthread per
                        // message it sends.
                        if (isMainThread && subCount < MAX_SUB_THREAD)
                        {
                            NewThreadStart();
                        }
                    }

                    try
                    {
                        String fromAddress = SmtpFrom;
                        mailer.MailFrom(fromAddress);
                    }
                    catch (System.Exception e)
                    {
                        Fail(address, "[2] " + e.Message);
                        mailer.Close();
                        connected = false;
                        System.Threading.Thread.Sleep(500);
                        address = GetNext();
                        continue;
                    }

                    try
                    {
                        mailer.RcptTo(address.MemberName, sendTo, this.Job.m_Encode);
                    }
                    catch (System.Exception e)
                    {
                        Fail(address, "[3] " + e.Message);
                        mailer.Close();
                        connected = false;
                        System.Threading.Thread.Sleep(500);
                        address = GetNext();
                        continue;
                    }
                
                    try
                    {
                        if (Job.m_NoSend != 1)
                        {
                            SendBody(mailer, address);
                        }
                        else
                        {
                            // When m_NoSend is 1, the transaction is reset instead of sending
                            // DATA, and the address is still reported as a success.
                            mailer.Rset ();
                        }
                        Success(address);
                    }
                    catch (System.Exception e)
                    {
                        Fail(address, "[4] " + e.Message);
                        mailer.Close();
                        connected = false;
                        System.Threading.Thread.Sleep(500);
                    }
                }
                // Reached after a success or a "[4]" failure. The "[2]" and "[3]" failures fetch
                // the next address themselves.
                address = GetNext();
            }
            mailer.Close();
        }

        /// <summary>
        /// メール送信データ作成処理
        /// </summary>
        /// <param name="mailer">SendMailコネクション</param>
        /// <param name="toAddress">送信先宛先アドレス</param>
        private void SendBody(Mailer mailer, Row toAddress)
        {
            string sendTo = null;
            Hashtable hash = new Hashtable();

            sendTo = toAddress.ID + "@" + toAddress.Domain;

            hash[EMAIL] = sendTo;
            hash[NAME] = toAddress.MemberName;
            hash[ID] = toAddress.MemberID;

            String mailData = null;
            string encode;
            string name;

            // Only the To header display name has the bracket prefix removed. RcptTo still
            // receives the raw MemberName.
            purge_subgroup(toAddress.MemberName, out name);
            encode = UTIL.ToEncoding(name, this.Job.m_Encode);
            mailData += "To: " + encode + "<" + sendTo + ">\r\n";
            String fromAddress = SmtpFrom;

            encode = UTIL.ToEncoding(Job.m_FromName, this.Job.m_Encode);
            mailData += "From: " + encode + "<" + fromAddress + ">\r\n";

            encode = UTIL.ToEncoding(MergeContext(Job.m_Subject, hash), this.Job.m_Encode);
            mailData += "Subject: " + encode + "\r\n";

            mailData += "MIME-Version: 1.0\r\n";

            if (Job.m_ReplyTo != null && Job.m_ReplyTo.Length > 0)
            {
                mailData += "Reply-To: <" + Job.m_ReplyTo + ">\r\n";
            }
            // The "r" format always ends in "GMT", and that suffix is replaced with the fixed
            // offset text.
            mailData += "Date: " + System.DateTime.Now.ToString("r", DateTimeFormatInfo.CurrentInfo).Replace("GMT", "+0900") + "\r\n";

            //---------------------------------
            // BodyPart
            //--------------------------------
            string bodyPart = null;

            // データを作成
            string srcData;
            string src = LibGui.ParseDenyTag(Job.m_Source, Job.m_FromMail, Job.m_Type, Job.m_Kind);
            // The deny address is put in before MergeContext runs, because MergeContext drops any
            // tag it has no key for, and [[DENY_EMAIL]] would be lost.
            srcData = src.Replace("[[DENY_EMAIL]]", sendTo);
            // 送信先IDを置換
            bodyPart = UTIL.MakeTextPart(MergeContext(srcData, hash), this.Job.m_Encode, this.Job.m_Kind);

            mailData += bodyPart;
            mailer.Data( mailData);
        }

        /// <summary>
        /// 送信スピード管理
        /// </summary>
        private void permit_set()
        {
            // Sets the number of timer ticks to wait before the next send. With mytic = 100 this
            // is 10 ticks per second × 3600 / m_SlowTime. For example, m_SlowTime = 3600 gives 10
            // ticks (one mail per second), so m_SlowTime is the number of mails per hour. The
            // division is integer division. An m_SlowTime of zero throws DivideByZeroException,
            // which Work catches, and it then fails every remaining address.
            this.permit = 1000 / this.mytic * 3600 / MainForm.pSys.m_config.m_SlowTime;
        }
        private void OnTimer(object source, System.Timers.ElapsedEventArgs e)
        {
            // Runs on a timer thread and counts permit down to zero. Senders spin on permit > 0 in
            // mytic steps.
            if (this.permit > 0) this.permit--;
        }
        /// <summary>
        /// コネクション確認処理
        /// </summary>
        /// <param name="mailer">SendMailコネクション</param>
        private void ConnectAndHelo(Mailer mailer, ArrayList mx)
        {
            try
            {
                // When PopFlg is set, POP login is done before each SMTP connection.
                if ( PopFlg && !UTIL.pop_check( PopServer, PopID, PopPW) )
                        throw new Exception( "001 Cannot login to pop3");                    

                mailer.Connect(SmtpServer, PortNo);
                mailer.Helo(heloName);
                mailer.AuthLogin( this.SmtpID, this.SmtpPW);
                // Counted only after connect, HELO and AUTH have all succeeded.
                System.Threading.Interlocked.Increment(ref Mailer.smtpCount);
            }
            catch (System.Exception e)
            {
                // A POP failure keeps its "001" text. Every other connect, HELO or AUTH error is
                // reported as "554 Cannot connect to smtp".
                if (e.Message.Substring(0, 3) == "001") { throw new System.IO.IOException(e.Message); }
                throw new System.IO.IOException("554 Cannot connect to smtp");
            }
        }

        /// <summary>
        /// コレクションから次の送信先を取り出す。
        /// </summary>
        private Row GetNext()
        {
            Row address = null;
            try
            {
                // Locks the shared list so that a read of item 0 and its removal cannot interleave
                // with another thread.
                lock (listMailer.address)
                {
                    if (listMailer.address.Count > 0)
                    {
                        address = (Row) listMailer.address[0];
                        listMailer.address.RemoveAt(0);
                    }
                }
                return address;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 送信失敗処理
        /// </summary>
        /// <param name="row">送信失敗した送信先</param>
        /// <param name="msg">エラーメッセージ</param>
        private void Fail(Row row, String msg)
        {
            row.Log = msg;
            try
            {
                int.Parse(row.Log.Substring(0, 3));
            }
            catch (System.Exception)
            {
            }
            if (onFail != null)
            {
                onFail.Invoke(this, new LogEvent(row));
            }
        }

        /// <summary>
        /// 送信成功処理
        /// </summary>
        /// <param name="row">送信に成功した送信先</param>
        private void Success(Row row)
        {
            LogEvent e = new LogEvent(row);
            if (onSuccess != null) { onSuccess.Invoke(this, e); }
        }

        /// <summary>
        /// コレクションの中身を全てを失敗処理にする
        /// </summary>
        private void FailAll(string msg)
        {
            try
            {
                Row address;
                // Holding this lock while draining keeps NewThreadStart from registering a thread
                // at the same time.
                lock (this)
                {
                    while ((address = GetNext()) != null)
                    {
                        Fail(address, msg);
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }

        // --------------------------------------------------------
        //  To の if 分岐
        // --------------------------------------------------------
        private void purge_subgroup(string src, out string ans)
        {
            ans = "";
            if (src == null || src == "") return;

            // A name of the form "[group]Name" yields "Name". "[group" with no closing bracket
            // yields an empty string. A name that does not start with "[" is used as is.
            if (src.Substring(0, 1) != "[") //　[ ではないので、判定しない
            {
                ans = src;
                return;
            }

            // [ で始まっているので、判定
            int p = src.IndexOf(']');
            if (p < 0) return;                      // 見つからない -> 空のまま
            ans = src.Substring(p + 1);       // 見つかった ->  ] 以降を送り先とする。
        }

        /// <summary>
        /// 本文中に置換タグが存在するかどうかを調べる。
        /// </summary>
        /// <param name="data">置換タグが存在するかどうかを調べる文字列</param>
        /// <returns>true:存在する　false:存在しない</returns>
        private bool ContainsMergeTag(string data)
        {
            string dataWork = data;
            while (true)
            {
                int startIndex = dataWork.IndexOf(START_TAG);
                int endIndex = dataWork.IndexOf(END_TAG);
                if (startIndex < endIndex && startIndex >= 0 && endIndex >= 0)
                {
                    // The deny tag alone does not count as a merge tag. Scanning moves past it and
                    // keeps looking for another tag.
                    bool result = !(dataWork.Substring(startIndex, endIndex - startIndex + END_TAG.Length).Trim().Equals("[[受信拒否タグ]]"));
                    if (result)
                    {
                        return result;
                    }
                    dataWork = dataWork.Substring(endIndex + END_TAG.Length);
                    continue;
                }
                else
                {
                    break;
                }
            }
            return false;
        }

        /// <summary>
        /// 本文に列が持つ項目を挿入する。<BR/>
        /// 挿入に成功した場合はその挿入結果を返し、
        /// 挿入できなかった場合は引数のbodyを返す。
        /// </summary>
        /// <param name="body">挿入箇所を持つデータ</param>
        /// <param name="hash">項目ハッシュ</param>
        /// <returns>挿入結果</returns>
        private string MergeContext(string body, Hashtable hash)
        {
            StringBuilder replaced = new StringBuilder ();
            String data = body;
            bool replaceFlag = false;
            // Without any merge tag the body is returned unchanged.
            if (ContainsMergeTag(data))
            {
                while (true)
                {
                    // TAG内の文字列を取得
                    int startIndex = data.IndexOf(START_TAG);
                    int endIndex = startIndex < 0 ? -1 : data.IndexOf(END_TAG, startIndex);
                    if (startIndex != -1 && endIndex != -1)
                    {
                        replaceFlag = true;
                        replaced.Append(data.Substring(0, startIndex));
                        ICollection keys = hash.Keys;
                        IEnumerator enumerator = keys.GetEnumerator();
                        // The tag name is trimmed and upper-cased, so "[[ name ]]" matches the
                        // NAME key. For example, "Hi [[ name ]]" with NAME = "Taro" gives "Hi
                        // Taro". A tag with no matching key is removed from the text.
                        string tagStr = data.Substring(startIndex + START_TAG.Length, endIndex - (startIndex + START_TAG.Length)).Trim().ToUpper();
                        while (enumerator.MoveNext())
                        {
                            String key = (String)enumerator.Current;
                            key = key.Trim();
                            if (key.ToUpper().Equals(tagStr))
                            {
                                replaced.Append((String)hash[key]);
                            }
                        }
                        data = data.Substring(endIndex + END_TAG.Length);
                    }
                    else if (replaceFlag)
                    {
                        break;
                    }
                }
                replaced.Append(data);
            }
            if (replaceFlag)
            {
                return replaced.ToString();
            }
            return body;
        }
    }
}
