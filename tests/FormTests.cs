using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Xunit;
[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace Tests
{
	public class StartTests
	{
		[Fact]
		public void WithoutServerShowsErrorPageAndDisablesButtons()
		{
			// Drops pooled connections, so none left over from a server that an earlier test
			// killed is handed to the form.
			SqlConnection.ClearAllPools();
			FormDriver.Run(d =>
			{
				Assert.Contains("The database is not setup properly", d.Page);
				Assert.Contains("Easy and Fast", d.Page);
				foreach (string s in new[] { "btnNewView", "btnIndex", "btnSearch", "btnList" })
					Assert.False(d.Get<Button>(s).Enabled, s);
			});
		}
	}

	/// Each test has a new stand-in server, so its database starts empty.
	public class FormTests : IDisposable
	{
		private Process prcServer;

		public FormTests()
		{
			SqlConnection.ClearAllPools();
			// No port argument is given, so the server listens on port 1433.
			prcServer = Process.Start(new ProcessStartInfo("mono", "SqlServer.exe") { UseShellExecute = false, RedirectStandardOutput = true });
			string sLine;
			// The server prints the loopback listener last, so once this line appears, every
			// listener has started.
			while ((sLine = prcServer.StandardOutput.ReadLine()) != null && !sLine.Contains("127.0.0.1"))
			{
			}
			// A null line means the server's output ended before that line, as when starting a
			// listener fails.
			if (sLine == null) throw new Exception("The stand-in server did not start; is port 1433 taken?");
		}

		public void Dispose()
		{
			prcServer.Kill();
			prcServer.WaitForExit();
		}

		[Fact]
		public void AddStoresTextAndRejectsBlank()
		{
			FormDriver.Run(d =>
			{
				d.Get<TextBox>("txtSubmit").Text = "  \r\n ";
				Assert.Equal("Text can't be blank.", d.Answer("OK", () => d.Click("btnNewView")));
				Assert.Equal("Total: 0", d.Get<Label>("lblTotal").Text);

				// The angle brackets and ampersand check that the text comes back literally
				// through the HTML page.
				d.Get<TextBox>("txtSubmit").Text = "A first <entry> & more";
				Assert.Equal("Done.", d.Answer("OK", () => d.Click("btnNewView")));
				Assert.Equal("Total: 1", d.Get<Label>("lblTotal").Text);
				Assert.Contains("#1", d.Page);
				Assert.Contains("A first <entry> & more", d.Page);
				Assert.Equal("", d.Get<TextBox>("txtSubmit").Text);
			});
		}

		[Fact]
		public void ListShowsHighestPageAndLinksToOthers()
		{
			FormDriver.Run(d =>
			{
				// With a page unit of five, as these checks imply, page 2 holds entries 6 and 7
				// and page 1 holds entries 1 to 5.
				for (int i = 1; i <= 7; i++) d.Add("entry number " + i);
				Assert.Contains("Entry List Page: 2 1", d.Page);
				Assert.Contains("entry number 7", d.Page);
				Assert.DoesNotContain("entry number 5", d.Page);

				d.Follow("1");
				Assert.Contains("entry number 5", d.Page);
				Assert.DoesNotContain("entry number 6", d.Page);
				Assert.True(d.Page.IndexOf("entry number 5") < d.Page.IndexOf("entry number 1"), "newest first");

				d.Click("btnList");
				Assert.Contains("entry number 7", d.Page);
			});
		}

		[Fact]
		public void ViewShowsWholeTextAndBackReturnsToAdd()
		{
			// About 3,890 characters: ten words of three characters, 90 of four and 700 of five.
			// View must give all of it back, without the trailing space.
			string sLong = string.Concat(Enumerable.Range(0, 800).Select(i => "w" + i + " "));
			FormDriver.Run(d =>
			{
				d.Add(sLong);
				d.Add("second");
				// The list is newest first, so the second View link belongs to entry 1, the long
				// one.
				d.Follow("View", 1);
				Assert.Equal("1", d.Get<Label>("lblEntryNum").Text);
				Assert.Equal("Back", d.Get<Button>("btnNewView").Text);
				Assert.Equal(sLong.Trim(), d.Get<TextBox>("txtSubmit").Text);
				Assert.True(d.Get<AxSHDocVw.AxWebBrowser>("axWebBrowser").Visible);
				Assert.Contains("second", d.Page);

				d.Click("btnNewView");
				Assert.Equal("", d.Get<Label>("lblEntryNum").Text);
				Assert.Equal("", d.Get<TextBox>("txtSubmit").Text);
				Assert.Equal("Add New Entry", d.Get<Button>("btnNewView").Text);
			});
		}

		[Fact]
		public void DeleteAsksAndRemovesOnlyOnOk()
		{
			FormDriver.Run(d =>
			{
				d.Add("keep me");
				Assert.Equal("Really remove this?", d.Answer("Cancel", () => d.Follow("Delete")));
				Assert.Contains("keep me", d.Page);

				d.Answer("OK", () => d.Follow("Delete"));
				Assert.DoesNotContain("keep me", d.Page);
				Assert.Equal("Total: 0", d.Get<Label>("lblTotal").Text);
			});
		}

		[Fact]
		public void IndexNowIndexesReadyEntries()
		{
			FormDriver.Run(d =>
			{
				d.Add("apple pie");
				d.Add("plum");
				d.Search("apple");
				// Unindexed entries are never matched by a search.
				Assert.DoesNotContain("apple pie", d.Page);

				d.Click("btnIndex");
				d.WaitForIndexed("Indexed: 2");
				// The label names the last entry indexed.
				Assert.Equal("#2", d.Get<Label>("lblIndexing").Text);
				d.Search("apple");
				Assert.Contains("apple pie", d.Page);
			});
		}

		[Fact]
		public void SearchFindsEntriesWithEveryWordAndHighlightsThem()
		{
			FormDriver.Run(d =>
			{
				d.Add("A red apple");
				d.Add("green APPLE");
				d.Add("red cherry");
				d.Click("btnIndex");
				d.WaitForIndexed("Indexed: 3");

				d.Search("apple");
				// Counting View links counts result rows. Matching ignores case, so entries 1 and
				// 2 both match.
				Assert.Equal(2, d.Page.Split(new[] { "View" }, StringSplitOptions.None).Length - 1);
				Assert.Contains("seconds)", d.Page);
				// The browser drops every tag except anchors, so the highlighting is checked in
				// ax.htm instead.
				Assert.Contains("A red <font style=\"background-color: yellow;\">apple</font>", System.IO.File.ReadAllText("ax.htm"));
				d.Search("red apple");
				Assert.Contains("#1", d.Page);
				Assert.DoesNotContain("#2", d.Page);
				Assert.DoesNotContain("#3", d.Page);
				d.Search("banana");
				Assert.DoesNotContain("View", d.Page);

				// A removed entry is no longer found.
				d.Click("btnList");
				// The list shows entries 3, 2 and 1, so the third Delete link removes entry 1.
				d.Answer("OK", () => d.Follow("Delete", 2));
				d.Search("red apple");
				Assert.DoesNotContain("#1", d.Page);
			});
		}

		[Fact]
		public void SearchResultPagesLinkToOtherPages()
		{
			FormDriver.Run(d =>
			{
				for (int i = 1; i <= 7; i++) d.Add("note " + i);
				d.Click("btnIndex");
				d.WaitForIndexed("Indexed: 7");
				d.Search("note");
				// The seven hits make two pages; the highest page is shown first.
				Assert.Contains("Searched Result Page: 2 1", d.Page);
				Assert.Contains("note 7", d.Page);
				Assert.DoesNotContain("note 5", d.Page);

				d.Follow("1");
				Assert.Contains("Searched Result Page: 2", d.Page);
				Assert.Contains("note 5", d.Page);
				Assert.DoesNotContain("note 7", d.Page);
			});
		}

		[Fact]
		public void EmptySearchShowsMemoAndRefreshesProgress()
		{
			FormDriver.Run(d =>
			{
				d.Add("apple");
				// Indexes outside the form, so only the refresh that follows the empty search can
				// update the progress label.
				Process.Start("DB_startindex.bat").WaitForExit();
				d.Search("   ");
				Assert.Contains("Easy and Fast", d.Page);
				Assert.StartsWith("about:", d.Get<AxSHDocVw.AxWebBrowser>("axWebBrowser").LocationURL);
				Assert.Equal("Indexed: 1", d.Get<Label>("lblIndexed").Text);
			});
		}
	}
}
