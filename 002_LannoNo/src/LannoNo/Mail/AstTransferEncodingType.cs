namespace LannoNo.Mail
{
	#region コンテンツ転送エンコーディング種別を表す列挙子*************************
	/// <summary>
	/// コンテンツ転送エンコーディング種別を表す列挙子
	/// </summary>
	public enum AstTransferEncodingType
	{
		// ----------------------------------------------
		// Enum
		/// <summary>ASCII</summary>
		_7bit,

		/// <summary>8ビット文字</summary>
		_8bit,

		/// <summary>バイナリ</summary>
		binary,

		/// <summary>quoted_printable</summary>
		quoted_printable,

		/// <summary>base64</summary>
		base64,
	}
	#endregion
}
