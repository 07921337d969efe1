/*
 * Sends one MX query for a domain to the given DNS server over UDP and returns the mail host names
 * ordered by preference. The query object builds the request bytes and also parses the reply, so
 * receiveResponse must run before getAnswers is read. If no reply arrives within the receive
 * timeout, Receive throws and the socket is still closed.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;

namespace PelvaRio
{
	/// <summary>
	/// DNSサーバにMXレコードを問い合わせます。
	/// </summary>
	public class NSLookup
	{
		// 応答を待つ時間(ミリ秒)
		private const int TIMEOUT = 5000;

		/// <summary>
		/// UDP 53番で一度問い合わせて、MXホストを優先度の順に返します。応答が無ければ例外です。
		/// </summary>
		public ArrayList getMX(string dnsServer, string domain)
		{
			DNSQuery query = new DNSQuery(domain, DNS.TYPE_MX, DNS.CLASS_IN);
			byte[] data = query.extractQuery();

			UdpClient udp = new UdpClient(AddressFamily.InterNetwork);
			try {
				udp.Client.ReceiveTimeout = TIMEOUT;
				// IPAddress.Parse accepts only a literal address, so dnsServer must be an IP
				// address and not a host name.
				udp.Connect(new IPEndPoint(IPAddress.Parse(dnsServer), 53));
				udp.Send(data, data.Length);
				IPEndPoint from = null;
				byte[] res = udp.Receive(ref from);
				query.receiveResponse(res, res.Length);
			} finally {
				udp.Close();
			}

			// 優先度の小さい順 (同じ優先度は応答の順)
			ArrayList list = new ArrayList();
			ArrayList prefs = new ArrayList();
			IEnumerator e = query.getAnswers();
			while(e.MoveNext()) {
				DNSRR rr = (DNSRR)e.Current;
				if(rr.GetRRType() != DNS.TYPE_MX) continue;
				// Moving past every entry whose preference is less than or equal to the new one
				// keeps equal preferences in answer order. For example, prefs [10, 20] and a new
				// 10 insert at index 1, giving [10, 10, 20].
				int i = 0;
				while(i < prefs.Count && (int)prefs[i] <= rr.preference) i++;
				// Both lists are inserted at the same index, so list[i] always belongs to
				// prefs[i].
				prefs.Insert(i, rr.preference);
				list.Insert(i, rr.GetString());
			}
			return list;
		}
	}
}
