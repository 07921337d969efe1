/*
 * Builds DNS query packets, parses the replies into record objects, and keeps a file-backed cache
 * of MX host lists per domain. DNSQuery encodes its host, type and class into a wire-format
 * request through extractQuery, and the reply bytes go to receiveResponse. That method checks the
 * ID and flags, skips the question section and hands each answer, authority and additional record
 * to DNSInputStream.ReadRR, which returns a filled DNSRR. DNS supplies the type, class and header
 * bit-position constants that both sides use. DNSCache is separate from the packet code: it stores
 * MX lists in an XML document with one node per domain, indexed by a Hashtable, and treats entries
 * older than 48 hours as missing.
 */
using System;
using System.Net.Sockets;
using System.Xml;
using System.Collections;
using System.IO;
using System.Security.Cryptography;

namespace PelvaRio {
	/// <summary>
	/// クエリに使われるDNS クラスのコード番号
	/// </summary>
	public class DNS {
	    // types
	    public const int TYPE_A = 1;
	    /// <summary>
	    /// Record type codes as carried in the 16-bit TYPE field of questions and records; ReadRR
	    /// switches on these values to choose how to decode RDATA.
	    /// </summary>
	    public const int TYPE_NS = 2;
	    public const int TYPE_MD = 3;
	    public const int TYPE_MF = 4;
	    public const int TYPE_CNAME = 5;
	    public const int TYPE_SOA = 6;
	    public const int TYPE_MB = 7;
	    public const int TYPE_MG = 8;
	    public const int TYPE_MR = 9;
	    public const int TYPE_NULL = 10;
	    public const int TYPE_WKS = 11;
	    public const int TYPE_PTR = 12;
	    public const int TYPE_HINFO = 13;
	    public const int TYPE_MINFO = 14;
	    public const int TYPE_MX = 15;
	    public const int TYPE_TXT = 16;
	    // queries
	    public const int TYPE_AXFR = 252;		// トランスファ全域
	    public const int TYPE_MAILB = 253;		// メールボックス
	    public const int TYPE_MAILA = 254;		// メールエージェント
	    public const int TYPE_ANY = 255;		// 全レコード
	
	    // Class
	    public const int CLASS_IN = 1;			// internetクラス
	    /// <summary>
	    /// Class codes go into the QCLASS field written by extractQuery and come back in each
	    /// record's class, which Init stores in DNSRR.rrClass.
	    /// </summary>
	    public const int CLASS_CS = 2;			// CSNetクラス
	    public const int CLASS_CH = 3;			// Chaosクラス
	    public const int CLASS_HS = 4;			// hesiodクラス
	    public const int CLASS_ANY = 255;		// 全クラス
	
	    // DNS頭書きコントロールデータのオペレーション
	    public const int SHIFT_QUERY = 15;
	    /// <summary>
	    /// Shift counts are bit positions in the 16-bit header flags word, read as (flags &gt;&gt;
	    /// shift) &amp; 1. SHIFT_QUERY 15 is the top bit, and SHIFT_RECURSE_PLEASE 8 is the bit
	    /// that 0x0100 in extractQuery sets.
	    /// </summary>
	    public const int SHIFT_OPCODE = 11;
	    public const int SHIFT_AUTHORITATIVE = 10;
	    public const int SHIFT_TRUNCATED = 9;
	    public const int SHIFT_RECURSE_PLEASE = 8;
	    public const int SHIFT_RECURSE_AVAILABLE = 7;
	    public const int SHIFT_RESERVED = 4;
	    public const int SHIFT_RESPONSE_CODE = 0;
	
	    // 値 OPCODE_QUERY = normal query
		//    OPCODE_IQUERY = inverse query
	    public const int OPCODE_QUERY = 0;
	    public const int OPCODE_IQUERY = 1;
	    public const int OPCODE_STATUS = 2;
	}
}

namespace PelvaRio {
	/// <summary>
	/// DNSのクエリを組み立てるクラス
	/// </summary>
	public class DNSQuery {
	
