/*
 * Static logger that batches log lines in memory and writes them to a daily file from a background
 * thread. Init stores the settings and starts the writer thread, so it must run before the other
 * calls. syslog queues lines under a lock on the shared list, and the writer drains that list
 * every 500 ms. rcvlog writes straight to disk and bypasses the queue.
 */
using System;
using System.Collections;
using System.Threading;
using System.Windows.Forms;

using System.IO;
using System.Text;

namespace SysLog{
	//ログ管理クラス
	public class LOG{
		//ローカル変数宣言
		private static string		LOG_DIR				= null;		//ログディレクトリ
		private static string		RCV_DIR				= null;		//受信ディレクトリ
		private static int			LOG_FLG				= 0;		//メッセージ受信保存
		private static ArrayList	arr_log				= new ArrayList();	//ログ一時格納
		private static Thread		jobman				= null;		//スレッドログ

		//初期化
		public static void Init(int log_flg,string log_path,string rcv_path){
			LOG_FLG	= log_flg;
			LOG_DIR	= log_path;
			RCV_DIR	= rcv_path;
			//スレッド登録
			jobman	= new Thread(new ThreadStart(write_log));
			jobman.IsBackground	= true;
			jobman.Start();
		}

		//終了処理
		public static void Stop(){
			// 700 ms is longer than the writer's 500 ms sleep, giving queued lines a chance to be
			// flushed before the abort.
			Thread.Sleep(700);	//スレッドが最後まで実行されるように少し待つ
			jobman.Abort();		//スレッド終了
		}

		//ログ追記
		public static void syslog(string format,params object[] args){
			if(LOG_FLG == 0)return;
			string log	= string.Format(format, args);
			string time	= System.DateTime.Now.ToString("HH:mm:ss");
			lock(arr_log) {
				arr_log.Add(time + " : " + log);
			}
		}

		//受信メール保存
		public static void rcvlog(string msgid,string source){
			if(LOG_FLG == 0)return;
			try{
				// This rejects ids that contain directory parts. RCV_DIR is concatenated directly,
				// so it must end with a separator.
				if(Path.GetFileName(msgid) != msgid)return;
				string file	= RCV_DIR + msgid + ".eml";
				using(StreamWriter	sw	= File.CreateText(file)){
					sw.WriteLine(source);
				}
			}catch{
			}
		}

		//ログファイル書き出し
		private static void write_log(){
			while(true) {
				System.Threading.Thread.Sleep(500);
				// The count is read without the lock only as a quick skip; the copy itself happens
				// under the lock.
				if(arr_log.Count == 0)continue;
				string yy	= System.DateTime.Now.Year.ToString();
				string mm	= System.DateTime.Now.ToString("MM");
				string dd	= System.DateTime.Now.ToString("dd");
				// Month and day are zero-padded, giving one file per day named year-MM-dd.log.
				string file	= LOG_DIR + "\\" + yy + "-" + mm + "-" + dd + ".log";
				try{
					using(StreamWriter	st	= new StreamWriter(file, true, Encoding.GetEncoding("Shift_JIS"))){
						lock(arr_log) {
							for(int i = 0;i < arr_log.Count;i++){
								string log	= (string)arr_log[i];
								st.WriteLine(log);
							}
							// Clearing inside the same lock keeps lines added during the write
							// from being lost.
							arr_log.Clear();
						}
					}
				}catch(Exception e){
					// If the write fails, the list is not cleared, so the lines are retried on the
					// next pass.
					MessageBox.Show(e.Message, "警告", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				}
			}
		}
	}
}
