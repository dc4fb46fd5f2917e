// Stand-in for SQL Server with the demo database attached: a console program that listens on
// 127.0.0.1 and on the addresses that this machine's name resolves to (Mono gives the network
// interface's, not 127.0.0.1), at port 1433 or the one given, and serves each connection on its
// own thread, with the database held in memory while it runs. Usage: mono SqlServer.exe [port]
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
namespace SqlServer
{
	public class Program
	{
		public static void Main(string[] _asArgs)
		{
			int lPort = _asArgs.Length > 0 ? Convert.ToInt32(_asArgs[0]) : 1433;
			Database db = new Database();
			foreach (IPAddress ip in Dns.GetHostAddresses(Environment.MachineName).Where(ip => !IPAddress.IsLoopback(ip)).Concat(new[] { IPAddress.Loopback }))
			{
				TcpListener listener = new TcpListener(ip, lPort);
				listener.Start();
				Console.WriteLine("SqlServer stand-in listening on " + ip + "," + lPort);
				new Thread(() => Accept(listener, db)).Start();
			}
		}

		private static void Accept(TcpListener _listener, Database _db)
		{
			while (true)
			{
				TdsConnection cnn = new TdsConnection(_listener.AcceptTcpClient(), _db);
				new Thread(cnn.Serve) { IsBackground = true }.Start();
			}
		}
	}
}
