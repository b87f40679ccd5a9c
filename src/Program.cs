/*
 * Reads a card through a payment pad configured from cs.ini, checking that the device initialized,
 * is enabled and answers an echo before asking for a swipe. The swiped track is sent for a token,
 * and parseTrack pulls the expiry and holder name from the same track text. Results go through
 * writeOutput, which prints them and rewrites a per-unit result file. The early-return paths
 * disconnect the device first.
 */
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using CCPanPad;

namespace TorriNix
{
	class Program
	{
		private struct expName {
			public string exp;
			public string first;
			public string last;
			public string name;
		}

		static void Main(string[] args)
		{
			Hashtable inimap=CCPanPad.CCPanPad.loadIniFile("cs.ini");

			IngenicoBase ing = null;

			bool init=false;
			try {
				ing = CCPanPad.CCPanPad.connectIngenico(inimap);
				init=ing.initialize();
                // Disconnects the device if the user presses Ctrl+C.
                Console.CancelKeyPress += delegate {
                    ing.disconnect();
                };
			}
			catch (Exception ex) {
				writeOutput("ERROR", "Initialization threw excepton: "+ex.Message);
				if (ing != null) ing.disconnect();
				return;
			}

			if (!init) {
				writeOutput("ERROR", "Initialization falied");
				ing.disconnect();
				return;
			}

			if (ing.isDisabled()) {
				writeOutput("ERROR", "Device has been disabled");
				ing.disconnect();
				return;
			}

			if (!ing.ping()) {
				writeOutput("ERROR", "Device echo request failed");
				ing.disconnect();
				return;
			}

			int ver=ing.getPanPadVersion();
			Console.WriteLine("Connected to device.  Version "+ver);

			string track=ing.getTrack("Swipe card", true);
			// An empty track matches nothing, so the fields stay null.
			expName data = parseTrack(track);
			if (track.Length == 0) {
				writeOutput("ERROR", "User canceled transaction");
				ing.disconnect();
				return;
			}

			string response = ing.getToken(track);
			if (response == null) {
				writeOutput("ERROR", "No response from server");
				ing.disconnect();
				return;
			}

			// Keeps the text after "data" and one following character, so "status=OK data=ABC"
			// yields "ABC". If "data" is missing or at index 0, output stays empty.
			int datapos = response.IndexOf("data");
			string output = "";
			if (datapos > 0)
				output = response.Substring(datapos+5);

			// A status of ERROR marks failure; on success the token is printed with the expiry
			// and holder name.
			if (response.StartsWith("status=ERROR")) {
				writeOutput("ERROR", "Response: "+output);
			} else {
				// String.Join treats null expiry or name as empty.
				output = String.Join(" ", new string[] {output, data.exp, data.name});
				writeOutput("OK", output);
			}
			ing.disconnect();

		}

		/// <summary>
		/// Left-pads a one-character value with zero, so "7" becomes "07" and "" becomes "0".
		/// </summary>
		private static string padNumber(string num) {
			if (num.Length < 2) {
				num = "0"+num;
			}
			return num;
		}

		private static expName parseTrack(string track) {
			expName e = new expName();
			Regex expReg = new Regex(@"ed='(\d{4})'");
			Regex nameReg = new Regex(@"name='([a-zA-Z/]+)'");
			Match expMatch = expReg.Match(track);
			Match nameMatch = nameReg.Match(track);

			if (expMatch.Success) e.exp = expMatch.Groups[1].Value;
			if (nameMatch.Success) {
				e.name = nameMatch.Groups[1].Value;
				// "DOE/JOHN" gives last DOE and first JOHN. Without exactly one slash, first is
				// empty.
				string[] fl = e.name.Split('/');
				e.last = fl[0];
				if (fl.Length == 2)
					e.first = fl[1];
				else
					e.first = "";
			}

			return e;
		}

		private static void writeOutput(string code, string output) {
			Console.WriteLine(code+": "+output);
			string unit = Environment.GetEnvironmentVariable("unit");
			if (unit == null)
				unit = Environment.UserName;
			// Overwrites the file on each call, so only the latest result remains.
			StreamWriter fp = new StreamWriter(String.Format("ccreader_{0}.txt",padNumber(unit)));
			// The code takes six left-aligned columns, and the line is padded to at least 100
			// characters.
			fp.WriteLine(String.Format("{0,-6}{1}", code, output).PadRight(100, ' '));
			fp.Close();
		}
	}
}
