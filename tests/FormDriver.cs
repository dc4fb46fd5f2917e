// Drives the form as a user does: it clicks its buttons and page links, and answers its dialogs.
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using pritaZa;
namespace Tests
{
	public class FormDriver
	{
		public frmAppTest frm;

		/// Opens the form on a UI thread of its own, runs _test on it, and closes it.
		public static void Run(Action<FormDriver> _test)
		{
			Exception ex = null;
			Thread th = new Thread(() =>
			{
				try
				{
					using (frmAppTest frm = new frmAppTest())
					{
						frm.Show();
						_test(new FormDriver { frm = frm });
					}
				}
				catch (Exception e)
				{
					ex = e;
				}
			});
			th.SetApartmentState(ApartmentState.STA);
			th.Start();
			th.Join();
			if (ex != null) throw new Exception("On the form: " + ex.Message, ex);
		}

		public T Get<T>(string _sName)
		{
			return (T)typeof(frmAppTest).GetField(_sName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(frm);
		}

		public void Click(string _sButton)
		{
			Get<Button>(_sButton).PerformClick();
		}

		/// The text that the browser shows.
		public string Page
		{
			get { return string.Concat(Get<AxSHDocVw.AxWebBrowser>("axWebBrowser").Controls.Cast<Control>().Select(c => c.Text)); }
		}

		/// Clicks the link with the text _sLink on the browser's page, the first or the _ixMatch-th.
		public void Follow(string _sLink, int _ixMatch = 0)
		{
			LinkLabel lnk = Get<AxSHDocVw.AxWebBrowser>("axWebBrowser").Controls.OfType<LinkLabel>().Where(c => c.Text == _sLink).ElementAt(_ixMatch);
			typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(lnk, new object[] { new LinkLabelLinkClickedEventArgs(lnk.Links[0]) });
		}

		/// Runs _action, answers the message box it opens with _sButton, and returns its message.
		public string Answer(string _sButton, Action _action)
		{
			string sMessage = null;
			System.Windows.Forms.Timer tmr = new System.Windows.Forms.Timer { Interval = 100 };
			tmr.Tick += (o, e) =>
			{
				foreach (Form frmOpen in Application.OpenForms)
				{
					if (frmOpen.GetType().Name != "MessageBoxForm") continue;
					tmr.Stop();
					sMessage = (string)frmOpen.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(frmOpen);
					foreach (Control c in frmOpen.Controls)
						if (c.Text == _sButton) ((Button)c).PerformClick();
					return;
				}
			};
			tmr.Start();
			_action();
			tmr.Dispose();
			return sMessage;
		}

		/// Adds an entry through the left pane.
		public void Add(string _sText)
		{
			Get<TextBox>("txtSubmit").Text = _sText;
			Answer("OK", () => Click("btnNewView"));
		}

		public void Search(string _sWords)
		{
			Get<TextBox>("txtSearch").Text = _sWords;
			Click("btnSearch");
		}

		/// Clicks List until the progress labels show _sIndexed, or fails after 20 seconds.
		public void WaitForIndexed(string _sIndexed)
		{
			Stopwatch sw = Stopwatch.StartNew();
			while (Get<Label>("lblIndexed").Text != _sIndexed)
			{
				if (sw.Elapsed.TotalSeconds > 20) throw new TimeoutException(Get<Label>("lblIndexed").Text);
				Thread.Sleep(200);
				Click("btnList");
			}
		}
	}
}
