// Stand-in for SQL Server: one client connection, speaking as much TDS 7.4 (MS-TDS) as
// System.Data.SqlClient and FreeTDS's tsql need: PRELOGIN with no encryption, LOGIN7 for any
// login, RPC requests that name a procedure, and SQL batches of the form "exec proc args".
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
namespace SqlServer
{
	/// <summary>
	/// Serves one client until the connection closes, building each reply in memory before sending
	/// it. Unlike SQL Server, which checks the login and the database it names, this accepts any
	/// name and password. It also reports the requested database as current even where no database
	/// by that name exists.
	/// </summary>
	public class TdsConnection
	{
		//--packet types
		private const byte PRELOGIN = 0x12, LOGIN7 = 0x10, RPC = 0x03, SQLBATCH = 0x01, REPLY = 0x04;
		//--DONE status bits
		private const ushort DONE_MORE = 0x01, DONE_ERROR = 0x02, DONE_COUNT = 0x10, DONE_ATTN = 0x20;
		// SQL_Latin1_General_CP1_CI_AS
		private static readonly byte[] aCollation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

		private TcpClient client;
		private Stream stream;
		private Database db;
		private int lPacketSize = 4096;
		private byte ixPacket = 0;

		public TdsConnection(TcpClient _client, Database _db)
		{
			client = _client;
			stream = _client.GetStream();
			db = _db;
		}

		public void Serve()
		{
			try
			{
				byte bType;
				byte[] aMessage;
				while (ReadMessage(out bType, out aMessage))
				{
					MemoryStream ms = new MemoryStream();
					BinaryWriter w = new BinaryWriter(ms, Encoding.Unicode);
					if (bType == PRELOGIN) WritePrelogin(w);
					else if (bType == LOGIN7) Login(aMessage, w);
					else if (bType == RPC) Rpc(new BinaryReader(new MemoryStream(aMessage), Encoding.Unicode), w);
					else if (bType == SQLBATCH) Batch(aMessage, w);
					else WriteDone(w, 0xFD, DONE_ATTN, 0);  // ATTENTION: the request is already answered
					WriteMessage(ms.ToArray());
				}
			}
			catch (Exception e)
			{
				// A failing connection is dropped, and the server goes on.
				if (!(e is IOException)) Console.WriteLine(e);
			}
			finally
			{
				client.Close();
			}
		}

		//------------------------------------------------------------------------
		//----packets
		private bool ReadMessage(out byte _bType, out byte[] _aMessage)
		{
			MemoryStream ms = new MemoryStream();
			byte[] aHeader = new byte[8];
			_bType = 0;
			_aMessage = null;
			do
			{
				if (!ReadFull(aHeader, 8)) return false;
				_bType = aHeader[0];
				byte[] aData = new byte[(aHeader[2] << 8 | aHeader[3]) - 8];
				if (!ReadFull(aData, aData.Length)) return false;
				ms.Write(aData, 0, aData.Length);
			}
			while ((aHeader[1] & 0x01) == 0);
			_aMessage = ms.ToArray();
			return true;
		}

		private bool ReadFull(byte[] _aBuffer, int _cnt)
		{
			for (int ix = 0, cntRead; ix < _cnt; ix += cntRead)
				if ((cntRead = stream.Read(_aBuffer, ix, _cnt - ix)) == 0) return false;
			return true;
		}

		/// Sends a reply, split into packets no larger than the packet size.
		private void WriteMessage(byte[] _aMessage)
		{
			int lChunk = lPacketSize - 8;
			for (int ix = 0; ix == 0 || ix < _aMessage.Length; ix += lChunk)
			{
				int cnt = Math.Min(lChunk, _aMessage.Length - ix);
				bool ynLast = ix + cnt >= _aMessage.Length;
				byte[] aHeader = { REPLY, (byte)(ynLast ? 1 : 0), (byte)((cnt + 8) >> 8), (byte)(cnt + 8), 0, 51, ixPacket++, 0 };
				stream.Write(aHeader, 0, 8);
				stream.Write(_aMessage, ix, cnt);
			}
			stream.Flush();
		}

		//------------------------------------------------------------------------
		//----requests
		private void WritePrelogin(BinaryWriter w)
		{
			// Options VERSION, ENCRYPTION (NOT_SUP), INSTOPT, THREADID and MARS, each as token, offset,
			// length (big-endian), then their data after the terminator.
			byte[] aOptions = { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF };
			w.Write(aOptions);
			w.Write(new byte[] { 16, 0, 0, 0, 0, 0, 2, 0, 0 });
		}