		// private:
		private string				queryHost = null;					// クエリホスト
		private int					queryType = 0;						// クエリタイプ
		private int					queryClass = 0;						// クエリクラス
		/// <summary>
		/// 16-bit transaction ID drawn in the constructor; receiveResponse rejects any reply whose
		/// first two bytes differ from it.
		/// </summary>
		private int					queryID = 0;						// クエリID
		/// <summary>
		/// Static, so a single generator serves every DNSQuery instance.
		/// </summary>
		private static RandomNumberGenerator	rng = RandomNumberGenerator.Create();	// クエリID の乱数
		/// <summary>
		/// These three flags are set only by decodeFlags, so they stay false until a reply has been
		/// received.
		/// </summary>
		private bool				authoritative = false;				// authoritative応答
		private bool				truncated = false;					// truncated応答
		private bool				recursive = false;					// recursive応答
		/// <summary>
		/// Filled by receiveResponse in wire order, one DNSRR per element; the lists are never
		/// cleared, so a second receiveResponse call appends to them.
		/// </summary>
		private ArrayList			answers = new ArrayList();			// 回答のDNSRRリスト
		private ArrayList			authorities = new ArrayList();		// オーソリティのDNSRRリスト
		private ArrayList			additional = new ArrayList();		// 追加のDNSRR リスト
	
		/// <summary>
		/// クエリ作成
		/// </summary>
		/// <param name="host">DNS Hostname</param>
		/// <param name="type">DNS Type</param>
		/// <param name="clas">DNS Class</param>
		public DNSQuery(string host, int type, int clas) {
			// Label is max 63, see RFC1034.
			string[] labels = host.Split('.');
			// Each label's length is written later as one byte whose top two bits mark compression
			// pointers (see ReadDomainName), which is why 63 is the ceiling.
			foreach (string label in labels) {
				if (label.Length > 63) {
					throw new Exception("Invalid hostname : " + host);
				}
			}
	
			this.queryHost = host;
			this.queryType = type;
			this.queryClass = clas;
			// Two random bytes become the ID big-endian, so the ID ranges from 0 to 65535. For
			// example, bytes 0x12 and 0x34 give 0x1234 = 4660.
			byte[] id = new byte[2];
			rng.GetBytes(id);
			this.queryID = (id[0] << 8) | id[1];
		}
		/// <summary>
		/// クエリしたホストを返す
		/// </summary>
	    public string getQueryHost() {
	        return queryHost;
	    }

		/// <summary>
		/// クエリタイプを返す
		/// </summary>
	    public int getQueryType() {
	        return queryType;
	    }
		/// <summary>
		/// クエリのクラスを返す
		/// </summary>
	    public int getQueryClass() {
	        return queryClass;
	    }

		/// <summary>
		/// クエリのIDを返す
		/// </summary>
	    public int getQueryID() {
	        return queryID;
	    }
		
		// パケット送信用(short:2byte)
	    public byte[] ShortToBytes(int data) {
			byte[] b = new byte[2];
			byte bb = (byte)(data >> 8);
			b[0] = bb;
			bb = (byte)(data - ((data >> 8) << 8));
			b[1] = bb;
			return b;
		}
	
