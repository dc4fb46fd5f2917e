// Stand-in for the demo database on SQL Server: the entries, their text and the word index, held
// in memory while the stand-in server runs, with the stored procedures that the form and
// DB_startindex.bat call.
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
namespace SqlServer
{
	public class Database
	{
		private class Entry
		{
			public int ixArchiveEntry;
			public DateTime dtPost;
			public List<string> lsChunks = new List<string>();
			public bool ynReady;
			public bool ynIndexed;
		}

		/// The parameters of each procedure in order, for "exec" in a SQL batch.
		public static readonly Dictionary<string, string[]> dctProcParams = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
		{
			{ "up_EntryAdd", new string[0] },
			{ "up_EntryAddStringChunk", new[] { "@ixArchiveEntry", "@sStringChunk" } },
			{ "up_EntryReadyToIndex", new[] { "@ixArchiveEntry" } },
			{ "up_MaxPageNum", new[] { "@lPageUnit" } },
			{ "up_EntryList", new[] { "@ixPage", "@lPageUnit" } },
			{ "up_EntryContent", new[] { "@ixArchiveEntry" } },
			{ "up_EntryRemove", new[] { "@ixArchiveEntry" } },
			{ "up_WordIndexProgress", new string[0] },
			{ "up_WordIndexControl", new[] { "@ynDoIndex" } },
			{ "up_WordSearch", new[] { "@sWordSearch", "@ixPage", "@lPageUnit" } },
		};

		private List<Entry> lsEntries = new List<Entry>();
		private Dictionary<string, HashSet<int>> dctWordIndex = new Dictionary<string, HashSet<int>>();
		private int ixLastEntry = 0;
		private int ixIndexing = 0;

		/// Runs a procedure and returns its result sets.
		public List<DataTable> Execute(string _sProc, Dictionary<string, object> _dctParams)
		{
			if (!dctProcParams.ContainsKey(_sProc))
				throw new KeyNotFoundException("Could not find stored procedure '" + _sProc + "'.");
			Func<string, int> lParam = s => Convert.ToInt32(_dctParams[s]);
			List<DataTable> lsResults = new List<DataTable>();
			lock (this)
			{
				switch (_sProc.ToLowerInvariant())
				{
					case "up_entryadd":
						lsEntries.Add(new Entry { ixArchiveEntry = ++ixLastEntry, dtPost = DateTime.Now });
						lsResults.Add(Table("ixArchiveEntry", ixLastEntry));
						break;
					case "up_entryaddstringchunk":
						EntryOf(lParam("@ixArchiveEntry")).lsChunks.Add(Convert.ToString(_dctParams["@sStringChunk"]));
						break;
					case "up_entryreadytoindex":
						EntryOf(lParam("@ixArchiveEntry")).ynReady = true;
						break;
					case "up_maxpagenum":
						lsResults.Add(Table("maxPageNum", PageCount(lsEntries.Count, lParam("@lPageUnit"))));
						break;
					case "up_entrylist":
						DataTable dtList = Table("ixArchiveEntry,sPostDate,sEntryTextFirstChunk");
						foreach (Entry e in Page(lsEntries, lParam("@ixPage"), lParam("@lPageUnit")))
							dtList.Rows.Add(e.ixArchiveEntry, PostDate(e), e.lsChunks.Count > 0 ? e.lsChunks[0] : "");
						lsResults.Add(dtList);
						break;
					case "up_entrycontent":
						DataTable dtContent = Table("sEntryText");
						Entry eContent = EntryOf(lParam("@ixArchiveEntry"));
						if (eContent != null) dtContent.Rows.Add(string.Concat(eContent.lsChunks));
						lsResults.Add(dtContent);
						break;
					case "up_entryremove":
						int ixRemove = lParam("@ixArchiveEntry");
						lsEntries.RemoveAll(e => e.ixArchiveEntry == ixRemove);
						foreach (HashSet<int> hs in dctWordIndex.Values) hs.Remove(ixRemove);
						break;
					case "up_wordindexprogress":
						lsResults.Add(Table("cntTotal,cntIndexed,ixIndexing", lsEntries.Count, lsEntries.Count(e => e.ynIndexed), ixIndexing));
						break;
					case "up_wordindexcontrol":
						if ("y" == Convert.ToString(_dctParams["@ynDoIndex"]))
							WordIndex();
						break;
					case "up_wordsearch":
						lsResults.AddRange(WordSearch(Convert.ToString(_dctParams["@sWordSearch"]), lParam("@ixPage"), lParam("@lPageUnit")));
						break;
				}
			}
			return lsResults;
		}

