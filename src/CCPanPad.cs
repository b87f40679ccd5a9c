/*
 * Reads key=value settings and uses them to open a line-based TCP session with a card pad and to
 * hold a token URL. Each pad command writes one line and waits for exactly one reply line, so
 * calls must alternate and never overlap. getTrack reduces a swiped track to the card name and
 * four expiry digits, and getToken posts a track to the token URL.
 */
using System;
using System.Collections;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace CCPanPad
{
	class CCPanPad
	{
		/// <summary>
		/// Lines with no '=', or starting with '=', are skipped; a line splits at its first '=', so
		/// "a=b=c" gives "a" → "b=c", and a repeated key keeps its last value.
		/// </summary>
		public static Hashtable loadIniFile(string path) {
			Hashtable map = new Hashtable();
			foreach (string line in File.ReadAllLines(path)) {
				int eq = line.IndexOf('=');
				if (eq > 0)
					map[line.Substring(0, eq).Trim()] = line.Substring(eq+1).Trim();
			}
			return map;
		}

		public static IngenicoBase connectIngenico(Hashtable inimap) {
			// A missing padport key passes null to int.Parse, which throws.
			return new IngenicoBase((string)inimap["padhost"], int.Parse((string)inimap["padport"]), (string)inimap["tokenurl"]);
		}
	}

	class IngenicoBase
	{
		private TcpClient client;
		private StreamReader reader;
		private StreamWriter writer;
		private string tokenurl;

		public IngenicoBase(string host, int port, string url) {
			client = new TcpClient(host, port);
			reader = new StreamReader(client.GetStream());
			writer = new StreamWriter(client.GetStream());
			writer.AutoFlush = true;
			tokenurl = url;
		}

		private string request(string line) {
			writer.WriteLine(line);
			// At end of stream the reply becomes "", so the bool checks return false, while
			// getPanPadVersion throws a FormatException.
			return reader.ReadLine() ?? "";
		}

		public bool initialize() { return request("INIT") == "OK"; }
		public bool isDisabled() { return request("STATUS") == "DISABLED"; }
		public bool ping() { return request("ECHO") == "ECHO"; }
		public int getPanPadVersion() { return int.Parse(request("VERSION")); }

		public string getTrack(string prompt, bool swipe) {
			string s = request(String.Format("TRACK {0} {1}", swipe ? 1 : 0, prompt));
			// Example: "%B123^DOE/J ^2512..." gives name "DOE/J" after trimming and ed "2512".
			Match m = Regex.Match(s, @"^%B\d+\^([^^]*)\^(\d{4})");
			if (!m.Success)
				return s;
			return String.Format("track='{0}' name='{1}' ed='{2}'", s, m.Groups[1].Value.Trim(), m.Groups[2].Value);
		}

		public string getToken(string track) {
			try {
				// Blocks on Result; a non-success HTTP status still returns the body, and only
				// thrown errors give null.
				return new HttpClient().PostAsync(tokenurl, new StringContent(track)).Result.Content.ReadAsStringAsync().Result;
			}
			catch (Exception) {
				return null;
			}
		}

		public void disconnect() { client.Close(); }
	}
}