		private void Login(byte[] _aLogin, BinaryWriter w)
		{
			int lRequested = BitConverter.ToInt32(_aLogin, 8);
			string sDatabase = Encoding.Unicode.GetString(_aLogin, BitConverter.ToUInt16(_aLogin, 68), 2 * BitConverter.ToUInt16(_aLogin, 70));
			if (sDatabase == "") sDatabase = "master";
			WriteEnvChange(w, 1, BVarChar(sDatabase), BVarChar("master"));
			WriteEnvChange(w, 7, new[] { (byte)aCollation.Length }, aCollation, new byte[] { 0 });
			if (lRequested >= 512) lPacketSize = lRequested;
			WriteEnvChange(w, 4, BVarChar(lPacketSize.ToString()), BVarChar("4096"));
			// LOGINACK: interface SQL_TSQL, TDS 7.4, program name and version
			byte[] aName = BVarChar("SqlServer stand-in");
			w.Write((byte)0xAD);
			w.Write((ushort)(1 + 4 + aName.Length + 4));
			w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
			w.Write(aName);
			w.Write(new byte[] { 16, 0, 0, 0 });
			WriteDone(w, 0xFD, 0, 0);
		}

		private void Rpc(BinaryReader r, BinaryWriter w)
		{
			r.ReadBytes(r.ReadInt32() - 4);  // ALL_HEADERS
			string sProc = new string(r.ReadChars(r.ReadUInt16()));
			r.ReadUInt16();  // option flags
			Dictionary<string, object> dctParams = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			while (r.BaseStream.Position < r.BaseStream.Length)
			{
				string sName = new string(r.ReadChars(r.ReadByte()));
				r.ReadByte();  // status flags
				dctParams[sName] = ReadValue(r);
			}
			Execute(sProc, dctParams, w, false);
		}

		/// A value with its TYPE_INFO: INTN or a character type.
		private object ReadValue(BinaryReader r)
		{
			byte bType = r.ReadByte();
			if (bType == 0x26)
			{
				r.ReadByte();
				byte cnt = r.ReadByte();
				if (cnt == 0) return null;
				long l = 0;
				for (int i = 0; i < cnt; i++) l |= (long)r.ReadByte() << (8 * i);
				return cnt == 8 ? l : (object)(int)l;
			}
			// SQL Server accepts parameters of any type. Here any type other than INTN and the
			// four character types throws, and because that exception reaches Serve, the whole
			// connection is dropped, not just the call.
			if (bType != 0xE7 && bType != 0xEF && bType != 0xA7 && bType != 0xAF)
				throw new NotSupportedException("Parameter type 0x" + bType.ToString("X2"));
			ushort lMax = r.ReadUInt16();
			r.ReadBytes(5);  // collation
			Encoding enc = (bType & 0x40) != 0 ? Encoding.Unicode : Encoding.GetEncoding(1252);
			if (lMax != 0xFFFF)
			{
				ushort cntBytes = r.ReadUInt16();
				return cntBytes == 0xFFFF ? null : enc.GetString(r.ReadBytes(cntBytes));
			}
			// PLP: total length, then chunks up to a zero-length one
			if (r.ReadUInt64() == 0xFFFFFFFFFFFFFFFF) return null;
			MemoryStream ms = new MemoryStream();
			for (int cntChunk; (cntChunk = r.ReadInt32()) > 0;)
				ms.Write(r.ReadBytes(cntChunk), 0, cntChunk);
			return enc.GetString(ms.ToArray());
		}

