using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;

namespace PelvaRio.Tests
{
	/// <summary>
	/// Drives the program's modal dialogs in tests: runs an action once a dialog is shown or once a
	/// form of a given type opens, and closes every message box that opens, keeping its text.
	/// </summary>
	public static class Ui
	{
		public static List<string> Messages = new List<string>();
		private static List<KeyValuePair<Type, Action<Form>>> onOpen = new List<KeyValuePair<Type, Action<Form>>>();

		/// <summary>Runs act with the watcher going; act may open modal dialogs.</summary>
		public static void While(Action act)
		{
			Messages.Clear();
			Timer timer = new Timer { Interval = 200 };
			timer.Tick += (s, e) => Watch();
			timer.Start();
			try { act(); }
			finally { timer.Stop(); timer.Dispose(); Watch(); }
		}

		public static void Show(Form dlg, Action<Form> shown = null, Form owner = null)
		{
			if (shown != null) dlg.Shown += (s, e) => shown(dlg);
			While(() => dlg.ShowDialog(owner));
		}

		/// <summary>The next time a form of type T is open, act is run on it.</summary>
		public static void OnOpen<T>(Action<T> act) where T : Form
		{
			onOpen.Add(new KeyValuePair<Type, Action<Form>>(typeof(T), f => act((T)f)));
		}

		private static void Watch()
		{
			List<Form> forms = new List<Form>();
			foreach (Form f in Application.OpenForms) forms.Add(f);
			foreach (Form f in forms)
			{
				if (f.GetType().Name == "MessageBoxForm")
				{
					FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
					Messages.Add(text == null ? f.Text : (string)text.GetValue(f));
					f.Invoke(new MethodInvoker(f.Close));
					continue;
				}
				KeyValuePair<Type, Action<Form>> h = onOpen.Find(p => p.Key.IsInstanceOfType(f));
				if (h.Key == null || !f.Visible) continue;
				onOpen.Remove(h);
				h.Value(f);
			}
		}

		/// <summary>Calls a form's private event handler, as its button would.</summary>
		public static void Click(object target, string handler)
		{
			target.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(target, new object[] { null, EventArgs.Empty });
		}

		public static T Field<T>(object target, string name)
		{
			return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(target);
		}
	}
}
