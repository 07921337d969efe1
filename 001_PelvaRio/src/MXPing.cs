/*
 * Measures how quickly mail servers answer on the SMTP port and finds the mail hosts for a domain.
 * Ping times a connection to port 25, one read of the greeting and a QUIT; GetFastServer calls
 * Ping for each host and picks one. LookupMX asks the DNS servers listed in DEF.DNS for MX records
 * and falls back to the bare domain when that domain resolves.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Net;
using System.Net.Sockets;

namespace PelvaRio
{
	/// <summary>
	/// メールサーバーの応答時間を測定します。
	/// </summary>
	public class MXPing
	{
		/// <summary>エラーの場合</summary>
		const int SOCKET_ERROR = (-1);

		/// <summary>ICMP エコー要求</summary>
		const int ICMP_ECHO = 0x08;

		public MXPing()
		{
		}

		public static int Ping(string hostName)
		{
			DateTime start = DateTime.Now;

			// TCP
			TcpClient tcpClient = new TcpClient(hostName, 25);
			// The constructor has already connected, so these 500 ms limits cover only the
			// greeting read and the QUIT write, while the measured time also includes the connect.
			tcpClient.SendTimeout = 500;
			tcpClient.ReceiveTimeout = 500;
			try {
				Stream stream = tcpClient.GetStream();

				ReadLine(stream);
				WriteLine(stream, "Quit\r\n");
			} finally {
				tcpClient.Close();
			}

			DateTime end = DateTime.Now;

			TimeSpan diff = end - start;

			return (int) diff.TotalMilliseconds;
		}//public static int Ping(string hostName)

		public static string GetFastServer(ArrayList hostNames)
		{
			if( hostNames.Count <= 1  ) return (string) hostNames[0];

			int time = -1;		// 最速の応答時間
			int pingTime = -1;
			string name = null;
			foreach( string str in hostNames )
			{
				try
				{
					pingTime = Ping(str);
					// A host that answers within 200 ms is returned at once. Otherwise the
					// smallest positive time is kept, and <= lets a later host win a tie: times
					// 350, 300, 300 pick the third host. Hosts that throw are skipped, and the
					// result is null if none succeeded.
					if( pingTime > 0 && pingTime <= 200 )
					{
						// 200msec以内ならそのまま使用
						return str;
					}
					if( pingTime > 0 && ( time < 0 || pingTime <= time ) )
					{
						name = str;
						time = pingTime;
					}
				}
				catch
				{
				}
			}
			return name;
		}//public static string GetFastServer(ArrayList hostNames)
	
		//Read a line off the NetworkStream
		private static string ReadLine(Stream stream)
		{
			byte[] dataRecv = new byte[1024];
			stream.Read(dataRecv, 0, dataRecv.Length);
			string line = Encoding.Default.GetString(dataRecv, 0, dataRecv.Length);
			if (line != null && line.Trim().Length > 0) 
			{
				int len = line.IndexOf("\r\n");
				if( len <= 0) len = line.Length - 1;
				return line.Substring(0, len);
			}
			return null;
		}

		//Send a line over the NetworkStream
		private static void WriteLine(Stream stream, string str)
		{
			byte[] dataSend = System.Text.Encoding.Default.GetBytes(str + "\r\n");
			stream.Write(dataSend, 0, dataSend.Length);
			stream.Flush();
		}

		// ドメインのMXレコードを返す
		public static ArrayList LookupMX(String domain) 
		{
			ArrayList ret = null;
			
			NSLookup nslookup = new NSLookup();

			// The servers in DEF.DNS are asked in order until one returns MX records.
			for(int i=0; i<DEF.DNS.Count && (ret == null || ret.Count <= 0); i++)
			{
				try
				{
					ret = nslookup.getMX((string) DEF.DNS[i], domain);
				}
				catch(Exception)
				{
				}
			}

			if (ret == null || ret.Count <= 0) 
			{
				try
				{
					IPHostEntry host = Dns.Resolve(domain);
					if (host == null || host.AddressList == null || host.AddressList.Length <= 0) 
					{
						throw new Exception("554 Cannot find MX Server");
					}
					ret = new ArrayList();
					ret.Add( domain );
				}
				catch(Exception)
				{
					throw new Exception("554 Cannot find MX Server");
				}
			} //IF

			return ret;

		}
	}//public class MXPing
}//namespace PelvaRio