		//------------------------------------------------------------------------
		//----word index
		private void WordIndex()
		{
			foreach (Entry e in lsEntries.Where(e => e.ynReady && !e.ynIndexed))
			{
				foreach (Match m in Words(string.Concat(e.lsChunks)))
				{
					string sWord = m.Value.ToLowerInvariant();
					if (!dctWordIndex.ContainsKey(sWord)) dctWordIndex[sWord] = new HashSet<int>();
					dctWordIndex[sWord].Add(e.ixArchiveEntry);
				}
				e.ynIndexed = true;
				ixIndexing = e.ixArchiveEntry;
			}
		}

		private List<DataTable> WordSearch(string _sWordSearch, int _ixPage, int _lPageUnit)
		{
			Stopwatch sw = Stopwatch.StartNew();
			List<string> lsTyped = Words(_sWordSearch).Cast<Match>().Select(m => m.Value).Distinct().ToList();
			HashSet<string> hsWords = new HashSet<string>(lsTyped.Select(s => s.ToLowerInvariant()));
			List<Entry> lsHits = lsEntries.Where(e => e.ynIndexed && hsWords.Count > 0 &&
				hsWords.All(s => dctWordIndex.ContainsKey(s) && dctWordIndex[s].Contains(e.ixArchiveEntry))).ToList();
			int maxPage = PageCount(lsHits.Count, _lPageUnit);

			DataTable dtSearch = Table("ixArchiveEntry,sPostDate,sStringBrief");
			foreach (Entry e in Page(lsHits, _ixPage == 0 ? maxPage : _ixPage, _lPageUnit))
			{
				string sText = string.Concat(e.lsChunks);
				// The brief is about 200 characters around the first place where a searched word stands.
				Match mFirst = Words(sText).Cast<Match>().First(m => hsWords.Contains(m.Value.ToLowerInvariant()));
				int ixStart = Math.Max(0, mFirst.Index - 100);
				dtSearch.Rows.Add(e.ixArchiveEntry, PostDate(e), sText.Substring(ixStart, Math.Min(200, sText.Length - ixStart)));
			}
			DataTable dtPhrase = Table("sPhraseFromInput");
			foreach (string s in lsTyped) dtPhrase.Rows.Add(s);
			return new List<DataTable> { dtSearch, Table("maxPageNum,millisec", maxPage, (int)sw.ElapsedMilliseconds), dtPhrase };
		}

		/// Words are runs of letters and digits, in any language.
		private static MatchCollection Words(string _sText)
		{
			return Regex.Matches(_sText, @"[\p{L}\p{M}\p{Nd}]+");
		}

		//------------------------------------------------------------------------
		//----helpers
		/// The entry, or null where there is none.
		private Entry EntryOf(int _ixArchiveEntry)
		{
			return lsEntries.Find(e => e.ixArchiveEntry == _ixArchiveEntry);
		}

		private static int PageCount(int _cnt, int _lPageUnit)
		{
			return (_cnt + _lPageUnit - 1) / _lPageUnit;
		}

		/// Page 1 holds the oldest entries and the highest page the newest; newest first within a page.
		private static IEnumerable<Entry> Page(List<Entry> _lsEntries, int _ixPage, int _lPageUnit)
		{
			return _lsEntries.Skip((_ixPage - 1) * _lPageUnit).Take(_lPageUnit).Reverse();
		}

		private static string PostDate(Entry _e)
		{
			return _e.dtPost.ToString("yyyy-MM-dd HH:mm:ss");
		}

		/// A table with the columns named in _sColumns, by the naming convention strings where the name
		/// starts with "s" and ints elsewhere, and the row _aRow where one is given.
		private static DataTable Table(string _sColumns, params object[] _aRow)
		{
			DataTable dt = new DataTable();
			foreach (string s in _sColumns.Split(','))
				dt.Columns.Add(s, s.StartsWith("s") ? typeof(string) : typeof(int));
			if (_aRow.Length > 0) dt.Rows.Add(_aRow);
			return dt;
		}
	}
}
