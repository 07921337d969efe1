using System;

namespace PelvaRio
{
	/// <summary>
	/// メインウィンドウへのメッセージ通知です。どのスレッドからでも呼べます。
	/// </summary>
	public class MSG
	{
		// 通知先のメインウィンドウ
		internal static MainForm main = null;

		public static void post_message(int code)
		{
			post_message(code, null);
		}

		public static void post_message(int code, string arg)
		{
			MainForm m = main;
			if(m == null || m.IsDisposed) return;
			// The window handles the code on its own thread.
			m.BeginInvoke(new MainForm.MessageHandler(m.OnMessage), new object[] { code, arg });
		}
	}
}