		/// <summary>
		/// クエリをから送信用の生データを取り出す
		/// </summary>
		public byte[] extractQuery() {
			//Control Data
			MemoryStream			ms=new MemoryStream();
			byte[]					query;
			
			try {
				// The header is six big-endian shorts: ID, flags, a question count of 1, and zero
				// answer, authority and additional counts. Flags 0x0100 set only bit 8, so opcode
				// is 0 and recursion is requested.
				ms.Write(ShortToBytes(queryID),0,2);
				ms.Write(ShortToBytes(0x0100),0,2);			//Query Control
				ms.Write(ShortToBytes(0x0001),0,2);			//Query Count
				ms.Write(ShortToBytes(0x0000),0,2);			//Query A
				ms.Write(ShortToBytes(0x0000),0,2);			//Query AA
				ms.Write(ShortToBytes(0x0000),0,2);			//Query EA
	
				// Name Write
				string[] flds = queryHost.Split('.');
	
				byte[] data;
				byte b;
				// Each label goes out as a length byte followed by its ASCII bytes, and a zero
				// byte ends the name. For example, "mx.example.com" becomes 2 m x 7 example 3 com
				// 0.
				for (int i=0;i<flds.Length;i++){
					data=System.Text.Encoding.ASCII.GetBytes(flds[i]);
					b=(byte)data.Length;
					ms.WriteByte(b);
					ms.Write(data,0,data.Length);
				}
				ms.WriteByte(0x00);
	
				// QTYPE and QCLASS follow the name, which completes the single question.
				ms.Write(ShortToBytes(queryType),0,2);		//Set Flag
				ms.Write(ShortToBytes(queryClass),0,2);		//Set Class
				
				ms.Flush();
			} catch (Exception ) {
				//Nothing to do
			}
			// Any exception in the try is swallowed, so the array holds whatever was written
			// before it. On success it is the 12-byte header plus the question.
			query = ms.ToArray();
			ms.Close();
			return query;
		}
	
		/// <summary>
		/// 回答データを元に、回答データを組み立てる
		/// </summary>
		/// <param name="data">回答データ</param>
		/// <param name="length">回答長さ</param>
		public void receiveResponse(byte[] data, int length) {
			// Create Input Stream
			DNSInputStream din=new DNSInputStream(data,0,length);

			// Frist 2 Bytes
			int rID=din.ReadShort();
			// A reply whose ID differs from this query's is rejected with an IOException before
			// anything is stored.
			if (rID!=queryID) {
				throw (new IOException("ID does not match request"));
			}
			// Flags
			int flags=din.ReadShort();
			// Flags are decoded before the record sections because the truncated bit decides below
			// whether parse errors are rethrown. decodeFlags also throws if the response bit is
			// clear.
			decodeFlags(flags);
	
			// Header
			int nQuestions=din.ReadShort();
			int nAnswers=din.ReadShort();
			int nAuthorities=din.ReadShort();
			int nAdditional=din.ReadShort();

			// Question Section
			while (nQuestions-->0) {
				// Questions are read only to move the stream past them; a QNAME that is a
				// compression pointer consumes just its two bytes here.
				din.ReadDomainName();	// QNAME
				din.ReadShort();		// QTYPE
				din.ReadShort();		// QCLASS
			}

			// Records are appended as they parse. If a truncated reply breaks off mid-section, the
			// error is dropped and the lists keep the records read so far; otherwise the exception
			// propagates and the lists may still hold partial results.
			try {
				// Answer Section
				while (nAnswers-->0) {
					answers.Add(din.ReadRR());
				}

				// Authority Section
				while (nAuthorities-->0) {
					authorities.Add(din.ReadRR());
				}

				// Addtional Section
				while (nAdditional-->0) {
					additional.Add(din.ReadRR());
				}
			} catch (Exception ex) {
				// Ignore Exceptions if response is truncated.
				if (!truncated) {
					throw (ex);
				}
			}
		}

		// 頭読み取り
		protected void decodeFlags(int flags) {
			// Bit 15 must be 1 for a response. For example, flags 0x8180 have bits 15, 8 and 7
			// set, giving recursive true and authoritative and truncated false.
			bool rCode=((flags>>DNS.SHIFT_QUERY)&0x1)!=0;
			if (!rCode) {
				throw (new IOException("Response flag not set"));
			}
	
			authoritative=((flags>>DNS.SHIFT_AUTHORITATIVE)&0x1)!=0;
			truncated=((flags>>DNS.SHIFT_TRUNCATED)&0x1)!=0;
			// recursive comes from the server's recursion-available bit 7, not from the
			// recursion-desired bit 8 echoed from the query.
			recursive=((flags>>DNS.SHIFT_RECURSE_AVAILABLE)&0x1)!=0;
		}

