// Stand-in for AxSHDocVw, the interop wrapper of Internet Explorer's WebBrowser ActiveX control,
// which does not exist off Windows. It is a plain renderer: it shows a page as text in labels, with
// its links as link labels that a click follows, and keeps a history as a browser does. Only what the
// form uses is here.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
namespace AxSHDocVw
{
	public delegate void DWebBrowserEvents2_NavigateComplete2EventHandler(object sender, DWebBrowserEvents2_NavigateComplete2Event e);

	public class DWebBrowserEvents2_NavigateComplete2Event
	{
	}

	public class AxWebBrowser : FlowLayoutPanel, ISupportInitialize
	{
		private List<string> lsHistory = new List<string>();

		public event DWebBrowserEvents2_NavigateComplete2EventHandler NavigateComplete2;

		public AxWebBrowser()
		{
			AutoScroll = true;
			BackColor = System.Drawing.Color.White;
		}

		public ContainerControl ContainingControl { get; set; }
		public AxHost.State OcxState { get; set; }
		public string LocationURL { get; private set; } = "";

		public void BeginInit()
		{
		}

		public void EndInit()
		{
		}

		public void Navigate(string _sURL)
		{
			lsHistory.Add(_sURL);
			ShowPage(_sURL);
		}

		public void GoBack()
		{
			if (lsHistory.Count < 2) return;
			lsHistory.RemoveAt(lsHistory.Count - 1);
			ShowPage(lsHistory[lsHistory.Count - 1]);
		}

		private void ShowPage(string _sURL)
		{
			LocationURL = _sURL;
			string sHtml = _sURL.StartsWith("file://") ? File.ReadAllText(_sURL.Substring(7)) : _sURL.Substring(_sURL.IndexOf(':') + 1);
			sHtml = Regex.Replace(sHtml, @"<(br|/tr|li|/h4)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
			SuspendLayout();
			while (Controls.Count > 0) Controls[0].Dispose();
			// Each anchor becomes a link label over its text, each line break an empty label that ends
			// the line, and every other tag is dropped.
			foreach (Match m in Regex.Matches(sHtml, @"<a href=""?([^"" >]+)""?[^>]*>(.*?)</a>|<[^>]*>|\n|[^<\n]+", RegexOptions.IgnoreCase | RegexOptions.Singleline))
			{
				if (m.Value.StartsWith("<") && !m.Groups[1].Success) continue;
				Label lbl = m.Groups[1].Success ? new LinkLabel() : new Label();
				lbl.Text = WebUtility.HtmlDecode(m.Groups[1].Success ? m.Groups[2].Value : m.Value.Trim('\n'));
				lbl.AutoSize = true;
				lbl.UseMnemonic = false;
				lbl.Margin = Padding.Empty;
				lbl.MaximumSize = new System.Drawing.Size(Math.Max(ClientSize.Width - 25, 50), 0);
				if (m.Groups[1].Success)
				{
					((LinkLabel)lbl).Links[0].LinkData = m.Groups[1].Value;
					((LinkLabel)lbl).LinkClicked += new LinkLabelLinkClickedEventHandler(lnk_LinkClicked);
				}
				Controls.Add(lbl);
				SetFlowBreak(lbl, m.Value == "\n");
			}
			ResumeLayout();
			// As with the ActiveX control, a failing event handler does not reach the caller.
			try
			{
				if (NavigateComplete2 != null) NavigateComplete2(this, new DWebBrowserEvents2_NavigateComplete2Event());
			}
			catch (Exception)
			{
			}
		}

		private void lnk_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			Navigate((string)e.Link.LinkData);
		}
	}
}
