// Stand-ins, not the real thing: the Ingenico PIN pad (TCP 127.0.0.1:12000, swipes typed on
// standard input) and the token server (http://127.0.0.1:8111/).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs
{
	class Program
	{
		static void Main(string[] args)
		{
			bool disabled = Array.IndexOf(args, "--disabled") >= 0;
			HttpListener server = new HttpListener();
			server.Prefixes.Add("http://127.0.0.1:8111/");
			server.Start();
			new Thread(() => tokenServer(server)).Start();
			TcpListener pad = new TcpListener(IPAddress.Loopback, 12000);
			pad.Start();
			while (true) {
				using (TcpClient c = pad.AcceptTcpClient()) {
					StreamReader r = new StreamReader(c.GetStream());
					StreamWriter w = new StreamWriter(c.GetStream());
					w.AutoFlush = true;
					string line;
					while ((line = r.ReadLine()) != null) {
						string reply = line;
						if (line == "INIT")
							reply = "OK";
						else if (line == "STATUS")
							reply = disabled ? "DISABLED" : "ENABLED";
						else if (line == "VERSION")
							reply = "3";
						else if (line.StartsWith("TRACK ")) {
							Console.WriteLine(line.Substring(8));
							reply = Console.ReadLine() ?? "";
						}
						w.WriteLine(reply);
					}
				}
			}
		}

		private static void tokenServer(HttpListener server) {
			while (true) {
				HttpListenerContext c = server.GetContext();
				Match m = Regex.Match(new StreamReader(c.Request.InputStream).ReadToEnd(), @"%B(\d{12,19})\^");
				string reply = "status=ERROR&data=no card number";
				if (m.Success)
					reply = "status=OK&data="+Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(m.Groups[1].Value))).Substring(0, 16);
				c.Response.OutputStream.Write(Encoding.ASCII.GetBytes(reply));
				c.Response.Close();
			}
		}
	}
}