		/// <summary>
		/// オーソリティ取得
		/// </summary>
		public bool isAuthoritative() {
			return authoritative;
		}
	
		/// <summary>
		/// truncatedチェック
		/// </summary>
	    public bool isTruncated() {
			return truncated;
		}
	
		/// <summary>
		/// 再帰チェック
		/// </summary>
		public bool isRecursive() {
			return recursive;
		}

		/// <summary>
		/// 回答アイテム列挙子
		/// </summary>
		public IEnumerator getAnswers() {
			return answers.GetEnumerator();
		}
	
		/// <summary>
		/// オーソリティアイテム列挙子
		/// </summary>
		public IEnumerator getAuthorities() {
			return authorities.GetEnumerator();
		}
	
		/// <summary>
		/// 追加アイテム列挙子
		/// </summary>
		public IEnumerator getAddtional() {
			return additional.GetEnumerator();
		}
}
}

namespace PelvaRio {
	/// <summary>
	/// DNS入力ストリーム
	/// </summary>
	public class DNSInputStream {
		/// <summary>
		/// buf is shared with the sub-streams made for compression pointers and RDATA, and pos is
		/// the next byte to read. m_Len is the exclusive end offset used by Available and the TXT
		/// loop, while ReadByte checks only against buf.Length.
		/// </summary>
		private byte[]			buf=null;
		private int				pos=0;
		private int				m_Len=0;

		// ドメイン名を辿る最大段数（RFC1035 のドメイン名最大長）
		private const int		MaxNameSteps=255;
	
		public DNSInputStream()	{
	
		}

		/// <summary>
		/// 回答データから入力ストリーム作成
		/// </summary>
		/// <param name="data"></param>
		/// <param name="off"></param>
		/// <param name="len"></param>
		public DNSInputStream(byte[] data,int off,int len)	{
			// off and len set a window into data. For example, off 40 and len 4 give pos 40 and
			// m_Len 44.
			buf=data;
			pos=off;
			m_Len=off+len;		// 読み取りの終わりの位置
		}

		// ドメイン名読みとり
		public string ReadDomainName() {
			// Public entry point; it starts the label-and-pointer count at zero.
			return ReadDomainName(0);
		}

		// ドメイン名読みとり（ラベル・ポインタの段数を数える）
		private string ReadDomainName(int steps) {
			// steps grows by one for each label read and each pointer followed. A pointer loop or
			// an over-long chain therefore ends in an IOException once the count passes 255,
			// instead of recursing without end.
			if (steps>MaxNameSteps) {
				throw (new IOException("Invalid domain name"));
			}
			if (pos<0 || pos>=buf.Length) {
				throw (new IOException("Unexpected end of data"));
			}
			string	s;
			// The top two bits of the first byte pick the form: 00 is a length-prefixed label and
			// 11 is a compression pointer. 01 or 10 yield an empty name without consuming the
			// byte.
			if ((buf[pos]&0xc0)==0x00) {
				s=ReadString();
				// A zero-length label ends the name, so the recursion stops without adding a
				// trailing dot. For example, the bytes 3 w w w 0 read as "www".
				if (s.Length>0) {
					string	tmp=ReadDomainName(steps+1);
					if (tmp.Length>0) {
						s+='.'+tmp;
					}
				}
				return s;
			} else if ((buf[pos]&0xc0)==0xc0) {
				// A pointer is two bytes whose low 14 bits are an offset from the start of buf, so
				// 0xC00C points to offset 12. A new stream reads the name there, which means this
				// stream's pos advances past only the two pointer bytes, ending the name here.
				int		tmp=ReadShort();
				int		newPos=tmp&0x3FFF;
				DNSInputStream	stream=new DNSInputStream(buf,newPos,m_Len-newPos);
				return stream.ReadDomainName(steps+1);
			} else {
				return "";
			}
		}

