namespace PelvaRio.jp.co.pelvario.asp {
	using System.Web.Services;
	using System.Web.Services.Protocols;

	/// <summary>
	/// ライセンスサービス (Web サービス) のクライアントです。
	/// URL はプログラムの .config の appSettings "LicenseServiceUrl" です。
	/// GetInfo の答え: [0] "OK" で受付, [1] 登録番号 (DEF.license_cnt の添字), [2] 拒否タグ "1",
	/// [3] 拒否開始日, [4] OEM "1", [5] レンタルのアドレス数番号, [6] レンタル期限 (yyyy/MM/dd)。
	/// 拒否されると SoapException です。
	/// </summary>
	[WebServiceBinding(Name="LicenseServiceSoap", Namespace="http://tempuri.org/")]
	public class LicenseService : SoapHttpClientProtocol {

		// 基底クラスより先に読みます (Mono では System.Web の初期化で .config の読み方が替わることがあります)
		static readonly string url = System.Configuration.ConfigurationSettings.AppSettings["LicenseServiceUrl"];

		static LicenseService() {
		}

		public LicenseService() {
			this.Url = url;
		}

		[SoapDocumentMethod("http://tempuri.org/GetInfo", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/")]
		public string[] GetInfo(string productNo, string serialNo) {
			object[] results = this.Invoke("GetInfo", new object[] {productNo, serialNo});
			return (string[])results[0];
		}

		[SoapDocumentMethod("http://tempuri.org/GetDateNow", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/")]
		public System.DateTime GetDateNow() {
			object[] results = this.Invoke("GetDateNow", new object[0]);
			return (System.DateTime)results[0];
		}
	}
}
