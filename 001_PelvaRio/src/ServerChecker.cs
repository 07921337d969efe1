/*
 * Decides the licence state at start-up and fills the static fields that the rest of the program
 * reads. LicCheck maps the result of LicenseCheck.CheckLicense onto isLIC values 0 to 3; when that
 * result is 0 it uses the licence dialog in CheckRegistry instead. For isLIC above 0 it then
 * fetches the server command array svr. From isLIC it sets DEF.ADDR_COUNT, and using the server
 * date it sets isLimit when the trial or rental period has passed, plus flgKyohi and limitKyohi
 * from svr. It returns false only when no licence state could be set.
 */
using System;

namespace PelvaRio
{
	/// <summary>
	/// サーバのチェック
	/// </summary>
	public class ServerChecker
	{
		// グローバル変数
		public static int isLIC = -1;	// ライセンス状態
		/// <summary>
		/// Null until LicCheck fetches it for isLIC above 0; fields 2, 3, 5 and 6 are read below.
		/// </summary>
		public static string[] svr = null;
		public static int flgKyohi = 0;
		public static string limitKyohi = "";
		public static DateTime bgn_dt;
		public static bool isLimit = false;

		// メソッド    
		
		/// <summary>
		/// ライセンスの確認
		/// </summary>
		/// <returns></returns>
		public static bool LicCheck()
		{
			// レジストリ情報から、ライセンスをチェック
			int ret = LicenseCheck.CheckLicense();

			if(ret==0){
				// CheckRegistry gives 0 for the Yes button, 1 for an accepted key, 2 for a key
				// ending in DEF.ASPKEY, -1 for a rejected key and -2 otherwise.
				int cr = CheckRegistry();

				if(cr == 0) {
					isLIC = 0;

				} else if(cr == 1) {
					// OEMチェック
					if(LicenseCheck.CheckOEM(LicenseCheck.GetProductNo())){
						isLIC = 3;
					}
					else{
						isLIC = 1;
					}

				} else if(cr == 2) {
					isLIC = 2;

				} else if(cr == -1) {
					System.Windows.Forms.MessageBox.Show("プロダクトIDまたは認証キーのエラーです","エラー");
					return false;
				} else {
					// ユーザが"取消"
					return false;					
				}
			}
			else if(ret==1){
				// OEMチェック
				if(LicenseCheck.CheckOEM(LicenseCheck.GetProductNo())){
					isLIC = 3;
				}
				else{
					isLIC = 1;
				}
			}
			else if(ret==2){
				isLIC = 2;
			}
			else{
				System.Windows.Forms.MessageBox.Show("プログラム起動エラーです","エラー");
				return false;
			}

			// ここでisLIC>0ならば、サーバからサーバコマンドを取得
			if(isLIC>0) svr = UTIL.get_svr_command();
			
			// 利用可能アドレス数を取得
			if(isLIC==0) {
				DEF.ADDR_COUNT = 100;
			} else if(isLIC==2) {
				// Only isLIC 2 takes its DEF.license_cnt index from svr[5]; isLIC 1 and 3 use
				// LicenseCheck.out_reg_no.
				int ct = LIB.ToInt(svr[5]);
				DEF.ADDR_COUNT = DEF.license_cnt[ct];
			} else {
				DEF.ADDR_COUNT = DEF.license_cnt[LicenseCheck.out_reg_no];
			}			

			// サーバから日付を取得    
			DateTime svr_dt = UTIL.get_svr_datetime();
			if(isLIC == 2) {
				bgn_dt = svr_dt;
			}
            
			// ライセンス切れチェック
			if(isLIC==0){	  
				// 試用期間チェック
				DateTime inst_dt = LicenseCheck.GetInstDate();
				// The limit is 15 days after install: installed on the 1st, the 16th still passes
				// (CompareTo gives 0) and the 17th sets isLimit.
				System.DateTime lic_lmt = inst_dt.AddDays(15);
				int flg = lic_lmt.Date.CompareTo(svr_dt.Date);    
				if(flg < 0) {
					isLimit = true;
					System.Windows.Forms.MessageBox.Show("使用期間が切れました","エラー");
				}

			} else if(isLIC==2) {
				// レンタルライセンス期間チェック
				string dt = svr_dt.ToShortDateString().Replace("-","/");

				if(svr[6] == null||svr[6].CompareTo(dt) < 0) {
					isLimit = true;
					System.Windows.Forms.MessageBox.Show("使用期間が切れました","エラー");
				}
			}

			// 拒否開始フラグ取得
			if(isLIC>0 && svr[2] == "1") {
				string dt = svr_dt.ToShortDateString().Replace("-","/");

				// A svr[3] date string earlier than today gives flag 2, otherwise 1; limitKyohi
				// keeps svr[3] in both cases.
				if(svr[3].CompareTo(dt)<0) {
					flgKyohi = 2;
					limitKyohi = svr[3];
				} else {
					flgKyohi = 1;
					limitKyohi = svr[3];
				}
			} else {
				flgKyohi = 0;
			}

			return true;
		}
        
		/// <summary>
		/// レジストリ情報から、ライセンスをチェック
		/// </summary>
		/// <returns></returns>
		private static int CheckRegistry()
		{		
			// ダイアログ表示
			DispLicense dlg = new DispLicense(LicenseCheck.GetProductNo());
			System.Windows.Forms.DialogResult result = dlg.ShowDialog();    

			if(result == System.Windows.Forms.DialogResult.Yes)
			{
				return 0;
			}
			else if(result == System.Windows.Forms.DialogResult.OK)
			{	
				// プロダクトNoチェック
				if(!LicenseCheck.CheckProductNo(dlg.ProductNO))
				{
					System.Windows.Forms.MessageBox.Show("正しくない'プロダクトID'です","エラー");
					return -1;
				}

				// シリアルNOチェック
				if(!LicenseCheck.SetSerialNO(dlg.ProductNO,dlg.SerialNumber))
				{
					System.Windows.Forms.MessageBox.Show("正しくない'認証キー'です","エラー");
					return -1;
				}


				int ctSerial = dlg.SerialNumber.Length;
				// A serial whose last four characters equal DEF.ASPKEY is returned as 2 without
				// the GetInfo check.
				if(dlg.SerialNumber.Substring(ctSerial-4,4).CompareTo(DEF.ASPKEY)==0){
					// サービスプロバイダライセンス
					return 2;
				}
				else{
					// シリアル解析
					if(LicenseCheck.GetInfo(dlg.SerialNumber)==0){
						return -1;
					}
				}
				return 1;
			}
			else if(result == System.Windows.Forms.DialogResult.Cancel)
			{
				return -2;
			}
			// Any other dialog result is treated like Cancel.
			return -2;
		}		
	}
}