		// byte型読みとり
		public byte ReadByte() {
			if (pos<0 || pos>=buf.Length) {
				throw (new IOException("Unexpected end of data"));
			}
			byte b=buf[pos];
			pos++;
			return b;
		}

		// short型読みとり
		public int ReadShort() {
			// Big-endian: the first byte is the high half, so 0x01 0x02 gives 258, and the result
			// lies in 0..65535.
			int b=ReadByte();
			b=(b<0)? b+256:b;
			b <<= 8;
			int b2=ReadByte();
			b2=(b2<0)? b2 + 256:b2;
			b+=b2;
		
			return b;
		}

		// int型読みとり
		public long ReadInt() {
			// Two big-endian shorts form an unsigned 32-bit value in a long. For example, 0x0001
			// 0x0000 gives 65536, and all-ones bytes give 4294967295 rather than -1.
			int s=ReadShort();
			long res=((long)s) << 16;
			s=ReadShort();
			res+=s;
			res &= 0xffffffff;
			return res;
		}

		// ストリング読みとり
		public string ReadString() {
			// Reads a length byte, then that many bytes, each widened to a char without decoding,
			// so bytes above 0x7F become Latin-1 code points. A zero length returns an empty
			// string.
			int b=ReadByte();
			if (b==0) {
				return "";
			}
			string buffer = "";
			for(int i=0;i<b;i++) {
				buffer+=(char)(ReadByte());
			}
			return buffer;
		}

		// 残りデータ読みとり
		public string Available()
		{
			// Consumes every byte from pos up to m_Len as one byte-per-char string; it returns
			// empty when pos is already at or past m_Len.
			string res = "";
			while (pos < m_Len) {
				res+=(char)ReadByte();
			}
			return res;
		}
	