		private void Batch(byte[] _aBatch, BinaryWriter w)
		{
			int lHeaders = BitConverter.ToInt32(_aBatch, 0);
			string sSql = Encoding.Unicode.GetString(_aBatch, lHeaders, _aBatch.Length - lHeaders);
			Match m = Regex.Match(sSql, @"^\s*exec(?:ute)?\s+(\w+)(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			// Unlike SQL Server, which runs any T-SQL batch or reports an error, a batch that does
			// not start with exec gets only a DONE token, with no error and no result.
			if (!m.Success)
			{
				WriteDone(w, 0xFD, 0, 0);
				return;
			}
			// Positional arguments: 'quoted' strings and numbers
			Dictionary<string, object> dctParams = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			string[] asNames;
			Database.dctProcParams.TryGetValue(m.Groups[1].Value, out asNames);
			int ix = 0;
			foreach (Match mArg in Regex.Matches(m.Groups[2].Value, @"N?'((?:[^']|'')*)'|-?\d+"))
			{
				object oValue = mArg.Groups[1].Success ? (object)mArg.Groups[1].Value.Replace("''", "'") : Convert.ToInt32(mArg.Value);
				if (asNames != null && ix < asNames.Length) dctParams[asNames[ix++]] = oValue;
			}
			Execute(m.Groups[1].Value, dctParams, w, true);
			WriteDone(w, 0xFD, 0, 0);
		}

		//------------------------------------------------------------------------
		//----replies
		private void Execute(string _sProc, Dictionary<string, object> _dctParams, BinaryWriter w, bool _ynInBatch)
		{
			List<DataTable> lsResults;
			try
			{
				lsResults = db.Execute(_sProc, _dctParams);
			}
			catch (Exception e)
			{
				WriteError(w, Database.dctProcParams.ContainsKey(_sProc) ? 50000 : 2812, e.Message, _sProc);
				WriteDone(w, 0xFE, (ushort)(DONE_ERROR | (_ynInBatch ? DONE_MORE : 0)), 0);
				return;
			}
			foreach (DataTable dt in lsResults)
			{
				WriteTable(w, dt);
				WriteDone(w, 0xFF, (ushort)(DONE_COUNT | DONE_MORE), dt.Rows.Count);
			}
			w.Write((byte)0x79);  // RETURNSTATUS
			w.Write(0);
			WriteDone(w, 0xFE, (ushort)(_ynInBatch ? DONE_MORE : 0), 0);
		}

		/// COLMETADATA and ROW tokens: int columns as INTN, strings as nvarchar(4000), or as
		/// nvarchar(max) (PLP) where a value is longer than 4000 characters.
		private void WriteTable(BinaryWriter w, DataTable dt)
		{
			w.Write((byte)0x81);
			w.Write((ushort)dt.Columns.Count);
			bool[] aynMax = new bool[dt.Columns.Count];
			foreach (DataColumn col in dt.Columns)
			{
				w.Write(0);  // user type
				w.Write((ushort)0x0001);  // nullable
				if (col.DataType == typeof(int))
					w.Write(new byte[] { 0x26, 4 });
				else
				{
					foreach (DataRow dr in dt.Rows)
						aynMax[col.Ordinal] |= dr[col].ToString().Length > 4000;
					w.Write((byte)0xE7);
					w.Write((ushort)(aynMax[col.Ordinal] ? 0xFFFF : 8000));
					w.Write(aCollation);
				}
				w.Write(BVarChar(col.ColumnName));
			}
			foreach (DataRow dr in dt.Rows)
			{
				w.Write((byte)0xD1);
				foreach (DataColumn col in dt.Columns)
				{
					if (col.DataType == typeof(int))
					{
						w.Write((byte)4);
						w.Write((int)dr[col]);
						continue;
					}
					byte[] aValue = Encoding.Unicode.GetBytes(dr[col].ToString());
					if (aynMax[col.Ordinal])
					{
						// an empty value has no chunk, since a zero-length chunk ends the value
						w.Write((ulong)aValue.Length);
						if (aValue.Length > 0) w.Write(aValue.Length);
						w.Write(aValue);
						w.Write(0);
					}
					else
					{
						w.Write((ushort)aValue.Length);
						w.Write(aValue);
					}
				}
			}
		}

		private void WriteError(BinaryWriter w, int _lNumber, string _sMessage, string _sProc)
		{
			byte[] aServer = BVarChar("SqlServer stand-in"), aProc = BVarChar(_sProc);
			w.Write((byte)0xAA);
			w.Write((ushort)(4 + 1 + 1 + 2 + 2 * _sMessage.Length + aServer.Length + aProc.Length + 4));
			w.Write(_lNumber);
			w.Write(new byte[] { 1, 16 });  // state, class
			w.Write((ushort)_sMessage.Length);
			w.Write(_sMessage.ToCharArray());
			w.Write(aServer);
			w.Write(aProc);
			w.Write(1);  // line number
		}

		private void WriteDone(BinaryWriter w, byte _bToken, ushort _lStatus, long _cntRows)
		{
			w.Write(_bToken);
			w.Write(_lStatus);
			w.Write((ushort)0);  // current command
			w.Write(_cntRows);
		}

		private void WriteEnvChange(BinaryWriter w, byte _bType, params byte[][] _aaValues)
		{
			int lLength = 1;
			foreach (byte[] a in _aaValues) lLength += a.Length;
			w.Write((byte)0xE3);
			w.Write((ushort)lLength);
			w.Write(_bType);
			foreach (byte[] a in _aaValues) w.Write(a);
		}

		/// A B_VARCHAR: its length in characters, then UTF-16.
		private static byte[] BVarChar(string _s)
		{
			byte[] a = new byte[1 + 2 * _s.Length];
			a[0] = (byte)_s.Length;
			Encoding.Unicode.GetBytes(_s, 0, _s.Length, a, 1);
			return a;
		}
	}
}