		/// <summary>
		/// クエリレコードからドメイン情報を取る
		/// </summary>
		public DNSRR ReadRR() {
			DNSRR ResourceRecord = null;
			// The fixed record header is name, type, class, a 32-bit TTL, then RDLENGTH, which
			// gives the size of the RDATA that follows.
			string domain=ReadDomainName();
			int type=ReadShort();
			int cls=ReadShort();
			long ttl=ReadInt();
			int rdLen=ReadShort();

			// RDATA is parsed through its own stream limited to rdLen bytes; this stream's pos is
			// left untouched until the end of the method.
			DNSInputStream rrDataIn = new DNSInputStream(buf,pos,rdLen);
			ResourceRecord = new DNSRR();
			ResourceRecord.Init(domain,type,cls,ttl);
		
			// Types without a case, including the query-only codes 252 to 255 and any unknown
			// code, get an empty m_String and are skipped by length alone.
			switch (type) {
				default:
					ResourceRecord.m_String="";
					break;
				case DNS.TYPE_A:
					ResourceRecord.m_String=string.Format("{0}.{1}.{2}.{3}",rrDataIn.ReadByte(),
						rrDataIn.ReadByte(),rrDataIn.ReadByte(),rrDataIn.ReadByte());
					ResourceRecord.ipAddress=ResourceRecord.m_String;
					break;
				case DNS.TYPE_NS:
					ResourceRecord.m_String=rrDataIn.ReadDomainName();
					break;
				case DNS.TYPE_MD:
					ResourceRecord.m_String=rrDataIn.ReadDomainName();
					break;
				case DNS.TYPE_MF:
					ResourceRecord.m_String=rrDataIn.ReadDomainName();
					break;
				case DNS.TYPE_CNAME:
					ResourceRecord.m_String=rrDataIn.ReadDomainName();
					break;
				// SOA fills several fields and leaves m_String null, as HINFO, MINFO and TXT also
				// do. Its fifth number goes to ttl, which is separate from the record TTL held in
				// rrTTL.
				case DNS.TYPE_SOA:
					ResourceRecord.origin=rrDataIn.ReadDomainName();
					ResourceRecord.mailAddress=rrDataIn.ReadDomainName();
					ResourceRecord.serial=rrDataIn.ReadInt();
					ResourceRecord.refresh=rrDataIn.ReadInt();
					ResourceRecord.retry=rrDataIn.ReadInt();
					ResourceRecord.expire=rrDataIn.ReadInt();
					ResourceRecord.ttl=rrDataIn.ReadInt();
					break;
				case DNS.TYPE_MB:
					ResourceRecord.m_String=rrDataIn.ReadDomainName();
					break;
				case DNS.TYPE_MG:
					ResourceRecord.m_String=rrDataIn.ReadDomainName();
					break;
				case DNS.TYPE_MR:
					ResourceRecord.m_String=rrDataIn.ReadDomainName();
					break;
				case DNS.TYPE_NULL:
					ResourceRecord.m_String=rrDataIn.Available();
					break;
				// WKS RDATA is a 4-byte address, a protocol byte, and then the rest of the RDATA
				// as a raw string.
				case DNS.TYPE_WKS:
					ResourceRecord.m_String=string.Format("{0}.{1}.{2}.{3}",rrDataIn.ReadByte(),
						rrDataIn.ReadByte(),rrDataIn.ReadByte(),rrDataIn.ReadByte());
					ResourceRecord.ipAddress=ResourceRecord.m_String;
					ResourceRecord.protocol=rrDataIn.ReadByte();
					ResourceRecord.data=rrDataIn.Available();
					break;
				case DNS.TYPE_PTR:
					ResourceRecord.m_String=rrDataIn.ReadDomainName();
					ResourceRecord.pointer=ResourceRecord.m_String;
					break;
				case DNS.TYPE_HINFO:
					ResourceRecord.cpu=rrDataIn.ReadString();
					ResourceRecord.os=rrDataIn.ReadString();
					break;
				case DNS.TYPE_MINFO:
					ResourceRecord.rBox=rrDataIn.ReadDomainName();
					ResourceRecord.eBox=rrDataIn.ReadDomainName();
					break;
				case DNS.TYPE_MX:
					// MX RDATA is a 16-bit preference followed by the exchange host name, which
					// may be a compression pointer into the full message.
					ResourceRecord.preference=rrDataIn.ReadShort();
					ResourceRecord.m_String=rrDataIn.ReadDomainName();
					break;
				case DNS.TYPE_TXT:
					string str;
					// Collects character-strings until the RDATA ends or an empty string is read.
					while(rrDataIn.pos < rrDataIn.m_Len && (str=rrDataIn.ReadString()).Length > 0) {
						ResourceRecord.texts.Add(str);
					}
					break;
			}
			// Skipping by rdLen keeps this stream aligned on the next record however much the case
			// above consumed.
			pos+=rdLen;

			return ResourceRecord;
		}
	}

	/// <summary>
	/// 回答レコード
	/// </summary>
	public class DNSRR {
		/// <summary>
		/// ReadRR fills only the fields that belong to the record's type; the rest keep their
		/// defaults of null, 0 or an empty texts list.
		/// </summary>
		public ArrayList     texts = new ArrayList();
		public int           preference;
		public string        eBox;
		public string        rBox;
		public string        os;
		public string        cpu;
		public string        pointer;
		public string        data;
		public string        ipAddress;
		public int           protocol;
		public string        text;
		public long          ttl;
		public long          expire;
		public long          retry;
		public long          refresh;
		public long          serial;
		public string        mailAddress;
		public string        origin;
		public string        m_String;
		public long			 rrTTL=0;		// 回答レコードのTTL
		public int			 rrClass=0;		// 回答レコードのクラス
		public int			 rrType=0;		// 回答レコードのType
		public string		 rrName=null;	// 回答レコードのドメイン名
	
		public DNSRR() {
	
		}

		// 各初期化
		public void Init(string name,int type,int clas,long ttl) {
			// ReadRR calls this right after construction to store the fixed header values.
			this.rrName=name;
			rrType=type;
			rrClass=clas;
			rrTTL=ttl;
		}

		// ドメイン名取得
		public string GetRRName() {
			return rrName;
		}

		// Type取得
		public int GetRRType() {
			return rrType;
		}

		// Class取得
		public int GetRRClass() {
			return rrClass;
		}

		// GetRRTTL メソッドは、回答 RR の Time To Live フィールドの値を返します
		public long GetRRTTL() {
			return rrTTL;
		}

		// 文字列取得
		public string GetString() {
			return m_String;
		}
	}
}

namespace PelvaRio {
	// キャッシュ情報
	public class CacheInfo {
		public int    RowNum;
		public string Domain;
		public string MX;
		public string LastUpdate;
	}

	/// <summary>
	/// DNSのキャッシュに使用するクラス
	/// </summary>
	public class DNSCache {
		// キャッシュ有効期間（時間）
		private const int RefreshTime = 48;

		// キャッシュ用XML格納パス
		private string    path;
		// キャッシュデータXMLドキュメント
		private XmlDocument doc;
		// XMLルートノード
		private XmlNode root;
		// ドキュメント内のドメインノードの格納用HashTable
		private Hashtable domainNodes;
	
		// コンストラクタ
		public DNSCache(string path) {
			this.path = path;
			

			// ドキュメント初期化
			doc = new XmlDocument();
			// Keeps the loader from resolving external resources that the cache file might
			// reference.
			doc.XmlResolver = null;
			// キャッシュデータがあれば読み込み
			if(File.Exists(path)) {
				// If the file fails to parse, it is deleted and an empty document is used in
				// memory; the next Save then rewrites it.
				try {
					doc.Load(path);
				} catch(Exception) {
					// キャッシュデータがおかしければ削除
					File.Delete(path);
					doc.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><DNSCache></DNSCache>");
				}
			// ドキュメント初期化
			} else {
				doc.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><DNSCache></DNSCache>");
			}

			root = doc.DocumentElement;
			
			// ハッシュテーブル作成
			domainNodes = new Hashtable();
			// Indexes each root child by its name attribute. Children without one throw inside the
			// try and stay out of the index, although they remain in the document; a repeated name
			// keeps the last node.
			for(int i=0;i<root.ChildNodes.Count;i++) {
				try {
					XmlNode child = root.ChildNodes[i];
					string name = child.Attributes["name"].Value;
					domainNodes[name] = child;
				} catch(Exception ) {
				}
			}
	
		}

		/// <summary>
		/// 既定時間以内のキャッシュがあればMXホストはリストで返す
		/// </summary>
		/// <param name="domain"></param>
		public ArrayList GetMX(string domain) {
			// GetMX, UpdateCache and Delete all lock domainNodes around their use of the index and
			// the document.
			lock(domainNodes) {
				// ドメインノードを探す
				XmlNode dNode = (XmlNode) domainNodes[domain];
				if(dNode != null) {
					// ドメインノードから更新時間レコードのリストを取る
					XmlNode upNode = (XmlNode)FindXmlNode(dNode, "UpdateTime")[0];
					
					// 更新時間からの経過時間を計算
					DateTime uptime = DateTime.Parse(upNode.InnerText);
					TimeSpan span = DateTime.Now - uptime;

					// 更新時間から一定時間経っている場合は、nullを返して
					// DNSからMX検索させる
					if(span.TotalHours > RefreshTime) {
						return null;
					}

					// DNSノードからMXを取り出す
					ArrayList mxNodes = FindXmlNode(dNode, "MX");

					// MXノードがなければnullを返す
					if(mxNodes == null || mxNodes.Count <= 0)
						return null;

					// リスト化して返す
					ArrayList mx = new ArrayList();
					// MX texts come back in document order, which is the order UpdateCache wrote
					// them.
					for(int i=0;i<mxNodes.Count;i++) {
						mx.Add(((XmlNode)mxNodes[i]).InnerText);
					}
					return mx;
				}
				// キャッシュは無かった
				return null;
			}
		}

		/// <summary>
		/// 指定したドメインのXMLノードを更新
		/// 無い場合は作成する
		/// </summary>
		/// <param name="domain"></param>
		/// <param name="mx"></param>
		public void UpdateCache(string domain, ArrayList mx) {
			// Replaces rather than edits: any existing node leaves both the root and the index,
			// and a fresh Domain node is appended with the current time and one MX child per list
			// entry.
			lock(domainNodes) {
				// ドメインノードが有ればキャッシュを破棄
				if(domainNodes[domain] != null) {
					XmlNode oldNode = (XmlNode)domainNodes[domain];
					root.RemoveChild(oldNode);
					domainNodes.Remove(domain);
				}
				// 新規にドメインノードを作成
				XmlNode node = doc.CreateElement("Domain");

				// 属性を付加
				XmlAttribute attr = doc.CreateAttribute("name");
				attr.Value = domain;
				node.Attributes.Append(attr);

				// 更新時間を付加
				XmlNode updateTime = doc.CreateElement("UpdateTime");
				updateTime.InnerText = DateTime.Now.ToString();
				node.AppendChild(updateTime);

				// MXを付加
				for(int j=0;j<mx.Count;j++) {
					XmlNode mxnode = doc.CreateElement("MX");
					mxnode.InnerText = (string)mx[j];
					node.AppendChild(mxnode);
				}
				// ルートに追加
				root.AppendChild(node);

				// ハッシュテーブルの更新
				try {
					domainNodes[domain] = node;
				} catch(Exception ) {
					// スルー
				}
			}
		
		}
		// キャッシュファイルに保存
		public void Save() {
			// Writes the in-memory document to path, so changes from UpdateCache and Delete
			// persist only after this call.
			doc.Save(path);
		}
	
		// キャッシュデータ削除
		public void Delete() {
			lock(domainNodes) {
				// RemoveAll drops the declaration and the root alike, so a new empty DNSCache root
				// is appended to give later updates a parent.
				doc.RemoveAll();
				root = doc.AppendChild(doc.CreateElement("DNSCache"));
				domainNodes.Clear();
			}
		}
	
		/// <summary>
		/// 指定したノードの直下にある指定名のノードを返す
		/// </summary>
		/// <param name="root"></param>
		/// <param name="name"></param>
		public ArrayList FindXmlNode(XmlNode root, string name) {
			// Returns the direct children with the given name. It returns null when root has no
			// children at all or an exception is raised, and an empty list when children exist but
			// none match.
			try {
				ArrayList nodes = new ArrayList();
				XmlNodeList nodelist = root.ChildNodes;
				for (int i=0;i<nodelist.Count;i++){
					XmlNode childNode = nodelist[i];
					if (childNode.Name.Equals(name))
					{
						nodes.Add(childNode);
					}
				}
			
				if (nodelist.Count > 0)
				{
					return nodes;
				}
				else
				{
					return null;
				}
			
			} catch (Exception ) {
				return null;          // ノードがなかったりするとここで飛んでくる。
			}
		}

		/// <summary>
		/// 子ノード取得
		/// </summary>
		/// <param name="root"></param>
		/// <param name="nodeName"></param>
		/// <param name="attrName"></param>
		/// <param name="attrValue"></param>
        public XmlNode FindXmlNode(XmlNode root, string nodeName,
                string attrName, string attrValue) {
			// Returns the first child named nodeName whose attrName attribute equals attrValue, or
			// null if there is none.
			ArrayList childNodes = FindXmlNode(root, nodeName);
			if (childNodes != null && childNodes.Count > 0) {
				for (int i = 0; i < childNodes.Count; i++) {
					XmlNode childNode = (XmlNode)childNodes[i];
					XmlAttribute attr = childNode.Attributes[attrName];
					if (attr != null && attrValue.Equals(attr.Value)) {
						return childNode;
					}
				 }
				return null;
			} else {
				return null;
			}
		 }
	}
}
